/*
 * Enters a costly computation area from a UI or non-UI thread, optionally tagged by job kind and
 * id, returns a leave notifier and raises progress events.
 */
using System;

namespace MeldeRix {
    public interface IExpensiveComputationHandler {
        ExpensiveAreaLeaveNotifier EnterExpensiveArea(bool isUiThread);
        ExpensiveAreaLeaveNotifier EnterExpensiveArea(bool isUiThread, ExpensiveComputationJobType job, object id);
        event EventHandler<ExpensiveComputationProgressEventArgs> ProgressChanged;
    }
}
