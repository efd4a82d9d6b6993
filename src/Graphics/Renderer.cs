using System;
using System.Threading;
using System.Threading.Tasks;
using MeldeRix.Util;

namespace MeldeRix.Graphics
{
	/// <summary>
	/// This is the base class for all renderers. A renderer is a class that is able
	/// to render some part of the scene.
	/// <p>
	/// Preprocessing is done in a background task. Until a renderer is prepared, it
	/// is only rendered if its context has been modified. When preprocessing has
	/// finished after a render request, a redraw is requested.
	/// </p>
	/// </summary>
	public abstract class Renderer : IDisposable, IRedrawRequiredNotifier, IRenderer, IGraphicsResource
	{
		#region Members
		
		/// <summary>
		/// Guards preprocessTask and cancellationTokenSource so they are always read and replaced
		/// together.
		/// </summary>
		private readonly object taskAndTokenLock = new object();

		/// <summary>
		/// These three are volatile because the background task writes them and the render thread
		/// reads them.
		/// </summary>
		private volatile Task preprocessTask = null;
		private volatile bool isPrepared = false;
		private volatile CancellationTokenSource cancellationTokenSource;
		private bool disposed = false;

		/// <summary>
		/// Set only by Render, so a redraw is requested only when a render found the renderer
		/// unprepared. A direct Preprocess call raises no event.
		/// </summary>
		private bool triggerRedrawEvent = false;
		#endregion //Members

		#region Constructor/Destructor
		public Renderer()
		{
			CanChangeState = true;
		}

		~Renderer()
		{
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposed) return;
			// Preprocessing is cancelled and awaited before marking disposed, so no task outlives
			// the renderer. The finalizer also ends up here.
			StopPreprocessing(true);

			// Only reports. GPU resources are not released here, so FreeResources must be called
			// beforehand.
			if (!AreResourcesFreed)
			{
				DebugWin.WriteLine("FreeResources was not called: " + GetType().FullName);
			}

			disposed = true;
		}

		/// <summary>
		/// Dispose of the renderer
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion //Constructor/Destructor

		#region Public Methods
		/// <summary>
		/// This method does the actual rendering of this renderer. If the renderer
		/// isn't prepared, preprocessing is started in the background.
		/// </summary>
		/// <returns>True if the renderer was prepared.</returns>
		public bool Render()
		{
			// A disposed renderer reports itself as prepared and draws nothing.
			if(disposed) return true;
			if (!IsPrepared)
			{
				// Set before Preprocess so the task sees it when it completes.
				triggerRedrawEvent = true;
				Preprocess(true);
			}

			return DoRendering();
		}

		/// <summary>
		/// Frees all resources allocated by the renderer. If the renderer is rendered again,
		/// it reallocates its resources.
		/// </summary>
		public void FreeResources()
		{
			if (disposed) return;
			if(AreResourcesFreed) return;
			InternalFreeResources();
			AreResourcesFreed = true;
			ResetModificationCount ();
		}

		private void ResetModificationCount()
		{
			// The count becomes -1 while the target becomes 0. An unprepared renderer then draws
			// nothing until TriggerUpdateContext is called. The next drawing pass sees the
			// mismatch and calls InternalUpdateContext.
			contextModificationCountShould = 0;
			contextModificationCount = -1;
		}

		/// <summary>
		/// Checks if this renderer is done preprocessing.
		/// </summary>
		protected bool IsPrepared
		{
			get
			{
				return isPrepared;
			}
		}

		/// <summary>
		/// Gets or sets whether or not a renderer is allowed to change its internal state.
		/// </summary>
		public bool CanChangeState
		{
			get;
			set;
		}

		/// <summary>
		/// Cancels the current preprocessing job, if any.
		/// </summary>
		/// <param name="waitForThread">If true there will be a wait for the preprocesstask to finish.</param>
		public void StopPreprocessing(bool waitForThread)
		{
			Task runningTask;
			lock (taskAndTokenLock)
			{
				runningTask = preprocessTask;
				// Cancelling inside the lock stops the task's finally block from clearing the
				// source between the read and the Cancel call.
				cancellationTokenSource?.Cancel();
			}

			// The wait is outside the lock because the task's finally block takes the same lock.
			// Waiting inside it could deadlock.
			if (waitForThread)
			{
				ExceptionUtils.EatCancellation(() => runningTask?.Wait(), out _);
			}
		}

		#endregion //Public Methods

		#region Protected and private methods

