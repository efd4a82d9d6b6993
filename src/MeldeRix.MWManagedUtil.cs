using System;
using System.Collections;
using System.Drawing;
using System.Diagnostics;
using MeldeRix.Simulations;
using MeldeRix.SimulationSettings;
using BoxId = System.Int32;
using ConicalMotionId = System.Int32;
using ConicalMotionCircleId = System.Int32;
using ConicalMotionArcId = System.Int32;
using TriangulationFrameId = System.Int32;
using TriangulationFrameCacheKey = System.Int32;
using WireframeGeometryId = System.Int32;
using CNCSimGeometryId = System.Int32;
using StockProfileId = System.Int32;
using ContourId = System.Int32;
using POLY2DId = System.Int32;
using SORId = System.Int32;
using ToolId = System.Int32;
using RenderItem = System.IntPtr;
using TriangulatedSimulation = System.IntPtr;
using VolumetricDistanceData = System.IntPtr;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.Serialization;
using MeldeRix.CNCSim;
using MeldeRix.CNCSim.Dexelblock;
using MeldeRix.CNCSim.Triangulation;
using MeldeRix.CNCSim.Volumetric;
using MeldeRix.WrappingClasses.HelperInterfaces;
using MeldeRix.Exceptions;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using EventLogLevel = MeldeRix.CNCSim.EventLogLevel;
using NGETriangle = MeldeRix.CNCSim.Triangulation.NGETriangle;
using Point2df = MeldeRix.Point2d<float>;
using System.Linq;
using Matrixf = MeldeRix.ITransformationMatrix<float>;
using Matrixd = MeldeRix.ITransformationMatrix<double>;
using RenderingSourcesToken = System.IntPtr;
using MeldeRix.Graphics;
using MeldeRix.Rendering.Toolpath;
using MeldeRix.Graphics.CameraAnimation;
using MeldeRix.AbstractRendering;
using System.Threading.Tasks;
using System.Threading;

namespace MeldeRix
{
    /// <summary>
    /// Values 0, 1 and 2 form an ordered progression of initialization, while the error state is
    /// set far apart at 1000 so that it stays distinct if more stages are added.
    /// </summary>
    public enum InitState
    {
        NOT_INITALIZED = 0,

        MACHINE_INITIALIZED = 1,

        MOVES_INITIALIZED = 2,

        /// <summary>
        /// Kept well above the normal stages so that ordered comparisons against MOVES_INITIALIZED
        /// do not treat an error as a completed stage.
        /// </summary>
        ERROR_IN_INITIALIZATION = 1000
    }

    public enum InterpolationType
    {
        //! Interpolation format has Start and End points only in the format
        Endpoints = 0,
        //! The length of each interpolation move will be based on the interpolation length
        LengthBased = 1
    }

    /*! specifies whether or not to ignore all objects starting from the given sdStartIgnore object, or to end ignoring of all the objects starting from the given sdStartIgnore till the given sdStopIgnore*/
    public enum KindOfIgnorance
    {
        /// <summary>
        /// Starts ignoring objects from the given start object onward.
        /// </summary>
        StartIgnore,
        /// <summary>
        /// Ends an ignore that StartIgnore began.
        /// </summary>
        StopIgnore,
        /// <summary>
        /// Applies the ignore to the current move only.
        /// </summary>
        IgnoreOnlyForCurrentMove
    }

    /// <summary>
    /// Values are distinct bits and All is 0x1F, the OR of the five measurement kinds.
    /// </summary>
    public enum LabelType
    {
        //! Select type of measurements
        //! measures the distance between two UBVS Elements
        Smart = 0x01,
        //! a simple point to point distance between entered points
        Distance = 0x02,
        //! measures a single point consisting of (x, y, z)
        Point = 0x04,
        //! measures the angle made by the line joining any two points with reference to the line joining other two points.
        Angular = 0x08,
        //! measures distance along a curve 
        Curve = 0x10,
        //! normal measurements + simple measurements + measuring point + measurements along the curve + angular + Collision distance
        All = 0x1F
    }

    #region Triangulation Cache Types

    /// <summary>
    /// Capture has to run over a full pass before Replay has any cached frames to return.
    /// </summary>
    public enum TriangulationFrameCacheMode
    {
        /*! Caching mode is off. Each time a frame of the simulation has to be triangulated, the frame data will be generated directly in the backplot module. */
        Disabled,
        /*! Every time a frame is triangulated, the different information of the frame is transferred in the provided cache data structures. This mode is needed to feed the cache at the first pass of a new simulation. */
        Capture,
        /*! Triangulation can be retrived from the cache data structures instead of being processed in the backplot component itself. This drastically speed up the process. */
        Replay
    };

    #endregion

    /// <summary>
    /// The explicit numbers identify each component across stream calls such as AddStock and
    /// StockTransferToChuck, so existing values must not be changed.
    /// </summary>
    public enum LatheComponents
    {
        /// <summary>
        /// The meaning of LeftStock depends on the regulator mode: it stands for both chucks, or
        /// for the start-left time-based stock.
        /// </summary>
        LeftStock = 0, // This is for both chucks OR it is the StartLeft TimeBased stock
        /// <summary>
        /// Like LeftStock, its meaning depends on the mode: both chucks, or the end-right
        /// time-based stock.
        /// </summary>
        RightStock = 1, // This is for both chucks OR it is the EndRight TimeBased stock
        LeftChuck = 2,
        RightChuck = 3,
        Tailstock = 4,
        Steadyrest = 5,
        LeftChuckJaws = 6,
        RightChuckJaws = 7,
        MillFixture = 8,
        CenterPoint = 9,
        MasterModel = 10,
        Unknown = 11,
    }

    /// <summary>
    /// Passed to CheckForLatheCutoff to choose what remains after a parting cut.
    /// </summary>
    public enum LatheCutOffKeepPartStock
    {
        KeepPart = 0,
        KeepStock = 1,
        KeepBoth = 2,
        KeepNone = 3,
    }

    // enum to control the rendering of the Toolpath based on the move type
    public enum LineStyle
    {
        Solid = 0,
        Dashed = 1,
        DashDot = 2,
        DashDotDot = 3,
        Jaggged = 4,
    };

    /// <summary>
    /// The explicit values identify machine parts, so keep them stable when adding new parts.
    /// </summary>
    public enum MachinePart
    {
        Tool = 0,
        Holder = 1,
        Arbor = 2,
        Shaft = 3,
        Flute = 4,
        Stock = 5,
        Workpiece = 6,
        Fixture = 7,
        Machine = 8,
        TailStock = 9,
    };

    /// <summary>
    /// Members have implicit sequential values starting at NoSelection = 0, so inserting a member
    /// shifts every later value.
    /// </summary>
    public enum WelrivikUbvsSelectionMode
    {
        NoSelection,
        UbvsPointSelection,
        UbvsDistanceSelection,
        VerifierZoomBoxSelection,
        VerifierChunkKeepSelection,
        VerifierChunkDeleteSelection,
        VerifierDynamicZoomSelection,
        UbvsSaveStockSelection,
        UbvsZoomWindow,
        UbvsMotionController,
        UbvsDynamicRotation,
        SmartMeasureSmart,
        SmartMeasureDistance,
        SmartMeasureCurve,
        SmartMeasurePoint,
        SmartMeasureAngular,
        DefaultSelectionMode
    }

