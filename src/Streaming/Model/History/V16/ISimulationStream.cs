/*
 * Declares, in the V16 namespace, the internal call contract for a simulation stream. Its members
 * cover session start and end, scene setup (stock, fixture, workpiece, geometries, tools, holders
 * and matrices), per-move and per-operation data, end-of-data markers, view and tolerance
 * settings, and the IOF machine description with its stocks, transforms, tools and moves. As an
 * interface it imposes no call order. Every implementer must supply all members, so adding or
 * changing one signature breaks each implementation. Move, operation and machine-tree payloads
 * come from the V17, V23 and V27 namespaces, which resolve as siblings under History.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.History.V16;
using MeldeRix.Streaming.Model.History.V27;
using MeldeRix.Streaming.Model.History.V32;

namespace MeldeRix.Streaming.Model.History.V16
{
    /// <summary>
    /// Members of an interface are implicitly public, so an implementing class must either expose
    /// each one publicly or implement it explicitly through ISimulationStream.
    /// </summary>
    internal interface ISimulationStream
    {
        void StartSession(Unit units, UbvsStartupInfo startupInfo);
        /// <summary>
        /// AddStock, AddFixture and AddWorkpiece share one parameter list: an int component type, a
        /// wrapped mesh and a System.Drawing.Color. The compiler therefore cannot catch a call made
        /// to the wrong one of the three.
        /// </summary>
        void AddStock(int compType, Serializable<Meshf> mesh, Color color);
        void AddFixture(int compType, Serializable<Meshf> mesh, Color color);
        void AddWorkpiece(int compType, Serializable<Meshf> mesh, Color color);
        void AddGeometries(List<WireframeGeometry> list);
        void SetBlockDrillToolsActive(List<int> list);

        void SimulateCrash(int code);
        void SetProgressInfo(ProgressInfo progressInfo);
        void SelectEngine(bool useDexelblock);
        void SetUpfrontData(bool allowAutoAdjustPrecision);
        void SetExternalSettings(ExternalSettings externalSettings);
        void SetToolpathDisplayAttributes(Dictionary<MoveType, MoveTypeAttributes> moveTypeAttrs);
        void DefineDisplayColors(DisplayColors colors);
        /// <summary>
        /// AddMove takes its move data from the V23 namespace and its move info from V17, so a
        /// change to either of those types changes this contract too.
        /// </summary>
        void AddMove(V23.VerifyMoveData moveData, V17.MoveInfo moveInfo);
        /// <summary>
        /// The two AddPostedMove overloads differ only in the second argument, an int move index or
        /// a MoveFlags value; the static type of that argument at the call site picks which one
        /// runs.
        /// </summary>
        void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes);
        void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes);
        void SetToolChange(ToolChangeInfo toolChangeInfo);
        void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);
        void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight);
        void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);
        void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);
        /// <summary>
        /// AddOperation returns a bool for each operation, but this contract does not define what
        /// true means; check the implementing class before branching on it.
        /// </summary>
        bool AddOperation(V17.OperationInfo operationInfo);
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

        void SetMachineSimulationOperation(V17.OperationInfo op, List<ToolJobInfo> toolJobInfos, Dictionary<string, Serializable<Meshf>> meshReplacements);

        /// <summary>
        /// EndOfToolpath is the only end marker that returns a value; EndOfWelrivikData,
        /// EndOfPostedData and EndSession return void.
        /// </summary>
        bool EndOfToolpath();
        void EndOfWelrivikData();
        void EndOfPostedData();
        void EndSession(string apiLogFile);
        void ConfigureEPE(EpeInfo buildInfo);
        void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg,
                           bool isAllowedToLaunch);
        /// <summary>
        /// nMoves is a plain int, so the signature itself allows zero or negative counts; any range
        /// check belongs to the implementer.
        /// </summary>
        void IgnoreCuttingAndCollisionCheck(int nMoves);
        void SetMaxMoveLength(float value);
        void SetMaxMoveAngle(float value);
        void StopForToolInspection();
        void InvalidateCache();
        void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags);
        /// <summary>
        /// This SetView overload inserts a float virtual screen width between the up vector and the
        /// background gradient; the four-argument form below omits it.
        /// </summary>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth,
                     ColorGradient background);
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background);
        void SkipCurrentOperation();
        void SkipAllOperations();
        void EnableDebugPlayMode(bool enable);
        void DebugLog(string msg);

        void SetIOFMachineDefinition(V27.MachineTree machineTree);
        void SetIOFStocks(Dictionary<string, Serializable<Meshf>> stocks);
        /// <summary>
        /// Keys here are ArmOrTurretStockPair values, while the other IOF maps are keyed by string;
        /// as with any Dictionary, each pair maps to at most one matrix.
        /// </summary>
        void SetIOFToolpathExportTransforms(Dictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFWorkpieces(Dictionary<string, Serializable<Meshf>> workpieces);
        void AddIOFOperation(V17.OperationInfo opInfo);
        void SetIOFMounts(Dictionary<string, string> mounts);
        void SetIOFTransforms(Dictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFSpindleModes(Dictionary<string, SpindleMode> spindleModes);
        void SetIOFMeshReplacements(Dictionary<string, Serializable<Meshf>> meshReplacements);
        void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        /// <summary>
        /// SetIOFGlobalTransforms has the same parameter type as SetIOFTransforms, and
        /// SetIOFGlobalTool the same list as SetIOFTool, so only the method name separates the
        /// global calls from the others; a swapped call still compiles.
        /// </summary>
        void SetIOFGlobalTransforms(Dictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        void FinishAddingGlobalTools();
        void AddIOFMove(V17.MoveInfo moveInfo, IOFMoveAttributes attributes, List<MachineMoveSegment> segments);
        /// <summary>
        /// The WCS offset is a TransformationMatrixManagedD, while the IOF transform maps hold
        /// TransformationMatrixManaged; the compiler treats these as two distinct types.
        /// </summary>
        void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);
        void SetManualControlAxes(List<string> axisNames);
        void SetJawAxisTranslationNames(List<string> axisNames);
        void SetMachineCollisionPairsDestPath(string path);
        void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups);
        void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup);
        /// <summary>
        /// Each int key carries one StreamInfo, since a Dictionary holds each key only once.
        /// </summary>
        void SetStreamInfos(Dictionary<int, StreamInfo> streamInfos);


    }
}
