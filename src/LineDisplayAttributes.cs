/*
 * Serializable display style for a line: color (blue by default), width (1 by default) and style,
 * with value equality over those three fields and a hash built from the same fields.
 */
using System;
using System.Drawing;

namespace MeldeRix
{
    /// <summary>
    /// This class controls how to display a line.
    /// </summary>
    [Serializable]
    public class LineDisplayAttributes
    {
        public Color Color = Color.Blue;
        public int LineWidth = 1;
        public LineStyle LineStyle;

        public override string ToString()
        {
            return String.Format("{0} {1} {2}", Color, LineStyle, LineWidth);
        }

        /// <summary>
        /// Routes through the private typed overload; any object that is not a
        /// LineDisplayAttributes, including null, compares unequal.
        /// </summary>
        public override bool Equals(object other)
        {
            return Equals(other as LineDisplayAttributes);
        }

        public override int GetHashCode()
        {
            // The 17 and 31 multipliers can overflow int, and unchecked makes that wrap instead of
            // throwing.
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + this.Color.GetHashCode();
                hash = hash * 31 + this.LineStyle.GetHashCode();
                hash = hash * 31 + this.LineWidth;
                return hash;
            }
        }

        private bool Equals(LineDisplayAttributes other)
        {
            if (other == null) return false;
            // The class defines no == operator, so this is reference equality and only a shortcut
            // for the same instance.
            if (other == this) return true;

            return Color == other.Color && LineStyle == other.LineStyle && LineWidth == other.LineWidth;
        }
    }
}
