using System;
using System.Collections.Generic;
using System.Linq;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using MeldeRix.Util.AsyncOperationWalker;

namespace MeldeRix
{
    /// <summary>
    /// Toolpath creator of the verify moves (backplot and verification). Positions are the tool
    /// tip of each verify move as ToolpathGeometry gives it (wire height, tool centre offset and
    /// rotary unrotation applied); arc moves are split into chords within the arc interpolation
    /// tolerance. The wire variant follows the upper wire holder instead of the tool tip.
    /// </summary>
    public class VerifyToolpathCreator : ToolpathCreator<VerifyToolpathCreator.CreatorSettings, VerifyToolpathCreator.Walk>
    {
        /// <summary>
        /// Upper bound of chords per arc, so a tiny tolerance cannot exhaust memory.
        /// </summary>
        private const int MaxArcSegments = 3600;

        public class CreatorSettings : OperationWalkerSettings<IOperation<IMove>, IMove>
        {
            public CreatorSettings(IOperationList<IOperation<IMove>, IMove> operationList, IExceptionHandler exceptionHandler,
                                   ISimStreamParameterAdapter parameters, bool isUpperWireHolder)
                : base(operationList, exceptionHandler)
            {
                Parameters = parameters;
                IsUpperWireHolder = isUpperWireHolder;
            }

            public ISimStreamParameterAdapter Parameters { get; }

            public bool IsUpperWireHolder { get; }
        }

        public VerifyToolpathCreator(IOperationList<VerifyOperation, VerifyMove> operations, IExceptionHandler exceptionHandler,
                                     ISimStreamParameterAdapter parameters, bool isUpperWireHolder)
            : base(new CreatorSettings(operations, exceptionHandler, parameters, isUpperWireHolder))
        {
        }

        protected override Walk CreateTypedWalk(CreatorSettings settings) => new Walk(settings);

        /// <summary>
        /// The exact line, arc or helix of the move, read from the moves themselves.
        /// </summary>
        public override Optional<Geometry3d> GetGeometry(int opIdx, int toMoveIdx, bool isToolContactPoint)
        {
            IOperationList<IOperation<IMove>, IMove> operations = Settings.OperationList;
            if (opIdx < 0 || opIdx >= operations.Count)
                return Optional.None<Geometry3d>();

            IOperation<IMove> operation = operations[opIdx];
            if (toMoveIdx <= 0 || toMoveIdx >= operation.Count)
                return Optional.None<Geometry3d>();

            var from = operation[toMoveIdx - 1] as VerifyMove;
            var to = operation[toMoveIdx] as VerifyMove;
            if (!HasMoveData(from) || !HasMoveData(to))
                return Optional.None<Geometry3d>();

            bool isLine = !to.MoveData.Value.ArcData.HasValue;
            if (isToolContactPoint && isLine && (IsNaN(from.GetToolContactPoint()) || IsNaN(to.GetToolContactPoint())))
                return Optional.None<Geometry3d>();

            return Optional.Some(ToolpathGeometry.GetGeometry(from, to, operation.OperationInfo, Settings.IsUpperWireHolder, isToolContactPoint));
        }

        private static bool HasMoveData(VerifyMove move) => move != null && move.MoveData.HasValue;

        private static bool IsNaN(Vectorf v) => float.IsNaN(v.X) || float.IsNaN(v.Y) || float.IsNaN(v.Z);

        public class Walk : ToolpathWalk
        {
            private float m_arcTolerance;

            public Walk(CreatorSettings settings) : base(settings) { }

            protected new CreatorSettings Settings => (CreatorSettings)base.Settings;

            public override System.Threading.Tasks.Task SetUpAsync(System.Threading.CancellationToken token)
            {
                m_arcTolerance = Settings.Parameters.GetArcInterpolationTolerance();
                return base.SetUpAsync(token);
            }

            protected override ToolpathMoveData CreateMoveData(IOperation<IMove> operation, int opIdx, IMove move, int moveIdx)
            {
                var verifyMove = move as VerifyMove;
                if (!HasMoveData(verifyMove))
                    return null;

                bool upper = Settings.IsUpperWireHolder;
                OperationInfo operationInfo = operation.OperationInfo;
                var data = new ToolpathMoveData
                {
                    Point = Optional.Some(ToolpathGeometry.GetPosition(verifyMove, operationInfo, upper)),
                    Orientation = Optional.Some(ToolpathGeometry.GetOrientation(verifyMove, upper)),
                };

                var previous = moveIdx > 0 ? operation[moveIdx - 1] as VerifyMove : null;
                if (HasMoveData(previous))
                {
                    bool isArc = verifyMove.MoveData.Value.ArcData.HasValue;
                    List<VerifyMove> path = isArc ? GetArcPath(previous, verifyMove) : new List<VerifyMove> { previous, verifyMove };
                    data.Line = Optional.Some(path.Select(x => ToolpathGeometry.GetPosition(x, operationInfo, upper)).ToArray());

                    // Like ToolpathGeometry.GetGeometry, arcs keep the tool tip path also for the
                    // contact point; lines join the two contact points when both moves have one.
                    if (isArc)
                    {
                        data.ContactLine = data.Line;
                    }
                    else if (!upper)
                    {
                        Vectorf start = ToolpathGeometry.GetToolContactPoint(previous, operationInfo, false);
                        Vectorf end = ToolpathGeometry.GetToolContactPoint(verifyMove, operationInfo, false);
                        if (!IsNaN(start) && !IsNaN(end))
                            data.ContactLine = Optional.Some(new[] { start, end });
                    }
                }

                return data;
            }

            /// <summary>
            /// The arc from the previous move to this one as moves: the previous move, then the
            /// interpolated moves up to and including this one.
            /// </summary>
            private List<VerifyMove> GetArcPath(VerifyMove previous, VerifyMove move)
            {
                var interpolator = new VerifyMoveInterpolator(previous, move, false);
                int segments = Math.Min(MaxArcSegments, interpolator.GetNumArcSegments(m_arcTolerance));
                var path = new List<VerifyMove> { previous };
                path.AddRange(interpolator.GetInterpolatedMoves(segments));
                return path;
            }
        }
    }
}
