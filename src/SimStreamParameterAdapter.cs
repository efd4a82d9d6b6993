using static MeldeRix.Measure.Tool;
using MeldeRix.Simulations;
using MeldeRix.SimulationSettings;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;
using System;
using System.Drawing;
using System.Linq;
using AxisNode = MeldeRix.Streaming.Model.MachineTree.AxisNode;
using Node = MeldeRix.Streaming.Model.MachineTree.Node;

namespace MeldeRix
{
    /// <summary>
    /// Answers the simulation's parameter questions from the session: the settings
    /// (DataProvider.Settings.Instance, read at every call so a replaced or merged instance is seen
    /// at once), the streamed display attributes, machine tree and components, and the ini flags.
    /// Values the settings do not hold have fixed defaults here.
    /// </summary>
    public class SimStreamParameterAdapter : ISimStreamParameterAdapter
    {
        /// <summary>
        /// Samples along the longest stock side of a dexel model with precision factor 1.
        /// </summary>
        private const int DexelSamplesAtFactorOne = 1000;

        /// <summary>
        /// Samples along the longest stock side of a mesh model at precision index 0; every two
        /// index steps double them, so the default index 5 gives about 362 and 13 about 5800.
        /// </summary>
        private const int MeshSamplesAtIndexZero = 64;

        private static readonly TimeSpan AdaptiveQualityDelay = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan AdaptiveQualityZoomDelay = TimeSpan.FromMilliseconds(300);

        private readonly DataProvider data;

        /// <summary>
        /// DataProvider.Settings must be set (with its Instance) before the first Get call.
        /// </summary>
        public SimStreamParameterAdapter(DataProvider data)
        {
            this.data = data ?? throw new ArgumentNullException(nameof(data));
        }

        private SimulationSettings.SimulationSettings Settings => data.Settings.Instance;

        private RenderingSettingsType Rendering => Settings.RenderingSettings;

        private BackplotSettingsType Backplot => Settings.BackplotSettings;

        private TolerancesSet Tolerances => Settings.Tolerances;

        private VerifySettingsType Verify => Settings.VerifySettings;

        private static Color ToColor(ImplicitNullable<DrawingColorWrapper> color)
        {
            return (DrawingColorWrapper)color;
        }

        private static LineDisplayAttributes ToLineAttributes(ImplicitNullable<DrawingColorWrapper> color, float width)
        {
            return new LineDisplayAttributes
            {
                Color = ToColor(color),
                LineStyle = LineStyle.Solid,
                LineWidth = Math.Max(1, (int)Math.Round(width)),
            };
        }

        #region Scene and tool display

        public ComponentVisibility GetToolvectorVis() => Rendering.ToolvectorVis;
        public Color GetToolVectorColor() => ToColor(Rendering.ToolVectorColor);
        public double GetToolVectorLength() => Rendering.ToolVectorLength;
        public float GettoolVectorLineWidth() => Rendering.toolVectorLineWidth;
        public bool GetShowWireframeGeometries() => Rendering.ShowWireframeGeometries;
        public bool GetShowGnomon() => Rendering.ShowGnomon;
        public bool GetShowCoordinateSystem() => Rendering.ShowCoordinateSystem;
        public float GetLineWidthScale() => Rendering.LineWidthScale;

        /// <summary>
        /// Nothing restricts the drawing, so the backplot draws from the first step.
        /// </summary>
        public int GetRestrictDrawingStepIndex() => -1;

        public ComponentVisibility GetTool() => Rendering.Tool;
        public bool GetHolderVis() => Rendering.HolderVis;
        public Color GetMillingHolderColor() => ToColor(Rendering.MillingHolderColor);
        public bool GetArborVis() => Rendering.ArborVis;
        public Color GetMillingArborColor() => ToColor(Rendering.MillingArborColor);
        public bool GetShaftVis() => Rendering.ShaftVis;
        public Color GetMillingShaftColor() => ToColor(Rendering.MillingShaftColor);
        public bool GetFluteVis() => Rendering.FluteVis;
        public Color GetMillingFluteColor() => ToColor(Rendering.MillingFluteColor);
        public float GetMillingToolAlpha() => Rendering.MillingToolAlpha;
        public float GetMillingTextureReflectivity() => Rendering.MillingTextureReflectivity;
        public bool GetMillingTextureVisibility() => Rendering.MillingTextureVis;
        public bool GetHolderTurningVis() => Rendering.HolderTurningVis;
        public Color GetLatheHolderColor() => ToColor(Rendering.LatheHolderColor);
        public bool GetInserterVis() => Rendering.InserterVis;
        public Color GetLatheInserterColor() => ToColor(Rendering.LatheInserterColor);
        public float GetLatheToolAlpha() => Rendering.LatheToolAlpha;
        public Color GetSectionPlaneColor() => ToColor(Rendering.SectionPlaneColor);
        public Color GetCollisionColor() => ToColor(Rendering.CollisionColor);
        public bool ShouldUseReceivedColors() => Rendering.UseReceivedColors;
        public bool ShouldDisplayNotCollisionCheckedMoves() => Rendering.UseDashedLinesForNotCollisionCheckedMoves;

