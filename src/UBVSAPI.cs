using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using MeldeRix.Util;
using System.Windows.Forms;
using System.IO;
using MeldeRix.CNCSim;
using MeldeRix.Graphics.CameraAnimation;
using System.Drawing;

using Color = System.Drawing.Color;
#pragma warning disable 0436
namespace MeldeRix
{
    /// <summary>
    /// Plugin to execute a simulation via the Universal Backplot and Verification Simulator
    /// </summary>
    public interface ISimulationStream
    {
        #region JSON data messages

        /// <summary>
        /// Startup method to begin a new session with the provided units
        /// </summary>
        void StartSession(Unit units, UbvsStartupInfo startupInfo);

        /// <summary>
        /// compType identifies the component. ModifyComponentPosition and the other calls that take
        /// a component type use the same value.
        /// </summary>
        void AddStock(int compType,   Serializable<Meshf> mesh, Color color);
        void AddFixture(int compType, Serializable<Meshf> mesh, Color color);
        void AddWorkpiece(int compType, Serializable<Meshf> mesh, Color color);
        void AddGeometries(List<WireframeGeometry> list);
        /// <summary>
        /// List of indices for tools that are to be identified as block drill
        /// </summary>
        void SetBlockDrillToolsActive(List<int> list);

        /// <summary>
        /// Signal that the simulation did not complete normally
        /// </summary>
        /// <param name="code">
        ///   0... problem creating stock
        ///   1... collision occured
        ///   2... problem during cutting of material
        ///   3... problem with stock visibility
        /// </param>
        void SimulateCrash(int code);

        /// <summary>
        /// General progress data for the plugin
        /// </summary>
        void SetProgressInfo(ProgressInfo progressInfo);


        /// <summary>
        /// Selects how to perform the selection between Scalarfield-method and Dexelblock-method.
        /// True... use Dexelblock.
        /// False... use MScalarfield.
        /// </summary>
        void SelectEngine(bool useDexelblock);

        /// <summary>
        /// Sets whether data loading should be performed upfront (calculating max move lengths
        /// of all operations, loading related stock files etc.)
        /// </summary>
        /// <param name="allowAutoAdjustPrecision">
        /// Whether the simulation is allowed to adjust max move distance to speed up simulation.
        ///
        /// False... valid when simulation is started from File->Simulate with its entire G-Code, i.e. for NC Code View preview of the Simulate dialog
        /// True... valid when performed via magnification or content change of simulation window
        /// </param>      
        void SetUpfrontData(bool allowAutoAdjustPrecision);

        /// <summary>
        /// Settings that are provided outside the plugin but passed as a string to the plugin
        /// </summary>
        void SetExternalSettings(ExternalSettings externalSettings);

        /// <summary>
        /// Sets the color attributes of the individual toolpaths to display (applies for all simulations, not only single runs)
        /// </summary>
        void SetToolpathDisplayAttributes(Dictionary<MoveType, MoveTypeAttributes> moveTypeAttrs);

        /// <summary>
        /// Color settings provided upfront
        /// </summary>
        void DefineDisplayColors(DisplayColors colors);

        /// <summary>
        /// Position data of a move
        /// </summary>
        void AddMove(VerifyMoveData moveData, MoveInfo moveInfo);

        /// <summary>
        /// Additional position data for a specific welrivik move (besides whatever shows up as AddMove)
        /// </summary>
        /// <param name="originalMoveIdx">The original move index this toolpath result belongs to. Can be none in which case this move is subject to smoothing</param>
        /// <param name="segments">The linearization of the posted move. If there are many elements in the list then the underlying movement is nonlinear</param>
        /// <param name="rtcpInfo">Dynamic RTCP data of the move. Only relevant if ```machInfo``` contains an RTCP feature</param>
        void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, Optional<RtcpInfo> rtcpInfo, IOFMoveAttributes attributes);

