/*
 * Gives the smart measure tool access to the machine tree view model. It creates the measure
 * through a factory, passing itself as the access object, and supplies the window size and a lock
 * object. For stencil rendering it draws the machine tree with colour writes off, then has the
 * tool read back the depths and stencil indices. Dispose releases the smart measure.
 */
using System;
using MeldeRix.CNCSimVisualization;
using MeldeRix.CNCSimVisualization.Experimental;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Measure;
using OpenTK.Graphics.OpenGL;
using AttribMask = OpenTK.Graphics.OpenGL.AttribMask;

namespace MeldeRix
{
	public class CNCSimSmartMeasureAccess : ISmartMeasureAccess, IDisposable
	{
		private bool disposed = false;
		private readonly object m_lock = new object();
		private readonly MachineTreeViewModel m_machineTreeViewModel;

		private MeldeRix.CNCSimVisualization.Experimental.AdvancedSmartMeasure m_smartMeasure;

		public CNCSimSmartMeasureAccess(MachineTreeViewModel machineTreeViewModel)
		{
			m_machineTreeViewModel = machineTreeViewModel;

			// A full renderer is used only when the debug-draw setting is on; otherwise nothing is
			// rendered.
			var rendererType = UbvsIniParams.SmartMeasure_DebugDraw ? Measure.Tool.Renderer.Full : Measure.Tool.Renderer.Nothing;
			m_smartMeasure = SmartMeasureFactory.CreateSmartMeasure(machineTreeViewModel, this, rendererType);
		}

		~CNCSimSmartMeasureAccess()
		{
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
				return;

			if (disposing)
			{
				m_smartMeasure.Dispose();
				m_smartMeasure = null;
			}
			disposed = true;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public override Measure.Tool GetTool()
		{
			return m_smartMeasure.Tool;
		}

		public override System.Windows.Size GetWindowSize()
		{
			return OpenGLUtilities.GetInstance().GetScreenSize();
		}

		/// <summary>
		/// With colour writes masked, only depth and stencil are written. PopAttrib restores the
		/// saved GL state before the tool reads the buffers.
		/// </summary>
		public override bool RenderToStencil()
		{
			GL.Clear(ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);
			GL.PushAttrib(AttribMask.AllAttribBits);
			GL.ColorMask(false, false, false, false);
			GL.Enable(EnableCap.StencilTest);
			GL.Enable(EnableCap.DepthTest);
			m_machineTreeViewModel.PrepareForDrawing();
			m_machineTreeViewModel.Draw(MachineTreeViewModel.DrawMode.Default);
			GL.PopAttrib();
			m_smartMeasure.Tool.ReadDepthsAndStencilIndices();
			return true;
		}

		public override object GetLock()
		{
			return m_lock;
		}

		public void SynchronizeFromViewModel()
		{
			m_smartMeasure.SynchronizeFromViewModel();
		}
	}
}
