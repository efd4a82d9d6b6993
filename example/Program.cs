using MeldeRix.Simulations;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;

namespace MeldeRix.Example
{
	/// <summary>
	/// A host: creates the plug-in's start class and streams one session into it, the API log
	/// named on the command line or, with none (or a usage mode such as Verify), a short milling
	/// session of its own; IOF and MachineSimulation stream sessions of their own on a small
	/// machine. The plug-in writes the session to example.apilog at EndSession. Then prints what
	/// the plug-in holds. With --show SECONDS the host keeps the session (and the plug-in's
	/// window) open that long once the plug-in has processed it, then has the window save the
	/// toolpath and the tool and print the view, and then ends the session; with --section it
	/// first switches on the primary section plane of the first stock. --dexel has the milling
	/// session select the dexel (voxel) engine, on which the verification measures with the smart
	/// measure.
	/// </summary>
	public static class Program
	{
		private const string ApiLogFile = "example.apilog";

		public static int Main(string[] args)
		{
			var listener = new ConsoleListener();
			var ubvs = new WelrivikUbvs(listener);
			bool sectionPlane = args.Contains("--section");
			bool dexel = args.Contains("--dexel");
			args = args.Where(x => x != "--section" && x != "--dexel").ToArray();
			int show = Array.IndexOf(args, "--show");
			if (show >= 0)
			{
				int seconds = int.Parse(args[show + 1]);
				args = args.Where((x, i) => i != show && i != show + 1).ToArray();
				listener.EndOfProcessing = () =>
				{
					if (sectionPlane)
					{
						ubvs.Window.SetSectionPlaneEnabled(ubvs.Simulation.Stocks.First().Id, true, true);
					}
					Thread.Sleep(seconds * 1000);
					ubvs.Window.SaveToolpath();
					ubvs.Window.SaveTool();
					ubvs.Window.PrintScreenshot();
				};
			}
			if (args.Length > 0 && args[0] == "IOF")
			{
				StreamIOFSession(ubvs, ApiLogFile);
			}
			else if (args.Length > 0 && args[0] == "MachineSimulation")
			{
				StreamMachineSession(ubvs, ApiLogFile);
			}
			else if (args.Length > 0 && !Enum.TryParse(args[0], out SimulationType _))
			{
				// Read from memory: the log's EndSession names the file the plug-in writes to, which
				// may be this one.
				using (var stream = new MemoryStream(File.ReadAllBytes(args[0])))
				{
					ApiLogReader.Read(stream, ubvs);
				}
			}
			else
			{
				StreamSession(ubvs, ApiLogFile, args.Length > 0 ? (SimulationType)Enum.Parse(typeof(SimulationType), args[0]) : SimulationType.Backplot, dexel);
			}
			PrintSession(ubvs.DataProvider);
			Console.WriteLine($"  simulation: {ubvs.Simulation?.SimType} at {ubvs.Simulation?.CurrentPosition}, at max step {ubvs.Simulation?.IsAtMaxStep}");
			if (ubvs.Simulation is CNCSimSimulation machine)
			{
				PrintMachine(machine);
			}
			return 0;
		}

		/// <summary>
		/// The tool node's global matrix at the end and the machine moves' lengths.
		/// </summary>
		private static void PrintMachine(CNCSimSimulation simulation)
		{
			Console.WriteLine($"  tool node: {simulation.NodeCache.GetNodeByName("Tool").GlobalMatrix}");
			using (var session = simulation.MoveLengthCalculator.GetLockedSessionAsync().Result)
			{
				for (Optional<SimulationPosition> position = SimulationPosition.FromIndex(simulation.Operations, 0); position.HasValue; position = position.Value.Next())
				{
					Console.WriteLine($"    move {position.Value}: length {session.Data.MoveResults.GetResult(position.Value).Result.Length}");
				}
				Console.WriteLine($"  machine moves' length: {session.Data.OperationResults.GetResult(0).Result.Length}");
			}
		}

