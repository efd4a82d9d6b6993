using System;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;

namespace MeldeRix
{
    /// <summary>
    /// This class is a collection of static methods which help to analyse a toolpath
    /// </summary>
    public class ToolpathGeometry
    {
        /// <summary>
        /// Gets the geometric (tool-tip) distance between two verify moves
        /// </summary>
        public static float GetLength(VerifyMove fromMove, VerifyMove toMove, OperationInfo operationInfo, bool isUpperWireHolder)
        {
            // we get length from VerifyMoves, because we need to take wire heights and center offsets correctly into account

            if (toMove.MoveData.Value.ArcData != null)
            {
                // The arc centre and normal are stored in the interpolator's frame, so they get
                // the same wire-height, centre-offset and unrotation adjustments as the endpoint
                // positions before they are combined with them.
                var arcData = toMove.MoveData.Value.ArcData.Value;

                var center = new Vectorf(arcData.Center);
                var normal = new Vectorf(arcData.Normal);
                AdjustPoint(center, toMove, operationInfo, isUpperWireHolder);
                AdjustVector(normal, toMove);

                if (arcData.IsHelix)
                {
                    // A helix is built from its base, so the centre is moved back along the normal
                    // by the full height change; the start vector is then measured from that
                    // lowered centre.
                    center.AddThis(normal * -arcData.HeightChange);
                    var orthoVec = GetPosition(fromMove, operationInfo, isUpperWireHolder) - center;

                    var helix = new Helix3d(new Vectord(center), new Vectord(orthoVec), new Vectord(normal),
                                            arcData.SweepAngle, arcData.HeightChange, arcData.RadiusChange, 0.1);
                    return (float)helix.Length;
                }
                
                {
                    var startOrtho = GetPosition(fromMove, operationInfo, isUpperWireHolder) - center;
                    var endOrtho = GetPosition(toMove, operationInfo, isUpperWireHolder) - center;

                    var arc = new Arc3d(new Vectord(center), new Vectord(startOrtho), new Vectord(endOrtho), new Vectord(normal), 0.1);

                    var length = arc.Length;

                    // A full circle has identical start and end points, so the arc measures zero
                    // length; a sweep of 360 is then replaced by the circumference, for example
                    // radius 5 gives about 31.42.
                    if (length == 0)
                    {
                        // HACK: Circle-support in synthetic geometries should handle this, but currently they assume that StartPos != EndPos
                        var arcData2 = toMove.MoveData.Value.ArcData.Value;
                        // Only an exact full turn is treated as a circle; any other zero-length
                        // arc keeps length 0.
                        if (MathUtil.IsEq(360, arcData2.SweepAngle))
                        {
                            length = arc.Radius * Math.PI * 2.0;
                        }
                    }

                    return (float)length;
                }
            }
            else
            {
                // Both ends go through GetPosition, so wire height, tool-centre offset and
                // unrotation apply equally and cancel nowhere but in the real displacement.
                var fromPos = GetPosition(fromMove, operationInfo, isUpperWireHolder);
                var delta = GetPosition(toMove, operationInfo, isUpperWireHolder) - fromPos;
                return (float)delta.Length;
            }
        }

        /// <summary>
        /// Gets the geometric (tool-tip) position of the specified verify move
        /// </summary>
        public static Vectorf GetPosition(VerifyMove move, OperationInfo operation, bool isUpperWireHolder)
        {
            // The position is copied into a new vector before adjusting, because AdjustPoint
            // changes its argument in place.
            var result = new Vectorf(move.GetPosition(isUpperWireHolder));
            AdjustPoint(result, move, operation, isUpperWireHolder);
            return result;
        }

        public static Vectorf GetToolContactPoint(VerifyMove move, OperationInfo operation, bool isUpperWireHolder)
        {
            // The contact point is returned without wire-height, centre-offset or rotary
            // adjustment, unlike GetPosition.
            return new Vectorf(move.GetToolContactPoint());
        }

        public static Vectorf GetBlockDrillPosition(VerifyMove move, Point2d<float> offset, float zOffset, OperationInfo operation)
        {
            var result = new Vectorf(move.GetBlockDrillPosition(offset, zOffset));
            // Passing false selects the XY wire height for the adjustment.
            AdjustPoint(result, move, operation, false); // block-drilling is always single model
            return result;
        }

        /// <summary>
        /// Gets the orientation (tool-axis vector) of the specified verify move
        /// </summary>
        public static Vectorf GetOrientation(VerifyMove move, bool isUpperWireHolder)
        {
            // Orientation is a direction, so only the rotary unrotation applies; point offsets
            // would distort it.
            var result = new Vectorf(move.GetOrientation(isUpperWireHolder));
            AdjustVector(result, move);
            return result;
        }

        /// <summary>
        /// Gets the movement direction vector of the specified verify move at the specified end
        /// </summary>
        public static Vectorf GetDirection(VerifyMove fromMove, VerifyMove toMove, bool atEnd, bool isUpperWireHolder)
        {
            // Raw positions are used here because only the direction matters and it is normalised
            // at the end.
            var fromPos = fromMove.GetPosition(isUpperWireHolder);
            var toPos = toMove.GetPosition(isUpperWireHolder);

            Vectorf result;
            if (toMove.MoveData.Value.ArcData != null)
            {
                var arcData = toMove.MoveData.Value.ArcData.Value;
                var normal = arcData.Normal;

                var orthoVec = ((atEnd ? toPos : fromPos) - arcData.Center); // base on interpolator instead of VerifyMoves (makes no difference)

                // The tangent of a circle is normal cross radius, which points along the direction
                // of travel for the arc's orientation.
                result = Vectorf.CrossProduct(normal, orthoVec);
            }
            else
            {
                result = toPos - fromPos;
            }
            // Unrotation runs before normalising, so the result is always unit length as long as
            // the vector is not zero.
            AdjustVector(result, toMove);
            result.Normalize();
            return result;
        }