        #endregion

        #region Backplot

        public float GetBackplotPointWidth() => Backplot.PointThinkness;
        public OperationShowMode GetshowOperation() => Backplot.showOperation;
        public ToolpathSegmentSelection GetshowToolpathSegment() => Backplot.showToolpathSegment;
        public bool GetshowToolVectors() => Backplot.showToolVectors;
        public bool GetshowPoints() => Backplot.showPoints;
        public bool GetshowRapidMoves() => Backplot.showRapidMoves;
        public bool GetshowQuickVerify() => Backplot.showQuickVerify;
        public int GetnumTrace() => Backplot.numTrace;
        public int GetnumFollow() => Backplot.numFollow;
        public bool GetIsAdvancedToolpathDisplayEnabled() => Backplot.advancedToolpathDisplay;

        /// <summary>
        /// A move type the host sent no attributes for is displayed.
        /// </summary>
        public bool GetIsMoveTypeDisplayed(MoveType moveType)
        {
            var attributes = data.ToolpathDisplayAttributes;
            return attributes == null || !attributes.TryGetValue(moveType, out MoveTypeAttributes moveTypeAttributes) ||
                   moveTypeAttributes.IsEnabled;
        }

        /// <summary>
        /// The host's line attributes for the move type, as a copy; a move type the host sent none
        /// for is drawn like a linear feed move.
        /// </summary>
        public LineDisplayAttributes GetAdvancedToolpathDisplay(MoveType moveType)
        {
            var attributes = data.ToolpathDisplayAttributes;
            if (attributes != null && attributes.TryGetValue(moveType, out MoveTypeAttributes moveTypeAttributes) &&
                moveTypeAttributes.LineDisplayAttributes != null)
            {
                return new LineDisplayAttributes(moveTypeAttributes.LineDisplayAttributes);
            }

            return GetLinearFeedMoveColor();
        }

        public LineDisplayAttributes GetRapidMoveColor() => ToLineAttributes(Rendering.RapidMoveColor, Rendering.backplotlineWidth);
        public LineDisplayAttributes GetLinearFeedMoveColor() => ToLineAttributes(Rendering.LinearFeedMoveColor, Rendering.backplotlineWidth);
        public LineDisplayAttributes GetLinearFeedMoveColorTCP() => ToLineAttributes(Rendering.LinearFeedMoveColorTCP, Rendering.backplotlineWidthTCP);
        public LineDisplayAttributes GetClockwiseArcMoveColor() => ToLineAttributes(Rendering.ClockwiseArcMoveColor, Rendering.backplotlineWidth);
        public LineDisplayAttributes GetCounterClockwiseArcMoveColor() => ToLineAttributes(Rendering.CounterClockwiseArcMoveColor, Rendering.backplotlineWidth);

        #endregion

        #region Fixture, machine, stock and workpiece display

        /// <summary>
        /// The comparison mesh is the streamed workpiece.
        /// </summary>
        public bool IsSTLCompareMeshSet() => data.Kinematics.Workpieces.Count > 0;

        public ComponentVisibility GetFixtureVis() => Rendering.FixtureVis;
        public float GetFixtureAlpha() => Rendering.FixtureVisAlpha;
        public Color GetFixtureColor() => ToColor(Rendering.FixtureColor);
        public ComponentVisibility GetMachineVis() => Rendering.MachineVis;
        public ComponentVisibility GetMachineHousingVis() => Rendering.MachineHousingVis;
        public float GetMachineAlpha() => Rendering.MachineVisAlpha;
        public ComponentFocus GetautoFocus() => Rendering.autoFocus;
        public ComponentVisibility GetToolpathVis() => Rendering.ToolpathVis;
        public ComponentVisibility GetToolContactPointVis() => Rendering.ToolContactPointVis;

