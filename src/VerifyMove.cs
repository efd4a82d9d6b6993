using System;
using System.Collections.Generic;
using System.Linq;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using Point2d = MeldeRix.Point2d<float>;
using Point3d = MeldeRix.Point3d<float>;
using Vectorf = MeldeRix.Vectorf;

namespace MeldeRix
{
	/// <summary>
	/// A move that can be used within a VerifyOperation.
	/// </summary>
	public class VerifyMove : Move
	{
		#region Public Properties
		/// <summary>
		/// Verification data. Will be ignored if no CNCData is present.
		/// </summary>
		public Optional<VerifyMoveData> MoveData { get; set; }

		/// <summary>
		/// Mapping for the machine component to the global position.
		/// </summary>
		public IDictionary<LatheComponents, TransformationMatrixManaged> MachinePosition { get; set; }

		/// <summary>
		/// Additional mapping for the Lathe Root to global movement.
		/// </summary>
		public TransformationMatrixManaged LatheMatrix { get; set; }

		/// <summary>
		/// Additional mapping for the WorkCoordinateSystem to lathe movement.
		/// </summary>
		public TransformationMatrixManaged WCSMatrix { get; set; }

		/// <summary>
		/// flag whether to use the tool's centerpoint (default) or tip point
		/// </summary>
		public bool UseCenterPoint { get; set; }

		/// <summary>
		/// Drills which need verification
		/// </summary>
		public List<int> ActiveBlockDrills { get; set; }

		/// <summary>
		/// Whether to perform cutoff check for this move or not.
		/// </summary>
		public bool PerformCutoffCheck { get; set; }

		/// <summary>
		/// Into which part of a cutoff keeping pair does a <see cref="VerifyMove"/> fall
		/// </summary>
		public LatheCutOffKeepPartStock CutoffStrategy { get; set; }

		/// <summary>
		/// Whether to perform clamp check for this move or not.
		/// </summary>
		public bool PerformClampCheck { get; set; }

		public bool IsLeftClampEngaged { get; set; }

		public bool IsRightClampEngaged { get; set; }

		#endregion

