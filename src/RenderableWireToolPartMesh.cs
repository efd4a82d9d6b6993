/*
 * Base for wire tool part meshes: a part shows only for wire tools and uses the milling tool
 * alpha. Its transform comes from the verify move at a simulation position. When that move carries
 * data, it records the wire span for subclasses and returns the native tool matrix; otherwise it
 * returns no transform.
 */
using System;
using MeldeRix;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using Color = System.Drawing.Color;

namespace MeldeRix
{
    public abstract class RenderableWireToolPartMesh : RenderableToolPartMesh
    {
        public RenderableWireToolPartMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData tool) : base(dataProvider, rendering, tool)
        {
        }

        public override bool ShowToolPart()
        {
            return m_tool.Type == UBVSToolType.Wire;
        }

        protected override float GetAlpha()
        {
            return rendering.m_paramAdapter.GetMillingToolAlpha();
        }

        protected override Optional<TransformationMatrixManaged> GetTransformAt(SimulationPosition simulationPosition)
        {
            VerifyMove verifyMove = VerifyMoveUtil.GetMove(this.dataProvider.VerifyOperations, simulationPosition);
            // Without move data there are no end points, so CachedWireLength keeps its previous
            // value.
            if (verifyMove.MoveData != null)
            {
                // Distance between the move's two end positions, which the flute uses to scale its
                // mesh.
                this.CachedWireLength = (verifyMove.GetPosition(false) - verifyMove.GetPosition(true)).Length;
                return Optional.CreateNullable(rendering.NativeVerifyMoveFunctions.GetToolMatrix(verifyMove));
            }
            return Optional.None<TransformationMatrixManaged>();
        }

        /// <summary>
        /// Written only by GetTransformAt, so it stays zero until a transform with move data has
        /// been computed.
        /// </summary>
        protected float CachedWireLength { get; private set; }
    }
}
