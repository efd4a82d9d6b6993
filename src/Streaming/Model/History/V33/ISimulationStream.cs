using System;
using System.Collections.Generic;

using System.Drawing;

using MeldeRix.Util;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.History.V36;
using MeldeRix.Streaming.Model.MachineTree;

namespace MeldeRix.Streaming.Model.History.V33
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
        /// Opens the session. Units and startup information come first, so every later geometry or
        /// move call depends on them.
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
        /// Each int names one block drill tool to activate. An empty list is still a valid
        /// argument.
        /// </summary>
        void SetBlockDrillToolsActive(List<int> list);
        /// <summary>
        /// Only an int code is passed. This contract gives the value no meaning of its own.
        /// </summary>
        void SimulateCrash(int code);
        /// <summary>
        /// Progress is sent as one ProgressInfo value.
        /// </summary>
        void SetProgressInfo(ProgressInfo progressInfo);
        /// <summary>
        /// pIndex is Optional, so the engine may be selected through useDexelblock alone.
        /// </summary>
        void SelectEngine(bool useDexelblock, Optional<int> pIndex);

        /// <summary>
        /// A precision flag sent before operations and moves.
        /// </summary>
        void SetUpfrontData(bool allowAutoAdjustPrecision);

        /// <summary>
        /// All external settings travel in one object.
        /// </summary>
        void SetExternalSettings(ExternalSettings externalSettings);

        /// <summary>
        /// Keyed by MoveType, so each move type has at most one attribute set.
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
            V36.IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes);

        /// <summary>
        /// From this version both overloads take V36.IOFMoveAttributes. They still differ only by
        /// MoveFlags versus the int originalMoveIdx.
        /// </summary>
        void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo,
            V36.IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes);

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
        /// A lathe transform in double precision.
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
        /// A plain spin on/off state. No spindle is named.
        /// </summary>
        void SetLatheSpinState(bool isSpinning);
        /// <summary>
        /// Turns the center point tool on or off.
        /// </summary>
        void SetCenterPointToolState(bool isActive);
        /// <summary>Tell NCSIMUL a stock has been completely defined.</summary>
        void SetStockComplete(bool fromMasterModel);
        /// <summary>
        /// The session-wide WCS matrix.
        /// </summary>
        void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
        /// <summary>
        /// In this version the per-operation WCS still takes no view name.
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
        /// The end marker for posted data sent through AddPostedMove.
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
        /// Takes no arguments. It only allows the start of machine simulation.
        /// </summary>
        void EnableMachineSimulationStart();
        /// <summary>
        /// Bundles two tolerances, a message string and two flags. Changing any one of them changes
        /// the signature.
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
        /// The angle counterpart of SetMaxMoveLength.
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
        /// The machine tree type, reached through the MachineTree namespace, which this file also
        /// imports.
        /// </summary>
        void SetIOFMachineDefinition(MachineTree.MachineTree machineTree);

        /// <summary>
        /// String keys that the IOF mounts, transforms and mesh replacements use to refer to these
        /// stocks.
        /// </summary>
        void SetIOFStocks(SerializableDictionary<string, Serializable<Meshf>> stocks);
        /// <summary>
        /// Single-precision matrices keyed by arm or turret and stock pair.
        /// </summary>
        void SetIOFToolpathExportTransforms(SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces);
        /// <summary>
        /// The IOF form of AddOperation. It returns nothing.
        /// </summary>
        void AddIOFOperation(OperationInfo opInfo, Optional<IColumnId[]> moveListFormat);
        /// <summary>
        /// Maps one string id to another, with one target per key.
        /// </summary>
        void SetIOFMounts(SerializableDictionary<string, string> mounts);
        /// <summary>
        /// Single-precision transforms keyed by string id.
        /// </summary>
        void SetIOFTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        /// <summary>
        /// Sets one SpindleMode for each key.
        /// </summary>
        void SetIOFSpindleModes(SerializableDictionary<string, SpindleMode> spindleModes);
        /// <summary>
        /// Mesh replacements keyed by string, in the same shape as those passed to
        /// SetMachineSimulationOperation.
        /// </summary>
        void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements);
        /// <summary>
        /// Carries the tool node and the target stock id along with the tool.
        /// </summary>
        void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        /// <summary>
        /// The global variant of SetIOFTransforms.
        /// </summary>
        void SetIOFGlobalTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        /// <summary>
        /// Has the same parameters as SetIOFTool. FinishAddingGlobalTools closes the series.
        /// </summary>
        void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        /// <summary>
        /// Marks the end of the global tool calls.
        /// </summary>
        void FinishAddingGlobalTools();
        /// <summary>
        /// Now takes V36.IOFMoveAttributes, so attribute types are shared with AddPostedMove.
        /// </summary>
        void AddIOFMove(MoveInfo moveInfo, V36.IOFMoveAttributes attributes, List<MachineMoveSegment> segments);
        /// <summary>
        /// The IOF WCS offset, in double precision.
        /// </summary>
        void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);

        /// <summary>
        /// Axes are given by name only.
        /// </summary>
        void SetManualControlAxes(List<string> axisNames);
        /// <summary>
        /// Jaw translation axes, given by name.
        /// </summary>
        void SetJawAxisTranslationNames(List<string> axisNames);

        /// <summary>
        /// Gives only a destination path for the collision pairs.
        /// </summary>
        void SetMachineCollisionPairsDestPath(string path);

        /// <summary>
        /// Spindle axis groups, sent in one call.
        /// </summary>
        void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups);
        /// <summary>
        /// The arm or turret counterpart of the spindle groups.
        /// </summary>
        void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup);

        /// <summary>
        /// Keyed by int, with one StreamInfo per stream number.
        /// </summary>
        void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos);

        /// <summary>
        /// Maps one string id to another, with each key unique.
        /// </summary>
        void SetClonings(SerializableDictionary<string, string> clonings);
    }
}