		/// <summary>
		/// A 100 x 80 x 30 block, a 10 mm end mill, and one pocket pass with an arc; the target
		/// the stock is compared to is the block faced 8 mm deep (inset by 1 mm so that no faces
		/// meet).
		/// </summary>
		public static void StreamSession(ISimulationStream host, string apiLogFile, SimulationType usageMode, bool dexel = false)
		{
			StartSession(host, false);
			if (dexel)
			{
				host.SelectEngine(true, Optional.None<int>());
			}
			host.AddWorkpiece(LatheComponents.LeftStock, CreateBlock(new Vectorf(1, 1, -29), new Vectorf(99, 79, -8)), Color.MediumSeaGreen);
			StreamMillingData(host);
			host.SetUsageMode(usageMode, SimulationTypes.Backplot | SimulationTypes.Verify);
			host.EndSession(apiLogFile);
		}

		/// <summary>
		/// Starts the session and sends the tolerances, allowed to change the restricted ones: arcs
		/// and tool profiles are made into lines within 0.01 mm.
		/// </summary>
		private static void StartSession(ISimulationStream host, bool iofFlavour)
		{
			host.StartSession(Unit.mm, CreateStartupInfo(iofFlavour));
			host.SetTolerances(0.01f, 0.01f, "", true, false);
		}

		private static void StreamMillingData(ISimulationStream host)
		{
			host.AddStock(LatheComponents.LeftStock, CreateBlock(new Vectorf(0, 0, -30), new Vectorf(100, 80, 0)), Color.FromArgb(246, 109, 109));
			host.SetWCSMatrix(TransformationMatrixManaged.Create3dTranslation(10, 5, 0).Cast());
			host.SetView(new Vectorf(-100, -150, 150), new Vectorf(50, 40, 10), new Vectorf(0, 0, 1), 300,
				new ColorGradient(ColorGradientType.Vertical, Color.White, Color.LightSteelBlue));

			host.SetTool(CreateToolInfo(), CreateEndMill(), 0);

			var operationInfo = new OperationInfo { OperationNo = 1, OperationId = new OperationId { Id = 1 } };
			host.AddOperation(operationInfo, Optional.None<IColumnId[]>());
			host.AddMove(Move(10, 10, 20, 0, true), new MoveInfo { type = MoveType.Rapid });
			host.AddMove(Move(10, 10, -5, 200, false), new MoveInfo { type = MoveType.Plunge });
			host.AddMove(Move(60, 10, -5, 800, false), new MoveInfo { type = MoveType.Feed });
			// Counterclockwise quarter circle about (60, 30) from (60, 10) to (80, 30).
			VerifyMoveData arc = Move(80, 30, -5, 800, false);
			arc.ArcData = new ArcData { Center = new Vectorf(60, 30, -5), Normal = new Vectorf(0, 0, 1), SweepAngle = 90, IsClockwise = false };
			host.AddMove(arc, new MoveInfo { type = MoveType.Feed });
			host.AddMove(Move(80, 70, -5, 800, false), new MoveInfo { type = MoveType.Feed });
			host.AddMove(Move(80, 70, 20, 0, true), new MoveInfo { type = MoveType.Retract });
			host.EndOfToolpath();
			host.EndOfWelrivikData();
		}

