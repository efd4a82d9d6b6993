/*
 * Helpers that pick a move for a simulation position and map move positions into the workpiece
 * coordinate system. GetMove returns the indexed move or an interpolated one built from it and its
 * predecessor. The position helpers blend the two GetPosition results by the operation's
 * XYWireHeight, then transform by the move's WCSMatrix; each returns None when the needed move
 * data is absent.
 */
using MeldeRix.Util;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model;
using OpenTK;

namespace MeldeRix
{
  public static class VerifyMoveUtil
  {
    public static VerifyMove GetMove(this IOperationList<VerifyOperation, VerifyMove> operations, SimulationPosition simulationPosition)
    {
      var op = operations[simulationPosition.OperationIndex];
      // Any factor other than exactly 1 builds an interpolator from moves MoveIndex-1 and
      // MoveIndex, so MoveIndex must be at least 1 here; for example, MoveIndex 3 uses moves 2 and
      // 3.
      if (simulationPosition.InterpolationFactor != 1.0f)
      {
        var interpolator = new VerifyMoveInterpolator(op[simulationPosition.MoveIndex - 1], op[simulationPosition.MoveIndex], false);
        return interpolator.GetInterpolatedMove(simulationPosition.InterpolationFactor);
      }
      else
      {
        return op[simulationPosition.MoveIndex];
      }
    }

    public static Optional<Vectorf> GetPositionInWCS(VerifyOperation operation, VerifyMove move)
    {
      if (move.MoveData.HasValue)
      {
        float xyWireHeight = operation.OperationInfo.XYWireHeight;
        var lowerWireHolder = new Vectorf(move.GetPosition(false));
        // Linear blend from the GetPosition(false) point toward the GetPosition(true) point: a
        // height of 0.3 with z values 0 and 10 gives z 3.
        var delta = (move.GetPosition(true) - lowerWireHolder) * xyWireHeight;
        var workpiecePos = lowerWireHolder + delta;

        workpiecePos.TransformPoint(move.WCSMatrix);
        return Optional.Some(workpiecePos);
      }

      return Optional.None<Vectorf>();
    }

    public static Optional<Vectorf> GetLowerPositionInWCS(VerifyOperation operation, VerifyMove move)
    {
      // Requires upper wire-holder CNC data, because the blend starts from GetPosition(true).
      if (move.MoveData.HasValue && move.MoveData.Value.UpperWireHolderCNCData.HasValue)
      {
        float xyWireHeight = operation.OperationInfo.XYWireHeight;
        var upperWireHolder = new Vectorf(move.GetPosition(true));
        // The mirror of the blend above: a height of 0 gives the GetPosition(true) point and 1
        // gives the GetPosition(false) point.
        var delta = (move.GetPosition(false) - upperWireHolder) * xyWireHeight;
        var workpiecePos = upperWireHolder + delta;

        workpiecePos.TransformPoint(move.WCSMatrix);
        return Optional.Some(workpiecePos);
      }

      return Optional.None<Vectorf>();
    }

    public static Optional<Vectorf> GetOrientationInWCS(VerifyMove move)
    {
      if (move.MoveData.HasValue)
      {
        return Optional.Some(new Vectorf(move.GetOrientation(false)).TransformedVector(move.WCSMatrix));
      }

      return Optional.None<Vectorf>();
    }
  }
}
