/*
 * Funnels every ISimulationStream call into one abstract Log hook, so a derived logger only
 * decides what to do with a method and its argument values. Each member passes
 * MethodBase.GetCurrentMethod(), which names the exact overload being run, followed by its own
 * arguments in declaration order. Argument index i therefore matches the method's parameter i, and
 * CheckSignature checks that match by count and by runtime type. All members are virtual, so a
 * derived logger can override a single call. AddOperation and EndOfToolpath return true after
 * logging; every other member returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;

namespace MeldeRix.Streaming
{
    /// <summary>
    /// Base of the stream loggers: every ISimulationStream call is relayed, with all its arguments
    /// in order, to Log together with the method that was called.
    /// </summary>
    public abstract class SimulationStreamLogger : ISimulationStream
    {
        /// <summary>
        /// Receives the reflected method and its argument values in parameter order. Calls with no
        /// arguments, such as EndMoveComponentGroup, arrive as an empty array. A single null
        /// argument still arrives as a one-element array holding null, because its static type is
        /// not object[].
        /// </summary>
        protected abstract void Log(MethodBase method, params object[] parameters);

        /// <summary>
        /// Throws when the arguments do not fit the parameters of the logged method.
        /// </summary>
        protected static void CheckSignature(MethodBase method, object[] parameters)
        {
            // The declared parameters of the logged method, in declaration order, paired by index
            // with the logged values below.
            ParameterInfo[] methodParams = method.GetParameters();
            // A count mismatch fails first, before any type is checked. For example, SetView with
            // five parameters logged with four values throws here.
            if (methodParams.Length != parameters.Length)
                throw new ArgumentException($"{method.Name} takes {methodParams.Length} parameters, {parameters.Length} were logged.");
            // Walks parameter and value together by index, which relies on every relay passing its
            // arguments in declaration order.
            for (int i = 0; i < methodParams.Length; ++i)
            {
                // A null value passes for any parameter type, because there is no runtime type to
                // test. Otherwise the value's runtime type must be the parameter type or derive
                // from it, so a boxed struct such as Color matches a Color parameter.
                if (parameters[i] != null && !methodParams[i].ParameterType.IsInstanceOfType(parameters[i]))
                    throw new ArgumentException($"Parameter {methodParams[i].Name} of {method.Name} is not a {methodParams[i].ParameterType.Name}.");
            }
        }

        /// <summary>
        /// Each relay below follows one pattern: call Log with the current method and the arguments
        /// in signature order. An override that changes this order would make CheckSignature fail
        /// or pair values with the wrong names.
        /// </summary>
        public virtual void StartSession(Unit units, UbvsStartupInfo startupInfo)
        {
            // GetCurrentMethod returns this base method even when a derived override calls
            // base.StartSession, so the log shows the interface member and not the override.
            Log(MethodBase.GetCurrentMethod(), units, startupInfo);
        }

        /// <summary>
        /// AddStock, AddFixture and AddWorkpiece share one signature. Only the MethodBase passed to
        /// Log tells their entries apart.
        /// </summary>
        public virtual void AddStock(LatheComponents compType, Streaming.Model.Serializable<Meshf> mesh, Color color)
        {
            Log(MethodBase.GetCurrentMethod(), compType, mesh, color);
        }

        public virtual void AddFixture(LatheComponents compType, Streaming.Model.Serializable<Meshf> mesh, Color color)
        {
            Log(MethodBase.GetCurrentMethod(), compType, mesh, color);
        }

        public virtual void AddWorkpiece(LatheComponents compType, Streaming.Model.Serializable<Meshf> mesh, Color color)
        {
            Log(MethodBase.GetCurrentMethod(), compType, mesh, color);
        }

        public virtual void AddGeometries(List<WireframeGeometry> list)
        {
            Log(MethodBase.GetCurrentMethod(), list);
        }

        public virtual void SetBlockDrillToolsActive(List<int> list)
        {
            Log(MethodBase.GetCurrentMethod(), list);
        }

        public virtual void SimulateCrash(int code)
        {
            Log(MethodBase.GetCurrentMethod(), code);
        }

        public virtual void SetProgressInfo(ProgressInfo progressInfo)
        {
            Log(MethodBase.GetCurrentMethod(), progressInfo);
        }

        /// <summary>
        /// pIndex is boxed into the argument array together with whether it holds a value, so Log
        /// sees the whole Optional and not its inner int.
        /// </summary>
        public virtual void SelectEngine(bool useDexelblock, Optional<int> pIndex)
        {
            Log(MethodBase.GetCurrentMethod(), useDexelblock, pIndex);
        }

        public virtual void SetUpfrontData(bool allowAutoAdjustPrecision)
        {
            Log(MethodBase.GetCurrentMethod(), allowAutoAdjustPrecision);
        }

        public virtual void SetExternalSettings(ExternalSettings externalSettings)
        {
            Log(MethodBase.GetCurrentMethod(), externalSettings);
        }

        public virtual void SetToolpathDisplayAttributes(SerializableDictionary<MoveType, MoveTypeAttributes> moveTypeAttrs)
        {
            Log(MethodBase.GetCurrentMethod(), moveTypeAttrs);
        }

        public virtual void DefineDisplayColors(DisplayColors colors)
        {
            Log(MethodBase.GetCurrentMethod(), colors);
        }

        public virtual void AddMove(VerifyMoveData moveData, MoveInfo moveInfo)
        {
            Log(MethodBase.GetCurrentMethod(), moveData, moveInfo);
        }

        /// <summary>
        /// This overload and the next differ only in their second parameter, an index here and
        /// MoveFlags there. GetCurrentMethod reports the overload actually run, so Log can tell the
        /// two apart by its parameter list.
        /// </summary>
        public virtual void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
        {
            Log(MethodBase.GetCurrentMethod(), segments, originalMoveIdx, postedMoveInfo, attributes, extMoveAttributes);
        }

        public virtual void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
        {
            Log(MethodBase.GetCurrentMethod(), segments, moveFlags, postedMoveInfo, attributes, extMoveAttributes);
        }

        public virtual void SetToolChange(ToolChangeInfo toolChangeInfo)
        {
            Log(MethodBase.GetCurrentMethod(), toolChangeInfo);
        }

        public virtual void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset)
        {
            Log(MethodBase.GetCurrentMethod(), toolInfo, tool, toolCenterCompOffset);
        }

        public virtual void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight)
        {
            Log(MethodBase.GetCurrentMethod(), holderAsTool, holderProfile, useWireLowerHolder, xyHeight, uvHeight);
        }

        public virtual void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color)
        {
            Log(MethodBase.GetCurrentMethod(), holder, holderProfile, toolUpRetractDistance, blockDrillHolderZOffset, color);
        }

        public virtual void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix)
        {
            Log(MethodBase.GetCurrentMethod(), matrix);
        }

        /// <summary>
        /// Logs the operation and returns true after Log completes; an exception thrown by Log
        /// propagates instead of returning.
        /// </summary>
        public virtual bool AddOperation(OperationInfo operationInfo, Optional<IColumnId[]> moveListFormat)
        {
            Log(MethodBase.GetCurrentMethod(), operationInfo, moveListFormat);
            return true;
        }

        public virtual void FlushMoves(List<VerifyMoveData> moveDatas, List<MoveInfo> moveInfos)
        {
            Log(MethodBase.GetCurrentMethod(), moveDatas, moveInfos);
        }

        public virtual void ModifyComponentPosition(LatheComponents compType, Serializable<TransformationMatrixManagedD> rotationMatrix)
        {
            Log(MethodBase.GetCurrentMethod(), compType, rotationMatrix);
        }

        /// <summary>
        /// Passes no arguments, so Log receives an empty array and CheckSignature compares a count
        /// of zero with zero.
        /// </summary>
        public virtual void EndMoveComponentGroup()
        {
            Log(MethodBase.GetCurrentMethod());
        }

        public virtual void StockTransferToChuck(LatheComponents targetCompType)
        {
            Log(MethodBase.GetCurrentMethod(), targetCompType);
        }

        public virtual void SetClampState(LatheComponents chuckComp, bool isClamping)
        {
            Log(MethodBase.GetCurrentMethod(), chuckComp, isClamping);
        }

        public virtual void CheckForLatheCutoff(LatheCutOffKeepPartStock cutoffInfo)
        {
            Log(MethodBase.GetCurrentMethod(), cutoffInfo);
        }

        public virtual void SetLatheSpinState(bool isSpinning)
        {
            Log(MethodBase.GetCurrentMethod(), isSpinning);
        }

        public virtual void SetCenterPointToolState(bool isActive)
        {
            Log(MethodBase.GetCurrentMethod(), isActive);
        }

        public virtual void SetStockComplete(bool fromMasterModel)
        {
            Log(MethodBase.GetCurrentMethod(), fromMasterModel);
        }

        public virtual void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix)
        {
            Log(MethodBase.GetCurrentMethod(), wcsMatrix);
        }

        public virtual void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix, string transformViewName)
        {
            Log(MethodBase.GetCurrentMethod(), wcsMatrix, transformViewName);
        }

        public virtual void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition)
        {
            Log(MethodBase.GetCurrentMethod(), stockPosition);
        }

        public virtual void SetMachineSimulationOperation(OperationId operationId, MachType machType, List<string> moveCommentHeaders, List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, Optional<IColumnId[]> moveListFormat)
        {
            Log(MethodBase.GetCurrentMethod(), operationId, machType, moveCommentHeaders, toolJobInfos, meshReplacements, moveListFormat);
        }

        /// <summary>
        /// Like AddOperation, it returns true once Log has run; the return value does not depend on
        /// what was logged.
        /// </summary>
        public virtual bool EndOfToolpath()
        {
            Log(MethodBase.GetCurrentMethod());
            return true;
        }

        public virtual void EndOfWelrivikData()
        {
            Log(MethodBase.GetCurrentMethod());
        }

        public virtual void EndOfPostedData()
        {
            Log(MethodBase.GetCurrentMethod());
        }

        public virtual void EndSession(string apiLogFile)
        {
            Log(MethodBase.GetCurrentMethod(), apiLogFile);
        }

        public virtual void ConfigureEPE(EpeInfo buildInfo)
        {
            Log(MethodBase.GetCurrentMethod(), buildInfo);
        }

        public virtual void EnableMachineSimulationStart()
        {
            Log(MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// The five values are relayed in signature order, so a derived logger that pairs them with
        /// GetParameters sees poligonizationTolerance first and externalPost last.
        /// </summary>
        public virtual void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch, bool externalPost)
        {
            Log(MethodBase.GetCurrentMethod(), poligonizationTolerance, meshTolerance, thirdTabMsg, isAllowedToLaunch, externalPost);
        }

        public virtual void IgnoreCuttingAndCollisionCheck(int nMoves)
        {
            Log(MethodBase.GetCurrentMethod(), nMoves);
        }

        public virtual void SetMaxMoveLength(float value)
        {
            Log(MethodBase.GetCurrentMethod(), value);
        }

        public virtual void SetMaxMoveAngle(float value)
        {
            Log(MethodBase.GetCurrentMethod(), value);
        }

        public virtual void StopForToolInspection()
        {
            Log(MethodBase.GetCurrentMethod());
        }

        public virtual void InvalidateCache()
        {
            Log(MethodBase.GetCurrentMethod());
        }

        public virtual void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags)
        {
            Log(MethodBase.GetCurrentMethod(), startupModel, allowTabsFlags);
        }

        /// <summary>
        /// This overload carries virtualScreenWidth as its fourth argument; the overload below has
        /// four parameters, with background fourth. The two are kept apart only by the MethodBase
        /// each one passes.
        /// </summary>
        public virtual void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background)
        {
            Log(MethodBase.GetCurrentMethod(), eye, cnt, up, virtualScreenWidth, background);
        }

        public virtual void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background)
        {
            Log(MethodBase.GetCurrentMethod(), eye, cnt, up, background);
        }

        public virtual void SkipCurrentOperation()
        {
            Log(MethodBase.GetCurrentMethod());
        }

        public virtual void SkipAllOperations()
        {
            Log(MethodBase.GetCurrentMethod());
        }

        public virtual void EnableDebugPlayMode(bool enable)
        {
            Log(MethodBase.GetCurrentMethod(), enable);
        }

        /// <summary>
        /// A null msg is still logged as one null element, and CheckSignature accepts it because
        /// null skips the type test.
        /// </summary>
        public virtual void DebugLog(string msg)
        {
            Log(MethodBase.GetCurrentMethod(), msg);
        }

        public virtual void SetIOFMachineDefinition(MeldeRix.Streaming.Model.MachineTree.MachineTree machineTree)
        {
            Log(MethodBase.GetCurrentMethod(), machineTree);
        }

        public virtual void SetIOFStocks(SerializableDictionary<string, Serializable<Meshf>> stocks)
        {
            Log(MethodBase.GetCurrentMethod(), stocks);
        }

        public virtual void SetIOFToolpathExportTransforms(SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms)
        {
            Log(MethodBase.GetCurrentMethod(), transforms);
        }

        public virtual void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces)
        {
            Log(MethodBase.GetCurrentMethod(), workpieces);
        }

        public virtual void AddIOFOperation(OperationInfo opInfo, Optional<IColumnId[]> moveListFormat)
        {
            Log(MethodBase.GetCurrentMethod(), opInfo, moveListFormat);
        }

        public virtual void SetIOFMounts(SerializableDictionary<string, string> mounts)
        {
            Log(MethodBase.GetCurrentMethod(), mounts);
        }

        public virtual void SetIOFTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms)
        {
            Log(MethodBase.GetCurrentMethod(), transforms);
        }

        public virtual void SetIOFSpindleModes(SerializableDictionary<string, SpindleMode> spindleModes)
        {
            Log(MethodBase.GetCurrentMethod(), spindleModes);
        }

        public virtual void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements)
        {
            Log(MethodBase.GetCurrentMethod(), meshReplacements);
        }

        /// <summary>
        /// SetIOFTool and SetIOFGlobalTool share one signature, so as with the Add methods above
        /// only the logged method separates their entries.
        /// </summary>
        public virtual void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId)
        {
            Log(MethodBase.GetCurrentMethod(), toolInfo, tool, toolNode, targetStockId);
        }

        public virtual void SetIOFGlobalTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms)
        {
            Log(MethodBase.GetCurrentMethod(), transforms);
        }

        public virtual void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId)
        {
            Log(MethodBase.GetCurrentMethod(), toolInfo, tool, toolNode, targetStockId);
        }

        public virtual void FinishAddingGlobalTools()
        {
            Log(MethodBase.GetCurrentMethod());
        }

        public virtual void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes, List<MachineMoveSegment> segments)
        {
            Log(MethodBase.GetCurrentMethod(), moveInfo, attributes, segments);
        }

        public virtual void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix)
        {
            Log(MethodBase.GetCurrentMethod(), iofWcsOffsetMatrix);
        }

        public virtual void SetManualControlAxes(List<string> axisNames)
        {
            Log(MethodBase.GetCurrentMethod(), axisNames);
        }

        public virtual void SetJawAxisTranslationNames(List<string> axisNames)
        {
            Log(MethodBase.GetCurrentMethod(), axisNames);
        }

        public virtual void SetMachineCollisionPairsDestPath(string path)
        {
            Log(MethodBase.GetCurrentMethod(), path);
        }

        public virtual void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups)
        {
            Log(MethodBase.GetCurrentMethod(), spindleAxisGroups);
        }

        public virtual void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup)
        {
            Log(MethodBase.GetCurrentMethod(), armOrTurretAxisGroup);
        }

        public virtual void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos)
        {
            Log(MethodBase.GetCurrentMethod(), streamInfos);
        }

        public virtual void SetClonings(SerializableDictionary<string, string> clonings)
        {
            Log(MethodBase.GetCurrentMethod(), clonings);
        }

        public virtual void Set3dVisualTool(Serializable<Tool> tool)
        {
            Log(MethodBase.GetCurrentMethod(), tool);
        }

        public virtual void SetIOF3dVisualTool(Serializable<Tool> tool, string toolNode)
        {
            Log(MethodBase.GetCurrentMethod(), tool, toolNode);
        }

        public virtual void SetIOF3dVisualGlobalTool(Serializable<Tool> tool, string toolNode)
        {
            Log(MethodBase.GetCurrentMethod(), tool, toolNode);
        }

        /// <summary>
        /// The five lists are logged as five separate values. Nothing here checks that they have
        /// the same length or line up element by element.
        /// </summary>
        public virtual void FlushAllPostedMoves(List<List<MachineMoveSegment>> segments, List<int> originalMoveIndex, List<PostedMoveInfo> postedMoveInfos, List<IOFMoveAttributes> attributes, List<ExtMoveAttributes> extMoveAttributes)
        {
            Log(MethodBase.GetCurrentMethod(), segments, originalMoveIndex, postedMoveInfos, attributes, extMoveAttributes);
        }

        /// <summary>
        /// Has the same shape as FlushAllPostedMoves, with List&lt;MoveFlags&gt; in place of the
        /// original move indexes, mirroring the two AddPostedMove overloads.
        /// </summary>
        public virtual void FlushAllExtPostedMoves(List<List<MachineMoveSegment>> segments, List<MoveFlags> moveFlags, List<PostedMoveInfo> postedMoveInfos, List<IOFMoveAttributes> attributes, List<ExtMoveAttributes> extMoveAttributes)
        {
            Log(MethodBase.GetCurrentMethod(), segments, moveFlags, postedMoveInfos, attributes, extMoveAttributes);
        }

        public virtual void SetAdditiveSimulation(bool additiveSimulationOn)
        {
            Log(MethodBase.GetCurrentMethod(), additiveSimulationOn);
        }

        /// <summary>
        /// The value is logged under the parameter name additiveSimulationOn, and CheckSignature
        /// uses that name in any type-mismatch message for this method.
        /// </summary>
        public virtual void SetLegacyArcs(bool additiveSimulationOn)
        {
            Log(MethodBase.GetCurrentMethod(), additiveSimulationOn);
        }
    }
}
