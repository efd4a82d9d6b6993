/*
 * Holds the shared state of a simulation session: operation lists with their move length
 * calculators, kinematics, geometries, scene, colours, breakpoints and startup settings. Both
 * constructors go through Init, which creates the empty collections and starts the verify move
 * length calculator. The constructor that takes only an engine accessor builds its own lists and
 * calculators. The machine tree is attached later, once, through SetMachineTree, which raises
 * MachineTreeSet. Dispose releases the calculators, operation lists, geometries, kinematics and
 * IOFData that the instance holds.
 */
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MeldeRix
{
	public class DataProvider : IDisposable
	{
		/// <summary>
		/// Guards Dispose(bool), so the held objects are released and InstanceTracker.Unregister is
		/// called only once.
		/// </summary>
		bool disposed;

		/// <summary>
		/// Builds three operation lists: one goes into the IOFData with its own machine move length
		/// calculator, and the others back VerifyOperations and MachineOperations. Each machine
		/// calculator is tied to the list it was built with. It also shares the global exception
		/// handler and the given engine accessor.
		/// </summary>
		public DataProvider(
			Simulations.INativeEngineAccessor nativeEngineAccessor)
		{
			// Only this list, the one handed to IOFData, is constructed with true; the two below
			// pass false.
			var machineOperations = new OperationList<MachineOperation, MachineMove>(true);
			var verifyOperations = new OperationList<VerifyOperation, VerifyMove>(false);
			var machineOperations2 = new OperationList<MachineOperation, MachineMove>(false);

			Init(
				iofData: new IOFData(machineOperations: machineOperations,
				                     machineMoveLengthCalculator:
				                     new MachineMoveLengthCalculator(
					                     new MachineMoveLengthCalculator.MySettings(
						                     machineOperations,
						                     ExceptionHandler.GlobalInstance,
						                     nativeEngineAccessor))),

				verifyOperations: verifyOperations,
				verifyMoveLengthCalculator: new VerifyMoveLengthCalculator(
					verifyOperations,
					ExceptionHandler.GlobalInstance),

				machineOperations: machineOperations2,
				machineMoveLengthCalculator: new MachineMoveLengthCalculator(
					new MachineMoveLengthCalculator.MySettings(
						machineOperations2,
						ExceptionHandler.GlobalInstance,
						nativeEngineAccessor)));
		}

		/// <summary>
		/// Takes ready-made lists and calculators from the caller; Init still starts the verify
		/// calculator.
		/// </summary>
		public DataProvider(IOFData iofData,
		                    OperationList<VerifyOperation, VerifyMove> verifyOperations,
		                    IVerifyMoveLengthCalculator verifyMoveLengthCalculator,
		                    OperationList<MachineOperation, MachineMove> machineOperations,
		                    IMachineMoveLengthCalculator machineMoveLengthCalculator)
		{
			Init(iofData,
			     verifyOperations,
			     verifyMoveLengthCalculator,
			     machineOperations,
			     machineMoveLengthCalculator);
		}

		/// <summary>
		/// Called from both constructors. Every collection-valued property is given an empty
		/// instance here, so readers need no null check for these. MachineTree, Settings,
		/// CustomStartupInfo, SpindleAxisGroups and similar properties stay null until they are set
		/// from outside.
		/// </summary>
		void Init(IOFData iofData,
		          OperationList<VerifyOperation, VerifyMove> verifyOperations,
		          IVerifyMoveLengthCalculator verifyMoveLengthCalculator,
		          OperationList<MachineOperation, MachineMove> machineOperations,
		          IMachineMoveLengthCalculator machineMoveLengthCalculator)
		{
			StreamingStopWatch = new ScopeStopWatchSummary();
			Kinematics = new KinematicTree();
			DefaultStockPosition = new TransformationMatrixManagedD();
			Wcs = new TransformationMatrixManagedD();
			NotifierInfo = new DebugInfoCollector();
			ApiLog = new CachedSimulation();
			Geometries = new List<WireframeGeometry>();
			SceneView = new SceneView();
			BackgroundColorGradient = new Util.UBVSColorGradient();
			MachineMoveBreakpoints = new Dictionary<int, SortedSet<int>>();
			VerifyOperations = verifyOperations;
			MachineOperations = machineOperations;
			VerifyMoveLengthCalculator = verifyMoveLengthCalculator;
			// Only the verify calculator is started here; the machine calculators are left as they
			// were passed in.
			VerifyMoveLengthCalculator.Start();
			MachineMoveLengthCalculator = machineMoveLengthCalculator;
			IOFData = iofData;
			StockAndFixtureColors = new Dictionary<LatheComponents, Color>();
			WorkpieceColors = new Dictionary<LatheComponents, Color>();
			VerifyMoveListFormats = new Dictionary<int, IColumnId[]>();
			MachineMoveListFormats = new Dictionary<int, IColumnId[]>();

			// Paired with Unregister in Dispose(bool), which the disposed flag lets run only once
			// per instance.
			InstanceTracker.Register(GetType());
		}

		
		public bool IsDebugPlayModeEnabled { get; set; }

		public TransformationMatrixManagedD DefaultStockPosition { get; set; }

		public OperationList<VerifyOperation, VerifyMove> VerifyOperations { get; set; }

		public IVerifyMoveLengthCalculator VerifyMoveLengthCalculator { get; set; }

		public OperationList<MachineOperation, MachineMove> MachineOperations { get; set; }

		public IMachineMoveLengthCalculator MachineMoveLengthCalculator { get; set; }
		
		public SimulationSettings.SimulationSettingsProvider Settings { get; set; }
		
		public Streaming.Model.MachineTree.MachineTree MachineTree { get; private set; }

		public event EventHandler MachineTreeSet;
		
		/// <summary>
		/// Succeeds only once per instance. A null tree throws ArgumentNullException without
		/// storing anything, so a later call with a real tree still works. Subscribers to
		/// MachineTreeSet run after both MachineTree and Clonings are assigned.
		/// </summary>
		public void  SetMachineTree(Streaming.Model.MachineTree.MachineTree machineTree,
			IClonings clonings = null)
		{
			if (MachineTree != null)
			{
				throw new InvalidOperationException("MachineTree already set!");
			}

			MachineTree = machineTree ?? throw new ArgumentNullException();
			Clonings = clonings;
			MachineTreeSet?.Invoke(this, EventArgs.Empty);
		}

		public TransformationMatrixManagedD Wcs { get; set; }

		public List<WireframeGeometry> Geometries { get; private set; }

		public KinematicTree Kinematics { get; private set; }

		public SceneView SceneView { get; private set; }

		public CachedSimulation ApiLog { get; private set; }

		public Unit Units { get; set; }

		public Streaming.Model.UbvsStartupInfo CustomStartupInfo { get; set; }

		/// <summary>
		/// CustomStartupInfo must be set first; while it is null, reading this or GPUSimulation
		/// throws NullReferenceException.
		/// </summary>
		public bool IOFFlavour => CustomStartupInfo.IOFFlavour;

		/// <summary>
		/// IOFFlavour picks the ini parameter: GpuSimMT for IOF, GpuSim otherwise. That parameter
		/// overrides the startup value unless it is -1. For example, with IOFFlavour true and
		/// GpuSimMT 0 the result is false whatever the startup info says, GpuSimMT 1 gives true,
		/// and -1 falls back to CustomStartupInfo.GPUSimulation. Any value other than -1 and 1
		/// counts as false.
		/// </summary>
		public bool GPUSimulation
		{
			get
			{
				if (CustomStartupInfo.IOFFlavour)
				{
					if (UbvsIniParams.GpuSimMT == -1)
						return CustomStartupInfo.GPUSimulation;
					return UbvsIniParams.GpuSimMT == 1;
				}
				else
				{
					if (UbvsIniParams.GpuSim == -1)
						return CustomStartupInfo.GPUSimulation;
					return UbvsIniParams.GpuSim == 1;
				}
			}
		}

		public Streaming.Model.ProgressInfo ProgressInf { get; set; }

		public DebugInfoCollector NotifierInfo { get; set; }

		public bool ExternalPost { get; set; }

		public bool ATFMode { get; set; }

		public ScopeStopWatchSummary StreamingStopWatch { get; private set; }

		public IOFData IOFData { get; private set; }

		public Dictionary<LatheComponents, System.Drawing.Color> StockAndFixtureColors { get; private set; }

		public Dictionary<LatheComponents, System.Drawing.Color> WorkpieceColors { get;  private set; }

		public Util.UBVSColorGradient BackgroundColorGradient;

		public Dictionary<int, IColumnId[]> VerifyMoveListFormats { get; private set; }

		public Dictionary<int, IColumnId[]> MachineMoveListFormats { get; private set; }

		public string MachineCollisionPairsDestPath { get; set; }

		public List<SpindleAxisGroup> SpindleAxisGroups { get; set; }

		public List<ArmOrTurretAxisGroup> ArmOrTurretAxisGroups { get; set; }

		public Dictionary<MoveType, MoveTypeAttributes> ToolpathDisplayAttributes { get; set; }

		public IClonings Clonings { get; private set; }

		public Dictionary<int, SortedSet<int>> MachineMoveBreakpoints { get; private set; }

		/// <summary>
		/// Replaces any earlier ToolpathDisplayAttributes with a new dictionary holding just Feed
		/// and Rapid. They are named by the given strings and coloured from the current rendering
		/// settings' linear feed and rapid move colours.
		/// </summary>
		public void InitializeToolpathDisplayAttributesForIOF(
			string feedDiplayName, string rapidDiplayName)
		{
			MoveTypeAttributes feed = new MoveTypeAttributes()
			{
				DisplayName = feedDiplayName,
			};
			feed.LineDisplayAttributes.Color = (Color)
				Settings.Instance.RenderingSettings.LinearFeedMoveColor.Value;
			MoveTypeAttributes rapid = new MoveTypeAttributes()
			{
				DisplayName = rapidDiplayName,
			};
			rapid.LineDisplayAttributes.Color = (Color)
				Settings.Instance.RenderingSettings.RapidMoveColor.Value;
			ToolpathDisplayAttributes = new Dictionary<MoveType, MoveTypeAttributes>()
			{
				{ MoveType.Feed, feed },
				{ MoveType.Rapid, rapid }
			};
		}

		public bool MachineSimulationStartEnabled { get; set; }

		public Optional<(int programIndex, int moveIndex)> StartPosition { get; set; }

		#region IDisposable Support
		~DataProvider()
		{
			Dispose(false);
		}

		/// <summary>
		/// When called from the finalizer, only the flag and the instance tracker are handled; the
		/// held objects are disposed only on an explicit Dispose. IOFData is disposed as a whole,
		/// so its own operation list and calculator are released with it.
		/// </summary>
		void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					(VerifyMoveLengthCalculator as IDisposable)?.Dispose();
					VerifyOperations.Dispose();

					(MachineMoveLengthCalculator as IDisposable)?.Dispose();
					MachineOperations.Dispose();

					Geometries.DisposeAll();
					Kinematics.Dispose();
					IOFData.Dispose();

					// Forces a garbage collection once the held structures have been released.
					GC.Collect();
				}

				disposed = true;
				InstanceTracker.Unregister(GetType());
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// After an explicit dispose the finalizer has nothing left to do.
			GC.SuppressFinalize(this);
		}
		#endregion IDisposable Support
	}
}
