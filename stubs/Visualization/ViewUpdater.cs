// Stand-in for the maker's adaptive-quality view updater: plain stand-in written from the
// project's calls.
using System;
using System.Collections.Generic;
using System.Threading;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix.Refine
{
    /// <summary>
    /// Watches the camera of the draws it is asked about. Once the camera has rested for the
    /// delay given to Start, it raises RedrawNeeded and reports that a new refine layout is due;
    /// the layout is one box around the visible part of the drawn geometry.
    /// </summary>
    public class ViewUpdater : IDisposable
    {
        private readonly object sync = new object();
        private Timer timer;
        private TimeSpan delay;
        private bool running;
        private Matrix4 lastModelview;
        private Matrix4 lastProjection;
        private DateTime lastChange = DateTime.MinValue;
        private bool layoutDone = true;

        public event EventHandler RedrawNeeded;

        public void Start(TimeSpan delay)
        {
            lock (sync)
            {
                this.delay = delay;
                running = true;
                if (timer == null)
                {
                    timer = new Timer(Timer_Elapsed);
                }
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                running = false;
                timer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Reads the camera of the current GL context. True when it has not changed for the delay
        /// and no layout was computed for it yet.
        /// </summary>
        public bool IsLayoutUpdateNeeded
        {
            get
            {
                Matrix4 modelview, projection;
                GL.GetFloat(GetPName.ModelviewMatrix, out modelview);
                GL.GetFloat(GetPName.ProjectionMatrix, out projection);
                lock (sync)
                {
                    if (!running)
                    {
                        return false;
                    }
                    if (modelview != lastModelview || projection != lastProjection)
                    {
                        lastModelview = modelview;
                        lastProjection = projection;
                        lastChange = DateTime.UtcNow;
                        layoutDone = false;
                        timer.Change(delay, Timeout.InfiniteTimeSpan);
                        return false;
                    }
                    return !layoutDone && DateTime.UtcNow - lastChange >= delay;
                }
            }
        }

        /// <summary>
        /// Runs the draw into the depth buffer and returns one refine box around what is visible;
        /// its step is the world size of a pixel, its factor how much finer than the precision
        /// that is.
        /// </summary>
        public List<RefineBox> ComputeLayoutFromOpenGLStack(Action draw, float precision)
        {
            var layout = new List<RefineBox>();
            var state = new OpenGLContextState();
            state.Save();
            int[] viewport = state.GetViewport();
            // The frame's depth buffer is kept aside while the draw renders into a cleared one.
            var savedDepth = new float[Math.Max(0, viewport[2] * viewport[3])];
            GL.PushAttrib(AttribMask.AllAttribBits);
            GL.PixelStore(PixelStoreParameter.PackAlignment, 1);
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
            GL.ReadPixels(viewport[0], viewport[1], viewport[2], viewport[3], PixelFormat.DepthComponent, PixelType.Float, savedDepth);
            GL.Clear(ClearBufferMask.DepthBufferBit);
            GL.ColorMask(false, false, false, false);
            GL.Enable(EnableCap.DepthTest);
            GL.DepthMask(true);
            GL.DepthFunc(DepthFunction.Lequal);
            draw();
            GL.Finish();
            var helper = new OpenGLBoundingBoxHelper(state, 1, true);
            helper.SpiralFieldIteration(viewport[0], viewport[1], viewport[2], viewport[3], 1);
            GL.DepthFunc(DepthFunction.Always);
            GL.WindowPos2(viewport[0], viewport[1]);
            GL.DrawPixels(viewport[2], viewport[3], PixelFormat.DepthComponent, PixelType.Float, savedDepth);
            GL.PopAttrib();

            BoundingBoxf box = helper.GetBoundingBox();
            float step = helper.GetMaxError();
            if (box != null && step > 0)
            {
                layout.Add(new RefineBox(box, precision > step ? precision / step : 1, step));
            }
            lock (sync)
            {
                layoutDone = true;
            }
            return layout;
        }

        public void Dispose()
        {
            lock (sync)
            {
                running = false;
                timer?.Dispose();
                timer = null;
            }
        }

        private void Timer_Elapsed(object state)
        {
            if (running)
            {
                RedrawNeeded?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
