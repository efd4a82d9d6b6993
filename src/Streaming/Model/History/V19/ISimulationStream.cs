/*
 * Declares the V19 internal simulation stream contract. Here the toolpath display attributes, the
 * mesh replacements of SetMachineSimulationOperation, the IOF stock, workpiece, export transform,
 * mount, transform, spindle mode and mesh maps, and the stream infos are all typed as
 * SerializableDictionary. Geometries, axis names, axis groups and move segments stay plain Lists.
 * SetMachineSimulationOperation takes an OperationId and a V17 MachType through the V17 alias.
 * Every implementer must supply all members, and the interface itself imposes no call order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.History.V16;
using V17 = MeldeRix.Streaming.Model.History.V17;
using V18 = MeldeRix.Streaming.Model.History.V18;
using MeldeRix.Streaming.Model.History.V32;

namespace MeldeRix.Streaming.Model.History.V19
{
    /// <summary>
    /// Members are implicitly public, and the interface is visible only inside its own assembly.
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
        /// <summary>
        /// The parameter is typed SerializableDictionary, so a caller holding a plain Dictionary
        /// must build one of this type first, unless an implicit conversion to it exists.
        /// </summary>
        void SetToolpathDisplayAttributes(SerializableDictionary<MoveType, MoveTypeAttributes> moveTypeAttrs);
        void DefineDisplayColors(DisplayColors colors);
        /// <summary>
        /// AddMove pairs a V23 VerifyMoveData with an unqualified MoveInfo, resolved through the
        /// enclosing and imported namespaces.
        /// </summary>
        void AddMove(V23.VerifyMoveData moveData, MoveInfo moveInfo);
        /// <summary>
        /// The AddPostedMove overloads differ only in the second argument, an int move index or
        /// MoveFlags, and the argument's static type selects the overload.
        /// </summary>
        void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, MeldeRix.Streaming.Model.History.V32.IOFMoveAttributes attributes);
        void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo, MeldeRix.Streaming.Model.History.V32.IOFMoveAttributes attributes);
        void SetToolChange(ToolChangeInfo toolChangeInfo);
        void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);
        void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight);
        void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);
        void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);
        /// <summary>
        /// AddOperation hands back a bool for each operation; its meaning lies with the
        /// implementing class.
        /// </summary>
        bool AddOperation(OperationInfo operationInfo);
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
        /// moveCommentHeaders and toolJobInfos are Lists, which keep order and duplicates, while
        /// meshReplacements is a SerializableDictionary holding one mesh per string key.
        /// </summary>
        void SetMachineSimulationOperation(OperationId operationId, V17.MachType machType, List<string> moveCommentHeaders, List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements);


        bool EndOfToolpath();
        void EndOfWelrivikData();
        void EndOfPostedData();
        void EndSession(string apiLogFile);
        void ConfigureEPE(EpeInfo buildInfo);
        void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg,
                           bool isAllowedToLaunch);

        /// <summary>
        /// The int count is unrestricted by the signature, so zero and negative values type-check.
        /// </summary>
        void IgnoreCuttingAndCollisionCheck(int nMoves);
        void SetMaxMoveLength(float value);
        void SetMaxMoveAngle(float value);
        void StopForToolInspection();
        void InvalidateCache();
        void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags);
        /// <summary>
        /// The five-argument SetView adds a virtual screen width before the background; the
        /// four-argument form omits it.
        /// </summary>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth,
                     ColorGradient background);
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background);
        void SkipCurrentOperation();
        void SkipAllOperations();
        void EnableDebugPlayMode(bool enable);
        void DebugLog(string msg);

        /// <summary>
        /// V27.MachineTree resolves through the enclosing History namespace, since this file has no
        /// using directive or alias for V27.
        /// </summary>
        void SetIOFMachineDefinition(V27.MachineTree machineTree);
        void SetIOFStocks(SerializableDictionary<string, Serializable<Meshf>> stocks);
        void SetIOFToolpathExportTransforms(SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces);
        void AddIOFOperation(OperationInfo opInfo);
        /// <summary>
        /// Mounts map one string to another, with each key appearing once.
        /// </summary>
        void SetIOFMounts(SerializableDictionary<string, string> mounts);
        void SetIOFTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFSpindleModes(SerializableDictionary<string, SpindleMode> spindleModes);
        void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements);
        void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        /// <summary>
        /// SetIOFGlobalTransforms shares its parameter type with SetIOFTransforms, so a call to the
        /// wrong one still compiles.
        /// </summary>
        void SetIOFGlobalTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        void FinishAddingGlobalTools();
        /// <summary>
        /// AddIOFMove keeps MoveInfo, attributes and segments in that order, with the segment list
        /// last, unlike AddPostedMove.
        /// </summary>
        void AddIOFMove(MoveInfo moveInfo, MeldeRix.Streaming.Model.History.V32.IOFMoveAttributes attributes, List<MachineMoveSegment> segments);
        void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);
        /// <summary>
        /// Axis names arrive as Lists, so their order and any duplicates are passed through
        /// unchanged.
        /// </summary>
        void SetManualControlAxes(List<string> axisNames);
        void SetJawAxisTranslationNames(List<string> axisNames);
        void SetMachineCollisionPairsDestPath(string path);
        void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups);
        void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup);
        /// <summary>
        /// Stream infos use a SerializableDictionary keyed by int, one StreamInfo per key.
        /// </summary>
        void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos);

    }
}
