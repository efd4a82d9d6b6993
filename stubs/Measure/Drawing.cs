// Stand-in for the maker's measure library (drawing, projection, stencil ids): plain stand-in written from the project's calls; draws with OpenTK immediate-mode GL.
using System;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix.Measure
{
    /// <summary>How measurements are drawn.</summary>
    public class DrawStyle
    {
        /// <summary>Text put before a radius value.</summary>
        public string RadiusSymbol { get; set; } = "R";

        /// <summary>Screen scaling (DIP factor); point sizes and line widths grow with it.</summary>
        public float Scale { get; set; } = 1.0f;
    }

    /// <summary>
    /// The OpenGL view (modelview, projection, viewport) captured at one moment, mapping scene
    /// points to screen points. Screen y runs downward from the top of the viewport.
    /// </summary>
    public class Projection
    {
        private Matrix4d sceneToClip = Matrix4d.Identity;
        private Matrix4d clipToScene = Matrix4d.Identity;
        private readonly int[] viewport = new int[4];

        /// <summary>Screen position and depth (0..1) of a scene point.</summary>
        public void Project(ref System.Windows.Point pointOnScreen, ref double depth, Point3d<double> pointInScene)
        {
            Vector3d window = ToWindow(new Vector3d(pointInScene.X, pointInScene.Y, pointInScene.Z));
            pointOnScreen = new System.Windows.Point(window.X, viewport[1] + viewport[3] - window.Y);
            depth = window.Z;
        }

        /// <summary>The scene point at a screen position (x, y) and depth (z, 0..1).</summary>
        public void Unproject(ref Point3d<double> pointInScene, Point3d<double> pointOnScreenWithDepth)
        {
            Vector3d scene = FromWindow(new Vector3d(pointOnScreenWithDepth.X, viewport[1] + viewport[3] - pointOnScreenWithDepth.Y, pointOnScreenWithDepth.Z));
            pointInScene = new Point3d<double>(scene.X, scene.Y, scene.Z);
        }

        /// <summary>Takes the current OpenGL matrices and viewport.</summary>
        internal void Capture()
        {
            var modelview = new double[16];
            var projection = new double[16];
            GL.GetDouble(GetPName.ModelviewMatrix, modelview);
            GL.GetDouble(GetPName.ProjectionMatrix, projection);
            GL.GetInteger(GetPName.Viewport, viewport);
            sceneToClip = FromColumnMajor(modelview) * FromColumnMajor(projection);
            clipToScene = Matrix4d.Invert(sceneToClip);
        }

        /// <summary>OpenGL window coordinates (y up from the viewport bottom, z depth 0..1) of a scene point.</summary>
        internal Vector3d ToWindow(Vector3d scene)
        {
            Vector4d clip = Vector4d.Transform(new Vector4d(scene, 1), sceneToClip);
            if (clip.W == 0)
            {
                return new Vector3d(double.NaN, double.NaN, double.NaN);
            }
            return new Vector3d(
                viewport[0] + (clip.X / clip.W + 1) * 0.5 * viewport[2],
                viewport[1] + (clip.Y / clip.W + 1) * 0.5 * viewport[3],
                (clip.Z / clip.W + 1) * 0.5);
        }

        /// <summary>The scene point at OpenGL window coordinates.</summary>
        internal Vector3d FromWindow(Vector3d window)
        {
            var ndc = new Vector4d(
                2 * (window.X - viewport[0]) / viewport[2] - 1,
                2 * (window.Y - viewport[1]) / viewport[3] - 1,
                2 * window.Z - 1,
                1);
            Vector4d scene = Vector4d.Transform(ndc, clipToScene);
            return new Vector3d(scene.X / scene.W, scene.Y / scene.W, scene.Z / scene.W);
        }

        internal int[] Viewport => viewport;

        /// <summary>An OpenGL column-major matrix as OpenTK's row-vector matrix.</summary>
        private static Matrix4d FromColumnMajor(double[] m)
        {
            return new Matrix4d(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
        }
    }

    /// <summary>Draws measure points into the scene between BeginDraw and EndDraw; also assigns the stencil ids.</summary>
    public class Drawing
    {
        private DrawStyle style = new DrawStyle();
        private bool drawing;

        /// <summary>Stencil value of the faces of a measured object (object ids up to 126 fit into 8 bits).</summary>
        public static uint GetSurfaceStencilIdx(uint objectId)
        {
            return objectId * 2 + 1;
        }

        /// <summary>Stencil value of the edges of a measured object.</summary>
        public static uint GetEdgeStencilIdx(uint objectId)
        {
            return objectId * 2 + 2;
        }

        /// <summary>The object and kind (face or edge) a stencil value stands for; false for background.</summary>
        internal static bool DecodeStencilIdx(byte value, out uint objectId, out bool isEdge)
        {
            objectId = value == 0 ? 0u : (uint)(value - 1) / 2;
            isEdge = value != 0 && (value - 1) % 2 == 1;
            return value != 0;
        }

        /// <summary>The view of the last BeginDraw (or of the last stencil read).</summary>
        public Projection Projection { get; } = new Projection();

        /// <summary>Takes the current view for Projection and sets up point drawing over the scene.</summary>
        public void BeginDraw(System.Windows.Size windowSize, DrawStyle drawStyle)
        {
            Projection.Capture();
            style = drawStyle ?? new DrawStyle();
            GL.PushAttrib(AttribMask.EnableBit | AttribMask.PointBit | AttribMask.LineBit | AttribMask.CurrentBit | AttribMask.DepthBufferBit);
            GL.Disable(EnableCap.Lighting);
            GL.Disable(EnableCap.Texture2D);
            GL.Disable(EnableCap.DepthTest);
            drawing = true;
        }

        public void EndDraw()
        {
            if (drawing)
            {
                GL.PopAttrib();
                drawing = false;
            }
        }

        /// <summary>A measure point: a dark ring, with a coloured centre when inner is set (a switchable arc centre).</summary>
        public void DrawMeasurePoint(Vectorf point, bool inner, bool highlighted)
        {
            DrawPoint(point, 9, highlighted ? 0.9f : 0.1f, 0.1f, 0.1f);
            if (inner)
            {
                DrawPoint(point, 5, 1.0f, 0.6f, 0.0f);
            }
        }

        /// <summary>A plain geometry point.</summary>
        public void DrawGeometryPoint(Vectorf point, bool highlighted)
        {
            DrawPoint(point, 6, highlighted ? 0.9f : 0.0f, 0.1f, highlighted ? 0.1f : 0.8f);
        }

        internal void DrawLine(Vectorf from, Vectorf to, float width, float r, float g, float b)
        {
            GL.LineWidth(width * style.Scale);
            GL.Color3(r, g, b);
            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(from.X, from.Y, from.Z);
            GL.Vertex3(to.X, to.Y, to.Z);
            GL.End();
        }

        internal void DrawPoint(Vectorf point, float size, float r, float g, float b)
        {
            GL.PointSize(size * style.Scale);
            GL.Color3(r, g, b);
            GL.Begin(PrimitiveType.Points);
            GL.Vertex3(point.X, point.Y, point.Z);
            GL.End();
        }
    }
}
