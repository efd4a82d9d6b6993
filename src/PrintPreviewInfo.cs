using System.Drawing;

namespace MeldeRix
{
    /// <summary>
    /// What the host gets to show a print preview of the current view: a screenshot of the view
    /// and the view's size in pixels. The printed tiles themselves come from the IPrintHandler
    /// passed alongside.
    /// </summary>
    public class PrintPreviewInfo
    {
        public PrintPreviewInfo(Bitmap previewImage, Size viewSize)
        {
            PreviewImage = previewImage;
            ViewSize = viewSize;
        }

        public Bitmap PreviewImage { get; }

        public Size ViewSize { get; }
    }
}
