using System;
using System.Collections.Generic;

using System.Drawing;

using MeldeRix.Util;
using MeldeRix.Streaming.Model.Enums;

namespace MeldeRix.Streaming.Model.History.V32
{
    /// <summary>Interface to define communication to NCSIMUL</summary>
    /**
     * An event ID is sent along as the first int32_t to all functions.
     * Version checking should be done at the EndSession when ApiLogFilePath is being set.
     * When NCSIMUL sees a mismatch between the version it knows and the version it get's from its
     * (NCSIMUL's) client, an in memory log gets flushed to the NCSIMUL.hlog file along with the error message.
     * It is the responsibility of the client to read the hlog file and inform the end-user in the manner judged
     * most appropriate.
     * NOTE: Missing fucntions/Events are appended and marked with /// <since version="1.1"/>
     **/
    public interface ISimulationStream
    {
        /// <summary>
        /// Opens the session. Units and startup information come first, so the geometry, tool and
        /// move calls that follow rely on the unit system fixed here.
        /// </summary>
        void StartSession(MeldeRix.Unit units, UbvsStartupInfo startupInfo);

        /// <summary>Specify a stock geometry.</summary>
        /**
         * The <paramref localName="compType"/> paramater is valid only when simulating lathes.
         * Specify the stock geometry. Multiple calls to this is necessary to represent stocks with
         * holes inside them such as pipes or previously machined parts etc.
         **/
        void AddStock(LatheComponents compType, Serializable<Meshf> mesh, Color color);
        /// <summary>
        /// Add a fixture. The <paramref localName="compType"/> is only valid in lathes.
        /// Fixtures mean stuff that does not belong to the machine, and not the part, so simulation
        /// can do proper collision checks.
        /// </summary>
        /// <why>In NCSIMUL 10, we can aggregate several fixtures to a single node in 3D tree</why>
        /// <param name="compType"></param>
        /// <param name="mesh"></param>
        /// <param name="color"></param>
        void AddFixture(LatheComponents compType, Serializable<Meshf> mesh, Color color);
        /// <summary>
        /// Add a workpiece. The <paramref Localname="compType"/> is only valid in lathes.
        /// Multiple calls will result in a list of workpieces.
        /// </summary>
        /// <param name="compType"></param>
        /// <param name="mesh"></param>
        /// <param name="color"></param>
        void AddWorkpiece(LatheComponents compType, Serializable<Meshf> mesh, Color color);
        /// <summary>Send a list of wireframe geometries to simulation.</summary>
        void AddGeometries(List<WireframeGeometry> list);
        /// <summary>
        /// Each int in the list names one block drill tool to mark as active. An empty list is
        /// still a valid argument.
        /// </summary>
        void SetBlockDrillToolsActive(List<int> list);
        /// <summary>
        /// Only an int code goes across the stream. Any meaning for the code has to be agreed on
        /// both sides, because this contract does not define one.
        /// </summary>
        void SimulateCrash(int code);
        /// <summary>
        /// Progress is passed as one ProgressInfo value, so adding a progress field changes that
        /// type and not this signature.
        /// </summary>
        void SetProgressInfo(ProgressInfo progressInfo);
        /// <summary>
        /// pIndex is Optional, so a caller may choose the engine kind through useDexelblock alone
        /// and leave the index unset.
        /// </summary>
        void SelectEngine(bool useDexelblock, Optional<int> pIndex);

        /// <summary>
        /// Sent before operations and moves. That is why the precision flag is described as upfront
        /// data.
        /// </summary>
        void SetUpfrontData(bool allowAutoAdjustPrecision);

        /// <summary>
        /// External settings travel as a single object, so new settings can be added without
        /// changing this member.
        /// </summary>
        void SetExternalSettings(ExternalSettings externalSettings);

        /// <summary>
        /// Keyed by MoveType, so each move type holds at most one attribute set. A second entry for
        /// the same type cannot sit beside the first.
        /// </summary>
        void SetToolpathDisplayAttributes(SerializableDictionary<MoveType, MoveTypeAttributes> moveTypeAttrs);

