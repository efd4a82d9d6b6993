using System;
using System.Drawing;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Graphics;
using MeldeRix.Visualization;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix
{
    /// <summary>
    /// The markers the machine view attaches to nodes: a gnomon for geometry nodes (XYZ) and tools
    /// (UVW), a double arrow for translation axes and a turning arrow for rotation axes. The caller
    /// (NodeAttachedOverlay) loads screen coordinates as the projection and the node's frame as
    /// modelview, so the markers are drawn in pixels along the local axes; the axis indications
    /// point along local X, which the caller turns onto the node's axis.
    /// </summary>
    public class SharedGraphicsResources : ISharedGraphicsResources
    {
        /// <summary>
        /// Length of the marker arrows in pixels.
        /// </summary>
        private const float MarkerSize = 40f;

        private IRedrawRequiredBroadcaster m_broadcaster;

        public SharedGraphicsResources()
        {
            XYZGnomon = new GnomonOverlay(Color.Red, Color.Lime, Color.Blue);
            UVWGnomon = new GnomonOverlay(Color.Orange, Color.Cyan, Color.Magenta);
            TranslationAxisIndication = new TranslationAxisOverlay();
            RotationAxisIndication = new RotationAxisOverlay();
        }

        public void Initialize(IRedrawRequiredBroadcaster broadcaster)
        {
            m_broadcaster = broadcaster;
        }

        public IOverlayDrawCallback XYZGnomon { get; }
        public IOverlayDrawCallback UVWGnomon { get; }
        public IOverlayDrawCallback TranslationAxisIndication { get; }
        public IOverlayDrawCallback RotationAxisIndication { get; }

        /// <summary>
        /// The markers are drawn in immediate mode and hold no GL objects.
        /// </summary>
        public void FreeResources()
        {
        }

        private static void BeginMarker()
        {
            GL.PushAttrib(AttribMask.EnableBit | AttribMask.CurrentBit | AttribMask.LineBit | AttribMask.DepthBufferBit);
            GL.Disable(EnableCap.Lighting);
            GL.Disable(EnableCap.Texture2D);
            // Markers stay visible through the machine.
            GL.Disable(EnableCap.DepthTest);
            GL.LineWidth(2f);
        }

        private static void EndMarker()
        {
            GL.PopAttrib();
        }

        /// <summary>
        /// An arrow from <paramref name="from"/> along <paramref name="direction"/> (a unit axis),
        /// with a head whose wings lie along <paramref name="side"/>.
        /// </summary>
        private static void DrawArrow(Vectorf from, Vectorf direction, Vectorf side, float length)
        {
            Vectorf tip = from + direction * length;
            Vectorf headBase = tip - direction * (length * 0.25f);
            float headWidth = length * 0.1f;

            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(from.X, from.Y, from.Z);
            GL.Vertex3(tip.X, tip.Y, tip.Z);
            GL.End();

            Vectorf left = headBase + side * headWidth;
            Vectorf right = headBase - side * headWidth;
            GL.Begin(PrimitiveType.Triangles);
            GL.Vertex3(tip.X, tip.Y, tip.Z);
            GL.Vertex3(left.X, left.Y, left.Z);
            GL.Vertex3(right.X, right.Y, right.Z);
            GL.End();
        }

        private static void SetColor(Color color)
        {
            GL.Color3(color.R / 255f, color.G / 255f, color.B / 255f);
        }

        /// <summary>
        /// Base of the markers: they bring no scene-graph content of their own.
        /// </summary>
        private abstract class MarkerOverlay : IOverlayDrawCallback
        {
            public override Node RenderableRootNode => null;

            public override Context Context => null;

            public override void DrawOverlay(TransformationMatrixManaged screenCoordinatesMatrix)
            {
                BeginMarker();
                DrawMarker();
                EndMarker();
            }

            protected abstract void DrawMarker();
        }

        private class GnomonOverlay : MarkerOverlay
        {
            private readonly Color m_xColor;
            private readonly Color m_yColor;
            private readonly Color m_zColor;

            public GnomonOverlay(Color xColor, Color yColor, Color zColor)
            {
                m_xColor = xColor;
                m_yColor = yColor;
                m_zColor = zColor;
            }

            protected override void DrawMarker()
            {
                var origin = new Vectorf();
                SetColor(m_xColor);
                DrawArrow(origin, Vectorf.UnitX, Vectorf.UnitY, MarkerSize);
                SetColor(m_yColor);
                DrawArrow(origin, Vectorf.UnitY, Vectorf.UnitZ, MarkerSize);
                SetColor(m_zColor);
                DrawArrow(origin, Vectorf.UnitZ, Vectorf.UnitX, MarkerSize);
            }
        }

        private class TranslationAxisOverlay : MarkerOverlay
        {
            protected override void DrawMarker()
            {
                SetColor(Color.Yellow);
                var origin = new Vectorf();
                DrawArrow(origin, Vectorf.UnitX, Vectorf.UnitY, MarkerSize);
                DrawArrow(origin, -Vectorf.UnitX, Vectorf.UnitY, MarkerSize);
            }
        }

        private class RotationAxisOverlay : MarkerOverlay
        {
            protected override void DrawMarker()
            {
                SetColor(Color.Yellow);
                var origin = new Vectorf();
                // The axis itself.
                DrawArrow(origin, Vectorf.UnitX, Vectorf.UnitY, MarkerSize);

                // Three quarters of a circle around the axis, ending in an arrow head that shows
                // the positive turning direction.
                float radius = MarkerSize * 0.4f;
                float x = MarkerSize * 0.5f;
                const int steps = 24;
                const double sweep = 1.5 * Math.PI;
                GL.Begin(PrimitiveType.LineStrip);
                for (int i = 0; i <= steps; i++)
                {
                    double angle = sweep * i / steps;
                    GL.Vertex3(x, radius * (float)Math.Cos(angle), radius * (float)Math.Sin(angle));
                }
                GL.End();

                var end = new Vectorf(x, radius * (float)Math.Cos(sweep), radius * (float)Math.Sin(sweep));
                var tangent = new Vectorf(0, -(float)Math.Sin(sweep), (float)Math.Cos(sweep));
                DrawArrow(end - tangent * (radius * 0.5f), tangent, Vectorf.UnitX, radius * 0.5f);
            }
        }
    }
}