        /// <summary>
        /// The stock is coloured by the tools that cut it; collisions in the collision colour.
        /// </summary>
        public SimStreamColorScheme GetStockColorScheme()
        {
            return new SimStreamColorScheme(WorkpieceDrawMode.FromTool)
            {
                CollisionColor = GetCollisionColor(),
            };
        }

        public ComponentVisibility GetStockVis() => Rendering.StockVis;
        public Color GetStockColor() => ToColor(Rendering.StockColor);
        public float GetStockAlpha() => Rendering.StockAlpha;
        public float GetStockTextureReflectivity() => Rendering.StockTextureReflectivity;
        public bool GetStockTextureVisibility() => Rendering.StockTextureVis;
        public ComponentVisibility GetInitialStockVis() => Rendering.InitialStockVis;
        public Color GetInitialStockColor() => ToColor(Rendering.InitialStockColor);
        public float GetInitialStockAlpha() => Rendering.InitialStockAlpha;
        public ComponentVisibility GetWorkpieceVis() => Rendering.WorkpieceVis;
        public Color GetWorkpieceColor() => ToColor(Rendering.WorkpieceColor);
        public float GetWorkpieceAlpha() => Rendering.WorkpieceAlpha;
        public float GetWorkpieceTextureReflectivity() => Rendering.WorkpieceTextureReflectivity;
        public bool GetWorkpieceTextureVisibility() => Rendering.WorkpieceTextureVis;

        /// <summary>
        /// The comparison mesh is shown whenever the workpiece is.
        /// </summary>
        public bool GetShowStockCompareStl() => GetWorkpieceVis() != ComponentVisibility.Hide;

        #endregion

        #region Tolerances and verification model

        public float GetCollisionTolerance() => Tolerances.CollisionTolerance;
        public float GetProximityAlertTolerance() => Tolerances.ProximityAlertTolerance;
        public float GetToolMeshProfileTolerance() => Tolerances.ToolMeshProfileTolerance;
        public float GetArcInterpolationTolerance() => Tolerances.ArcInterpolationTolerance;

        /// <summary>
        /// Deviations are shown as they are, without an offset.
        /// </summary>
        public float GetDeviationOffset() => 0.0f;

        /// <summary>
        /// The holder cuts and is collision checked as the turning (rotating tool) or lathe flags
        /// say; a forced check checks it anyway, and a tool adding material removes none.
        /// </summary>
        public VerifierToolBehavior GetToolbehaviour(bool isLatheTool, bool forceCollisionCheck, bool addMaterial)
        {
            bool cuts = isLatheTool ? Verify.LatheHolderCut : Verify.TurningHolderCut;
            bool collisionChecked = forceCollisionCheck ||
                                    (isLatheTool ? Verify.LatheHolderCollCheck : Verify.TurningHolderCollCheck);

            var behavior = new VerifierToolBehavior();
            behavior.Holder.RemovesMaterial = cuts && !addMaterial;
            behavior.Holder.IsCollisionChecked = collisionChecked;
            behavior.Holder.IsSafetyDistanceChecked = collisionChecked && AreProximityAlertsEnabled();
            return behavior;
        }

        public bool GetTurningFluteRemovesMaterial() => Verify.TurningFluteCut;
        public float GetCuttingTolerance() => Tolerances.CuttingTolerance;
        public float GetHolderCollisionTolerance() => Tolerances.HolderCollisionTolerance;
        public float GetInitialStockToleranceReadOnly() => Tolerances.InitialStockToleranceReadOnly;
        public float GetLatheCutOffTolerance() => Tolerances.LatheCutOffTolerance;
        public WorkpieceRepresentation GetDataModel() => Verify.DataModel;