		/// <summary>
		/// Do the actual rendering of this renderer.
		/// </summary>
		private bool DoRendering()
		{
			bool preprocessed = IsPrepared;
			// An unprepared renderer still draws once its context has been modified since the last
			// reset.
			if (preprocessed || contextModificationCountShould > 0)
			{
                if (preprocessed)
                    triggerRedrawEvent = false;
				// Rebuilds when the counters differ or after FreeResources, then clears the freed
				// flag.
				if (contextModificationCount != contextModificationCountShould || AreResourcesFreed)
				{
					contextModificationCount = contextModificationCountShould;
					InternalUpdateContext();
					AreResourcesFreed = false;
				}
				InternalDoRendering();
			}
			// Reports preparation state, not whether anything was drawn.
			return preprocessed;
		}

		/// <summary>
		/// Render this renderer.
		/// </summary>
		protected abstract void InternalDoRendering();

		/// <summary>
		/// Called when the renderer needs to create its preprocessed content.
		/// </summary>
		protected abstract Task InternalPreprocessObjectAsync(CancellationToken cancellationToken);

		/// <summary>
		/// This method is called whem the renderer needs to free resources (which it
		/// has created) in the renderer.
		/// </summary>
		protected abstract void InternalFreeResources();

		/// <summary>
		/// Makes the renderer reinitialize itself to satisfy the new values of its context. It
		/// is called when rendering and the context has been modified or the resources were freed.
		/// </summary>
		protected abstract void InternalUpdateContext();

		/// <summary>
		/// This method is called whenever a property has been modified which affects
		/// the renderers context, and the renderer must be reinitialized to be satisfied
		/// with the current display environment.
		/// </summary>
		protected void TriggerUpdateContext()
		{
			contextModificationCountShould++;
		}

		/// <summary>
		/// Invalidates the preprocessed shape. Typically called when the
		/// renderer needs to be updated due to changes in the context.
		/// </summary>
		protected virtual void InvalidatePreprocessedObject()
		{
			// Stops first so a running task cannot set isPrepared to true after it is cleared
			// here.
			StopPreprocessing(true);
			isPrepared = false;
			ResetModificationCount();
		}

		/// <summary>
		/// Raised when the renderer needs to be rendered again, typically because the background
		/// thread has finished preprocessing.
		/// </summary>
		public event EventHandler RedrawRequired;
		#endregion //Protected and private methods

		#region Preprocessing
		/// <summary>
		/// Preprocess an object. Typically used to create a geometry for a shape.
		/// After the preprocessing is completed, the renderer can be used to render
		/// the preprocessed shape. If the parameter is true, the method will return
		/// and preprocessing will be done in a second thread.
		/// </summary>
		/// <param name="inBackground">If true the preprocessing will be done in a second thread, otherwise the method waits for it to finish.</param>
		public void Preprocess(bool inBackground)
		{
			if(disposed) return;
			Task runningTask = preprocessTask;
			if (IsPrepared) return;
			// A task that is already running is reused rather than started again.
			if (runningTask == null)
			{
				runningTask = StartNewPreprocessTask();
			}
			if (!inBackground)
			{
				ExceptionUtils.EatCancellation(() => runningTask.Wait(), out _);
			}
		}

		private Task StartNewPreprocessTask()
		{
			lock (taskAndTokenLock)
			{
				cancellationTokenSource = new CancellationTokenSource();
				var cancellationToken = cancellationTokenSource.Token;
				// The delegate always starts, so its finally block runs even if the token is
				// cancelled before the thread pool picks it up.
				preprocessTask = Task.Run(async () =>
				{
					try
					{
						// isPrepared is set only when EatCancellationAsync returns false.
						// RedrawRequired is raised on the background thread, so handlers must
						// marshal to the UI thread themselves.
						if (!await ExceptionUtils.EatCancellationAsync(() => InternalPreprocessObjectAsync(cancellationToken)))
						{
							isPrepared = true;
							if (triggerRedrawEvent)
								RedrawRequired?.Invoke(this, EventArgs.Empty);
						}
					}
					catch (Exception e)
					{
						// Other exceptions leave the renderer unprepared, so the next Render
						// starts a new task.
						ExceptionHandler.GlobalInstance.ReportException(e);
					}
					finally
					{
						// Cleared together under the lock, so StopPreprocessing sees either a live
						// pair or none.
						lock (taskAndTokenLock)
						{
							preprocessTask = null;
							cancellationTokenSource = null;
						}
					}
				});

				return preprocessTask;
			}
		}
		#endregion //Preprocessing


		#region Implementation of IGraphicsResource

		private int contextModificationCount = -1;
		private int contextModificationCountShould = 0;

		/// <summary>
		/// Gets a boolean, saying if this renderer's resources are freed or not.
		/// </summary>
		public bool AreResourcesFreed
		{
			get;
			private set;
		}
		#endregion
	}
}
