/*
 * Value type holding a gradient type and a start and end color, with a mapping from
 * ColorGradientType and hand-written XML serialization. WriteXml emits GradientType, StartColor
 * and EndColor in that order, with colors as HTML color strings through ColorTranslator, and
 * ReadXml reads them back by position in the same order.
 */
using System;
using System.Drawing;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MeldeRix.Util
{
    [Serializable]
    public struct UBVSColorGradient : IXmlSerializable
    {
        public UBVSColorGradientType GradientType { get; set; }
        public Color StartColor { get; set; }
        public Color EndColor { get; set; }

        public UBVSColorGradient(UBVSColorGradientType type, Color startColor, Color endColor)
        {
            GradientType = type;
            StartColor = startColor;
            EndColor = endColor;
        }

        /// <summary>
        /// Vertical and Diagonal map across by name; Horizontal and any other value fall back to
        /// Horizontal, so the method never throws.
        /// </summary>
        public static UBVSColorGradientType CastColorGradientToUBVS(ColorGradientType colorGradientType)
        {
            switch(colorGradientType)
            {
                case ColorGradientType.Vertical:
                    return UBVSColorGradientType.Vertical;
                case ColorGradientType.Diagonal:
                    return UBVSColorGradientType.Diagonal;
                case ColorGradientType.Horizontal:
                default:
                    return UBVSColorGradientType.Horizontal;
            }
        }

        #region IXmlSerializable members
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // After moving to the GradientType element, the following reads take the next two
            // elements as start and end color without checking their names.
            reader.ReadToDescendant("GradientType");
            // Text that does not parse as a UBVSColorGradientType leaves GradientType at its
            // earlier value, which on a fresh struct is the enum's zero value.
            if (Enum.TryParse(reader.ReadElementContentAsString(), out UBVSColorGradientType gradType))
            {
                GradientType = gradType;
            }
            var startColor = reader.ReadElementContentAsString();
            StartColor = ColorTranslator.FromHtml(startColor);
            var endColor = reader.ReadElementContentAsString();
            EndColor = ColorTranslator.FromHtml(endColor);
            // Consumes the closing tag of the wrapping element, which XmlSerializer expects
            // ReadXml to do before returning.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("GradientType", GradientType.ToString());
            writer.WriteElementString("StartColor", ColorTranslator.ToHtml(StartColor));
            writer.WriteElementString("EndColor", ColorTranslator.ToHtml(EndColor));
        }
        #endregion
    }
}
