using System;
using System.Collections.Generic;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using static MeldeRix.Util.MathUtil;

namespace MeldeRix
{
	/// <summary>
	/// Tooling to interpolate between two <see cref="VerifyMove"/>s and compute intermediate <see cref="VerifyMove"/>s.
	/// </summary>
	public class VerifyMoveInterpolator
	{
		private readonly VerifyMove from;
		private readonly VerifyMoveData fromData;
		private readonly VerifyMove to;
		private readonly VerifyMoveData toData;

		private readonly bool sameMove;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="from">Origin <see cref="VerifyMove"/></param>
		/// <param name="to">Target <see cref="VerifyMove"/></param>
		/// <param name="sameMove">Hint if the given move is a the same move just with different toolpath</param>
		/// <exception cref="ArgumentException">If invalid arguments were passed in</exception>
		public VerifyMoveInterpolator(VerifyMove from, VerifyMove to, bool sameMove)
		{
			// Both ends need verification data, because all interpolation reads their CNCData.
			if (!from.MoveData.HasValue)
			{
				throw new ArgumentException("MoveData required.", "from");
			}

			if (!to.MoveData.HasValue)
			{
				throw new ArgumentException("MoveData required", "to");
			}

			this.from = from;
			this.to = to;

			this.fromData = this.from.MoveData.Value;
			this.toData = this.to.MoveData.Value;
			this.sameMove = sameMove;
		}

		/// <summary>
		/// Return number of steps it takes to interpolate this verify move at the given step size.
		/// </summary>
		/// <param name="maxLength">Step size</param>
		/// <returns>number of steps.</returns>
		public int GetNumInterpolationSteps(float maxLength, bool checkKinematicCompatability = false)
		{
			// If the transforms differ, interpolation would blend across incompatible coordinate
			// frames, so the move is done in one step.
			if (checkKinematicCompatability && !IsKinematicallyCompatible())
			{
				return 1;
			}

			float totalLength;
			if (toData.ArcData.HasValue)
			{
				// Arc length is measured from the start position around the target arc's centre,
				// not along a chord.
				totalLength = GetArcLength(fromData.CNCData, toData.ArcData.Value);
			}
			else
			{
				totalLength = GetLineLength(fromData.CNCData, toData.CNCData);
			}

			// Take into account the wire holder lenght.
			//
			if (toData.UpperWireHolderCNCData.HasValue && fromData.UpperWireHolderCNCData.HasValue)
			{
				float lengthForWireHolder;
				if (toData.ArcData.HasValue)
				{
					lengthForWireHolder = GetArcLength(fromData.UpperWireHolderCNCData.Value, toData.ArcData.Value);
				}
				else
				{
					lengthForWireHolder = GetLineLength(fromData.UpperWireHolderCNCData.Value, toData.UpperWireHolderCNCData.Value);
				}

				// The longer of the tool path and the upper holder path sets the step count, so
				// neither moves more than maxLength per step.
				totalLength = Math.Max(totalLength, lengthForWireHolder);
			}

			// At least one step even for zero length. For example, length 10 with maxLength 3
			// gives ceil(3.33) = 4 steps.
			return Math.Max(1, (int)Math.Ceiling(totalLength / maxLength));
		}

		/// <summary>
		/// Return number of steps it takes to interpolate this verify move at the given tolerance.
		/// </summary>
		/// <param name="arcTolerance">Desired tolerance in (mm)</param>
		/// <returns>number of steps.</returns>
		public int GetNumArcSegments(float arcTolerance, bool checkKinematicCompatability = false)
		{
			if (checkKinematicCompatability && !IsKinematicallyCompatible())
			{
				return 1;
			}

			if (!toData.ArcData.HasValue)
			{
				throw new InvalidOperationException("Not an arc move.");
			}

			float startAngle = 0.0f;
			if (sameMove)
			{
				if (!fromData.ArcData.HasValue)
				{
					throw new InvalidOperationException("Not an arc move.");
				}
				// For the same move, only the remaining sweep past the previous sweep angle is
				// segmented.
				startAngle = fromData.ArcData.Value.SweepAngle;
			}

			float radius = GetRadius(fromData.CNCData, toData.ArcData.Value);

			// Take into account the wire holder lenght.
			//
			if (fromData.UpperWireHolderCNCData.HasValue)
			{
				radius = Math.Max(radius, GetRadius(fromData.UpperWireHolderCNCData.Value, toData.ArcData.Value));
			}

			// The chord angle keeps the sagitta within tolerance. For example, with radius 10 and
			// tolerance 0.01, acos(0.999)·2 ≈ 5.1°. A tolerance at least twice the radius makes
			// acos return NaN.
			double arcSegmentAngle = MathUtil.ToDegrees(2.0 * Math.Acos(1.0 - (arcTolerance / radius)));

			return Math.Max(1, (int)Math.Ceiling(Math.Abs(toData.ArcData.Value.SweepAngle - startAngle) / arcSegmentAngle));
		}