		/// <summary>
		/// An IOF session on the machine of <see cref="CreateMachine"/>: a 40 mm block stock, the
		/// end mill on the spindle, and one operation, with the setup 10 lower, of X and C moves 20
		/// above the stock, the third beyond X's upper limit.
		/// </summary>
		public static void StreamIOFSession(ISimulationStream host, string apiLogFile)
		{
			StartSession(host, true);
			host.SetIOFMachineDefinition(CreateMachine());
			SetMachineData(host);
			host.SetIOFStocks(new SerializableDictionary<string, Serializable<Meshf>> { ["Stock"] = CreateBlock(new Vectorf(30, 20, -30), new Vectorf(70, 60, 0)) });
			host.SetIOFWorkpieces(new SerializableDictionary<string, Serializable<Meshf>> { ["Stock"] = CreateBlock(new Vectorf(35, 25, -30), new Vectorf(65, 55, -5)) });
			host.SetIOFTool(CreateToolInfo(), CreateEndMill(), "Tool", "Stock");
			// The arm's toolpath on the stock is exported 100 above the machine's zero.
			host.SetIOFToolpathExportTransforms(new SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>>
			{
				[new ArmOrTurretStockPair("Arm", "Stock")] = TransformationMatrixManaged.Create3dTranslation(0, 0, 100),
			});
			// The operation clamps the setup 10 lower than the machine definition puts it.
			host.SetIOFTransforms(new SerializableDictionary<string, Serializable<TransformationMatrixManaged>> { ["Setup"] = TransformationMatrixManaged.Create3dTranslation(-50, -40, -10) });
			host.AddIOFOperation(new OperationInfo { OperationNo = 1, OperationId = new OperationId { Id = 1 } }, Optional.None<IColumnId[]>());
			host.AddIOFMove(new MoveInfo { type = MoveType.Rapid }, new IOFMoveAttributes(), Segments(Segment(-30, 0, 10, 0)));
			host.AddIOFMove(new MoveInfo { type = MoveType.Feed }, new IOFMoveAttributes(), Segments(Segment(30, 0, 10, 0)));
			host.AddIOFMove(new MoveInfo { type = MoveType.Feed }, new IOFMoveAttributes(), Segments(Segment(60, 0, 10, 90)));
			host.AddIOFMove(new MoveInfo { type = MoveType.Feed }, new IOFMoveAttributes(), Segments(Segment(10, 0, 10, 180)));
			host.EndOfPostedData();
			host.EndOfWelrivikData();
			host.SetUsageMode(SimulationType.MachineSimulation, SimulationTypes.MachineSimulation);
			host.EndSession(apiLogFile);
		}

		/// <summary>
		/// The milling session on the machine of <see cref="CreateMachine"/>: each verify move
		/// posted as X, Y, Z and C values, the arc as two segments.
		/// </summary>
		public static void StreamMachineSession(ISimulationStream host, string apiLogFile)
		{
			StartSession(host, false);
			StreamMillingData(host);
			host.SetIOFMachineDefinition(CreateMachine());
			SetMachineData(host);
			host.SetMachineSimulationOperation(new OperationId { Id = 1 }, MachType.HeadTable, new List<string>(),
				new List<ToolJobInfo> { new ToolJobInfo { ToolNodeName = "Tool", ToolNumber = 1 } },
				new SerializableDictionary<string, Serializable<Meshf>>(), Optional.None<IColumnId[]>());
			host.AddPostedMove(Segments(Posted(10, 10, 20)), 0, new PostedMoveInfo(), null, new ExtMoveAttributes());
			var moves = new List<List<MachineMoveSegment>>
			{
				Segments(Posted(10, 10, -5)),
				Segments(Posted(60, 10, -5)),
				Segments(Posted(60 + 20 * (float)Math.Cos(Math.PI / 4), 30 - 20 * (float)Math.Sin(Math.PI / 4), -5), Posted(80, 30, -5)),
				Segments(Posted(80, 70, -5)),
				Segments(Posted(80, 70, 20)),
			};
			host.FlushAllPostedMoves(moves, new List<int> { 1, 2, 3, 4, 5 }, moves.Select(x => new PostedMoveInfo()).ToList(),
				moves.Select(x => (IOFMoveAttributes)null).ToList(), moves.Select(x => new ExtMoveAttributes()).ToList());
			host.EndOfPostedData();
			host.SetUsageMode(SimulationType.MachineSimulation, SimulationTypes.MachineSimulation);
			host.EndSession(apiLogFile);
		}

