using MeldeRix.Graphics.CameraAnimation;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Rendering.Toolpath;
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MeldeRix
{
	/// <summary>
	/// The window's input. Keys and mouse moves act as the session's startup info binds them
	/// (<see cref="InputBindings"/>): keys run the camera commands, dragging with a bound button
	/// pans, rotates or zooms the view, the wheel zooms at the mouse. A left click picks what lies
	/// under the mouse in a picking pass (RenderingOptions.IsPicking, the picking colour table): a
	/// toolpath move becomes the simulation's position; on a stock it measures, with the smart
	/// measure where the rendering has one, else with the verifier's labels (a point, or with Ctrl a
	/// distance of two clicks). Dragging a label or a section plane with the left button moves
	/// it, a right click removes a label. Touch comes as WM_POINTER messages, on Windows only.
	/// </summary>
	public partial class SimulationWindow : IMessageFilter
	{
		/// <summary>
		/// Rings of pixels around the mouse searched for a picking colour.
		/// </summary>
		private const int PickingDelta = 5;

		private const float RotationDegreesPerPixel = 0.5f;

		/// <summary>
		/// A drag of one pixel scales the view by e^0.005.
		/// </summary>
		private const float ZoomPerPixel = 0.005f;

		/// <summary>
		/// The zoom factors of the camera commands ZoomIn and ZoomOut.
		/// </summary>
		private const float WheelZoomIn = 0.8f;
		private const float WheelZoomOut = 1.25f;

		private readonly HoldDownKeyMap heldKeys = new HoldDownKeyMap();
		private readonly GestureHandler gestureHandler = new GestureHandler();
		private GestureInteractionContext gestureContext;
		private InputBindings bindings = new InputBindings(null, null);
		private Point mouseDownPosition;
		private Point lastMousePosition;
		private bool isDragging;
		/// <summary>
		/// What the drag does with each mouse move (from, to), chosen when it starts; and what it
		/// does when the button is released.
		/// </summary>
		private Action<Point, Point> drag;
		private Action endDrag;
		private int pickingImageCount;

		private void AttachInput()
		{
			KeyPreview = true;
			KeyDown += Window_KeyDown;
			KeyUp += Window_KeyUp;
			// Keys WinForms keeps for navigation (the arrows) reach KeyDown once a binding uses them.
			glControl.PreviewKeyDown += (sender, e) => e.IsInputKey |= bindings.FindCameraMode(e.KeyData).HasValue;
			Deactivate += (sender, e) => heldKeys.OnLostFocus(e);
			glControl.MouseDown += GlControl_MouseDown;
			glControl.MouseMove += GlControl_MouseMove;
			glControl.MouseUp += GlControl_MouseUp;
			glControl.MouseWheel += GlControl_MouseWheel;
		}

		/// <summary>
		/// Takes the bindings of the session's startup info; without them nothing is bound (the
		/// code defines no defaults). Touch input needs the interaction context of ninput.dll.
		/// </summary>
		private void InitializeInput()
		{
			var startupInfo = dataProvider.CustomStartupInfo as WelrivikStartupInfo;
			bindings = new InputBindings(startupInfo?.KeyBindings, startupInfo?.MouseMoveBindings);
			if (bindings.Unavailable.Any())
			{
				listener.LogInfo("Bindings without effect (their keys cannot be mapped here): " + string.Join(", ", bindings.Unavailable));
			}

			if (Configuration.RunningOnWindows)
			{
				gestureContext = new GestureInteractionContext();
				GestureInterop.SetPropertyInteractionContext(gestureContext.InteractionContext, GestureInterop.InteractionContextProperty.MeasurementUnits, 1);
				gestureContext.SetConfiguration(new List<GestureInterop.InteractionContextConfiguration>
				{
					new GestureInterop.InteractionContextConfiguration
					{
						InteractionId = GestureInterop.InteractionId.Manipulation,
						Enable = GestureInterop.InteractionConfigurationFlags.Manipulation | GestureInterop.InteractionConfigurationFlags.ManipulationTranslationX
						         | GestureInterop.InteractionConfigurationFlags.ManipulationTranslationY | GestureInterop.InteractionConfigurationFlags.ManipulationScaling
						         | GestureInterop.InteractionConfigurationFlags.ManipulationRotation,
					},
					new GestureInterop.InteractionContextConfiguration
					{
						InteractionId = GestureInterop.InteractionId.Tap,
						Enable = GestureInterop.InteractionConfigurationFlags.Tap,
					},
				});
				gestureContext.OnGesture += GestureContext_OnGesture;
				gestureHandler.AddInteractionContext(gestureContext);
				Application.AddMessageFilter(this);
			}
		}

		private void ReleaseInput()
		{
			if (gestureContext != null)
			{
				Application.RemoveMessageFilter(this);
				gestureHandler.ClearInteractionContexts();
				gestureContext.OnGesture -= GestureContext_OnGesture;
				gestureContext.Dispose();
				gestureContext = null;
			}
		}

		#region Keys

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			heldKeys.OnKeyDown(e);
			GetSmartMeasure()?.MouseControlCallbacks.SetIsModifierKeyPressed(e.Shift);
			CameraMode? mode = bindings.FindCameraMode(e.KeyData);
			if (mode.HasValue)
			{
				// The views and the fit are animated, the steps of zooming, panning and rotating not.
				var command = new CameraModeCommand(mode.Value) { wcsMatrix = dataProvider.Wcs.Cast().ConvertToOpenGL() };
				cameraAnimator.AddAnimation(command, mode.Value >= CameraMode.ViewFit);
				e.Handled = true;
			}
		}

		private void Window_KeyUp(object sender, KeyEventArgs e)
		{
			heldKeys.OnKeyUp(e);
			GetSmartMeasure()?.MouseControlCallbacks.SetIsModifierKeyPressed(e.Shift);
		}

		#endregion

		#region Mouse

		private void GlControl_MouseDown(object sender, MouseEventArgs e)
		{
			glControl.Focus();
			mouseDownPosition = lastMousePosition = e.Location;
			isDragging = false;
			drag = null;
			endDrag = null;
		}

		/// <summary>
		/// Without a button the smart measure shows what a click would measure. A move beyond the
		/// drag size starts a drag.
		/// </summary>
		private void GlControl_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.None)
			{
				HighlightSmartMeasure(e.Location);
			}
			else
			{
				Size dragSize = SystemInformation.DragSize;
				if (!isDragging && (Math.Abs(e.X - mouseDownPosition.X) > dragSize.Width / 2 || Math.Abs(e.Y - mouseDownPosition.Y) > dragSize.Height / 2))
				{
					isDragging = true;
					drag = StartDrag(mouseDownPosition, e.Button, ModifierKeys);
					drag?.Invoke(mouseDownPosition, lastMousePosition);
				}
				if (isDragging)
				{
					drag?.Invoke(lastMousePosition, e.Location);
				}
			}
			lastMousePosition = e.Location;
		}

		private void GlControl_MouseUp(object sender, MouseEventArgs e)
		{
			if (isDragging)
			{
				endDrag?.Invoke();
			}
			else if (e.Button == MouseButtons.Left)
			{
				Click(e.Location, ModifierKeys);
			}
			else if (e.Button == MouseButtons.Right)
			{
				RemoveLabel(e.Location);
			}
			isDragging = false;
			drag = null;
			endDrag = null;
		}

		private void GlControl_MouseWheel(object sender, MouseEventArgs e)
		{
			var position = new Vector2f(e.X, e.Y);
			float factor = e.Delta > 0 ? WheelZoomIn : WheelZoomOut;
			MoveCamera(view => view.ZoomToPosition(factor, position));
		}

		/// <summary>
		/// With the left button alone, a label or a section plane under the press is dragged;
		/// otherwise the view moves as the mouse bindings say.
		/// </summary>
		private Action<Point, Point> StartDrag(Point position, MouseButtons buttons, Keys modifiers)
		{
			if (buttons == MouseButtons.Left && modifiers == Keys.None)
			{
				SmartMeasureRenderingComponent smartMeasure = GetSmartMeasure();
				Optional<int> label = smartMeasure != null ? smartMeasure.PickLabel(ToPoint2d(position)) : Optional.None<int>();
				if (label.HasValue)
				{
					return (from, to) =>
					{
						smartMeasure.Move(label.Value, new Point2d<int>(to.X - from.X, to.Y - from.Y));
						Redraw();
					};
				}

				Tuple<object, OpenGLUtilities.PickingInfo> picked = Pick(position);
				if (picked?.Item1 is PickableLabelHandler labels)
				{
					endDrag = labels.labelHandler.ResetMove;
					return (from, to) =>
					{
						labels.labelHandler.Move(to.X, to.Y, from.X, from.Y);
						Redraw();
					};
				}
				if (picked?.Item1 is PickableSectionPlane plane && plane.Definition != null)
				{
					return DragSectionPlane(plane, picked.Item2);
				}
			}

			switch (bindings.FindMouseMoveAction(buttons, modifiers, heldKeys))
			{
				case MouseMoveAction.Pane:
					return (from, to) => MoveCamera(view => view.PaneGlobal(new Vector2f(from.X, from.Y), new Vector2f(to.X, to.Y)));
				case MouseMoveAction.Rotate:
					return (from, to) => MoveCamera(view => view.Rotate(view.CameraCenter, (to.Y - from.Y) * RotationDegreesPerPixel, (to.X - from.X) * RotationDegreesPerPixel, 0));
				case MouseMoveAction.RotateAxis:
					return (from, to) => MoveCamera(view => view.Rotate(view.CameraCenter, 0, 0, (to.X - from.X) * RotationDegreesPerPixel));
				case MouseMoveAction.RotateX:
					return (from, to) => MoveCamera(view => view.RotateAround(view.CameraCenter, Vectorf.UnitX, (to.X - from.X) * RotationDegreesPerPixel));
				case MouseMoveAction.RotateY:
					return (from, to) => MoveCamera(view => view.RotateAround(view.CameraCenter, Vectorf.UnitY, (to.X - from.X) * RotationDegreesPerPixel));
				case MouseMoveAction.RotateZ:
					return (from, to) => MoveCamera(view => view.RotateAround(view.CameraCenter, Vectorf.UnitZ, (to.X - from.X) * RotationDegreesPerPixel));
				case MouseMoveAction.Zoom:
					return (from, to) => MoveCamera(view => view.Zoom((float)Math.Exp((to.Y - from.Y) * ZoomPerPixel)));
				case MouseMoveAction.ZoomInvert:
					return (from, to) => MoveCamera(view => view.Zoom((float)Math.Exp((from.Y - to.Y) * ZoomPerPixel)));
				default:
					return null;
			}
		}

		/// <summary>
		/// The plane moves along its normal by as much as the mouse moves along the normal's
		/// image on screen, taken with the view of the press.
		/// </summary>
		private Action<Point, Point> DragSectionPlane(PickableSectionPlane plane, OpenGLUtilities.PickingInfo info)
		{
			TransformationMatrixManaged stockTransform = rendering.GetSimulationRendering(simulation).GetStockTransform(plane.StockId)
			                                            ?? dataProvider.DefaultStockPosition.Cast();
			Vectorf normal = plane.Definition.NormalDirection.Normalized().TransformedVector(stockTransform);
			if (!OpenGLUtilities.Project(info.ScenePoint, true, out Vectorf start) || !OpenGLUtilities.Project(info.ScenePoint + normal, true, out Vectorf end))
			{
				return null;
			}
			var screenNormal = new Vector2f(end.X - start.X, end.Y - start.Y);
			if (screenNormal.LengthSq < 1e-4f)
			{
				// The normal points at the viewer.
				return null;
			}
			return (from, to) =>
			{
				plane.Definition.Shift += new Vector2f(to.X - from.X, to.Y - from.Y) * screenNormal / screenNormal.LengthSq;
				Redraw();
			};
		}

		/// <summary>
		/// Switches a section plane of a stock on or off (from any thread). Neither the stream nor
		/// the settings nor the bindings have a call for it, so the host's panel would.
		/// </summary>
		public void SetSectionPlaneEnabled(StockId stockId, bool primary, bool enabled)
		{
			Invoke((Action)(() =>
			{
				if ((rendering.GetSimulationRendering(simulation) as ISectionPlaneSupportingSimulationRendering)?.SectionPlaneMap is SectionPlaneMap map)
				{
					map.SetEnabled(stockId, primary, enabled);
					glControl.Invalidate();
				}
			}));
		}

		/// <summary>
		/// Picks what lies under the click. A point of a smart measure label that can be switched
		/// to its arc's centre is switched.
		/// </summary>
		private void Click(Point position, Keys modifiers)
		{
			SmartMeasureRenderingComponent smartMeasure = GetSmartMeasure();
			if (smartMeasure != null)
			{
				Optional<Tuple<int, int>> point = smartMeasure.PickPoint(ToPoint2d(position));
				if (point.HasValue)
				{
					smartMeasure.SwitchPointToCenter(point.Value.Item1, point.Value.Item2);
					Redraw();
					return;
				}
			}

			Tuple<object, OpenGLUtilities.PickingInfo> picked = Pick(position);
			switch (picked?.Item1)
			{
				case ToolpathSliceLinesRendererBase _:
					PickMove(picked.Item2);
					return;
				case PickableSectionPlane plane:
					listener.LogInfo($"Picked {(plane.IsPrimary ? "primary" : "secondary")} section plane of stock {plane.StockId}");
					return;
				case PickableLabelHandler _:
					return;
				case PickableNode node:
					listener.LogInfo($"Picked node {node.Node?.Id}");
					break;
			}

			bool distance = modifiers.HasFlag(Keys.Control);
			if (smartMeasure != null)
			{
				InStencilView(() =>
				{
					if (smartMeasure.AddPointOrDistance(ToPoint2d(position), distance ? LabelType.Distance : LabelType.Point, true))
					{
						listener.LogInfo(distance ? "Measured a distance" : "Measured a point");
					}
				});
				Redraw();
			}
			else if (picked?.Item1 is PickableVerifier verifier && simulation is VerificationSimulation verification
			         && verification.TryGetStock(verifier.StockId, out VerificationSimulationStock stock))
			{
				// The labels find the point in the depth buffer of the picking pass just drawn.
				stock.LabelHandler.Select(position.X, position.Y, out Point3d<float> point, out int selectedIndex);
				if (point != null)
				{
					if (distance)
					{
						stock.LabelHandler.RegisterNewDistanceLabel(point, verifier.StockId.ToLatheComponent());
					}
					else
					{
						stock.LabelHandler.RegisterNewPointLabel(point, verifier.StockId.ToLatheComponent());
					}
					Redraw();
				}
			}
		}

		/// <summary>
		/// The picked slice of the toolpath is drawn again alone with a colour for each of its
		/// moves (RenderingOptions.IdentifyToolpathPosition); the move at the picked pixel becomes
		/// the simulation's position, which the backplot shows highlighted.
		/// </summary>
		private void PickMove(OpenGLUtilities.PickingInfo slice)
		{
			DrawPickingPass(GetCameraView(), glControl.ClientSize, new RectangleF(0, 0, 1, 1), new RenderingOptions
			{
				IsPicking = true,
				IdentifyObject = true,
				IdentifyToolpathPosition = true,
				DrawToolpathLinesOnly = true,
				ToolpathLine = slice.Id,
				DIPScalingFactor = 1,
			});
			DumpPickingImage();
			if (!OpenGLUtilities.PickPoint(slice.WinX, slice.WinY, out OpenGLUtilities.PickingInfo move) || move.Id < OpenGLUtilities.FirstUnreservedId)
			{
				return;
			}
			int index = move.Id - OpenGLUtilities.FirstUnreservedId;
			if (index >= simulation.Operations.NumMoves)
			{
				return;
			}
			SimulationPosition position = SimulationPosition.FromIndex(simulation.Operations, index);
			simulation.JumpTo(position);
			simulation.Triangulate();
			listener.LogInfo($"Picked move {position}");
			glControl.Invalidate();
		}

		private void RemoveLabel(Point position)
		{
			SmartMeasureRenderingComponent smartMeasure = GetSmartMeasure();
			Optional<int> label = smartMeasure != null ? smartMeasure.PickLabel(ToPoint2d(position)) : Optional.None<int>();
			if (label.HasValue)
			{
				smartMeasure.Remove(label.Value);
				Redraw();
			}
			else if (simulation is VerificationSimulation verification
			         && verification.Stocks.Any(stock => stock.LabelHandler.Remove(position.X, position.Y)))
			{
				Redraw();
			}
		}

		private void HighlightSmartMeasure(Point position)
		{
			SmartMeasureRenderingComponent smartMeasure = GetSmartMeasure();
			if (smartMeasure != null)
			{
				InStencilView(() => smartMeasure.Highlight(ToPoint2d(position), ModifierKeys.HasFlag(Keys.Control) ? LabelType.Distance : LabelType.Point, true));
			}
		}

		#endregion

		#region Touch

		/// <summary>
		/// Pointer messages of the control go to the gesture handler.
		/// </summary>
		public bool PreFilterMessage(ref Message m)
		{
			return m.HWnd == glControl.Handle && gestureHandler.HandleMessage(ref m);
		}

		/// <summary>
		/// A manipulation pans, zooms and rolls the view; a tap clicks.
		/// </summary>
		private void GestureContext_OnGesture(object sender, GestureEventArgs e)
		{
			GestureInterop.InteractionContextOutput output = e.Output;
			Point position = glControl.PointToClient(new Point((int)output.X, (int)output.Y));
			switch (output.InteractionId)
			{
				case GestureInterop.InteractionId.Manipulation:
					GestureInterop.ManipulationTransform delta = output.Manipulation.Delta;
					var to = new Vector2f(position.X, position.Y);
					var from = new Vector2f(position.X - delta.TranslationX, position.Y - delta.TranslationY);
					MoveCamera(view =>
					{
						view = view.PaneGlobal(from, to);
						if (delta.Scale > 0)
						{
							view = view.ZoomToPosition(1 / delta.Scale, to);
						}
						return view.RotateCameraUpDir(delta.Rotation);
					});
					break;
				case GestureInterop.InteractionId.Tap:
					Click(position, Keys.None);
					break;
			}
		}

		#endregion

		#region Picking

		/// <summary>
		/// The object under the window position (in pixels from the top left) and where it was
		/// hit; null over the background. The view stays loaded.
		/// </summary>
		private Tuple<object, OpenGLUtilities.PickingInfo> Pick(Point position)
		{
			DrawPickingPass(GetCameraView(), glControl.ClientSize, new RectangleF(0, 0, 1, 1),
			                new RenderingOptions { IsPicking = true, IdentifyObject = true, DIPScalingFactor = 1 });
			DumpPickingImage();
			if (!OpenGLUtilities.PickPoint(position.X, position.Y, PickingDelta, out OpenGLUtilities.PickingInfo info))
			{
				return null;
			}
			return Tuple.Create(rendering.GetPickedObject(info.Id), info);
		}

		/// <summary>
		/// Draws the scene in the picking colours over black into the back buffer, which is not
		/// shown: the next frame draws over it.
		/// </summary>
		private void DrawPickingPass(CameraView view, Size viewport, RectangleF part, RenderingOptions options)
		{
			glControl.MakeCurrent();
			GL.Viewport(0, 0, viewport.Width, viewport.Height);
			GL.ClearColor(0, 0, 0, 0);
			GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);
			LoadView(view, part, out Matrix4 focus);
			rendering.PrepareDraw(simulation);
			rendering.Draw(simulation, parameters, options);
		}

		/// <summary>
		/// With the ini flag DumpPickingImages the picking pass just drawn is saved as
		/// picking-N.png in the host's user directory.
		/// </summary>
		private void DumpPickingImage()
		{
			if (UbvsIniParams.DumpPickingImages)
			{
				using (Bitmap image = ReadImage(glControl.ClientSize))
				{
					image.Save(Path.Combine(listener.GetWelrivikUserDirectory(), $"picking-{++pickingImageCount}.png"), ImageFormat.Png);
				}
			}
		}

		/// <summary>
		/// Runs the smart measure's picking, which draws into depth and stencil and reads them
		/// back, in the offscreen buffers of the window's size with the window's view, so that
		/// it does not depend on a stencil buffer in the window's own framebuffer.
		/// </summary>
		private void InStencilView(Action action)
		{
			glControl.MakeCurrent();
			Size size = glControl.ClientSize;
			BindPrintBuffers(size);
			try
			{
				GL.Viewport(0, 0, size.Width, size.Height);
				LoadView(GetCameraView(), new RectangleF(0, 0, 1, 1), out Matrix4 focus);
				action();
			}
			finally
			{
				GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
			}
		}

		#endregion

		/// <summary>
		/// The smart measure of the simulation's rendering; null if it has none (a verification
		/// on a mesh stock, a backplot).
		/// </summary>
		private SmartMeasureRenderingComponent GetSmartMeasure()
		{
			return (rendering?.GetSimulationRendering(simulation) as ISmartMeasureProvider)?.SmartMeasureLabelHandler as SmartMeasureRenderingComponent;
		}

		/// <summary>
		/// The camera moves through the animator, so moves made one after another add up.
		/// </summary>
		private void MoveCamera(Func<CameraView, CameraView> move)
		{
			cameraAnimator.AddAnimation(new ViewChangeCommand(move), false);
		}

		private static Point2d<int> ToPoint2d(Point point)
		{
			return new Point2d<int>(point.X, point.Y);
		}

		private class ViewChangeCommand : ICameraAnimatorCommand
		{
			private readonly Func<CameraView, CameraView> m_change;

			public ViewChangeCommand(Func<CameraView, CameraView> change)
			{
				m_change = change;
			}

			public CameraView UpdateView(BoundingBoxf bbox, CameraView view)
			{
				return m_change(view);
			}
		}
	}
}