        /// <summary>
        /// Samples along the longest side of the stock. Dexel models (forced, or any model but the
        /// mesh) take them from the precision factor, the mesh model from the precision index; the
        /// ini flag StockPrecisionFactor multiplies both.
        /// </summary>
        public int GetNumSamples(bool forceDexelModel)
        {
            double samples;
            if (forceDexelModel || GetDataModel() != WorkpieceRepresentation.CE_MESH)
            {
                samples = DexelSamplesAtFactorOne * Verify.PrecisionFactor;
            }
            else
            {
                samples = MeshSamplesAtIndexZero * Math.Pow(2.0, Verify.PrecisionIndex / 2.0);
            }

            return Math.Max(1, (int)Math.Round(samples * Math.Max(1, UbvsIniParams.StockPrecisionFactor)));
        }

        /// <summary>
        /// The longest side of the stock divided into GetNumSamples samples, for example 100 mm
        /// with 1000 samples gives 0.1 mm.
        /// </summary>
        public float GetPrecision(BoundingBoxf stockMeshBoundingBox, bool forceDexelModel)
        {
            Vectorf size = stockMeshBoundingBox.DiagonalVector;
            float longestSide = Math.Max(size.X, Math.Max(size.Y, size.Z));
            return longestSide / GetNumSamples(forceDexelModel);
        }

        public bool GetTrueThreadCutting() => Verify.TrueThreadCutting;
        public bool GetShowEdges() => Settings.ShowEdges;

        /// <summary>
        /// No limit is set anywhere.
        /// </summary>
        public int GetTriangulationCaptureLimit() => int.MaxValue;

        #endregion

        #region Collision checking

        public bool IsCollisionCheckingEnabled() => true;

        /// <summary>
        /// Off unless the ini flag MSimBetweenMovesChecking switches it on.
        /// </summary>
        public bool IsCollisionCheckingBetweenMovesEnabled() => UbvsIniParams.MSimBetweenMovesChecking == 1;

        public bool IsToolAgainstStockEnabled() => true;
        public bool IsToolAgainstFixtureEnabled() => true;
        public bool IsToolAgainstWorkpieceEnabled() => true;
        public bool IsStockAgainstFixtureEnabled() => true;

        /// <summary>
        /// Proximity alerts are checked when a proximity tolerance is set.
        /// </summary>
        public bool AreProximityAlertsEnabled() => GetProximityAlertTolerance() > 0.0f;

        public bool AreAxisOverrunsEnabled() => true;
        public bool AreToolOrientationsEnabled() => true;
        public double GetCollisionCheckerToolProfileTolerance() => Tolerances.CollisionCheckerToolProfileTolerance;
        public double GetCollisionCheckerHolderToolProfileTolerance() => Tolerances.CollisionCheckerHolderToolProfileTolerance;

        #endregion

        #region Stop and bookmark conditions

        public bool GetStopConditionsEnabled() => Settings.StopConditions.Enabled;
        public EnrichedSimulationConditions GetStopConditions() => Enrich(Settings.StopConditions);
        public bool GetAutoBookmarkConditionsEnabled() => Settings.AutoBookmarkConditions.Enabled;
        public EnrichedSimulationConditions GetAutoBookmarkConditions() => Enrich(Settings.AutoBookmarkConditions);

        /// <summary>
        /// Each switched-on setting becomes its condition flag. An axis value check is an exact
        /// match or an exceeded value as its ExactMatchOnly setting says.
        /// </summary>
        private static EnrichedSimulationConditions Enrich(SimulationConditionsType values)
        {
            SimulationConditions conditions = SimulationConditions.None;
            void Add(bool isOn, SimulationConditions condition)
            {
                if (isOn)
                {
                    conditions |= condition;
                }
            }

            Add(values.OperationChange, SimulationConditions.OperationChange);
            Add(values.ToolChange, SimulationConditions.ToolChange);
            Add(values.Collision, SimulationConditions.Collision);
            Add(values.ProximityAlert, SimulationConditions.ProximityAlert);
            Add(values.AxisOverrun, SimulationConditions.AxisOverrun);
            Add(values.ToolOrientation, SimulationConditions.ToolOrientation);
            Add(values.ToolInspection, SimulationConditions.ToolInspection);
            Add(values.PartHandling, SimulationConditions.PartHandling);
            Add(values.CheckChangeXDelta, SimulationConditions.XChange);
            Add(values.CheckChangeYDelta, SimulationConditions.YChange);
            Add(values.CheckChangeZDelta, SimulationConditions.ZChange);
            Add(values.CheckChangeXValue, values.XValueExactMatchOnly ? SimulationConditions.XValueMatch : SimulationConditions.XValueExceeded);
            Add(values.CheckChangeYValue, values.YValueExactMatchOnly ? SimulationConditions.YValueMatch : SimulationConditions.YValueExceeded);
            Add(values.CheckChangeZValue, values.ZValueExactMatchOnly ? SimulationConditions.ZValueMatch : SimulationConditions.ZValueExceeded);
            Add(values.ChangeStep, SimulationConditions.StepMatch);
            Add(values.CheckOpNoValue, SimulationConditions.OpNoMatch);
            Add(values.CheckToolNoValue, SimulationConditions.ToolNoMatch);
            Add(values.MoveBreakpoint, SimulationConditions.MoveBreakpoint);

            return new EnrichedSimulationConditions(conditions, values);
        }