		/// <summary>
		/// Table side: a rotary axis C about Z carrying a setup that puts the milling block's
		/// centre (50, 40) on C, with the stock "Stock", its workpiece and a plate under them.
		/// Spindle side: linear axes X, Y, Z (-50..50) carrying the tool node "Tool".
		/// </summary>
		private static MachineTree CreateMachine()
		{
			var machine = new MachineTree { MachineName = "XYZC mill" };
			var c = new RotationAxisNode(machine.Root, "C", -360, 360, 0, 0, new Vectorf(0, 0, 1), new Vectorf(0, 0, 0));
			var setup = new WorkpieceTransformNode(c, "Setup", TransformationMatrixManaged.Create3dTranslation(-50, -40, 0));
			new StockNode(setup, "Stock", new Meshf(Unit.mm), Color.Gray, Color.FromArgb(246, 109, 109), 0.1f);
			new WorkpieceNode(setup, "Workpiece", "Stock", new Meshf(Unit.mm), Color.Green, false);
			new FixtureNode(setup, "Plate", CreateBlock(new Vectorf(0, 0, -40), new Vectorf(100, 80, -30)), Color.DimGray, false);
			var x = new AxisNode(machine.Root, "X", -50, 50, 0, 0, new Vectorf(1, 0, 0));
			var y = new AxisNode(x, "Y", -50, 50, 0, 0, new Vectorf(0, 1, 0));
			var z = new AxisNode(y, "Z", -50, 50, 0, 0, new Vectorf(0, 0, 1));
			new ToolNode(z, "Tool", Color.Gray, Color.Gold, Color.DimGray, Color.SteelBlue);
			return machine;
		}

		/// <summary>
		/// One arm (X, Y, Z; stream 1), one spindle (C), and steps of at most 5 mm or 2 degrees.
		/// </summary>
		private static void SetMachineData(ISimulationStream host)
		{
			host.SetArmOrTurretAxisGroups(new List<ArmOrTurretAxisGroup> { new ArmOrTurretAxisGroup { GroupName = "Arm", AxesInOrderAsFoundInMachine = new List<string> { "X", "Y", "Z" }, StreamId = 1 } });
			host.SetSpindleAxisGroups(new List<SpindleAxisGroup> { new SpindleAxisGroup { GroupName = "Spindle", AxesInOrderAsFoundInMachine = new List<string> { "C" } } });
			host.SetStreamInfos(new SerializableDictionary<int, StreamInfo> { [1] = new StreamInfo { Name = "Arm" } });
			host.SetMaxMoveLength(5);
			host.SetMaxMoveAngle(2);
		}

		private static List<MachineMoveSegment> Segments(params MachineMoveSegment[] segments)
		{
			return segments.ToList();
		}

		private static MachineMoveSegment Segment(float x, float y, float z, float c)
		{
			return new MachineMoveSegment(new List<AxisValue> { new AxisValue("X", x), new AxisValue("Y", y), new AxisValue("Z", z), new AxisValue("C", c) });
		}

		/// <summary>
		/// The axis values of a milling-session position (the setup puts (50, 40) on C).
		/// </summary>
		private static MachineMoveSegment Posted(float x, float y, float z)
		{
			return Segment(x - 50, y - 40, z, 0);
		}