    /// <summary>
    /// The "Light" variants sit directly after their base state, so part A uses 2 and 3 and part B
    /// uses 4 and 5.
    /// </summary>
    public enum NodeHighlightStatus
    {
        None = 0,
        Highlighted = 1,
        HighlightedAsCollisionPartA = 2,
        HighlightedAsCollisionPartALight = 3,
        HighlightedAsCollisionPartB = 4,
        HighlightedAsCollisionPartBLight = 5
    };

    /// <summary>
    /// Selects which operations are shown: all of them, the current one, or a segment.
    /// </summary>
    public enum OperationShowMode
    {
        AllOperations,
        CurrentOperation,
        Segment
    };

    #region Stock mesh types

    /// <summary>
    /// Values are single bits, so MasterModel | ScreenModel = 0x06 is a valid combination.
    /// </summary>
    [Flags]
    public enum WorkpieceMeshType
    {
        /// <summary>
        /// None is 0x01 rather than 0, so it is a real bit that can be combined with the others;
        /// HasFlag(None) is true only when that bit is set, not when the value is empty.
        /// </summary>
        None = 0x01,
        MasterModel = 0x02,
        ScreenModel = 0x04,
    };

    #endregion Stock mesh types

    #region Lathe controller enums
    /// <summary>
    /// Lathe controller regulation mode; TimeBased relates to the time-based stocks that LeftStock
    /// and RightStock can stand for.
    /// </summary>
    public enum RegulatorModeType
    {
        NC = 0,
        TimeBased = 1,
        LengthBased = 2,
    };

    /// <summary>
    /// Off is 0; the other two modes pick whether RTCP interpolates over machine angles or over
    /// vectors.
    /// </summary>
    public enum RtcpMode
    {
        Off = 0,
        MachineAngleBasedInterpolation = 1,
        VectorBasedInterpolation = 2,
    }
    #endregion

    [Flags]
    public enum SettingsCategoryFlags
    {
        None = 0,
        Rendering = 1,
        Backplot = 2,
        CollisionChecking = 4,
        Verification = 8,
        /// <summary>
        /// FullSimulation is 14, the bitwise OR of Backplot (2), CollisionChecking (4) and
        /// Verification (8), so testing it with HasFlag is true only when all three of those bits
        /// are set, and it never includes Rendering or SimulationProcedure.
        /// </summary>
        FullSimulation = 14,
        SimulationProcedure = 16
    }

    /// <summary>
    /// Selects which parts of the scene the bounding box covers.
    /// </summary>
    public enum SimulationBoundingBoxType
    {
        Complete = 0,
        Visible = 1,
        Stock = 2
    };

    /// <summary>
    /// Every member from OperationChange to MoveBreakpoint is a distinct bit from 1 &lt;&lt; 0 up
    /// to 1 &lt;&lt; 20, so any set of conditions fits in one int; new conditions must take the
    /// next free shift to avoid overlapping.
    /// </summary>
    [Flags]
    public enum SimulationConditions
    {
       None = 0,
       OperationChange = 1 << 0,
       ToolChange = 1 << 1,
       Collision = 1 << 2,
       ProximityAlert = 1 << 3,
       AxisOverrun = 1 << 4,
       XChange = 1 << 5,
       YChange = 1 << 6,
       ZChange = 1 << 7,
       XValueMatch = 1 << 8,
       YValueMatch = 1 << 9,
       ZValueMatch = 1 << 10,
       StepMatch = 1 << 11,
       OpNoMatch = 1 << 12,
       ToolNoMatch = 1 << 13,
       ToolInspection = 1 << 14,
       XValueExceeded = 1 << 15,
       YValueExceeded = 1 << 16,
       ZValueExceeded = 1 << 17,
       PartHandling = 1 << 18,
       ToolOrientation = 1 << 19,
       /// <summary>
       /// Highest bit in use is 1 &lt;&lt; 20 = 1048576.
       /// </summary>
       MoveBreakpoint = 1 << 20
    };

    [Serializable]
    public enum SimulationType
    {
        /*! The simulator will only compute the transforms of the entities of the scene, for a lot faster performance */
        Backplot,
        /*! The simulator will both compute the simulation data and the collisions while in the first pass, and store the information which necessitates a new pass */
        Verify,
        /*! The engine will do a complete simulation and additionaly work on the CNC controller attached*/
        MachineSimulation,
        /*! The simulator will just advance the CNC Controller attached to the Machine*/
        JogMachine,
        Measure,
        IOF
    };

    [Serializable]
    [Flags]
    public enum SimulationTypes
    {
        /// <summary>
        /// Each bit is 1 shifted by the SimulationType value, so Backplot = 1, Verify = 2 and
        /// MachineSimulation = 4; reordering or inserting members in SimulationType silently
        /// changes these masks and any stored combination of them.
        /// </summary>
        Backplot = 1 << (int)SimulationType.Backplot,
        Verify = 1 << (int)SimulationType.Verify,
        /// <summary>
        /// JogMachine has no bit here, so a SimulationTypes mask can never express it; adding one
        /// would give it 1 &lt;&lt; 3 = 8.
        /// </summary>
        MachineSimulation = 1 << (int)SimulationType.MachineSimulation,
    };

    /// <summary>
    /// All is 0x7F, the OR of the seven single bits from 0x01 to 0x40; a new member outside that
    /// range is not included in All unless All is updated.
    /// </summary>
    [Flags]
    public enum SmartMeasureVisibility
    {
        None = 0x00,
        ArcRadiusAndCurvature = 0x01,
        Thickness = 0x02,
        Depth = 0x04,
        Clearance = 0x08,
        Corner = 0x10,
        Distance = 0x20,
        Details = 0x40,
        /// <summary>
        /// 0x01 + 0x02 + 0x04 + 0x08 + 0x10 + 0x20 + 0x40 = 0x7F.
        /// </summary>
        All = 0x7F,
    }

    /// <summary>
    /// The explicit values identify the analysis modes and must stay stable.
    /// </summary>
    public enum ToolpathAnalysisMode
    {
        Default = 0,
        OperationNumber = 1,
        ToolNumber = 2,
        FeedRate = 3,
        SegmentLength = 4,
        WCSMatrix = 5,
    };

    /// <summary>
    /// The picking pass goes from None through IdentifySlice to IdentifyMove.
    /// </summary>
    public enum ToolpathLinePickingPass
    {
        None = 0,
        IdentifySlice = 1,
        IdentifyMove = 2
    };

    public enum ToolpathSegmentSelection
    {
        /*! The complete line will be displayed but it will follow the selection depending on the disired mode : SEGMENTATION_BASED, PERCENTAGE_BASED or ITEM_BASED. To be used with glVLineList. */
        Follow,
        /*! only the selected segment of the complete line will be out of the tunned grey and hilighted depending on the mode : SEGMENTATION_BASED only for now. To be used with glVLineList. */
        Trace,
        /*! to be used when you do not use a segmentation line. The complete line will be rendered according to the backplot and verif behaviors. To be used with glVLine_NSeg */
        Complete,
        FromStart,
    };

