// Stand-in for OpenTK's GLControl (OpenTK.GLControl package, not served here): plain stand-in
// written from the project's calls. A WinForms control that creates an OpenTK 2.0 GraphicsContext
// on its own window handle.
using System;
using System.Reflection;
using System.Windows.Forms;
using OpenTK.Graphics;
using OpenTK.Platform;

namespace OpenTK
{
    public class GLControl : Control
    {
        private readonly GraphicsMode mode;
        private IWindowInfo windowInfo;
        private IGraphicsContext context;

        public GLControl()
            : this(GraphicsMode.Default)
        {
        }

        public GLControl(GraphicsMode mode)
        {
            this.mode = mode;
            // OpenGL paints the whole client area, so WinForms must not erase or paint it.
            SetStyle(ControlStyles.Opaque | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            DoubleBuffered = false;
        }

        /// <summary>
        /// Makes the context current on the calling thread, creating the handle and the context
        /// first if needed (the control need not be shown).
        /// </summary>
        public void MakeCurrent()
        {
            EnsureContext();
            context.MakeCurrent(windowInfo);
        }

        public void SwapBuffers()
        {
            EnsureContext();
            context.SwapBuffers();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            CreateContext();
            base.OnHandleCreated(e);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            DestroyContext();
            base.OnHandleDestroyed(e);
        }

        protected override void OnResize(EventArgs e)
        {
            if (context != null)
            {
                context.Update(windowInfo);
            }
            base.OnResize(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Nothing: the GL drawing covers the client area.
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DestroyContext();
            }
            base.Dispose(disposing);
        }

        private void EnsureContext()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            if (!IsHandleCreated)
            {
                CreateControl();
                // A control that is not shown gets its handle only when asked for it.
                IntPtr unused = Handle;
            }
            if (context == null)
            {
                CreateContext();
            }
        }

        private void CreateContext()
        {
            if (context != null)
            {
                return;
            }
            windowInfo = CreateWindowInfo(Handle);
            context = new GraphicsContext(mode, windowInfo);
            context.MakeCurrent(windowInfo);
            ((IGraphicsContextInternal)context).LoadAll();
        }

        private void DestroyContext()
        {
            if (context != null)
            {
                if (context.IsCurrent)
                {
                    context.MakeCurrent(null);
                }
                context.Dispose();
                context = null;
            }
            if (windowInfo != null)
            {
                windowInfo.Dispose();
                windowInfo = null;
            }
        }

        private static IWindowInfo CreateWindowInfo(IntPtr handle)
        {
            if (Configuration.RunningOnWindows)
            {
                return Utilities.CreateWindowsWindowInfo(handle);
            }

            // Mono's WinForms on X11 keeps its display connection in static fields of XplatUIX11.
            Type xplatui = Type.GetType("System.Windows.Forms.XplatUIX11, System.Windows.Forms");
            if (xplatui == null)
            {
                throw new PlatformNotSupportedException("GLControl needs Windows or Mono's X11 WinForms.");
            }
            IntPtr display = (IntPtr)GetStaticField(xplatui, "DisplayHandle");
            IntPtr rootWindow = (IntPtr)GetStaticField(xplatui, "RootWindow");
            int screen = (int)GetStaticField(xplatui, "ScreenNo");
            return Utilities.CreateX11WindowInfo(display, screen, handle, rootWindow, IntPtr.Zero);
        }

        private static object GetStaticField(Type type, string name)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null)
            {
                throw new MissingFieldException(type.FullName, name);
            }
            return field.GetValue(null);
        }
    }
}