		/// <summary>
		/// The settings file beside the program (DorririaSimulatorDefaults.xml) shows the toolpath.
		/// The bindings: the arrows pan (with Ctrl they rotate), + and - on the number pad zoom, F
		/// fits, Ctrl+1 to Ctrl+7 show the views; dragging with the left button rotates, with
		/// Shift about the view axis, with X, Y or Z held about that axis; the middle button pans,
		/// the right button zooms (with Shift the other way).
		/// </summary>
		private static UbvsStartupInfo CreateStartupInfo(bool iofFlavour)
		{
			return new WelrivikStartupInfo
			{
				clearCachedOperations = true,
				IOFFlavour = iofFlavour,
				PathInfo = new WelrivikPathInfo { PathToXmlSettings = AppDomain.CurrentDomain.BaseDirectory },
				KeyBindings = new WelrivikKeyBindings
				{
					m_zoomIn = Keystroke(Key.Add, ModifierKeys.None, "Num +"),
					m_zoomOut = Keystroke(Key.Subtract, ModifierKeys.None, "Num -"),
					m_paneUp = Keystroke(Key.Up, ModifierKeys.None, "Up"),
					m_paneDown = Keystroke(Key.Down, ModifierKeys.None, "Down"),
					m_paneLeft = Keystroke(Key.Left, ModifierKeys.None, "Left"),
					m_paneRight = Keystroke(Key.Right, ModifierKeys.None, "Right"),
					m_centerRotateUp = Keystroke(Key.Up, ModifierKeys.Control, "Ctrl+Up"),
					m_centerRotateDown = Keystroke(Key.Down, ModifierKeys.Control, "Ctrl+Down"),
					m_centerRotateLeft = Keystroke(Key.Left, ModifierKeys.Control, "Ctrl+Left"),
					m_centerRotateRight = Keystroke(Key.Right, ModifierKeys.Control, "Ctrl+Right"),
					m_fitToScreen = Keystroke(Key.F, ModifierKeys.None, "F"),
					m_viewFront = Keystroke(Key.D1, ModifierKeys.Control, "Ctrl+1"),
					m_viewBack = Keystroke(Key.D2, ModifierKeys.Control, "Ctrl+2"),
					m_viewLeft = Keystroke(Key.D3, ModifierKeys.Control, "Ctrl+3"),
					m_viewRight = Keystroke(Key.D4, ModifierKeys.Control, "Ctrl+4"),
					m_viewTop = Keystroke(Key.D5, ModifierKeys.Control, "Ctrl+5"),
					m_viewBottom = Keystroke(Key.D6, ModifierKeys.Control, "Ctrl+6"),
					m_viewIso = Keystroke(Key.D7, ModifierKeys.Control, "Ctrl+7"),
				},
				MouseMoveBindings = new WelrivikMouseBindings
				{
					m_rotateMouse = MouseDrag(Key.None, ModifierKeys.None, MouseButtonState.Pressed, MouseButtonState.Released, MouseButtonState.Released, "Left"),
					m_rotateMouseAxis = MouseDrag(Key.None, ModifierKeys.Shift, MouseButtonState.Pressed, MouseButtonState.Released, MouseButtonState.Released, "Shift+Left"),
					m_rotateMouseX = MouseDrag(Key.X, ModifierKeys.None, MouseButtonState.Pressed, MouseButtonState.Released, MouseButtonState.Released, "X+Left"),
					m_rotateMouseY = MouseDrag(Key.Y, ModifierKeys.None, MouseButtonState.Pressed, MouseButtonState.Released, MouseButtonState.Released, "Y+Left"),
					m_rotateMouseZ = MouseDrag(Key.Z, ModifierKeys.None, MouseButtonState.Pressed, MouseButtonState.Released, MouseButtonState.Released, "Z+Left"),
					m_paneMouse = MouseDrag(Key.None, ModifierKeys.None, MouseButtonState.Released, MouseButtonState.Pressed, MouseButtonState.Released, "Middle"),
					m_zoomMouse = MouseDrag(Key.None, ModifierKeys.None, MouseButtonState.Released, MouseButtonState.Released, MouseButtonState.Pressed, "Right"),
					m_zoomInvertMouse = MouseDrag(Key.None, ModifierKeys.Shift, MouseButtonState.Released, MouseButtonState.Released, MouseButtonState.Pressed, "Shift+Right"),
				},
			};
		}

		private static WelrivikKeyGesture Keystroke(Key key, ModifierKeys modifiers, string text)
		{
			return new WelrivikKeyGesture(key, modifiers, MouseButtonState.Released, MouseButtonState.Released, MouseButtonState.Released, text);
		}

		private static WelrivikKeyGesture MouseDrag(Key key, ModifierKeys modifiers, MouseButtonState left, MouseButtonState middle, MouseButtonState right, string text)
		{
			return new WelrivikKeyGesture(key, modifiers, left, middle, right, text);
		}

		/// <summary>
		/// The end mill's profiles (radius, height): the cutter's outline, and above it the holder's.
		/// </summary>
		private static ToolInfo CreateToolInfo()
		{
			return new ToolInfo
			{
				ToolNumber = 1,
				ToolLabel = "T1 end mill D10",
				ActiveOperationCuttingTool = true,
				CuttingPartColor = Color.Gold,
				ShaftColor = Color.Gray,
				ArborColor = Color.DimGray,
				HolderColor = Color.SteelBlue,
				ToolProfile = Profile(0, 0, 5, 0, 5, 50, 0, 50),
				HolderProfile = Profile(0, 50, 16, 50, 16, 80, 25, 80, 25, 110, 0, 110),
			};
		}

		private static Contour2df Profile(params float[] xy)
		{
			var profile = new Contour2df();
			for (int i = 0; i < xy.Length; i += 2)
			{
				profile.AddPoint(xy[i], xy[i + 1]);
			}
			return profile;
		}

