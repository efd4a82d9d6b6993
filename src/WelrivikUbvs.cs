using MeldeRix.AbstractRendering;
using MeldeRix.Simulations;
using MeldeRix.SimulationSettings;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using MeldeRix.WrappingClasses.HelperInterfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using MachineTree = MeldeRix.Streaming.Model.MachineTree.MachineTree;

namespace MeldeRix
{
	/// <summary>
	/// The plug-in's start: receives the host's session through ISimulationStream and keeps what
	/// each call brings in <see cref="DataProvider"/> (and its IOFData), recording every call in
	/// DataProvider.ApiLog. StartSession begins a new DataProvider; the previous session's calls
	/// stay as the cache AddOperation answers from.
	/// </summary>
	public class WelrivikUbvs : ISimulationStream
	{
		private readonly IWelrivikUbvsEventListener listener;
		private readonly INativeEngineAccessor nativeEngineAccessor = new NativeEngineAccessor();
		private readonly ISimulationSettingsProviderHelper settingsHelper = new SimulationSettingsProviderHelper();

		/// <summary>
		/// Calls of the previous session; an operation found there is not streamed again.
		/// </summary>
		private CachedSimulation cachedSession;

		/// <summary>
		/// Whether a session is open (from StartSession to EndSession).
		/// </summary>
		private bool sessionOpen;

		/// <summary>
		/// SetLegacyArcs that came while no session was open (the adapters of older logs send it
		/// before StartSession): the session that follows takes it.
		/// </summary>
		private bool? nextLegacyArcs;

		// State the next verify operation and move take, as the calls before them set it.
		private int nextToolId;
		private ToolWithMetaData currentTool;
		private Optional<ToolChangeInfo> toolChange;
		private VerifierStockSpindleMode stockSpindleMode;
		private TransformationMatrixManaged operationWcs;
		private Optional<string> transformViewName;
		/// <summary>
		/// Moves share these objects until a call replaces them, so VerifyMoveInterpolator finds
		/// consecutive moves kinematically compatible by reference.
		/// </summary>
		private IDictionary<LatheComponents, TransformationMatrixManaged> machinePosition;
		private TransformationMatrixManaged latheMatrix;
		private TransformationMatrixManaged wcsMatrix;
		/// <summary>
		/// The component group ModifyComponentPosition calls are building; it becomes the machine
		/// position at EndMoveComponentGroup.
		/// </summary>
		private Dictionary<LatheComponents, TransformationMatrixManaged> movedComponents;
		private List<int> activeBlockDrills;
		private bool useCenterPoint;
		private bool isLeftClampEngaged;
		private bool isRightClampEngaged;
		private bool performClampCheck;
		private Optional<LatheCutOffKeepPartStock> cutoff;
		private int movesToIgnore;
		private bool stopForToolInspection;

		// The verify operation whose moves the current machine operation posts.
		private VerifyOperation postedOperation;

		// What the next IOF operation takes, by machine node name.
		private Dictionary<string, ToolJob> iofTools;
		private Dictionary<string, string> iofMounts;
		private Dictionary<string, TransformationMatrixManaged> iofTransforms;
		private Dictionary<string, SpindleMode> iofSpindleModes;
		private Dictionary<string, Meshf> iofMeshReplacements;

		private Dictionary<string, string> clonings;
		private bool machineCalculatorsStarted;

		public WelrivikUbvs(IWelrivikUbvsEventListener listener)
		{
			this.listener = listener;
			// Errors of background work (move length walkers, queues) reach the host's log.
			ExceptionHandler.GlobalInstance.ExceptionCaught += (sender, exception) => this.listener.LogInfo(exception.ToString());
		}

		/// <summary>
		/// The session's data; null before the first StartSession.
		/// </summary>
		public DataProvider DataProvider { get; private set; }

		private void Log(MethodBase method, params object[] parameters)
		{
			DataProvider.ApiLog.AddCachedCall(method, parameters);
		}

		private SimulationSettings.SimulationSettings Settings => DataProvider.Settings.Instance;

		private void SettingsChanged()
		{
			DataProvider.Settings.FireSimulationSettingsChanged(EventArgs.Empty);
		}

		#region Session

		public void StartSession(Unit units, UbvsStartupInfo startupInfo)
		{
			cachedSession = startupInfo.clearCachedOperations ? null : DataProvider?.ApiLog;
			DataProvider?.Dispose();

			DataProvider = new DataProvider(nativeEngineAccessor)
			{
				Units = units,
				CustomStartupInfo = startupInfo,
				Settings = new SimulationSettingsProvider(units) { Helper = settingsHelper },
			};
			DataProvider.Settings.Instance = settingsHelper.CreateDefaults(units);
			if (startupInfo is WelrivikStartupInfo welrivikStartupInfo && welrivikStartupInfo.PathInfo != null)
			{
				LoadSettings(welrivikStartupInfo.PathInfo);
			}
			Log(MethodBase.GetCurrentMethod(), units, startupInfo);

			nextToolId = 0;
			currentTool = null;
			toolChange = Optional.None<ToolChangeInfo>();
			stockSpindleMode = VerifierStockSpindleMode.AUTOMATIC;
			operationWcs = new TransformationMatrixManaged();
			transformViewName = Optional.None<string>();
			machinePosition = ((LatheComponents[])Enum.GetValues(typeof(LatheComponents)))
				.ToDictionary(x => x, x => new TransformationMatrixManaged());
			latheMatrix = new TransformationMatrixManaged();
			wcsMatrix = operationWcs;
			movedComponents = null;
			activeBlockDrills = new List<int>();
			useCenterPoint = false;
			isLeftClampEngaged = false;
			isRightClampEngaged = false;
			performClampCheck = false;
			cutoff = Optional.None<LatheCutOffKeepPartStock>();
			movesToIgnore = 0;
			stopForToolInspection = false;
			postedOperation = null;
			NewIOFOperationData();
			clonings = null;
			machineCalculatorsStarted = false;
			sessionOpen = true;
			if (nextLegacyArcs.HasValue)
			{
				SetLegacyArcs(nextLegacyArcs.Value);
				nextLegacyArcs = null;
			}

			listener.FireOnOpen();
		}

