using System.Collections.Generic;
using System.Linq;
using MeldeRix.CNCSim;
using MeldeRix.Util.Extensions;

namespace MeldeRix.Simulations
{
	/// <summary>
	/// Sets axis values on the engine's axis nodes, one result per set of values. An axis value
	/// outside the node's MinValue..MaxValue is reported as a limit violation. The collisions are
	/// the engine's collision pairs whose global bounding boxes overlap then (no finer search); the
	/// engine is asked for no material removal here, so results carry none.
	/// </summary>
	public class NativeEngineAccessor : INativeEngineAccessor
	{
		public SetAxesResult[] SetAxes(Simulator simulator, MoveCommandsContainer moveCommandsContainer, NodeCache nodeCache)
		{
			// One result per segment, in the order the container lists them, so the results run
			// parallel to its MovePositionBuffer.
			return SetAxes(simulator, moveCommandsContainer.GetAllSegments(), moveCommandsContainer.GetAllSegmentsIsRapid());
		}

		public SetAxesResult[] SetAxes(Simulator simulator,
			IReadOnlyList<AxisValuePair[]> bufferedAxesValues,
			IReadOnlyList<bool> moveFeedRapidMOveFlagBuffer)
		{
			// The IOF simulation hands an empty flag buffer: segments without a flag are not rapid.
			return bufferedAxesValues.Select((x, i) => SetAxes(simulator, x, i < moveFeedRapidMOveFlagBuffer.Count && moveFeedRapidMOveFlagBuffer[i])).ToArray();
		}

		public SetAxesResult SetAxes(Simulator simulator, AxisValuePair[] axesValues)
		{
			return SetAxes(simulator, axesValues, false);
		}

		public SetAxesResult SetAxes(Simulator simulator, AxisValuePair[] axesValues, bool isRapid)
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
			CollisionInfo[] collisions = simulator.Options.IsCollisionCheckingEnabled
				? simulator.GetCollisionPairs()
					.Where(x => Overlap(GetGlobalBoundingBox(x.First, x.Second, isRapid), GetGlobalBoundingBox(x.Second, x.First, isRapid)))
					.Select(x => new CollisionInfo((x.First, x.Second), true, 0))
					.ToArray()
				: new CollisionInfo[0];
			return new SetAxesResult(violations.ToArray(), collisions, false, collisions.Length > 0);
		}

		/// <summary>
		/// The node's global box; null without geometry. Outside rapid moves a tool's cutting part
		/// cuts a stock rather than collides with it, so against a stock only the tool's other
		/// parts count.
		/// </summary>
		private static BoundingBoxf GetGlobalBoundingBox(GeometryNode node, GeometryNode other, bool isRapid)
		{
			if (!isRapid && other is StockNode && node is ToolNode toolNode && toolNode.IsToolSet)
			{
				BoundingBoxd box = toolNode.GetTool().Tool.GetToolPartBoundingBox(ToolPartFlags.UpperTool | ToolPartFlags.Holder);
				return box?.Cast().Transformed(node.GlobalMatrix);
			}
			return node.GetGlobalBoundingBox();
		}

		/// <summary>
		/// True if the boxes share more than a face: a stock resting on a fixture does not collide.
		/// </summary>
		private static bool Overlap(BoundingBoxf a, BoundingBoxf b)
		{
			return a != null && b != null
				&& a.LowerLeft.X < b.UpperRight.X && b.LowerLeft.X < a.UpperRight.X
				&& a.LowerLeft.Y < b.UpperRight.Y && b.LowerLeft.Y < a.UpperRight.Y
				&& a.LowerLeft.Z < b.UpperRight.Z && b.LowerLeft.Z < a.UpperRight.Z;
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
