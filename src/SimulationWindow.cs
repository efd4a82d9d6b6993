using MeldeRix.Graphics.CameraAnimation;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Simulations;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MeldeRix
{
	/// <summary>
	/// The plug-in's window: a GLControl that shows the session's simulation through the main
	/// rendering, seen through a <see cref="CameraView"/> that the <see cref="CameraAnimator"/>
	/// moves. It runs on a UI thread of its own (see <see cref="Open"/>), so the host's thread that
	/// streams and steps the simulation is not blocked. It applies the views the host sends
	/// (ISyncViewHandler) and renders the view for the host's print (IPrintHandler). Mouse, keys
	/// and touch are handled in SimulationWindow.Input.cs.
	/// </summary>
	public partial class SimulationWindow : Form, ICameraAnimatorInteractor, ISyncViewHandler, IPrintHandler
	{
		private readonly DataProvider dataProvider;
		private readonly Simulation simulation;
		private readonly ISimStreamParameterAdapter parameters;
		private readonly IWelrivikUbvsEventListener listener;
		private readonly INativeVerifyMoveFunctions nativeVerifyMoveFunctions = new NativeVerifyMoveFunctions();
		private readonly GLControl glControl;
		private readonly CameraAnimator cameraAnimator;
		private readonly Gnomon gnomon = new Gnomon();
		private readonly object viewLock = new object();
		private CameraView cameraView = new CameraView();
		private SimStreamRendering rendering;
		private Thread uiThread;

		// The offscreen buffers print tiles and the smart measure's stencil pass are drawn into;
		// kept while they have one size, released by Finish.
		private int printFramebuffer;
		private int printColorBuffer;
		private int printDepthBuffer;
		private Size printBufferSize;

		private SimulationWindow(DataProvider dataProvider, Simulation simulation, IWelrivikUbvsEventListener listener)
		{
			this.dataProvider = dataProvider;
			this.simulation = simulation;
			this.listener = listener;
			parameters = simulation.SimulationParameters;

			Text = simulation.SimType.ToString();
			ClientSize = new Size(800, 600);
			// Eight stencil bits: the measure library's picking needs a stencil buffer.
			glControl = new GLControl(new GraphicsMode(GraphicsMode.Default.ColorFormat, GraphicsMode.Default.Depth, 8)) { Dock = DockStyle.Fill };
			glControl.Paint += GlControl_Paint;
			glControl.Resize += GlControl_Resize;
			Controls.Add(glControl);
			cameraAnimator = new CameraAnimator(this);
			AttachInput();
		}

		/// <summary>
		/// Opens the window on a new UI thread and returns once it shows the simulation.
		/// </summary>
		public static SimulationWindow Open(DataProvider dataProvider, Simulation simulation, IWelrivikUbvsEventListener listener)
		{
			SimulationWindow window = null;
			var shown = new ManualResetEvent(false);
			var thread = new Thread(() =>
			{
				try
				{
					// Errors in the window's event handlers reach the host's log like those of
					// other background work.
					Application.ThreadException += (sender, e) => ExceptionHandler.GlobalInstance.ReportException(e.Exception);
					window = new SimulationWindow(dataProvider, simulation, listener);
					window.Shown += (sender, e) => shown.Set();
					Application.Run(window);
				}
				finally
				{
					shown.Set();
				}
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			shown.WaitOne();
			window.uiThread = thread;
			return window;
		}

		/// <summary>
		/// Closes the window from any thread and waits until its UI thread has ended.
		/// </summary>
		public void CloseWindow()
		{
			if (!IsDisposed)
			{
				Invoke((Action)Close);
			}
			uiThread.Join();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			glControl.MakeCurrent();
			rendering = new SimStreamRendering(dataProvider, parameters, nativeVerifyMoveFunctions);
			rendering.Broadcaster.RedrawRequired += Broadcaster_RedrawRequired;
			rendering.Register(simulation, Optional.None<IMachineDisplayAttributes>(), Optional.None<IToolpathAnalysisChangedNotifier>());
			simulation.Triangulate();
			SetInitialView();
			InitializeInput();
		}

		/// <summary>
		/// Hands the last view to the host and frees the rendering's GL resources.
		/// </summary>
		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			rendering.Broadcaster.RedrawRequired -= Broadcaster_RedrawRequired;
			ReleaseInput();
			CameraView view = GetCameraView();
			listener.UpdateLastViewUsed(view.CameraCenter, view.CameraEye, view.CameraUpDir, view.GetVirtualWidth());

			glControl.MakeCurrent();
			DeletePrintBuffers();
			gnomon.Cleanup();
			rendering.FreeResources();
			rendering.Dispose();
			base.OnFormClosed(e);
		}

		private void Broadcaster_RedrawRequired(object sender, EventArgs e)
		{
			Redraw();
		}

		/// <summary>
		/// Asks for a frame from any thread.
		/// </summary>
		private void Redraw()
		{
			if (IsHandleCreated && !IsDisposed)
			{
				BeginInvoke((Action)glControl.Invalidate);
			}
		}

		#region Drawing

		private void GlControl_Paint(object sender, PaintEventArgs e)
		{
			if (rendering == null)
			{
				return;
			}
			glControl.MakeCurrent();
			DrawView(GetCameraView(), glControl.ClientSize, new RectangleF(0, 0, 1, 1), 1f, true);
			glControl.SwapBuffers();
		}

		/// <summary>
		/// Draws a part of the view into a viewport of the given size: the part is given in
		/// fractions of the view, from its top left corner (the whole view is 0, 0, 1, 1). With
		/// the ini flag DrawInPickingMode the picking pass is shown instead. The smart measure's
		/// labels are drawn over the scene.
		/// </summary>
		private void DrawView(CameraView view, Size viewport, RectangleF part, float dipScalingFactor, bool withGnomon)
		{
			GL.Viewport(0, 0, viewport.Width, viewport.Height);
			if (UbvsIniParams.DrawInPickingMode)
			{
				DrawPickingPass(view, viewport, part, new RenderingOptions { IsPicking = true, IdentifyObject = true, DIPScalingFactor = dipScalingFactor });
				return;
			}
			GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);
			DrawBackground(part);

			Matrix4 lookAt = LoadView(view, part, out Matrix4 focus);
			rendering.PrepareDraw(simulation);
			rendering.Draw(simulation, parameters, new RenderingOptions { DIPScalingFactor = dipScalingFactor });
			GetSmartMeasure()?.DrawLabels(parameters);

			// The gnomon's letters are drawn by OpenGLText, which calls user32 and wgl: Windows only.
			if (withGnomon && parameters.GetShowGnomon() && Configuration.RunningOnWindows)
			{
				GL.LoadMatrix(ref lookAt);
				gnomon.ShowCross(view, focus, dataProvider.Wcs.Cast().ConvertToOpenGL());
			}
		}

		/// <summary>
		/// Loads the view's projection (its orthographic box cut to the part) and modelview (its
		/// look-at times the rendering's focus transform); returns the look-at.
		/// </summary>
		private Matrix4 LoadView(CameraView view, RectangleF part, out Matrix4 focus)
		{
			float width = view.Right - view.Left;
			float height = view.Top - view.Bottom;
			GL.MatrixMode(MatrixMode.Projection);
			GL.LoadIdentity();
			GL.Ortho(view.Left + width * part.Left, view.Left + width * part.Right,
			         view.Top - height * part.Bottom, view.Top - height * part.Top, view.Near, view.Far);

			GL.MatrixMode(MatrixMode.Modelview);
			Matrix4 lookAt = Matrix4.LookAt(ToVector3(view.CameraEye), ToVector3(view.CameraCenter), ToVector3(view.CameraUpDir));
			GL.LoadMatrix(ref lookAt);
			focus = rendering.GetSimulationRendering(simulation).GetFocusTransform().ConvertToOpenGL();
			GL.MultMatrix(ref focus);
			return lookAt;
		}

		/// <summary>
		/// The background gradient of the host's SetView, else the one of the settings, drawn
		/// behind the scene over the whole view (of which the part is shown).
		/// </summary>
		private void DrawBackground(RectangleF part)
		{
			UBVSColorGradient gradient = dataProvider.BackgroundColorGradient;
			if (gradient.StartColor.IsEmpty && gradient.EndColor.IsEmpty)
			{
				gradient = dataProvider.Settings.Instance.RenderingSettings.Background;
			}
			Color topLeft = gradient.StartColor;
			Color bottomRight = gradient.EndColor;
			Color topRight;
			Color bottomLeft;
			switch (gradient.GradientType)
			{
				// Horizontal runs from top to bottom, vertical from left to right (as
				// LinearGradientBrushFactory), diagonal from top left to bottom right.
				case UBVSColorGradientType.Horizontal:
					topRight = topLeft;
					bottomLeft = bottomRight;
					break;
				case UBVSColorGradientType.Vertical:
					topRight = bottomRight;
					bottomLeft = topLeft;
					break;
				default:
					topRight = bottomLeft = Color.FromArgb((topLeft.R + bottomRight.R) / 2, (topLeft.G + bottomRight.G) / 2, (topLeft.B + bottomRight.B) / 2);
					break;
			}

			GL.PushAttrib(AttribMask.AllAttribBits);
			GL.Disable(EnableCap.DepthTest);
			GL.Disable(EnableCap.Lighting);
			GL.ShadeModel(ShadingModel.Smooth);
			GL.MatrixMode(MatrixMode.Projection);
			GL.LoadIdentity();
			GL.Ortho(part.Left, part.Right, 1 - part.Bottom, 1 - part.Top, -1, 1);
			GL.MatrixMode(MatrixMode.Modelview);
			GL.LoadIdentity();
			GL.Begin(PrimitiveType.Quads);
			GL.Color3(bottomLeft);
			GL.Vertex2(0, 0);
			GL.Color3(bottomRight);
			GL.Vertex2(1, 0);
			GL.Color3(topRight);
			GL.Vertex2(1, 1);
			GL.Color3(topLeft);
			GL.Vertex2(0, 1);
			GL.End();
			GL.PopAttrib();
		}

		private static Vector3 ToVector3(Vectorf v)
		{
			return new Vector3(v.X, v.Y, v.Z);
		}

		#endregion

		#region View

		/// <summary>
		/// The view the host sent with SetView, else the default view fitted to the scene.
		/// </summary>
		private void SetInitialView()
		{
			BoundingBoxf boundingBox = GetBoundingBox();
			CameraView view = WithSize(new CameraView(), glControl.ClientSize)
				.RefreshOrtho(boundingBox)
				.UpdateFarNearPlane(boundingBox);
			lock (viewLock)
			{
				cameraView = view;
			}

			SceneView sceneView = dataProvider.SceneView;
			if ((sceneView.Eye - sceneView.Center).Length > 0)
			{
				ApplyView(sceneView.Eye, sceneView.Center, sceneView.Up, sceneView.VirtualScreenWidth);
			}
			else
			{
				cameraAnimator.AddAnimation(new FitToScreenCommand(), false);
			}
		}

		/// <summary>
		/// Looks from eye to center; a width of 0 keeps the current width of the view.
		/// </summary>
		private void ApplyView(Vectorf eye, Vectorf center, Vectorf up, float virtualScreenWidth)
		{
			CameraView view = GetCameraView().SetEyeCenterUp(eye, center, up).UpdateFarNearPlane(GetBoundingBox());
			if (virtualScreenWidth > 0)
			{
				view = view.SetVirtualWidth(virtualScreenWidth);
			}
			cameraAnimator.AddAnimation(new SetCameraViewCommand(view), false);
		}

		private void GlControl_Resize(object sender, EventArgs e)
		{
			Size size = glControl.ClientSize;
			if (size.Width > 0 && size.Height > 0)
			{
				lock (viewLock)
				{
					cameraView = WithSize(cameraView, size);
				}
				glControl.Invalidate();
			}
		}

		/// <summary>
		/// The view for a viewport of the given size (UpdateSize on a copy).
		/// </summary>
		private static CameraView WithSize(CameraView view, Size size)
		{
			if (size.Width <= 0 || size.Height <= 0 || (view.Width == size.Width && view.Height == size.Height))
			{
				return view;
			}
			view = view.Clone();
			view.UpdateSize(size.Width, size.Height);
			return view;
		}

		public CameraView GetCameraView()
		{
			lock (viewLock)
			{
				return cameraView.Clone();
			}
		}

		public BoundingBoxf GetBoundingBox()
		{
			return rendering.GetSimulationRendering(simulation).GetBoundingBox(SimulationBoundingBoxType.Visible);
		}

		/// <summary>
		/// Called by the animator's thread; the view keeps the window's size.
		/// </summary>
		public void SetCameraView(CameraView newView)
		{
			lock (viewLock)
			{
				cameraView = WithSize(newView, glControl.ClientSize);
			}
			Redraw();
		}

		/// <summary>
		/// The host's view: center, eye ("view"), up and virtual screen width.
		/// </summary>
		public void UpdateView(Vectorf center, Vectorf view, Vectorf up, float width)
		{
			ApplyView(view, center, up, width);
		}

		public void RequestView()
		{
			CameraView view = GetCameraView();
			listener.UpdateViewToWelrivik(view.CameraCenter, view.CameraEye, view.CameraUpDir, view.GetVirtualWidth());
		}

		public void UpdateCodeExpertIOFInputView(Vectorf center, Vectorf view, Vectorf up, float width)
		{
			ApplyView(view, center, up, width);
		}

		#endregion

		#region Host callbacks

		/// <summary>
		/// Hands the toolpath of the simulation's rendering to the host.
		/// </summary>
		public void SaveToolpath()
		{
			List<Geometry3dView> toolpath = OnUiThread(() => rendering.GetSimulationRendering(simulation).GetToolpath().ToList());
			listener.SaveToolpath(toolpath);
		}

		/// <summary>
		/// Hands the host the tool of the current move where it stands: the lines of its tool and
		/// holder profiles and the mesh of all its parts. Only simulations of the verify
		/// operations have such a tool.
		/// </summary>
		public void SaveTool()
		{
			SimulationPosition position = simulation.CurrentPosition;
			if (position == null || !(simulation.Operations[position.OperationIndex] is VerifyOperation operation) || !operation.Tool.HasValue)
			{
				return;
			}
			ToolWithMetaData tool = operation.Tool.Value;
			TransformationMatrixManaged toolMatrix = nativeVerifyMoveFunctions.GetToolMatrix(operation[position.MoveIndex]);

			var lines = new List<Geometry3dView>();
			AddProfileLines(lines, tool.ToolProfile, tool.ToolInfo.CuttingPartColor, toolMatrix);
			AddProfileLines(lines, tool.HolderProfile, tool.ToolInfo.HolderColor, toolMatrix);
			Meshf mesh = tool.aTool != null
				? MeshHelper.CreateToolMeshF(tool.aTool, parameters.GetToolMeshProfileTolerance(), ToolMeshType.AllAdditive)
				: new Meshf(dataProvider.Units);
			mesh.Transform(toolMatrix);
			listener.SaveTool(lines, mesh);
		}

		/// <summary>
		/// A profile (radius, height) lies in the tool's XZ plane.
		/// </summary>
		private static void AddProfileLines(List<Geometry3dView> lines, Contour2df profile, Color color, TransformationMatrixManaged toolMatrix)
		{
			if (profile == null)
			{
				return;
			}
			for (int i = 0; i < profile.Count; i++)
			{
				Point2d<float> start = profile.Points[i];
				Point2d<float> end = profile.Points[i + 1];
				lines.Add(new Geometry3dView(new Line3d(
					new Vectord(new Vectorf(start.X, 0, start.Y).TransformedPoint(toolMatrix)),
					new Vectord(new Vectorf(end.X, 0, end.Y).TransformedPoint(toolMatrix))), color, 1));
			}
		}

		/// <summary>
		/// Hands the host a print of the view: a screenshot of the view for the preview, and this
		/// window as the handler that renders the printed tiles.
		/// </summary>
		public void PrintScreenshot()
		{
			CameraView view = GetCameraView();
			var size = new Size(view.Width, view.Height);
			Bitmap preview = OnUiThread(() => RenderImage(view, size, new Rectangle(Point.Empty, size), 1f, true));
			listener.PrintScreenshot(new PrintPreviewInfo(preview, size), this);
		}

		/// <summary>
		/// The print region shows the view (zoomed to rectZoomWindow, in window pixels, unless that
		/// is empty) at the region's size in device pixels; the tile of the region is rendered and
		/// drawn at its place in the device context. Lines scale with dpi.
		/// </summary>
		public void GenerateDetailedScreenshot(IntPtr hDC, Size szPrintRegion, Rectangle rectTile, Rectangle rectZoomWindow, int dpi)
		{
			CameraView view = GetCameraView();
			if (!rectZoomWindow.IsEmpty)
			{
				view = view.ZoomToWindow(rectZoomWindow);
			}
			view = WithSize(view, szPrintRegion);

			using (Bitmap tile = OnUiThread(() => RenderImage(view, szPrintRegion, rectTile, dpi / 96f, false)))
			using (var graphics = System.Drawing.Graphics.FromHdc(hDC))
			{
				graphics.PageUnit = GraphicsUnit.Pixel;
				graphics.DrawImage(tile, rectTile);
			}
		}

		public void Finish()
		{
			Invoke((Action)(() =>
			{
				glControl.MakeCurrent();
				DeletePrintBuffers();
			}));
		}

		/// <summary>
		/// Renders the tile of a region that shows the view into the offscreen buffers.
		/// </summary>
		private Bitmap RenderImage(CameraView view, Size region, Rectangle tile, float dipScalingFactor, bool withGnomon)
		{
			glControl.MakeCurrent();
			BindPrintBuffers(tile.Size);
			var part = new RectangleF((float)tile.X / region.Width, (float)tile.Y / region.Height,
			                          (float)tile.Width / region.Width, (float)tile.Height / region.Height);
			DrawView(view, tile.Size, part, dipScalingFactor, withGnomon);
			Bitmap image = ReadImage(tile.Size);
			GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
			return image;
		}

		/// <summary>
		/// The image of the bound framebuffer's lower left part of the given size.
		/// </summary>
		private static Bitmap ReadImage(Size size)
		{
			var image = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
			BitmapData bits = image.LockBits(new Rectangle(Point.Empty, size), ImageLockMode.WriteOnly, image.PixelFormat);
			GL.ReadPixels(0, 0, size.Width, size.Height, OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, bits.Scan0);
			image.UnlockBits(bits);
			// GL's rows run from the bottom up.
			image.RotateFlip(RotateFlipType.RotateNoneFlipY);
			return image;
		}

		private void BindPrintBuffers(Size size)
		{
			if (printFramebuffer != 0 && printBufferSize != size)
			{
				DeletePrintBuffers();
			}
			if (printFramebuffer == 0)
			{
				printFramebuffer = GL.GenFramebuffer();
				GL.BindFramebuffer(FramebufferTarget.Framebuffer, printFramebuffer);
				printColorBuffer = GL.GenRenderbuffer();
				GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, printColorBuffer);
				GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, RenderbufferStorage.Rgba8, size.Width, size.Height);
				GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, RenderbufferTarget.Renderbuffer, printColorBuffer);
				printDepthBuffer = GL.GenRenderbuffer();
				GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, printDepthBuffer);
				GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, RenderbufferStorage.Depth24Stencil8, size.Width, size.Height);
				GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthStencilAttachment, RenderbufferTarget.Renderbuffer, printDepthBuffer);
				GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, 0);
				printBufferSize = size;
			}
			GL.BindFramebuffer(FramebufferTarget.Framebuffer, printFramebuffer);
		}

		private void DeletePrintBuffers()
		{
			if (printFramebuffer == 0)
			{
				return;
			}
			GL.DeleteFramebuffer(printFramebuffer);
			GL.DeleteRenderbuffer(printColorBuffer);
			GL.DeleteRenderbuffer(printDepthBuffer);
			printFramebuffer = 0;
		}

		private T OnUiThread<T>(Func<T> function)
		{
			return (T)Invoke(function);
		}

		#endregion
	}
}