		/// <summary>
		/// Completes what is still open, writes the session's calls to apiLogFile when one is
		/// given, and closes.
		/// </summary>
		public void EndSession(string apiLogFile)
		{
			Log(MethodBase.GetCurrentMethod(), apiLogFile);
			sessionOpen = false;
			CompleteVerifyOperations();
			CompleteMachineOperations();
			if (apiLogFile != null)
			{
				using (var stream = File.Create(apiLogFile))
				{
					// The recorded EndSession is the last call; the writer closes the stream there.
					DataProvider.ApiLog.Process(new ApiLogWriter(stream));
				}
				listener.FireOnDumpFinished();
			}
			CloseWindow();
			listener.FireOnClose();
		}

		/// <summary>
		/// The host's settings file overrides the defaults; with CreateXmlFile a missing one is
		/// written with them.
		/// </summary>
		private void LoadSettings(WelrivikPathInfo pathInfo)
		{
			string path = Path.Combine(pathInfo.PathToXmlSettings, WelrivikPathInfo.XmlSettingsFileName);
			if (File.Exists(path))
			{
				using (var reader = new StreamReader(path))
				{
					DataProvider.Settings.Deserialize(reader);
				}
			}
			else if (pathInfo.CreateXmlFile)
			{
				using (var writer = new StreamWriter(path))
				{
					DataProvider.Settings.Serialize(writer);
				}
			}
		}

		/// <summary>
		/// Sent once the session's data is complete (after the End calls).
		/// </summary>
		public void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags)
		{
			Log(MethodBase.GetCurrentMethod(), startupModel, allowTabsFlags);
			RunSession(startupModel, allowTabsFlags);
		}

		/// <summary>
		/// The session's data is complete here: creates the usage mode's simulation, runs it to
		/// the end and opens the window on it.
		/// </summary>
		private void RunSession(SimulationType startupModel, SimulationTypes allowTabsFlags)
		{
			CloseWindow();
			Simulation?.Dispose();
			Simulation = CreateSimulation(startupModel, new SimStreamParameterAdapter(DataProvider));
			Simulation.Report += (sender, e) => listener.LogInfo(e.ReportItem.ToDebugString());
			Simulation.SignalEvent += (sender, e) => listener.SignalEvent(Simulation.GetCategory(), e.Message);
			Simulation.InitializeSimulation(false);
			Simulation.InitializeTargets();
			if (Simulation.IsAutoStartEnabled)
			{
				RunToEnd();
			}
			OpenWindow();
			listener.FireOnEndOfProcessing();
		}

		/// <summary>
		/// The simulation of the session's usage mode, created by SetUsageMode.
		/// </summary>
		public Simulation Simulation { get; private set; }

		/// <summary>
		/// The window showing the simulation, opened by SetUsageMode and closed by EndSession; null
		/// while there is none.
		/// </summary>
		public SimulationWindow Window { get; private set; }

		/// <summary>
		/// Opens the window on the session's simulation and hands the host its view handler.
		/// Headless users override it to open none.
		/// </summary>
		protected virtual void OpenWindow()
		{
			Window = SimulationWindow.Open(DataProvider, Simulation, listener);
			listener.SetUpdateViewFromWelrivikCallback(Window);
		}

		private void CloseWindow()
		{
			Window?.CloseWindow();
			Window = null;
		}

		/// <summary>
		/// IOF sessions run on the IOF simulation; otherwise the usage mode picks the simulation.
		/// </summary>
		private Simulation CreateSimulation(SimulationType startupModel, ISimStreamParameterAdapter parameters)
		{
			var expensiveComputationHandler = new ExpensiveComputationHandler();
			if (DataProvider.IOFFlavour)
			{
				return new IOFSimulation(DataProvider, parameters, expensiveComputationHandler, startupModel,
				                         new InterpolationUtilsProvider(), nativeEngineAccessor);
			}
			switch (startupModel)
			{
				case SimulationType.Verify:
					return new VerificationSimulation(DataProvider, parameters, expensiveComputationHandler,
					                                  new NativeVerifyMoveFunctions(), new VertexDataConverter());
				case SimulationType.MachineSimulation:
					return new MachineSimulation(DataProvider, parameters, expensiveComputationHandler, startupModel,
					                             new InterpolationUtilsProvider(), nativeEngineAccessor);
				default:
					return new CollisionCheckingSimulation(DataProvider, parameters, expensiveComputationHandler,
					                                       startupModel, new NativeVerifyMoveFunctions());
			}
		}

		/// <summary>
		/// Steps the simulation through every move from its current position to the last one.
		/// </summary>
		private void RunToEnd()
		{
			Simulation.OnSimulationStarting();
			Optional<SimulationPosition> next = Simulation.CurrentPosition == null
				? SimulationPosition.FromIndex(Simulation.Operations, 0)
				: Simulation.CurrentPosition.Next();
			while (next.HasValue)
			{
				Simulation.NextStep(next.Value, false);
				next = Simulation.CurrentPosition.Next();
			}
			Simulation.Flush();
			Simulation.OnSimulationStopped();
		}

		public void InvalidateCache()
		{
			Log(MethodBase.GetCurrentMethod());
			cachedSession = null;
		}