    /// <summary>
    /// Delete is 0 and Keep is 1.
    /// </summary>
    public enum TouchingChunkAction
    {
        Delete = 0,
        Keep = 1,
    };

    /// <summary>
    /// Gradient direction of the background ColorGradient.
    /// </summary>
    public enum UBVSColorGradientType
    {
        Horizontal = 0,
        Vertical = 1,
        Diagonal = 2,
    };


}

namespace MeldeRix.AbstractRendering
{
    /// <summary>
    /// Converts native vertex buffers into managed vertex data.
    /// </summary>
    public interface IVertexDataConverter
    {
        /// <summary>
        /// Converts the given native triangle vertices.
        /// </summary>
        /// <param name="data">Pointer to the native vertex data.</param>
        /// <param name="count">Number of vertices.</param>
        TriangleVertexData[] ConvertTriangles(IntPtr data, int count);

        /// <summary>
        /// Converts the given native line vertices.
        /// </summary>
        /// <param name="data">Pointer to the native vertex data.</param>
        /// <param name="count">Number of vertices.</param>
        LineVertexData[] ConvertLines(IntPtr data, int count);
    }

    /// <summary>
    /// Vertex of a line: color and position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LineVertexData
    {
        /// <summary>
        /// Pack = 1 with seven floats gives a 28-byte stride with no padding; the field order (RGBA
        /// then XYZ) must match the native buffer that ConvertLines reads from.
        /// </summary>
        public float R;
        public float G;
        public float B;
        public float A;
        public float PositionX;
        public float PositionY;
        public float PositionZ;
    }

    /// <summary>
    /// Vertex of a triangle: color, position and normal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TriangleVertexData
    {
        /// <summary>
        /// Pack = 1 with ten floats gives a 40-byte stride; the order RGBA, position, normal must
        /// match the native vertex layout that ConvertTriangles reads from.
        /// </summary>
        public float R;
        public float G;
        public float B;
        public float A;
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public float NormalX;
        public float NormalY;
        public float NormalZ;
    }
}

namespace MeldeRix.Graphics
{
    /// <summary>
    /// This interface exposes an event which signale a given component that it needs to be redrawn.
    /// </summary>
    /// <seealso cref="MeldeRix.Graphics.IRedrawRequiredNotifier" />
    public interface IRedrawRequiredBroadcaster : IRedrawRequiredNotifier
    {
        /// <summary>
        /// Registers the redraw required notifier.
        /// </summary>
        /// <param name="renderer">Object requesting redraw required notification.</param>
        void Register(IRedrawRequiredNotifier renderer);
        /// <summary>
        /// Unregisters the notifier from the redraw required notifyer.
        /// </summary>
        /// <param name="renderer">Object requesting redraw required notification.</param>
        void Unregister(IRedrawRequiredNotifier renderer);

        /// <summary>
        /// Triggers the redraw required event.
        /// </summary>
        void TriggerRedrawRequired();
    }

    /// <summary>
    /// Exposes an event which signals that a redraw is required.
    /// </summary>
    public interface IRedrawRequiredNotifier
    {
        /// <summary>
        /// Occurs when a redraw is required.
        /// </summary>
        event EventHandler RedrawRequired;
    }
}

namespace MeldeRix.Graphics.CameraAnimation
{
    /// <summary>
    /// Defines the possible length of an animation
    /// </summary>
    public static class AnimationLength
    {
        /// <summary>
        /// No animation should be noticeable
        /// </summary>
        public const int Immediate = 0;
        /// <summary>
        /// Fast, <c>300 ms</c>
        /// </summary>
		public const int Fast = 300;
        /// <summary>
        /// Normal length, <c>600 ms</c>
        /// </summary>
		public const int Normal = 600;
        /// <summary>
        /// Slow, <c>900 ms</c>
        /// </summary>
		public const int Slow = 900;
    }

    /// <summary>
    /// A command computes a new camera view from a bounding box and the current view; the animator
    /// interpolates toward the result.
    /// </summary>
    public interface ICameraAnimatorCommand
    {
        /// <summary>
        /// Updates the view.
        /// </summary>
        /// <param name="bbox">The bounding box.</param>
        /// <param name="view">The view.</param>
        /// <returns>View</returns>
        MeldeRix.Util.CameraView UpdateView(BoundingBoxf bbox, MeldeRix.Util.CameraView view);
    }

    /// <summary>
    /// The animator uses this to read the view and bounds and to write the animated view back.
    /// </summary>
    public interface ICameraAnimatorInteractor
    {

        /// <summary>
        /// Gets the camera view.
        /// </summary>
        /// <returns>
        /// a copy of the current camera view
        /// </returns>
        MeldeRix.Util.CameraView GetCameraView();

        /// <summary>
        /// Gets the bounding box.
        /// </summary>
        /// <returns></returns>
        BoundingBoxf GetBoundingBox();

        /// <summary>
        /// Sets the camera view.
        /// </summary>
        /// <param name="newView">The new view.</param>
        void SetCameraView(MeldeRix.Util.CameraView newView);
    }
}

namespace MeldeRix.Rendering.Toolpath
{
    /// <summary>
    /// Interface to allow preloading segments at a given segment index.
    /// </summary>
    public interface ISegmentCache
    {
        /// <summary>
        /// Preloads the given number of segments starting at the given segment index + 1.
        /// </summary>
        /// <param name="count">Segments to preload.</param>
        /// <param name="cancellationToken">Token to cancel the loading of new segments.</param>
        Task PreloadAsync(int count, CancellationToken cancellationToken);
    }
}

namespace MeldeRix.SimulationSettings
{
    /// <summary>
    /// Exposes all events all backplot providers reference to report changes in the configuration parameters.
    /// </summary>
    public interface ISimulationSettingsProviderEvents
    {
        /// <summary>
        /// Event triggered if a configuration value has been changed.
        /// </summary>
        event EventHandler SimulationSettingsChanged;

        /// <summary>
        /// Triggers the <see cref="MeldeRix.SimulationSettings.ISimulationSettingsProviderEvents.SimulationSettingsChanged"/> event.
        /// </summary>
        /// <param name="args">Event arguments.</param>
        void FireSimulationSettingsChanged(EventArgs args);

        /// <summary>
        /// Marks the underlying simulation to be reset.
        /// </summary>
        void FireRedrawRequired();

        /// <summary>
        /// Forces the simulation data to be computed again. This operation is expensive and should be used with caution.
        /// </summary>
        /// <param name="modifiedCategories">Specifies the configuration categories which trigger the reset.</param>
        void FireSimulationResetRequired(SettingsCategoryFlags modifiedCategories);

        /// <summary>
        /// Updates the gizmo colors.
        /// </summary>
        void FireMachineColorsUpdateRequired();
    }

    /// <summary>
    /// API to access the configuration parameters from the engine.
    /// </summary>
    public interface ISimulationSettingsProviderHelper
    {
        /// <summary>
        /// Creates the default simulation settings.
        /// </summary>
        /// <param name="unit">Unit the values are based on.</param>
        /// <returns>Default simulation settings</returns>
        SimulationSettings CreateDefaults(Unit unit);

