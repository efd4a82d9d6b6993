using System;
using System.Collections.Generic;
using System.Linq;
using MeldeRix.CNCSim;
using MeldeRix.Simulations;
using AxisNode = MeldeRix.CNCSim.AxisNode;
using RotationAxisNode = MeldeRix.CNCSim.RotationAxisNode;

namespace MeldeRix.WrappingClasses.HelperInterfaces
{
	/// <summary>
	/// Creates the interpolators that work directly on a simulator's axis nodes.
	/// </summary>
	public class InterpolationUtilsProvider : IInterpolationUtilsProvider
	{
		public IEngineInterpolator Create(Simulator simulator, double comparisonTolerance)
		{
			return new EngineInterpolator(simulator, comparisonTolerance);
		}

		public IKinematicInterpolationHelper Create(Simulator simulaotr)
		{
			return new KinematicInterpolationHelper(simulaotr);
		}
	}

	/// <summary>
	/// Interpolates between two sets of axis values of one simulator. Axis values are matched by
	/// axis id; an axis only in the start set keeps its value.
	/// <para>
	/// In machine coordinates the axis values move linearly, so a single point describes the path.
	/// In TCP mode, with a kinematic set and XYZ given in machine coordinates, the rotary axes
	/// move linearly (joint axes) and X, Y and Z are solved at each step so that the tool tip
	/// moves on a straight line in the workpiece frame. The workpiece frame is that of the deepest
	/// table rotary axis (the machine when there is none); the tool frame is that of the deepest
	/// head rotary axis, or else the deepest linear axis not carrying the workpiece. The tip lies
	/// ToolLengthOffset below the tool frame's pivot (the rotation point of a head axis, the
	/// origin otherwise) along its -Z axis. The steps are at most the simulator's MaxMoveAngle of
	/// rotary motion apart. Other modes, XYZ given in TCP coordinates and an unset kinematic move
	/// the axes linearly.
	/// </para>
	/// </summary>
	public class EngineInterpolator : IEngineInterpolator
	{
		private readonly Simulator simulator;
		private readonly double comparisonTolerance;

		private TranslationAxisNode xAxis;
		private TranslationAxisNode yAxis;
		private TranslationAxisNode zAxis;
		private RotationAxis[] rotationAxes = new RotationAxis[0];

		/// <summary>
		/// Axis values closer than comparisonTolerance count as equal, and an axis limit is
		/// violated only by more than it.
		/// </summary>
		public EngineInterpolator(Simulator simulator, double comparisonTolerance)
		{
			this.simulator = simulator ?? throw new ArgumentNullException(nameof(simulator));
			this.comparisonTolerance = comparisonTolerance;
		}

		public InterpolationMode InterpolationMode { get; set; } = InterpolationMode.MachineCoords;

		public RotationAxesInterpolation RotationAxesInterpolationMethod { get; set; } = RotationAxesInterpolation.JointAxes;

		public bool XYZInTCPCoordinates { get; set; }

		public float ToolLengthOffset { get; set; }

		public void SetKinematic(TranslationAxisNode xAxis, TranslationAxisNode yAxis, TranslationAxisNode zAxis, RotationAxis firstRotAx, RotationAxis secondRotAx)
		{
			this.xAxis = xAxis;
			this.yAxis = yAxis;
			this.zAxis = zAxis;
			rotationAxes = new[] { firstRotAx, secondRotAx }.Where(x => x?.AxisNode != null).ToArray();
		}