        #endregion

        #region Interpolation, quality and start

        public bool IsInterpolationEnabled() => Settings.InterpolationSettings.Type == InterpolationType.LengthBased;
        public float GetInterpolationMaxLength() => Settings.InterpolationSettings.MaxSegmentLength;
        public bool IsAdaptiveQualityBackgroundEnabled() => UbvsIniParams.QualityDrawBackgroundEnabled;
        public bool IsAdaptiveQualityOnZoomEnabled() => UbvsIniParams.QualityDrawOnZoomEnabled;
        public TimeSpan GetAdaptiveQualityDelay() => AdaptiveQualityDelay;
        public TimeSpan GetAdaptiveQualityZoomDelay() => AdaptiveQualityZoomDelay;

        /// <summary>
        /// The simulation starts as soon as its data is complete.
        /// </summary>
        public bool IsEnabledAutoStart() => true;

        public RegulatorModeType GetRegulatorMode() => RegulatorModeType.NC;

        /// <summary>
        /// No overlay text is kept on the machine simulation.
        /// </summary>
        public string GetMachineSimulationOverlayPermanent() => string.Empty;

        #endregion

        #region Smart measure and labels

        public DistanceModes GetSmartMeasureDistanceMode() => DistanceModes.DefinitiveDistance;
        public SmartMeasureVisibility GetSmartMeasureVisibilities() => Rendering.SmartMeasureVisibilities;
        public string GetSmartMeasureFont() => (StringSettingsWrapper)Rendering.SmartMeasureFont;
        public int GetSmartMeasureFontSize() => Rendering.SmartMeasureFontSize;

        public SimStreamLabelHandler CreateLabelHandler(WelrivikVerification verifier)
        {
            return new SimStreamLabelHandler(verifier.InternalVerifier);
        }

        #endregion

        /// <summary>
        /// The streamed workpieces decide: the master model and the stocks' own (screen) models.
        /// </summary>
        public WorkpieceMeshType GetWorkpieceMeshType()
        {
            var workpieces = data.Kinematics.Workpieces;
            WorkpieceMeshType meshType = 0;
            if (workpieces.ContainsKey(LatheComponents.MasterModel))
            {
                meshType |= WorkpieceMeshType.MasterModel;
            }

            if (workpieces.ContainsKey(LatheComponents.LeftStock) || workpieces.ContainsKey(LatheComponents.RightStock))
            {
                meshType |= WorkpieceMeshType.ScreenModel;
            }

            return meshType == 0 ? WorkpieceMeshType.None : meshType;
        }

        /// <summary>
        /// The stream of the arm or turret that carries the tool node named by the key: the first
        /// axis above the node that belongs to a group gives the group's stream id. 0 when no group
        /// carries it.
        /// </summary>
        public int GetStreamNumber(string toolJobKey)
        {
            var groups = data.ArmOrTurretAxisGroups;
            var root = data.MachineTree?.Root;
            if (groups == null || root == null)
            {
                return 0;
            }

            for (Node node = FindNode(root, toolJobKey); node != null; node = node.Parent)
            {
                if (node is AxisNode)
                {
                    foreach (ArmOrTurretAxisGroup group in groups)
                    {
                        if (group.AxesInOrderAsFoundInMachine != null && group.AxesInOrderAsFoundInMachine.Contains(node.Id))
                        {
                            return group.StreamId;
                        }
                    }
                }
            }

            return 0;
        }

        private static Node FindNode(Node node, string id)
        {
            if (node.Id == id)
            {
                return node;
            }

            foreach (Node child in node.Children)
            {
                Node found = FindNode(child, id);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
