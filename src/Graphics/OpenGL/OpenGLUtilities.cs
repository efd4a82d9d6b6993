using System;
using System.Drawing;
using System.Threading;
using System.Windows;

using OpenTK;
using OpenTK.Graphics.OpenGL;

using MeldeRix;

using MeldeRix.Util;

namespace MeldeRix.Graphics.OpenGL
{
	/// <summary>
	/// Utility functions for OpenGL.
	/// Implements singleton design. GetInstance() returns the singleton.
	/// </summary>
	public class OpenGLUtilities : IOpenGLUtilities
	{
		/// <summary>
		/// Value of a vertex buffer object that is not allocated.
		/// </summary>
		public const int NoVbo = -1;

		/// <summary>
		/// Value of a display list that is not allocated.
		/// </summary>
		public const int NoDisplayList = 0;

		/// <summary>
		/// The highest reserved id.
		/// </summary>
		public const int MaxReservedId = 1000;

		/// <summary>
		/// The first id that is not reserved.
		/// </summary>
		public const int FirstUnreservedId = 1001;

		private static OpenGLUtilities instance;

		/// <summary>
		/// Picking one point checks a point or its surrounding as specified by a delta for a valid color. The colors are encoded using the standard encode and decode.
		/// </summary>
		/// <param name="x">X position relative to window</param>
		/// <param name="y">Y position relative to window</param>
		/// <param name="delta">The delta to use. 1 means only a point check, larger values add a surrounding delta check.</param>
		/// <param name="pickingInfo">Returns information about the pick</param>
		/// <returns>If a valid color is found or not</returns>
		public static bool PickPoint(int x, int y, int delta, out OpenGLUtilities.PickingInfo pickingInfo)
		{
			pickingInfo = null;
			// Searches rings of growing distance around (x, y). Each ring tries the four diagonal
			// corners and then the four axis neighbours, and the first hit wins. A delta of 1
			// checks only the point itself and a delta of 0 checks nothing.
			for (int deltaIter = 0; deltaIter != delta && pickingInfo == null; deltaIter++)
			{
				for (int i = 0; i != 8; i++)
				{
					int originalX = x;
					int originalY = y;
					switch (i)
					{
						case 0:
							originalX -= deltaIter;
							originalY -= deltaIter;
							break;
						case 1:
							originalX -= deltaIter;
							originalY += deltaIter;
							break;
						case 2:
							originalX += deltaIter;
							originalY -= deltaIter;
							break;
						case 3:
							originalX += deltaIter;
							originalY += deltaIter;
							break;
						case 4:
							originalX += deltaIter;
							break;
						case 5:
							originalX -= deltaIter;
							break;
						case 6:
							originalY += deltaIter;
							break;
						case 7:
							originalY -= deltaIter;
							break;
					}
					if (PickPoint(originalX, originalY, out pickingInfo))
					{
						return true;
					}
					// At distance 0 all eight offsets are the same pixel, so it is tried once.
					if (deltaIter == 0)
					{
						break;
					}
				}
				if (pickingInfo != null)
				{
					break;
				}
			}
			return false;
		}

		/// <summary>
		/// Encodes an ID in a System.Drawing.Color. This method can encode 16777216 different colors (2 ^ 24).
		/// </summary>
		/// <param name="id">The ID to encode.</param>
		/// <returns>The resulting color.</returns>
		public static Color IdToColor(int id)
		{
			byte r;
			byte g;
			byte b;

			IdToColor(id, out r, out g, out b);

			return Color.FromArgb(r, g, b);
		}

		/// <summary>
		/// Encodes an ID in a System.Drawing.Color. This method can encode 16777216 different colors (2 ^ 24).
		/// </summary>
		/// <param name="id">The ID to encode.</param>
		/// <param name="redByte">id encoded in red</param>
		/// <param name="greenByte">id encoded in green</param>
		/// <param name="blueByte">id encoded in blue</param>
		public static void IdToColor(int id, out byte redByte, out byte greenByte, out byte blueByte)
		{
			// Packs the low 24 bits as red, green and blue. Example: id 70000 gives r=1, g=17,
			// b=112. Ids differing only above bit 23 encode to the same colour.
			redByte = (byte) ((id >> 16) & 0xFF);
			greenByte = (byte) ((id >> 8) & 0xFF);
			blueByte = (byte) (id & 0xFF);
		}