		public void SimulateCrash(int code)
		{
			Log(MethodBase.GetCurrentMethod(), code);
			throw new InvalidOperationException("Simulated crash " + code);
		}

		public void DebugLog(string msg)
		{
			Log(MethodBase.GetCurrentMethod(), msg);
			DebugWin.WriteLine(this, msg);
		}

		public void EnableDebugPlayMode(bool enable)
		{
			Log(MethodBase.GetCurrentMethod(), enable);
			DataProvider.IsDebugPlayModeEnabled = enable;
		}

		public void SetProgressInfo(ProgressInfo progressInfo)
		{
			Log(MethodBase.GetCurrentMethod(), progressInfo);
			DataProvider.ProgressInf = progressInfo;
		}

		public void ConfigureEPE(EpeInfo buildInfo)
		{
			Log(MethodBase.GetCurrentMethod(), buildInfo);
		}

		public void EnableMachineSimulationStart()
		{
			Log(MethodBase.GetCurrentMethod());
			DataProvider.MachineSimulationStartEnabled = true;
		}

		/// <summary>
		/// Only logged: the simulation runs to its end within SetUsageMode, so no operation is left
		/// to skip.
		/// </summary>
		public void SkipCurrentOperation()
		{
			Log(MethodBase.GetCurrentMethod());
		}

		/// <summary>
		/// Only logged: the simulation runs to its end within SetUsageMode, so no operation is left
		/// to skip.
		/// </summary>
		public void SkipAllOperations()
		{
			Log(MethodBase.GetCurrentMethod());
		}

		#endregion

		#region Scene

		public void AddStock(LatheComponents compType, Serializable<Meshf> mesh, Color color)
		{
			Log(MethodBase.GetCurrentMethod(), compType, mesh, color);
			DataProvider.Kinematics.AddStock(compType, mesh.Value);
			DataProvider.StockAndFixtureColors[compType] = color;
		}

		public void AddFixture(LatheComponents compType, Serializable<Meshf> mesh, Color color)
		{
			Log(MethodBase.GetCurrentMethod(), compType, mesh, color);
			DataProvider.Kinematics.AddFixture(compType, mesh.Value);
			DataProvider.StockAndFixtureColors[compType] = color;
		}

		public void AddWorkpiece(LatheComponents compType, Serializable<Meshf> mesh, Color color)
		{
			Log(MethodBase.GetCurrentMethod(), compType, mesh, color);
			DataProvider.Kinematics.AddWorkpiece(compType, mesh.Value);
			DataProvider.WorkpieceColors[compType] = color;
		}

		public void AddGeometries(List<WireframeGeometry> list)
		{
			Log(MethodBase.GetCurrentMethod(), list);
			DataProvider.Geometries.AddRange(list);
		}

