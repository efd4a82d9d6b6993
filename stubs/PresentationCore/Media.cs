// Stand-in for WPF's PresentationCore (System.Windows.Media): plain stand-in written from the
// project's calls, for running under Mono.
namespace System.Windows.Media
{
    /// <summary>
    /// An sRGB colour with alpha, as the node display attributes carry it.
    /// </summary>
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }
}
