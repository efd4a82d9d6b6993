using MeldeRix.BasicTypes;
using MeldeRix.ComplexTypes;
using MeldeRix.Util.AsyncOperationWalker;
using OpenTK;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace MeldeRix.Util
{
    /// <summary>
    /// Read-only view of cloning pairs, which can be enumerated more than once.
    /// </summary>
    public interface IClonings
    {
        /// <summary>
		/// Standard enumerable access
		/// </summary>
		IEnumerable<CloningPair> Pairs { get; }
    }

    /// <summary>
    /// Move lengths arrive in the background; the task completes when the length for that position
    /// is ready.
    /// </summary>
    public interface IAsyncMoveLengthTable
    {
        /// <summary>
        /// Await the result rather than blocking on it; the table may still be filling while the
        /// calculation runs.
        /// </summary>
        Task<MoveLengthData> GetResult(SimulationPosition position);
    }

    /// <summary>
    /// Per-operation counterpart of IAsyncMoveLengthTable, indexed by operation index.
    /// </summary>
    public interface IAsyncOperationLengthTable
    {
        /// <summary>
        /// The task completes once every move of operation opIdx has been measured.
        /// </summary>
        Task<OperationLengthData> GetResult(int opIdx);
    }

    /// <summary>
    /// Only reach this data through an ILockedData, so the session does not free it while it is
    /// being read.
    /// </summary>
    public interface IMoveLengthCalculatorData
    {
        /// <summary>
        /// The Work in progress data structure for access to async readable
        /// operation length data.
        /// </summary>
        IAsyncOperationLengthTable OperationResults { get; }
        /// <summary>
        /// The Work in progress data structure for access to async readable
        /// move length data.
        /// </summary>
        IAsyncMoveLengthTable MoveResults { get; }
        /// <summary>
        /// This task will produce an error if the calculation is never started,
        /// or the session is deleted.
        /// if the calculation is canceled the task will be canceled.
        /// 
        /// on completion of a task the completion should be checked via task.IsCompleted
        /// before accessing TimeSpanResult
        /// </summary>
        Task<TimeSpan> DurationTask { get; }
        /// <summary>
        /// This task will produce an error if the calculation is never started,
        /// or the session is deleted.
        /// if the calculation is canceled the task will be canceled.
        /// 
        /// on completion of a task the completion should be checked via task.IsCompleted
        /// before accessing TimeSpanResult
        /// </summary>
        Task<TimeSpan> RapidDurationTask { get; }
        /// <summary>
        /// Tells if a been there completed that position in the toolpath
        /// </summary>
        /// <param name="operationIdx">operation idx</param>
        /// <param name="moveIdx">move idx</param>
        /// <returns>true if position has been rendered</returns>
        bool HasFinished(int operationIdx, int moveIdx);
    }

    /// <summary>
    /// Covariant in both type parameters, so a calculator for derived operation and move types can
    /// be used where the base types are expected.
    /// </summary>
    public interface IMoveLengthCalculator<out OperationT, out MoveT>
        where OperationT : IOperation<MoveT>
        where MoveT : IMove
    {
        /// <summary>
        /// Gets this move length calculation's settings
        /// </summary>
        IOperationWalkerSettings<OperationT, MoveT> Settings { get; }

        /// <summary>
        /// Safely accesses data checking for exceptions.
        /// throws an exception if thread fails.
        /// 
        /// The session will dispose of all resources associated with the calculation
        /// when none of its ILockedData<IMoveLengthCalculatorData> returned from GetLockedData()
        /// are still in scope
        ///
        //  if this is called before a task is begun task will block until task is done.
        //  if this is called after a task is canceled, task will throw an error
        /// </summary>
        /// <returns>an object containing a data structure that allows access to move and
		/// operation idx to move length results as they become available</returns>
        ILockedData<IMoveLengthCalculatorData> GetLockedSession();

        /// <summary>
        /// Acquires the lock asynchronously. 
        /// </summary>
        Task<ILockedData<IMoveLengthCalculatorData>> GetLockedSessionAsync();

        /// <summary>
        /// Safely accesses data returned from session through this function.
        /// throws an exception if thread fails.
        /// 
        /// if this is called before a task is begun task will block until task is done.
        /// if this is called after a task is canceled, task will throw an error
        /// 
        /// example use: double sec = mCalculator.Select(x => x.TimeSpanResult.TotalSeconds);
        /// Allows Id matching with resulting data in case it has been transformed.
        /// for example surface speed converted to fpm instead of rpm.
        /// 
        /// </summary>
        /// <typeparam name="TReturn">the type wanted in the return value of the select function</typeparam>
        /// <param name="selector">a function defining how to lock the session,
        /// extract the needed value, and return it to this function </param>
        /// <returns>the selected value</returns>
        TReturn Select<TReturn>(Func<IMoveLengthCalculatorData, TReturn> selector);

        /// <summary>
        /// Asynchronously acquires the lock, executes the action, then releases the lock.
        /// throws an exception if thread fails.
        /// 
        /// if this is called before a task is begun task will block until task is done.
        /// if this is called after a task is canceled, task will throw an error
        /// </summary>
        /// <typeparam name="TReturn">the type wanted in the return value of the select function</typeparam>
        /// <param name="selector">a function defining how to lock the session,
        /// extract the needed value, and return it to this function </param>
        /// <returns>the selected value</returns>
        Task<TReturn> SelectAsync<TReturn>(Func<IMoveLengthCalculatorData, TReturn> selector);

        /// <summary>
        /// Returns true if calculator is still running movelengths
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Blocks the current thread until the calculation completes.
        /// </summary>
        void Wait();

        /// <summary>
        /// Blocks the current thread until the calculation completes or the
        /// timeout occurs.
        /// </summary>
        /// <param name="timeout">The amount of time to wait before it times out</param>
        /// <returns>True if this object finishes. False if the timeout occured</returns>
        bool Wait(TimeSpan timeout);
    }

    /// <summary>
    /// Catches exceptions from worker threads so they can be reported on the subscriber side and
    /// not lost.
    /// </summary>
    public interface IExceptionHandler
    {
        /// <summary>
        /// Report an exception here so that the handlers subscribed to ExceptionCaught receive it.
        /// </summary>
        void ReportException(Exception exception);
        /// <summary>
        /// Raised for each exception that is reported, possibly on a worker thread.
        /// </summary>
        event ExceptionHandler.ExceptionCatchHandler ExceptionCaught;
    }

    /// <summary>
    /// Queue of updates that run asynchronously.
    /// </summary>
    public interface IAsyncUpdateQueue
    {
        /// <summary>
        /// Blocks until the update being processed now is done; later queued updates are not waited
        /// for.
        /// </summary>
        void WaitCurrent();
    }

    /// <summary>
    /// Lets another thread read state: call GetState again after StateUpdated to get the new value.
    /// </summary>
    public interface IThreadSafeStateProvider<TState>
    {
        /// <summary>
        /// Returns a snapshot of the state, so it may be out of date as soon as it returns.
        /// </summary>
        TState GetState();
        /// <summary>
        /// May be raised on a thread other than the UI thread.
        /// </summary>
        event EventHandler StateUpdated;
    }

    /// <summary>
    /// The COM attribute Guid, InterfaceType and the order of methods must all stay as they are,
    /// because COM calls go by vtable slot.
    /// </summary>
    [ComImport]
    [Guid("00000114-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleWindowCOM
    {
        /// <summary>
        /// Returns the native window handle; reordering methods would bind this call to the wrong
        /// slot.
        /// </summary>
        void GetWindow(out IntPtr phwnd);

        /// <summary>
        /// The bool is marshalled as a 4-byte Win32 BOOL.
        /// </summary>
        void ContextSensitiveHelp(
          [In, MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
    }

    /// <summary>
    /// Camera and screen queries used to place overlays.
    /// </summary>
    public interface IOpenGLUtilities
    {
        Vectorf GetViewDirection();

        /// <summary>
        /// WPF size, in device-independent units rather than pixels.
        /// </summary>
        System.Windows.Size GetScreenSize();

        TransformationMatrixManaged GetOverlayTransformationMatrix();
    }

    /// <summary>
    /// Non-generic view so code can test HasValue and read a boxed value without knowing T.
    /// </summary>
    public interface IOptional
    {
        bool HasValue { get; }
        /// <summary>
        /// The value comes back boxed as an object, so a value type costs an allocation.
        /// </summary>
        object GetValueOrDefault();
    }

    /// <summary>
    /// Covariant in T, so an optional of a derived type can be used as an optional of its base
    /// type.
    /// </summary>
    public interface IOptional<out T> : IOptional
    {
        /// <summary>
        /// Check HasValue before reading Value.
        /// </summary>
        T Value { get; }
        /// <summary>
        /// The action is invoked only when a value is present.
        /// </summary>
        void Match(Action<T> action);
        /// <summary>
        /// Hides the object-typed member so the call returns T without boxing.
        /// </summary>
        new T GetValueOrDefault();
    }

    public interface IToolpathAnalysisChangedNotifier
    {
        event EventHandler<ToolpathAnalysisChangedEventArgs> Changed;
    }

    /// <summary>
    /// Before rendering, Preprocess can prepare work on a background thread.
    /// </summary>
    public interface IRenderer : IGraphicsResource
    {
        /// <summary>
        /// Draws one frame and returns a bool to report the outcome.
        /// </summary>
        bool Render();
        /// <summary>
        /// inBackground tells whether this call runs off the render thread.
        /// </summary>
        void Preprocess(bool inBackground);
        /// <summary>
        /// Resources are released through IGraphicsResource, so check this before using them.
        /// </summary>
        bool AreResourcesFreed { get; }
    }

    /// <summary>
    /// The AndFit variants combine a view with a ViewFit.
    /// </summary>
    public enum CameraMode { ZoomIn,ZoomOut,PaneUp,PaneDown,PaneLeft,
        PaneRight,RotateCenterUp,RotateCenterDown,RotateCenterLeft,RotateCenterRight,
             ViewFit,ViewFront,ViewBack,ViewTop,ViewBottom,ViewLeft,ViewRight,
             ViewIso,ViewIsoReverse,ViewTri, ViewFrontAndFit,ViewBackAndFit,ViewTopAndFit,
             ViewBottomAndFit,ViewLeftAndFit,ViewRightAndFit,ViewIsoAndFit};

    /// <summary>
    /// The CV_ names are aliases with the same values, so both spellings compare equal.
    /// </summary>
    public enum ComponentVisibility { Show,Hide,Transparent,CV_SHOW = Show,CV_HIDE = Hide,CV_TRANSPARENT = Transparent };

    /// <summary>
    /// The values start at 0 and skip 1 and 2; do not renumber them.
    /// </summary>
    public enum GestureType
    {
        All = 0,
        Zoom = 3,
        Pan = 4,
        Rotate = 5,
        TwoFingerTap = 6,
        PressAndTap = 7,
    }

    /// <summary>
    /// Several names share the value 1, so the same number means different things under different
    /// gesture types.
    /// </summary>
    public enum GestureSubType
    {
        AllSubTypes = 1,
        Zoom = 1,
        Pan = 1,
        PanWithSingleFingerVertically = 2,
        /// <summary>
        /// The Pan values 2, 4, 8 and 16 are bit flags that can be combined with OR.
        /// </summary>
        PanWithSingleFingerHorizontally = 4,
        PanWithGutter = 8,
        PanWithInertia = 16,
        Rotate = 1,
        TwoFingerTap = 1,
        PressAndTap = 1,
    }
}
