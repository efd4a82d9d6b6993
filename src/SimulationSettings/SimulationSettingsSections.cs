/*
 * Plain serializable data classes, one per settings section, whose fields
 * SimulationSettings.SetDefaultValues fills. Most fields are ImplicitNullable, so a field can be
 * empty and the updater can fill only the empty ones. Fields marked XmlIgnore are neither written
 * nor read as XML and keep only runtime or default values.
 */
using System;
using System.Xml.Serialization;
using MeldeRix.Util;

namespace MeldeRix.SimulationSettings
{
    /// <summary>
    /// Backplot line and point sizes, what to show, and trace and follow lengths. SetDefaultValues
    /// assigns each of these fields.
    /// </summary>
    [Serializable]
    public class BackplotSettingsType
    {
        public ImplicitNullable<float> LineThinkness;
        public ImplicitNullable<float> PointThinkness;
        public ImplicitNullable<OperationShowMode> showOperation;
        public ImplicitNullable<ToolpathSegmentSelection> showToolpathSegment;
        public ImplicitNullable<bool> showToolVectors;
        public ImplicitNullable<bool> showPoints;
        public ImplicitNullable<bool> showRapidMoves;
        public ImplicitNullable<bool> showQuickVerify;
        public ImplicitNullable<bool> advancedToolpathDisplay;
        public ImplicitNullable<bool> showCompleteFollow;
        public ImplicitNullable<bool> showCompleteTrace;
        public ImplicitNullable<int> numTrace;
        public ImplicitNullable<int> numFollow;
    }

    /// <summary>
    /// Interpolation defaults to endpoints with a maximum segment length of 0.04.
    /// </summary>
    [Serializable]
    public class InterpolationSettingsType
    {
        public ImplicitNullable<InterpolationType> Type;
        public ImplicitNullable<float> MaxSegmentLength;
    }

    /// <summary>
    /// Visibility, color, transparency and texture values for each scene part, plus toolpath
    /// colors, line widths, smart-measure options and viewport label margins.
    /// </summary>
    [Serializable]
    public class RenderingSettingsType
    {
        public ImplicitNullable<ComponentVisibility> Tool;
        public ImplicitNullable<bool> HolderVis;
        public ImplicitNullable<DrawingColorWrapper> MillingHolderColor;
        public ImplicitNullable<bool> ArborVis;
        public ImplicitNullable<DrawingColorWrapper> MillingArborColor;
        public ImplicitNullable<bool> ShaftVis;
        public ImplicitNullable<DrawingColorWrapper> MillingShaftColor;
        public ImplicitNullable<bool> FluteVis;
        public ImplicitNullable<DrawingColorWrapper> MillingFluteColor;
        public ImplicitNullable<float> MillingToolAlpha;
        public ImplicitNullable<bool> MillingTextureVis;
        /// <summary>
        /// Not serialized. The texture reflectivity values get 1.0 only through SetDefaultValues.
        /// </summary>
        [XmlIgnore]
        public ImplicitNullable<float> MillingTextureReflectivity;

        public ImplicitNullable<bool> HolderTurningVis;
        public ImplicitNullable<DrawingColorWrapper> LatheHolderColor;
        public ImplicitNullable<bool> InserterVis;
        public ImplicitNullable<DrawingColorWrapper> LatheInserterColor;
        public ImplicitNullable<float> LatheToolAlpha;
        public ImplicitNullable<ComponentVisibility> StockVis;
        public ImplicitNullable<DrawingColorWrapper> StockColor;
        public ImplicitNullable<float> StockAlpha;
        public ImplicitNullable<bool> StockTextureVis;
        [XmlIgnore]
        public ImplicitNullable<float> StockTextureReflectivity;
        public ImplicitNullable<ComponentVisibility> InitialStockVis;
        public ImplicitNullable<DrawingColorWrapper> InitialStockColor;
        public ImplicitNullable<float> InitialStockAlpha;
        public ImplicitNullable<ComponentVisibility> WorkpieceVis;
        public ImplicitNullable<DrawingColorWrapper> WorkpieceColor;
        public ImplicitNullable<float> WorkpieceAlpha;
        public ImplicitNullable<bool> WorkpieceTextureVis;
        [XmlIgnore]
        public ImplicitNullable<float> WorkpieceTextureReflectivity;
        public ImplicitNullable<DrawingColorWrapper> SectionPlaneColor;
        public ImplicitNullable<DrawingColorWrapper> CollisionColor;
        public ImplicitNullable<ComponentVisibility> ToolpathVis;
        public ImplicitNullable<ComponentVisibility> ToolContactPointVis;
        public ImplicitNullable<DrawingColorWrapper> RapidMoveColor;
        public ImplicitNullable<DrawingColorWrapper> LinearFeedMoveColor;
        public ImplicitNullable<DrawingColorWrapper> LinearFeedMoveColorTCP;
        public ImplicitNullable<DrawingColorWrapper> ClockwiseArcMoveColor;
        public ImplicitNullable<DrawingColorWrapper> CounterClockwiseArcMoveColor;
        public ImplicitNullable<float> backplotlineWidth;
        public ImplicitNullable<float> backplotlineWidthTCP;
        public ImplicitNullable<ComponentVisibility> FixtureVis;
        public ImplicitNullable<float> FixtureVisAlpha;
        public ImplicitNullable<DrawingColorWrapper> FixtureColor;