		/// <summary>
		/// Decodes an ID from the supplied bytes
		/// </summary>
		/// <param name="id">The ID decoded from the supplied bytes.</param>
		/// <param name="redByte">id encoded in red</param>
		/// <param name="greenByte">id encoded in green</param>
		/// <param name="blueByte">id encoded in blue</param>
		public static void ColorToId(out int id, byte redByte, byte greenByte, byte blueByte)
		{
			// Inverse of IdToColor. Example: (1, 17, 112) gives 65536 + 4352 + 112 = 70000.
			id = (redByte << 16) + (greenByte << 8) + (blueByte);
		}

		/// <summary>
		/// Get information about the point on some pixel.
		/// </summary>
		/// <param name="x">x location on screen</param>
		/// <param name="y">y location on screen</param>
		/// <param name="pickingInfo">Information about the picked object.</param>
		/// <returns>If the pick was successfull</returns>
		public static bool PickPoint(int x, int y, out OpenGLUtilities.PickingInfo pickingInfo)
		{
			pickingInfo = null;
			int[] viewport = new int[4];
			GL.GetInteger(GetPName.Viewport, viewport);
			float winX = (float) x;
			// Window y runs downwards while OpenGL y runs upwards from the bottom edge. Example:
			// with a viewport height of 600, y=0 becomes row 599.
			float winY = (float) viewport[3] - (float) y - 1;
			float winZ = 0.0f;
			// Pixels outside the current viewport are rejected before any read.
			if (winX < viewport[0] || winX >= viewport[0] + viewport[2] || winY < viewport[1] || winY >= viewport[1] + viewport[3])
			{
				return false;
			}
			GL.ReadPixels((int) winX, (int) winY, 1, 1, PixelFormat.DepthComponent, PixelType.Float, ref winZ);
			// A depth of exactly 1.0 is the far plane, which is treated as background with nothing
			// to pick.
			if (winZ == 1.0f)
			{
				return false;
			}
			Vectorf vecStart;
			Vectorf vecStop;
			// Unprojecting the diagonal neighbour at the same depth gives the scene size of one
			// pixel. This is stored as Error.
			if (!Unproject(new Point2d<int>((int) winX, (int) winY), winZ, false, out vecStart) || !Unproject(new Point2d<int>((int) winX + 1, (int) winY + 1), winZ, false, out vecStop))
			{
				return false;
			}
			float dPickedColorRed = 0.0f;
			float dPickedColorGreen = 0.0f;
			float dPickedColorBlue = 0.0f;
			GL.ReadPixels((int) winX, (int) winY, 1, 1, PixelFormat.Red, PixelType.Float, ref dPickedColorRed);
			GL.ReadPixels((int) winX, (int) winY, 1, 1, PixelFormat.Green, PixelType.Float, ref dPickedColorGreen);
			GL.ReadPixels((int) winX, (int) winY, 1, 1, PixelFormat.Blue, PixelType.Float, ref dPickedColorBlue);
			// Channels are read as floats in 0..1 and scaled back to bytes before decoding the id.
			byte pickedColorRed = (byte) (dPickedColorRed * 255.0f + 0.5f);
			byte pickedColorGreen = (byte) (dPickedColorGreen * 255.0f + 0.5f);
			byte pickedColorBlue = (byte) (dPickedColorBlue * 255.0f + 0.5f);
			int pickedId;
			ColorToId(out pickedId, pickedColorRed, pickedColorGreen, pickedColorBlue);
			pickingInfo = new OpenGLUtilities.PickingInfo
			{
				ScenePoint = new Vectorf(vecStart),
				Color = Color.FromArgb(pickedColorRed, pickedColorGreen, pickedColorBlue),
				Id = pickedId,
				Error = (float) (vecStop - vecStart).Length,
				WinX = x,
				WinY = y,
				DepthBufferZ = winZ
			};
			return true;
		}

