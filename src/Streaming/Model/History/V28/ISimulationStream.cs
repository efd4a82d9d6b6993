/*
 * Declares the V28 receiver contract for recorded API history. Each member is one call that a
 * history stream delivers to an implementer. Only AddOperation and EndOfToolpath return anything,
 * so almost everything flows one way into the receiver. The members group into session bounds,
 * scene and tool setup, per-move calls, end-of-data markers, view and tolerance settings, and a
 * block of IOF-prefixed calls. Move data and move attributes use types from the V30 and V32
 * namespaces, so changing those types changes what this interface accepts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using MeldeRix;
using MeldeRix.Util;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.MachineTree;

namespace MeldeRix.Streaming.Model.History.V28
{
    /// <summary>
    /// Receiver interface for API history
    /// </summary>
    public interface ISimulationStream
    {
        void StartSession(Unit units, UbvsStartupInfo startupInfo);
        /// <summary>
        /// AddStock, AddFixture and AddWorkpiece share one shape: an int component type, a
        /// Serializable&lt;Meshf&gt; mesh and a System.Drawing.Color. Only the method chosen tells
        /// the receiver which role the mesh plays.
        /// </summary>
        void AddStock(int compType, Serializable<Meshf> mesh, Color color);
        void AddFixture(int compType, Serializable<Meshf> mesh, Color color);
        void AddWorkpiece(int compType, Serializable<Meshf> mesh, Color color);
        void AddGeometries(List<WireframeGeometry> list);
        void SetBlockDrillToolsActive(List<int> list);
        void SimulateCrash(int code);
        void SetProgressInfo(ProgressInfo progressInfo);
        /// <summary>
        /// pIndex is an Optional&lt;int&gt;, so a caller can select an engine without supplying an
        /// index.
        /// </summary>
        void SelectEngine(bool useDexelblock, Optional<int> pIndex);
        void SetUpfrontData(bool allowAutoAdjustPrecision);
        void SetExternalSettings(ExternalSettings externalSettings);
        void SetToolpathDisplayAttributes(SerializableDictionary<MoveType, MoveTypeAttributes> moveTypeAttrs);
        void DefineDisplayColors(DisplayColors colors);
        /// <summary>
        /// VerifyMoveData is written with its full V30 namespace because this file has no using
        /// directive for V30.
        /// </summary>
        void AddMove(MeldeRix.Streaming.Model.History.V30.VerifyMoveData moveData, MoveInfo moveInfo);
        /// <summary>
        /// The two AddPostedMove overloads differ only in their second parameter: an int original
        /// move index or a MoveFlags value. The compiler picks the overload from the static type of
        /// that argument, and both take attributes typed from the V32 namespace.
        /// </summary>
        void AddPostedMove(List<MachineMoveSegment> segments,
                           int originalMoveIdx,
                           PostedMoveInfo postedMoveInfo,
                           V32.IOFMoveAttributes attributes,
                           ExtMoveAttributes extMoveAttributes);
        void AddPostedMove(List<MachineMoveSegment> segments,
                           MoveFlags moveFlags,
                           PostedMoveInfo postedMoveInfo,
                           V32.IOFMoveAttributes attributes,
                           ExtMoveAttributes extMoveAttributes);
        void SetToolChange(ToolChangeInfo toolChangeInfo);
        /// <summary>
        /// toolCenterCompOffset is a float, while the holder members below take double distances. A
        /// caller holding a double must cast it explicitly to pass it here.
        /// </summary>
        void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);
        void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight);
        void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);
        void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);
        bool AddOperation(OperationInfo operationInfo, Optional<MeldeRix.IColumnId[]> moveListFormat);
        /// <summary>
        /// Component, lathe, WCS and stock placement matrices all use TransformationMatrixManagedD.
        /// The IOF transform dictionaries further down use TransformationMatrixManaged, which is a
        /// different type.
        /// </summary>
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
        void SetMachineSimulationOperation(OperationId operationId, MachType machType, List<string> moveCommentHeaders, List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, Optional<MeldeRix.IColumnId[]> moveListFormat);
        /// <summary>
        /// EndOfToolpath, EndOfWelrivikData and EndOfPostedData are separate calls, so a receiver
        /// can tell which kind of data has ended.
        /// </summary>
        bool EndOfToolpath(); // returns true if the verification thread needs to be resumed
        void EndOfWelrivikData();
        void EndOfPostedData();
        void EndSession(string apiLogFile);

        void ConfigureEPE(EpeInfo buildInfo);
        /// <summary>
        /// The machine simulation start point is given as two ints, an operation index and a move
        /// index. The signature itself puts no limit on their range.
        /// </summary>
        void SetMachineSimulationStartAt(int operationIdx, int moveIdx);
        void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch,
                                    bool externalPost);
        void IgnoreCuttingAndCollisionCheck(int nMoves);
        void SetMaxMoveLength(float value);
        void SetMaxMoveAngle(float value);
        void StopForToolInspection();
        void InvalidateCache();
        void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags);
        /// <summary>
        /// The two SetView overloads differ only by virtualScreenWidth. The shorter one leaves that
        /// width out entirely.
        /// </summary>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background);
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background);
        void SkipCurrentOperation();
        void SkipAllOperations();

        void EnableDebugPlayMode(bool enable);

        void DebugLog(string msg);

        /// <summary>
        /// The IOF block starts with the machine tree, named by its full namespace. Most IOF
        /// setters after it take SerializableDictionary maps keyed by string; the export transforms
        /// are keyed by ArmOrTurretStockPair instead.
        /// </summary>
        void SetIOFMachineDefinition(MeldeRix.Streaming.Model.MachineTree.MachineTree machineTree);
        void SetIOFStocks(SerializableDictionary<string, Serializable<Meshf>> stocks);
        void SetIOFToolpathExportTransforms(SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces);
        void AddIOFOperation(OperationInfo opInfo, Optional<MeldeRix.IColumnId[]> moveListFormat);
        void SetIOFMounts(SerializableDictionary<string, string> mounts);
        void SetIOFTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFSpindleModes(SerializableDictionary<string, SpindleMode> spindleModes);
        void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements);
        void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        void SetIOFGlobalTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        /// <summary>
        /// FinishAddingGlobalTools takes no arguments. Nothing in this interface enforces calling
        /// it after the SetIOFGlobalTool calls.
        /// </summary>
        void FinishAddingGlobalTools();
        /// <summary>
        /// AddIOFMove orders its parameters differently from AddPostedMove: move info first, then
        /// attributes, then the segment list.
        /// </summary>
        void AddIOFMove(MoveInfo moveInfo, 
                        V32.IOFMoveAttributes attributes,
                        List<MachineMoveSegment> segments);
        void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);
        void SetManualControlAxes(List<string> axisNames);
        void SetJawAxisTranslationNames(List<string> axisNames);
        void SetMachineCollisionPairsDestPath(string path);
        void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups);
        void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup);
        /// <summary>
        /// SetStreamInfos is keyed by int, unlike the string-keyed IOF maps above it.
        /// </summary>
        void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos);
        void SetClonings(SerializableDictionary<string, string> clonings);
    }
}