        /// <summary>
        /// Additional position data for a specific welrivik move (besides whatever shows up as AddMove)
        /// </summary>
        /// <param name="segments">The linearization of the posted move. If there are many elements in the list then the underlying movement is nonlinear</param>
        /// <param name="rtcpInfo">Dynamic RTCP data of the move. Only relevant if ```machInfo``` contains an RTCP feature</param>
        void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, Optional<RtcpInfo> rtcpInfo, IOFMoveAttributes attributes);
       
        /// <summary>
        /// Additional position data for a specific move (besides whatever shows up as AddMove).
        /// Expainations for the different index fields:
        ///    originalMoveIdx: This index is the Path index of the move that results in this tool path
        ///    iofMoveIdx: This is the move index of the move IN THE ORIGINAL IOF FILE
        ///    moveIndex/numMoves: For all intermediate moves that are introduces due to movement order or cut length restrictions - or AddEPEMove - is the move index counter incrementing. But not an IOF specifier. Numbering itself increases linearly.
        ///    interpolatedMoveIdx/nInterpolatedMoves: All intermediate moves introduced due to movement order or cut length restrictions, subsolved moves etc. The indexes in the field are NOT reset by AddEPEMove.
        ///    ioMoveIdx/nIOMoves: All moves needed to interpolate the full tool path.And which are issued via AddMove or AddIOFMove. With the exception for interpolated moves at block transitions.
        ///    i.e. From:
        ///       <Part.0.0 moveIndex="0" numMoves="6" ioMoveIdx="0" output The TIP of the Tool " nIOMoves="2" cutLengthRestrictionInfo="0" currTravelAxisIdx="256" commonAxisIndex="3" movementOrderMoveAxesIndex="-1" cutLength="2.4499999999999999" linearDeviation="0.0044999999999999997" angularDeviation="2.7087098688801971" originalMoveIdx="0" maxVelocity="1123.9480291103774" interpolatedMoveIdx="0" iofMoveIdx="0" moveType="0" toolAxisDeviation="5.5150648145471481" movingAxesList="0,2,3" nInterpolatedMoves="7" commonFraction="0.95324087575545565" feedRateType="0">
        ///          <Machine >
        ///            <translation flags="0" controlMode="1" axis="2" feedrate="0" x="0" y="0" z="30" />
        ///            <rotation flags="3" controlMode="1" axis="4,5" feedrate="0" i="0" j="0" k="1" />
        ///            <rotationTableAngle rotationAngle="0" primaryAxis="5" />
        ///          </Machine>
        ///          <ToolLinearAndAngularPosition  x="0" y="0" z="30" Ti="0.259403" Tj="2.4499999999999999" Tk="29" TRi="-0.00035062150220149695" TRj="0.0044988725095902592" TRk="0.99998864351842589" />
        ///          <Path moveIndex="0" ioMoveIdx="0" interpolatedMoveIdx="0" strokeIndex="0" />
        ///        </Part.0.0>
        ///        <Part.0.0 moveIndex="1" numMoves="6" ioMoveIdx="1" output The TIP of the Tool " nIOMoves="2" cutLengthRestrictionInfo="0" currTravelAxisIdx="256" commonAxisIndex="3" movementOrderMoveAxesIndex="-1" cutLength="2.4499999999999999" linearDeviation="0.0044999999999999997" angularDeviation="2.7032221336495916" originalMoveIdx="0" maxVelocity="1123.9480291103774" interpolatedMoveIdx="1" iofMoveIdx="0" moveType="0" toolAxisDeviation="5.504201884937699" movingAxesList="0,2,3" nInterpolatedMoves="7" commonFraction="0.95324087575545565" feedRateType="0">
        ///          <Machine >
        ///            <translation flags="0" controlMode="1" axis="2" feedrate="0" x="0" y="0" z="30" />
        ///            <rotation flags="3" controlMode="1" axis="4,5" feedrate="0" i="0" j="0" k="1" />
        ///            <rotationTableAngle rotationAngle="0" primaryAxis="5" />
        ///          </Machine>
        ///          <ToolLinearAndAngularPosition  x="0" y="0" z="30" Ti="0.49123000000000001" Tj="2.4375" Tk="29" TRi="-0.00095651623211694559" TRj="0.0044930472730136067" TRk="0.99998877213987594" />
        ///          <Path moveIndex="1" ioMoveIdx="1" interpolatedMoveIdx="1" strokeIndex="0" />
        ///       </Part.0.0>
        ///        <Part.0.0 moveIndex="2" numMoves="6" ioMoveIdx="2" output The TIP of the Tool " nIOMoves="2" cutLengthRestrictionInfo="0" currTravelAxisIdx="256" commonAxisIndex="3" movementOrderMoveAxesIndex="-1" cutLength="2.4499999999999999" linearDeviation="0.0044999999999999997" angularDeviation="2.6939321460740616" originalMoveIdx="0" maxVelocity="1123.9480291103774" interpolatedMoveIdx="2" iofMoveIdx="0" moveType="0" toolAxisDeviation="5.4816102242114247" movingAxesList="0,2,3" nInterpolatedMoves="7" commonFraction="0.95324087575545565" feedRateType="0">
        ///          <Machine >
        ///            <translation flags="0" controlMode="1" axis="2" feedrate="0" x="0" y="0" z="30" />
        ///            <rotation flags="3" controlMode="1" axis="4,5" feedrate="0" i="0" j="0" k="1" />
        ///            <rotationTableAngle rotationAngle="0" primaryAxis="5" />
        ///          </Machine>
        ///          <ToolLinearAndAngularPosition  x="0" y="0" z="30" Ti="0.71619000000000008" Tj="2.375" Tk="29" TRi="-0.0015623594027876417" TRj="0.0044852470459911319" TRk="0.99998848182599018" />
        ///          <Path moveIndex="2" ioMoveIdx="2" interpolatedMoveIdx="2" strokeIndex="0" />
        ///       </Part.0.0>
        ///        ....
        ///        <Part.0.0 moveIndex="17" numMoves="18" ioMoveIdx="0" output The TIP of the Tool " nIOMoves="3" cutLengthRestrictionInfo="0" currTravelAxisIdx="6" commonAxisIndex="6" movementOrderMoveAxesIndex="-1" cutLength="24" linearDeviation="0.01" angularDeviation="1.7856190132079327" originalMoveIdx="1" maxVelocity="750" interpolatedMoveIdx="1" iofMoveIdx="1" moveType="1" movingAxesList="0,1,2,6" nInterpolatedMoves="18" toolAxisDeviation="3.6673842538650634" commonFraction="0.61823558318336857" feedRateType="0">
        ///          <Machine >
        ///            <translation flags="0" controlMode="1" axis="0" feedrate="2000" x="134.00910049999999" y="-92.322810499999997" z="-30" />
        ///            <rotation flags="3" controlMode="1" axis="5,4" feedrate="0" i="0" j="0" k="1" />
        ///            <rotationTableAngle rotationAngle="0" primaryAxis="4" />
        ///            <vcutter d="3" />
        ///          </Machine>
        ///          <ToolLinearAndAngularPosition  x="2.544169" y="6.9677189" z="0" Ti="0.47363099999959732" Tj="-11.953064999996752" Tk="0" TRi="-0.0024930461914390768" TRj="-0.00063750729416407704" TRk="0.99999665035256292" />
        ///          <IntermediateData feedrate="2000" />
        ///          <Path moveIndex="0" ioMoveIdx="0" interpolatedMoveIdx="0" strokeIndex="0" />
        ///        </Part.0.0>
        ///        <Part.0.0 moveIndex="0" numMoves="10" ioMoveIdx="1" output The TIP of the Tool " nIOMoves="3" cutLengthRestrictionInfo="0" currTravelAxisIdx="6" commonAxisIndex="5" movementOrderMoveAxesIndex="-1" cutLength="7.209290219103909" linearDeviation="0.10000000000000001" angularDeviation="1.46452167078105" originalMoveIdx="1" maxVelocity="1" interpolatedMoveIdx="2" iofMoveIdx="1" moveType="0" movingAxesList="4,5" nInterpolatedMoves="18" toolAxisDeviation="2.9476452216424799" commonFraction="0.69568080445040656" feedRateType="1">
        ///          <Machine >
        ///            <translation flags="0" controlMode="1" axis="0" feedrate="2000" x="134.00910049999999" y="-92.322810499999997" z="-30" />
        ///            <rotation flags="3" controlMode="1" axis="5,4" feedrate="0.96733711591363999" i="0" j="0" k="1" />
        ///            <rotationTableAngle rotationAngle="0" primaryAxis="4" />
        ///            <vcutter d="3" />
        ///          </Machine>
        ///          <ToolLinearAndAngularPosition  x="2.544169" y="6.9677189" z="0" Ti="0.096227613075757333" Tj="-12.319465645015573" Tk="-30" TRi="-0.0024930461914390768" TRj="-0.00063750729416407704" TRk="0.99999665035256292" />
        ///          <IntermediateData feedrate="0.12449540999892463" />
        ///          <Path moveIndex="2" ioMoveIdx="1" interpolatedMoveIdx="2" strokeIndex="0" />
        ///        </Part.0.0>
        ///        <Part.0.0 moveIndex="1" numMoves="10" ioMoveIdx="1" output The TIP of the Tool " nIOMoves="3" cutLengthRestrictionInfo="0" currTravelAxisIdx="6" commonAxisIndex="5" movementOrderMoveAxesIndex="-1" cutLength="6.9632190788432348" linearDeviation="0.10000000000000001" angularDeviation="1.4867672746084631" originalMoveIdx="1" maxVelocity="1" interpolatedMoveIdx="3" iofMoveIdx="1" moveType="0" movingAxesList="4,5" nInterpolatedMoves="18" toolAxisDeviation="2.9500335121796838" commonFraction="0.72104187499424974" feedRateType="1">
        ///          <Machine >
        ///            <translation flags="0" controlMode="1" axis="0" feedrate="2000" x="134.00910049999999" y="-92.322810499999997" z="-30" />
        ///            <rotation flags="3" controlMode="1" axis="5,4" feedrate="0.95989029667011417" i="0" j="0" k="1" />
        ///            <rotationTableAngle rotationAngle="0" primaryAxis="4" />
        ///            <vcutter d="3" />
        ///          </Machine>
        ///          <ToolLinearAndAngularPosition  x="2.544169" y="6.9677189" z="0" Ti="0.23749006580040884" Tj="-12.323340204237669" Tk="-29.999999999939505" TRi="-0.0024930461914390768" TRj="-0.00063750729416407704" TRk="0.99999665035256292" />
        ///          <IntermediateData feedrate="0.12344362926902376" />
        ///          <Path moveIndex="3" ioMoveIdx="1" interpolatedMoveIdx="3" strokeIndex="0" />
        ///        </Part.0.0>
        ///       </Operation-->
        /// </summary>
        /// <param name="moveInfo">Move information of the move that is issued</param>
        /// <param name="segments">The linearization of the posted move. If there are many elements in the list then the underlying movement is nonlinear</param>
        void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes, List<MachineMoveSegment> segments);

        /// <summary>
        /// Names of axes that are driven manually, not by moves.
        /// </summary>
        void SetManualControlAxes(List<String> axisNames);

        void SetJawAxisTranslationNames(List<string> axisNames);

        /// <summary>
        /// Sets the path wher the computed data should  be exported to (FSSP tool paths relevant only)
        /// </summary>
        void SetMachineCollisionPairsDestPath(String path);

        /// <summary>
        /// Groups axes by spindle. The ArmOrTurret variant does the same for arms or turrets.
        /// </summary>
        void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups);

        void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup);
        #endregion

        #region Simulation State messages

        /// <summary>
        /// Signals a tool change
        /// </summary>
        void SetToolChange(ToolChangeInfo toolChangeInfo);

        /// <summary>
        /// Signals a tool change has completed
        /// </summary>
        /// <param name="tool">The used tool</param>
        void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);

        /// <summary>
        /// Sets the 'tool-holder' geometry for when our simulator represents the tool as a wire
        /// </summary>
        /// <param name="holderAsTool">geometry retrieved from machine def</param>
        void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight);

        /// <summary>
        /// The holder is carried as a Serializable of ToolHolder. SerializationHelper stores it
        /// inside a temporary EndMill.
        /// </summary>
        void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);

        void SetStreamInfos(Dictionary<int, StreamInfo> streamInfos);

        #endregion

        #region Simulation engine messages

        /// <summary>
        /// Takes a double-precision matrix, which serializes as 16 doubles.
        /// </summary>
        void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);

        /// <summary>
        /// Announces a new 'current' operation
        /// </summary>
        /// <returns>True to process this operation, false if you do not have enough
        /// information to process it</returns>
        bool AddOperation(OperationInfo operationInfo);

        /// <summary>
        /// Alter the position of a component/group
        /// </summary>
        /// <param name="compType">The component type</param>
        /// <param name="rotationMatrix">The new position; do not apply the new matrix to the prior matrix (matrix multiply)</param>
        void ModifyComponentPosition(int compType, Serializable<TransformationMatrixManagedD> rotationMatrix);
        /// <summary>
        /// Ends a component group move that was started by ModifyComponentPosition calls.
        /// </summary>
        void EndMoveComponentGroup();

        /// <summary>
        /// Signal that this component should no longer be treated as stock, but as a tool holder for the subsequent AddMove
        /// </summary>
        /// <param name="targetCompType">Drill stock that was previously a component type of StockType.TransferStock</param>
        void StockTransferToChuck(int targetCompType);

        /// <summary>
        /// chuckComp uses the same component type numbering as the Add calls.
        /// </summary>
        void SetClampState(int chuckComp, bool isClamping);

        /// <summary>
        /// Lathe state messages. Each one sets a single on/off state or checks the current state.
        /// </summary>
        void CheckForLatheCutoff(LatheCutOffKeepPartStock cutoffInfo);
        void SetLatheSpinState(bool isSpinning);        
        void SetCenterPointToolState(bool isActive);
        void SetStockComplete(bool fromMasterModel);

        /// <summary>
        /// Signals that the user has done an adaptive interaction
        /// </summary>
        void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);

        /// <summary>
        /// Sets the operation wcs matrix
        /// </summary>
        void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);

        /// <summary>
        /// Positions the input stock in 3D space, relative to the modeling universe
        /// </summary>
        void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition);

        /// <summary>
        /// Perform the real machine verification only for the given operation info - the other operation infos will be ignored to save memory
        /// </summary>
        void SetMachineSimulationOperation(OperationInfo op, List<ToolJobInfo> toolJobInfos, Dictionary<string, Serializable<Meshf>> meshReplacements);

        #endregion

        /// <summary>
        /// Indicates the current tool path is complete
        /// </summary>
        bool EndOfToolpath();

        /// <summary>
        /// WELRIVIK
        /// </summary>
        void EndOfWelrivikData();

        /// <summary>
        /// IOF
        /// </summary>
        void EndOfPostedData();

        /// <summary>
        /// Indicates the entire simulation is complete; errors in the log are not recoverable
        /// </summary>
        void EndSession(string apiLogFile);

        /// <summary>
        /// Setup of the EPE relevant data like tool and workpiece mesh data for the MTRP
        /// </summary>
        void ConfigureEPE(EpeInfo buildInfo);

        /// <summary>
        /// Do not simulate anything and return  when ValidationErrorCodes.ExportTolerancesNotSufficient has been detected
        /// </summary>
        /// <param name="poligonizationTolerance">Suggested grid size for the mesh generation from scalarfield pieces (in inch)</param>
        /// <param name="meshTolerance">Suggested triangle deviation for the mesh generation from scalarfield pieces (in inch)</param>
        /// <param name="thirdTabMsg">Additional info in case the 3rd Tab shall not be traversed further (needs to launch code of the host app)</param>
        /// <param name="isAllowedToLaunch">Needs to be false if code that is executed via thirdTabMsg requires a third tab that could not be launched due to license reasons. Otherwise needs to be true</param>
        void SetTolerances(float poligonizationTolerance, float meshTolerance, String thirdTabMsg, bool isAllowedToLaunch);

        /// <summary>
        /// Skip passed number of moves, i.e. will neither do collision nor cutting computation. NCP-only.
        /// </summary>
        void IgnoreCuttingAndCollisionCheck(int nMoves);
        /// <summary>
        /// Caps the length and angle of each simulated step. Longer moves are split further.
        /// </summary>
        void SetMaxMoveLength(float value);
        void SetMaxMoveAngle(float value);
        void StopForToolInspection();
        void InvalidateCache();

        /// <summary>
        /// Setup of the simulation type. Has to be setup before any simulation is processed
        /// </summary>
        /// <param name="startupModel">The initial</param>
        /// <param name="allowTabsFlags">Set of simulation types that are allowed</param>
        void SetUsageMode(SimulationType startupModel,
                          SimulationTypes allowTabsFlags); //use bit flags
        
        /// <summary>
        /// Sets the current view (construction of a camera view before renderring). Can only be used after EndOfToolpath has been called
        /// </summary>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background);

        /// <summary>
        /// Sets the current view (construction of a camera view before renderring). Can only be used after EndOfToolpath has been called
        /// </summary>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background);

        /// <summary>
        /// Skip the current operation
        /// </summary>
        void SkipCurrentOperation();

        /// <summary>
        /// Skip all operations
        /// </summary>
        void SkipAllOperations();

        /// <summary>
        /// Enable / Disable PlaybackMode, which drops certain error the have showen to
        /// inhibit playback under abnormal error-conditions
        /// </summary>
        /// <param name="enable">true set the debug play mode on, false sets the debug play mode off</param>
        void EnableDebugPlayMode(bool enable);

        /// <summary>
        /// passes string to be written to DebugLog
        /// </summary>
        void DebugLog(String msg);

        /// <summary>
        /// Set the MachineTree containg all info about the complete Machine ( Axes, Components, HeadChain and TableChain)
        /// </summary>
        void SetIOFMachineDefinition(MachineTree machineTree);
        /// <summary>
        /// The IOF setup calls are keyed by node or component name. The name keys have to match the
        /// names used in SetIOFMachineDefinition.
        /// </summary>
        void SetIOFStocks(Dictionary<String, Serializable<Meshf>> stocks);
        /// <summary>
        /// Export transforms are keyed by an arm or turret paired with a stock.
        /// </summary>
        void SetIOFToolpathExportTransforms(Dictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFWorkpieces(Dictionary<String, Serializable<Meshf>> workpieces);
        void AddIOFOperation(OperationInfo opInfo);
        void SetIOFMounts(Dictionary<String, String> mounts);
        void SetIOFTransforms(Dictionary<String, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFSpindleModes(Dictionary<String, SpindleMode> spindleModes);
        void SetIOFMeshReplacements(Dictionary<String, Serializable<Meshf>> meshReplacements);

        /// <summary>
        /// Adds a Tool to the local Tool-Libray that will become active when calling AddMove...() on its node.
        /// Before that has to be called once for each Node
        /// </summary>
        void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, String toolNode, string targetStockId);

        /// <summary>
        /// Set the Transformation of a certain Axis/Component to achieve e.g. some predefinied position without actually moving the axis via moves
        /// </summary>
        void SetIOFGlobalTransforms(Dictionary<String, Serializable<TransformationMatrixManaged>> transforms);

        void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, String toolNode, string targetStockId);
        void FinishAddingGlobalTools();
    }

    /// <summary>
    /// The values are single bits, so they can be combined. All eight fit into the byte-sized
    /// underlying type.
    /// </summary>
    [Flags]
    public enum MoveFlags : Byte
    {
        None = 0x00,

        Rapid = (1 << 0),
        NoCutting = (1 << 1),
        NoCollisionChecking = (1 << 2),
        ToolInspection = (1 << 3),
        Arc = (1 << 4),
        CounterClockwise = (1 << 5),
        Threading = (1 << 6),
        /// <summary>
        /// Uses the highest bit of the byte, so no further flag can be added without widening the
        /// type.
        /// </summary>
        ForceCollisionCheck = (1 << 7)
    }

    /// <summary>
    /// Classification of the move types.
    /// </summary>
    public enum MoveType
    {
        /// <summary>
        /// -1 lies outside the valid range and marks a move type that was not classified. The
        /// others run from 0 to 8.
        /// </summary>
        Unspecified = -1,

        Rapid = 0,
        Feed = 1,
        Plunge = 2,
        Retract = 3,
        Entry = 4,
        Exit = 5,
        Backfeed = 6,
        Transition = 7,
        Dirty = 8,
    }

    /// <summary>
    /// Type of spindle rotation
    /// </summary>
    public enum SpindleMode
    {
        /// <summary>
        /// Off is 0, and the numbers in the trailing comments are the implicit values of the
        /// others.
        /// </summary>
        Off,
        Clockwise,              // 1
        CounterClockwise,       // 2
    }

    

    /// <summary>
    /// The numeric values are set explicitly and must not change, because the comments tie value 0
    /// to the behaviour of existing files.
    /// </summary>
    public enum MachType
    {
        TABLE_TABLE_LEGACY = 0,       // TABLE_TABLE, uses the legacy algorithms for inverse solution, where the head is required to have a constant rotation when inverting. Only supports two rotational system, i.e. one table, one head.
                                      // Intentially uses the old, prior behavior to not break old files as this setup had been introduced only recently.

        HEAD_HEAD = 1,                // HEAD_HEAD, supports maximum two rotational axis to be moved simultaneously

        HEAD_TABLE = 2,                // HEAD_TABLE, supports maximum two rotational axis to be moved simultaneously
       
        TABLE_TABLE_NEW = 3,          // TABLE_TABLE, the new algorithm that uses kinematic chains. Things that are closer to the tool (the head) are considered the tool-side (and use the same rotAxisMap keys), all things closer to the stock (the table) are stock side, inherint to the kinematic chain structure no translational axes can be moved
                                        // May support an arbitary number of rotational axes on both sides - not limited to a maximum of two
    }

    /// <summary>
    /// The implicit values run from 0 to 3 in the order declared.
    /// </summary>
    public enum UBVSToolType
    {
        Wire,
        Milling,
        Lathe,
        BlockDrill
    }

    #region CutterCompDir
    /// <summary>
    /// Off is 0, Left is 1 and Right is 2, in the order declared.
    /// </summary>
    public enum CutterCompensationDir
    {
        CC_DIR_OFF,
        CC_DIR_LEFT,
        CC_DIR_RIGHT
    }
    #endregion

}

#pragma warning restore 0436
