/*
 * Label handler for verification: draws labels with an optional picking color, has a selection
 * mode, and registers new point and distance labels.
 */
using System.Drawing;

namespace MeldeRix {
    public interface IVerifyLabelHandler : ILabelHandler {
        void Draw (Color? pickingColor);
        VerifierSelectionMode SelectionMode { get; set; }
        /// <summary>
        /// Gives the picked position and selected index back through out parameters.
        /// </summary>
        void Select (int winX, int winY, out Point3d<float> pos, out int selectedIdx);
        void RegisterNewPointLabel (Point3d<float> pos, LatheComponents comp);
        void RegisterNewDistanceLabel (Point3d<float> pos, object comp);
    }

}
