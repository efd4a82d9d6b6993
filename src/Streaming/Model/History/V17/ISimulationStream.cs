/*
 * Defines three data-contract enums in the V17 namespace: cutter compensation direction, machine
 * movement type and cutter compensation type. It also declares an internal simulation stream
 * interface whose move and operation parameters use this namespace's own MoveInfo and
 * OperationInfo. The enums carry DataContract and EnumMember attributes so they can pass through
 * the DataContractSerializer. The interface is a compile-time contract only: it lists session,
 * scene, move, machine and IOF calls without imposing any order on them. VerifyMoveData and
 * MachineTree come from the V23 and V27 namespaces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.History.V27;
using MeldeRix.Streaming.Model.History.V32;

namespace MeldeRix.Streaming.Model.History.V17
{
    /// <summary>
    /// With EnumMember and no explicit Value, DataContractSerializer writes each member by its
    /// name. Renaming a member therefore changes the serialized form, even though the underlying
    /// ints 0, 1 and 2 stay the same.
    /// </summary>
    [DataContract(Namespace =
        "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    public enum CutterCompensationDir
    {
        /// <summary>
        /// CC_DIR_OFF is member 0 and so the default value of any uninitialized field of this type.
        /// </summary>
        [EnumMember]
        CC_DIR_OFF,
        [EnumMember]
        CC_DIR_LEFT,
        [EnumMember]
        CC_DIR_RIGHT
    }

    /// <summary>
    /// Unqualified MoveInfo and OperationInfo inside this namespace bind to types declared in V17
    /// itself, because enclosing namespaces are searched before the file's using directives.
    /// </summary>
    internal interface ISimulationStream
    {
        void StartSession(Unit units, UbvsStartupInfo startupInfo);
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
        /// Each move arrives as a single call carrying both the V23 VerifyMoveData and this
        /// namespace's MoveInfo.
        /// </summary>
        void AddMove(V23.VerifyMoveData moveData, MoveInfo moveInfo);
        /// <summary>
        /// The attributes parameter is written with its full V32 name, which fixes it to that
        /// namespace's IOFMoveAttributes regardless of what the using directives bring in.
        /// </summary>
        void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, MeldeRix.Streaming.Model.History.V32.IOFMoveAttributes attributes);
        void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo, MeldeRix.Streaming.Model.History.V32.IOFMoveAttributes attributes);
        void SetToolChange(ToolChangeInfo toolChangeInfo);

        void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);

        /// <summary>
        /// xyHeight and uvHeight are adjacent doubles, so passing them in swapped order compiles
        /// without complaint.
        /// </summary>
        void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile,
                           bool useWireLowerHolder, double xyHeight, double uvHeight);

        /// <summary>
        /// toolUpRetractDistance and blockDrillHolderZOffset are adjacent doubles as well, with the
        /// Color last; keep the positional order when calling.
        /// </summary>
        void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile,
                                 double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);
        void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);

        /// <summary>
        /// The bool result is handed back for each operation added; its meaning is fixed by the
        /// implementing class, not by this declaration.
        /// </summary>
        bool AddOperation(OperationInfo operationInfo);

        void ModifyComponentPosition(int compType, Serializable<TransformationMatrixManagedD> rotationMatrix);
        void EndMoveComponentGroup();

        void StockTransferToChuck(int targetCompType);
        /// <summary>
        /// The chuck is identified by a plain int, the same kind of value StockTransferToChuck and
        /// the Add methods take, so nothing at compile time ties it to a real component.
        /// </summary>
        void SetClampState(int chuckComp, bool isClamping);
        void CheckForLatheCutoff(LatheCutOffKeepPartStock cutoffInfo);
        void SetLatheSpinState(bool isSpinning);

        void SetCenterPointToolState(bool isActive);
        void SetStockComplete(bool fromMasterModel);
        void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
        void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
        void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition);

        void SetMachineSimulationOperation(OperationInfo op, List<ToolJobInfo> toolJobInfos, Dictionary<string, Serializable<Meshf>> meshReplacements);

        bool EndOfToolpath();
        void EndOfWelrivikData();
        void EndOfPostedData();
        void EndSession(string apiLogFile);
        void ConfigureEPE(EpeInfo buildInfo);
        /// <summary>
        /// The two float tolerances come first, followed by a string and a bool; positional callers
        /// must keep the two floats in order, since swapping them still type-checks.
        /// </summary>
        void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg,
                           bool isAllowedToLaunch);
        void IgnoreCuttingAndCollisionCheck(int nMoves);
        void SetMaxMoveLength(float value);
        void SetMaxMoveAngle(float value);
        void StopForToolInspection();
        void InvalidateCache();
        void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags);
        /// <summary>
        /// The longer SetView overload adds a float virtual screen width before the background
        /// gradient.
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
        void SetIOFToolpathExportTransforms(Dictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFWorkpieces(Dictionary<string, Serializable<Meshf>> workpieces);
        void AddIOFOperation(OperationInfo opInfo);
        void SetIOFMounts(Dictionary<string, string> mounts);
        void SetIOFTransforms(Dictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFSpindleModes(Dictionary<string, SpindleMode> spindleModes);
        void SetIOFMeshReplacements(Dictionary<string, Serializable<Meshf>> meshReplacements);
        void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        void SetIOFGlobalTransforms(Dictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        void FinishAddingGlobalTools();
        /// <summary>
        /// AddIOFMove takes MoveInfo, then attributes, then the segment list, whereas AddPostedMove
        /// puts the segment list first.
        /// </summary>
        void AddIOFMove(MoveInfo moveInfo, MeldeRix.Streaming.Model.History.V32.IOFMoveAttributes attributes, List<MachineMoveSegment> segments);
        void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);
        void SetManualControlAxes(List<string> axisNames);
        void SetJawAxisTranslationNames(List<string> axisNames);
        void SetMachineCollisionPairsDestPath(string path);
        void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups);
        void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup);
        void SetStreamInfos(Dictionary<int, StreamInfo> streamInfos);
    }

    // Built-in supported machine movement types
    [DataContract(Namespace =
        "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    public enum MachType
    {
        /// <summary>
        /// Underlying values follow declaration order, from TABLE_TABLE_LEGACY as 0 to
        /// TABLE_TABLE_NEW as 3. Serialization uses the names, but any code casting from int
        /// depends on this order.
        /// </summary>
        [EnumMember]
        TABLE_TABLE_LEGACY,
        [EnumMember]
        HEAD_HEAD,
        [EnumMember]
        HEAD_TABLE,
        [EnumMember]
        TABLE_TABLE_NEW
    }

    /// <summary>
    /// This enum declares a different data contract namespace string from the other two enums in
    /// the file, so its serialized elements are qualified differently; changing that string would
    /// change its wire form.
    /// </summary>
    [DataContract(Namespace =
        "http://schemas.datacontract.org/2004/07/UBVS.Model.SimStreamData")]
    public enum WelrivikCutterCompensationType
    {
        /// <summary>
        /// Seven members numbered 0 to 6 in declaration order; CC_TYPE_OFF, as 0, is the default
        /// value of an uninitialized field of this type.
        /// </summary>
        [EnumMember]
        CC_TYPE_OFF,
        [EnumMember]
        CC_TYPE_CONTROL,
        [EnumMember]
        CC_TYPE_COMPUTER,
        [EnumMember]
        CC_TYPE_WEAR,
        [EnumMember]
        CC_TYPE_REVERSE_WEAR,
        [EnumMember]
        CC_TYPE_BOTH,
        [EnumMember]
        CC_TYPE_REVERSE_BOTH
    }
}
