/*
 * Holds a line's color, style and width as a data-contract serializable value, with a copy
 * constructor and equality and hashing based on those three fields.
 */
using System;

namespace MeldeRix.Streaming.Model
{
    [Serializable]
    [System.Runtime.Serialization.DataContract(Namespace = "UBVS")]
    public class LineDisplayAttributes
    {
        #region Fields
        [System.Runtime.Serialization.DataMember]
        public System.Drawing.Color Color = System.Drawing.Color.Blue;
        [System.Runtime.Serialization.DataMember]
        public LineStyle LineStyle;
        [System.Runtime.Serialization.DataMember]
        public int LineWidth = 1;
        #endregion


        #region Constructors
        public LineDisplayAttributes() { }
        /// <summary>
        /// Copies each of the three fields from the source, so later changes to either object do
        /// not affect the other; a null source throws when its Color is read.
        /// </summary>
        public LineDisplayAttributes(LineDisplayAttributes lineDisplayAttributes)
        {
            this.Color = lineDisplayAttributes.Color;
            this.LineStyle = lineDisplayAttributes.LineStyle;
            this.LineWidth = lineDisplayAttributes.LineWidth;
        }
        #endregion

        public override string ToString()
        {
            return String.Format("{0} {1} {2}", this.Color, this.LineStyle, this.LineWidth);
        }

        public override bool Equals(Object other)
        {
            return Equals(other as LineDisplayAttributes);
        }

        public override int GetHashCode()
        {
            // Starts from 17 and, for each field, multiplies by 31 and adds; unchecked lets the
            // sum wrap on overflow instead of throwing.
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + this.Color.GetHashCode();
                hash = hash * 31 + this.LineStyle.GetHashCode();
                hash = hash * 31 + this.LineWidth;
                return hash;
            }
        }

        /// <summary>
        /// The public Equals reaches this overload through an as-cast, so an argument of any other
        /// type arrives as null and returns false.
        /// </summary>
        private bool Equals(LineDisplayAttributes other)
        {
            if (other == null)
            {
                return false;
            }

            if (other == this)
            {
                return true;
            }

            if (this.Color == other.Color &&
                this.LineStyle == other.LineStyle &&
                this.LineWidth == other.LineWidth)
            {
                return true;
            }

            return false;
        }
    }
}