        /// <summary>
        /// Creates a Line3d or Arc3d for the specified move (i.e. between the two specified verify moves)
        /// </summary>
        public static Geometry3d GetGeometry(VerifyMove fromMove, VerifyMove toMove, OperationInfo operation, bool isUpperWireHolder, bool isToolContactPoint)
        {
            if (toMove.MoveData.Value.ArcData != null)
            {
                var arcData = toMove.MoveData.Value.ArcData.Value;

                var center = new Vectorf(arcData.Center);
                var normal = new Vectorf(arcData.Normal);
                AdjustPoint(center, toMove, operation, isUpperWireHolder);
                AdjustVector(normal, toMove);

                if (arcData.IsHelix)
                {
                    center.AddThis(normal * -arcData.HeightChange);
                    var orthoVec = GetPosition(fromMove, operation, isUpperWireHolder) - center;

                    return new Helix3d(new Vectord(center), new Vectord(orthoVec), new Vectord(normal),
                                       arcData.SweepAngle, arcData.HeightChange, arcData.RadiusChange, 0.1);
                }
                
                {

                    var startOrtho = GetPosition(fromMove, operation, isUpperWireHolder) - center;
                    var endOrtho = GetPosition(toMove, operation, isUpperWireHolder) - center;

                    return
                        new Arc3d(new Vectord(center), new Vectord(startOrtho), new Vectord(endOrtho), new Vectord(normal), 0.1);
                }
            }
            else
            {
                // The contact-point option only affects straight moves; arcs and helices always
                // use the adjusted tool-tip positions.
                if (isToolContactPoint)
                {
                    var start = GetToolContactPoint(fromMove, operation, isUpperWireHolder);
                    var end = GetToolContactPoint(toMove, operation, isUpperWireHolder);
                    return new Line3d(new Vectord(start), new Vectord(end));
                }

                {
                    var start = GetPosition(fromMove, operation, isUpperWireHolder);
                    var end = GetPosition(toMove, operation, isUpperWireHolder);
                    return new Line3d(start.X, start.Y, start.Z, end.X, end.Y, end.Z);
                }
            }
        }

        private static void AdjustForWireHeight(Vectorf point, VerifyMove move, OperationInfo operation, bool isUpperWireHolder)
        {
            var wireHeightMm = isUpperWireHolder ? operation.UVWireHeight : operation.XYWireHeight; // within if() necessary, because IToolpath.GetUV... throws exceptions when no U or V are present
            if (wireHeightMm != 0)
            {
                // The offset is the vector from the lower to the upper guide position scaled by
                // the height, for example a guide vector of (0,0,2) and height 0.5 gives (0,0,1).
                var wireHeightOffset = (move.GetPosition(true) - move.GetPosition(false)) * wireHeightMm;
                point.AddThis(wireHeightOffset);
            }
        }

        private static void AdjustForToolCenterOffset(Vectorf point, VerifyMove move, OperationInfo operation)
        {
            if (operation.toolCenterCompOffset != 0)
            {
                // The orientation is normalised so the shift along the tool axis equals
                // toolCenterCompOffset exactly.
                var direction = move.GetOrientation(false).Normalized();
                var offset = operation.toolCenterCompOffset * direction;
                point.AddThis(offset);
            }
        }

        private static void AdjustForRotary(Vectorf pointOrVector, VerifyMove move, bool isVector)
        {
            if (move.MoveData.Value.RotaryData != null)
            {
                if (move.MoveData.Value.ThreadingData == null) // currently untested with threading (should not be much of a problem since a reverse-rotation seems to be performed when threading moves are detected)
                {
                    var rotaryData = move.MoveData.Value.RotaryData.Value;
                    // Rotating by the negative angle about the same axis and base point undoes the
                    // rotary motion, bringing the value back into the unrotated frame; a vector is
                    // a direction, so it takes the rotation only (about the axis through the origin).
                    var matrix = TransformationMatrixManaged.Create3dRotation(rotaryData.Axis, isVector ? new Vectorf() : rotaryData.BasePoint, -rotaryData.Angle);
                    pointOrVector.TransformPoint(matrix);
                }
            }
        }

        private static void AdjustVector(Vectorf vector, VerifyMove move)
        {
            AdjustForRotary(vector, move, true);
        }

        /// <summary>
        /// Wire height and centre offset are applied in the rotated frame first; unrotation comes
        /// last so that it transforms the already shifted point.
        /// </summary>
        private static void AdjustPoint(Vectorf point, VerifyMove move, OperationInfo operation, bool isUpperWireHolder)
        {
            AdjustForWireHeight(point, move, operation, isUpperWireHolder);
            AdjustForToolCenterOffset(point, move, operation);
            AdjustForRotary(point, move, false);
        }
    }
}