        /// <summary>
        /// Set colors used for simulation execution at the same time as the colors in ncsimul.cfg.
        /// </summary>
        /// <param name="colors"></param>
        void DefineDisplayColors(DisplayColors colors);
        /// <summary>Pass a machining move to simulation.</summary>
        /**
         * This call is used to add a a move to be played in simulation. To be clear some notes on
         * moves:
         * - Multi-axis moves should be exploded to many linear ones.
         * - All moves during multiple operations should be sent.
         * - Any backwash moves of wire should also be sent. In this case move feedrates get complex,
         *   and needs to be sent as per each axis.
         */
        void AddMove(V40.VerifyMoveData moveData, MoveInfo moveInfo);

        /// <summary>Send a multi-axis move in any form. Multiple segments.</summary>
        void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo,
            IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes);

        /// <summary>
        /// This overload takes MoveFlags where the other takes an int originalMoveIdx. The two are
        /// told apart only by that argument's type, so an int argument binds to the index overload.
        /// </summary>
        void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo,
            IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes);

        /// <summary>Inform simulation when a tool change happens.</summary>
        void SetToolChange(ToolChangeInfo toolChangeInfo);

        /// <summary>
        /// Set information about a newly loaded tool. NOTE: There is no mention of a tool holder here.
        /// Set a tool holder using <c>SetToolHolder</c>.
        /// For Multi-Axis (5-axis tools in simulation) holders are added as the problem is more complex than
        /// a simple 3-axis machine tool. The tool and holder are passed as Serialized Tool objects which can
        /// be converted to .welrivik files.
        /// </summary>
        /// <param name="toolInfo"></param>
        /// <param name="tool"></param>
        /// <param name="toolCenterCompOffset"></param>
        void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);

        /// <summary>
        /// Define a holder for a wire tool.
        /// This is a tool profile passed as a .welrivik file. The holder is specified as a <c>Lathe Tool</c> (fLathe page),
        /// and all the values are autocalculated, as the tool profile can be horribly complex.
        /// </summary>
        /// <param name="holderAsTool"></param>
        /// <param name="holderProfile"></param>
        /// <param name="useWireLowerHolder"></param>
        void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile,
            bool useWireLowerHolder, double xyHeight, double uvHeight);

        /// <summary>Define a holder assembly for a Block Drilling Tool</summary>
        void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile,
            double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);

        /// <summary>
        /// A lathe transform. It uses the double-precision TransformationMatrixManagedD, like the
        /// other WCS and stock matrices here.
        /// </summary>
        void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);

        /// <summary>Inform simulation when a new operation is starting.</summary>
        /**
         * NOTE: The only thing called before this is a <c>SetStock()</c>.
         */
        bool AddOperation(OperationInfo operationInfo, Optional<IColumnId[]> moveListFormat);

        /// <summary>
        /// Reset the AxisMatrix to reposition component.
        /// In the current implementation chucks and centerpoint are transformed.
        /// - Chuck position will change to make them fit the stock.
        /// - Center point position will be changed to be based on the stock and collision relative.
        /// </summary>
        /// <param name="compType"></param>
        /// <param name="rotationMatrix"></param>
        void ModifyComponentPosition(LatheComponents compType, Serializable<TransformationMatrixManagedD> rotationMatrix);
        /// <summary>
        /// Final July 2015 Call to recalculate after transformations to relevant CollisionObjects.
        /// Opr is prevented from Simulation Start until this has been called in proxy DLL with SBK machines.
        /// Alternatively, it can be covered by a specific UseTransformationMatrix function in the CompList
        /// (UseTransformationMatrix with Optional GenerateGroup).
        /// </summary>
        void EndMoveComponentGroup();

        /// <summary>
        /// When this succeeds, we will do these actions.
        /// 1. Release the target chuck.
        /// 2. Apply the transformation matrix from the Source Chuck.
        /// 3. Close the target chuck.
        /// </summary>
        /// <param name="targetCompType"></param>
        void StockTransferToChuck(LatheComponents targetCompType);
        /// <summary>
        /// Exported from NCSim 10-Apr-2015.
        /// In NCSim, And spindles in Haas are considered chucks but in the external case we have to decide
        /// how much information can we request from the prepost.
        /// This function needs the information if the chuck is being closed or being opened.
        /// </summary>
        /// <param name="isClamping"></param>
        void SetClampState(LatheComponents chuckComp, bool isClamping);
        /// <summary>Tell NCSIMUL when lathe cut-off occurs (Swiss Type).</summary>
        /**
         * When we are dealing with Haas we assume that the procedure is to
         * tell NCSection when it is at the end of an operation, and what stock
         * is required for the next, as seen in the tool compensation parserblock.
         * Otherwise this is also needed.
         */
        void CheckForLatheCutoff(LatheCutOffKeepPartStock cutoffInfo);
        /// <summary>
        /// A plain on/off spin state. No spindle is named, so the value applies to whichever spin
        /// state the receiver tracks.
        /// </summary>
        void SetLatheSpinState(bool isSpinning);
        /// <summary>
        /// Turns the center point tool on or off. ModifyComponentPosition is the member that moves
        /// the center point.
        /// </summary>
        void SetCenterPointToolState(bool isActive);
        /// <summary>Tell NCSIMUL a stock has been completely defined.</summary>
        void SetStockComplete(bool fromMasterModel);
        /// <summary>
        /// The session-wide WCS matrix. SetOperationWCSMatrix below takes the same matrix type for
        /// the per-operation case.
        /// </summary>
        void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
        /// <summary>
        /// In this version the per-operation WCS takes only a matrix and no view name.
        /// </summary>
        void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
        /// <summary>
        /// Position the stock using a 4x4 Transformation matrix. This should only affect the stock component in a lathe.
        /// </summary>
        /// <param name="stockPosition"></param>
        void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition);
        /// <summary>Start a machine simulation.</summary>
        /// <param name="operationId">Encodes the operation being played back</param>
        /// <param name="machType">Encodes the type of gear (mill or lathe)</param>
        /// <param name="moveCommentHeaders">Columns originally in the source Nc/Welrivik/Mlxsch file</param>
        /// <param name="toolJobInfos">Used during machine simulation to label tools in the status bar.</param>
        /// <param name="meshReplacements"></param>
        void SetMachineSimulationOperation(OperationId operationId, MachType machType, List<string> moveCommentHeaders,
            List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements,
            Optional<IColumnId[]> moveListFormat);

        /// <summary>Advance to the next operation in a single step</summary>
        bool EndOfToolpath();

        /// <summary>End a machine simulation when EndOfToolpath has been called.</summary>
        void EndOfWelrivikData();
        /// <summary>
        /// The end marker for posted data, paired with AddPostedMove in the way EndOfWelrivikData
        /// follows the toolpath moves.
        /// </summary>
        void EndOfPostedData();

        /// <summary>
        /// Request the termination of the session and enable or disable the export of the
        /// proxy simulation log in the provided <paramref name="apiLogFile"/>.
        /// </summary>
        /// <param name="apiLogFile"></param>
        void EndSession(string apiLogFile);

        /// <summary>Request NCSIMUL configures itself according to options prescribed in this struct.</summary>
        void ConfigureEPE(EpeInfo buildInfo);
        /// <summary>
        /// Takes no arguments. It only signals that machine simulation may be started.
        /// </summary>
        void EnableMachineSimulationStart();
        /// <summary>
        /// Several unrelated values travel together here: two float tolerances, a message string
        /// and two flags. Changing any one of them changes the whole signature.
        /// </summary>
        void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg,
            bool isAllowedToLaunch, bool externalPost);

        /// <summary>Assume the next <paramref name="nMoves"/> moves are already cut and can be skipped.</summary>
        void IgnoreCuttingAndCollisionCheck(int nMoves);

        /// <summary>
        /// A limit on move length, in the units set at StartSession.
        /// </summary>
        void SetMaxMoveLength(float value);

        /// <summary>
        /// A companion limit to SetMaxMoveLength, for angles rather than lengths.
        /// </summary>
        void SetMaxMoveAngle(float value);

        /// <summary>Request a temporary play back termination for tool inspection.</summary>
        void StopForToolInspection();

        /// <summary>Request all derived data be invalidated.</summary>
        void InvalidateCache();

        /// <summary>Request simple NCSIMUL behaviour mode.</summary>
        void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags);

        /// <summary>Request a different view in machine simulation .</summary>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background);
        /// <summary>Request a different view in machine simulation .</summary>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background);

        /// <summary>Skips the currently running Operation</summary>
        void SkipCurrentOperation();
        /// <summary>Skips all running and following Operations</summary>
        void SkipAllOperations();

        /// <summary>
        /// Very costly, but required for some GUIs like SEG
        /// </summary>
        /// <param name="enable"></param>
        void EnableDebugPlayMode(bool enable);

        /// <summary>
        /// Send a log message
        /// </summary>
        /// <param name="msg"></param>
        void DebugLog(string msg);

        /// <summary>
        /// Takes the machine tree type qualified through the MachineTree namespace, because this
        /// file has no using directive for that namespace.
        /// </summary>
        void SetIOFMachineDefinition(MachineTree.MachineTree machineTree);

        /// <summary>
        /// Keyed by string. The same string keys are then used by mounts, transforms and mesh
        /// replacements to refer to these stocks.
        /// </summary>
        void SetIOFStocks(SerializableDictionary<string, Serializable<Meshf>> stocks);
        /// <summary>
        /// Unlike most matrices in this contract, these use the single-precision
        /// TransformationMatrixManaged type, keyed by arm or turret and stock pair.
        /// </summary>
        void SetIOFToolpathExportTransforms(SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces);
        /// <summary>
        /// The IOF counterpart of AddOperation. Unlike AddOperation it returns nothing, so the
        /// caller gets no success result back.
        /// </summary>
        void AddIOFOperation(OperationInfo opInfo, Optional<IColumnId[]> moveListFormat);
        /// <summary>
        /// Maps one string id to another. Each key can hold only one mount target.
        /// </summary>
        void SetIOFMounts(SerializableDictionary<string, string> mounts);
        /// <summary>
        /// Transforms keyed by string id, in single precision, in the same way as
        /// SetIOFToolpathExportTransforms.
        /// </summary>
        void SetIOFTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        /// <summary>
        /// Sets one SpindleMode for each string key.
        /// </summary>
        void SetIOFSpindleModes(SerializableDictionary<string, SpindleMode> spindleModes);
        /// <summary>
        /// Mesh replacements keyed by string. SetMachineSimulationOperation also takes a map of the
        /// same shape.
        /// </summary>
        void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements);
        /// <summary>
        /// Besides the tool, it names the tool node and the target stock id. The target id is
        /// presumably one of the keys sent through SetIOFStocks.
        /// </summary>
        void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        /// <summary>
        /// The global variant of SetIOFTransforms. It takes a map of the same shape.
        /// </summary>
        void SetIOFGlobalTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        /// <summary>
        /// A global tool has the same parameters as SetIOFTool. FinishAddingGlobalTools closes the
        /// series of these calls.
        /// </summary>
        void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        /// <summary>
        /// Marks the end of the SetIOFGlobalTool calls. It carries no data.
        /// </summary>
        void FinishAddingGlobalTools();
        /// <summary>
        /// Here the attributes come before the segments, which is the reverse of the argument order
        /// in AddPostedMove.
        /// </summary>
        void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes, List<MachineMoveSegment> segments);
        /// <summary>
        /// The IOF WCS offset, in double precision, unlike the single-precision IOF transforms.
        /// </summary>
        void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);

        /// <summary>
        /// Axes are identified only by name, so each name has to match an axis in the machine
        /// definition.
        /// </summary>
        void SetManualControlAxes(List<string> axisNames);
        /// <summary>
        /// Jaw translation axes, also identified by name string.
        /// </summary>
        void SetJawAxisTranslationNames(List<string> axisNames);

        /// <summary>
        /// Only a path string is passed. The collision pairs are written to that destination.
        /// </summary>
        void SetMachineCollisionPairsDestPath(string path);

        /// <summary>
        /// Spindle axis groups, sent as a list in one call.
        /// </summary>
        void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups);
        /// <summary>
        /// The arm or turret counterpart of SetSpindleAxisGroups.
        /// </summary>
        void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup);

        /// <summary>
        /// Keyed by int, so each stream number maps to exactly one StreamInfo.
        /// </summary>
        void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos);

        /// <summary>
        /// Maps one string id to another. Each key can appear only once.
        /// </summary>
        void SetClonings(SerializableDictionary<string, string> clonings);
    }
}