        /// <summary>
        /// Updates the simulation settings to use another unit than the current.
        /// </summary>
        /// <param name="settings">Simulation settings to convert.</param>
        /// <param name="unit">Target unit system.</param>
        void UpdateUnits(SimulationSettings settings, Unit unit);
    }

}

namespace MeldeRix.Simulations
{
    /// <summary>
    /// Passes axis values to the native simulator; the overloads differ by single move versus
    /// buffered batch, rapid flag, arc data and node cache.
    /// </summary>
    public interface INativeEngineAccessor
    {
        /// <summary>
        /// Sets the axes' values.
        /// </summary>
        /// <param name="simulator">Simulator instance to use.</param>
        /// <param name="moveCommandsContainer">The move commands container.</param>
        /// <param name="nodeCache">The node cache.</param>
        SetAxesResult[] SetAxes(Simulator simulator, MoveCommandsContainer moveCommandsContainer, NodeCache nodeCache);
        /// <summary>
        /// Batch overload; the two lists run in parallel, so element i of the flag buffer belongs
        /// to element i of the axis values and both must have the same length.
        /// </summary>
        SetAxesResult[] SetAxes(Simulator simulator,
            IReadOnlyList<AxisValuePair[]> bufferedAxesValues,
            IReadOnlyList<bool> moveFeedRapidMOveFlagBuffer);
        /// <summary>
        /// Sets the axes' values.
        /// </summary>
        /// <param name="simulator">Simulator instance to use.</param>
        /// <param name="axesValues">Axes to be set.</param>
        /// <param name="isRapid">If set to <c>true</c> the <paramref name="axesValues"/> sets to a rapid move.</param>
        SetAxesResult SetAxes(Simulator simulator, AxisValuePair[] axesValues, bool isRapid);

        /// <summary>
        /// Sets the axes' values.
        /// </summary>
        /// <param name="simulator">Simulator instance to use.</param>
        /// <param name="axesValues">Array with the axes to be set.</param>
        SetAxesResult SetAxes(Simulator simulator, AxisValuePair[] axesValues);

        /// <summary>
        /// Sets the axes' values.
        /// </summary>
        /// <param name="simulator">Simulator instance to use.</param>
        /// <param name="bufferedAxesValues">Axes to be set.</param>
        /// <param name="moveFeedRapidMOveFlagBuffer">means the move is Rapid(true) or Feed(false)</param>
        /// <param name="arcCommandBuffer"></param>
        /// <param name="nodeCache"></param>
        /// <returns>Instance of <see cref="SetAxesResult">SetAxesResult</see></returns>
        SetAxesResult[] SetAxes(Simulator simulator,
            IReadOnlyList<AxisValuePair[]> bufferedAxesValues,
            IReadOnlyList<ArcCommandParameters> arcCommandBuffer,
            NodeCache nodeCache,
            IReadOnlyList<bool> moveFeedRapidMOveFlagBuffer);


        /// <summary>
        /// Sets the axes' values.
        /// </summary>
        /// <param name="simulator">Simulator instance to use.</param>
        /// <param name="axesValues">Array with the axes to be set.</param>
        void SetAxes_NoResult(Simulator simulator, AxisValuePair[] axesValues);

        /// <summary>
        /// Sets the axes' values.
        /// </summary>
        /// <param name="simulator">Simulator instance to use.</param>
        /// <param name="axesValues">Array with the axes to be set.</param>
        /// <param name="isRapid">If set to <c>true</c> the <paramref name="axesValues"/> sets to a rapid move.</param>
        void SetAxes_NoResult(Simulator simulator, AxisValuePair[] axesValues, bool isRapid);
    }

    /// <summary>
    /// Reads frames and matrices for a VerifyMove, per lathe component, wire holder or block drill.
    /// </summary>
    public interface INativeVerifyMoveFunctions
    {
        Frame GetFrame(VerifyMove verifyMove, LatheComponents latheComponent);
        Frame GetThreadingFrame(VerifyMove verifyMove, LatheComponents latheComponent, bool revertRotation);
        Frame GetWireHolderFrame(VerifyMove verifyMove, LatheComponents component, bool isUpper);
        Frame GetBlockDrillFrame(VerifyMove verifyMove, LatheComponents component, Point2d<float> offsetOnHolder, float zOffset);

        TransformationMatrixManaged GetToolMatrix(VerifyMove verifyMove);
        TransformationMatrixManaged GetWireHolderMatrix(VerifyMove verifyMove, bool isUpperHolder);
        TransformationMatrixManaged GetBlockDrillMatrix(VerifyMove verifyMove, ToolWithMetaData tool, int drillIndex);
    }

    /// <summary>
    /// Core interface for performing a full simulation
    /// </summary>
    public interface ISimulation
    {
        /// <summary>
        /// The kind of simulation this instance runs, which decides whether cutting, collisions or
        /// the controller are computed.
        /// </summary>
        SimulationType SimType { get; }

        /// <summary>
        /// Exchange information between frontend and backplot module.
        /// </summary>
        DataProvider SimulationData { get; }

        /// <summary>
        /// Gets or sets the simulation thread dispatcher.
        /// This should be a dispatcher that processes the actions in a queue fashion.
        /// The default is an itself-created queue based dispatcher.
        /// </summary>
        /// <value>
        /// The simulation thread dispatcher.
        /// </value>
        IDispatcher SimulationThreadDispatcher { get; set; }

        /// <summary>
        /// Jump to a specific point in the simulation
        /// </summary>
        /// <param name="position"></param>
        void JumpTo(SimulationPosition position);

