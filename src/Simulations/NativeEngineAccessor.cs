using System.Collections.Generic;
using System.Linq;
using MeldeRix.CNCSim;

namespace MeldeRix.Simulations
{
	/// <summary>
	/// Sets axis values on the engine's axis nodes, one result per set of values. An axis value
	/// outside the node's MinValue..MaxValue is reported as a limit violation. The engine is asked
	/// for no collisions and no material removal here, so results carry none.
	/// </summary>
	public class NativeEngineAccessor : INativeEngineAccessor
	{
		public SetAxesResult[] SetAxes(Simulator simulator, MoveCommandsContainer moveCommandsContainer, NodeCache nodeCache)
		{
			// One result per segment, in the order the container lists them, so the results run
			// parallel to its MovePositionBuffer.
			return moveCommandsContainer.GetAllSegments().Select(x => SetAxes(simulator, x)).ToArray();
		}

		public SetAxesResult[] SetAxes(Simulator simulator,
			IReadOnlyList<AxisValuePair[]> bufferedAxesValues,
			IReadOnlyList<bool> moveFeedRapidMOveFlagBuffer)
		{
			return bufferedAxesValues.Select(x => SetAxes(simulator, x)).ToArray();
		}

		public SetAxesResult SetAxes(Simulator simulator, AxisValuePair[] axesValues, bool isRapid)
		{
			return SetAxes(simulator, axesValues);
		}

		public SetAxesResult SetAxes(Simulator simulator, AxisValuePair[] axesValues)
		{
			var violations = new List<AxisLimitViolation>();
			foreach (AxisValuePair axisValue in axesValues)
			{
				var axis = (AxisNode)simulator.GetNodeById(axisValue.Id);
				axis.Value = axisValue.Value;
				if (axisValue.Value < axis.MinValue)
				{
					violations.Add(new AxisLimitViolation(axis, true));
				}
				else if (axisValue.Value > axis.MaxValue)
				{
					violations.Add(new AxisLimitViolation(axis, false));
				}
			}
			simulator.SetAxes();
			return new SetAxesResult(violations.ToArray(), new CollisionInfo[0], false, false);
		}

		/// <summary>
		/// The arcs are not interpolated: each buffered segment is set as it is.
		/// </summary>
		public SetAxesResult[] SetAxes(Simulator simulator,
			IReadOnlyList<AxisValuePair[]> bufferedAxesValues,
			IReadOnlyList<ArcCommandParameters> arcCommandBuffer,
			NodeCache nodeCache,
			IReadOnlyList<bool> moveFeedRapidMOveFlagBuffer)
		{
			return SetAxes(simulator, bufferedAxesValues, moveFeedRapidMOveFlagBuffer);
		}

		public void SetAxes_NoResult(Simulator simulator, AxisValuePair[] axesValues)
		{
			SetAxes(simulator, axesValues);
		}

		public void SetAxes_NoResult(Simulator simulator, AxisValuePair[] axesValues, bool isRapid)
		{
			SetAxes(simulator, axesValues);
		}
	}
}
