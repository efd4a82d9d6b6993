using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MeldeRix.Util;
using MeldeRix.Util.AsyncOperationWalker;

namespace MeldeRix
{
    /// <summary>
    /// What a toolpath creator keeps for one move: the polyline from the previous move of the
    /// operation to this one (tool tip and tool contact point), and the tool tip and tool axis at
    /// the move. The first move of an operation has no polylines.
    /// </summary>
    public class ToolpathMoveData
    {
        public static readonly ToolpathMoveData Empty = new ToolpathMoveData();

        public Optional<Vectorf[]> Line { get; set; }
        public Optional<Vectorf[]> ContactLine { get; set; }
        public Optional<Vectorf> Point { get; set; }
        public Optional<Vectorf> Orientation { get; set; }
    }

    /// <summary>
    /// One walk of a toolpath creator over the operation list. The walk computes each move once, in
    /// order, and keeps the result; readers take results of moves the walk has finished.
    /// </summary>
    public abstract class ToolpathWalk : OperationWalk<IOperation<IMove>, IMove>
    {
        private readonly object m_lock = new object();
        private readonly List<List<ToolpathMoveData>> m_operations = new List<List<ToolpathMoveData>>();

        protected ToolpathWalk(OperationWalkerSettings<IOperation<IMove>, IMove> settings) : base(settings) { }