        /// <summary>
        /// Get a copy of the current position in the simulation
        /// </summary>
        SimulationPosition CurrentPosition { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is at max step.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is at max step; otherwise, <c>false</c>.
        /// </value>
        bool IsAtMaxStep { get; }

        /// <summary>
        /// The operations to be simulated
        /// </summary>
        IOperationList<IOperation<IMove>, IMove> Operations { get; }

        /// <summary>
        /// The lengths of all simulation moves, need it for the progress bar in the UI
        /// </summary>
        IMoveLengthCalculator<IOperation<IMove>, IMove> MoveLengthCalculator { get; }

        /// <summary>
        /// The simulation parameters, need them for the progress bar in the UI.
        /// </summary>
        ISimStreamParameterAdapter SimulationParameters { get; }

        /// <summary>
        /// Returns a string with the type of simulation and the state of the SimulationParameters 
        /// (so that we can tell from the outside if something has changed that we have to restart the simulation)
        /// </summary>
        string GetCategory();

        /// <summary>
        /// true to forece any verification stock to be recomputed and clear the saved stock states
        /// </summary>
        bool ForceStockAndWorkpieceReset { set; }

        /// <summary>
        /// All the stocks
        /// </summary>
        IEnumerable<Stock> Stocks { get; }
        /// <summary>
        /// Get a stock by Id
        /// </summary>
        /// <param name="stockId"> stock id to be returned</param>
        /// <returns>
        /// The stock, if it exists, else null
        /// </returns>
        Stock GetStock(StockId stockId);

        /// <summary>
        /// Locks when a stock is being saved, used to cancel a stock save transaction
        /// </summary>
        object SavingStockLock { get; }

        /// <summary>
        /// Checks how the flag setting is going to affect the simulation and
        /// makes all the proper actions in order to apply it safety.
        /// </summary>
        /// <param name="flag">
        /// Whether we allow to use the GPU based engine.
        /// </param>
        /// <param name="gpuOnly">
        /// Whether to use the GPU based engine only.
        /// </param>
        /// <returns>
        /// True if the flag was applied with no additional actions, false otherwise.
        /// </returns>
        bool SetUseGPUSimulationFlag(bool flag, bool gpuOnly);

        /// <summary>
        /// Raises the SignalEvent event with the given message.
        /// </summary>
        void FireSignalEvent(string message);

        /// <summary>
        /// Check for the value of the IsAutoStartEnabled. If the simulation is not in at the start the
        /// simulation is started.
        /// </summary>
        bool IsAutoStartEnabled { get; set; }

        /// <summary>
        /// Advances to the given position; forceFlush asks for buffered results to be pushed out
        /// before returning.
        /// </summary>
        SimulationStepResult NextStep(SimulationPosition nextPosition, bool forceFlush);

        /// <summary>
        /// Reset simulation to the starting position and data state as soon as possible
        /// </summary>
        SimulationStepResult ResetSimulation();

        /// <summary>
        /// Called before the simulation starts.
        /// </summary>
        void OnSimulationStarting();

        /// <summary>
        /// Called after the simulation has stopped.
        /// </summary>
        void OnSimulationStopped();

        /// <summary>
        /// Sets up the targets; TargetsInitialized is raised when this completes.
        /// </summary>
        void InitializeTargets();
        /// <summary>
        /// Command to flush data from internal simulation buffer to front end
        /// </summary>
        void Flush();

        /// <summary>
        /// doNotUseGPU forces the non-GPU engine for this initialization.
        /// </summary>
        void InitializeSimulation(bool doNotUseGPU);
        /// <summary>
        /// Rebuilds the engine, for example after SetUseGPUSimulationFlag reports that the flag
        /// could not be applied without further actions.
        /// </summary>
        void RecreateEngine();

        // Computes the triangulation of the current step so that RenderData collection can be called
        // with the latest results. If a rendering OpenGL context is active, the user should call this
        // method before updating the view, to avoid a flicker.
        void Triangulate();

        /// <summary>
        /// triangulate as non expensive job.
        /// </summary>
        void TriangulateAsNonExpensiveJob();

        /// <summary>
        /// Occurs when the simulation has been initialized.
        /// </summary>
        event EventHandler Initialized;

        /// <summary>
        /// Occurs when the targets have been initialized.
        /// </summary>
        event EventHandler TargetsInitialized;

        /// <summary>
        /// Occurs when the simulation reports a message.
        /// </summary>
        event EventHandler<ReportEventArgs> Report;

        /// <summary>
        /// Occurs when the reports are reset.
        /// </summary>
        event EventHandler<EventArgs> ResetReport;

        /// <summary>
        /// Occurs when a signal is fired.
        /// </summary>
        event EventHandler<GenericEventArgs> SignalEvent;
    }

    /// <summary>
    /// Interface for simulations that use the conical motion algorithm for RTCP support.
    /// This can be used to access what is needed to rebuild the conical motion lines and circles
    /// afetr e.g. the Custom Fixutre Configuration has changed.
    /// </summary>
    public interface ISimulationWithRTCPSupport
    {
        /// <summary>
        /// Together with EngineInterpolator and NodeCache, gives what is needed to rebuild the
        /// conical motion lines and circles.
        /// </summary>
        Simulator Simulator { get; }
        IEngineInterpolator EngineInterpolator { get; }
        NodeCache NodeCache { get; }
    }


}

namespace MeldeRix.Streaming
{
    /// <summary>
    /// T is contravariant, so an IConvertibleFrom&lt;Base&gt; can also be used as an
    /// IConvertibleFrom&lt;Derived&gt;.
    /// </summary>
    public interface IConvertibleFrom<in T>
    {
        void ConvertFrom(T source);
    }

}

namespace MeldeRix.Streaming.Model
{
    /// <summary>
    /// Stream of calls from the CAM front end: StartSession first, then setup, tools, operations
    /// and moves, then the End calls, and EndSession last.
    /// </summary>
    public interface ISimulationStream
    {
        /// <summary>
        /// Starts the session, also resetting information from previous session
        /// </summary>
        /// <param name="units">The units in which all data passed to simulation will be stated in, for example millimeters or inches</param>
        void StartSession(Unit units, UbvsStartupInfo startupInfo);

        /// <summary>
        /// Adds a stock, these can be raw, partial or complete
        /// </summary>
        /// <param name="compType">Type of the component</param>
        /// <param name="mesh">The stock mesh</param>
        /// <param name="color">Rendering color of stock after simulation</param>
        void AddStock(LatheComponents compType, Streaming.Model.Serializable<Meshf> mesh, Color color);

        /// <summary>
        /// Adds a fixture, fixtures are static elements, placed in the machine
        /// </summary>
        /// <param name="compType">Type of the component</param>
        /// <param name="mesh">The fixture mesh</param>
        /// <param name="color">The fixture color</param>
        void AddFixture(LatheComponents compType, Streaming.Model.Serializable<Meshf> mesh, Color color);

        /// <summary>
        /// Adds an workpiece,  workpieces are static elements, placed in the machine
        /// </summary>
        /// <param name="compType">Type of the component</param>
        /// <param name="mesh">The workpiece mesh</param>
        /// <param name="color">The workpiece color</param>
        void AddWorkpiece(LatheComponents compType, Streaming.Model.Serializable<Meshf> mesh, Color color);

        /// <summary>
        /// Add Geometries to be displayed on simulation
        /// </summary>
        /// <param name="list">List of <see cref="WireframeGeometry"/> to be displayed</param>
        void AddGeometries(List<WireframeGeometry> list);

        /// <summary>
        /// Each entry selects a block drill tool to mark as active.
        /// </summary>
        void SetBlockDrillToolsActive(List<int> list);

        /// <summary>
        /// Crashes on purpose with the given code.
        /// </summary>
        void SimulateCrash(int code);

        /// <summary>
        /// Defines the priority of progress info
        /// </summary>
        /// <param name="progressInfo">The progress info. If set to NONE no progress info should be given</param>
        void SetProgressInfo(ProgressInfo progressInfo);

        /// <summary>
        /// pIndex is optional; an empty value leaves the index to the engine.
        /// </summary>
        void SelectEngine(bool useDexelblock, Optional<int> pIndex);

        /// <summary>
        /// Sets the amount of predicted welrivik steps. We will use this data to stop the simulation after the last step.
        /// </summary>
        void SetUpfrontData(bool allowAutoAdjustPrecision);

        /// <summary>
        /// Adjusts some simulation parameters. Currently, only Tool Rendering colors
        /// are modified.
        /// </summary>
        /// <param name="externalSettings">External settings for the simulation. Colors for Smart Measurements and for cutting moves</param>
        void SetExternalSettings(ExternalSettings externalSettings);

        /// <summary>
        /// Defines how to shade different WELRIVIK move types
        /// </summary>
        /// <param name="moveTypeAttrs">Dictionary with shading parameters per move type</param>
        void SetToolpathDisplayAttributes(
            SerializableDictionary<MoveType, MoveTypeAttributes> moveTypeAttrs);

