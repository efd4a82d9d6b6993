/*
 * Extension methods that convert size, rectangle and color values between the System.Windows and
 * System.Drawing types, one method per direction.
 */
using System.Windows.Media;
using System.Windows;
using System.Drawing;

namespace MeldeRix.Util
{
    public static class TypeConverter
    {
        public static System.Drawing.Size CastToDrawing(this System.Windows.Size thisSize)
        {
            // The int casts truncate toward zero, so a width of 10.9 becomes 10 and -0.5 becomes
            // 0; converting back does not recover the fraction.
            return new System.Drawing.Size((int)thisSize.Width, (int)thisSize.Height);
        }

        public static System.Windows.Size CastToWindows(this System.Drawing.Size thisSize)
        {
            return new System.Windows.Size(thisSize.Width, thisSize.Height);
        }

        public static System.Drawing.Rectangle CastToDrawing(this System.Windows.Rect thisRect)
        {
            // Position and size are truncated separately, so a Rect at X 0.6 with width 0.6
            // becomes X 0 and width 0, although its right edge was at 1.2.
            return new System.Drawing.Rectangle((int)thisRect.X, (int)thisRect.Y, (int)thisRect.Width, (int)thisRect.Height);
        }

        public static System.Windows.Rect CastToWindows(this System.Drawing.Rectangle thisRect)
        {
            return new System.Windows.Rect(thisRect.X, thisRect.Y, thisRect.Width, thisRect.Height);
        }

        public static System.Windows.Media.Color CastToWindows(this System.Drawing.Color color)
        {
            // Alpha, red, green and blue are carried over byte for byte, so transparency is kept
            // in both directions.
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static System.Drawing.Color CastToDrawing(this System.Windows.Media.Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
