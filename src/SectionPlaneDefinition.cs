/*
 * Holds a section plane's normal, shift, enabled flag and color, and moves these values between
 * this object and a verifier. The transfer goes either through the verifier's own
 * primary/secondary get and set methods or straight to its renderer's section plane renderer.
 * Equality treats any two disabled planes as equal.
 */
using System;
using System.Drawing;
using MeldeRix.Graphics.OpenGL;

namespace MeldeRix
{
    public class SectionPlaneDefinition
    {
        public SectionPlaneDefinition(Vectorf normalDirection, float shift, bool enabled, Color color)
        {
            NormalDirection = normalDirection;
            Shift = shift;
            Enabled = enabled;
            Color = color;
        }

        public bool Enabled { get; }
        public Vectorf NormalDirection { get; }
        /// <summary>
        /// Shift is the only settable property, so changing it also changes how this instance
        /// compares in Equals.
        /// </summary>
        public float Shift { get; set; }
        public Color Color { get; }

        public override bool Equals(object obj)
        {
            var other = obj as SectionPlaneDefinition;

            if (other != null)
            {
                // Two disabled planes match whatever their normal, shift or color; for example,
                // shifts 0 and 5 are equal when both planes are off.
                if (Enabled == false && other.Enabled == false)
                    return true;

                // Shift is compared with exact float equality, so 1.0f and 1.0000001f count as
                // different planes.
                return ((Enabled == other.Enabled) &&
                        (Shift == other.Shift) &&
                        (NormalDirection.Equals(other.NormalDirection)) &&
                        (Color.Equals(other.Color)));
            }

            return false;
        }

        // A bit pointless, but won't be tested because not used in Dictionaries, etc...
        public override int GetHashCode()
        {
            // Agrees with Equals: all disabled planes are equal and all hash to 0, so equal
            // objects always share a hash.
            return Enabled ? 1 : 0;
        }

        /// <summary>
        /// Builds a new instance from the same values, letting a caller change Shift on the copy
        /// without touching this one.
        /// </summary>
        public SectionPlaneDefinition Clone()
        {
            return new SectionPlaneDefinition(NormalDirection, Shift, Enabled, Color);
        }

        /// <summary>
        /// Reads the verifier's primary plane through out parameters and wraps the four values in a
        /// new definition.
        /// </summary>
        public static SectionPlaneDefinition GetPrimarySectionPlaneForLegacyImpl(WelrivikVerification verifier)
        {
            verifier.GetPrimarySectionPlane(out var normalDirection,
                out var shift,
                out var enabled,
                out var color);

            return new SectionPlaneDefinition(normalDirection, shift, enabled, color);
        }

        public static SectionPlaneDefinition GetSecondarySectionPlaneForLegacyImpl(WelrivikVerification verifier)
        {
            verifier.GetSecondarySectionPlane(out var normalDirection,
                out var shift,
                out var enabled,
                out var color);

            return new SectionPlaneDefinition(normalDirection, shift, enabled, color);
        }

        /// <summary>
        /// Pushes all four values back through the verifier's own primary setter, the counterpart
        /// of the static getter above.
        /// </summary>
        public void SetPrimarySectionPlaneForLegacyImpl(WelrivikVerification verifier)
        {
            verifier.SetPrimarySectionPlane(NormalDirection, Shift, Enabled, Color);
        }

        public void SetSecondarySectionPlaneForLegacyImpl(WelrivikVerification verifier)
        {
            verifier.SetSecondarySectionPlane(NormalDirection, Shift, Enabled, Color);
        }

        /// <summary>
        /// Bypasses the verifier's setter and writes to its renderer's section plane renderer:
        /// plane geometry first, then the enabled flag, then the color.
        /// </summary>
        public void SetPrimarySectionPlane(WelrivikVerification verifier)
        {
            var sectionPlaneRenderer = verifier.myAbstractRenderer.m_sectionPlaneRenderer;
            sectionPlaneRenderer.SetFirstSectionPlane(NormalDirection, Shift);
            sectionPlaneRenderer.SetFirstSectionPlaneEnabled(Enabled);
            sectionPlaneRenderer.SetFirstSectionColor(Color);
        }

        /// <summary>
        /// Same three steps as the primary version, applied to the second section plane slots.
        /// </summary>
        public void SetSecondarySectionPlane(WelrivikVerification verifier)
        {
            var sectionPlaneRenderer = verifier.myAbstractRenderer.m_sectionPlaneRenderer;
            sectionPlaneRenderer.SetSecondSectionPlane(NormalDirection, Shift);
            sectionPlaneRenderer.SetSecondSectionPlaneEnabled(Enabled);
            sectionPlaneRenderer.SetSecondSectionColor(Color);
        }
    }
}
