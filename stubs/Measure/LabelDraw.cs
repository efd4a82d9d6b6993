// Stand-in for the maker's measure library (label text drawing): small working replacement written from the project's calls; text is drawn with System.Drawing and put on screen with OpenTK's DrawPixels.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix.Measure
{
    /// <summary>Font of the label text.</summary>
    public class LabelStyle
    {
        public string Font { get; set; } = "Arial";

        /// <summary>In points.</summary>
        public int FontSize { get; set; } = 8;
    }

    /// <summary>Draws text labels: a light box with a border and the text, placed in window pixels.</summary>
    public class LabelDraw : IDisposable
    {
        private const int Padding = 2;

        private class Image
        {
            public byte[] Pixels;
            public int Width;
            public int Height;
        }

        private readonly Dictionary<(string, string, int, int, int), Image> images = new Dictionary<(string, string, int, int, int), Image>();
        private Font font;
        private string fontName;
        private int fontSize;

        public LabelStyle Style { get; } = new LabelStyle();

        public void InitializeDeviceResources()
        {
            CurrentFont();
        }

        public void ReleaseDeviceResources()
        {
            images.Clear();
            font?.Dispose();
            font = null;
        }

        /// <summary>Width and height in pixels of the text's box (text plus padding); 0, 0 for null.</summary>
        public Point2d<int> ComputeSize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new Point2d<int>(0, 0);
            }
            using (var bitmap = new Bitmap(1, 1))
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                SizeF size = graphics.MeasureString(text, CurrentFont());
                return new Point2d<int>((int)System.Math.Ceiling(size.Width) + 2 * Padding, (int)System.Math.Ceiling(size.Height) + 2 * Padding);
            }
        }

        /// <summary>Draws the text in the box, given in OpenGL window coordinates (y up).</summary>
        public void Draw(BoundingBoxf2D box, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            int left = (int)System.Math.Round(System.Math.Min(box.LowerLeft.X, box.UpperRight.X));
            int top = (int)System.Math.Round(System.Math.Max(box.LowerLeft.Y, box.UpperRight.Y));
            int width = (int)System.Math.Round(System.Math.Abs(box.UpperRight.X - box.LowerLeft.X));
            int height = (int)System.Math.Round(System.Math.Abs(box.UpperRight.Y - box.LowerLeft.Y));
            if (width == 0 || height == 0)
            {
                Point2d<int> size = ComputeSize(text);
                width = size.X;
                height = size.Y;
            }
            Image image = GetImage(text, width, height);

            GL.PushAttrib(AttribMask.EnableBit | AttribMask.ColorBufferBit | AttribMask.PixelModeBit | AttribMask.CurrentBit);
            GL.Disable(EnableCap.DepthTest);
            GL.Disable(EnableCap.Lighting);
            GL.Disable(EnableCap.Texture2D);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
            GL.WindowPos2(left, top);
            GL.PixelZoom(1, -1);
            GL.DrawPixels(image.Width, image.Height, OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, image.Pixels);
            GL.PixelZoom(1, 1);
            GL.PopAttrib();
        }

        public void Dispose()
        {
            ReleaseDeviceResources();
        }

        private Font CurrentFont()
        {
            if (font == null || fontName != Style.Font || fontSize != Style.FontSize)
            {
                font?.Dispose();
                images.Clear();
                fontName = Style.Font;
                fontSize = Style.FontSize;
                font = new Font(fontName, System.Math.Max(1, fontSize), GraphicsUnit.Point);
            }
            return font;
        }

        /// <summary>The label as BGRA rows from the top, made once per text, font and size.</summary>
        private Image GetImage(string text, int width, int height)
        {
            Font current = CurrentFont();
            var key = (text, fontName, fontSize, width, height);
            if (images.TryGetValue(key, out Image image))
            {
                return image;
            }
            using (var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
                using (var background = new SolidBrush(Color.FromArgb(220, 255, 255, 225)))
                using (var border = new Pen(Color.FromArgb(255, 80, 80, 80)))
                {
                    graphics.Clear(Color.Transparent);
                    graphics.FillRectangle(background, 0, 0, width - 1, height - 1);
                    graphics.DrawRectangle(border, 0, 0, width - 1, height - 1);
                    graphics.DrawString(text, current, Brushes.Black, Padding, Padding);
                }
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    image = new Image { Width = width, Height = height, Pixels = new byte[width * height * 4] };
                    for (int row = 0; row < height; ++row)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + row * data.Stride, image.Pixels, row * width * 4, width * 4);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
            }
            images.Add(key, image);
            return image;
        }
    }
}
