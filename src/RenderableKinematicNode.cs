/*
 * Draws one kinematic node of the machine model, which must be a stock, workpiece or fixture; any
 * other node makes visibility, alpha and, with setting colors, color throw
 * InvalidOperationException. Visibility, alpha and color come from the parameter adapter or the
 * received color maps, and the transform comes from the node's component entry in the machine
 * position of the current move.
 */
namespace MeldeRix
{
    using MeldeRix.Util.Extensions;
    using MeldeRix.Util;
    using System.Drawing;
    using System;

    public class RenderableKinematicNode : RenderableMesh
    {
        private readonly KinematicNode node;

        public RenderableKinematicNode(
            DataProvider dataProvider, IRendering rendering, KinematicNode node)
            : base(dataProvider, rendering)
        {
            this.node = node;

            // preprocess immediately as the KinematicNode is currently only created once
            rendering.GetMeshRenderer(node).Preprocess(true);
        }

        public override ComponentVisibility GetVisibility()
        {
            if (node.IsStock)
                return rendering.m_paramAdapter.GetInitialStockVis();
            else if (node.IsWorkpiece)
            {
                // A workpiece node shows only if its component is among the lathe component models
                // for the selected workpiece mesh type; otherwise it is hidden whatever the
                // workpiece setting says.
                var workIds = rendering.m_paramAdapter.GetWorkpieceMeshType();
                foreach (var id in WorkpieceUtils.GetLatheComponentModels(workIds))
                {
                    if (node.Comp == id)
                    {
                        return rendering.m_paramAdapter.GetWorkpieceVis();
                    }
                }

                return ComponentVisibility.Hide;
            }
            else if (node.IsFixture)
            {
                // also only display tailstock when it is required by the NC code
                if (node.Comp == LatheComponents.CenterPoint &&
                    (this.SimulationPosition == null || !VerifyMoveUtil.GetMove(dataProvider.VerifyOperations, this.SimulationPosition).UseCenterPoint))
                {
                    // Without a simulation position the center point fixture is hidden as well.
                    return ComponentVisibility.Hide;
                }
                return rendering.m_paramAdapter.GetFixtureVis();
            }
            throw new InvalidOperationException();
        }

        protected override float GetAlpha()
        {
            if (node.IsStock)
                return rendering.m_paramAdapter.GetInitialStockAlpha();
            else if (node.IsWorkpiece)
                return rendering.m_paramAdapter.GetWorkpieceAlpha();
            else if (node.IsFixture)
                return rendering.m_paramAdapter.GetFixtureAlpha();
            throw new InvalidOperationException();
        }

        protected override Color GetColor()
        {
            // With received colors only the workpiece flag is checked, so stocks and fixtures
            // share one map and this branch throws for no node kind.
            if (rendering.m_paramAdapter.ShouldUseReceivedColors())
            {
                if (node.IsWorkpiece)
                    return Util.Extensions.DictionaryExtensions.GetValueOrDefault(dataProvider.WorkpieceColors, node.Comp);
                else
                    return Util.Extensions.DictionaryExtensions.GetValueOrDefault(dataProvider.StockAndFixtureColors, node.Comp);
            }
            else
            {
                if (node.IsStock)
                    return rendering.m_paramAdapter.GetInitialStockColor();
                else if (node.IsWorkpiece)
                    return rendering.m_paramAdapter.GetWorkpieceColor();
                else if (node.IsFixture)
                    return rendering.m_paramAdapter.GetFixtureColor();
                throw new InvalidOperationException();
            }
        }

        protected override MeshRenderer GetMeshRenderer()
        {
            return rendering.GetMeshRenderer(node);
        }

        protected override Optional<TransformationMatrixManaged> GetTransformAt(SimulationPosition simulationPosition)
        {
            // A null position uses the default stock position; otherwise the transform is the node
            // component's entry in the machine position of the move at the operation and move
            // indices.
            return (simulationPosition == null ?
                dataProvider.DefaultStockPosition.Cast() :
                dataProvider.VerifyOperations[simulationPosition.OperationIndex][simulationPosition.MoveIndex]
                .MachinePosition[node.Comp]);
        }
    }
}