		/// <summary>
		/// Calculate the screen position for a point in the scene using OpenGL.
		/// </summary>
		/// <param name="pointInScene">The points position in 3D</param>
		/// <param name="flipY">If true, hte y axis will be flipped</param>
		/// <param name="pointOnScreen">The points position on the screen</param>
		/// <returns></returns>
		public static bool Project(Vectorf pointInScene, bool flipY, out Vectorf pointOnScreen)
		{
			int[] dViewport = new int[4];
			GL.GetInteger(GetPName.Viewport, dViewport);
			Vector4 vecIn = new Vector4(pointInScene.X, pointInScene.Y, pointInScene.Z, 1.0f);
			float[] dModelviewMatrix = new float[16];
			float[] dProjectionMatrix = new float[16];
			GL.GetFloat(GetPName.ModelviewMatrix, dModelviewMatrix);
			GL.GetFloat(GetPName.ProjectionMatrix, dProjectionMatrix);
			Matrix4 matProjection = ManagedConverters.ConvertToOpenGL(dProjectionMatrix);
			Matrix4 matModelview = ManagedConverters.ConvertToOpenGL(dModelviewMatrix);
			Matrix4 fin = matModelview;
			// Under OpenTK's row-vector convention this product applies modelview before
			// projection.
			Matrix4.Mult(ref fin, ref matProjection, out fin);
			vecIn = Vector4.Transform(vecIn, fin);
			// A w of 0 cannot be divided by, so no screen position exists.
			if (vecIn.W == 0.0f)
			{
				pointOnScreen = null;
				return (false);
			}
			vecIn.X /= vecIn.W;
			vecIn.Y /= vecIn.W;
			vecIn.Z /= vecIn.W;
			// Maps normalized device coordinates from -1..1 to 0..1 and then to pixels. Example:
			// x=0 with viewport (0, 0, 800, 600) gives 400. Z stays in 0..1 as a depth value.
			vecIn.X = vecIn.X * 0.5f + 0.5f;
			vecIn.Y = vecIn.Y * 0.5f + 0.5f;
			vecIn.Z = vecIn.Z * 0.5f + 0.5f;
			vecIn.X = dViewport[0] + dViewport[2] * vecIn.X;
			vecIn.Y = dViewport[1] + dViewport[3] * vecIn.Y;
			// Flipping gives top-down window coordinates, measured from the viewport height.
			if(flipY) vecIn.Y = dViewport[3] - vecIn.Y;
    		
			pointOnScreen = new Vectorf(vecIn.X, vecIn.Y, vecIn.Z);
			return true;
		}

		/// <summary>
		/// Calculate the scene position for a point on screen using OpenGL.
		/// </summary>
		/// <param name="pointOnScreen">The points position on the screen</param>
		/// <param name="depth">The depth for the pick</param>
		/// <param name="flipY">If true, hte y axis will be flipped</param>
		/// <param name="pointInScene">The points position in 3D</param>
		/// <returns></returns>
		public static bool Unproject(Point2d<int> pointOnScreen, float depth, bool flipY, out Vectorf pointInScene)
		{
			int[] dViewport = new int[4];
			GL.GetInteger(GetPName.Viewport, dViewport);
			Vector4 vecIn = new Vector4((float) pointOnScreen.X, (float) pointOnScreen.Y, depth, 1.0f);
			if (flipY)
			{
				vecIn.Y = dViewport[3] - vecIn.Y;
			}
			// Reverses Project: pixels are mapped to 0..1 and then to -1..1. The depth is mapped
			// from 0..1 to -1..1.
			vecIn.X = (vecIn.X - dViewport[0]) / dViewport[2];
			vecIn.Y = (vecIn.Y - dViewport[1]) / dViewport[3];
			vecIn.X = vecIn.X * 2.0f - 1.0f;
			vecIn.Y = vecIn.Y * 2.0f - 1.0f;
			vecIn.Z = vecIn.Z * 2.0f - 1.0f;
			float[] dModelviewMatrix = new float[16];
			float[] dProjectionMatrix = new float[16];
			GL.GetFloat(GetPName.ModelviewMatrix, dModelviewMatrix);
			GL.GetFloat(GetPName.ProjectionMatrix, dProjectionMatrix);
			Matrix4 matProjection = ManagedConverters.ConvertToOpenGL(dProjectionMatrix);
			Matrix4 matModelview = ManagedConverters.ConvertToOpenGL(dModelviewMatrix);
			Matrix4 fin = matModelview;
			Matrix4.Mult(ref fin, ref matProjection, out fin);
			fin.Invert();
			vecIn = Vector4.Transform(vecIn, fin);
			// A w of 0 means the point has no finite scene position.
			if (vecIn.W == 0.0f)
			{
				pointInScene = null;
				return (false);
			}
			pointInScene = new Vectorf(vecIn.X / vecIn.W, vecIn.Y / vecIn.W, vecIn.Z / vecIn.W);
			return true;
		}