		private static EndMill CreateEndMill()
		{
			var holder = new ToolHolder(Unit.mm, new Point2d<double>(16, 0), new Point2d<double>(16, 30), new Point2d<double>(25, 30), new Point2d<double>(25, 60));
			return new EndMill(10, holder, 20, 50, new ToolArbor(Unit.mm), Unit.mm);
		}

		private static VerifyMoveData Move(float x, float y, float z, float feedRate, bool isRapid)
		{
			return new VerifyMoveData
			{
				CNCData = new CNCData
				{
					Position = new Vectorf(x, y, z),
					Orientation = new Vectorf(0, 0, 1),
					FeedRate = feedRate,
					IsRapid = isRapid,
				},
			};
		}

		private static Meshf CreateBlock(Vectorf min, Vectorf max)
		{
			var mesh = new Meshf(Unit.mm);
			for (int i = 0; i < 8; i++)
			{
				mesh.AddPoint(new Vectorf((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z));
			}
			// Two outward triangles per face; corner index bits are x, y and z.
			int[][] faces =
			{
				new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 },
				new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 },
			};
			foreach (int[] f in faces)
			{
				mesh.AddTriangle(f[0], f[1], f[2]);
				mesh.AddTriangle(f[0], f[2], f[3]);
			}
			return mesh;
		}

