/*
 * Produces detailed screenshot tiles into a device context at a given dpi, and offers Finish.
 */
using System.Drawing;

namespace MeldeRix {
    public interface IPrintHandler {
        void Finish();
        void GenerateDetailedScreenshot(System.IntPtr hDC, Size szPrintRegion, Rectangle rectTile, Rectangle rectZoomWindow, int dpi);
    }
}