		/// <summary>
		/// Compute interpolated move at the given interpolation factor.
		/// </summary>
		/// <param name="factor">Factor in the ragne [0.0, 1.0]</param>
		/// <returns><see cref="VerifyMove"/></returns>
		/// <exception cref="ArgumentOutOfRangeException">If factor is outside of valid range.</exception>
		public VerifyMove GetInterpolatedMove(float factor)
		{
			// Values up to 1e-5 outside [0, 1] are accepted and snapped to the endpoints below.
			if (IsGt(0.0f, factor, 1E-5f) || IsGt(factor, 1.0f, 1E-5f))
			{
				throw new ArgumentOutOfRangeException(nameof(factor), "Must be in range [0.0, 1.0].");
			}

			if (IsEq(factor, 0.0f, 1E-5f))
			{
				// The endpoints return the original instances, not copies, so callers share them.
				return from;
			}

			if (IsEq(factor, 1.0f, 1E-5f))
			{
				return to;
			}

			// The clone keeps all of the target's data; only the fields below are interpolated.
			VerifyMoveData interpolatedData = toData.Clone();

			if (toData.ArcData.HasValue)
			{
				var (interpolatedCNCData, interpolatedArcData) = GetInterpolatedArc(
					fromData.CNCData,
					toData.CNCData,
					fromData.ArcData,
					toData.ArcData.Value,
					sameMove,
					factor);

				interpolatedData.CNCData = interpolatedCNCData;
				interpolatedData.ArcData = Optional.Some(interpolatedArcData);

				if (toData.UpperWireHolderCNCData.HasValue && fromData.UpperWireHolderCNCData.HasValue)
				{
					var (interpolatedWireData, _) = GetInterpolatedArc(
						fromData.UpperWireHolderCNCData.Value,
						toData.UpperWireHolderCNCData.Value,
						fromData.ArcData,
						toData.ArcData.Value,
						sameMove,
						factor);

					interpolatedData.UpperWireHolderCNCData = Optional.Some(interpolatedWireData);
				}
			}
			else
			{
				CNCData interpolatedCNCData = GetInterpolatedLine(
					fromData.CNCData,
					toData.CNCData,
					factor);

				interpolatedData.CNCData = interpolatedCNCData;

				if (toData.UpperWireHolderCNCData.HasValue && fromData.UpperWireHolderCNCData.HasValue)
				{
					CNCData interpolatedWireData = GetInterpolatedLine(
						fromData.UpperWireHolderCNCData.Value,
						toData.UpperWireHolderCNCData.Value,
						factor);

					interpolatedData.UpperWireHolderCNCData = Optional.Some(interpolatedWireData);
				}
			}

			if (toData.RotaryData.HasValue)
			{
				interpolatedData.RotaryData = Optional.Some(toData.RotaryData.Value.Clone());
				if (fromData.RotaryData.HasValue)
				{
					// The angle is interpolated linearly. Without rotary data at the start, the
					// target angle is used unchanged.
					interpolatedData.RotaryData.Value.Angle = fromData.RotaryData.Value.Angle + factor * (toData.RotaryData.Value.Angle - fromData.RotaryData.Value.Angle);
				}
			}

			// The new move receives the target's already rotated MachinePosition and rotary data,
			// so the constructor rotates again. to.Flags already holds derived flags, which are
			// only OR-ed.
			return new VerifyMove(to.MoveInfo, to.Flags, Optional.Some(interpolatedData), to.MachinePosition)
			{
				ActiveBlockDrills = to.ActiveBlockDrills,
				CutoffStrategy = to.CutoffStrategy,
				IsLeftClampEngaged = to.IsLeftClampEngaged,
				IsRightClampEngaged = to.IsRightClampEngaged,
				LatheMatrix = to.LatheMatrix,
				PerformCutoffCheck = false,
				UseCenterPoint = to.UseCenterPoint,
				WCSMatrix = to.WCSMatrix
			};
		}

		/// <summary>
		/// Compute interpolated moves that can be wired together to form the original path of the move.
		/// </summary>
		/// <param name="numSteps">How many movess to interpolate into.</param>
		/// <returns><see cref="VerifyMove"/></returns>
		/// <exception cref="ArgumentOutOfRangeException">If factor is outside of valid range.</exception>
		public List<VerifyMove> GetInterpolatedMoves(int numSteps)
		{
			if (numSteps <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(numSteps), "Must be >= 1");
			}

