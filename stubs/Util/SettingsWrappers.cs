// Stand-in for the maker's utility library (settings value wrappers): small working replacement written from the project's calls.
using System;
using System.Drawing;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MeldeRix
{
    /// <summary>
    /// A System.Drawing.Color as a struct that XmlSerializer can write (inside ImplicitNullable).
    /// Known colours are written by name, others as #AARRGGBB.
    /// </summary>
    [Serializable]
    public struct DrawingColorWrapper : IXmlSerializable
    {
        private Color color;

        public DrawingColorWrapper(Color color)
        {
            this.color = color;
        }

        public static implicit operator DrawingColorWrapper(Color color) => new DrawingColorWrapper(color);

        public static implicit operator Color(DrawingColorWrapper wrapper) => wrapper.color;

        public XmlSchema GetSchema() => null;

        public void ReadXml(XmlReader reader)
        {
            color = Parse(SettingsXml.ReadElementText(reader).Trim());
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteString(Format(color));
        }

        public override string ToString() => Format(color);

        private static string Format(Color c)
        {
            if (c.IsEmpty)
                return string.Empty;
            if (c.IsKnownColor)
                return c.Name;
            return "#" + c.ToArgb().ToString("X8", CultureInfo.InvariantCulture);
        }

        private static Color Parse(string text)
        {
            if (text.Length == 0)
                return Color.Empty;
            if (text.Length == 9 && text[0] == '#')
                return Color.FromArgb(int.Parse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            return ColorTranslator.FromHtml(text);
        }
    }

    /// <summary>
    /// A string as a struct, so it can be held by ImplicitNullable (which needs a value type).
    /// </summary>
    [Serializable]
    public struct StringSettingsWrapper : IXmlSerializable
    {
        private string value;

        public StringSettingsWrapper(string value)
        {
            this.value = value;
        }

        public static implicit operator StringSettingsWrapper(string value) => new StringSettingsWrapper(value);

        public static implicit operator string(StringSettingsWrapper wrapper) => wrapper.value;

        public XmlSchema GetSchema() => null;

        public void ReadXml(XmlReader reader)
        {
            value = SettingsXml.ReadElementText(reader);
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteString(value ?? string.Empty);
        }

        public override string ToString() => value ?? string.Empty;
    }

    internal static class SettingsXml
    {
        /// <summary>
        /// Reads the text of the element the reader is on and moves past its end, empty elements included.
        /// </summary>
        public static string ReadElementText(XmlReader reader)
        {
            reader.MoveToContent();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return string.Empty;
            }
            string text = reader.ReadString();
            reader.ReadEndElement();
            return text;
        }
    }
}
