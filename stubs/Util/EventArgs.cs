// Stand-in for the maker's utility library (event argument types and the invoke handler): small working replacement written from the project's calls.
using System;

namespace MeldeRix
{
    /// <summary>
    /// Carries a message string, e.g. a simulation's signal ("GpuSupport=...").
    /// </summary>
    public class GenericEventArgs : EventArgs
    {
        public GenericEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    /// <summary>
    /// Asks the handler to run Action on the thread that owns the state it touches.
    /// </summary>
    public class InvokeRequiredEventArgs : EventArgs
    {
        public InvokeRequiredEventArgs(Action action)
        {
            Action = action;
        }

        public Action Action { get; }
    }

    /// <summary>
    /// Runs work on behalf of a sender (for example a view model) on the thread the handler chooses.
    /// </summary>
    public interface IInvokeHandler<TSender>
    {
        void BeginInvoke(TSender sender, Action action);
    }
}
