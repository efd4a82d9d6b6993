/*
 * Read access to the simulation's display and checking settings: visibility, color and opacity for
 * tools, toolpath, machine, fixture, stock and workpiece; tolerances; collision checks; stop and
 * auto-bookmark conditions; adaptive quality timing; and smart measure labels. Each setting is
 * read through its own method, and none has a setter. Beyond settings, the interface also creates
 * a label handler for a verifier and maps a tool job key to a stream number.
 */
using static MeldeRix.Measure.Tool;
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using System;
using System.Drawing;

namespace MeldeRix {
    public interface ISimStreamParameterAdapter {
        /// <summary>
        /// Tool vector display: visibility, color, length as a double, and line width.
        /// </summary>
        ComponentVisibility GetToolvectorVis ();
        Color GetToolVectorColor ();
        double GetToolVectorLength ();
        float GettoolVectorLineWidth ();
        bool GetShowWireframeGeometries ();
        bool GetShowGnomon ();
        bool GetShowCoordinateSystem ();
        float GetLineWidthScale ();
        int GetRestrictDrawingStepIndex ();
        /// <summary>
        /// Tool part settings, split into milling parts (holder, arbor, shaft, flute, each with a
        /// visibility flag and color) and lathe parts (holder and inserter). Milling and lathe
        /// tools each have a separate alpha, and milling tools also have texture settings.
        /// </summary>
        ComponentVisibility GetTool ();
        bool GetHolderVis ();
        Color GetMillingHolderColor ();
        bool GetArborVis ();
        Color GetMillingArborColor ();
        bool GetShaftVis ();
        Color GetMillingShaftColor ();
        bool GetFluteVis ();
        Color GetMillingFluteColor ();
        float GetMillingToolAlpha ();
        float GetMillingTextureReflectivity ();
        bool GetMillingTextureVisibility ();
        bool GetHolderTurningVis ();
        Color GetLatheHolderColor ();
        bool GetInserterVis ();
        Color GetLatheInserterColor ();
        float GetLatheToolAlpha ();
        Color GetSectionPlaneColor ();
        Color GetCollisionColor ();
        bool ShouldUseReceivedColors ();
        bool ShouldDisplayNotCollisionCheckedMoves ();
        /// <summary>
        /// Toolpath display: point width, which operations and segments to show, toggles for tool
        /// vectors, points, rapid moves and quick verify, and counts for trace and follow.
        /// </summary>
        float GetBackplotPointWidth ();
        OperationShowMode GetshowOperation ();
        ToolpathSegmentSelection GetshowToolpathSegment ();
        bool GetshowToolVectors ();
        bool GetshowPoints ();
        bool GetshowRapidMoves ();
        bool GetshowQuickVerify ();
        int GetnumTrace ();
        int GetnumFollow ();
        bool GetIsAdvancedToolpathDisplayEnabled ();
        /// <summary>
        /// Per-move-type queries take a MoveType, while the fixed methods below return line
        /// attributes for rapid, linear feed, TCP linear feed and both arc directions.
        /// </summary>
        bool GetIsMoveTypeDisplayed (MoveType moveType);
        LineDisplayAttributes GetAdvancedToolpathDisplay (MoveType moveType);
        LineDisplayAttributes GetRapidMoveColor ();
        LineDisplayAttributes GetLinearFeedMoveColor ();
        LineDisplayAttributes GetLinearFeedMoveColorTCP ();
        LineDisplayAttributes GetClockwiseArcMoveColor ();
        LineDisplayAttributes GetCounterClockwiseArcMoveColor ();
        bool IsSTLCompareMeshSet ();
        ComponentVisibility GetFixtureVis ();
        float GetFixtureAlpha ();
        Color GetFixtureColor ();
        ComponentVisibility GetMachineVis ();
        ComponentVisibility GetMachineHousingVis ();
        float GetMachineAlpha ();
        ComponentFocus GetautoFocus ();
        ComponentVisibility GetToolpathVis ();
        ComponentVisibility GetToolContactPointVis ();
        SimStreamColorScheme GetStockColorScheme ();
        ComponentVisibility GetStockVis ();
        Color GetStockColor ();
        float GetStockAlpha ();
        float GetStockTextureReflectivity ();
        bool GetStockTextureVisibility ();
        ComponentVisibility GetInitialStockVis ();
        Color GetInitialStockColor ();
        float GetInitialStockAlpha ();
        ComponentVisibility GetWorkpieceVis ();
        Color GetWorkpieceColor ();
        float GetWorkpieceAlpha ();
        float GetWorkpieceTextureReflectivity ();
        bool GetWorkpieceTextureVisibility ();
        bool GetShowStockCompareStl ();
        /// <summary>
        /// Tolerances for collision, proximity alert, tool mesh profile, arc interpolation,
        /// cutting, holder collision, initial stock and lathe cut-off, plus a deviation offset.
        /// </summary>
        float GetCollisionTolerance ();
        float GetProximityAlertTolerance ();
        float GetToolMeshProfileTolerance ();
        float GetArcInterpolationTolerance ();
        float GetDeviationOffset ();
        /// <summary>
        /// Chooses verifier tool behavior from three flags: lathe tool, forced collision check and
        /// adding material.
        /// </summary>
        VerifierToolBehavior GetToolbehaviour (bool isLatheTool, bool forceCollisionCheck, bool addMaterial);
        bool GetTurningFluteRemovesMaterial ();
        float GetCuttingTolerance ();
        float GetHolderCollisionTolerance ();
        float GetInitialStockToleranceReadOnly ();
        float GetLatheCutOffTolerance ();
        WorkpieceRepresentation GetDataModel ();
        /// <summary>
        /// GetNumSamples and GetPrecision both take a flag forcing the dexel model, and precision
        /// also depends on the stock mesh bounding box.
        /// </summary>
        int GetNumSamples (bool forceDexelModel);
        float GetPrecision (BoundingBoxf stockMeshBoundingBox, bool forceDexelModel);
        bool GetTrueThreadCutting ();
        bool GetShowEdges ();
        int GetTriangulationCaptureLimit ();
        /// <summary>
        /// Collision checking is split into a master switch, a between-moves switch, per-pair
        /// switches for tool, stock, fixture and workpiece, and separate tool and holder profile
        /// tolerances as doubles.
        /// </summary>
        bool IsCollisionCheckingEnabled ();
        bool IsCollisionCheckingBetweenMovesEnabled ();
        bool IsToolAgainstStockEnabled ();
        bool IsToolAgainstFixtureEnabled ();
        bool IsToolAgainstWorkpieceEnabled ();
        bool IsStockAgainstFixtureEnabled ();
        bool AreProximityAlertsEnabled ();
        bool AreAxisOverrunsEnabled ();
        bool AreToolOrientationsEnabled ();
        double GetCollisionCheckerToolProfileTolerance ();
        double GetCollisionCheckerHolderToolProfileTolerance ();
        /// <summary>
        /// Stop and auto-bookmark conditions each come as an enabled flag plus a condition set.
        /// </summary>
        bool GetStopConditionsEnabled ();
        EnrichedSimulationConditions GetStopConditions ();
        bool GetAutoBookmarkConditionsEnabled ();
        EnrichedSimulationConditions GetAutoBookmarkConditions ();
        bool IsInterpolationEnabled ();
        float GetInterpolationMaxLength ();
        bool IsAdaptiveQualityBackgroundEnabled ();
        bool IsAdaptiveQualityOnZoomEnabled ();
        /// <summary>
        /// Adaptive quality delays are returned as TimeSpan values, separately for background and
        /// zoom.
        /// </summary>
        TimeSpan GetAdaptiveQualityDelay ();
        TimeSpan GetAdaptiveQualityZoomDelay ();
        bool IsEnabledAutoStart ();
        RegulatorModeType GetRegulatorMode ();
        string GetMachineSimulationOverlayPermanent ();
        DistanceModes GetSmartMeasureDistanceMode ();
        SmartMeasureVisibility GetSmartMeasureVisibilities ();
        string GetSmartMeasureFont ();
        int GetSmartMeasureFontSize ();
        /// <summary>
        /// Returns a label handler for the given verifier rather than a stored setting.
        /// </summary>
        SimStreamLabelHandler CreateLabelHandler (WelrivikVerification verifier);
        WorkpieceMeshType GetWorkpieceMeshType ();
        int GetStreamNumber (string toolJobKey);
    }
}