		/// <summary>
		/// Checks for an OpenGL error and throws it as an exception.
		/// </summary>
		public static void CheckForOpenGlError(bool throwException)
		{
			var errorCode = GL.GetError();

			if (errorCode != ErrorCode.NoError)
			{
				string error = "OpenGL function call failed";

				// The thread id is included because OpenGL calls are only valid on the thread
				// holding the context. GetError returns one flag per call, so further errors can
				// remain queued.
				error += ": [" + ((int) errorCode).ToString() + " - Thread: " + Thread.CurrentThread.ManagedThreadId.ToString() + " ] " + errorCode.ToString();

				DebugWin.WriteLine(error);

				if (throwException)
				{
					//If we errored in the middle of building displaylists, or doing blending,
					//we can have problems later, just throw again to abort.
					InvalidOperationException excep = new InvalidOperationException(error);

					throw (excep);
				}
			}
		}

		/// <summary>
		/// Computes a RGB light color associated with the given light intensity. Useful to give a fixed value for the unneeded G and B light parameters.
		/// </summary>
		/// <param name="intensity">Light intensity associated with the color, between 0 and 1.</param> 
		/// <returns>The associated color.</returns>
		public static Color LightColorFromIntensity(float intensity)
		{
			// Example: 0.5 gives grey (127, 127, 127). Values outside 0..1 produce channel values
			// FromArgb does not accept.
			return Color.FromArgb(255, (int)(intensity * 255), (int)(intensity * 255), (int)(intensity * 255));
		}

		/// <summary>
		/// Returns the shared instance of the class OpenGLUtilities.
		/// Implements singleton design.
		/// </summary>
		public static OpenGLUtilities GetInstance()
		{
			if (instance == null)
			{
				// Created on first use and reused afterwards.
				instance = new OpenGLUtilities();
			}

			return instance;
		}

		/// <see cref="IOpenGLUtilities.GetScreenSize()"/>
		public System.Windows.Size GetScreenSize()
		{
			int[] dViewport = new int[4];

			GL.GetInteger(GetPName.Viewport, dViewport);

			return new System.Windows.Size(dViewport[2], dViewport[3]);
		}

		/// <see cref="IOpenGLUtilities.GetViewDirection()"/>
		public Vectorf GetViewDirection()
		{
			// Start at the screen origin and ray pick along z
			Point2d<int> pointOnScreen = new Point2d<int>(0, 0);

			// Unprojects the same screen point at the near depth (0) and the far depth (1). The
			// difference is the viewing ray through the top-left screen corner.
			if (OpenGLUtilities.Unproject(pointOnScreen, 0.0f, true, out Vectorf start)
				&& OpenGLUtilities.Unproject(pointOnScreen, 1.0f, true, out Vectorf end))
			{
				Vectorf viewDirection = end - start;
				// A zero-length vector is returned unnormalized.
				if (viewDirection.LengthSq > 0)
				{
					viewDirection.Normalize();
				}

				return new Vectorf(viewDirection.X, viewDirection.Y, viewDirection.Z);
			}

			// Fallback when either unprojection fails.
			return new Vectorf(0, 0, 1.0f);
		}

