/*
 * Defines the contract a receiver of simulation stream calls implements: session start and end,
 * stock, fixture and workpiece meshes, tools and holders, operations, moves, transforms and IOF
 * machine data. Callers push data in through void methods; only AddOperation and EndOfToolpath
 * hand a bool back. Heavy objects travel wrapped in Serializable<...>, and collections keyed by
 * string or int travel as SerializableDictionary. No call order is enforced by the type itself. It
 * also declares a start point and stop points for machine simulation.
 */
namespace MeldeRix.Streaming.Model.History.V25 {
using System.Collections.Generic;
using System.Drawing;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;

	/// <summary>
	/// An implementing class may list this interface beside other ISimulationStream interfaces. A
	/// public method with an identical signature serves all of them, while a differing one needs
	/// its own method.
	/// </summary>
	public interface ISimulationStream {
		void StartSession(Unit units, UbvsStartupInfo startupInfo);
		/// <summary>
		/// All three mesh adders key their mesh by an int component type. The same int kind is
		/// expected later by ModifyComponentPosition and StockTransferToChuck, and no valid range
		/// is declared here.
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
		void SetToolpathDisplayAttributes(SerializableDictionary<MoveType, MoveTypeAttributes> moveTypeAttrs);
		void DefineDisplayColors(DisplayColors colors);
		/// <summary>
		/// The relative names History.V30 and History.V32 bind through the enclosing
		/// MeldeRix.Streaming.Model namespace to those namespaces' types, regardless of what V25
		/// declares.
		/// </summary>
		void AddMove(History.V30.VerifyMoveData moveData, MoveInfo moveInfo);
		void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, History.V32.IOFMoveAttributes attributes);
		/// <summary>
		/// This overload takes MoveFlags where its sibling takes an int originalMoveIdx. The
		/// compiler chooses between them from the static type of that second argument.
		/// </summary>
		void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo, History.V32.IOFMoveAttributes attributes);
		void SetToolChange(ToolChangeInfo toolChangeInfo);
		void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);
		void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight);
		void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);
		void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);
		/// <summary>
		/// The bool result has no meaning fixed by this interface; implementers and callers decide
		/// it. Optional lets moveListFormat be absent.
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
		/// <summary>
		/// meshReplacements is keyed by string, the same key type the IOF mesh and transform maps
		/// use.
		/// </summary>
		void SetMachineSimulationOperation(OperationId operationId, MachType machType, List<string> moveCommentHeaders, List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, Optional<IColumnId[]> moveListFormat);
		bool EndOfToolpath();
		void EndOfWelrivikData();
		void EndOfPostedData();
		void EndSession(string apiLogFile);
		void ConfigureEPE(EpeInfo buildInfo);
		/// <summary>
		/// Takes an operation index and a move index as plain ints. Nothing here checks they are
		/// non-negative or in range.
		/// </summary>
		void SetMachineSimulationStartAt(int operationIdx, int moveIdx);
		/// <summary>
		/// Takes a List&lt;int&gt;, so several stop indices can be passed in one call. How null or
		/// an empty list is handled is up to the implementer.
		/// </summary>
		void SetMachineSimulationStopAt(List<int> moveIdx);
		void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch, bool externalPost);
		/// <summary>
		/// nMoves is an unconstrained int, so zero and negative values reach the implementer
		/// unchanged.
		/// </summary>
		void IgnoreCuttingAndCollisionCheck(int nMoves);
		void SetMaxMoveLength(float value);
		void SetMaxMoveAngle(float value);
		void StopForToolInspection();
		void InvalidateCache();
		void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags);
		void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background);
		/// <summary>
		/// Differs from the other SetView overload only by lacking virtualScreenWidth. The
		/// differing parameter counts keep overload resolution unambiguous.
		/// </summary>
		void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background);
		void SkipCurrentOperation();
		void SkipAllOperations();
		void EnableDebugPlayMode(bool enable);
		void DebugLog(string msg);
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
		/// There is no parameter linking FinishAddingGlobalTools to earlier SetIOFGlobalTool calls,
		/// so any required order lives outside this interface.
		/// </summary>
		void FinishAddingGlobalTools();
		void AddIOFMove(MoveInfo moveInfo, History.V32.IOFMoveAttributes attributes, List<MachineMoveSegment> segments);
		void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);
		void SetManualControlAxes(List<string> axisNames);
		void SetJawAxisTranslationNames(List<string> axisNames);
		void SetMachineCollisionPairsDestPath(string path);
		/// <summary>
		/// SpindleAxisGroup and ArmOrTurretAxisGroup are unqualified here. They bind to whichever
		/// same-named type name lookup finds first: V25, then its enclosing namespaces, then the
		/// imported ones.
		/// </summary>
		void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups);
		void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup);
		/// <summary>
		/// StreamInfo is fully qualified, so it stays bound to MeldeRix.Streaming.Model even if a
		/// nearer namespace adds a type of that name.
		/// </summary>
		void SetStreamInfos(SerializableDictionary<int,
			MeldeRix.Streaming.Model.StreamInfo> streamInfos);
		void SetClonings(SerializableDictionary<string, string> clonings);
	}
}
