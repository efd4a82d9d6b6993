/*
 * Base for meshes drawn through a MeshRenderer under a transform for the current simulation
 * position. Subclasses supply the renderer, color, alpha and transform; Draw applies them and
 * multiplies the matrix onto the OpenGL stack, while DrawForSmartMeasure writes the item's surface
 * and edge ids into the stencil buffer. The draw paths and the center point share one cached
 * transform, fetched from the subclass only when the cache holds no value for the current
 * SimulationPosition.
 */
namespace MeldeRix
{
    using MeldeRix.Util; 
    using OpenTK;
    using OpenTK.Graphics.OpenGL;
    using System.Drawing;
    using MeldeRix.Measure;
    using System;

    public abstract class RenderableMesh : RenderableItem
    {
        private readonly ObjectCache<TransformationMatrixManaged, SimulationPosition> transformCache = new ObjectCache<TransformationMatrixManaged, SimulationPosition>();

        public RenderableMesh(DataProvider dataProvider, IRendering rendering) : base(dataProvider, rendering) { }

        protected abstract float GetAlpha();
        protected abstract Color GetColor();
        protected abstract MeshRenderer GetMeshRenderer();
        protected abstract Optional<TransformationMatrixManaged> GetTransformAt(SimulationPosition position);

        public virtual Meshf GetMesh()
        {
            return GetMeshRenderer().Mesh;
        }

        public override Vectorf GetCenterPoint()
        {
            // Without a bounding box a default Vectorf is transformed in place of the mesh center.
            return (GetMeshRenderer().Mesh.BoundingBox?.Center ?? new Vectorf())
                .TransformedPoint(GetTransform());
        }

        public override void Draw(RenderingOptions renderingOptions)
        {
            var renderer = GetMeshRenderer();
            renderer.MeshFrontColor = GetColor();
            // Alpha applies only for Transparent visibility; Show and Hide draw opaque, and Draw
            // itself does not skip hidden items.
            renderer.AlphaChannel = GetVisibility() == ComponentVisibility.Transparent ? GetAlpha() : 1.0f;
            renderer.ShowEdges = rendering.m_paramAdapter.GetShowEdges();

            GL.PushMatrix();
            var openTKMat = ManagedConverters.ConvertToOpenGL(GetTransform());

            GL.MultMatrix(ref openTKMat);
            rendering.RenderMeshRenderer(renderer, renderingOptions);
            GL.PopMatrix();
        }

        internal bool DrawForSmartMeasure(uint id)
        {
            var renderer = GetMeshRenderer();
            renderer.AlphaChannel = 1.0f;
            renderer.ShowEdges = true; // edge stencil helps edge selection
            renderer.Preprocess(true);
            GL.PushMatrix();
            var gl = ManagedConverters.ConvertToOpenGL(GetTransform());
            GL.MultMatrix(ref gl);
            bool ok = true;

            GL.PushAttrib(AttribMask.StencilBufferBit | AttribMask.EnableBit | AttribMask.LightingBit | AttribMask.PolygonBit);
            // Surface pass: every drawn triangle fragment writes the surface id into the stencil,
            // since the test is Always and passing fragments Replace the value.
            uint surfaceId = Drawing.GetSurfaceStencilIdx(id);
            GL.StencilFunc(StencilFunction.Always, (int)surfaceId, 0xFF);
            GL.StencilMask(0xFF);
            GL.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Replace);
            GL.Disable(EnableCap.Lighting);
            // Polygon offset pushes the triangles slightly back so the edge lines drawn next win
            // the depth test over them and write their own edge id.
            GL.Enable(EnableCap.PolygonOffsetFill);
            GL.PolygonOffset(1f, 1f);

            // ok ends true only if both the triangle and the line draws succeed.
            ok &= renderer.DrawMeshTrianglesForSmartMeasure();
            GL.PopAttrib();
            GL.PushAttrib(AttribMask.StencilBufferBit | AttribMask.EnableBit | AttribMask.LightingBit | AttribMask.PolygonBit);
            uint lineId = Drawing.GetEdgeStencilIdx(id);
            GL.StencilFunc(StencilFunction.Always, (int)lineId, 0xFF);
            GL.StencilMask(0xFF);
            GL.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Replace);
            GL.Disable(EnableCap.Lighting);
            ok &= renderer.DrawMeshLinesForSmartMeasure();

            GL.PopAttrib();
            GL.PopMatrix();

            return ok;
        }

        public TransformationMatrixManaged GetPositionForSmartMeasure()
        {
            return GetTransform();
        }

        private TransformationMatrixManaged GetTransform()
        {
            // If the subclass returns None nothing is stored, and the result is the cache's
            // GetValueOrDefault with null as the fallback.
            if (!transformCache.HasValueForState(this.SimulationPosition))
            {
                this.GetTransformAt(this.SimulationPosition).Match(newTransform =>
                {
                    transformCache.SetValue(newTransform, this.SimulationPosition);
                });
            }

            return transformCache.GetValueOrDefault(null);
        }
    }
}