		/// <summary>
		/// The points after startPoint on the way to the point at factor (0 start, 1 end) of the
		/// move to endPoint; the last one is the point at factor. The simulator's axes are left as
		/// they were.
		/// </summary>
		public List<AxisValuePair[]> GetTCPInterpolatedAxesValues(AxisValuePair[] startPoint, AxisValuePair[] endPoint, double factor)
		{
			var endValues = endPoint.ToDictionary(x => x.Id, x => x.Value);
			float EndValue(AxisValuePair start) => endValues.TryGetValue(start.Id, out float value) ? value : start.Value;
			float Linear(AxisValuePair start, double t) => (float)(start.Value + (EndValue(start) - start.Value) * t);

			if (!IsTcpSolved())
			{
				return new List<AxisValuePair[]> { startPoint.Select(x => new AxisValuePair(x.Id, Linear(x, factor))).ToArray() };
			}

			var rotationIds = new HashSet<int>(rotationAxes.Select(x => x.AxisNode.Id));
			double rotaryTravel = startPoint.Where(x => rotationIds.Contains(x.Id))
			                                .Select(x => Math.Abs(EndValue(x) - x.Value) * factor)
			                                .DefaultIfEmpty(0.0).Max();
			int steps = Math.Max(1, (int)Math.Ceiling(rotaryTravel / Math.Max(simulator.Options.MaxMoveAngle, 1e-3f)));

			AxisNode[] linearAxes = { xAxis, yAxis, zAxis };
			Dictionary<AxisNode, float> saved = linearAxes.Concat(rotationAxes.Select(x => (AxisNode)x.AxisNode))
			                                              .ToDictionary(x => x, x => x.Value);
			try
			{
				float StartValue(AxisNode axis) => startPoint.Where(x => x.Id == axis.Id).Select(x => x.Value).DefaultIfEmpty(axis.Value).First();
				float EndOf(AxisNode axis) => endValues.TryGetValue(axis.Id, out float value) ? value : StartValue(axis);

				// Tip of the start and of the end, each with its own axis values.
				foreach (AxisNode axis in saved.Keys)
				{
					axis.Value = StartValue(axis);
				}
				Vectorf startTip = GetTipInWorkpiece();
				foreach (AxisNode axis in saved.Keys)
				{
					axis.Value = EndOf(axis);
				}
				Vectorf endTip = GetTipInWorkpiece();

				var points = new List<AxisValuePair[]>(steps);
				for (int step = 1; step <= steps; step++)
				{
					double t = factor * step / steps;
					foreach (RotationAxis rotationAxis in rotationAxes)
					{
						RotationAxisNode node = rotationAxis.AxisNode;
						node.Value = (float)(StartValue(node) + (EndOf(node) - StartValue(node)) * t);
					}

					Vectorf targetTip = startTip + (endTip - startTip) * (float)t;
					float[] linear = SolveLinearAxes(linearAxes, targetTip, linearAxes.Select(x => (float)(StartValue(x) + (EndOf(x) - StartValue(x)) * t)).ToArray());

					points.Add(startPoint.Select(x =>
					{
						int index = Array.FindIndex(linearAxes, a => a.Id == x.Id);
						if (index >= 0)
						{
							return new AxisValuePair(x.Id, linear[index]);
						}

						return new AxisValuePair(x.Id, Linear(x, t));
					}).ToArray());
				}

				return points;
			}
			finally
			{
				foreach (var pair in saved)
				{
					pair.Key.Value = pair.Value;
				}
			}
		}

		/// <summary>
		/// Sets the axes to endPoint at once. The result names the axes set outside their limits
		/// (limits with MinValue not below MaxValue are not checked); nothing is checked for
		/// collisions and no material is removed.
		/// </summary>
		public SetAxesResult SetAxes(AxisValuePair[] endPoint)
		{
			var violations = new List<AxisLimitViolation>();
			foreach (AxisValuePair axisValue in endPoint)
			{
				var axis = (AxisNode)simulator.GetNodeById(axisValue.Id);
				axis.Value = axisValue.Value;
				if (axis.MinValue < axis.MaxValue)
				{
					if (axisValue.Value < axis.MinValue - comparisonTolerance)
					{
						violations.Add(new AxisLimitViolation(axis, true));
					}
					else if (axisValue.Value > axis.MaxValue + comparisonTolerance)
					{
						violations.Add(new AxisLimitViolation(axis, false));
					}
				}
			}

			simulator.SetAxes();
			return new SetAxesResult(violations.ToArray(), new CollisionInfo[0], false, false);
		}

		public void Dispose()
		{
			xAxis = yAxis = zAxis = null;
			rotationAxes = new RotationAxis[0];
		}

		private bool IsTcpSolved()
		{
			return InterpolationMode == InterpolationMode.TCP && !XYZInTCPCoordinates &&
			       xAxis != null && yAxis != null && zAxis != null;
		}

		/// <summary>
		/// X, Y and Z that put the tip at target with the rotary axes as they are: the tip moves
		/// affinely with the linear axes, so one solve from a unit step on each axis is exact.
		/// Falls back to the given values when the axes cannot reach every direction.
		/// </summary>
		private float[] SolveLinearAxes(AxisNode[] linearAxes, Vectorf target, float[] fallback)
		{
			for (int i = 0; i < linearAxes.Length; i++)
			{
				linearAxes[i].Value = fallback[i];
			}

			Vectorf tip = GetTipInWorkpiece();
			var columns = new Vectorf[linearAxes.Length];
			for (int i = 0; i < linearAxes.Length; i++)
			{
				linearAxes[i].Value = fallback[i] + 1.0f;
				columns[i] = GetTipInWorkpiece() - tip;
				linearAxes[i].Value = fallback[i];
			}

			double determinant = columns[0] * (columns[1] % columns[2]);
			if (Math.Abs(determinant) < 1e-9)
			{
				return fallback;
			}

			// Cramer's rule for columns * delta = target - tip.
			Vectorf rest = target - tip;
			return new[]
			{
				(float)(fallback[0] + rest * (columns[1] % columns[2]) / determinant),
				(float)(fallback[1] + columns[0] * (rest % columns[2]) / determinant),
				(float)(fallback[2] + columns[0] * (columns[1] % rest) / determinant),
			};
		}

