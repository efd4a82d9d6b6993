/*
 * Renders the cutting part of a wire tool, shown only for wire tools with flute visibility on. It
 * reuses the shared wire tool matrix and stretches the mesh along z to the wire span measured from
 * the current move.
 */
using MeldeRix;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using Color = System.Drawing.Color;

namespace MeldeRix
{
    public class RenderableWireToolFluteMesh : RenderableWireToolPartMesh
    {
        public RenderableWireToolFluteMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData tool) : base(dataProvider, rendering, tool)
        {
        }

        public override bool ShowToolPart()
        {
            return base.ShowToolPart() && rendering.m_paramAdapter.GetFluteVis();
        }

        protected override Optional<TransformationMatrixManaged> GetTransformAt(SimulationPosition simulationPosition)
        {
            // The base call runs first and refreshes CachedWireLength from the current move, so
            // the lambda reads the span for this position; when the base yields no transform there
            // is nothing to stretch.
            return base.GetTransformAt(simulationPosition).Select(pos =>
            {
                float realLength = (float)((WireTool)m_tool.aTool).GetWireLength();
                // Ratio of the measured span to the tool's own wire length, halved on z and paired
                // with a shift of half the span. Example: span 20 and wire length 10 give factor
                // 2, z scale 1 and shift 10.
                float scaleFactor = (float)(CachedWireLength / realLength);
                var translateMatrix = TransformationMatrixManaged.Create3dTranslation(0, 0, CachedWireLength / 2.0F);
                var scaleMatrix = new TransformationMatrixManaged();
                scaleMatrix[2, 2] = scaleFactor / 2.0F;
                return pos * translateMatrix * scaleMatrix;
            });
        }

        protected override Color GetColor()
        {
            // Colors received with the tool take precedence over the configured milling flute
            // color when the adapter asks for them.
            return rendering.m_paramAdapter.ShouldUseReceivedColors() ? m_tool.ToolInfo.CuttingPartColor : rendering.m_paramAdapter.GetMillingFluteColor();
        }

        protected override MeshRenderer GetMeshRenderer()
        {
            return rendering.ToolMeshContainer.GetFluteMeshVBO(m_tool.aTool);
        }
    }
}
