/*
 * Lists the methods through which a simulation stream is fed: session control, component meshes,
 * tools and holders, operations, cutting and posted moves, machine state and IOF machine setup.
 * Data flows only into the implementer. AddOperation and EndOfToolpath return bool, and every
 * other member is void. Geometry, tools and matrices are wrapped in Serializable<...>, and keyed
 * data uses SerializableDictionary. Parameter types are drawn from the V27, V28, V30 and V32
 * History namespaces, and the interface imposes no call order.
 */
namespace MeldeRix.Streaming.Model.History.V27
{
using System;
using System.Collections.Generic;
using System.Drawing;

using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;


/// <summary>
/// Implementers can combine this with other ISimulationStream interfaces. A public method with an
/// identical signature implements the member in each, while a differing signature needs a separate
/// method.
/// </summary>
public interface ISimulationStream
	{
		void StartSession(Unit units, UbvsStartupInfo startupInfo);
		/// <summary>
		/// The int compType ties meshes added here to later calls such as ModifyComponentPosition
		/// and StockTransferToChuck. The interface sets no valid range.
		/// </summary>
		void AddStock(int compType, Serializable<Meshf> mesh, Color color);
		void AddFixture(int compType, Serializable<Meshf> mesh, Color color);
		void AddWorkpiece(int compType, Serializable<Meshf> mesh, Color color);
		void AddGeometries(List<WireframeGeometry> list);
		void SetBlockDrillToolsActive(List<int> list);
		void SimulateCrash(int code);
		void SetProgressInfo(ProgressInfo progressInfo);
		void SelectEngine(bool useDexelblock, Optional<int> pIndex);
		void SetUpfrontData(bool allowAutoAdjustPrecision);
		void SetExternalSettings(ExternalSettings externalSettings);
		void SetToolpathDisplayAttributes(SerializableDictionary <MoveType, MoveTypeAttributes> moveTypeAttrs);
		void DefineDisplayColors(DisplayColors colors);
		/// <summary>
		/// The relative History.V30 and History.V32 names bind through MeldeRix.Streaming.Model,
		/// not through anything declared in V27.
		/// </summary>
		void AddMove(History.V30.VerifyMoveData moveData, MoveInfo moveInfo);
		/// <summary>
		/// ExtMoveAttributes is pinned to History.V28 by qualification, so a same-named type
		/// elsewhere cannot replace it in either AddPostedMove overload.
		/// </summary>
		void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, History.V32.IOFMoveAttributes attributes, History.V28.ExtMoveAttributes extMoveAttributes);
		/// <summary>
		/// This overload differs from the previous one only by taking MoveFlags instead of an int
		/// originalMoveIdx, and the argument's type picks between them.
		/// </summary>
		void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo, History.V32.IOFMoveAttributes attributes, History.V28.ExtMoveAttributes extMoveAttributes);
		void SetToolChange(ToolChangeInfo toolChangeInfo);
		void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);
		void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight);
		void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);
		void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);
		/// <summary>
		/// The returned bool has no meaning defined here. moveListFormat is Optional and may be
		/// absent.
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
		void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
		void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
		void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition);
		void SetMachineSimulationOperation(OperationId operationId, MachType machType, List<string> moveCommentHeaders, List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, Optional<IColumnId[]> moveListFormat);
		bool EndOfToolpath();
		void EndOfWelrivikData();
		void EndOfPostedData();
		void EndSession(string apiLogFile);
		void ConfigureEPE(EpeInfo buildInfo);
		/// <summary>
		/// operationIdx and moveIdx are unconstrained ints, so range checks, if any, belong to the
		/// implementer.
		/// </summary>
		void SetMachineSimulationStartAt(int operationIdx, int moveIdx);
		void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch, bool externalPost);
		/// <summary>
		/// Zero or negative nMoves passes straight through, since the parameter is a plain int.
		/// </summary>
		void IgnoreCuttingAndCollisionCheck(int nMoves);
		void SetMaxMoveLength(float value);
		void SetMaxMoveAngle(float value);
		void StopForToolInspection();
		void InvalidateCache();
		void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags);
		void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background);
		/// <summary>
		/// This SetView omits virtualScreenWidth, and the two overloads differ in parameter count,
		/// so calls resolve unambiguously.
		/// </summary>
		void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background);
		void SkipCurrentOperation();
		void SkipAllOperations();
		void EnableDebugPlayMode(bool enable);
		void DebugLog(string msg);
		/// <summary>
		/// MachineTree is written with its full name although it lies in this same V27 namespace.
		/// The explicit path keeps the binding fixed even if lookup order changes.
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
		/// <summary>
		/// toolNode and targetStockId are plain strings; this interface does not check them against
		/// keys given to the IOF dictionaries.
		/// </summary>
		void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
		void SetIOFGlobalTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
		void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
		/// <summary>
		/// FinishAddingGlobalTools carries no data. Any requirement that it come after the
		/// SetIOFGlobalTool calls lives outside this type.
		/// </summary>
		void FinishAddingGlobalTools();
		void AddIOFMove(MoveInfo moveInfo, History.V32.IOFMoveAttributes attributes, List<MachineMoveSegment> segments);
		void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);
		void SetManualControlAxes(List<string> axisNames);
		void SetJawAxisTranslationNames(List<string> axisNames);
		void SetMachineCollisionPairsDestPath(string path);
		/// <summary>
		/// The fully qualified axis group types cannot be captured by a same-named type declared in
		/// V27 or imported by its usings.
		/// </summary>
		void SetSpindleAxisGroups(List<MeldeRix.Streaming.Model.SpindleAxisGroup> spindleAxisGroups);
		void SetArmOrTurretAxisGroups(List<MeldeRix.Streaming.Model.ArmOrTurretAxisGroup> armOrTurretAxisGroup);
		void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos);
		void SetClonings(SerializableDictionary<string, string> clonings);
	}
}
