/*
 * Draws an orientation cross into a corner or the bottom center of the viewport: three colored
 * arrows, a black center sphere and X/Y/Z labels. ShowCross creates the text renderer and GLU
 * quadric on first use. It then sets up an offset, mirrored orthographic projection from
 * CrossPosition and applies only the rotation parts of the focus and WCS matrices. Finally it
 * calls DrawCross, which builds the arrows and draws the labels in an order set by the view
 * direction. The quadric and renderer persist across calls and are released only through Dispose
 * or Cleanup, because the finalizer passes false and skips Cleanup.
 */
using System;
using System.Drawing;
using OpenTK.Graphics.OpenGL;
using OpenTK.Graphics;

namespace MeldeRix.Graphics.OpenGL
{
	public class Gnomon : IDisposable
	{
		/// <summary>
		/// Enumeration to specify the location of the cross on screen.
		/// </summary>
		public enum mwScreenPosition
		{
			BOTTOM_LEFT, BOTTOM_RIGHT, BOTTOM_CENTER, TOP_LEFT, TOP_RIGHT
		}



		public mwScreenPosition CrossPosition { get; set; }
		public Color XAxisArrowColor { get; set; }
		public Color YAxisArrowColor { get; set; }
		public Color ZAxisArrowColor { get; set; }
		public Color XAxisLabelColor { get; set; }
		public Color YAxisLabelColor { get; set; }
		public Color ZAxisLabelColor { get; set; }

		private TextRenderer text;
		IntPtr m_quadratic;

		/// <summary>
		/// Scale for the arrows and the ortho extent; at 1.0 the arrow keeps its base units of a
		/// 50-unit shaft plus a 15-unit cone.
		/// </summary>
		private const float SIZE_FACTOR = 1.0f;

		/// <summary>
		/// Static and shared by every instance; the text renderer created in ShowCross uses this
		/// font for the axis labels.
		/// </summary>
		public static Font Font = new Font("Arial", 20.0f);
		public static Font FontInScene = new Font("Arial", 10.0f);

		public Gnomon()
		{
			this.CrossPosition = mwScreenPosition.BOTTOM_LEFT;
			this.XAxisArrowColor = Color.FromArgb(255, 255, 0, 0);
			this.YAxisArrowColor = Color.FromArgb(255, 0, 255, 0);
			this.ZAxisArrowColor = Color.FromArgb(255, 0, 0, 255);

			this.XAxisLabelColor = Color.FromArgb(255, 230, 26, 26);
			this.YAxisLabelColor = Color.FromArgb(255, 26, 230, 26);
			this.ZAxisLabelColor = Color.FromArgb(255, 26, 26, 230);

		}

