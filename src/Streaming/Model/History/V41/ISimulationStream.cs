/*
 * Defines the contract for one simulation session, opened by StartSession and closed by
 * EndSession. It carries scene geometry and display settings, moves sent one at a time or in
 * batches, lathe and machine state changes, and IOF-prefixed setters that pass machine trees,
 * named meshes, transforms and tools keyed by string ids. Payloads travel in Serializable,
 * SerializableDictionary and Optional wrappers or in lists. Besides the bool noted on
 * EndOfToolpath, AddOperation is the only member that returns a value. Nothing in the interface
 * enforces call order; sequencing is left to implementers and callers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;
namespace MeldeRix.Streaming.Model.History.V41
{
    public interface ISimulationStream
    {
        /// <summary>
        /// No other member takes a Unit, so this call is the only place where the session's units
        /// are supplied.
        /// </summary>
        void StartSession(Unit units, UbvsStartupInfo startupInfo);
        /// <summary>
        /// AddStock, AddFixture and AddWorkpiece have identical parameters. The method chosen
        /// conveys the mesh's role, and compType names the lathe component that receives it.
        /// </summary>
        void AddStock(LatheComponents compType, Serializable<Meshf> mesh, Color color);
        void AddFixture(LatheComponents compType, Serializable<Meshf> mesh, Color color);
        void AddWorkpiece(LatheComponents compType, Serializable<Meshf> mesh, Color color);
        void AddGeometries(List<WireframeGeometry> list);
        void SetBlockDrillToolsActive(List<int> list);
        void SimulateCrash(int code);
        void SetProgressInfo(ProgressInfo progressInfo);
        /// <summary>
        /// pIndex is Optional, so the engine can be selected without supplying an index.
        /// </summary>
        void SelectEngine(bool useDexelblock, Optional<int> pIndex);
        void SetUpfrontData(bool allowAutoAdjustPrecision);
        void SetExternalSettings(ExternalSettings externalSettings);
        void SetToolpathDisplayAttributes(SerializableDictionary<MoveType, MoveTypeAttributes> moveTypeAttrs);
        void DefineDisplayColors(DisplayColors colors);
        /// <summary>
        /// FlushMoves takes the same VerifyMoveData and MoveInfo types, but as two lists rather
        /// than one pair.
        /// </summary>
        void AddMove(VerifyMoveData moveData, MoveInfo moveInfo);
        /// <summary>
        /// This overload and the next one differ only in their second argument, an int move index
        /// here and MoveFlags there. The argument's compile-time type selects the overload.
        /// </summary>
        void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes);
        void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes);
        void SetToolChange(ToolChangeInfo toolChangeInfo);
        /// <summary>
        /// This takes a float compensation offset. The IOF tool setters take a tool node and a
        /// target stock id with the same ToolInfo and tool.
        /// </summary>
        void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);
        void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight);
        void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);
        void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);
        /// <summary>
        /// This is the bool-returning partner of AddIOFOperation, which has the same parameters and
        /// returns void.
        /// </summary>
        bool AddOperation(OperationInfo operationInfo, Optional<IColumnId[]> moveListFormat);
        void FlushMoves(List<VerifyMoveData> moveDatas, List<MoveInfo> moveInfos);
        /// <summary>
        /// This takes a full D matrix for one lathe component. EndMoveComponentGroup takes nothing,
        /// so which calls it closes depends on implementer state.
        /// </summary>
        void ModifyComponentPosition(LatheComponents compType, Serializable<TransformationMatrixManagedD> rotationMatrix);
        void EndMoveComponentGroup();
        void StockTransferToChuck(LatheComponents targetCompType);
        void SetClampState(LatheComponents chuckComp, bool isClamping);
        void CheckForLatheCutoff(LatheCutOffKeepPartStock cutoffInfo);
        void SetLatheSpinState(bool isSpinning);
        void SetCenterPointToolState(bool isActive);
        void SetStockComplete(bool fromMasterModel);
        void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
        void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix, string transformViewName);
        void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition);
        /// <summary>
        /// This shares AddOperation's Optional move list format and adds mesh replacements keyed by
        /// string.
        /// </summary>
        void SetMachineSimulationOperation(OperationId operationId, MachType machType, List<string> moveCommentHeaders, List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, Optional<IColumnId[]> moveListFormat);
        /// <summary>
        /// It returns bool, unlike EndOfWelrivikData and EndOfPostedData.
        /// </summary>
        bool EndOfToolpath();
        void EndOfWelrivikData();
        void EndOfPostedData();
        /// <summary>
        /// The log file is passed as a plain path string, which is the only argument at session
        /// end.
        /// </summary>
        void EndSession(string apiLogFile);
        void ConfigureEPE(EpeInfo buildInfo);
        void EnableMachineSimulationStart();
        void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch, bool externalPost);
        void IgnoreCuttingAndCollisionCheck(int nMoves);
        void SetMaxMoveLength(float value);
        void SetMaxMoveAngle(float value);
        void StopForToolInspection();
        void InvalidateCache();
        void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags);
        /// <summary>
        /// The SetView overloads differ only in virtualScreenWidth. The shorter form is for callers
        /// that have no width.
        /// </summary>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background);
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background);
        void SkipCurrentOperation();
        void SkipAllOperations();
        void EnableDebugPlayMode(bool enable);
        void DebugLog(string msg);
        void SetIOFMachineDefinition(MachineTree.MachineTree machineTree);
        void SetIOFStocks(SerializableDictionary<string, Serializable<Meshf>> stocks);
        /// <summary>
        /// This is the only IOF transform map keyed by ArmOrTurretStockPair instead of by string.
        /// </summary>
        void SetIOFToolpathExportTransforms(SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces);
        void AddIOFOperation(OperationInfo opInfo, Optional<IColumnId[]> moveListFormat);
        void SetIOFMounts(SerializableDictionary<string, string> mounts);
        /// <summary>
        /// This has the same dictionary type as SetIOFGlobalTransforms, so only the method name
        /// separates the two transform sets.
        /// </summary>
        void SetIOFTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFSpindleModes(SerializableDictionary<string, SpindleMode> spindleModes);
        void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements);
        void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        void SetIOFGlobalTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        /// <summary>
        /// With no parameters, this cannot name the SetIOFGlobalTool calls it relates to. Any such
        /// link lives in the implementer.
        /// </summary>
        void FinishAddingGlobalTools();
        void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes, List<MachineMoveSegment> segments);
        /// <summary>
        /// This uses TransformationMatrixManagedD, as SetWCSMatrix does, rather than the
        /// TransformationMatrixManaged of the other IOF transform maps.
        /// </summary>
        void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);
        void SetManualControlAxes(List<string> axisNames);
        void SetJawAxisTranslationNames(List<string> axisNames);
        void SetMachineCollisionPairsDestPath(string path);
        void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups);
        void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup);
        void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos);
        void SetClonings(SerializableDictionary<string, string> clonings);
        /// <summary>
        /// The three 3D visual tool setters pass just the tool, with a tool node for the IOF forms.
        /// None of them takes ToolInfo, unlike SetTool.
        /// </summary>
        void Set3dVisualTool(Serializable<Tool> tool);
        void SetIOF3dVisualTool(Serializable<Tool> tool, string toolNode);
        void SetIOF3dVisualGlobalTool(Serializable<Tool> tool, string toolNode);
        /// <summary>
        /// This is a single-bool toggle in the style of SetLatheSpinState.
        /// </summary>
        void SetAdditiveSimulation(bool additiveSimulationOn);
    }
}
