// Stand-in for the maker's visualisation framework (section plane renderer of the verification
// stock): plain stand-in written from the project's calls.
using System;
using System.Drawing;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix
{
    /// <summary>
    /// Draws a scene cut by up to two section planes: Render enables a GL clip plane for every
    /// enabled plane (keeping the side opposite to its normal, normal·x &lt;= shift) and raises
    /// OnDraw, whose handler draws the scene.
    /// </summary>
    public class SectionPlaneRenderer : IDisposable
    {
        private class Plane
        {
            public Vectorf Normal = new Vectorf(0, 0, 1);
            public float Shift;
            public bool Enabled;
            public Color Color;
        }

        private readonly Plane first = new Plane();
        private readonly Plane second = new Plane();

        /// <summary>
        /// The box of the geometry to be cut (the size of the section caps).
        /// </summary>
        public SectionPlaneRenderer(BoundingBoxf boundingBox)
        {
            BoundingBox = boundingBox;
        }

        public event EventHandler OnDraw;

        public BoundingBoxf BoundingBox { get; }

        public void SetFirstSectionPlane(Vectorf normal, float shift)
        {
            first.Normal = normal;
            first.Shift = shift;
        }

        public void SetFirstSectionPlaneEnabled(bool enabled)
        {
            first.Enabled = enabled;
        }

        public void SetFirstSectionColor(Color color)
        {
            first.Color = color;
        }

        public void SetSecondSectionPlane(Vectorf normal, float shift)
        {
            second.Normal = normal;
            second.Shift = shift;
        }

        public void SetSecondSectionPlaneEnabled(bool enabled)
        {
            second.Enabled = enabled;
        }

        public void SetSecondSectionColor(Color color)
        {
            second.Color = color;
        }

        public void Render()
        {
            GL.PushAttrib(AttribMask.TransformBit | AttribMask.EnableBit);
            EnableClipPlane(ClipPlaneName.ClipPlane0, EnableCap.ClipPlane0, first);
            EnableClipPlane(ClipPlaneName.ClipPlane1, EnableCap.ClipPlane1, second);
            try
            {
                OnDraw?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                GL.PopAttrib();
            }
        }

        public void Dispose()
        {
            OnDraw = null;
        }

        private static void EnableClipPlane(ClipPlaneName name, EnableCap cap, Plane plane)
        {
            if (!plane.Enabled || plane.Normal == null)
            {
                return;
            }
            double length = Math.Sqrt(plane.Normal.X * plane.Normal.X + plane.Normal.Y * plane.Normal.Y + plane.Normal.Z * plane.Normal.Z);
            if (length == 0)
            {
                return;
            }
            // GL keeps a·x + b·y + c·z + d >= 0.
            var equation = new[] { -plane.Normal.X / length, -plane.Normal.Y / length, -plane.Normal.Z / length, plane.Shift };
            GL.ClipPlane(name, equation);
            GL.Enable(cap);
        }
    }
}