		public void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition)
		{
			Log(MethodBase.GetCurrentMethod(), stockPosition);
			DataProvider.DefaultStockPosition = stockPosition.Value;
		}

		public void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background)
		{
			Log(MethodBase.GetCurrentMethod(), eye, cnt, up, virtualScreenWidth, background);
			DataProvider.SceneView.VirtualScreenWidth = virtualScreenWidth;
			SetSceneView(eye, cnt, up, background);
		}

		/// <summary>
		/// Leaves the virtual screen width as it is.
		/// </summary>
		public void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background)
		{
			Log(MethodBase.GetCurrentMethod(), eye, cnt, up, background);
			SetSceneView(eye, cnt, up, background);
		}

		private void SetSceneView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background)
		{
			DataProvider.SceneView.Eye = eye;
			DataProvider.SceneView.Center = cnt;
			DataProvider.SceneView.Up = up;
			DataProvider.BackgroundColorGradient = new UBVSColorGradient(
				UBVSColorGradient.CastColorGradientToUBVS(background.Type), background.StartColor, background.EndColor);
		}

		#endregion

		#region Settings

		public void SetExternalSettings(ExternalSettings externalSettings)
		{
			Log(MethodBase.GetCurrentMethod(), externalSettings);
			Settings.VerifySettings.TrueThreadCutting = externalSettings.TrueThreadMode;
			Settings.BackplotSettings.advancedToolpathDisplay = externalSettings.AdvancedToolPathDisplay;
			SettingsChanged();
		}

		public void DefineDisplayColors(DisplayColors colors)
		{
			Log(MethodBase.GetCurrentMethod(), colors);
			Settings.RenderingSettings.CollisionColor = (DrawingColorWrapper)colors.collisionColor;
			Settings.RenderingSettings.SectionPlaneColor = (DrawingColorWrapper)colors.sectionPlaneColor;
			SettingsChanged();
		}

		public void SetToolpathDisplayAttributes(SerializableDictionary<MoveType, MoveTypeAttributes> moveTypeAttrs)
		{
			Log(MethodBase.GetCurrentMethod(), moveTypeAttrs);
			DataProvider.ToolpathDisplayAttributes = moveTypeAttrs;
			DataProvider.Settings.FireToolpathSettingsChanged();
		}

		/// <summary>
		/// The polygonization tolerance samples tool and holder profiles and arcs, the mesh
		/// tolerance the stock and workpiece meshes. Both are in the session's units.
		/// </summary>
		public void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch, bool externalPost)
		{
			Log(MethodBase.GetCurrentMethod(), poligonizationTolerance, meshTolerance, thirdTabMsg, isAllowedToLaunch, externalPost);
			// The restricted tolerances change only when the host allows it.
			if (isAllowedToLaunch)
			{
				TolerancesSet tolerances = Settings.Tolerances;
				tolerances.ToolMeshProfileTolerance = poligonizationTolerance;
				tolerances.CollisionCheckerToolProfileTolerance = poligonizationTolerance;
				tolerances.CollisionCheckerHolderToolProfileTolerance = poligonizationTolerance;
				tolerances.ArcInterpolationTolerance = poligonizationTolerance;
				tolerances.InitialStockToleranceReadOnly = meshTolerance;
				tolerances.LatheCutOffTolerance = meshTolerance;
			}
			DataProvider.ExternalPost = externalPost;
			SettingsChanged();
		}

		public void SelectEngine(bool useDexelblock, Optional<int> pIndex)
		{
			Log(MethodBase.GetCurrentMethod(), useDexelblock, pIndex);
			Settings.VerifySettings.DataModel = useDexelblock ? WorkpieceRepresentation.Voxelbased : WorkpieceRepresentation.CE_MESH;
			pIndex.Match(x => Settings.VerifySettings.PrecisionIndex = x);
			SettingsChanged();
		}

		public void SetUpfrontData(bool allowAutoAdjustPrecision)
		{
			Log(MethodBase.GetCurrentMethod(), allowAutoAdjustPrecision);
			Settings.VerifySettings.AllowAutoAdjustPrecision = allowAutoAdjustPrecision;
			SettingsChanged();
		}

		#endregion

		#region Tools

		public void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset)
		{
			Log(MethodBase.GetCurrentMethod(), toolInfo, tool, toolCenterCompOffset);
			if (toolInfo.AggregateToolType == AggregateToolTypes.BlockDrill)
			{
				// The drills of a block come one by one; a drill index the block already has
				// starts the next block.
				if (currentTool == null || currentTool.Type != UBVSToolType.BlockDrill || currentTool.BlockDrillTools.ContainsKey(toolInfo.DrillIndex))
				{
					currentTool = new ToolWithMetaData(nextToolId++, toolInfo);
					DataProvider.Kinematics.Tools[currentTool.ToolId] = currentTool;
				}
				currentTool.AddBlockDrillTool(toolInfo.DrillIndex, new BlockDrillTool(tool.Value, toolInfo, toolInfo.ToolOffsetOnHolder));
			}
			else
			{
				currentTool = new ToolWithMetaData(nextToolId++, tool.Value, toolInfo);
				DataProvider.Kinematics.Tools[currentTool.ToolId] = currentTool;
			}
		}

		public void SetToolChange(ToolChangeInfo toolChangeInfo)
		{
			Log(MethodBase.GetCurrentMethod(), toolChangeInfo);
			toolChange = toolChangeInfo;
		}

		public void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight)
		{
			Log(MethodBase.GetCurrentMethod(), holderAsTool, holderProfile, useWireLowerHolder, xyHeight, uvHeight);
			currentTool.Type = UBVSToolType.Wire;
			currentTool.HolderTool = holderAsTool.Value;
			currentTool.UseWireLowerHolder = useWireLowerHolder;
		}

		/// <summary>
		/// The holder becomes a tool of its own (an end mill of no size carrying it), as the
		/// simulations add it like one.
		/// </summary>
		public void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color)
		{
			Log(MethodBase.GetCurrentMethod(), holder, holderProfile, toolUpRetractDistance, blockDrillHolderZOffset, color);
			currentTool.BlockDrillHolder = new EndMill(0, holder.Value, 0, 0, null, DataProvider.Units);
			currentTool.DisabledDrillZOffset = (float)toolUpRetractDistance;
			currentTool.BlockDrillHolderZOffset = (float)blockDrillHolderZOffset;
		}

		public void SetBlockDrillToolsActive(List<int> list)
		{
			Log(MethodBase.GetCurrentMethod(), list);
			activeBlockDrills = new List<int>(list);
		}

		public void Set3dVisualTool(Serializable<Tool> tool)
		{
			Log(MethodBase.GetCurrentMethod(), tool);
			currentTool.visual3DTool = tool.Value;
		}

		#endregion

		#region Verify operations and moves

		/// <summary>
		/// Starts a verify operation with the tool and tool change set before. Returns false when
		/// the previous session had the same operation: its moves are taken from that session's
		/// calls, and the host sends them no more.
		/// </summary>
		public bool AddOperation(OperationInfo operationInfo, Optional<IColumnId[]> moveListFormat)
		{
			Log(MethodBase.GetCurrentMethod(), operationInfo, moveListFormat);
			CompleteLast(DataProvider.VerifyOperations);
			var operation = new VerifyOperation(operationInfo, currentTool, toolChange)
			{
				StockSpindleMode = stockSpindleMode,
				MeshReplacements = new Dictionary<LatheComponents, Meshf>(),
				WCSMatrix = operationWcs,
				TransformViewName = transformViewName,
			};
			toolChange = Optional.None<ToolChangeInfo>();
			DataProvider.VerifyOperations.AddOperation(operation);
			moveListFormat.Match(x => DataProvider.VerifyMoveListFormats[DataProvider.VerifyOperations.Count - 1] = x);

			if (cachedSession == null || !cachedSession.CachedApiCalls.Any(x => x.Method.Name == nameof(AddOperation) && operationInfo.Equals(x.Parameters[0])))
			{
				return true;
			}
			var cachedCalls = new CachedSimulation();
			cachedCalls.AppendVerifyMovesFrom(cachedSession, operationInfo);
			cachedCalls.Process(this);
			return false;
		}

		public void AddMove(VerifyMoveData moveData, MoveInfo moveInfo)
		{
			Log(MethodBase.GetCurrentMethod(), moveData, moveInfo);
			AddVerifyMove(moveData, moveInfo);
		}

		public void FlushMoves(List<VerifyMoveData> moveDatas, List<MoveInfo> moveInfos)
		{
			Log(MethodBase.GetCurrentMethod(), moveDatas, moveInfos);
			for (int i = 0; i < moveDatas.Count; i++)
			{
				AddVerifyMove(moveDatas[i], moveInfos[i]);
			}
		}

		private void AddVerifyMove(VerifyMoveData moveData, MoveInfo moveInfo)
		{
			MoveFlags flags = NextMoveFlags();
			if (moveData.CNCData.NoCuttingOrCC)
			{
				flags |= MoveFlags.NoCutting | MoveFlags.NoCollisionChecking;
			}
			var move = new VerifyMove(moveInfo, flags, moveData, machinePosition)
			{
				LatheMatrix = latheMatrix,
				WCSMatrix = wcsMatrix,
				UseCenterPoint = useCenterPoint,
				ActiveBlockDrills = activeBlockDrills,
				PerformCutoffCheck = cutoff.HasValue,
				CutoffStrategy = cutoff.GetValueOrDefault(),
				PerformClampCheck = performClampCheck,
				IsLeftClampEngaged = isLeftClampEngaged,
				IsRightClampEngaged = isRightClampEngaged,
			};
			cutoff = Optional.None<LatheCutOffKeepPartStock>();
			performClampCheck = false;
			DataProvider.VerifyOperations.Last.AddMove(move);
		}

		/// <summary>
		/// Flags the calls before a move ask for: moves to ignore, a tool inspection stop.
		/// </summary>
		private MoveFlags NextMoveFlags()
		{
			MoveFlags flags = MoveFlags.None;
			if (movesToIgnore > 0)
			{
				flags |= MoveFlags.NoCutting | MoveFlags.NoCollisionChecking;
				movesToIgnore--;
			}
			if (stopForToolInspection)
			{
				flags |= MoveFlags.ToolInspection;
				stopForToolInspection = false;
			}
			return flags;
		}

		public void IgnoreCuttingAndCollisionCheck(int nMoves)
		{
			Log(MethodBase.GetCurrentMethod(), nMoves);
			movesToIgnore = nMoves;
		}

		public void StopForToolInspection()
		{
			Log(MethodBase.GetCurrentMethod());
			stopForToolInspection = true;
		}

		/// <summary>
		/// Ends the current operation's toolpath.
		/// </summary>
		public bool EndOfToolpath()
		{
			Log(MethodBase.GetCurrentMethod());
			CompleteLast(DataProvider.VerifyOperations);
			return true;
		}

		public void EndOfWelrivikData()
		{
			Log(MethodBase.GetCurrentMethod());
			CompleteVerifyOperations();
		}

		private void CompleteVerifyOperations()
		{
			CompleteLast(DataProvider.VerifyOperations);
			DataProvider.VerifyOperations.Complete();
		}

		private static void CompleteLast<OperationT, MoveT>(OperationList<OperationT, MoveT> operations)
			where OperationT : Operation<MoveT> where MoveT : Move
		{
			operations.Last?.Complete();
		}

		public void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix)
		{
			Log(MethodBase.GetCurrentMethod(), matrix);
			latheMatrix = matrix.Value.Cast();
		}

		public void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix)
		{
			Log(MethodBase.GetCurrentMethod(), wcsMatrix);
			DataProvider.Wcs = wcsMatrix.Value;
			this.wcsMatrix = wcsMatrix.Value.Cast();
			operationWcs = this.wcsMatrix;
		}

		/// <summary>
		/// Operations from here on take this WCS and view name, until they change again.
		/// </summary>
		public void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix, string transformViewName)
		{
			Log(MethodBase.GetCurrentMethod(), wcsMatrix, transformViewName);
			operationWcs = wcsMatrix.Value.Cast();
			this.transformViewName = transformViewName;
		}

		/// <summary>
		/// Replaces the component's matrix (not multiplied onto it) in the group the next
		/// EndMoveComponentGroup ends.
		/// </summary>
		public void ModifyComponentPosition(LatheComponents compType, Serializable<TransformationMatrixManagedD> rotationMatrix)
		{
			Log(MethodBase.GetCurrentMethod(), compType, rotationMatrix);
			if (movedComponents == null)
			{
				movedComponents = new Dictionary<LatheComponents, TransformationMatrixManaged>(machinePosition);
			}
			movedComponents[compType] = rotationMatrix.Value.Cast();
		}

		public void EndMoveComponentGroup()
		{
			Log(MethodBase.GetCurrentMethod());
			if (movedComponents != null)
			{
				machinePosition = movedComponents;
				movedComponents = null;
			}
		}

		public void StockTransferToChuck(LatheComponents targetCompType)
		{
			Log(MethodBase.GetCurrentMethod(), targetCompType);
		}

		/// <summary>
		/// The clamp state holds for the following moves; the next move checks the clamps.
		/// </summary>
		public void SetClampState(LatheComponents chuckComp, bool isClamping)
		{
			Log(MethodBase.GetCurrentMethod(), chuckComp, isClamping);
			switch (chuckComp)
			{
				case LatheComponents.LeftChuck:
					isLeftClampEngaged = isClamping;
					break;
				case LatheComponents.RightChuck:
					isRightClampEngaged = isClamping;
					break;
			}
			performClampCheck = true;
		}

		/// <summary>
		/// The next move checks for the cut-off and keeps what cutoffInfo says.
		/// </summary>
		public void CheckForLatheCutoff(LatheCutOffKeepPartStock cutoffInfo)
		{
			Log(MethodBase.GetCurrentMethod(), cutoffInfo);
			cutoff = cutoffInfo;
		}

		/// <summary>
		/// A spinning stock is turned as the moves say (automatic mode); a stopped one stays
		/// (manual mode). Holds for the operation being streamed and the following ones.
		/// </summary>
		public void SetLatheSpinState(bool isSpinning)
		{
			Log(MethodBase.GetCurrentMethod(), isSpinning);
			stockSpindleMode = isSpinning ? VerifierStockSpindleMode.AUTOMATIC : VerifierStockSpindleMode.VERIFIER_MANUAL_SPINDLE_MODE;
			VerifyOperation last = DataProvider.VerifyOperations.Last;
			if (last != null && !last.IsComplete)
			{
				last.StockSpindleMode = stockSpindleMode;
			}
		}

		public void SetCenterPointToolState(bool isActive)
		{
			Log(MethodBase.GetCurrentMethod(), isActive);
			useCenterPoint = isActive;
		}

		public void SetStockComplete(bool fromMasterModel)
		{
			Log(MethodBase.GetCurrentMethod(), fromMasterModel);
		}

		#endregion

		#region Machine

		/// <summary>
		/// Clonings come before the machine definition, which they are resolved against.
		/// </summary>
		public void SetClonings(SerializableDictionary<string, string> clonings)
		{
			Log(MethodBase.GetCurrentMethod(), clonings);
			this.clonings = clonings;
		}

		/// <summary>
		/// Outside the IOF flavour the machine's stocks, workpieces and fixtures get the streamed
		/// meshes and colours first.
		/// </summary>
		public void SetIOFMachineDefinition(MachineTree machineTree)
		{
			Log(MethodBase.GetCurrentMethod(), machineTree);
			IClonings cloningPairs = clonings != null ? new Clonings(clonings, machineTree) : null;
			if (!DataProvider.IOFFlavour)
			{
				MachineTreeInteractor.SetDefaultMeshes(machineTree, DataProvider.Kinematics, clonings != null && clonings.Count > 0);
				if (cloningPairs != null)
				{
					MachineTreeInteractor.ApplyCloning(machineTree, cloningPairs);
				}
				MachineTreeInteractor.UpdateColors(machineTree, DataProvider);
			}
			DataProvider.SetMachineTree(machineTree, cloningPairs);
		}

		public void SetMachineCollisionPairsDestPath(string path)
		{
			Log(MethodBase.GetCurrentMethod(), path);
			DataProvider.MachineCollisionPairsDestPath = path;
		}

		public void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups)
		{
			Log(MethodBase.GetCurrentMethod(), spindleAxisGroups);
			DataProvider.SpindleAxisGroups = spindleAxisGroups;
		}

		public void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup)
		{
			Log(MethodBase.GetCurrentMethod(), armOrTurretAxisGroup);
			DataProvider.ArmOrTurretAxisGroups = armOrTurretAxisGroup;
		}

		public void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos)
		{
			Log(MethodBase.GetCurrentMethod(), streamInfos);
			DataProvider.IOFData.StreamInfos = streamInfos;
		}

		public void SetMaxMoveLength(float value)
		{
			Log(MethodBase.GetCurrentMethod(), value);
			DataProvider.IOFData.MaxMoveLength = value;
		}

		public void SetMaxMoveAngle(float value)
		{
			Log(MethodBase.GetCurrentMethod(), value);
			DataProvider.IOFData.MaxMoveAngle = value;
		}

		/// <summary>
		/// Starts a machine simulation operation for the verify operation with this id; its
		/// posted moves follow.
		/// </summary>
		public void SetMachineSimulationOperation(
			OperationId operationId,
			MachType machType,
			List<string> moveCommentHeaders,
			List<ToolJobInfo> toolJobInfos,
			SerializableDictionary<string, Serializable<Meshf>> meshReplacements,
			Optional<IColumnId[]> moveListFormat)
		{
			Log(MethodBase.GetCurrentMethod(), operationId, machType, moveCommentHeaders, toolJobInfos, meshReplacements, moveListFormat);
			CompleteLast(DataProvider.MachineOperations);
			postedOperation = Enumerable.Last(DataProvider.VerifyOperations, x => x.OperationInfo.OperationId.IsSameSubOperation(operationId));
			var operation = new MachineOperation(postedOperation.OperationInfo, postedOperation.Tool, postedOperation.ToolChange)
			{
				Tools = toolJobInfos.ToDictionary(x => x.ToolNodeName, x => new ToolJob(FindTool(x.ToolNumber), TargetStock(x.TargetStockName))),
				MeshReplacements = Serializable<Meshf>.Unwrap(meshReplacements),
				WCSMatrix = postedOperation.WCSMatrix,
				TransformViewName = postedOperation.TransformViewName,
			};
			DataProvider.MachineOperations.AddOperation(operation);
			moveListFormat.Match(x => DataProvider.MachineMoveListFormats[DataProvider.MachineOperations.Count - 1] = x);
		}

		/// <summary>
		/// The posted operation's own tool if it has the number, else the last tool set with it.
		/// </summary>
		private ToolWithMetaData FindTool(int toolNumber)
		{
			if (postedOperation.Tool.Has(x => x.ToolInfo.HasNumber(toolNumber)))
			{
				return postedOperation.Tool.Value;
			}
			return DataProvider.Kinematics.Tools.Values.Where(x => x.ToolInfo.HasNumber(toolNumber)).OrderBy(x => x.ToolId).LastOrDefault();
		}

		private static Optional<string> TargetStock(string stockName)
		{
			return string.IsNullOrEmpty(stockName) ? Optional.None<string>() : Optional.Some(stockName);
		}

		/// <summary>
		/// A move of the verify operation, as the post expanded it.
		/// </summary>
		public void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx,
			PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
		{
			Log(MethodBase.GetCurrentMethod(), segments, originalMoveIdx, postedMoveInfo, attributes, extMoveAttributes);
			AddInternallyPostedMove(segments, originalMoveIdx, postedMoveInfo, attributes, extMoveAttributes);
		}

		/// <summary>
		/// A move posted outside (Api, standalone), with flags of its own.
		/// </summary>
		public void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags,
			PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
		{
			Log(MethodBase.GetCurrentMethod(), segments, moveFlags, postedMoveInfo, attributes, extMoveAttributes);
			AddExternallyPostedMove(segments, moveFlags, postedMoveInfo, attributes, extMoveAttributes);
		}

		public void FlushAllPostedMoves(List<List<MachineMoveSegment>> segments,
			List<int> originalMoveIndex, List<PostedMoveInfo> postedMoveInfos,
			List<IOFMoveAttributes> attributes, List<ExtMoveAttributes> extMoveAttributes)
		{
			Log(MethodBase.GetCurrentMethod(), segments, originalMoveIndex, postedMoveInfos, attributes, extMoveAttributes);
			for (int i = 0; i < segments.Count; i++)
			{
				AddInternallyPostedMove(segments[i], originalMoveIndex[i], postedMoveInfos[i], attributes[i], extMoveAttributes[i]);
			}
		}

		public void FlushAllExtPostedMoves(List<List<MachineMoveSegment>> segments,
			List<MoveFlags> moveFlags, List<PostedMoveInfo> postedMoveInfos,
			List<IOFMoveAttributes> attributes, List<ExtMoveAttributes> extMoveAttributes)
		{
			Log(MethodBase.GetCurrentMethod(), segments, moveFlags, postedMoveInfos, attributes, extMoveAttributes);
			for (int i = 0; i < segments.Count; i++)
			{
				AddExternallyPostedMove(segments[i], moveFlags[i], postedMoveInfos[i], attributes[i], extMoveAttributes[i]);
			}
		}

		private void AddInternallyPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx,
			PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
		{
			VerifyMove original = postedOperation[originalMoveIdx];
			MachineMove move = MachineMove.CreateForInternalPosting(original.MoveInfo.GetValueOrDefault(), segments,
				original.Flags | NextMoveFlags(), originalMoveIdx, postedMoveInfo, extMoveAttributes);
			SetAttributes(move, attributes);
			DataProvider.MachineOperations.Last.AddMove(move);
		}

		private void AddExternallyPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags,
			PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
		{
			MachineMove move = MachineMove.CreateForExternalPosting(segments, moveFlags | NextMoveFlags(), postedMoveInfo, extMoveAttributes);
			SetAttributes(move, attributes);
			DataProvider.MachineOperations.Last.AddMove(move);
		}

		/// <summary>
		/// Attributes come for IOF machines only; other moves keep their empty command lists.
		/// </summary>
		private static void SetAttributes(MachineMove move, IOFMoveAttributes attributes)
		{
			if (attributes == null)
			{
				return;
			}
			move.RapidSpindleAxes = attributes.RapidSpindleAxes;
			move.RapidStreams = attributes.RapidStreams;
			move.UncheckedAxes = attributes.UncheckedAxes;
			move.AxesWithDisabledWarnings = attributes.AxesWithDisabledWarnings;
			move.ClampCommands = attributes.ClampCommands;
			move.StockTransferCommand = attributes.StockTransferCommand;
			move.ShortestPathRotationCommands = attributes.ShortestPathRotationCommands;
			move.IgnoredCollisionPairsCommands = attributes.IgnoredCollisionPairsCommands;
			move.ThreadCommands = attributes.ThreadCommands;
			move.ArcCommands = attributes.ArcCommands;
			move.AdditiveCommands = attributes.AdditiveCommands;
		}

		public void EndOfPostedData()
		{
			Log(MethodBase.GetCurrentMethod());
			CompleteMachineOperations();
		}

		/// <summary>
		/// Completes both machine operation lists and, once the machine is known, starts their move
		/// length calculators on them.
		/// </summary>
		private void CompleteMachineOperations()
		{
			CompleteLast(DataProvider.MachineOperations);
			DataProvider.MachineOperations.Complete();
			CompleteLast(DataProvider.IOFData.Operations);
			DataProvider.IOFData.Operations.Complete();

			if (!machineCalculatorsStarted && DataProvider.MachineTree != null)
			{
				IOFData iofData = DataProvider.IOFData;
				iofData.MachineMoveLengthCalculator.Start(DataProvider.MachineTree, true, iofData.MaxMoveLength, iofData.MaxMoveAngle);
				DataProvider.MachineMoveLengthCalculator.Start(DataProvider.MachineTree, false, iofData.MaxMoveLength, iofData.MaxMoveAngle);
				machineCalculatorsStarted = true;
			}
		}

		#endregion

		#region IOF

		public void SetIOFStocks(SerializableDictionary<string, Serializable<Meshf>> stocks)
		{
			Log(MethodBase.GetCurrentMethod(), stocks);
			DataProvider.IOFData.Stocks = Serializable<Meshf>.Unwrap(stocks);
		}

		public void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces)
		{
			Log(MethodBase.GetCurrentMethod(), workpieces);
			DataProvider.IOFData.Workpieces = Serializable<Meshf>.Unwrap(workpieces);
		}

		public void SetIOFToolpathExportTransforms(SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms)
		{
			Log(MethodBase.GetCurrentMethod(), transforms);
			DataProvider.IOFData.ToolpathExportTransforms = Serializable<TransformationMatrixManaged>.Unwrap(transforms);
		}

		public void SetIOFGlobalTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms)
		{
			Log(MethodBase.GetCurrentMethod(), transforms);
			DataProvider.IOFData.GlobalTransforms = Serializable<TransformationMatrixManaged>.Unwrap(transforms);
		}

		public void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId)
		{
			Log(MethodBase.GetCurrentMethod(), toolInfo, tool, toolNode, targetStockId);
			DataProvider.IOFData.GlobalTools[toolNode] = new ToolJob(new ToolWithMetaData(nextToolId++, tool.Value, toolInfo), TargetStock(targetStockId));
		}

		public void SetIOF3dVisualGlobalTool(Serializable<Tool> tool, string toolNode)
		{
			Log(MethodBase.GetCurrentMethod(), tool, toolNode);
			DataProvider.IOFData.GlobalTools[toolNode].Tool.visual3DTool = tool.Value;
		}

		public void FinishAddingGlobalTools()
		{
			Log(MethodBase.GetCurrentMethod());
		}

		public void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix)
		{
			Log(MethodBase.GetCurrentMethod(), iofWcsOffsetMatrix);
			DataProvider.IOFData.WCSOffset = iofWcsOffsetMatrix.Value.Cast();
		}

		public void SetManualControlAxes(List<string> axisNames)
		{
			Log(MethodBase.GetCurrentMethod(), axisNames);
			DataProvider.IOFData.ManualControlAxes = axisNames.ToArray();
		}

		public void SetJawAxisTranslationNames(List<string> axisNames)
		{
			Log(MethodBase.GetCurrentMethod(), axisNames);
			DataProvider.IOFData.AllJawAxisTranslationNames = axisNames;
		}

		public void SetAdditiveSimulation(bool additiveSimulationOn)
		{
			Log(MethodBase.GetCurrentMethod(), additiveSimulationOn);
			DataProvider.IOFData.AdditiveSimulation = additiveSimulationOn;
		}

		public void SetLegacyArcs(bool additiveSimulationOn)
		{
			if (!sessionOpen)
			{
				nextLegacyArcs = additiveSimulationOn;
				return;
			}
			Log(MethodBase.GetCurrentMethod(), additiveSimulationOn);
			DataProvider.IOFData.LegacyArcs = additiveSimulationOn;
		}

		// The tools, mounts, transforms, spindle modes and mesh replacements of an IOF operation
		// come before AddIOFOperation, which takes them.

		public void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId)
		{
			Log(MethodBase.GetCurrentMethod(), toolInfo, tool, toolNode, targetStockId);
			iofTools[toolNode] = new ToolJob(new ToolWithMetaData(nextToolId++, tool.Value, toolInfo), TargetStock(targetStockId));
		}

		public void SetIOF3dVisualTool(Serializable<Tool> tool, string toolNode)
		{
			Log(MethodBase.GetCurrentMethod(), tool, toolNode);
			iofTools[toolNode].Tool.visual3DTool = tool.Value;
		}

		public void SetIOFMounts(SerializableDictionary<string, string> mounts)
		{
			Log(MethodBase.GetCurrentMethod(), mounts);
			iofMounts = new Dictionary<string, string>(mounts);
		}

		public void SetIOFTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms)
		{
			Log(MethodBase.GetCurrentMethod(), transforms);
			iofTransforms = Serializable<TransformationMatrixManaged>.Unwrap(transforms);
		}

		public void SetIOFSpindleModes(SerializableDictionary<string, SpindleMode> spindleModes)
		{
			Log(MethodBase.GetCurrentMethod(), spindleModes);
			iofSpindleModes = new Dictionary<string, SpindleMode>(spindleModes);
		}

		public void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements)
		{
			Log(MethodBase.GetCurrentMethod(), meshReplacements);
			iofMeshReplacements = Serializable<Meshf>.Unwrap(meshReplacements);
		}

		/// <summary>
		/// The operation's tool is its active cutting tool, else its first.
		/// </summary>
		public void AddIOFOperation(OperationInfo opInfo, Optional<IColumnId[]> moveListFormat)
		{
			Log(MethodBase.GetCurrentMethod(), opInfo, moveListFormat);
			OperationList<MachineOperation, MachineMove> operations = DataProvider.IOFData.Operations;
			CompleteLast(operations);
			ToolJob cuttingJob = iofTools.Values.FirstOrDefault(x => x.Tool.ToolInfo.ActiveOperationCuttingTool) ?? iofTools.Values.FirstOrDefault();
			var operation = new MachineOperation(opInfo, cuttingJob?.Tool, toolChange)
			{
				Tools = iofTools,
				Mounts = iofMounts,
				Transforms = iofTransforms,
				SpindleModes = iofSpindleModes,
				MeshReplacements = iofMeshReplacements,
				WCSMatrix = operationWcs,
				TransformViewName = transformViewName,
			};
			toolChange = Optional.None<ToolChangeInfo>();
			NewIOFOperationData();
			operations.AddOperation(operation);
			moveListFormat.Match(x => DataProvider.MachineMoveListFormats[operations.Count - 1] = x);
		}

		private void NewIOFOperationData()
		{
			iofTools = new Dictionary<string, ToolJob>();
			iofMounts = new Dictionary<string, string>();
			iofTransforms = new Dictionary<string, TransformationMatrixManaged>();
			iofSpindleModes = new Dictionary<string, SpindleMode>();
			iofMeshReplacements = new Dictionary<string, Meshf>();
		}

		public void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes, List<MachineMoveSegment> segments)
		{
			Log(MethodBase.GetCurrentMethod(), moveInfo, attributes, segments);
			MoveFlags flags = NextMoveFlags();
			if (moveInfo.type == MoveType.Rapid)
			{
				flags |= MoveFlags.Rapid;
			}
			MachineMove move = MachineMove.CreateForIOF(moveInfo, segments, flags);
			SetAttributes(move, attributes);
			DataProvider.IOFData.Operations.Last.AddMove(move);
		}

		#endregion
	}
}
