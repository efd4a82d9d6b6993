/*
 * Places the upper holder of a wire tool, inheriting holder visibility, color and mesh.
 */
using MeldeRix;
using MeldeRix.Util;
using Color = System.Drawing.Color;

namespace MeldeRix
{
    class RenderableWireToolUpperHolderMesh : RenderableWireToolHolderMesh
    {
        public RenderableWireToolUpperHolderMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData tool)
            : base(dataProvider, rendering, tool)
        {
        }

        protected override Optional<TransformationMatrixManaged> GetTransformAt(SimulationPosition simulationPosition)
        {
            VerifyMove verifyMove = VerifyMoveUtil.GetMove(this.dataProvider.VerifyOperations, simulationPosition);
            // Passing true, where the lower holder passes false, selects this holder's matrix;
            // CachedWireLength is left untouched.
            return Optional.CreateNullable(rendering.NativeVerifyMoveFunctions.GetWireHolderMatrix(verifyMove, true));
        }
    }
}