		private Vectorf GetTipInWorkpiece()
		{
			MachineItemNode workpieceNode = GetWorkpieceNode();
			MachineItemNode toolNode = GetToolNode(workpieceNode);

			Vectorf pivot = toolNode is RotationAxisNode rotationAxisNode
				? new Vectorf(rotationAxisNode.RotationPoint)
				: new Vectorf();
			Vectorf tipInTool = pivot - Vectorf.UnitZ * ToolLengthOffset;

			TransformationMatrixManaged toolToWorld = toolNode?.GlobalMatrix ?? new TransformationMatrixManaged();
			TransformationMatrixManaged worldToWorkpiece = workpieceNode?.GlobalMatrix.Inverted() ?? new TransformationMatrixManaged();
			return TransformationMatrixManaged.TransformPoint(worldToWorkpiece * toolToWorld, tipInTool);
		}

		private MachineItemNode GetWorkpieceNode()
		{
			return Deepest(rotationAxes.Where(x => x.Type == RotationAxis.AxisType.Table).Select(x => (MachineItemNode)x.AxisNode));
		}

		private MachineItemNode GetToolNode(MachineItemNode workpieceNode)
		{
			MachineItemNode head = Deepest(rotationAxes.Where(x => x.Type == RotationAxis.AxisType.Head).Select(x => (MachineItemNode)x.AxisNode));
			if (head != null)
			{
				return head;
			}

			var workpieceChain = workpieceNode == null
				? new HashSet<MachineItemNode>()
				: new HashSet<MachineItemNode>(workpieceNode.FindAllAbove<MachineItemNode>()) { workpieceNode };
			return Deepest(new MachineItemNode[] { xAxis, yAxis, zAxis }.Where(x => !workpieceChain.Contains(x)));
		}

		private static MachineItemNode Deepest(IEnumerable<MachineItemNode> nodes)
		{
			return nodes.OrderByDescending(x => x.FindAllAbove<MachineItemNode>().Count).FirstOrDefault();
		}
	}

	/// <summary>
	/// Moves a simulator's axes to a position in equal steps, each no longer than the axis's
	/// maximum step (its own MaxMoveLength or MaxMoveAngle, else the simulator's options).
	/// </summary>
	public class KinematicInterpolationHelper : IKinematicInterpolationHelper
	{
		private readonly Simulator simulator;

		public KinematicInterpolationHelper(Simulator simulator)
		{
			this.simulator = simulator ?? throw new ArgumentNullException(nameof(simulator));
		}

		/// <summary>
		/// The handler, if any, is called after each step is set.
		/// </summary>
		public void MoveToPosition(AxisValuePair[] axesValues, IInterpolationStepHandler handler)
		{
			var moves = axesValues.Select(x => (axis: (AxisNode)simulator.GetNodeById(x.Id), target: x.Value))
			                      .Select(x => (x.axis, start: x.axis.Value, x.target))
			                      .ToList();

			int numSteps = 1;
			foreach (var move in moves)
			{
				float maxStep = move.axis is RotationAxisNode
					? move.axis.MaxMoveAngle ?? simulator.Options.MaxMoveAngle
					: move.axis.MaxMoveLength ?? simulator.Options.MaxMoveLength;
				if (maxStep > 0)
				{
					numSteps = Math.Max(numSteps, (int)Math.Ceiling(Math.Abs(move.target - move.start) / maxStep));
				}
			}

			for (int stepIdx = 0; stepIdx < numSteps; stepIdx++)
			{
				float t = (float)(stepIdx + 1) / numSteps;
				foreach (var move in moves)
				{
					move.axis.Value = move.start + (move.target - move.start) * t;
				}

				simulator.SetAxes();
				handler?.OnInterpolationStep(stepIdx, numSteps);
			}
		}

		/// <summary>
		/// The current value of every axis of the machine.
		/// </summary>
		public Dictionary<AxisNode, float> GetAxisValues()
		{
			var machine = simulator.MachineDefinition;
			if (machine == null)
			{
				return new Dictionary<AxisNode, float>();
			}

			return machine.FindAllBelow<AxisNode>().ToDictionary(x => x, x => x.Value);
		}
	}
}