        /// <summary>
        /// Defines the DisplayColors
        /// </summary>
        /// <param name="colors">DisplayColors Structure</param>
        void DefineDisplayColors(DisplayColors colors);
        /// <summary>
        /// Adds a move to the simulator
        /// </summary>
        /// <param name="moveData">The movedata</param>
        /// <param name="moveInfo">Other move info</param>
        void AddMove(VerifyMoveData moveData, MoveInfo moveInfo);


        /// <summary>
        /// Adds a move to the backplotter that has been expanded by a post
        /// It can be split into multiple (expanded) move segments
        /// </summary>
        /// <param name="segments">All segments available for this move</param>
        /// <param name="originalMoveIdx">Index of the original welrivik move that hads been expanded</param>
        /// <param name="postedMoveInfo">Backplot move infos</param>
        /// <param name="attributes">Is used for IOF machines</param>
        void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx,
            PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes);

        /// <summary>
        /// Adds a move to the backplotter that has been expanded by a post
        /// It can be split into multiple (expanded) move segments
        /// </summary>
        /// <param name="segments">All segments available for this move</param>
        /// <param name="moveFlags">Flags of the original move that hads been expanded</param>
        /// <param name="postedMoveInfo">Backplot move infos</param>
        /// <param name="attributes">Is used for IOF machines</param>
        void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, 
            PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes);

