/*
 * Groups IOF data: stocks, workpieces, global transforms and tools, plus one machine operation
 * list with its move length calculator. Disposing releases the meshes, tools, list and calculator.
 * The finalizer path releases nothing and only marks the instance disposed.
 */
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using System;
using System.Collections.Generic;

namespace MeldeRix
{
	public class IOFData : IDisposable
	{
		bool disposed;

		/// <summary>
		/// Stocks, Workpieces and StreamInfos are left null here and must be assigned before use;
		/// the other collections start empty and both flags start false.
		/// </summary>
		public IOFData(OperationList<MachineOperation, MachineMove> machineOperations,
			IMachineMoveLengthCalculator machineMoveLengthCalculator)
		{
			ToolpathExportTransforms = new Dictionary<ArmOrTurretStockPair, TransformationMatrixManaged>();
			Operations = machineOperations;
			MachineMoveLengthCalculator = machineMoveLengthCalculator;
			ManualControlAxes = new string[0]{};
			AllJawAxisTranslationNames = new List<string>();
			GlobalTransforms = new Dictionary<string, TransformationMatrixManaged>();
			GlobalTools = new Dictionary<string, ToolJob>();
			AdditiveSimulation = false;
			LegacyArcs = false;
		}

		~IOFData()
		{
			Dispose(false);
		}

		protected void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					// Null-conditional because Stocks and Workpieces may never have been assigned,
					// and GlobalTools can be set to null through its setter.
					Stocks?.Values.DisposeAll();
					Workpieces?.Values.DisposeAll();
					GlobalTools?.Values.DisposeAll();

					// Disposing IOFData also disposes the list and calculator passed to its
					// constructor, so callers must not keep using them afterwards.
					Operations.Dispose();
					(MachineMoveLengthCalculator as IDisposable)?.Dispose();
				}

				disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public Dictionary<string, Meshf> Stocks { get; set; }

		public Dictionary<ArmOrTurretStockPair, TransformationMatrixManaged> ToolpathExportTransforms { get; set; }

		public Dictionary<string, Meshf> Workpieces { get; set; }

		public Dictionary<string, TransformationMatrixManaged> GlobalTransforms { get; set; }

		public Dictionary<string, ToolJob> GlobalTools { get; set; }

		public OperationList<MachineOperation, MachineMove> Operations { get; private set; }

		public IMachineMoveLengthCalculator MachineMoveLengthCalculator { get; private set; }

		public string[] ManualControlAxes { get; set; }

		public List<string> AllJawAxisTranslationNames { get; set; }

		public Dictionary<int, StreamInfo> StreamInfos { get; set; }

		public float MaxMoveLength { get; set; }

		public float MaxMoveAngle { get; set; }

		public TransformationMatrixManaged WCSOffset { get; set; }

		public bool AdditiveSimulation { get; set; }

		public bool LegacyArcs { get; set; }
	}
}