		private static void PrintSession(DataProvider data)
		{
			Console.WriteLine("Session in DataProvider:");
			Console.WriteLine($"  units {data.Units}, IOF flavour {data.IOFFlavour}, legacy arcs {data.IOFData.LegacyArcs}");
			foreach (var stock in data.Kinematics.Stocks)
			{
				BoundingBoxf box = stock.Value.BoundingBox;
				Console.WriteLine($"  stock {stock.Key}: {stock.Value.TriangleCount} triangles, {box.LowerLeft} .. {box.UpperRight}, colour {data.StockAndFixtureColors[stock.Key]}");
			}
			foreach (ToolWithMetaData tool in data.Kinematics.Tools.Values)
			{
				Console.WriteLine($"  tool {tool.ToolId}: number {tool.ToolInfo.ToolNumber}, {tool.Type}, diameter {tool.ToolDiameter}, {tool.aTool?.GetType().Name}");
			}
			Console.WriteLine($"  WCS {data.Wcs}");
			Console.WriteLine($"  verify operations: {data.VerifyOperations.Count} with {data.VerifyOperations.NumMoves} moves, complete {data.VerifyOperations.IsComplete}");
			foreach (VerifyOperation operation in data.VerifyOperations)
			{
				Console.WriteLine($"  operation {operation.OperationInfo.OperationNo}: tool {operation.Tool.Select(x => x.ToolInfo.ToolNumber).GetValueOrDefault()}, {operation.Count} moves, complete {operation.IsComplete}");
				foreach (VerifyMove move in operation)
				{
					Console.WriteLine($"    {move.MoveInfo.Select(x => x.type).GetValueOrDefault(),-8} {move.GetPosition(false)} {move.Flags}");
				}
			}
			SimulationSettings.SimulationSettings settings = data.Settings.Instance;
			Console.WriteLine($"  settings: units {data.Settings.Units}, collision tolerance {(float)settings.Tolerances.CollisionTolerance}, interpolation segment {(float)settings.InterpolationSettings.MaxSegmentLength}");
			Console.WriteLine($"  API log: {data.ApiLog.CachedApiCalls.Count} calls");
		}
	}

	/// <summary>
	/// Prints each callback; saved toolpaths and tools go to files, prints to print.png.
	/// </summary>
	public class ConsoleListener : IWelrivikUbvsEventListener
	{
		/// <summary>
		/// What the host does once the plug-in has processed the session, before it goes on.
		/// </summary>
		public Action EndOfProcessing { get; set; }

		public void FireOnOpen()
		{
			Console.WriteLine("FireOnOpen");
		}

		public void FireOnEndOfProcessing()
		{
			Console.WriteLine("FireOnEndOfProcessing");
			EndOfProcessing?.Invoke();
		}

		public void FireOnClose()
		{
			Console.WriteLine("FireOnClose");
		}

		public void FireOnDumpFinished()
		{
			Console.WriteLine("FireOnDumpFinished");
		}

		public void LogInfo(string msgError)
		{
			Console.WriteLine("LogInfo: " + msgError);
		}

		public void SaveToolpath(ICollection<Geometry3dView> lineSegments)
		{
			WriteGeometries("toolpath.txt", lineSegments);
			Console.WriteLine($"SaveToolpath: {lineSegments.Count} segments to toolpath.txt");
		}

		public void CallHelp()
		{
			Console.WriteLine("CallHelp");
		}

		public void SaveTool(ICollection<Geometry3dView> lineSegments, Meshf toolMesh)
		{
			WriteGeometries("tool.txt", lineSegments);
			using (var stream = File.Create("tool.stl"))
			{
				StlIO.WriteSTLBinary(stream, toolMesh);
			}
			Console.WriteLine($"SaveTool: {lineSegments.Count} segments to tool.txt, mesh to tool.stl");
		}

		public void SignalEvent(string categoryName, string eventName)
		{
			Console.WriteLine($"SignalEvent: {categoryName} {eventName}");
		}

		/// <summary>
		/// Prints the view on a page of twice its size at 192 dpi, in four tiles, to print.png.
		/// </summary>
		public void PrintScreenshot(PrintPreviewInfo previewInfo, IPrintHandler printHandler)
		{
			var page = new Size(2 * previewInfo.ViewSize.Width, 2 * previewInfo.ViewSize.Height);
			using (var bitmap = new Bitmap(page.Width, page.Height))
			{
				using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
				{
					IntPtr hdc = graphics.GetHdc();
					foreach (int x in new[] { 0, page.Width / 2 })
					{
						foreach (int y in new[] { 0, page.Height / 2 })
						{
							printHandler.GenerateDetailedScreenshot(hdc, page, new Rectangle(x, y, page.Width / 2, page.Height / 2), Rectangle.Empty, 192);
						}
					}
					graphics.ReleaseHdc(hdc);
				}
				printHandler.Finish();
				bitmap.Save("print.png", System.Drawing.Imaging.ImageFormat.Png);
			}
			Console.WriteLine($"PrintScreenshot: view {previewInfo.ViewSize}, page {page} to print.png");
		}

		public void SetUpdateViewFromWelrivikCallback(ISyncViewHandler syncViewHandler)
		{
			Console.WriteLine("SetUpdateViewFromWelrivikCallback");
		}

		public void UpdateViewToWelrivik(Vectorf centerScene, Vectorf eyeVector, Vectorf upDirection, float virtualScreenWidth)
		{
			Console.WriteLine($"UpdateViewToWelrivik: center {centerScene} eye {eyeVector} up {upDirection} width {virtualScreenWidth}");
		}

		public void UpdateLastViewUsed(Vectorf centerScene, Vectorf eyeVector, Vectorf upDirection, float virtualScreenWidth)
		{
			Console.WriteLine($"UpdateLastViewUsed: center {centerScene} eye {eyeVector} up {upDirection} width {virtualScreenWidth}");
		}

		public void UpdateCodeExpertIOFInputView()
		{
			Console.WriteLine("UpdateCodeExpertIOFInputView");
		}

		public string GetWelrivikUserDirectory()
		{
			Console.WriteLine("GetWelrivikUserDirectory");
			return Environment.CurrentDirectory;
		}

		public void SetUBVSStoredData(string sampleFileNamePath, float collisionTol)
		{
			Console.WriteLine($"SetUBVSStoredData: {sampleFileNamePath} {collisionTol}");
		}

		private static void WriteGeometries(string path, IEnumerable<Geometry3dView> geometries)
		{
			File.WriteAllLines(path, geometries.Select(x => x.Geometry is Line3d line
				? $"line {line.Start} {line.End} {x.Color.Name} {x.LineWidth}"
				: x.Geometry is Polyline3dd polyline
					? $"polyline {string.Join(" ", polyline.Points)} {x.Color.Name} {x.LineWidth}"
					: $"{x.Geometry.GetType().Name} length {x.Geometry.Length} {x.Color.Name} {x.LineWidth}"));
		}
	}
}