		~Gnomon()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				Cleanup();
			}
		}

		/// <summary>
		/// Resets both handles after freeing them, so a second call does nothing and a later
		/// ShowCross recreates them.
		/// </summary>
		public void Cleanup()
		{
			if (!m_quadratic.Equals(IntPtr.Zero))
			{
				Glu.DeleteQuadric(m_quadratic);
				m_quadratic = IntPtr.Zero;
			}
			if (text!=null)
			{
				text.FreeResources();
				text = null;
			}
		}

		public void ShowCross(MeldeRix.Util.CameraView currentView, OpenTK.Matrix4 focusMatrix, OpenTK.Matrix4 wcsMatrix)
		{
			if (text == null)
			{
				text = new TextRenderer(Font);
			}

			// The quadric is configured once (filled, inward orientation, smooth normals) and
			// reused for every cylinder and the sphere.
			if (m_quadratic.Equals(IntPtr.Zero))
			{
				m_quadratic = Glu.NewQuadric();
				Glu.QuadricDrawStyle(m_quadratic, QuadricDrawStyle.Fill);
				Glu.QuadricOrientation(m_quadratic, QuadricOrientation.Inside);
				Glu.QuadricNormal(m_quadratic, QuadricNormal.Smooth);
			}

			// ViewportBit saves the current depth range, so PopAttrib restores it after the cross
			// is squeezed into the near half 0..0.5.
			GL.PushAttrib(AttribMask.ViewportBit);
			GL.DepthRange(0.0, 0.5);
			GL.MatrixMode(MatrixMode.Projection);
			GL.PushMatrix();
			GL.LoadIdentity();

			int windowOffsetX = 0;
			int windowOffsetY = 0;
			float factorX = SIZE_FACTOR;
			float factorY = SIZE_FACTOR;
			// Offsets move the ortho box per corner, e.g. an 800x600 view gives TOP_RIGHT x=700,
			// y=500 and BOTTOM_CENTER x=362, y=0.
			switch (CrossPosition)
			{
				case mwScreenPosition.BOTTOM_LEFT:
					windowOffsetY = 0;
					windowOffsetX = 0;
					break;
				case mwScreenPosition.BOTTOM_RIGHT:
					windowOffsetY = 0;
					windowOffsetX = currentView.Width - 100;
					break;
				case mwScreenPosition.BOTTOM_CENTER:
					windowOffsetY = 0;
					windowOffsetX = currentView.Width / 2 - 38;
					break;
				case mwScreenPosition.TOP_LEFT:
					windowOffsetY = currentView.Height - 100;
					windowOffsetX = 0;
					break;
				case mwScreenPosition.TOP_RIGHT:
					windowOffsetY = currentView.Height - 100;
					windowOffsetX = currentView.Width - 100;
					break;
				default:
					throw new InvalidOperationException("Unknown cross position setting!");
			}

			// Left exceeds right and bottom exceeds top, so x and y are mirrored; BOTTOM_LEFT on
			// 800x600 spans x from 80 to -800 and y from 80 to -600, and the ±10,000,000 depth
			// span keeps the rotated arrows from being clipped in z.
			GL.Ortho(80 * factorX + windowOffsetX, windowOffsetX - currentView.Width, 80 * factorY + windowOffsetY, windowOffsetY - currentView.Height, 10000000, -10000000);

			GL.MatrixMode(MatrixMode.Modelview);
			GL.PushMatrix();

			float centerX = (float) currentView.CameraCenter.X;
			float centerY = (float) currentView.CameraCenter.Y;
			float centerZ = (float) currentView.CameraCenter.Z;
			GL.Translate(centerX, centerY, centerZ);

			// Clearing M41..M43 drops the translation row, so only rotation and scale reach the
			// cross; Matrix4 is a struct, so the caller's matrices stay unchanged.
			focusMatrix.M41 = 0.0f;
			focusMatrix.M42 = 0.0f;
			focusMatrix.M43 = 0.0f;
			GL.MultMatrix(ref focusMatrix);

			wcsMatrix.M41 = 0.0f;
			wcsMatrix.M42 = 0.0f;
			wcsMatrix.M43 = 0.0f;
			GL.MultMatrix(ref wcsMatrix);


			// Normalizing keeps the per-axis products in DrawCross within -1..1, which makes the
			// label ordering comparable across axes.
			DrawCross(currentView.ViewDirection.Normalized());

			GL.PopMatrix();
			GL.MatrixMode(MatrixMode.Projection);
			GL.PopMatrix();
			GL.MatrixMode(MatrixMode.Modelview);
			GL.PopAttrib();
		}

		private void DrawCross(MeldeRix.Vectorf normalizedViewDir)
		{
			// Pushing all attributes lets the enable/disable calls below be undone by the
			// PopAttrib at the end.
			GL.PushAttrib(AttribMask.AllAttribBits);
			GL.Enable(EnableCap.ColorMaterial);

			GL.PushMatrix();


			// Each arrow is built along local +z and the rotations accumulate on one matrix: 180°
			// about y points the first arrow along -z, the next turn along -y, and the last along
			// -x.
			GL.Color3(ZAxisArrowColor);
			GL.Rotate(180, 0, 1, 0);
			GL.Scale(SIZE_FACTOR, SIZE_FACTOR, SIZE_FACTOR);
			DrawCoordinateSystemArrow();
     
			GL.Color3(YAxisArrowColor);
			GL.Rotate(-90, -1, 0, 0);
			DrawCoordinateSystemArrow();

			GL.Color3(XAxisArrowColor);
			GL.Rotate(90, 0, 1, 0);
			DrawCoordinateSystemArrow();
			
			GL.PopMatrix();

			GL.PushMatrix();
			GL.Color3(0.0f, 0.0f, 0.0f);
			// Own push/pop so the sphere sits at the origin, untouched by the arrow rotations.
			Glu.Sphere(m_quadratic, 5.0, 10, 10);
			GL.PopMatrix();


			GL.Disable(EnableCap.ColorMaterial);
			GL.Disable(EnableCap.Lighting);
			GL.Disable(EnableCap.DepthTest);

			// Float products of the view direction with each unit axis; the labels are ordered by
			// these values.
			float x = normalizedViewDir * Vectorf.UnitX;
			float y = normalizedViewDir * Vectorf.UnitY;
			float z = normalizedViewDir * Vectorf.UnitZ;

			// Labels are drawn in ascending order and depth testing is off, so later labels paint
			// over earlier ones; e.g. x=0.2, y=-0.5, z=0.9 draws Y, X, then Z, and ties fall
			// through to the last branch.
			if (x < y && x < z)
			{
				DrawXLetter();
				if (y < z)
				{
					DrawYLetter();
					DrawZLetter();
				}
				else
				{
					DrawZLetter();
					DrawYLetter();
				}
			}
			else if (y < x && y < z)
			{
				DrawYLetter();
				if (x < z)
				{
					DrawXLetter();
					DrawZLetter();
				}
				else
				{
					DrawZLetter();
					DrawXLetter();
				}
			}
			else
			{
				DrawZLetter();
				if (x < y)
				{
					DrawXLetter();
					DrawYLetter();
				}
				else
				{
					DrawYLetter();
					DrawXLetter();
				}
			}
			GL.PopAttrib();
		}

		private void DrawXLetter()
		{
			text.Color = XAxisArrowColor;
			// Each label sits 75 units out on the negative side of its axis, matching the arrows'
			// -x/-y/-z direction and beyond the tip at 65 (50 shaft + 15 cone).
			text.Draw("X", (int)-75.0f, (int)5.0f, 0.0f, 0f, 0f, 0f, true, true);
		}

		private void DrawYLetter()
		{
			text.Color = YAxisArrowColor;
			text.Draw("Y", (int)5.0f, -75.0f, 0.0f, 0, 0, 0, true, true);
		}

		private void DrawZLetter()
		{
			text.Color = ZAxisArrowColor;
			text.Draw("Z", (int)(5.0f), (int)5.0f, -75.0f, 0, 180, 0, true, true);
		}

		private void DrawCoordinateSystemArrow()
		{
			// Shaft of radius 3 and length 50, then a cone from radius 7 to a point over 15 units;
			// the closing translate undoes the move so DrawCross can keep chaining rotations on
			// the same matrix.
			Glu.Cylinder(m_quadratic, 3, 3, 50, 10, 10);
			GL.Translate(0.0, 0.0, SIZE_FACTOR * 50.0);
			Glu.Cylinder(m_quadratic, 7, 0, 15, 10, 10);
			GL.Translate(0.0, 0.0, -SIZE_FACTOR * 50.0);

		}
	}
}
