using System;
using System.Collections.Generic;

namespace MeldeRix.Streaming.Model.History.V38 {
    /// <summary>
    /// Stream called by MainModel to tell the DLL what to do.
    /// The calls to the stream are almost 1:1 with the calls to Simulation.
    /// Simulation adds some sanity checks or guards against concurrent modification, but all
    /// actions have a direct counterpart in this stream.
    /// The stream is used to record and re-play simulation stuff so that simulation state can
    /// rewind or sync to any position in the History.
    /// The reason for this being interface is that we need to support different versions of
    /// message payloads. The recommendation is to have one implementation per version
    /// of the payloads.
    /// </summary>
    public interface ISimulationStream {
        /// <summary>
        /// Call stream.StartSession instead of Simulation.StartNewSession!
        /// </summary>
        void StartSession(MeldeRix.Unit units, UbvsStartupInfo startupInfo);
        /// <summary>
        /// Call stream.AddStock instead of Simulation.AddStock!
        /// </summary>
        void AddStock(LatheComponents compType, Serializable<Meshf> mesh, System.Drawing.Color color);
        /// <summary>
        /// Call stream.AddFixture instead of Simulation.AddFixture!
        /// </summary>
        void AddFixture(LatheComponents compType, Serializable<Meshf> mesh, System.Drawing.Color color);
        /// <summary>
        /// Call stream.AddWorkpiece instead of Simulation.AddWorkpiece!
        /// </summary>
        void AddWorkpiece(LatheComponents compType, Serializable<Meshf> mesh, System.Drawing.Color color);

        /// <summary>
        /// The wireframe geometries arrive as one List, so a single call carries the whole batch in
        /// the caller's order.
        /// </summary>
        void AddGeometries(List<WireframeGeometry> list);

        /// <summary>
        /// This takes a List of Int32 values. Their meaning and valid range are not fixed by this
        /// interface.
        /// </summary>
        void SetBlockDrillToolsActive(List<Int32> list);
        /// <summary>
        /// Call stream.SimulateCrash instead of Simulation.FireTestCrash!
        /// </summary>
        /// <param name="code"></param>
        void SimulateCrash(int code);
        /// <summary>
        /// Call stream.SetProgressInfo instead of Simulation.ProcessInfo!
        /// </summary>
        void SetProgressInfo(ProgressInfo progressInfo);