        /// <summary>
        /// Sets information about the tool change to the simulator
        /// </summary>
        /// <param name="toolChangeInfo">Tool change information</param>
        void SetToolChange(ToolChangeInfo toolChangeInfo);
        /// <summary>
        /// Sets information about the tool to the simulator
        /// </summary>
        /// <param name="toolInfo">Tool information</param>
        void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);
        /// <summary>
        /// Configures a wire holder
        /// </summary>
        /// <param name="holderAsTool">Shape of the holder as tool (rotational)</param>
        /// <param name="holderProfile">Shape of holder as profile</param>
        /// <param name="useWireLowerHolder">whether the lower holder should be used (upper if false)</param>
        /// <param name="xyHeight">Z-Height of the wire-lower-holder from UBVS specs</param>
        /// <param name="uvHeight">Z-Height of the wire-upper-holder from UBVS specs</param>
        void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight);

        /// <summary>
        /// toolUpRetractDistance and blockDrillHolderZOffset are in the session units given to
        /// StartSession.
        /// </summary>
        void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);

        /// <summary>
        /// Sets the Lathe Matrix (needed to determine correct simulation values in LTCZ frame)
        /// </summary>
        /// <param name="matrix">Lathe rotation matrix at current position</param>
        void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);

        /// <summary>
        /// Adds an operation to the simulator
        /// </summary>
        /// <param name="operationInfo">Operation information</param>
        /// <param name="moveListFormat">Move list columns</param>
        bool AddOperation(OperationInfo operationInfo, Optional<IColumnId[]> moveListFormat);

        /// <summary>
        /// Adds multiple moves and related infos to the simulation
        /// </summary>
        /// <param name="moveDatas">List of movedatas</param>
        /// <param name="moveInfos">List of move infos</param>
        void FlushMoves(List<VerifyMoveData> moveDatas, List<MoveInfo> moveInfos);

        /// <summary>
        /// Changes the position of a component to the simulator
        /// </summary>
        /// <param name="compType">Type of the component</param>
        /// <param name="rotationMatrix">Transformation matrix describing rotation of the component, must be a pure rotation matrix</param>
        void ModifyComponentPosition(LatheComponents compType, Serializable<TransformationMatrixManagedD> rotationMatrix);

        /// <summary>
        /// Signals a group of moves has been completed
        /// </summary>
        void EndMoveComponentGroup();
        /// <summary>
        /// Moves the stock from the master chuck to the target chuck
        /// </summary>
        /// <param name="targetCompType">Type of the component</param>
        void StockTransferToChuck(LatheComponents targetCompType);
        /// <summary>
        /// Sets the state of the clamping of a chuck
        /// </summary>
        /// <param name="chuckComp">Type of the Chuck to change clamp state of</param>
        /// <param name="isClamping">Whether the chuck is clamping</param>
        void SetClampState(LatheComponents chuckComp, bool isClamping);
        /// <summary>
        /// Informs about the lathe cutting off the stock (or part) if a parting tool is used
        /// </summary>
        /// <param name="cutoffInfo">Type of part to keep after cutoff (part / stock / both)</param>
        void CheckForLatheCutoff(LatheCutOffKeepPartStock cutoffInfo);
        /// <summary>
        /// Sets the state of spinning of the spindle
        /// </summary>
        /// <param name="isSpinning">Whether the spindles should spin or not</param>
        void SetLatheSpinState(bool isSpinning);
        /// <summary>
        /// Sets whether the center point will be used to track for stock ingress treatment
        /// </summary>
        /// <param name="isActive">Whether the center point is used or not</param>
        void SetCenterPointToolState(bool isActive);
        /// <summary>
        /// Sets the finished stock (complete stock)
        /// </summary>
        void SetStockComplete(bool fromMasterModel);
        /// <summary>
        /// Sets accumulative work coordinate system offset matrix
        /// </summary>
        /// <param name="wcsMatrix"></param>
        void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
        /// <summary>
        /// For IOF, set the work coordinate system offset specific to an operation
        /// </summary>
        /// <param name="wcsMatrix">work coordinate system matrix</param>
        /// <param name="transformViewName">view name under which matrix will be accessible from operation</param>
        void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix, string transformViewName);
        /// <summary>
        /// Positions the stock
        /// </summary>
        /// <param name="stockPosition">matrix with stock position, must not include anything but the position</param>
        void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition);
        /// <summary>
        /// Sets the operation for the machine simulation
        /// </summary>
        void SetMachineSimulationOperation(
            OperationId operationId,
            MachType machType,
            List<string> moveCommentHeaders,
            List<ToolJobInfo> toolJobInfos,
            SerializableDictionary<string, Serializable<Meshf>> meshReplacements, 
            Optional<IColumnId[]> moveListFormat);

        /// <summary>
        /// Marks the end of the toolpath; the bool result reports the outcome to the caller.
        /// </summary>
        bool EndOfToolpath();

        /// <summary>
        /// Called when there will be no new step data sent and to close the resources
        /// </summary>
        void EndOfWelrivikData();

        /// <summary>
        /// Called when all single posted moves are sent and no new batch is coming.
        /// It closes the resources
        /// </summary>
        void EndOfPostedData();

        /// <summary>
        /// Called when the session has ended with specific reason to close the session
        /// </summary>
        /// <param name="apiLogFile">log file path otherwise null</param>
        void EndSession(string apiLogFile);
        /// <summary>
        /// Sets additional information for EPE simulation
        /// </summary>
        /// <param name="buildInfo">EPE build information</param>
        void ConfigureEPE(EpeInfo buildInfo);


        //MODEL SIMULATION ONLY FUNCTIONS

        /// <summary>
        /// Signals the engine to enable the option to Start of simulation during a run
        /// </summary>
        void EnableMachineSimulationStart();

        /// <summary>
        /// Sets the used tolerance of the different components. Recommended only changing the poligonization only, modifying the other values may lead to unexpected results.
        /// </summary>
        /// <param name="poligonizationTolerance">A tolerance for polygonizing things.</param>
        /// <param name="meshTolerance">A tolerance for meshes.</param>
        /// <param name="thirdTabMsg">The message that will appear on the third tab when the simulation is finished.</param>
        /// <param name="isAllowedToLaunch">True if changing the restricted tolerances is allowed, otherwise false.</param>
        void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch, bool externalPost);


        /// <summary>
        /// Used when the verification is used only for smart simulation or the operation does not require verification.
        /// The next moves which are being passed will not be verified.
        /// </summary>
        /// <param name="nMoves">Number of upcoming moves to be set ignore</param>
        void IgnoreCuttingAndCollisionCheck(int nMoves);

        /// <summary>
        /// Sets the maximum move length for an operation (approximately)
        /// </summary>
        /// <param name="value">A number > 0</param>
        void SetMaxMoveLength(float value);

        /// <summary>
        /// Sets the maximum move angle for an operation (approximately) -1: use previous not forced steps
        /// </summary>
        /// <param name="value">A number > 0 or -1</param>
        void SetMaxMoveAngle(float value);


        //BACKPLOT FUNCTIONS

        /// <summary>
        /// Stops the simulation for a tool inspection
        /// </summary>
        void StopForToolInspection();

        /// <summary>
        /// Flushes stored simulation data
        /// </summary>
        void InvalidateCache();

        /// <summary>
        /// Set the usage mode of the AI engine. Allows the initialization of specific resource for more limited or enhancement of the engine capacity.
        /// </summary>
        /// <param name="startupModel">Simulation mode in which simulation will run</param>
        /// <param name="allowTabsFlags">Switches that allow internal switches</param>
        void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags);


        /// <summary>
        /// Set the view of the Simulation Engine
        /// </summary>
        /// <param name="eye">Look-From point</param>
        /// <param name="cnt">Look-At point</param>
        /// <param name="up">Up vector</param>
        /// <param name="background">The backgound drawing color</param>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background);

        /// <summary>
        /// Set the view of the Simulation Engine
        /// </summary>
        /// <param name="eye">Look-From point</param>
        /// <param name="cnt">Look-At point</param>
        /// <param name="up">Up vector</param>
        /// <param name="background">The backgound drawing color</param>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background);

        /// <summary>
        /// Skip to the end of current operation
        /// </summary>
        void SkipCurrentOperation();

        /// <summary>
        /// Skip to last operation
        /// </summary>
        void SkipAllOperations();

        /// <summary>
        /// Toggles the debug mode
        /// </summary>
        void EnableDebugPlayMode(bool enable);

        /// <summary>
        /// Used for testing purpose
        /// </summary>
        /// <param name="msg">The message to log</param>
        void DebugLog(string msg);

        /// <summary>
        /// Set the machine definition for IOF machine
        /// </summary>
        void SetIOFMachineDefinition(MeldeRix.Streaming.Model.MachineTree.MachineTree machineTree);

        /// <summary>
        /// Set stocks for IOF machine
        /// </summary>
        /// <param name="stocks"></param>
        void SetIOFStocks(SerializableDictionary<string, Serializable<Meshf>> stocks);

        /// <summary>
        /// Set Toolpath Exportt Transforms
        /// </summary>
        /// <param name="transforms"></param>
        void SetIOFToolpathExportTransforms(SerializableDictionary<ArmOrTurretStockPair,
            Serializable<TransformationMatrixManaged>> transforms);

        /// <summary>
        /// Set workpieces for IOF machine
        /// </summary>
        /// <param name="workpieces"></param>
        void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces);

        /// <summary>
        /// Add IOF operation
        /// </summary>
        /// <param name="opInfo"></param>
        /// <param name="moveListFormat">Move list columns</param>
        void AddIOFOperation(OperationInfo opInfo, 
            Optional<IColumnId[]> moveListFormat);

        /// <summary>
        /// Set mount information for IOF machine
        /// </summary>
        /// <param name="mounts"></param>
        void SetIOFMounts(SerializableDictionary<string, string> mounts);

        /// <summary>
        /// Set transforms for IOF machine
        /// </summary>
        /// <param name="transforms"></param>
        void SetIOFTransforms(SerializableDictionary<string, 
            Serializable<TransformationMatrixManaged>> transforms);

        /// <summary>
        /// Set spindle modes for IOF machine
        /// </summary>
        /// <param name="spindleModes"></param>
        void SetIOFSpindleModes(SerializableDictionary<string, SpindleMode> spindleModes);

        /// <summary>
        /// Set mesh replacements for IOF machine
        /// </summary>
        /// <param name="meshReplacements"></param>
        void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements);

        /// <summary>
        /// Set tool information for IOF machine
        /// </summary>
        /// <param name="toolInfo"></param>
        /// <param name="tool"></param>
        /// <param name="toolNode"></param>
        /// <param name="targetStockId"></param>
        void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, 
            string toolNode, string targetStockId);

        /// <summary>
        /// Set global transforms for IOF machine
        /// </summary>
        /// <param name="transforms"></param>
        void SetIOFGlobalTransforms(SerializableDictionary<string, 
            Serializable<TransformationMatrixManaged>> transforms);

        /// <summary>
        /// Set global tool for the IOF machine
        /// </summary>
        /// <param name="toolInfo"></param>
        /// <param name="tool"></param>
        /// <param name="toolNode"></param>
        /// <param name="targetStockId"></param>
        void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, 
            string toolNode, string targetStockId);

        /// <summary>
        /// End adding global tools for the IOF machine
        /// </summary>
        void FinishAddingGlobalTools();

        /// <summary>
        /// Sending Moves to be buffered inside
        /// </summary>
        /// <param name="moveInfo"></param>
        /// <param name="attributes"></param>
        /// <param name="segments"></param>
        void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes,
            List<MachineMoveSegment> segments);

        /// <summary>
        /// Set the WCS offset matrix for the IOF machine
        /// </summary>
        /// <param name="iofWcsOffsetMatrix"></param>
        void SetIOFWCSOffset(
            Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);

        /// <summary>
        /// Set the axis names of the IOF translation axes that are movable by the operator.
        /// </summary>
        void SetManualControlAxes(List<string> axisNames);

        /// <summary>
        /// Set the axis names of the IOF jaw translation axes
        /// </summary>
        void SetJawAxisTranslationNames(List<string> axisNames);

        /// <summary>
        /// Set the path of the dll that includes the machine collision pairs
        /// </summary>
        /// <param name="path"></param>
        void SetMachineCollisionPairsDestPath(string path);

        /// <summary>
        /// Set the the 2-tuples of spindle grouping
        /// </summary>
        /// <param name="spindleAxisGroups"></param>
        void SetSpindleAxisGroups(
            List<SpindleAxisGroup> spindleAxisGroups);

        /// <summary>
        /// Set the 2-tuples grouping
        /// </summary>
        /// <param name="armOrTurretAxisGroup"></param>
        void SetArmOrTurretAxisGroups(
            List<ArmOrTurretAxisGroup> armOrTurretAxisGroup);


        /// <summary>
        /// Set the stream infos
        /// </summary>
        /// <param name="streamInfos"></param>
        /// <remarks>
        /// This method must always be called by the frontend before doing the first simulation
        /// </remarks>
        void SetStreamInfos(
            SerializableDictionary<int, StreamInfo> streamInfos);

        /// <summary>
        /// Cloneable nodes in the machine
        /// </summary>
        /// <param name="clonings"></param>
        void SetClonings(SerializableDictionary<string, string> clonings);

        //MODEL SIMULATION ONLY FUNCTIONS

        /// <summary>
        /// Sets information about the tool to the simulator and marks the tool as 3D visual
        /// </summary>
        /// <param name="tool">Tool information</param>
        void Set3dVisualTool(Serializable<Tool> tool);

        /// <summary>
        /// IOF variant of Set3dVisualTool that places the tool on the given machine node.
        /// </summary>
        void SetIOF3dVisualTool(Serializable<Tool> tool, string toolNode);
        /// <summary>
        /// Global-tool variant of SetIOF3dVisualTool.
        /// </summary>
        void SetIOF3dVisualGlobalTool(Serializable<Tool> tool, string toolNode);

        /// <summary>
        /// Flushes multiple posted move segments and metadata to the simulator.
        /// </summary>
        void FlushAllPostedMoves(List<List<MachineMoveSegment>> segments,
            List<int> originalMoveIndex, List<PostedMoveInfo> postedMoveInfos,
            List<IOFMoveAttributes> attributes, List<ExtMoveAttributes> extMoveAttributes);

        /// <summary>
        /// Flushes multiple posted move segments and metadata to the simulator.
        /// </summary>
        void FlushAllExtPostedMoves(List<List<MachineMoveSegment>> segments,
            List<MoveFlags> moveFlags, List<PostedMoveInfo> postedMoveInfos,
            List<IOFMoveAttributes> attributes, List<ExtMoveAttributes> extMoveAttributes);


        /// <summary>
        /// Choose additive simulation for the subsequent step calls
        /// </summary>
        void SetAdditiveSimulation(bool additiveSimulationOn);

        /// <summary>
        /// Serve arc in the old way for the subsequent step calls
        /// </summary>
        void SetLegacyArcs(bool additiveSimulationOn);
    }

}

