/*
 * Declares the public set of 73 simulation-session calls covering component meshes, tools and
 * holders, moves and posted segments, matrices, view and tolerance settings, and the IOF-prefixed
 * machine data setters. It matches the V21 interface except that SetTolerances takes a trailing
 * bool externalPost. The move payload type is brought in through a using alias that points at the
 * V23 namespace's VerifyMoveData. As with the other versions, the interface declares no call order
 * and holds no state of its own.
 */
using System.Collections.Generic;
using System.Drawing;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using VerifyMoveData= MeldeRix.Streaming.Model.History.V23.VerifyMoveData;
namespace MeldeRix.Streaming.Model.History.V22
{
    /// <summary>
    /// Public and unrelated by inheritance to the V20 and V21 interfaces. A class serving several
    /// of them implements each one separately and needs two SetTolerances methods, because the
    /// parameter counts differ.
    /// </summary>
    public interface ISimulationStream
    {
        void StartSession(Unit units, UbvsStartupInfo startupInfo);
        /// <summary>
        /// Stock, fixture and workpiece adders share one signature, so the method called is the
        /// only role marker.
        /// </summary>
        void AddStock(int compType, Serializable<Meshf> mesh, Color color);
        void AddFixture(int compType, Serializable<Meshf> mesh, Color color);
        void AddWorkpiece(int compType, Serializable<Meshf> mesh, Color color);
        void AddGeometries(List<WireframeGeometry> list);
        void SetBlockDrillToolsActive(List<int> list);
        void SimulateCrash(int code);
        void SetProgressInfo(ProgressInfo progressInfo);
        /// <summary>
        /// The index is Optional&lt;int&gt; and may be left empty.
        /// </summary>
        void SelectEngine(bool useDexelblock, Optional<int> pIndex);
        void SetUpfrontData(bool allowAutoAdjustPrecision);
        void SetExternalSettings(ExternalSettings externalSettings);
        void SetToolpathDisplayAttributes(SerializableDictionary<MoveType, MoveTypeAttributes> moveTypeAttrs);
        void DefineDisplayColors(DisplayColors colors);
        /// <summary>
        /// VerifyMoveData resolves through the using alias to the V23 type, so this interface and
        /// the V23 one exchange the same payload.
        /// </summary>
        void AddMove(VerifyMoveData moveData, MoveInfo moveInfo);
        /// <summary>
        /// The second argument selects the overload: an int original move index here, MoveFlags in
        /// the next.
        /// </summary>
        void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx,  PostedMoveInfo postedMoveInfo, MeldeRix.Streaming.Model.History.V32.IOFMoveAttributes attributes);
        void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo, MeldeRix.Streaming.Model.History.V32.IOFMoveAttributes attributes);
        void SetToolChange(ToolChangeInfo toolChangeInfo);
        void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);
        void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight);
        void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);
        void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);
        /// <summary>
        /// Returns bool, while AddIOFOperation with the same parameter types returns void.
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
        /// Uses TransformationMatrixManagedD, not the TransformationMatrixManaged type of the IOF
        /// transform dictionaries.
        /// </summary>
        void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
        void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
        void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition);
        void SetMachineSimulationOperation(OperationId operationId, MachType machType, List<string> moveCommentHeaders, List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, Optional<IColumnId[]> moveListFormat);
        /// <summary>
        /// EndOfToolpath returns bool; EndOfWelrivikData and EndOfPostedData return nothing.
        /// </summary>
        bool EndOfToolpath();
        void EndOfWelrivikData();
        void EndOfPostedData();
        void EndSession(string apiLogFile);
        void ConfigureEPE(EpeInfo buildInfo);
        /// <summary>
        /// externalPost is the added fifth argument and has no default value, so every caller must
        /// pass it and every implementer must accept it.
        /// </summary>
        void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch, bool externalPost);
        void IgnoreCuttingAndCollisionCheck(int nMoves);
        void SetMaxMoveLength(float value);
        void SetMaxMoveAngle(float value);
        void StopForToolInspection();
        void InvalidateCache();
        void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags);
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background);
        /// <summary>
        /// Overload without virtualScreenWidth.
        /// </summary>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background);
        void SkipCurrentOperation();
        void SkipAllOperations();
        void EnableDebugPlayMode(bool enable);
        void DebugLog(string msg);
        /// <summary>
        /// The machine tree type comes from the V27 namespace.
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
        /// Parameterless, so it can only work with whatever earlier SetIOFGlobalTool calls left in
        /// the implementation.
        /// </summary>
        void FinishAddingGlobalTools();
        /// <summary>
        /// The segment list is the last parameter here and the first in AddPostedMove. Argument
        /// types differ, so mixing up the order does not compile.
        /// </summary>
        void AddIOFMove(MoveInfo moveInfo, MeldeRix.Streaming.Model.History.V32.IOFMoveAttributes attributes, List<MachineMoveSegment> segments);
        void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);
        void SetManualControlAxes(List<string> axisNames);
        void SetJawAxisTranslationNames(List<string> axisNames);
        void SetMachineCollisionPairsDestPath(string path);
        void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups);
        void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup);
        /// <summary>
        /// Keyed by int, while the IOF dictionaries are keyed by string or ArmOrTurretStockPair.
        /// </summary>
        void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos);
    }
}
