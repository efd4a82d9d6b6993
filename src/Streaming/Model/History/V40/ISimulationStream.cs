/*
 * Declares the calls for one simulation session, opened by StartSession and closed by EndSession.
 * The calls cover scene setup (stock, fixture and workpiece meshes, colors, tolerances and views),
 * single and batched toolpath moves, and machine-state switches. A group of IOF-prefixed setters
 * passes machine trees, named meshes, transforms and tools keyed by string ids. Data crosses the
 * boundary wrapped in Serializable, SerializableDictionary or Optional, or as lists. The interface
 * enforces no call order, so any sequencing rule belongs to implementers and callers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;
namespace MeldeRix.Streaming.Model.History.V40
{
    public interface ISimulationStream
    {
        /// <summary>
        /// This is the only member that takes a Unit, so a session's unit system can be given only
        /// here.
        /// </summary>
        void StartSession(Unit units, UbvsStartupInfo startupInfo);
        /// <summary>
        /// AddStock, AddFixture and AddWorkpiece share one signature. The method name alone tells
        /// the implementer which role the mesh plays, while compType picks the lathe component it
        /// belongs to.
        /// </summary>
        void AddStock(LatheComponents compType, Serializable<Meshf> mesh, Color color);
        void AddFixture(LatheComponents compType, Serializable<Meshf> mesh, Color color);
        void AddWorkpiece(LatheComponents compType, Serializable<Meshf> mesh, Color color);
        void AddGeometries(List<WireframeGeometry> list);
        void SetBlockDrillToolsActive(List<int> list);
        void SimulateCrash(int code);
        void SetProgressInfo(ProgressInfo progressInfo);
        void SelectEngine(bool useDexelblock, Optional<int> pIndex);
        void SetUpfrontData(bool allowAutoAdjustPrecision);
        void SetExternalSettings(ExternalSettings externalSettings);
        void SetToolpathDisplayAttributes(SerializableDictionary<MoveType, MoveTypeAttributes> moveTypeAttrs);
        void DefineDisplayColors(DisplayColors colors);
        /// <summary>
        /// This is the single-move form of FlushMoves, which takes the same two types as lists.
        /// </summary>
        void AddMove(VerifyMoveData moveData, MoveInfo moveInfo);
        /// <summary>
        /// The two AddPostedMove overloads differ only in the second parameter: an int move index
        /// here and MoveFlags in the next one. The static type of that argument decides which
        /// overload binds.
        /// </summary>
        void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes);
        void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes);
        void SetToolChange(ToolChangeInfo toolChangeInfo);
        /// <summary>
        /// SetIOFTool and SetIOFGlobalTool take the same ToolInfo and Serializable&lt;Tool&gt;
        /// pair, but they take a tool node and a target stock id in place of this compensation
        /// offset.
        /// </summary>
        void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);
        void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight);
        void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);
        void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);
        /// <summary>
        /// This returns bool, while AddIOFOperation, which takes the same parameters, returns void.
        /// Both accept an absent move list format through Optional.
        /// </summary>
        bool AddOperation(OperationInfo operationInfo, Optional<IColumnId[]> moveListFormat);
        void FlushMoves(List<VerifyMoveData> moveDatas, List<MoveInfo> moveInfos);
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
        void SetMachineSimulationOperation(OperationId operationId, MachType machType, List<string> moveCommentHeaders, List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, Optional<IColumnId[]> moveListFormat);
        bool EndOfToolpath();
        void EndOfWelrivikData();
        void EndOfPostedData();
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
        /// The two SetView overloads differ only by virtualScreenWidth. Callers that have no width
        /// use the four-argument form.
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
        /// Unlike the other IOF transform setters, this one is keyed by ArmOrTurretStockPair rather
        /// than by string.
        /// </summary>
        void SetIOFToolpathExportTransforms(SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces);
        void AddIOFOperation(OperationInfo opInfo, Optional<IColumnId[]> moveListFormat);
        void SetIOFMounts(SerializableDictionary<string, string> mounts);
        /// <summary>
        /// SetIOFTransforms and SetIOFGlobalTransforms share one dictionary type, so only the
        /// method that is called tells the two sets apart.
        /// </summary>
        void SetIOFTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFSpindleModes(SerializableDictionary<string, SpindleMode> spindleModes);
        void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements);
        void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        void SetIOFGlobalTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        /// <summary>
        /// This takes no arguments, so nothing ties it to particular SetIOFGlobalTool calls. Any
        /// grouping of those calls rests on state kept by the implementer.
        /// </summary>
        void FinishAddingGlobalTools();
        void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes, List<MachineMoveSegment> segments);
        /// <summary>
        /// This takes TransformationMatrixManagedD, the matrix type of SetWCSMatrix, while the
        /// other IOF transform setters use TransformationMatrixManaged.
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
        /// Set3dVisualTool and its two IOF forms pass only the tool. The IOF forms add a tool node,
        /// and none of the three takes ToolInfo, unlike SetTool and SetIOFTool.
        /// </summary>
        void Set3dVisualTool(Serializable<Tool> tool);
        void SetIOF3dVisualTool(Serializable<Tool> tool, string toolNode);
        void SetIOF3dVisualGlobalTool(Serializable<Tool> tool, string toolNode);
        /// <summary>
        /// This is a one-bool switch, like SetLatheSpinState and SetCenterPointToolState.
        /// </summary>
        void SetAdditiveSimulation(bool additiveSimulationOn);
    }
}