        public override Task ProcessMoveAsync(IOperation<IMove> operation, int opIdx, IMove move, int moveIdx, CancellationToken token)
        {
            ToolpathMoveData data;
            try
            {
                data = CreateMoveData(operation, opIdx, move, moveIdx) ?? ToolpathMoveData.Empty;
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                // A move that cannot be computed is left out; the rest of the toolpath still shows.
                Settings.ExceptionHandler.ReportException(e);
                data = ToolpathMoveData.Empty;
            }
            lock (m_lock)
            {
                while (m_operations.Count <= opIdx)
                {
                    m_operations.Add(new List<ToolpathMoveData>());
                }

                List<ToolpathMoveData> moves = m_operations[opIdx];
                while (moves.Count < moveIdx)
                {
                    moves.Add(ToolpathMoveData.Empty);
                }

                if (moves.Count == moveIdx)
                    moves.Add(data);
                else
                    moves[moveIdx] = data;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Computes the data of one move; null when the move has none.
        /// </summary>
        protected abstract ToolpathMoveData CreateMoveData(IOperation<IMove> operation, int opIdx, IMove move, int moveIdx);

        /// <summary>
        /// Data of the moves firstMoveIdx to lastMoveIdx (both included) of an operation. Moves
        /// the walk has not reached give empty data.
        /// </summary>
        public T[] Select<T>(int opIdx, int firstMoveIdx, int lastMoveIdx, Func<ToolpathMoveData, T> selector)
        {
            var result = new T[Math.Max(0, lastMoveIdx - firstMoveIdx + 1)];
            lock (m_lock)
            {
                List<ToolpathMoveData> moves = opIdx >= 0 && opIdx < m_operations.Count ? m_operations[opIdx] : null;
                for (int i = 0; i < result.Length; i++)
                {
                    int moveIdx = firstMoveIdx + i;
                    ToolpathMoveData data = moves != null && moveIdx >= 0 && moveIdx < moves.Count ? moves[moveIdx] : ToolpathMoveData.Empty;
                    result[i] = selector(data);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Base of the toolpath creators: an operation walker that starts walking when it is created
    /// and answers the requests of the toolpath renderers from its walk. Requests wait until the
    /// walk has reached the last move they ask for; a request's range ends at the operation's last
    /// move at the time of the request.
    /// </summary>
    /// <remarks>
    /// GetPolylinesAsync(op, from, to) gives the to - from polylines between consecutive moves of
    /// from..to, each element being the polyline that ends at move from + 1 + i. GetPointsAsync and
    /// GetOrientationsAsync give one element per move of from..to.
    /// </remarks>
    public abstract class ToolpathCreator<TSettings, TWalk>
        : TypedAsyncOperationWalker<IOperation<IMove>, IMove, TSettings, TWalk, ToolpathWalk>, IToolpathCreator, IDisposable
        where TSettings : OperationWalkerSettings<IOperation<IMove>, IMove>
        where TWalk : ToolpathWalk
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(20);

        protected ToolpathCreator(TSettings settings) : base(settings)
        {
            Start((Action<TSettings>)null);
        }

        public async Task<Optional<Vectorf[]>[]> GetPolylinesAsync(int opIdx, int fromMoveIdx, int toMoveIdx, bool isToolContactPoint, CancellationToken cancellationToken)
        {
            int lastMoveIdx = GetLastMoveIndex(opIdx, toMoveIdx);
            int firstMoveIdx = Math.Max(0, fromMoveIdx + 1);
            if (lastMoveIdx < firstMoveIdx)
                return new Optional<Vectorf[]>[0];

            ToolpathWalk walk = await WaitForMoveAsync(opIdx, lastMoveIdx, cancellationToken).ConfigureAwait(false);
            return walk.Select(opIdx, firstMoveIdx, lastMoveIdx, x => isToolContactPoint ? x.ContactLine : x.Line);
        }

        public async Task<Optional<Vectorf>[]> GetPointsAsync(int opIdx, int fromMoveIdx, int toMoveIdx, CancellationToken cancellationToken)
        {
            int lastMoveIdx = GetLastMoveIndex(opIdx, toMoveIdx);
            int firstMoveIdx = Math.Max(0, fromMoveIdx);
            if (lastMoveIdx < firstMoveIdx)
                return new Optional<Vectorf>[0];

            ToolpathWalk walk = await WaitForMoveAsync(opIdx, lastMoveIdx, cancellationToken).ConfigureAwait(false);
            return walk.Select(opIdx, firstMoveIdx, lastMoveIdx, x => x.Point);
        }

        public async Task<Optional<Vectorf>[]> GetOrientationsAsync(int opIdx, int fromMoveIdx, int toMoveIdx, CancellationToken cancellationToken)
        {
            int lastMoveIdx = GetLastMoveIndex(opIdx, toMoveIdx);
            int firstMoveIdx = Math.Max(0, fromMoveIdx);
            if (lastMoveIdx < firstMoveIdx)
                return new Optional<Vectorf>[0];

            ToolpathWalk walk = await WaitForMoveAsync(opIdx, lastMoveIdx, cancellationToken).ConfigureAwait(false);
            return walk.Select(opIdx, firstMoveIdx, lastMoveIdx, x => x.Orientation);
        }

        /// <summary>
        /// The geometry of the move toMoveIdx (from the move before it); by default the polyline of
        /// a finished move. None for the first move of an operation and for moves not reached yet.
        /// </summary>
        public virtual Optional<Geometry3d> GetGeometry(int opIdx, int toMoveIdx, bool isToolContactPoint)
        {
            if (toMoveIdx <= 0 || !HasFinished(opIdx, toMoveIdx))
                return Optional.None<Geometry3d>();

            Optional<Vectorf[]> line = GetUnsafeSession().Select(opIdx, toMoveIdx, toMoveIdx, x => isToolContactPoint ? x.ContactLine : x.Line)[0];
            if (!line.HasValue || line.Value.Length < 2)
                return Optional.None<Geometry3d>();

            var polyline = new Polyline3dd();
            foreach (Vectorf point in line.Value)
            {
                polyline.AddPoint(new Vectord(point));
            }
            return Optional.Some<Geometry3d>(polyline);
        }

        private int GetLastMoveIndex(int opIdx, int toMoveIdx)
        {
            IOperationList<IOperation<IMove>, IMove> operations = Settings.OperationList;
            if (opIdx < 0 || opIdx >= operations.Count)
                return -1;
            return Math.Min(toMoveIdx, operations[opIdx].Count - 1);
        }

        /// <summary>
        /// Waits, without blocking a thread, until the walk has finished the move. Throws
        /// OperationCanceledException when the request is cancelled or the walker stopped before
        /// reaching the move.
        /// </summary>
        private async Task<ToolpathWalk> WaitForMoveAsync(int opIdx, int moveIdx, CancellationToken cancellationToken)
        {
            while (!HasFinished(opIdx, moveIdx))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // IsRunning is read before progress, so a walk ending between the two reads is
                // seen as finished rather than as stopped.
                bool isRunning = IsRunning;
                if (!isRunning && !HasFinished(opIdx, moveIdx))
                    throw new OperationCanceledException();

                await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
            }
            return GetUnsafeSession();
        }
    }
}
