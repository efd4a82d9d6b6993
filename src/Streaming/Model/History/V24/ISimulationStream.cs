/*
 * Declares the calls a simulation stream receiver must implement: setup, geometry, tools, moves
 * and state changes, all void except two that return bool. Data goes one way into the implementer.
 * Meshes, tools, holders and matrices arrive wrapped in Serializable<...>, info records arrive as
 * plain types, and keyed collections use SerializableDictionary. The interface enforces no call
 * order, so pairs such as StartSession/EndSession or SetIOFGlobalTool/FinishAddingGlobalTools are
 * ordered only by what callers and implementers agree on. Several parameter types come from other
 * History namespaces.
 */
namespace MeldeRix.Streaming.Model.History.V24 {
using System.Collections.Generic;
using System.Drawing;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;

	/// <summary>
	/// A class can list this interface next to other ISimulationStream interfaces. One public
	/// method whose signature matches in several of them implements the member in all of them.
	/// Signatures that differ need separate methods.
	/// </summary>
	public interface ISimulationStream {
		void StartSession(Unit units, UbvsStartupInfo startupInfo);
		/// <summary>
		/// AddStock, AddFixture and AddWorkpiece share one shape: an int component type, a wrapped
		/// mesh and a System.Drawing.Color. That int is the only link to later calls taking a
		/// component type, such as ModifyComponentPosition and StockTransferToChuck. This interface
		/// places no range on it.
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
		/// History.V30 and History.V32 resolve through the enclosing MeldeRix.Streaming.Model
		/// namespace, so these parameters bind to those namespaces' types, not to types declared in
		/// V24.
		/// </summary>
		void AddMove(History.V30.VerifyMoveData moveData, MoveInfo moveInfo);
		/// <summary>
		/// The two AddPostedMove overloads differ only in their second parameter, an int
		/// originalMoveIdx or a MoveFlags. The compiler picks the overload from that argument's
		/// type.
		/// </summary>
		void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, History.V32.IOFMoveAttributes attributes);
		void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo, History.V32.IOFMoveAttributes attributes);
		void SetToolChange(ToolChangeInfo toolChangeInfo);
		void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);
		void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight);
		void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);
		void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);
		/// <summary>
		/// AddOperation is one of only two members returning a value; EndOfToolpath is the other.
		/// What true or false means is left to implementers. moveListFormat is Optional, so a
		/// column layout may be absent.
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
		/// WCS, lathe, stock and component matrices use TransformationMatrixManagedD, while the IOF
		/// dictionaries use TransformationMatrixManaged. These are distinct types, so moving a
		/// signature from one to the other changes what callers must build.
		/// </summary>
		void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
		void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
		void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition);
		void SetMachineSimulationOperation(OperationId operationId, MachType machType, List<string> moveCommentHeaders, List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, Optional<IColumnId[]> moveListFormat);
		bool EndOfToolpath();
		void EndOfWelrivikData();
		void EndOfPostedData();
		void EndSession(string apiLogFile);
		void ConfigureEPE(EpeInfo buildInfo);
		void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch, bool externalPost);
		/// <summary>
		/// nMoves is a plain int, so nothing at this level rules out zero or negative counts.
		/// </summary>
		void IgnoreCuttingAndCollisionCheck(int nMoves);
		void SetMaxMoveLength(float value);
		void SetMaxMoveAngle(float value);
		void StopForToolInspection();
		void InvalidateCache();
		void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags);
		void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background);
		/// <summary>
		/// This SetView overload omits virtualScreenWidth. The two overloads differ in parameter
		/// count, so calls cannot resolve ambiguously between them.
		/// </summary>
		void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background);
		void SkipCurrentOperation();
		void SkipAllOperations();
		void EnableDebugPlayMode(bool enable);
		void DebugLog(string msg);
		void SetIOFMachineDefinition(MeldeRix.Streaming.Model.History.V27.MachineTree machineTree);
		/// <summary>
		/// The IOF setters take string-keyed maps. SetIOFTool and SetIOFGlobalTool take toolNode
		/// and targetStockId as plain strings, and nothing here checks them against any map's keys.
		/// </summary>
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
		/// FinishAddingGlobalTools takes no arguments. Any rule that it must follow the
		/// SetIOFGlobalTool calls is not expressed in this interface.
		/// </summary>
		void FinishAddingGlobalTools();
		void AddIOFMove(MoveInfo moveInfo, History.V32.IOFMoveAttributes attributes, List<MachineMoveSegment> segments);
		void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);
		void SetManualControlAxes(List<string> axisNames);
		void SetJawAxisTranslationNames(List<string> axisNames);
		void SetMachineCollisionPairsDestPath(string path);
		/// <summary>
		/// SpindleAxisGroup and ArmOrTurretAxisGroup are written with their full namespace, so a
		/// same-named type in V24 or in an imported namespace cannot capture these parameters.
		/// </summary>
		void SetSpindleAxisGroups(List<MeldeRix.Streaming.Model.SpindleAxisGroup> spindleAxisGroups);
		void SetArmOrTurretAxisGroups(List<MeldeRix.Streaming.Model.ArmOrTurretAxisGroup> armOrTurretAxisGroup);
		void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos);
		void SetClonings(SerializableDictionary<string, string> clonings);
	}
}
