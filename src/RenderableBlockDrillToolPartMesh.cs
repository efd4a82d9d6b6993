/*
 * Shared base for the per-drill parts of a block drill tool, adding the drill and its index to a
 * tool-part mesh. Subclasses pick the part's mesh, color and visibility, while this base supplies
 * the milling tool alpha and a transform computed natively for the selected drill at the current
 * move.
 */
namespace MeldeRix
{
    using MeldeRix.Util;

    public abstract class RenderableBlockDrillToolPartMesh : RenderableToolPartMesh
    {
        /// <summary>
        /// Key of this drill in the tool's BlockDrillTools map, passed to the native matrix call to
        /// select the drill.
        /// </summary>
        private readonly int drillIndex;

        public RenderableBlockDrillToolPartMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData tool, BlockDrillTool drill, int drillIndex)
            : base(dataProvider, rendering, tool)
        {
            Drill = drill;
            this.drillIndex = drillIndex;
        }

        public override bool ShowToolPart()
        {
            return true;
        }

        protected BlockDrillTool Drill { get; }

        protected override float GetAlpha()
        {
            return rendering.m_paramAdapter.GetMillingToolAlpha();
        }

        protected override Optional<TransformationMatrixManaged> GetTransformAt(SimulationPosition simulationPosition)
        {
            var position = VerifyMoveUtil.GetMove(dataProvider.VerifyOperations, simulationPosition);
            // A move without move data gives None, which RenderableMesh does not store in its
            // transform cache.
            if (position.MoveData.HasValue)
            {
                return rendering.NativeVerifyMoveFunctions.GetBlockDrillMatrix(position, dataProvider.VerifyOperations[simulationPosition.OperationIndex].Tool.Value, drillIndex);
            }

            return Optional.None<TransformationMatrixManaged>();
        }
    }
}
