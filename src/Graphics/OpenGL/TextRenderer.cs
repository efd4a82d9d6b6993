/*
 * Draws a text label at a 3D point with legacy OpenGL, optionally facing the viewer and centred on
 * the point. The OpenGL text object is built lazily on the first Draw and released by
 * FreeResources, which does nothing if Draw never ran.
 */
using System.Drawing;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix.Graphics.OpenGL
{
    public class TextRenderer : IGraphicsResource
    {
        private OpenGLText openGLText;
        private readonly Font font;
        public TextRenderer(Font font)
        {
            this.font = font;
        }

        public void FreeResources()
        {
            openGLText?.FreeResources();
        }

        public Color Color { get; set; }

        public void Draw(string text, float pozX, float pozY, float pozZ, float angleX = 0, float angleY = 0, float angleZ = 0, bool centered = true, bool billboard = true)
        {
            if (openGLText == null)
            {
                openGLText = new OpenGLText(font);
            }

            // Saving all attributes and the matrix means the colour and transforms below leave the
            // caller's state unchanged.
            GL.PushAttrib(AttribMask.AllAttribBits);
            GL.PushMatrix();

            float widthOfLabelText = 0;
            float heigthOfLabelText = 0;

            if (centered)
            {
                var labelSize = openGLText.Measure(text);

                widthOfLabelText = labelSize.Width;
                heigthOfLabelText = labelSize.Height;
            }

            GL.Translate(pozX, pozY, pozZ);

            // The billboard is set after the move to the point so the position is kept, and before
            // the rotations so they turn the text relative to the screen.
            if (billboard)
            {
                SetSphericalBillboard();
            }

            if (angleX != 0)
            {
                GL.Rotate(angleX, 1f, 0f, 0f);
            }
            if (angleY != 0)
            {
                GL.Rotate(angleY, 0f, 1f, 0f);
            }
            if (angleZ != 0)
            {
                GL.Rotate(angleZ, 0f, 0f, 1f);
            }

            if (centered)
            {
                GL.Translate(-widthOfLabelText / 2, -heigthOfLabelText / 3, 0f);
                // -heigthOfLabelText / 3 a magical value that gives the best results
            }

            GL.Color3(Color);
            openGLText.Draw(new Vectorf(), text);

            if (billboard)
            {
                ResetSphericalBillboard();
            }

            GL.PopMatrix();
            GL.PopAttrib();
        }

        private void SetSphericalBillboard()
        {
            GL.PushMatrix();

            GL.GetFloat(GetPName.ModelviewMatrix, out Matrix4 m);
            // Overwriting the upper 3×3 block with the identity drops the modelview's rotation and
            // scale but keeps its translation, so the text faces the camera.
            m.M11 = 1; m.M12 = 0; m.M13 = 0;
            m.M21 = 0; m.M22 = 1; m.M23 = 0;
            m.M31 = 0; m.M32 = 0; m.M33 = 1;
            GL.LoadMatrix(ref m);
        }

        private void ResetSphericalBillboard()
        {
            // Pops the extra matrix pushed by SetSphericalBillboard; the two must stay paired or
            // the stack is unbalanced before Draw's own pop.
            GL.PopMatrix();
        }
    }
}
