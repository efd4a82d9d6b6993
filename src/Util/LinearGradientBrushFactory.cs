using System;
using System.Drawing;
using System.Windows.Media;

namespace MeldeRix.Util
{
    /// <summary>
    /// Builds a two-color linear gradient brush from a UBVSColorGradient, either for WPF or for
    /// System.Drawing, with one direction per gradient type. The WPF brush uses points from 0 to 1
    /// relative to the painted area. The System.Drawing brush scales the same points by the given
    /// width and height. Any other gradient type throws InvalidOperationException.
    /// </summary>
    public static class LinearGradientBrushFactory
    {
        public static LinearGradientBrush CreateForWindowsMedia(UBVSColorGradient colorGradient)
        {
            switch (colorGradient.GradientType)
            {
                case UBVSColorGradientType.Horizontal:
                    // From (0.5, 0) to (0.5, 1), so the colors change from top to bottom.
                    return new LinearGradientBrush(TypeConverter.CastToWindows(colorGradient.StartColor), TypeConverter.CastToWindows(colorGradient.EndColor), new System.Windows.Point(0.5, 0), new System.Windows.Point(0.5, 1));
                case UBVSColorGradientType.Vertical:
                    // From (0, 0.5) to (1, 0.5), so the colors change from left to right.
                    return new LinearGradientBrush(TypeConverter.CastToWindows(colorGradient.StartColor), TypeConverter.CastToWindows(colorGradient.EndColor), new System.Windows.Point(0, 0.5), new System.Windows.Point(1, 0.5));
                case UBVSColorGradientType.Diagonal:
                    return new LinearGradientBrush(TypeConverter.CastToWindows(colorGradient.StartColor), TypeConverter.CastToWindows(colorGradient.EndColor), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
                default:
                    throw new InvalidOperationException();
            }
        }

        public static System.Drawing.Drawing2D.LinearGradientBrush CreateForSystemDrawing(UBVSColorGradient colorGradient, float width, float height)
        {
            switch (colorGradient.GradientType)
            {
                case UBVSColorGradientType.Horizontal:
                    // For a width of 200 and a height of 100, this runs from (100, 0) to (100,
                    // 100), top to bottom as in the WPF version.
                    return new System.Drawing.Drawing2D.LinearGradientBrush(new PointF(0.5f * width, 0), new PointF(0.5f * width, 1.0f * height), colorGradient.StartColor, colorGradient.EndColor);
                case UBVSColorGradientType.Vertical:
                    return new System.Drawing.Drawing2D.LinearGradientBrush(new PointF(0, 0.5f * height), new PointF(1.0f * width, 0.5f * height), colorGradient.StartColor, colorGradient.EndColor);
                case UBVSColorGradientType.Diagonal:
                    // Corner to corner, so for 200 by 100 the gradient runs from (0, 0) to (200,
                    // 100) and its angle follows the aspect ratio.
                    return new System.Drawing.Drawing2D.LinearGradientBrush(new PointF(0, 0), new PointF(1.0f * width, 1.0f * height), colorGradient.StartColor, colorGradient.EndColor);
                default:
                    throw new InvalidOperationException();
            }
        }
    }
}