namespace MeldeRix.Streaming.Model.Enums
{
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V17.CutterCompensationDir))]
    [DataContract(Namespace = "UBVS")]
    public enum CutterCompensationDir
    {
        [EnumMember]
        Off = 0,
        [EnumMember]
        Left = 1,
        [EnumMember]
        Right = 2
    }

    /// <summary>
    /// The numeric values are serialized, so TableTableNew keeps 0x3 even though TableTableLegacy
    /// uses 0x00.
    /// </summary>
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V17.MachType))]
    [DataContract(Namespace = "UBVS")]
    public enum MachType
    {
        [EnumMember]
        TableTableLegacy = 0x00,
        [EnumMember]
        HeadHead = 0x01,
        [EnumMember]
        HeadTable = 0x02,
        [EnumMember]
        TableTableNew  = 0x3
    }

    /// <summary>
    /// Defines which type of cutter compensation output was defined by the user
    /// This is used for various special cases
    /// </summary>
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V17.WelrivikCutterCompensationType))]
    [DataContract(Namespace = "UBVS")]
    public enum WelrivikCutterCompensationType
    {
        [EnumMember]
        Off = 0,
        [EnumMember]
        Control = 1,
        [EnumMember]
        Computer = 2,
        [EnumMember]
        Wear = 3,
        [EnumMember]
        ReverseWear = 4,
        [EnumMember]
        Both = 5,
        [EnumMember]
        ReverseBoth = 6
    }


    [Flags]
    [DataContract(Namespace = "UBVS")]
    public enum MoveFlags : Byte
    {
        [EnumMember]
        None = 0x0000,
        [EnumMember]
        Rapid = 0x0001,
        [EnumMember]
        NoCutting = 0x0002,
        [EnumMember]
        NoCollisionChecking = 0x0004,
        [EnumMember]
        ToolInspection = 0x0008,
        [EnumMember]
        Arc = 0x0010,
        /// <summary>
        /// CounterClockwise is a separate bit from Arc, so a counterclockwise arc is Arc |
        /// CounterClockwise = 0x30.
        /// </summary>
        [EnumMember]
        CounterClockwise = 0x0020,
        [EnumMember]
        Threading = 0x0040,
        /// <summary>
        /// ForceCollisionCheck uses the last free bit; a further flag would not fit in the Byte
        /// base type.
        /// </summary>
        [EnumMember]
        ForceCollisionCheck = 0x0080
    }

    /// <summary>
    /// Members have no explicit values, so their serialized numbers follow declaration order;
    /// inserting a member in the middle shifts every later value.
    /// </summary>
    [DataContract(Namespace = "UBVS")]
    public enum MoveProperty
    {
        [EnumMember]
        Number,
        [EnumMember]
        Type,
        [EnumMember]
        FeedRate,
        [EnumMember]
        MachiningTime,
        [EnumMember]
        Length
    }

    [DataContract(Namespace = "UBVS")]
    public enum MoveType
    {
        /// <summary>
        /// Unspecified is -1 so that Rapid keeps the value 0 and the remaining move types keep
        /// their serialized numbers.
        /// </summary>
        [EnumMember]
        Unspecified = -1,
        [EnumMember]
        Rapid = 0,
        [EnumMember]
        Feed = 1,
        [EnumMember]
        Plunge = 2,
        [EnumMember]
        Retract = 3,
        [EnumMember]
        Entry = 4,
        [EnumMember]
        Exit = 5,
        [EnumMember]
        Backfeed = 6,
        [EnumMember]
        Transition = 7,
        [EnumMember]
        Dirty = 8,
    }



    /// <summary>
    /// Implicit values follow declaration order (Off = 0, Clockwise = 1, CounterClockwise = 2);
    /// keep this order for serialized data.
    /// </summary>
    [DataContract(Namespace = "UBVS")]
    public enum SpindleMode
    {
        [EnumMember]
        Off,
        [EnumMember]
        Clockwise,
        [EnumMember]
        CounterClockwise
    }

    /// <summary>
    /// The explicit numbers are part of the serialized contract and must stay stable.
    /// </summary>
    [DataContract(Namespace = "UBVS")]
    public enum UBVSToolType
    {
        [EnumMember]
        Wire = 0,
        [EnumMember]
        Milling = 1,
        [EnumMember]
        Lathe = 2,
        [EnumMember]
        BlockDrill = 3,
        [EnumMember]
        WedmControllerDefined = 4,
        [EnumMember]
        Broach = 5,
    }

    /// <summary>
    /// Implicit values follow declaration order, X = 0 through UpperZ = 8; the Lower and Upper
    /// groups sit after the plain axes, so new members should be appended at the end.
    /// </summary>
    [DataContract(Namespace = "UBVS")]
    public enum VerifyAxis
    {
        [EnumMember]
        X,
        [EnumMember]
        Y,
        [EnumMember]
        Z,
        [EnumMember]
        LowerX,
        [EnumMember]
        LowerY,
        [EnumMember]
        LowerZ,

        [EnumMember]
        UpperX,
        [EnumMember]
        UpperY,
        [EnumMember]
        UpperZ

    };

}
