// Stand-in for the maker's visualisation framework (labels of the verification stock): plain
// stand-in written from the project's calls. Labels are drawn as pins and text boxes with
// immediate-mode GL; the text is rendered with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix.CNCSimVisualization
{
    public class LabelAppearanceMargins
    {
        public int Top { get; set; }
        public int Left { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }
    }

    /// <summary>
    /// Colours and sizes (pixels) of the labels.
    /// </summary>
    public class LabelAppearance : IDisposable
    {
        private Font font;

        public bool UseShadow { get; set; } = true;
        public bool UseTransparency { get; set; }
        public Color Back { get; set; } = Color.FromArgb(255, 255, 255, 225);
        public Color Text { get; set; } = Color.Black;
        public Color Border { get; set; } = Color.DimGray;
        public LabelAppearanceMargins Margins { get; set; } = new LabelAppearanceMargins();
        public int FontSize { get; set; } = 12;
        public float LineWidth { get; set; } = 1;
        public float PinPointSize { get; set; } = 6;
        public float PinLength { get; set; } = 30;
        public float CornerSize { get; set; } = 8;

        internal Font GetFont()
        {
            int size = Math.Max(1, FontSize);
            if (font == null || (int)font.Size != size)
            {
                font?.Dispose();
                font = new Font(FontFamily.GenericSansSerif, size, GraphicsUnit.Pixel);
            }
            return font;
        }

        public void Dispose()
        {
            font?.Dispose();
            font = null;
        }
    }

    /// <summary>
    /// Point and distance labels on a verification stock. Points are in the coordinates the
    /// handler draws in (the stock's); window positions are in pixels from the top left.
    /// </summary>
    public class LabelHandler : IDisposable
    {
        private class Label
        {
            public Vectorf Point;
            public Vectorf SecondPoint;
            public int OffsetX;
            public int OffsetY;
            public Rectangle LastBox;
        }

        private readonly List<Label> labels = new List<Label>();
        private readonly OpenGLContextState lastDraw = new OpenGLContextState();
        private LabelAppearance appearance = new LabelAppearance();
        private Vectorf pendingDistancePoint;
        private Label movedLabel;

        /// <summary>
        /// The labels belong to the stock of this verifier; the stand-in needs nothing from it.
        /// </summary>
        public LabelHandler(Verification verifier)
        {
        }

        protected void SetLabelAppearance(LabelAppearance labelAppearance)
        {
            appearance = labelAppearance;
        }

        /// <summary>
        /// Gouge and excess labels come from the engine's deviation results, which the stand-in
        /// does not compute; there are none to show.
        /// </summary>
        public void SetShowGougeLabels(bool show)
        {
        }

        public void SetShowExcessLabels(bool show)
        {
        }

        public void RegisterNewPointLabel(Point3d<float> pos, object component)
        {
            lock (labels)
            {
                labels.Add(new Label { Point = new Vectorf(pos) });
            }
        }

        /// <summary>
        /// The first call keeps the point, the second adds the label of the distance to it.
        /// </summary>
        public void RegisterNewDistanceLabel(Point3d<float> pos, object component)
        {
            lock (labels)
            {
                if (pendingDistancePoint == null)
                {
                    pendingDistancePoint = new Vectorf(pos);
                    return;
                }
                labels.Add(new Label { Point = pendingDistancePoint, SecondPoint = new Vectorf(pos) });
                pendingDistancePoint = null;
            }
        }

        /// <summary>
        /// The surface point under the window position as of the last draw (read from the depth
        /// buffer of the current context) and the index of the label there, -1 if none.
        /// </summary>
        public void Select(int winX, int winY, out Point3d<float> pos, out int selectedIdx)
        {
            selectedIdx = IndexAt(winX, winY);
            pos = null;
            if (!lastDraw.IsInitialized)
            {
                return;
            }
            int[] viewport = lastDraw.GetViewport();
            int glY = viewport[1] + viewport[3] - winY;
            var depth = new float[1];
            GL.ReadPixels(winX, glY, 1, 1, OpenTK.Graphics.OpenGL.PixelFormat.DepthComponent, PixelType.Float, depth);
            if (depth[0] < 1)
            {
                Vector3 p = Unproject(winX, glY, depth[0]);
                pos = new Point3d<float>(p.X, p.Y, p.Z);
            }
        }

        public void Move(int winX, int winY, int lastWinX, int lastWinY)
        {
            lock (labels)
            {
                if (movedLabel == null)
                {
                    int index = IndexAt(lastWinX, lastWinY);
                    movedLabel = index >= 0 ? labels[index] : null;
                }
                if (movedLabel != null)
                {
                    movedLabel.OffsetX += winX - lastWinX;
                    movedLabel.OffsetY += winY - lastWinY;
                }
            }
        }

        public void ResetMove()
        {
            movedLabel = null;
        }

        public bool Remove(int winX, int winY)
        {
            lock (labels)
            {
                int index = IndexAt(winX, winY);
                if (index < 0)
                {
                    return false;
                }
                labels.RemoveAt(index);
                return true;
            }
        }

        public void ClearLabels()
        {
            lock (labels)
            {
                labels.Clear();
                pendingDistancePoint = null;
            }
        }

        public void ClearSelectedPoints()
        {
            lock (labels)
            {
                labels.RemoveAll(x => x.SecondPoint == null);
            }
        }

        public void ClearSelectedDistances()
        {
            lock (labels)
            {
                labels.RemoveAll(x => x.SecondPoint != null);
                pendingDistancePoint = null;
            }
        }

        /// <summary>
        /// Draws every label with the current camera: a pin from the point to the label's lower
        /// left corner, then the text box.
        /// </summary>
        public void Draw()
        {
            lastDraw.Save();
            int[] viewport = lastDraw.GetViewport();
            LabelAppearance la = appearance;
            List<Label> current;
            lock (labels)
            {
                current = new List<Label>(labels);
            }
            foreach (Label label in current)
            {
                Vectorf anchor = label.SecondPoint != null ? (label.Point + label.SecondPoint) * 0.5f : label.Point;
                Vector3 window = Project(anchor);
                if (window.Z < 0 || window.Z > 1)
                {
                    continue;
                }
                string text = GetText(label);
                Size size = MeasureText(text, la);
                int left = (int)(window.X + la.PinLength) + label.OffsetX;
                int bottom = (int)(window.Y + la.PinLength) - label.OffsetY;
                // Margins keep the box inside the viewport.
                left = Math.Max(viewport[0] + la.Margins.Left, Math.Min(left, viewport[0] + viewport[2] - la.Margins.Right - size.Width));
                bottom = Math.Max(viewport[1] + la.Margins.Bottom, Math.Min(bottom, viewport[1] + viewport[3] - la.Margins.Top - size.Height));
                label.LastBox = new Rectangle(left, viewport[1] + viewport[3] - bottom - size.Height, size.Width, size.Height);

                Vector3 corner = Unproject(left, bottom, window.Z);
                if (label.SecondPoint != null)
                {
                    DrawPin(label.SecondPoint, new Vectorf(corner.X, corner.Y, corner.Z), la);
                }
                DrawPin(label.Point, new Vectorf(corner.X, corner.Y, corner.Z), la);
                DrawBox(left, bottom, size, text, la);
            }
        }

        /// <summary>
        /// The pin: a line from the point to the label corner (both in drawing coordinates) and a
        /// dot on the point.
        /// </summary>
        protected virtual void DrawPin(Vectorf point, Vectorf vLBw, LabelAppearance la)
        {
            GL.PushAttrib(AttribMask.EnableBit | AttribMask.LineBit | AttribMask.PointBit | AttribMask.CurrentBit);
            GL.Disable(EnableCap.Lighting);
            GL.Disable(EnableCap.DepthTest);
            GL.Color4(la.Border);
            GL.LineWidth(Math.Max(1, la.LineWidth));
            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(point.X, point.Y, point.Z);
            GL.Vertex3(vLBw.X, vLBw.Y, vLBw.Z);
            GL.End();
            GL.PointSize(Math.Max(1, la.PinPointSize));
            GL.Begin(PrimitiveType.Points);
            GL.Vertex3(point.X, point.Y, point.Z);
            GL.End();
            GL.PopAttrib();
        }

        /// <summary>
        /// Separates the lines of a label's text; null means a line break.
        /// </summary>
        protected virtual string GetLineDelimiter()
        {
            return "\n";
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (labels)
                {
                    labels.Clear();
                }
            }
        }

        private string GetText(Label label)
        {
            string delimiter = GetLineDelimiter() ?? "\n";
            CultureInfo c = CultureInfo.InvariantCulture;
            if (label.SecondPoint == null)
            {
                return string.Format(c, "X {0:0.###}{3}Y {1:0.###}{3}Z {2:0.###}", label.Point.X, label.Point.Y, label.Point.Z, delimiter);
            }
            Vectorf d = label.SecondPoint - label.Point;
            double length = Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
            return string.Format(c, "D {0:0.###}{4}dX {1:0.###}{4}dY {2:0.###}{4}dZ {3:0.###}", length, d.X, d.Y, d.Z, delimiter);
        }

        private int IndexAt(int winX, int winY)
        {
            lock (labels)
            {
                for (int i = labels.Count - 1; i >= 0; i--)
                {
                    if (labels[i].LastBox.Contains(winX, winY))
                    {
                        return i;
                    }
                }
                return -1;
            }
        }

        private Vector3 Project(Vectorf p)
        {
            int[] viewport = lastDraw.GetViewport();
            Vector4 clip = Vector4.Transform(new Vector4(p.X, p.Y, p.Z, 1), lastDraw.ModelviewMatrix * lastDraw.ProjectionMatrix);
            if (clip.W == 0)
            {
                return new Vector3(0, 0, -1);
            }
            return new Vector3(
                viewport[0] + (clip.X / clip.W + 1) * viewport[2] / 2,
                viewport[1] + (clip.Y / clip.W + 1) * viewport[3] / 2,
                (clip.Z / clip.W + 1) / 2);
        }

        private Vector3 Unproject(float glX, float glY, float depth)
        {
            int[] viewport = lastDraw.GetViewport();
            Matrix4 inverse = Matrix4.Invert(lastDraw.ModelviewMatrix * lastDraw.ProjectionMatrix);
            var ndc = new Vector4(2 * (glX - viewport[0]) / viewport[2] - 1, 2 * (glY - viewport[1]) / viewport[3] - 1, 2 * depth - 1, 1);
            Vector4 world = Vector4.Transform(ndc, inverse);
            return new Vector3(world.X / world.W, world.Y / world.W, world.Z / world.W);
        }

        private static Size MeasureText(string text, LabelAppearance la)
        {
            using (var bitmap = new Bitmap(1, 1))
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                SizeF size = graphics.MeasureString(text, la.GetFont());
                int padding = (int)Math.Ceiling(la.CornerSize / 2) + 2;
                return new Size((int)Math.Ceiling(size.Width) + 2 * padding, (int)Math.Ceiling(size.Height) + 2 * padding);
            }
        }

        private static void DrawBox(int left, int bottom, Size size, string text, LabelAppearance la)
        {
            int padding = (int)Math.Ceiling(la.CornerSize / 2) + 2;
            var pixels = new byte[size.Width * size.Height * 4];
            using (var bitmap = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
                using (var back = new SolidBrush(la.UseTransparency ? Color.FromArgb(200, la.Back) : la.Back))
                using (var border = new Pen(la.Border, Math.Max(1, la.LineWidth)))
                using (var textBrush = new SolidBrush(la.Text))
                {
                    graphics.Clear(Color.Transparent);
                    graphics.FillRectangle(back, 0, 0, size.Width - 1, size.Height - 1);
                    graphics.DrawRectangle(border, 0, 0, size.Width - 1, size.Height - 1);
                    graphics.DrawString(text, la.GetFont(), textBrush, padding, padding);
                }
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, size.Width, size.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    for (int row = 0; row < size.Height; row++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * size.Width * 4, size.Width * 4);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
            }

            GL.PushAttrib(AttribMask.EnableBit | AttribMask.ColorBufferBit | AttribMask.PixelModeBit);
            GL.Disable(EnableCap.DepthTest);
            GL.Disable(EnableCap.Lighting);
            if (la.UseTransparency)
            {
                GL.Enable(EnableCap.Blend);
                GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            }
            else
            {
                GL.Disable(EnableCap.Blend);
            }
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
            // Rows run from the top, so the image is drawn downwards from the top left corner.
            GL.WindowPos2(left, bottom + size.Height);
            GL.PixelZoom(1, -1);
            GL.DrawPixels(size.Width, size.Height, OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, pixels);
            GL.PixelZoom(1, 1);
            GL.PopAttrib();
        }
    }
}