			List<VerifyMove> interpolatedMoves = new List<VerifyMove>();
			float step = 1.0f / numSteps;
			// Starts at 1 so the start move itself is not returned, and the last element is the
			// target move.
			for (int i = 1; i <= numSteps; i++)
			{
				VerifyMove interpolatedMove = GetInterpolatedMove(step * i);

				interpolatedMoves.Add(interpolatedMove);
			}

			return interpolatedMoves;
		}

		/// <summary>
		/// Flag indicating wheter or not <see cref="VerifyMove"/> can be interpolated between.
		/// </summary>
		/// <returns>false if certain transforms don't match</returns>
		public bool IsKinematicallyCompatible()
		{
			// Reference equality, not value equality: matrices rebuilt with equal values still
			// count as incompatible.
			bool compatible = ReferenceEquals(from.MachinePosition, to.MachinePosition)
				&& ReferenceEquals(from.LatheMatrix, to.LatheMatrix)
				&& ReferenceEquals(from.WCSMatrix, to.WCSMatrix);

			return compatible;
		}

		private float GetRadius(CNCData fromData, ArcData arcData)
		{
			return (fromData.Position - arcData.Center).Length;
		}

		private float GetArcLength(CNCData fromData, ArcData arcData)
		{
			float radius = GetRadius(fromData, arcData);
			// SweepAngle is in degrees. For example, radius 5 with sweep 90° gives about 7.85.
			return 2.0f * (float)Math.PI * radius * Math.Abs(arcData.SweepAngle) / 360.0f;
		}

		private float GetLineLength(CNCData from, CNCData to)
		{
			return (from.Position - to.Position).Length;
		}

		private Frame GetFrame(CNCData cncData)
		{
			return new Frame(cncData.Position, cncData.Orientation.OrientationToQuaternion(cncData.ToolAngle));
		}

		private CNCData GetInterpolatedLine(CNCData startCNCData, CNCData endCNCData, float factor)
		{
			Frame fromFrame = GetFrame(startCNCData);
			Frame toFrame = GetFrame(endCNCData);

			Frame frame = new LinearCutInterpolator(fromFrame, toFrame).GetFrame(factor);

			CNCData interpolatedData = endCNCData.Clone();
			interpolatedData.Position = frame.Position;
			interpolatedData.Orientation = frame.GetAxis();
			// ToolAngle is taken from the interpolated quaternion so the rotation about the tool
			// axis is blended as well.
			interpolatedData.ToolAngle = frame.Orientation.AngleDegrees;

			return interpolatedData;
		}

		private Tuple<CNCData, ArcData> GetInterpolatedArc(
			CNCData startCNCData,
			CNCData endCNCData,
			Optional<ArcData> fromArcData,
			ArcData toArcData,
			bool sameMove,
			float factor)
		{
			float startAngle = 0.0f;
			float startHeightChange = 0.0f;
			float startRadiusChange = 0.0f;

			if (sameMove)
			{
				if (!fromArcData.HasValue)
				{
					throw new InvalidOperationException("Not an arc move.");
				}
				startAngle = fromArcData.Value.SweepAngle;
				startHeightChange = fromArcData.Value.HeightChange;
				startRadiusChange = fromArcData.Value.RadiusChange;
			}

			Frame fromFrame = GetFrame(startCNCData);
			// The sweep starts from the start frame using the target arc's centre and normal, so
			// the wire holder data is swept about the same arc.
			Frame frame = new ArcSweepInterpolator(fromFrame,
				toArcData.SweepAngle - startAngle,
				toArcData.Center,
				toArcData.Normal,
				toArcData.HeightChange - startHeightChange,
				toArcData.RadiusChange - startRadiusChange)
				.GetFrame(factor);

			CNCData interpolatedCNCData = endCNCData.Clone();
			interpolatedCNCData.Position = frame.Position;
			interpolatedCNCData.Orientation = frame.GetAxis();

			ArcData interpolatedArcData = toArcData.Clone();
			// Stored values are scaled from the start of this move, so they are cumulative per
			// factor, matching the differencing in GetArcDataForVerification.
			interpolatedArcData.HeightChange = (toArcData.HeightChange - startHeightChange) * factor;
			interpolatedArcData.RadiusChange = (toArcData.RadiusChange - startRadiusChange) * factor;
			interpolatedArcData.SweepAngle = (toArcData.SweepAngle - startAngle) * factor;

			return new Tuple<CNCData, ArcData>(interpolatedCNCData, interpolatedArcData);
		}
	}
}
