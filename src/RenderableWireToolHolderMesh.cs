/*
 * Shares holder visibility, color and mesh across wire tool holders, so subclasses differ only in
 * when they show and where they sit. The lower holder positions its mesh with the native wire
 * holder matrix for the move at the given position.
 */
using System;
using MeldeRix;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using Color = System.Drawing.Color;

namespace MeldeRix
{
    public abstract class RenderableWireToolHolderMesh : RenderableWireToolPartMesh
    {
        public RenderableWireToolHolderMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData tool)
            : base(dataProvider, rendering, tool)
        {
        }

        /// <summary>
        /// Adds holder visibility to the base wire-type check; the lower holder replaces this with
        /// its own test.
        /// </summary>
        public override bool ShowToolPart()
        {
            return base.ShowToolPart() && rendering.m_paramAdapter.GetHolderVis();
        }

        protected override Color GetColor()
        {
            return rendering.m_paramAdapter.ShouldUseReceivedColors() ? m_tool.ToolInfo.HolderColor : rendering.m_paramAdapter.GetMillingHolderColor();
        }

        protected override MeshRenderer GetMeshRenderer()
        {
            // The mesh comes from HolderTool rather than aTool, so the upper and lower holders
            // draw the same geometry and differ only in transform.
            return rendering.ToolMeshContainer.GetHolderMeshVBO(m_tool.HolderTool);
        }
    }

    class RenderableWireToolLowerHolderMesh : RenderableWireToolHolderMesh
    {
        public RenderableWireToolLowerHolderMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData tool)
            : base(dataProvider, rendering, tool)
        {
        }

        public override bool ShowToolPart()
        {
            // Repeats the wire and holder visibility checks instead of calling base, and also
            // requires UseWireLowerHolder, so a lower holder draws only when the tool asks for
            // one.
            return m_tool.Type == UBVSToolType.Wire && rendering.m_paramAdapter.GetHolderVis() && m_tool.UseWireLowerHolder;
        }

        protected override Optional<TransformationMatrixManaged> GetTransformAt(SimulationPosition simulationPosition)
        {
            // Unlike the shared wire transform, this does not check MoveData or update
            // CachedWireLength; it passes false where the upper holder passes true.
            VerifyMove move = VerifyMoveUtil.GetMove(this.dataProvider.VerifyOperations, simulationPosition);
            return Optional.CreateNullable(rendering.NativeVerifyMoveFunctions.GetWireHolderMatrix(move, false));
        }
    }
}
