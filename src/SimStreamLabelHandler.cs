/*
 * Wraps the verifier's label drawing so the same labels can be drawn either normally or as flat
 * single-color shapes for picking. Two appearance objects are built once in the constructor.
 * Draw(Color?) picks one, hands it to the base handler and then draws; the drawInPickingMode flag
 * it leaves set makes DrawPin skip pins during that pass. SetScale and SetMargins update both
 * appearances together so switching modes does not change label size or spacing.
 */
using System.Drawing;
using MeldeRix.CNCSimVisualization;

namespace MeldeRix {
    public class SimStreamLabelHandler : LabelHandler, IVerifyLabelHandler, System.IDisposable {
        private bool disposed;
        private readonly Verification verifier;

        /// <summary>
        /// Set by each Draw(Color?) call and read by DrawPin during the draw that follows.
        /// </summary>
        private bool drawInPickingMode;
        private string lineDelimiter;
        private Color pickingColor;
        private readonly LabelAppearance pickingAppearance;
        private readonly LabelAppearance defaultAppearance;

        public SimStreamLabelHandler(Verification verifier) : base(verifier) {
            this.verifier = verifier;
            // Unlike the default appearance, the picking appearance has shadow and transparency
            // turned off, so the picking pass is not blended.
            pickingAppearance = new LabelAppearance {UseShadow = false, UseTransparency = false};
            defaultAppearance = new LabelAppearance {UseTransparency = true};
        }

        ~SimStreamLabelHandler() {
            Dispose(false);
        }

        // Implement IDisposable.
        protected override void Dispose(bool disposing) {
            if (!disposed) {
                if (disposing) {
                    defaultAppearance.Dispose();
                    pickingAppearance.Dispose();
                }
                disposed = true;
            }
            // Call base class implementation.
            base.Dispose(disposing);
        }

        /// <summary>
        /// A non-null color selects picking mode and a null color selects the default appearance.
        /// When the color is null, the stored pickingColor keeps its previous value but is not
        /// used.
        /// </summary>
        public void Draw(Color? pickingColor) {
            drawInPickingMode = pickingColor.HasValue;
            if (pickingColor.HasValue) {
                this.pickingColor = pickingColor.Value;
            }
            if (drawInPickingMode) {
                // Back, text and border all get the same color, so in picking mode the whole label
                // is one solid area of that color.
                pickingAppearance.Back = this.pickingColor;
                pickingAppearance.Text = this.pickingColor;
                pickingAppearance.Border = this.pickingColor;
                SetLabelAppearance(pickingAppearance);
            }
            else {
                SetLabelAppearance(defaultAppearance);
            }
            // Mode and appearance are set first so that they are in effect for this draw and for
            // any DrawPin calls made during it.
            Draw();
        }

        public string LineDelimiter {
            get { return lineDelimiter; }
            set { lineDelimiter = value; }
        }

        public VerifierSelectionMode SelectionMode {
            get { return verifier.SelectionMode; }
            set { verifier.SelectionMode = value; }
        }

        /// <summary>
        /// The base selection is cleared first, then the hook runs so a subclass can clear its own
        /// data.
        /// </summary>
        public void ClearSelectedPoints() {
            base.ClearSelectedPoints();
            ClearSelectedPointsFct();
        }

        public void ClearSelectedDistances() {
            base.ClearSelectedDistances();
            ClearSelectedDistancesFct();
        }

        public void SetMargins(int top, int right, int bottom, int left) {
            var margins = new LabelAppearanceMargins {Top = top, Left = left, Right = right, Bottom = bottom};
            defaultAppearance.Margins = margins;
            pickingAppearance.Margins = margins;
        }

        public void SetScale(float scale) {
            // Sizes scale from fixed base values. For example, scale 1.5 gives font 18, line width
            // 1.5, pin point 9, pin length 45 and corner 12. The font size is truncated to an int,
            // so scale 1.1 gives 13 rather than 13.2.
            defaultAppearance.FontSize = (int) (12f * scale);
            pickingAppearance.FontSize = (int) (12f * scale);
            pickingAppearance.LineWidth = 1f * scale;
            defaultAppearance.LineWidth = 1f * scale;
            pickingAppearance.PinPointSize = 6f * scale;
            defaultAppearance.PinPointSize = 6f * scale;
            defaultAppearance.PinLength = 30f * scale;
            pickingAppearance.PinLength = 30f * scale;
            defaultAppearance.CornerSize = 8f * scale;
            pickingAppearance.CornerSize = 8f * scale;
        }

        protected override void DrawPin(Vectorf point, Vectorf vLBw, LabelAppearance la) {
            if (!drawInPickingMode) {
                base.DrawPin(point, vLBw, la);
            }
        }

        /// <summary>
        /// Empty hooks that run after the matching base clear methods; subclasses override them.
        /// </summary>
        protected virtual void ClearSelectedPointsFct() { }

        protected virtual void ClearSelectedDistancesFct() { }

        protected override string GetLineDelimiter() {
            return lineDelimiter;
        }

        /// <summary>
        /// Explicit interface member that forwards to the base handler's RegisterNewPointLabel.
        /// </summary>
        void IVerifyLabelHandler.RegisterNewPointLabel(Point3d<float> pos, LatheComponents comp) {
            RegisterNewPointLabel(pos, comp);
        }
    }
}
