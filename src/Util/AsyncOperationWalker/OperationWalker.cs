/*
 * Supplies the settings object and a typed layer over AsyncOperationWalker for walking operation
 * lists. OperationWalkerSettings requires an operation list and an exception handler and also
 * carries a move forerun count. TypedAsyncOperationWalker casts the base walker's settings, walks
 * and sessions to the concrete TSettings and TWalk types. The base obtains its walk through
 * CreateWalk, which this class seals and forwards to the subclass's CreateTypedWalk. Select and
 * SelectAsync take a locked session, run a selector on its data and dispose the lock when the
 * selector returns or throws.
 */
using MeldeRix.CNCSim;
using MeldeRix.Simulations;

using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

using MeldeRix.Util.Extensions;

using MeldeRix.AbstractRendering;
namespace MeldeRix.Util.AsyncOperationWalker
{
    public class OperationWalkerSettings<TOperation, TMove> : IOperationWalkerSettings<TOperation, TMove> where TOperation : IOperation<TMove> where TMove : IMove
    {
        public OperationWalkerSettings(IOperationList<TOperation, TMove> operationList, IExceptionHandler exceptionHandler, int moveForerun = 0)
        {
            this.OperationList = operationList ?? throw new ArgumentNullException(nameof(operationList));
            this.ExceptionHandler = exceptionHandler ?? throw new ArgumentNullException(nameof(exceptionHandler));
            // moveForerun is stored with no range check and defaults to 0.
            this.MoveForerun = moveForerun;
        }
      
        public IOperationList<TOperation, TMove> OperationList { get; private set;  }
        public IExceptionHandler ExceptionHandler { get; private set; }
        public int MoveForerun { get; private set; }
    }

    public abstract class TypedAsyncOperationWalker<TOperation, TMove, TSettings, TWalk, TResult> : AsyncOperationWalker<TOperation, TMove>, ITypedAsyncOperationWalker<TOperation, TMove, TResult>
        where TOperation : IOperation<TMove>
        where TMove : IMove
        where TSettings : OperationWalkerSettings<TOperation, TMove>
        where TWalk : OperationWalk<TOperation, TMove>, TResult
    {
        protected abstract TWalk CreateTypedWalk(TSettings settings);

        public TypedAsyncOperationWalker(TSettings settings)
            : base(settings) { }

        protected void Start(Action<TSettings> settingsUpdate = null)
        {
            // The base hands over base-typed settings, and the cast assumes they are the TSettings
            // given to the constructor; a null settingsUpdate makes the callback do nothing.
            base.Start(x => settingsUpdate?.Invoke((TSettings)x));
        }

        protected sealed override OperationWalk<TOperation, TMove> CreateWalk(OperationWalkerSettings<TOperation, TMove> settings)
        {
            return CreateTypedWalk((TSettings)settings);
        }

        public TWalk GetUnsafeSession()
        {
            return (TWalk)base.GetUnsafeSession();
        }

        public void WaitAndGetSession(int opIdx, int moveIdx, out TWalk session)
        {
            // If the base returns a walk that is not a TWalk, the cast below throws
            // InvalidCastException.
            this.Wait(opIdx, moveIdx, out var baseSession);
            session = (TWalk)baseSession;
        }

        public ILockedData<TResult> GetLockedSession()
        {
            return this.GetLockedSession<TWalk>();
        }

        public async Task<ILockedData<TResult>> GetLockedSessionAsync()
        {
            return await this.GetLockedResultAsync<TWalk>();
        }
        
        public T Select<T>(Func<TResult, T> selector)
        {
            // The selector runs while the lock is held, so its result should not depend on data
            // that the lock protects once it is released.
            using (var result = GetLockedSession())
            {
                return selector(result.Data);
            }
        }

        public async Task<T> SelectAsync<T>(Func<TResult, T> selector)
        {
            using (var result = await GetLockedSessionAsync())
            {
                return selector(result.Data);
            }
        }

        /// <summary>
        /// Declared with new, so code holding a base-typed reference still reads the base-typed
        /// property.
        /// </summary>
        public new TSettings Settings
        {
            get { return (TSettings)base.Settings; }
        }
    }
}
