/*
 * Dispatches an action, either plain or with one object argument.
 */
using System;

namespace MeldeRix {
    public interface IDispatcher {
        void InvokeIfRequired(Action action);
        void InvokeIfRequired(Action<object> action, object param);
    }
}