		/// <see cref="IOpenGLUtilities.GetOverlayTransformationMatrix()"/>
		public TransformationMatrixManaged GetOverlayTransformationMatrix()
		{
			System.Windows.Size screenSize = GetScreenSize();
			// A centred orthographic box the size of the viewport with depth -300..300. Example:
			// an 800x600 viewport spans x -400..400 and y -300..300.
			var mtx = Matrix4.CreateOrthographic((float)screenSize.Width, (float)screenSize.Height, -300.0f, 300.0f);
			return ManagedConverters.Convert(ref mtx);
		}

		/// <summary>
		/// This method allocates a display list, but checks if the display 
		/// list is already allocated in which case does nothing.
		/// The point of this routine is to work similar (but not identical)
		/// to an object orientated reference holder.
		/// </summary>
		/// <param name="displayList">The display list reference.</param>
		public static void SafeCreateDisplayList(ref int displayList)
		{
			if (displayList != NoDisplayList)
			{
				return;
			}

			// GenLists returns 0 on failure, so the handle stays NoDisplayList.
			displayList = GL.GenLists(1);
		}

		/// <summary>
		/// This method deletes a display list and sets the display
		/// list to be 0 in acordance with the openGL convension.
		/// </summary>
		/// <param name="displayList">The display list reference.</param>
		public static void SafeDeleteDisplayList(ref int displayList)
		{
			if (displayList == NoDisplayList)
			{
				return;
			}

			GL.DeleteLists(displayList, 1);
			// Resetting the handle makes a second delete call a no-op.
			displayList = NoDisplayList;
		}

		/// <summary>
		/// This method deletes a VertexBufferObject and sets the display
		/// list to be NoVbo.
		/// </summary>
		/// <param name="vboIndex">The vbo index.</param>
		public static void SafeDeleteVertexBufferObject(ref int vboIndex)
		{
			if (vboIndex == NoVbo)
			{
				return;
			}

			GL.DeleteBuffers(1, new int[] { vboIndex });
			// Resetting the handle makes a second delete call a no-op.
			vboIndex = NoVbo;
		}

		/// <summary>
		/// This method allocates a VertexBufferObject, but checks if the
		/// VertexBufferObject is already allocated in which case does nothing.
		/// The point of this routine is to work similar (but not identical)
		/// to an object orientated reference holder.
		/// </summary>
		/// <param name="vboIndex">The vbo index.</param>
		public static void SafeCreateVertexBufferObject(ref int vboIndex)
		{
			if (vboIndex != NoVbo)
			{
				return;
			}

			// The -1 copied in here is overwritten by GenBuffers.
			int[] tempVbo = new int[] { vboIndex };

			GL.GenBuffers(1, tempVbo);
			vboIndex = tempVbo[0];
		}

		/// <summary>
		/// Prints a debug warning if the supplied displaylist is not 0.
		/// No warning if displayList is 0, since 0 is the no-display-list value.
		/// </summary>
		public static void CheckDisplayListReleased(int displayList)
		{
			if (displayList == NoDisplayList)
			{
				return;
			}

			DebugWin.WriteLine("DisplayList was not released");
		}

		/// <summary>
		/// Prints a debug warning if the supplied Vbo is not -1.
		/// No warning if the Vbo is NoVbo.
		/// </summary>
		/// <param name="vbo">The vbo to check.</param>
		public static void CheckVertexBufferObject(int vbo)
		{
			if (vbo == NoVbo)
			{
				return;
			}

			DebugWin.WriteLine(@"VertexBufferObject was not released");
		}