        public ImplicitNullable<ComponentVisibility> MachineHousingVis;
        public ImplicitNullable<ComponentVisibility> MachineVis;
        public ImplicitNullable<float> MachineVisAlpha;

        /// <summary>
        /// SetDefaultValues gives no default to ToolvectorVis, unlike ToolVectorColor,
        /// ToolVectorLength and toolVectorLineWidth below.
        /// </summary>
        public ImplicitNullable<ComponentVisibility> ToolvectorVis;
        public ImplicitNullable<DrawingColorWrapper> ToolVectorColor;
        public ImplicitNullable<double> ToolVectorLength;
        public ImplicitNullable<float> toolVectorLineWidth;
        public ImplicitNullable<bool> ShowWireframeGeometries;
        public ImplicitNullable<bool> ShowGnomon;
        public ImplicitNullable<bool> ShowCoordinateSystem;
        public ImplicitNullable<ComponentFocus> autoFocus;
        public ImplicitNullable<bool> UseReceivedColors;
        [XmlIgnore]
        public ImplicitNullable<bool> IsStockTextureAvailable;
        [XmlIgnore]
        public ImplicitNullable<bool> IsToolTextureAvailable;
        [XmlIgnore]
        public ImplicitNullable<bool> IsWorkpieceTextureAvailable;
        public ImplicitNullable<bool> UseDashedLinesForNotCollisionCheckedMoves;
        /// <summary>
        /// Gradient stored as a struct value so the ImplicitNullable wrapper can hold it.
        /// </summary>
        public ImplicitNullable<UBVSColorGradient> Background;
        public ImplicitNullable<SmartMeasureVisibility> SmartMeasureVisibilities;
        public ImplicitNullable<StringSettingsWrapper> SmartMeasureFont;
        public ImplicitNullable<int> SmartMeasureFontSize;
        [XmlIgnore]
        public ImplicitNullable<float> LineWidthScale;

        [XmlIgnore]
        public ImplicitNullable<int> ViewportTopMarginForLabels;
        [XmlIgnore]
        public ImplicitNullable<int> ViewportRightMarginForLabels;
        [XmlIgnore]
        public ImplicitNullable<int> ViewportBottomMarginForLabels;
        [XmlIgnore]
        public ImplicitNullable<int> ViewportLeftMarginForLabels;
    }

    /// <summary>
    /// Shared shape for SimulationSettings.StopConditions and AutoBookmarkConditions, so both get
    /// matching defaults.
    /// </summary>
    [Serializable]
    public class SimulationConditionsType
    {
        public ImplicitNullable<bool> Enabled;
        public ImplicitNullable<bool> OperationChange;
        public ImplicitNullable<bool> ToolChange;
        public ImplicitNullable<bool> Collision;
        /// <summary>
        /// SetDefaultValues assigns nothing to ProximityAlert, AxisOverrun or ToolOrientation in
        /// either condition set.
        /// </summary>
        public ImplicitNullable<bool> ProximityAlert;
        public ImplicitNullable<bool> AxisOverrun;
        public ImplicitNullable<bool> ToolOrientation;
        public ImplicitNullable<bool> ToolInspection;
        public ImplicitNullable<bool> PartHandling;
        public ImplicitNullable<bool> CheckChangeXValue;
        public ImplicitNullable<bool> CheckChangeYValue;
        public ImplicitNullable<bool> CheckChangeZValue;
        public ImplicitNullable<bool> ChangeStep;
        public ImplicitNullable<bool> CheckOpNoValue;
        public ImplicitNullable<bool> CheckToolNoValue;
        /// <summary>
        /// Plain string rather than ImplicitNullable, so null stands for no value. The default is
        /// "0".
        /// </summary>
        public String OpNoValue;
        public ImplicitNullable<int> ToolNoValue;
        public ImplicitNullable<double> ChangeXValue;
        public ImplicitNullable<double> ChangeYValue;
        public ImplicitNullable<double> ChangeZValue;
        public ImplicitNullable<bool> CheckChangeXDelta;
        public ImplicitNullable<bool> CheckChangeYDelta;
        public ImplicitNullable<bool> CheckChangeZDelta;
        public ImplicitNullable<bool> XValueExactMatchOnly;
        public ImplicitNullable<bool> YValueExactMatchOnly;
        public ImplicitNullable<bool> ZValueExactMatchOnly;
        /// <summary>
        /// Example: ChangeStepOneBasedValue 3 corresponds to changeStepValue 2.
        /// </summary>
        public ImplicitNullable<int> ChangeStepOneBasedValue; //idx=changeStepValue+1
        [XmlIgnore][ObjectChangeTrackerIgnore]
        public ImplicitNullable<bool> MoveBreakpoint;
    }
}