		private static readonly IEnumerable<LatheComponents> AllLatheComponents = (IEnumerable<LatheComponents>)Enum.GetValues(typeof(LatheComponents));

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="moveInfo"><see cref="Optional"/> <see cref="MoveInfo"/></param>
		/// <param name="flags"><see cref="MoveFlags"/></param>
		/// <param name="moveData"><see cref="Optional"/> <see cref="VerifyMoveData"/></param>
		/// <param name="machinePosition">Dictionary mapping machine component to <see cref="TransformationMatrixManaged"/></param>
		/// <exception cref="ArgumentException">
		/// If wrong combination of values is passed
		/// </exception>
		public VerifyMove(
			Optional<MoveInfo> moveInfo,
			MoveFlags flags,
			Optional<VerifyMoveData> moveData,
			IDictionary<LatheComponents, TransformationMatrixManaged> machinePosition) : base(moveInfo, AdjustMoveFlags(moveData, flags))
		{
			// Verification data without CNCData is rejected here, since the getters below read
			// CNCData without a null check.
			if ((moveData.HasValue && (moveData.Value.CNCData == null)))
			{
				throw new ArgumentException("CNCData must not be null", nameof(moveData));
			}

			// Every enum value must map to a non-null matrix, so later lookups such as
			// GetGlobalTransform and GetArcDataForVerification can index MachinePosition without
			// TryGetValue.
			foreach (LatheComponents component in AllLatheComponents)
			{
				TransformationMatrixManaged value;
				if (!machinePosition.TryGetValue(component, out value) || value is null)
				{
					throw new ArgumentException("Must contain valid item foreach machine component.", nameof(machinePosition));
				}
			}

			// When rotary data is present, each component matrix is pre-multiplied by the rotary
			// rotation, so MachinePosition already includes the rotary move. The caller's
			// dictionary is left untouched and a new one is stored.
			if (moveData.HasValue && moveData.Value.RotaryData.HasValue)
			{
				Dictionary<LatheComponents, TransformationMatrixManaged> temp =
					new Dictionary<LatheComponents, TransformationMatrixManaged>();
				RotaryData latheData = moveData.Value.RotaryData.Value;
				TransformationMatrix rotationMatrix = TransformationMatrix.Create3dRotation(latheData.Axis, latheData.BasePoint, latheData.Angle);
				// Iterates the caller's keys rather than AllLatheComponents, so any extra keys are
				// also rotated and kept.
				foreach (LatheComponents latheComponent in machinePosition.Keys)
				{
					temp[latheComponent] = rotationMatrix * machinePosition[latheComponent];
				}

				MachinePosition = temp;
			}
			else
			{
				// The caller's dictionary is stored by reference. IsKinematicallyCompatible relies
				// on this reference identity.
				MachinePosition = machinePosition;
			}

			MoveData = moveData;
			// Starts empty so Contains checks in the frame calculator always have a list to query.
			ActiveBlockDrills = new List<int>();
		}
		/// <summary>
		/// Get current position without applying any of the transformation matrices.
		/// </summary>
		/// <param name="isUpperWireHolder">If true, the upper holder position data will be returned, otherwise the lower holders.</param>
		/// <returns><see cref="Vectorf"/></returns>
		public Vectorf GetPosition(bool isUpperWireHolder)
		{
			// Throws through Optional.Value if MoveData is absent; callers must only use this on
			// moves that carry verification data.
			VerifyMoveData moveData = MoveData.Value;
			if (!isUpperWireHolder)
			{
				return moveData.CNCData.Position;
			}

			if (!moveData.UpperWireHolderCNCData.HasValue)
			{
				// Without upper wire holder data a default vector is returned rather than failing,
				// so non-wire moves can be queried uniformly.
				return new Vectorf();
			}

			return moveData.UpperWireHolderCNCData.Value.Position;
		}
		/// <summary>
		/// Get the tool contact point without applying any of the transformation matrices.
		/// </summary>
		/// <returns><see cref="Vectorf"/></returns>
		public Vectorf GetToolContactPoint()
		{
			VerifyMoveData moveData = MoveData.Value;
			if (!moveData.CNCData.ToolContactPoint.HasValue)
			{
				// NaN signals "no contact point" so callers can tell it apart from a real point at
				// the origin.
				return Vectorf.NaN;
			}

			return moveData.CNCData.ToolContactPoint.Value;
		}
		/// <summary>
		/// Get current position without applying any of the transformation matrices.
		/// </summary>
		/// <returns><see cref="Vectorf"/></returns>
		public Vectorf GetBlockDrillPosition(Point2d offsetOnHolder, float zOffset)
		{
			Vectorf pos = GetPosition(false);
			Vectorf orientation = GetOrientation(false);
			// Tool angle 0 is used, so the holder offset is rotated only by the tool axis and
			// ignores CNCData.ToolAngle.
			ReadOnlyFrameManaged frame = new Frame(pos, orientation.OrientationToQuaternion(0.0f));
			return pos + frame.Rotate(new Vectorf(offsetOnHolder.X, offsetOnHolder.Y, zOffset));
		}

		/// <summary>
		/// Get current orientation without applying any of the transformation matrices.
		/// </summary>
		/// <param name="isUpperWireHolder">If true, the upper holder orientation data will be returned, otherwise the lower holders.</param>
		/// <returns><see cref="Vectorf"/></returns>
		public Vectorf GetOrientation(bool isUpperWireHolder)
		{
			VerifyMoveData moveData = MoveData.Value;
			if (!isUpperWireHolder)
			{
				return moveData.CNCData.Orientation;
			}

			if (!moveData.UpperWireHolderCNCData.HasValue)
			{
				return new Vectorf();
			}

			return moveData.UpperWireHolderCNCData.Value.Orientation;
		}