		/// <summary>
		/// Updates the Vertex Buffer Object linked to element array buffer with new data.
		/// </summary>
		/// <param name="vbo">The Vertex Buffer Object to update. If it does not exist, it will be created.</param>
		/// <param name="newData">The new data.</param>
		/// <param name="sizeInBytes">The size in bytes.</param>
		public static void SafeUpdateVertexBufferObjectElementArrayBuffer(ref int vbo, IntPtr newData, int sizeInBytes)
		{
			SafeCreateVertexBufferObject(ref vbo);
			// The buffer stays bound to ElementArrayBuffer after return. BufferData replaces the
			// whole store, and sizeInBytes must not exceed the memory at newData.
			GL.BindBuffer(BufferTarget.ElementArrayBuffer, vbo);

			GL.BufferData(BufferTarget.ElementArrayBuffer,
				(IntPtr)sizeInBytes,
				(IntPtr)newData, BufferUsageHint.StaticDraw);

		}
		/// <summary>
		/// Updates the Vertex Buffer Object linked to element array buffer with new data.
		/// </summary>
		/// <param name="vbo">The Vertex Buffer Object to update. If it does not exist, it will be created.</param>
		/// <param name="newData">The new data.</param>
		public static void SafeUpdateVertexBufferObjectElementArrayBuffer(ref int vbo, int[] newData)
		{
			SafeCreateVertexBufferObject(ref vbo);
			GL.BindBuffer(BufferTarget.ElementArrayBuffer, vbo);


			// Copy facet data to GPU
			GL.BufferData(BufferTarget.ElementArrayBuffer,
				(IntPtr)(newData.Length * sizeof(int)),
				newData, BufferUsageHint.StaticDraw);

		}


		/// <summary>
		/// Updates the Vertex Buffer Object linked to array buffer with new data.
		/// </summary>
		/// <param name="vbo">The Vertex Buffer Object to update. If it does not exist, it will be created.</param>
		/// <param name="newData">The new data.</param>
		/// <param name="sizeInBytes">The size in bytes.</param>
		public static void SafeUpdateVertexBufferObjectArrayBuffer(ref int vbo, IntPtr newData, int sizeInBytes)
		{
			SafeCreateVertexBufferObject(ref vbo);
			// The buffer stays bound to ArrayBuffer after return. The whole store is replaced with
			// sizeInBytes bytes.
			GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);

			GL.BufferData(BufferTarget.ArrayBuffer,
				(IntPtr)sizeInBytes,
				(IntPtr)newData, BufferUsageHint.StaticDraw);

		}

		/// <summary>
		/// Updates the Vertex Buffer Object linked to array buffer with new data.
		/// </summary>
		/// <param name="vbo">The Vertex Buffer Object to update. If it does not exist, it will be created.</param>
		/// <param name="newData">The new data.</param>
		public static void SafeUpdateVertexBufferObjectArrayBuffer(ref int vbo, float[] newData)
		{
			SafeCreateVertexBufferObject(ref vbo);
			GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);


			// Copy facet data to GPU
			GL.BufferData(BufferTarget.ArrayBuffer,
				(IntPtr)(newData.Length * sizeof(float)),
				newData, BufferUsageHint.StaticDraw);

		}

		/// <summary>
		/// Information about a picked point.
		/// </summary>
		public class PickingInfo
		{
			/// <summary>
			/// Gets or sets the scene point.
			/// </summary>
			/// <value>The scene point.</value>
			public Vectorf ScenePoint { get; set; }

			/// <summary>
			/// Gets or sets the color.
			/// </summary>
			/// <value>The color.</value>
			public System.Drawing.Color Color { get; set; }

			/// <summary>
			/// Gets or sets the id.
			/// </summary>
			/// <value>The id.</value>
			public int Id { get; set; }

			/// <summary>
			/// Gets or sets the error.
			/// </summary>
			/// <value>The error.</value>
			public float Error { get; set; }

			/// <summary>
			/// Gets or sets the win X.
			/// </summary>
			/// <value>The win X.</value>
			public int WinX { get; set; }

			/// <summary>
			/// Gets or sets the win Y.
			/// </summary>
			/// <value>The win Y.</value>
			public int WinY { get; set; }

			/// <summary>
			/// Gets or sets the depth buffer z.
			/// </summary>
			/// <value>The depth buffer z.</value>
			public float DepthBufferZ { get; set; }
		}
	}
}
