/*
 * Declares the internal contract through which a simulation session is fed, as 73 methods: meshes
 * with colors for stock, fixture and workpiece, tool and holder geometry, transformation matrices,
 * toolpath moves, posted machine-move segments, view settings and tolerances, plus a block of
 * IOF-prefixed members that mostly take dictionaries. Every member is a method, with no properties
 * or events, and only AddOperation and EndOfToolpath return a value. Geometry and matrices travel
 * wrapped in Serializable<T>. Several parameter types come from the V23, V27 and V32 history
 * namespaces, so changing those types changes this contract too. The declarations fix no call
 * order; any sequencing lives in implementers and callers.
 */
using System.Collections.Generic;
using System.Drawing;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;

namespace MeldeRix.Streaming.Model.History.V20
{
    /// <summary>
    /// Internal, so only code in the same assembly can implement or call it. Adding, removing or
    /// changing a member forces every implementer to change with it.
    /// </summary>
    internal interface ISimulationStream
    {
        void StartSession(Unit units, UbvsStartupInfo startupInfo);
        /// <summary>
        /// AddStock, AddFixture and AddWorkpiece share one signature, so an implementation can tell
        /// which role a mesh plays only from the method that was called. The int component type
        /// recurs in ModifyComponentPosition and StockTransferToChuck.
        /// </summary>
        void AddStock(int compType, Serializable<Meshf> mesh, Color color);
        void AddFixture(int compType, Serializable<Meshf> mesh, Color color);
        void AddWorkpiece(int compType, Serializable<Meshf> mesh, Color color);
        void AddGeometries(List<WireframeGeometry> list);
        void SetBlockDrillToolsActive(List<int> list);
        void SimulateCrash(int code);
        void SetProgressInfo(ProgressInfo progressInfo);
        /// <summary>
        /// Takes only the bool here, while the interfaces in the V21 to V23 namespaces add an
        /// Optional&lt;int&gt; parameter. One class method cannot satisfy both signatures.
        /// </summary>
        void SelectEngine(bool useDexelblock);
        void SetUpfrontData(bool allowAutoAdjustPrecision);
        void SetExternalSettings(ExternalSettings externalSettings);
        void SetToolpathDisplayAttributes(SerializableDictionary<MoveType, MoveTypeAttributes> moveTypeAttrs);
        void DefineDisplayColors(DisplayColors colors);
        /// <summary>
        /// The move payload type is named in full from the V23 namespace, so this contract and the
        /// V23 one share the same move data type.
        /// </summary>
        void AddMove(MeldeRix.Streaming.Model.History.V23.VerifyMoveData moveData, MoveInfo moveInfo);
        /// <summary>
        /// The two AddPostedMove overloads differ only in their second parameter: an int move index
        /// here, MoveFlags in the next. Any int expression binds to this overload and a MoveFlags
        /// value to the other.
        /// </summary>
        void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx,  PostedMoveInfo postedMoveInfo, MeldeRix.Streaming.Model.History.V32.IOFMoveAttributes attributes);
        void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo, MeldeRix.Streaming.Model.History.V32.IOFMoveAttributes attributes);
        void SetToolChange(ToolChangeInfo toolChangeInfo);
        /// <summary>
        /// SetTool, SetIOFTool and SetIOFGlobalTool all take ToolInfo plus
        /// Serializable&lt;Tool&gt;. Only this one carries a float offset, while the IOF forms name
        /// a tool node and target stock by string instead.
        /// </summary>
        void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);
        void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight);
        void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);
        void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);
        /// <summary>
        /// Returns bool, while AddIOFOperation takes the same parameter types and returns void, so
        /// code moved from one to the other cannot keep relying on a result.
        /// </summary>
        bool AddOperation(OperationInfo operationInfo, Optional<IColumnId[]> moveListFormat);
        void ModifyComponentPosition(int compType, Serializable<TransformationMatrixManagedD> rotationMatrix);
        void EndMoveComponentGroup();
        void StockTransferToChuck(int targetCompType);
        void SetClampState(int chuckComp, bool isClamping);
        void CheckForLatheCutoff(LatheCutOffKeepPartStock cutoffInfo);
        void SetLatheSpinState(bool isSpinning);
        void SetCenterPointToolState(bool isActive);
        void SetStockComplete(bool fromMasterModel);
        /// <summary>
        /// Matrices in this group use TransformationMatrixManagedD, while the IOF transform
        /// dictionaries below use TransformationMatrixManaged. These are distinct types and not
        /// interchangeable in these signatures.
        /// </summary>
        void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
        void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
        void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition);
        /// <summary>
        /// Bundles per-operation setup into one call, including a string-keyed mesh dictionary that
        /// also has a separate IOF setter, SetIOFMeshReplacements.
        /// </summary>
        void SetMachineSimulationOperation(OperationId operationId, MachType machType, List<string> moveCommentHeaders, List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, Optional<IColumnId[]> moveListFormat);
        /// <summary>
        /// Returns bool; EndOfToolpath, EndOfWelrivikData and EndOfPostedData are separate end markers
        /// for toolpath, source data and posted data.
        /// </summary>
        bool EndOfToolpath();
        void EndOfWelrivikData();
        void EndOfPostedData();
        void EndSession(string apiLogFile);
        void ConfigureEPE(EpeInfo buildInfo);
        /// <summary>
        /// Four parameters here, while the V22 and V23 interfaces append a bool externalPost.
        /// </summary>
        void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch);
        void IgnoreCuttingAndCollisionCheck(int nMoves);
        void SetMaxMoveLength(float value);
        void SetMaxMoveAngle(float value);
        void StopForToolInspection();
        void InvalidateCache();
        void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags);
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background);
        /// <summary>
        /// This overload omits virtualScreenWidth, so the caller's choice of overload decides
        /// whether a screen width is passed at all.
        /// </summary>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background);
        void SkipCurrentOperation();
        void SkipAllOperations();
        void EnableDebugPlayMode(bool enable);
        void DebugLog(string msg);
        /// <summary>
        /// The machine tree type comes from the V27 namespace. The IOF setters that follow pass
        /// stocks, workpieces, mounts, transforms, spindle modes and mesh replacements as
        /// dictionaries keyed by string.
        /// </summary>
        void SetIOFMachineDefinition(MeldeRix.Streaming.Model.History.V27.MachineTree machineTree);
        void SetIOFStocks(SerializableDictionary<string, Serializable<Meshf>> stocks);
        void SetIOFToolpathExportTransforms(SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces);
        void AddIOFOperation(OperationInfo opInfo, Optional<IColumnId[]> moveListFormat);
        void SetIOFMounts(SerializableDictionary<string, string> mounts);
        void SetIOFTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFSpindleModes(SerializableDictionary<string, SpindleMode> spindleModes);
        void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements);
        void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        void SetIOFGlobalTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        /// <summary>
        /// Takes no arguments, so it can only act on state the implementation built up from earlier
        /// calls such as SetIOFGlobalTool.
        /// </summary>
        void FinishAddingGlobalTools();
        /// <summary>
        /// Puts the segment list last, whereas AddPostedMove puts it first. Because the parameter
        /// types differ, swapped arguments fail to compile rather than passing silently.
        /// </summary>
        void AddIOFMove(MoveInfo moveInfo, MeldeRix.Streaming.Model.History.V32.IOFMoveAttributes attributes, List<MachineMoveSegment> segments);
        void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);
        void SetManualControlAxes(List<string> axisNames);
        void SetJawAxisTranslationNames(List<string> axisNames);
        void SetMachineCollisionPairsDestPath(string path);
        void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups);
        void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup);
        /// <summary>
        /// Keyed by int, unlike the IOF dictionaries above, which are keyed by string or by
        /// ArmOrTurretStockPair.
        /// </summary>
        void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos);
    }
}
