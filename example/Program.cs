using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace MeldeRix.Example
{
	/// <summary>
	/// A host: creates the plug-in's start class and streams one session into it, the API log
	/// named on the command line or, with none (or a usage mode such as Verify), a short milling
	/// session of its own, which the plug-in writes to example.apilog at EndSession. Then prints
	/// what the plug-in holds.
	/// </summary>
	public static class Program
	{
		private const string ApiLogFile = "example.apilog";

		public static int Main(string[] args)
		{
			var ubvs = new WelrivikUbvs(new ConsoleListener());
			if (args.Length > 0 && !Enum.TryParse(args[0], out SimulationType _))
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
				StreamSession(ubvs, ApiLogFile, args.Length > 0 ? (SimulationType)Enum.Parse(typeof(SimulationType), args[0]) : SimulationType.Backplot);
			}
			PrintSession(ubvs.DataProvider);
			Console.WriteLine($"  simulation: {ubvs.Simulation?.SimType} at {ubvs.Simulation?.CurrentPosition}, at max step {ubvs.Simulation?.IsAtMaxStep}");
			return 0;
		}

		/// <summary>
		/// A 100 x 80 x 30 block, a 10 mm end mill, and one pocket pass with an arc.
		/// </summary>
		public static void StreamSession(ISimulationStream host, string apiLogFile, SimulationType usageMode)
		{
			host.StartSession(Unit.mm, new UbvsStartupInfo { clearCachedOperations = true });
			host.AddStock(LatheComponents.LeftStock, CreateBlock(new Vectorf(0, 0, -30), new Vectorf(100, 80, 0)), Color.FromArgb(246, 109, 109));
			host.SetWCSMatrix(TransformationMatrixManaged.Create3dTranslation(10, 5, 0).Cast());

			var holder = new ToolHolder(Unit.mm, new Point2d<double>(16, 0), new Point2d<double>(16, 30), new Point2d<double>(25, 30), new Point2d<double>(25, 60));
			var toolInfo = new ToolInfo
			{
				ToolNumber = 1,
				ToolLabel = "T1 end mill D10",
				ActiveOperationCuttingTool = true,
				CuttingPartColor = Color.Gold,
				ShaftColor = Color.Gray,
				ArborColor = Color.DimGray,
				HolderColor = Color.SteelBlue,
			};
			host.SetTool(toolInfo, new EndMill(10, holder, 20, 50, new ToolArbor(Unit.mm), Unit.mm), 0);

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
			host.SetUsageMode(usageMode, SimulationTypes.Backplot | SimulationTypes.Verify);
			host.EndSession(apiLogFile);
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
			Console.WriteLine($"  units {data.Units}, IOF flavour {data.IOFFlavour}");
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
	/// Prints each callback; saved toolpaths and tools go to files.
	/// </summary>
	public class ConsoleListener : IWelrivikUbvsEventListener
	{
		public void FireOnOpen()
		{
			Console.WriteLine("FireOnOpen");
		}

		public void FireOnEndOfProcessing()
		{
			Console.WriteLine("FireOnEndOfProcessing");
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

		public void PrintScreenshot(PrintPreviewInfo previewInfo, IPrintHandler printHandler)
		{
			Console.WriteLine($"PrintScreenshot: view {previewInfo.ViewSize}");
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
				: $"{x.Geometry.GetType().Name} length {x.Geometry.Length} {x.Color.Name} {x.LineWidth}"));
		}
	}
}
