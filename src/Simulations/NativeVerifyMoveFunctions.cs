using MeldeRix.Streaming.Model;
using MeldeRix.Util;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// Places the tool parts of a VerifyMove. The CNC data of a move is in machine space, the space
    /// of MachinePosition (the toolpath drawing takes the rotary motion out of the positions and
    /// the rotation matrix puts it back), so the matrices are machine-space placements:
    /// <list type="bullet">
    /// <item>tool: at CNCData.Position, its Z axis along CNCData.Orientation, turned by
    /// CNCData.ToolAngle about that axis;</item>
    /// <item>wire holders: the upper one at the upper holder position, the lower one at the wire's
    /// lower end (CNCData.Position), both along WireHolderAxis (the wire orientation when the axis
    /// is not set), the upper one facing up and the lower one facing down, so each holder body
    /// points away from the wire;</item>
    /// <item>block drills: at VerifyMove.GetBlockDrillPosition with the tool axis orientation.</item>
    /// </list>
    /// The frames are the same placements relative to a machine component: the component's
    /// MachinePosition inverted, times the placement.
    /// </summary>
    public class NativeVerifyMoveFunctions : INativeVerifyMoveFunctions
    {
        public Frame GetFrame(VerifyMove verifyMove, LatheComponents latheComponent)
        {
            return RelativeTo(verifyMove, latheComponent, ToolFrame(verifyMove), false);
        }

        /// <summary>
        /// With revertRotation, the component's placement has the move's rotary rotation taken
        /// out, so the frame is relative to the unturned component (the engine turns it by the
        /// spindle angles itself).
        /// </summary>
        public Frame GetThreadingFrame(VerifyMove verifyMove, LatheComponents latheComponent, bool revertRotation)
        {
            return RelativeTo(verifyMove, latheComponent, ToolFrame(verifyMove), revertRotation);
        }

        public Frame GetWireHolderFrame(VerifyMove verifyMove, LatheComponents component, bool isUpperHolder)
        {
            return RelativeTo(verifyMove, component, WireHolderFrame(verifyMove, isUpperHolder), false);
        }

        public Frame GetBlockDrillFrame(VerifyMove verifyMove, LatheComponents component, Point2d<float> offsetOnHolder, float zOffset)
        {
            return RelativeTo(verifyMove, component, BlockDrillFrame(verifyMove, offsetOnHolder, zOffset), false);
        }

        public TransformationMatrixManaged GetToolMatrix(VerifyMove verifyMove)
        {
            return ToMatrix(ToolFrame(verifyMove));
        }

        public TransformationMatrixManaged GetWireHolderMatrix(VerifyMove verifyMove, bool isUpperHolder)
        {
            return ToMatrix(WireHolderFrame(verifyMove, isUpperHolder));
        }

        /// <summary>
        /// drillIndex is the key of the drill in the tool's BlockDrillTools. A drill the move does
        /// not activate is shifted by the tool's DisabledDrillZOffset, as in the frame calculator.
        /// </summary>
        public TransformationMatrixManaged GetBlockDrillMatrix(VerifyMove verifyMove, ToolWithMetaData tool, int drillIndex)
        {
            BlockDrillTool drill = tool.BlockDrillTools[drillIndex];
            float zOffset = verifyMove.ActiveBlockDrills.Contains(drillIndex) ? 0.0f : tool.DisabledDrillZOffset;
            return ToMatrix(BlockDrillFrame(verifyMove, drill.Offset, zOffset));
        }

        private static Frame ToolFrame(VerifyMove verifyMove)
        {
            CNCData cncData = verifyMove.MoveData.Value.CNCData;
            return new Frame(cncData.Position, cncData.Orientation.OrientationToQuaternion(cncData.ToolAngle));
        }

        private static Frame WireHolderFrame(VerifyMove verifyMove, bool isUpperHolder)
        {
            VerifyMoveData moveData = verifyMove.MoveData.Value;
            Vectorf axis = moveData.WireHolderAxis;
            if (axis == null || axis.LengthSq == 0.0f)
            {
                axis = moveData.CNCData.Orientation;
            }

            float toolAngle = isUpperHolder && moveData.UpperWireHolderCNCData.HasValue
                ? moveData.UpperWireHolderCNCData.Value.ToolAngle
                : moveData.CNCData.ToolAngle;
            Vectorf facing = isUpperHolder ? axis : -axis;
            return new Frame(verifyMove.GetPosition(isUpperHolder), facing.OrientationToQuaternion(toolAngle));
        }

        private static Frame BlockDrillFrame(VerifyMove verifyMove, Point2d<float> offsetOnHolder, float zOffset)
        {
            // Tool angle 0, as GetBlockDrillPosition places the drill offsets with it.
            return new Frame(verifyMove.GetBlockDrillPosition(offsetOnHolder, zOffset),
                             verifyMove.GetOrientation(false).OrientationToQuaternion(0.0f));
        }

        private static Frame RelativeTo(VerifyMove verifyMove, LatheComponents component, Frame placement, bool revertRotation)
        {
            TransformationMatrixManaged componentPlacement = verifyMove.MachinePosition[component];
            if (revertRotation && verifyMove.MoveData.HasValue && verifyMove.MoveData.Value.RotaryData.HasValue)
            {
                // MachinePosition holds the rotary rotation applied after the component's own
                // placement; the opposite rotation takes it out again.
                RotaryData rotaryData = verifyMove.MoveData.Value.RotaryData.Value;
                componentPlacement = TransformationMatrixManaged.Create3dRotation(rotaryData.Axis, rotaryData.BasePoint, -rotaryData.Angle) *
                                     componentPlacement;
            }

            using (var relative = new TransformationMatrix(componentPlacement.Inverted() * ToMatrix(placement)))
            {
                return new Frame(relative);
            }
        }

        /// <summary>
        /// The frame's rotated unit axes as the matrix columns, its position as the translation.
        /// </summary>
        private static TransformationMatrixManaged ToMatrix(ReadOnlyFrameManaged frame)
        {
            Vectorf x = frame.Rotate(Vectorf.UnitX);
            Vectorf y = frame.Rotate(Vectorf.UnitY);
            Vectorf z = frame.Rotate(Vectorf.UnitZ);
            Vectorf position = frame.Position;
            var matrix = new TransformationMatrixManaged();
            matrix[0, 0] = x.X;
            matrix[1, 0] = x.Y;
            matrix[2, 0] = x.Z;
            matrix[0, 1] = y.X;
            matrix[1, 1] = y.Y;
            matrix[2, 1] = y.Z;
            matrix[0, 2] = z.X;
            matrix[1, 2] = z.Y;
            matrix[2, 2] = z.Z;
            matrix[0, 3] = position.X;
            matrix[1, 3] = position.Y;
            matrix[2, 3] = position.Z;
            return matrix;
        }
    }
}
