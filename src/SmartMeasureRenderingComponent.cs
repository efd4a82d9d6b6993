/*
 * Manages on-screen measurement labels over the simulation view by wrapping a shared measure tool
 * obtained through an access object. Mouse input arrives through Highlight and AddPointOrDistance.
 * These feed measure points into the tool and turn finished point or distance measurements into
 * labels held in a dictionary under increasing integer ids. DrawLabels runs each frame: it
 * refreshes label text, re-evaluates each stored measurement against the current scene, draws the
 * measure points, the dotted connector lines and the label boxes, and then has the tool draw all
 * measurements at once. Label bounding boxes are stored relative to each measurement's projected
 * connecting point, so picking, moving and drawing all translate by that point first.
 */
using MeldeRix.CNCSimVisualization;
using MeldeRix.Graphics;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Measure;
using MeldeRix.Simulations;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using OpenTK.Graphics.OpenGL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MeldeRix
{
    /// <summary>
    /// Label bounding boxes live in screen pixels relative to the label's connecting point, which
    /// is why Move, PickLabel and DrawLabels all translate them before use.
    /// </summary>
    public class SmartMeasureRenderingComponent : RenderingComponent, ISmartMeasureLabelHandler, IDisposable
    {
        /// <summary>
        /// Pixel radius used for snapping when highlighting or adding points, and as the half-width
        /// of the square hit area in PickPoint.
        /// </summary>
        private const int SELECTION_TOLERANCE = 10;

        private bool disposed;
        private readonly ISmartMeasureAccess m_smartMeasureAccess;
        private readonly IEnumerable<Stock> m_stocks;
        private readonly MouseControl m_mouseControl;
        /// <summary>The window sets here whether Shift is held, which the mouse control does not see.</summary>
        public MouseControlCallbacks MouseControlCallbacks { get; } = new MouseControlCallbacks();
        private readonly LabelDraw m_labelDraw;
        /// <summary>
        /// Compared with SimulationPosition on each DrawLabels call to decide whether stored
        /// measurements must be rebuilt from the tool's updated results.
        /// </summary>
        private SimulationPosition m_previousSimulationPosition;
        /// <summary>
        /// Keyed by ids from m_nextLabelId, which only grows, so an id is not reused after its
        /// label is removed.
        /// </summary>
        private readonly Dictionary<int, SmartMeasureLabel> m_labels;
        private int m_nextLabelId;
        /// <summary>
        /// Shared with the stock saving code; Highlight and AddPointOrDistance only try this lock
        /// and give up rather than wait.
        /// </summary>
        private readonly object m_savingStockLock;

        public SmartMeasureRenderingComponent(DataProvider data, ISimStreamParameterAdapter parameters, IRendering mainRender, ISmartMeasureAccess smartMeasureAccess, IEnumerable<Stock> stocks, object savingStockLock)
            : base(data, parameters, mainRender)
        {
            m_smartMeasureAccess = smartMeasureAccess;
            m_stocks = stocks;
            m_labels = new Dictionary<int, SmartMeasureLabel>();
            m_savingStockLock = savingStockLock;

            // Every call to GetTool in this class is treated as the same tool: the mouse control
            // built here, the event subscription and the drawing all work on it.
            m_mouseControl = new MouseControl(m_smartMeasureAccess.GetTool(), MouseControlCallbacks);

            m_labelDraw = new LabelDraw();
            m_labelDraw.Style.Font = "Lucida Sans Typewriter";
            m_labelDraw.Style.FontSize = 8;

            // Graphics resources of the tool are set up here and released in FreeResources.
            m_smartMeasureAccess.GetTool().InitializeGraphicsResources();
            m_smartMeasureAccess.GetTool().DrawStyle.RadiusSymbol = "R ";
            m_smartMeasureAccess.GetTool().DistanceMode = Measure.Tool.DistanceModes.DefinitiveDistance;
            // Unsubscribed in Dispose(true); while subscribed, any invalidation from the tool asks
            // the main rendering for a redraw.
            m_smartMeasureAccess.GetTool().InvalidateWindow += Tool_OnInvalidateWindow;

            m_labelDraw.InitializeDeviceResources();
        }

        ~SmartMeasureRenderingComponent()
        {
            // From the finalizer only the disposed flag is set; managed members are not touched
            // because they may already be finalized.
            Dispose(false);
        }

        /// <summary>
        /// The disposed flag makes repeated calls no-ops. Only the disposing path detaches the
        /// event and disposes the mouse control, the label drawer and every stored label.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                m_smartMeasureAccess.GetTool().InvalidateWindow -= Tool_OnInvalidateWindow;
                m_mouseControl.Dispose();
                m_labelDraw.Dispose();
                DisposeHelper.DisposeAll(m_labels.Values);
                m_labels.Clear();
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public override void Draw(RenderingOptions renderingOptions, ICollection<RenderableItem> transparentItems, ICollection<IOverlayDrawCallback> overlays)
        {
            // The DIP factor is copied into the tool's draw style before each draw; DrawDottedLine
            // later reads this same value for line width and stipple choice.
            m_smartMeasureAccess.GetTool().DrawStyle.Scale = renderingOptions.DIPScalingFactor;
            m_smartMeasureAccess.GetTool().Draw();
        }

        public override void FreeResources()
        {
            // Releases device resources of the label drawer and the tool without clearing the
            // stored labels.
            m_labelDraw.ReleaseDeviceResources();
            m_smartMeasureAccess.GetTool().ReleaseGraphicsResources();
        }

        public bool ContainsLabel(int labelId)
        {
            return m_labels.ContainsKey(labelId);
        }

        public void Remove(int labelId)
        {
            // The dictionary indexer throws KeyNotFoundException for an unknown id, before
            // anything is disposed; callers can check ContainsLabel first.
            m_labels[labelId].Dispose();
            m_labels.Remove(labelId);
        }

        public void Clear()
        {
            foreach (SmartMeasureLabel label in m_labels.Values)
            {
                label.Dispose();
            }

            m_labels.Clear();
            // Clearing also drops any highlight the tool still shows, so no stale hover remains
            // once all labels are gone.
            m_smartMeasureAccess.GetTool().ResetHighlight();
        }

        public void Move(int labelId, Point2d<int> offset)
        {
            // The stored box is replaced by a translated copy, so the label moves relative to its
            // connecting point while the measurement itself stays put.
            BoundingBoxf2D bb = m_labels[labelId].BoundingBox;
            m_labels[labelId].BoundingBox = Util.Extensions.BoundingBoxExtensions.Translate(bb, new Point2d<float>(offset.X, offset.Y));
        }

        public void Highlight(Point2d<int> mousePos, LabelType type, bool snapping)
        {
            // Do not lock this out ! Otherwise, we are going to deadlock with the dexel access via geometry !
            using (AutoLockTry autoLockSimMutex = new AutoLockTry(m_savingStockLock))
            {
                // When the saving side holds the lock, this hover update is skipped for now rather
                // than blocking; the next mouse move tries again.
                if (!autoLockSimMutex.LockAcquired)
                {
                    return;
                }

                lock (m_smartMeasureAccess.GetLock())
                {
                    // With snapping off the tolerance is 0, so only geometry right under the
                    // cursor is highlighted.
                    m_mouseControl.Highlight(new System.Windows.Point(mousePos.X, mousePos.Y), snapping ? SELECTION_TOLERANCE : 0);

                    Geometry geometry = m_smartMeasureAccess.GetTool().GetHightlightedGeometry();
                    // The highlight is narrowed to what the label type can measure: Curve keeps
                    // only arc edges and surfaces, Angular keeps only edges, and the remaining
                    // listed types keep whatever the tool found. Any other enum value throws.
                    switch (type)
                    {
                        case LabelType.Curve:
                            if (!(geometry is ArcEdge || geometry is Surface))
                            {
                                m_smartMeasureAccess.GetTool().ResetHighlight();
                            }
                            break;
                        case LabelType.Angular:
                            if ((geometry is Edge))
                            {
                                break;
                            }
                            else
                            {
                                m_smartMeasureAccess.GetTool().ResetHighlight();
                            }
                            break;
                        case LabelType.Smart:
                        case LabelType.Distance:
                        case LabelType.Point:
                            break;
                        default:
                            throw new InvalidOperationException("mode not handled");
                    }
                }
            }
        }

        public bool AddPointOrDistance(Point2d<int> pos, LabelType type, bool snapping)
        {
            // Do not lock this out ! Otherwise, we are going to deadlock with the dexel access via geometry !
            using (AutoLockTry autoLockSimMutex = new AutoLockTry(m_savingStockLock))
            {
                // Returns false without touching the tool when the saving lock is busy, just as a
                // click that produced no label would.
                if (!autoLockSimMutex.LockAcquired)
                {
                    return false;
                }

                Measure.Tool smartMeasureTool = m_smartMeasureAccess.GetTool();

                // Only distance measurements build up over several clicks; every other type starts
                // from an empty set of measure points, so each click yields at most one point.
                if (type != LabelType.Distance)
                {
                    if (smartMeasureTool.GetMeasurePointCount() > 0)
                    {
                        // we restart a new point or surface measurement from scratch
                        smartMeasureTool.RemoveAllMeasurePoints();
                    }
                }

                // The distance mode is read from the simulation parameters on each click, so a
                // setting change takes effect on the next added point.
                m_smartMeasureAccess.GetTool().DistanceMode = SimulationParameters.GetSmartMeasureDistanceMode();
                int measurePointId = m_smartMeasureAccess.GetTool().GetHighlightedMeasurePoint();
                // A click on an already highlighted measure point switches that point instead of
                // adding one, and the method then returns false because no label is created.
                if (measurePointId != -1)
                {
                    m_smartMeasureAccess.GetTool().SwitchMeasurePoint(measurePointId);
                }
                else
                {
                    // AddMeasurePoint returns -1 when nothing measurable is under the cursor
                    // within the tolerance; in that case no label is made and false is returned.
                    int newPointId = m_smartMeasureAccess.GetTool().AddMeasurePoint(new System.Windows.Point(pos.X, pos.Y), snapping ? SELECTION_TOLERANCE : 0);
                    if (newPointId != -1)
                    {
                        if (type != LabelType.Distance)
                        {
                            // For non-distance types the tool holds exactly one point at this
                            // stage, so index 0 is the point just added.
                            Geometry geometry = smartMeasureTool.GetMeasurePointGeometry(0);
                            Measurement measurement = smartMeasureTool.GetMeasurement();
                            bool surfaceCurvature = measurement.Curvature != null;
                            switch (type)
                            {
                                case LabelType.Smart:
                                    break;
                                case LabelType.Point:
                                    break;
                                default:
                                    // Angular labels need an edge, Curve labels need either a
                                    // surface curvature or an arc edge; otherwise the lone point
                                    // is discarded and the click fails. Smart and Point accept any
                                    // geometry.
                                    if (!((type == LabelType.Angular && geometry is Edge) || (type == LabelType.Curve && (surfaceCurvature || geometry is ArcEdge))))
                                    {
                                        smartMeasureTool.RemoveAllMeasurePoints();
                                        return false;
                                    }
                                    break;
                            }

                            Optional<StockSurfaceInfo> surfaceInfo = Optional.None<StockSurfaceInfo>();
                            // The first stock that reports surface info at the point wins; if none
                            // does, surfaceInfo stays None and the label is still created.
                            foreach (Stock stock in m_stocks)
                            {
                                surfaceInfo = stock.TryGetSurfaceInfoAt(geometry.Point);
                                if (surfaceInfo.HasValue)
                                {
                                    break;
                                }
                            }

                            // The box starts as a zero-sized rectangle 20 pixels right of and 20
                            // pixels above or below the connecting point; UpdateLabelContents
                            // later widens it to the text size, e.g. text of 60 by 14 pixels makes
                            // the upper corner (80, 34).
                            PointLabel pl = new PointLabel(m_smartMeasureAccess, SimulationPosition, surfaceInfo)
                            {
                                BoundingBox = new BoundingBoxf2D(new Point2d<float>(20, 20), new Point2d<float>(20, 20)),
                                Text = null,
                                Type = type,
                                Measurement = new DrawnMeasurement(measurement, false)
                            };
                            m_labels.Add(m_nextLabelId++, pl);
                            // The measurement now lives in the label, so the tool's points are
                            // cleared so the next click starts fresh.
                            smartMeasureTool.RemoveAllMeasurePoints();
                            return true;
                        }
                        else if (smartMeasureTool.GetMeasurePointCount() == 2)
                        {
                            DistanceLabel dl = new DistanceLabel(m_smartMeasureAccess, SimulationPosition)
                            {
                                BoundingBox = new BoundingBoxf2D(new Point2d<float>(20, 20), new Point2d<float>(20, 20)),
                                Text = null,
                                Type = type,
                                Measurement = new DrawnMeasurement(smartMeasureTool.GetMeasurement(), false)
                            };
                            m_labels.Add(m_nextLabelId++, dl);
                            smartMeasureTool.RemoveAllMeasurePoints();
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        public bool SwitchPointToCenter(int labelId, int pointIdx)
        {
            SmartMeasureLabel label = m_labels[labelId];
            // The label's stored measurement is loaded back into the tool so the switch can
            // operate on it, then the result is copied into a new drawn measurement and the tool
            // is emptied again.
            m_smartMeasureAccess.GetTool().RestoreMeasurePoints(label.Measurement.Measurement);
            bool result = m_smartMeasureAccess.GetTool().SwitchMeasurePoint(pointIdx);
            // The old drawn measurement is disposed before being replaced so its resources are not
            // left behind.
            label.Measurement.Dispose();
            label.Measurement = new DrawnMeasurement(m_smartMeasureAccess.GetTool().GetMeasurement(), false);
            m_smartMeasureAccess.GetTool().RemoveAllMeasurePoints();
            return result;
        }

        public Optional<int> PickLabel(Point2d<int> pos)
        {
            // Labels are tested in the reverse of the order DrawLabels draws them, so the label
            // drawn last, which ends up on top, is hit first.
            foreach (KeyValuePair<int, SmartMeasureLabel> kvp in m_labels.Reverse())
            {
                // When details are hidden no label boxes are drawn, so nothing can be picked and
                // None is returned.
                if (IsPartVisible(SmartMeasureVisibility.Details))
                {
                    Point2d<int> measurementConnectingPointOnScreen = GetMeasurementConnectingPointOnScreen(kvp.Key);
                    BoundingBoxf2D transformedBoundingBox = Util.Extensions.BoundingBoxExtensions.Translate(kvp.Value.BoundingBox, new Point2d<float>(measurementConnectingPointOnScreen.X, measurementConnectingPointOnScreen.Y));
                    // Bounds are inclusive at the lower-left and exclusive at the upper-right
                    // edge, so two touching boxes never both claim a pixel.
                    if (transformedBoundingBox.LowerLeft.X <= pos.X && transformedBoundingBox.UpperRight.X > pos.X &&
                         transformedBoundingBox.LowerLeft.Y <= pos.Y && transformedBoundingBox.UpperRight.Y > pos.Y)
                    {
                        return Optional.Some(kvp.Key);
                    }
                }
            }

            return Optional.None<int>();
        }

        public Optional<Tuple<int, int>> PickPoint(Point2d<int> pos)
        {
            // Only arc-edge points that CanSwitchArcEdgeToCenter accepts are candidates, matching
            // the points drawn with the inner sphere in DrawLabels.
            foreach (KeyValuePair<int, SmartMeasureLabel> kvp in m_labels. Reverse())
            {
                SmartMeasureLabel sml = kvp.Value;
                for (int measurePointIdx = 0; measurePointIdx < sml.Measurement.Measurement.MeasurePointCount; ++measurePointIdx)
                {
                    if (sml.Measurement.Measurement.get_Geometries(measurePointIdx) is ArcEdge arcEdge && CanSwitchArcEdgeToCenter(arcEdge))
                    {
                        // The geometry point is in the measured object's local frame; the object
                        // transform moves it into scene space before projecting to the screen.
                        Frame meshTransform = m_smartMeasureAccess.GetTool().GetMeasuredObjectTransform(arcEdge.ObjectID);
                        Vectorf arcCenterInScene = meshTransform.Transform(new Vectorf(arcEdge.Point));
                        Point2d<int> arcCenterOnScreen = ProjectPoint(arcCenterInScene);
                        // The hit area is a square of 10 pixels minus one either way: with the
                        // point at (100,100), a click at (109,91) hits while (110,100) misses.
                        if (Math.Abs(arcCenterOnScreen.X - pos.X) < SELECTION_TOLERANCE && Math.Abs(arcCenterOnScreen.Y - pos.Y) < SELECTION_TOLERANCE)
                        {
                            // Returns the label id together with the index of the measure point
                            // inside that label's measurement, ready for SwitchPointToCenter.
                            return Optional.Some(new Tuple<int, int>(kvp.Key, measurePointIdx));
                        }
                    }
                }
            }

            return Optional.None<Tuple<int, int>>();
        }

        public void DiscardMeasurement()
        {
            m_smartMeasureAccess.GetTool().DiscardMeasurement();
        }

        public void DrawLabels(ISimStreamParameterAdapter paramAdapter)
        {
            // Text and box sizes are refreshed before anything is drawn so the boxes used below
            // match the current text and font.
            UpdateLabelContents(paramAdapter, out bool redrawRequired);

            bool simulationPositionChanged = !Object.Equals(m_previousSimulationPosition, SimulationPosition);
            // The previous position is updated even if drawing is skipped below, so a change seen
            // here is acted on in this call only.
            m_previousSimulationPosition = SimulationPosition;

            Measure.Tool smartMeasureTool = m_smartMeasureAccess.GetTool();
            Size windowSize = m_smartMeasureAccess.GetWindowSize();

            // Ensures that the draw is ready for custom draws, by this we can mix our custom draw stuff with SmartMeasures draw routines.
            if (!smartMeasureTool.PrepareForCustomDraw())
            {
                return;
            }

            // Everything up to EndDraw is drawn inside the tool's own draw pass, and the tool's
            // combined draw of all measurements happens before EndDraw closes it.
            smartMeasureTool.Drawing.BeginDraw(windowSize, smartMeasureTool.DrawStyle);

            Vectord viewDirection = new Vectord(OpenGLUtilities.GetInstance().GetViewDirection());

            // Keys are copied to an array because labels whose measurement no longer resolves are
            // removed from the dictionary inside the loop.
            int[] keys = m_labels.Keys.ToArray();
            foreach (int labelId in keys)
            {
                SmartMeasureLabel smartMeasureLabel = m_labels[labelId];
                Measurement updatedMeasure = smartMeasureTool.UpdateMeasurement(smartMeasureLabel.Measurement.Measurement);
                // A null result from UpdateMeasurement means the measurement can no longer be
                // evaluated in the current scene, and the label is dropped.
                if (updatedMeasure == null)
                {
                    m_labels.Remove(labelId);
                    continue;
                }

                // Drawn measurements are rebuilt only when the simulation position has moved, so
                // an unchanged frame keeps the existing objects.
                if (simulationPositionChanged)
                {
                    smartMeasureLabel.Measurement.Dispose();
                    smartMeasureLabel.Measurement = new DrawnMeasurement(updatedMeasure, false);
                }

                if (smartMeasureLabel is PointLabel pointLabel)
                {
                    Frame meshTransform = smartMeasureTool.GetMeasuredObjectTransform(pointLabel.Measurement.Measurement.get_Geometries(0).ObjectID);

                    Geometry geometry = pointLabel.Measurement.Measurement.get_Geometries(0);
                    Vectorf transformedMeasurePoint = meshTransform.Transform(new Vectorf(geometry.Point));

                    // Arc radius and curvature display apply to every point-label type except
                    // plain Point labels; the remaining flags are set for all of them.
                    if (pointLabel.Type != LabelType.Point)
                    {
                        pointLabel.Measurement.ArcRadius = IsPartVisible(SmartMeasureVisibility.ArcRadiusAndCurvature);
                        pointLabel.Measurement.Curvature = IsPartVisible(SmartMeasureVisibility.ArcRadiusAndCurvature);
                    }

                    pointLabel.Measurement.Thickness = IsPartVisible(SmartMeasureVisibility.Thickness);
                    pointLabel.Measurement.Depth = IsPartVisible(SmartMeasureVisibility.Depth);
                    pointLabel.Measurement.Clearance = IsPartVisible(SmartMeasureVisibility.Clearance);
                    pointLabel.Measurement.Corner = IsPartVisible(SmartMeasureVisibility.Corner);

                    // An arc-edge point away from its center is drawn as a measure point with the
                    // inner sphere, marking it as switchable; other points use the plain geometry
                    // point.
                    if (geometry is ArcEdge arcEdge && CanSwitchArcEdgeToCenter(arcEdge)) // ArcEdge
                    {
                        // draws a colored inner sphere (center of the ArcEdge)
                        smartMeasureTool.Drawing.DrawMeasurePoint(transformedMeasurePoint, true, false);
                    }
                    else
                    {
                        smartMeasureTool.Drawing.DrawGeometryPoint(transformedMeasurePoint, false);
                    }
                }
                else // DistanceLabel
                {
                    DistanceLabel distanceLabel = (DistanceLabel)smartMeasureLabel;
                    // Each of the two distance ends may belong to a different object, so each end
                    // point is moved with its own object transform.
                    Frame meshTransform1 = smartMeasureTool.GetMeasuredObjectTransform(distanceLabel.Measurement.Measurement.get_Geometries(0).ObjectID);
                    Frame meshTransform2 = smartMeasureTool.GetMeasuredObjectTransform(distanceLabel.Measurement.Measurement.get_Geometries(1).ObjectID);

                    Geometry geometry1 = distanceLabel.Measurement.Measurement.get_Geometries(0);
                    Geometry geometry2 = distanceLabel.Measurement.Measurement.get_Geometries(1);
                    Vectorf transformedMeasurePoint1 = meshTransform1.Transform(new Vectorf(geometry1.Point));
                    Vectorf transformedMeasurePoint2 = meshTransform2.Transform(new Vectorf(geometry2.Point));

                    distanceLabel.Measurement.Distance = IsPartVisible(SmartMeasureVisibility.Distance);

                    if (geometry1 is ArcEdge arcEdge1 && CanSwitchArcEdgeToCenter(arcEdge1)) // ArcEdge
                    {
                        smartMeasureTool.Drawing.DrawMeasurePoint(transformedMeasurePoint1, true, false);
                    }
                    else
                    {
                        smartMeasureTool.Drawing.DrawGeometryPoint(transformedMeasurePoint1, false);
                    }

                    if (geometry2 is ArcEdge arcEdge2 && CanSwitchArcEdgeToCenter(arcEdge2)) // ArcEdge
                    {
                        smartMeasureTool.Drawing.DrawMeasurePoint(transformedMeasurePoint2, true, false);
                    }
                    else
                    {
                        smartMeasureTool.Drawing.DrawGeometryPoint(transformedMeasurePoint2, false);
                    }
                }

                if (IsPartVisible(SmartMeasureVisibility.Details))
                {
                    // The connector runs from the measurement point to the label edge point
                    // nearest to it, as computed by GetClosestLabelPoint.
                    Vectord connectingPointInScene = new Vectord(GetMeasurementConnectingPointInScene(labelId));
                    Point2d<int> connectingPointOnScreen = GetMeasurementConnectingPointOnScreen(labelId);
                    Point2d<float> connectingPointInLabel = GetClosestLabelPoint(connectingPointOnScreen, smartMeasureLabel.BoundingBox);

                    Point3d<double> unprojectedPointOnScreen = new Point3d<double>();
                    // The label point is unprojected at depth 0, which gives a scene point on the
                    // view ray through that pixel.
                    smartMeasureTool.Drawing.Projection.Unproject(ref unprojectedPointOnScreen, new Point3d<double>(connectingPointInLabel.X, connectingPointInLabel.Y, 0));
                    // The component of the offset to the measurement point along the view
                    // direction is added, moving the unprojected point along the view ray to the
                    // measurement's depth, so the dotted line stays in one depth plane.
                    Vectord closestPointInScene = new Vectord(unprojectedPointOnScreen) + (connectingPointInScene - new Vectord(unprojectedPointOnScreen)) * viewDirection / viewDirection.LengthSq * viewDirection;

                    DrawDottedLine(closestPointInScene, connectingPointInScene);

                    Point2d<float> destination = new Point2d<float>(connectingPointOnScreen.X, connectingPointOnScreen.Y);
                    int[] viewport = new int[4];
                    // viewport[3] is the viewport height in pixels and is used to mirror the box's
                    // Y coordinates for the label drawer.
                    OpenTK.Graphics.OpenGL.GL.GetInteger(GetPName.Viewport, viewport);
                    BoundingBoxf2D sourceBoundingBox = Util.Extensions.BoundingBoxExtensions.Translate(smartMeasureLabel.BoundingBox, destination);
                    // Y values are mirrored against the viewport height; with a height of 600 a
                    // lower-left Y of 120 becomes 480.
                    sourceBoundingBox = new BoundingBoxf2D(new Point2d<float>(sourceBoundingBox.LowerLeft.X, viewport[3] - sourceBoundingBox.LowerLeft.Y), new Point2d<float>(sourceBoundingBox.UpperRight.X, viewport[3] - sourceBoundingBox.UpperRight.Y));

                    m_labelDraw.Draw(sourceBoundingBox, smartMeasureLabel.Text);
                }
            }

            // All remaining measurements are handed to the tool in one call after the per-label
            // loop, so removed labels are not part of it.
            List<DrawnMeasurement> measurements = m_labels.Values.Select(x => x.Measurement).ToList();
            smartMeasureTool.Draw(measurements);

            smartMeasureTool.Drawing.EndDraw();

            // Redraw the 3d Scene for the next 2d scene overlay draw, in case we did changed Label contents
            if (redrawRequired)
            {
                // The redraw asks for one more frame so new text sizes and fonts show up in the
                // next overlay pass.
                MainRendering.Broadcaster.TriggerRedrawRequired();
            }
        }

        public void Tool_OnInvalidateWindow(object sender, EventArgs e)
        {
            MainRendering.Broadcaster.TriggerRedrawRequired();
        }

        private void DrawDottedLine(Vectord p1, Vectord p2)
        {
            const float TRANSPARENCY = 0.5f;

            System.Drawing.Color color = System.Drawing.Color.Black;

            // The width is 1.5 times the DIP scale, e.g. 3 pixels at scale 2; the same scale also
            // picks between the two stipple patterns.
            float scale = m_smartMeasureAccess.GetTool().DrawStyle.Scale;
            float lineWidth = scale * 1.5f;

            int[] viewport = new int[4];

            OpenTK.Graphics.OpenGL.GL.GetInteger(GetPName.Viewport, viewport);
            // Depth testing is turned off so the connector stays visible even where scene geometry
            // lies in front of it.
            OpenTK.Graphics.OpenGL.GL.Disable(EnableCap.DepthTest);
            ushort stipplePattern = scale < 2 ? (ushort)0x3333 : (ushort)0x0f0f;

            // Stipple is enabled only around this single segment and disabled after End so later
            // line drawing is not dashed.
            OpenTK.Graphics.OpenGL.GL.Enable(EnableCap.LineStipple);
            OpenTK.Graphics.OpenGL.GL.LineStipple(1, stipplePattern);
            OpenTK.Graphics.OpenGL.GL.LineWidth(lineWidth);
            OpenTK.Graphics.OpenGL.GL.Begin(PrimitiveType.Lines);

            // The color's byte channels and the 0.5 alpha go into a single Color4 call.
            OpenTK.Graphics.OpenGL.GL.Color4(color.R, color.G, color.B, TRANSPARENCY);
            OpenTK.Graphics.OpenGL.GL.Vertex3(p1.X, p1.Y, p1.Z);
            OpenTK.Graphics.OpenGL.GL.Vertex3(p2.X, p2.Y, p2.Z);

            OpenTK.Graphics.OpenGL.GL.End();

            OpenTK.Graphics.OpenGL.GL.Disable(EnableCap.LineStipple);
        }

        private Vectorf GetMeasurementConnectingPointInScene(int labelId)
        {
            SmartMeasureLabel label = m_labels[labelId];
            // A distance label with the distance shown is anchored at the midpoint of its middle
            // segment: Count / 2 gives index 1 for both 2 and 3 segments. That midpoint is moved
            // with the first geometry's transform.
            if (label is DistanceLabel && IsPartVisible(SmartMeasureVisibility.Distance))
            {
                Frame meshTransform = m_smartMeasureAccess.GetTool().GetMeasuredObjectTransform(label.Measurement.Measurement.get_Geometries(0).ObjectID);
                List<Measure.Distance.Segment> segments = label.Measurement.Measurement.Distance.Segments;
                Vectorf transformedSegment1 = meshTransform.Transform(new Vectorf(segments[segments.Count / 2].Start));
                Vectorf transformedSegment2 = meshTransform.Transform(new Vectorf(segments[segments.Count / 2].End));
                return (transformedSegment1 + transformedSegment2) / 2;
            }

            // Every other label, including a distance label whose distance is hidden, is anchored
            // at its first geometry point in scene space.
            Geometry geometry = label.Measurement.Measurement.get_Geometries(0);
            Frame meshTransform2 = m_smartMeasureAccess.GetTool().GetMeasuredObjectTransform(geometry.ObjectID);
            return meshTransform2.Transform(new Vectorf(geometry.Point));
        }

        private Point2d<int> ProjectPoint(Vectorf pointInScene)
        {
            System.Windows.Point pointOnScreen = new System.Windows.Point();
            double depth = 0;
            m_smartMeasureAccess.GetTool().Drawing.Projection.Project(ref pointOnScreen, ref depth, new Point3d<double>(pointInScene));
            // The casts truncate fractional pixel coordinates toward zero.
            return new Point2d<int>((int)pointOnScreen.X, (int)pointOnScreen.Y);
        }


        private Point2d<int> GetMeasurementConnectingPointOnScreen(int labelId)
        {
            return ProjectPoint(GetMeasurementConnectingPointInScene(labelId));
        }

        private void UpdateLabelContents(ISimStreamParameterAdapter paramAdapter, out bool redrawRequired)
        {
            // Starts false and becomes true when the font changes or when any label's text
            // changes.
            redrawRequired = false;

            // update font
            if (m_labelDraw.Style.Font != paramAdapter.GetSmartMeasureFont() ||
                m_labelDraw.Style.FontSize != paramAdapter.GetSmartMeasureFontSize())
            {
                m_labelDraw.Style.Font = paramAdapter.GetSmartMeasureFont();
                m_labelDraw.Style.FontSize = paramAdapter.GetSmartMeasureFontSize();
                redrawRequired = true;
            }

            // update visibility of details in the measurement and update the bounding box
            foreach (SmartMeasureLabel label in m_labels.Values)
            {
                string oldText = label.Text;
                // MainRendering formats the text from the label, so it may change between frames
                // as visibility flags or measurement values change.
                label.Text = MainRendering.FormatLabelInfo(label);

                if (oldText != label.Text || redrawRequired)
                {
                    Point2d<int> newTextSize = m_labelDraw.ComputeSize(label.Text);
                    // Only UpperRight moves; LowerLeft keeps the offset set at creation or by
                    // Move, so the box grows from that corner.
                    label.BoundingBox.UpperRight = new Point2d<float>(label.BoundingBox.LowerLeft.X + newTextSize.X, label.BoundingBox.LowerLeft.Y + newTextSize.Y);
                    redrawRequired = true;
                }
            }
        }

        private Point2d<float> GetClosestLabelPoint(Point2d<int> point, BoundingBoxf2D labelBBox)
        {
            // The box corners are offsets from this point, so the four corners below are absolute
            // screen positions.
            Vector2f labelOrigin = new Vector2f(point.X, point.Y);
            // The order of the points gives us the direction in which we go around the bounding box.
            Vector2f[] boundingBoxPoints = new Vector2f[] { new Vector2f(point.X + labelBBox.LowerLeft.X, point.Y + labelBBox.LowerLeft.Y),
                                                            new Vector2f(point.X + labelBBox.UpperRight.X, point.Y + labelBBox.LowerLeft.Y),
                                                            new Vector2f(point.X + labelBBox.UpperRight.X, point.Y + labelBBox.UpperRight.Y),
                                                            new Vector2f(point.X + labelBBox.LowerLeft.X, point.Y + labelBBox.UpperRight.Y) };

            float closestPointSqDist = float.MaxValue;
            Point2d<float> closestPoint = new Point2d<float>();
            for (int i = 0; i < 4; ++i)
            {
                // Edge i runs from corner i to corner i+1, wrapping after the fourth; eNormal is
                // that edge direction turned by a quarter turn.
                Vector2f eNormNormal = (boundingBoxPoints[i] - boundingBoxPoints[(i + 1) % 4]).Normalized();
                Vector2f eNormal = new Vector2f(eNormNormal.Y, -eNormNormal.X);

                // Project the Point onto the edge
                Vector2f projection = ((boundingBoxPoints[i] - labelOrigin) * eNormal / eNormal.LengthSq) * eNormal;
                // Even edges are the horizontal ones and odd edges the vertical ones; the
                // perpendicular foot is only used when its coordinate lies within the box's
                // relative range for that edge.
                if ((i % 2 == 0 && projection.X >= labelBBox.LowerLeft.X && projection.X <= labelBBox.UpperRight.X) || (i % 2 == 1 && projection.Y >= labelBBox.LowerLeft.Y && projection.Y <= labelBBox.UpperRight.Y))
                {
                    float sqDist = (~projection);

                    // The i == 0 term lets a valid bottom-edge foot replace the starting value
                    // without comparing distances.
                    if (sqDist < closestPointSqDist || i == 0)
                    {
                        closestPointSqDist = sqDist;
                        closestPoint = labelOrigin + projection;
                    }
                }

                // Each corner is also compared, so when no foot lies on an edge the nearest corner
                // is returned; corner 0 always beats the float.MaxValue start.
                float tempSqDist = (~(labelOrigin - boundingBoxPoints[i]));
                if (tempSqDist < closestPointSqDist)
                {
                    closestPointSqDist = tempSqDist;
                    closestPoint = boundingBoxPoints[i];
                }
            }

            return closestPoint;
        }

        private bool IsPartVisible(SmartMeasureVisibility visibility)
        {
            // Visibility is a flag set read from the simulation parameters on every call; a part
            // counts as visible when any of the requested bits is set.
            return (visibility & SimulationParameters.GetSmartMeasureVisibilities()) != SmartMeasureVisibility.None;
        }

        private bool CanSwitchArcEdgeToCenter(MeldeRix.Measure.ArcEdge arcEdge)
        {
            // When the measure point already equals the arc center there is nothing to switch to,
            // so such points are neither marked nor pickable as switchable.
            return !arcEdge.Point.Equals(arcEdge.Center);
        }
    }
}