        /// <summary>
        /// Call stram.SelectEngine instead od Simulation.UseReferenceEngine!
        /// </summary>
        void SelectEngine(bool useDexelblock, MeldeRix.Util.Optional<Int32> pIndex);
        /// <summary>
        /// Call stream.SetUpfrontData instead of Simulation.SetUpfrontData!
        /// </summary>
        void SetUpfrontData(bool allowAutoAdjustPrecision);
        /// <summary>
        /// Call stream.SetExternalSettings instead of Simulation.SetExternalSimulationSettings!
        /// </summary>
        void SetExternalSettings(ExternalSettings externalSettings);
        /// <summary>
        /// Call  stream.SetToolpathDisplayAttributes instead of Simulation.SetToolpathDisplayAttributes!
        /// </summary>
        void SetToolpathDisplayAttributes(SerializableDictionary<MeldeRix.Streaming.Model.Enums.MoveType, MoveTypeAttributes> moveTypeAttrs);
        /// <summary>
        /// Call stream.DisplayColors instead of Simulation.DefineColor!
        /// </summary>
        [Obsolete("SetColors is deprecated please use ColorGradient for stock.")]
        void DefineDisplayColors(DisplayColors colors);
        /// <summary>
        /// Call stream.AddMove instead of Simulation.AddMoves!
        /// </summary>
        void AddMove(MeldeRix.Streaming.Model.History.V40.VerifyMoveData moveData, MoveInfo moveInfo);
        /// <summary>
        /// Call stream.AddPostedMove instead of Simulation.AddPostedMove(seg,idx,posted,att,extra)!
        /// </summary>
        void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo,
            IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes);
        /// <summary>
        /// Call stream.AddPostedMove instead of Simulation.AddPostedMove(seg,Move.Flags,posted,att,extra)!
        /// </summary>
        void AddPostedMove(List<MachineMoveSegment> segments, MeldeRix.Streaming.Model.Enums.MoveFlags moveFlags,
            PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes);
        /// <summary>
        /// Call stream.SetToolChange instead of Simulation.SetToolChangeParameters!
        /// </summary>
        void SetToolChange(ToolChangeInfo toolChangeInfo);
        /// <summary>
        /// Call stream.SetTool isnetad of Simulation.SetTool!
        /// </summary>
        void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);

        /// <summary>
        /// Heights are doubles here, while the tool compensation in SetTool is a float. Keep these
        /// types when implementing.
        /// </summary>
        void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder,
            double xyHeight, double uvHeight);

        /// <summary>
        /// The color is a System.Drawing.Color value, passed by value like the component colors in
        /// AddStock.
        /// </summary>
        void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile,
            double toolUpRetractDistance, double blockDrillHolderZOffset, System.Drawing.Color color);
        /// <summary>
        /// Call stream.SetLatheMatrix instead of Simulation.SetLatheMatrix!
        /// </summary>
        void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);
        /// <summary>
        /// Call stream.AddOperation instead of Simulation.AddOperation or Simulation.PrepareToolpathStart!
        /// </summary>
        bool AddOperation(OperationInfo operationInfo, MeldeRix.Util.Optional<IColumnId[]> moveListFormat);
        /// <summary>
        /// Call stream.FlushMoves instead of Simulation.FlushForNextOperation
        /// </summary>
        void FlushMoves(List<MeldeRix.Streaming.Model.History.V40.VerifyMoveData> moveDatas, List<MoveInfo> moveInfos);
        /// <summary>
        /// Call stream.ModifyComponentPosition instead of Simulation.MoveNonSting!
        /// </summary>
        void ModifyComponentPosition(LatheComponents compType, Serializable<TransformationMatrixManagedD> rotationMatrix);
        /// <summary>
        /// Call stream.EndComponentGroup instead of Simulation.EndMoveComponentGroup!
        /// </summary>
        void EndMoveComponentGroup();
        /// <summary>
        /// Call stream.StockTransferToChuck instead of Simulation.StockTransferToChuck!
        /// </summary>
        void StockTransferToChuck(LatheComponents targetCompType);
        /// <summary>
        /// Call stream.SetClickState instead of Simulation.SetClampState!
        /// </summary>
        void SetClampState(LatheComponents chuckComp, bool isClamping);
        /// <summary>
        /// Call stream.CheckForCutoff instead of Simulation.CheckForLatheCutoff!
        /// </summary>
        void CheckForLatheCutoff(LatheCutOffKeepPartStock cutoffInfo);
        /// <summary>
        /// Call stream.SetLatheSpinState instead of Simulation.SetLatheSpinState!
        /// </summary>
        void SetLatheSpinState(bool isSpinning);
        /// <summary>
        /// Call stream.SetCenterPointToolState instead of Simulation.SetCenterPoinToolState!
        /// </summary>
        void SetCenterPointToolState(bool isActive);
        /// <summary>
        /// This member has no doc comment. The flag is the only data it records.
        /// </summary>
        void SetStockComplete(bool fromMasterModel);
        /// <summary>
        /// Call stream.SetWCSMatrix instead of Simulation.SetWCSMatrix!
        /// </summary>
        void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
        /// <summary>
        /// Call stream.SetOperationWCSMatrix instead of Simulation.SetOperationWCSMatrix!
        /// </summary>
        void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix, string transformViewName);
        /// <summary>
        /// Call stream.MoveStock instead of Simulaton.MoveStock!
        /// </summary>
        void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition);
        /// <summary>
        /// Call stream.setMachineSimulationOperation instead of Simulation.SetMachineSimulationOperation!
        /// </summary>
        void SetMachineSimulationOperation(MeldeRix.Streaming.Model.OperationId operationId,
            MeldeRix.Streaming.Model.Enums.MachType machType, List<string> moveCommentHeaders,
            List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements,
            MeldeRix.Util.Optional<IColumnId[]> moveListFormat);
        /// <summary>
        /// Call stream.EndOfToolpath instead of Simulation.EndOfToolpath!
        /// </summary>
        bool EndOfToolpath();
        /// <summary>
        /// Call stream.EndOfWelrivikData instead of Simulation.EndOfWelrivikData!
        /// </summary>
        void EndOfWelrivikData();
        /// <summary>
        /// Call stream.EndOfPostedData instead of Simulation.EndOfPostedData!
        /// </summary>
        void EndOfPostedData();
        /// <summary>
        /// Call stream.EndSession instead of Simulation.EndSession!
        /// </summary>
        void EndSession(String apiLogFile);
        /// <summary>
        /// This member is marked Obsolete, so callers get a compiler warning. It is still an
        /// interface member, so every implementation must still provide it.
        /// </summary>
        [Obsolete("Removed with 2401")]
        void ConfigureEPE(EpeInfo buildInfo);
        /// <summary>
        /// Call stream.EnableMachienSimulationStart instead of Simulation.EnableMachineSimulationStart!
        /// </summary>
        void EnableMachineSimulationStart();
        /// <summary>
        /// Call stream.SetTolerances instead of Simulation.TestTolernaces!
        /// </summary>
        void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch,
            bool externalPost);
        /// <summary>
        /// Call stream.IgnoreCuttingAndCollisionCheck instead of Simulation.DebugIgnoreStockReductionAndCollsion
        /// </summary>
        void IgnoreCuttingAndCollisionCheck(int nMoves);
        /// <summary>
        /// Call stream.SetMaxMoveLength instead of Simulation.TestMaxLineLen!
        /// </summary>
        void SetMaxMoveLength(float value);
        /// <summary>
        /// Call stream.SetMaxMoveAngle instead of Simulation.TestMaxAngleDevi! 
        /// </summary>
        void SetMaxMoveAngle(float value);
        /// <summary>
        /// Call stream.StopForToolInspect instead of Simulation.StopForToolInspection!  
        /// </summary>
        void StopForToolInspection();
        /// <summary>
        /// Call stream.InvalidateCache instead of Simulation.InvalidteCache!  
        /// </summary>
        void InvalidateCache();
        /// <summary>
        /// Call stream.SetUsageMode instead of Simulation.SetUsageMode!  
        /// </summary>
        void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags);

        /// <summary>
        /// This overload includes virtualScreenWidth. A call without the width binds to the shorter
        /// overload below.
        /// </summary>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background);

        /// <summary>
        /// This overload takes no screen width. Implementations must accept both SetView shapes.
        /// </summary>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background);

        /// <summary>
        /// This member takes no arguments, so a recorded call carries only the fact that it
        /// happened.
        /// </summary>
        void SkipCurrentOperation();

        /// <summary>
        /// Call stream.SkipAllOperate instead of Simulation.SkipAll()!
        /// </summary>
        void SkipAllOperations();

        /// <summary>
        /// The enable flag covers both switching on and switching off.
        /// </summary>
        void EnableDebugPlayMode(bool enable);

        /// <summary>
        /// This takes a free-text message. Nothing in the signature limits it.
        /// </summary>
        void DebugLog(string msg);

        /// <summary>
        /// This is the machine definition call, using the fully qualified MachineTree type.
        /// </summary>
        void SetIOFMachineDefinition(MeldeRix.Streaming.Model.MachineTree.MachineTree machineTree);
        /// <summary>
        /// Stocks are keyed by String. Because this is a dictionary, a key can appear only once per
        /// call.
        /// </summary>
        void SetIOFStocks(
            SerializableDictionary<String, Serializable<Meshf>> stocks);

        /// <summary>
        /// Entries are keyed by ArmOrTurretStockPair and use the single-precision matrix type, not
        /// the D variant.
        /// </summary>
        void SetIOFToolpathExportTransforms(
            SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms);

        /// <summary>
        /// Workpieces are keyed by String, with the same shape as SetIOFStocks.
        /// </summary>
        void SetIOFWorkpieces(
            SerializableDictionary<String, Serializable<Meshf>> workpieces);

        /// <summary>
        /// This is the IOF counterpart of AddOperation, with the same parameters. It returns
        /// nothing.
        /// </summary>
        void AddIOFOperation(OperationInfo opInfo, MeldeRix.Util.Optional<IColumnId[]> moveListFormat);

        /// <summary>
        /// This maps string to string, with each key at most once per call.
        /// </summary>
        void SetIOFMounts(SerializableDictionary<string, string> mounts);

        /// <summary>
        /// Transforms are keyed by String and use single-precision matrices.
        /// </summary>
        void SetIOFTransforms(
            SerializableDictionary<String, Serializable<TransformationMatrixManaged>> transforms);

        /// <summary>
        /// This maps a String key to a SpindleMode enum value.
        /// </summary>
        void SetIOFSpindleModes(
            SerializableDictionary<String, MeldeRix.Streaming.Model.Enums.SpindleMode> spindleModes);

        /// <summary>
        /// Mesh replacements are keyed by String, with the same value type as stocks and
        /// workpieces.
        /// </summary>
        void SetIOFMeshReplacements(
            SerializableDictionary<String, Serializable<Meshf>> meshReplacements);

        /// <summary>
        /// This takes the same tool data as SetTool, plus a node and target stock id. It has no
        /// compensation offset.
        /// </summary>
        void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, String toolNode, String targetStockId);

        /// <summary>
        /// This has the same shape as SetIOFTransforms but is a separate member, recorded
        /// separately.
        /// </summary>
        void SetIOFGlobalTransforms(
            SerializableDictionary<String, Serializable<TransformationMatrixManaged>> transforms);

        /// <summary>
        /// This has the same signature as SetIOFTool, but as a separate member, so recorded calls
        /// stay distinguishable.
        /// </summary>
        void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, String toolNode, String targetStockId);

        /// <summary>
        /// This takes no arguments and marks the end of a run of SetIOFGlobalTool calls.
        /// </summary>
        void FinishAddingGlobalTools();

        /// <summary>
        /// Segments are passed as a List, so their order is kept.
        /// </summary>
        void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes, List<MachineMoveSegment> segments);


        /// <summary>
        /// This uses the double-precision matrix type, unlike the other IOF transforms.
        /// </summary>
        void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);

        /// <summary>
        /// Axis names arrive as an ordered List. Duplicates are not excluded by the type.
        /// </summary>
        void SetManualControlAxes(List<string> axisNames);

        /// <summary>
        /// This has the same shape as SetManualControlAxes but is a separate member.
        /// </summary>
        void SetJawAxisTranslationNames(List<string> axisNames);

        /// <summary>
        /// This takes a single path string.
        /// </summary>
        void SetMachineCollisionPairsDestPath(string path);

        /// <summary>
        /// Spindle axis groups are passed as an ordered List.
        /// </summary>
        void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups);

        /// <summary>
        /// Arm or turret axis groups are passed as an ordered List.
        /// </summary>
        void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup);

        /// <summary>
        /// Stream infos are keyed by Int32, one entry per key.
        /// </summary>
        void SetStreamInfos(SerializableDictionary<Int32, StreamInfo> streamInfos);

        /// <summary>
        /// This maps string to string, one value per key.
        /// </summary>
        void SetClonings(SerializableDictionary<string, string> clonings);

        /// <summary>
        /// This takes only the tool, with no node, unlike the IOF variants below.
        /// </summary>
        void Set3dVisualTool(Serializable<Tool> tool);

        /// <summary>
        /// This takes the tool plus its tool node.
        /// </summary>
        void SetIOF3dVisualTool(Serializable<Tool> tool, string toolNode);

        /// <summary>
        /// This is the global-tool counterpart of SetIOF3dVisualTool, with the same signature.
        /// </summary>
        void SetIOF3dVisualGlobalTool(Serializable<Tool> tool, string toolNode);
    }
}
