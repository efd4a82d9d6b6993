/*
 * Base for everything the visualization draws: each item keeps the data provider and rendering,
 * reports its visibility and center point, and draws itself. BeforeDraw is an overridable hook
 * that is empty here, and DrawCenterPoint marks the item's center as a red point.
 */
namespace MeldeRix
{
    using OpenTK;
    using OpenTK.Graphics.OpenGL;
    using System.Diagnostics.CodeAnalysis;
    using MeldeRix.Util;

    public abstract class RenderableItem 
    {
        protected DataProvider dataProvider;
        protected IRendering rendering;

        /// <summary>
        /// Move the item is shown at; the subclasses shown treat null as the default position.
        /// </summary>
        public SimulationPosition SimulationPosition { get; set; }

        public abstract ComponentVisibility GetVisibility();
        public abstract Vectorf GetCenterPoint();
        public abstract void Draw(RenderingOptions renderingOptions);

        public RenderableItem(DataProvider dataProvider, IRendering rendering)
        {
            this.dataProvider = dataProvider;
            this.rendering = rendering;
        }

        public virtual void BeforeDraw()
        {
            // default implementation does nothing
        }

        public virtual void DrawCenterPoint()
        {
            Vectorf center = GetCenterPoint();
            if (center == null)
                return;

            // Saves every attribute so the disabled lighting, red color and point size do not leak
            // into later drawing.
            GL.PushAttrib(AttribMask.AllAttribBits);
            GL.Disable(EnableCap.ColorMaterial);
            GL.Disable(EnableCap.Lighting);
            GL.Color3(1f, 0f, 0f);
            // Point size follows the line width setting, e.g. a scale of 2 gives a 10 pixel point.
            GL.PointSize(5f * (float)dataProvider.Settings.Instance.RenderingSettings.LineWidthScale);
            GL.Begin(PrimitiveType.Points);
            GL.Vertex3(((Point3d<float>)center).X, ((Point3d<float>)center).Y, ((Point3d<float>)center).Z);
            GL.End();
            GL.PopAttrib();
        }
    }
}