		/// <summary>
		/// Get the rotation that this move applies to the position of a tool.
		/// </summary>
		/// <returns><see cref="TransformationMatrixManaged"/></returns>
		public TransformationMatrixManaged GetRotationMatrix()
		{
			// Threading moves get an identity rotation even when rotary data exists, so the rotary
			// part is not applied to them here.
			if (MoveData.HasValue && MoveData.Value.RotaryData.HasValue && !MoveData.Value.ThreadingData.HasValue)
			{
				RotaryData lathePalaData = MoveData.Value.RotaryData.Value;
				return TransformationMatrixManaged.Create3dRotation(
					lathePalaData.Axis,
					lathePalaData.BasePoint,
					lathePalaData.Angle);
			}

			return new TransformationMatrixManaged();
		}

		/// <summary>
		/// Get the global transform for the move, taking the matrices into account.
		/// Doesn't factor in interpolations
		/// </summary>
		/// <param name="latheComponent">The <see cref="LatheComponents"/> to get the global transform for.</param>
		/// <returns><see cref="TransformationMatrixManaged"/></returns>
		public TransformationMatrixManaged GetGlobalTransform(LatheComponents latheComponent)
		{
			// WCSMatrix is applied after the machine position. Both must be set before this call,
			// and LatheMatrix is not included.
			return WCSMatrix * MachinePosition[latheComponent];
		}

		/// <summary>
		/// Get arc to render based on lathe component.
		/// </summary>
		/// <param name="component">Which machine component to use</param>
		/// <param name="fromMove">Which move the animation is to start from. Used to calculate center during interpolation move.</param>
		/// <param name="intermediarMove">Is the move an intermediary move due to interpolation.</param>
		/// <returns><see cref="ArcData"/></returns>
		public ArcData GetArcDataForVerification(LatheComponents component, VerifyMove fromMove, bool intermediarMove)
		{
			// The arc is stored in global terms; the inverse brings centre and normal into the
			// component's local space.
			TransformationMatrixManaged inverseTransform = this.MachinePosition[component].Inverted();
			ArcData originalArcData = MoveData.Value.ArcData.Value;
			ArcData arcData = new ArcData
			{
				Center = originalArcData.Center.TransformedPoint(inverseTransform),
				Normal = originalArcData.Normal.TransformedVector(inverseTransform),
			};
			// Intermediate moves carry cumulative sweep, radius and height values, so the step's
			// own share is the difference from the previous step. For example, 60° minus 30° gives
			// a 30° step.
			if (intermediarMove)
			{
				arcData.SweepAngle = MoveData.Value.ArcData.Value.SweepAngle - fromMove.MoveData.Value.ArcData.Value.SweepAngle;
				arcData.RadiusChange = MoveData.Value.ArcData.Value.RadiusChange - fromMove.MoveData.Value.ArcData.Value.RadiusChange;
				arcData.HeightChange = MoveData.Value.ArcData.Value.HeightChange - fromMove.MoveData.Value.ArcData.Value.HeightChange;
			}
			else
			{
				arcData.SweepAngle = MoveData.Value.ArcData.Value.SweepAngle;
				arcData.RadiusChange = MoveData.Value.ArcData.Value.RadiusChange;
				arcData.HeightChange = MoveData.Value.ArcData.Value.HeightChange;
			}

			return arcData;
		}

		/// <summary>
		/// Derives flags from the data so they cannot contradict it. Flags are only ever added,
		/// never cleared.
		/// </summary>
		private static MoveFlags AdjustMoveFlags(Optional<VerifyMoveData> moveData,
			MoveFlags flags)
		{
			if (moveData.HasValue)
			{
				if (moveData.Value.CNCData.IsRapid)
				{
					flags |= MoveFlags.Rapid;
				}

				if (moveData.Value.ArcData.HasValue)
				{
					flags |= MoveFlags.Arc;
					// Arcs are clockwise unless this flag is set.
					if (!moveData.Value.ArcData.Value.IsClockwise)
					{
						flags |= MoveFlags.CounterClockwise;
					}
				}

				if (moveData.Value.ThreadingData.HasValue)
				{
					flags |= MoveFlags.Threading;
				}

				if (moveData.Value.CNCData.ForceCollisionCheck)
				{
					flags |= MoveFlags.ForceCollisionCheck;
				}
			}

			return flags;
		}
	}
}
