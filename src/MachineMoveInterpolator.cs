/*
 * Cuts a machine move down to the part between two progress factors in the range 0 to 1. The
 * constructor first aligns the move's last point with the axes of the previous move. Both cutting
 * paths then read that stored move, and they use the previous move's last point as the start of
 * the move's first segment. GetInterpolatedMove splits by segment count, treating each segment as
 * an equal share and interpolating the final partial segment linearly. GetRTCPInterpolatedMove
 * splits by accumulated segment length instead: it builds the segment lists up to each factor,
 * keeps only the part past the start factor, and has the simulation's TCP interpolator produce the
 * partial endpoint.
 */
using MeldeRix.Streaming.Model;
using MeldeRix.Simulations;
using System.Collections.Generic;
using System.Linq;
using System;
using MeldeRix.Util;

namespace MeldeRix
{
    public class MachineMoveInterpolator
    {
        /// <summary>
        /// Tolerance for MathUtil.IsEq when snapping a scaled factor to a segment boundary; it is
        /// applied both in segment units and in factor units.
        /// </summary>
        private const float TOLERANCE = 0.0001f;

        /// <summary>
        /// May be null; when it is set, its last segment is the start point whenever the cut
        /// position falls inside the move's first segment.
        /// </summary>
        private readonly MachineMove m_previousMove;
        /// <summary>
        /// The move being cut; when a previous move exists, its last segment carries the previous
        /// move's axis names in the same order.
        /// </summary>
        private readonly MachineMove m_move;

        public MachineMoveInterpolator(MachineMove previousMove, MachineMove move)
        {
            m_previousMove = previousMove;
            if (previousMove == null)
            {
                m_move = move;
                return;
            }
            // SequenceEqual is order-sensitive, so the same axes listed in a different order also
            // trigger the rebuild below.
            var previousAxisNames = previousMove.Segments.Last().AxisValues.Select(x => x.Name);
            var moveAxisNames = move.Segments.Last().AxisValues.Select(x => x.Name);

            if (!previousAxisNames.SequenceEqual(moveAxisNames))
            {
                var newLastSegmentAxisValues = new List<AxisValue>();
                // The rebuilt last point follows the previous move's axis list: with previous X,
                // Y, Z and move X, Z, A, it gets X and Z from this move, Y from the previous move,
                // and A is dropped.
                foreach (var axisName in previousAxisNames)
                {
                    bool hasAxisName = false;
                    foreach (var moveAxisValue in move.Segments.Last().AxisValues)
                    {
                        if (moveAxisValue.Name == axisName)
                        {
                            newLastSegmentAxisValues.Add(new AxisValue(axisName, moveAxisValue.Value));
                            hasAxisName = true;
                            break;
                        }
                    }

                    if (!hasAxisName)
                    {
                        // The name comes from the previous move's own list, so Find locates it.
                        var prevMoveAxisValue = previousMove.Segments.Last().AxisValues.Find(item => item.Name == axisName).Value;
                        newLastSegmentAxisValues.Add(new AxisValue(axisName, prevMoveAxisValue));
                    }
                }

                // Only the last segment is replaced; earlier segments keep their own axes.
                var lastSegment = new List<MachineMoveSegment>(move.Segments);
                lastSegment.RemoveAt(lastSegment.Count - 1);
                lastSegment.Add(new MachineMoveSegment(newLastSegmentAxisValues));
                m_move = MachineMove.CreateFrom(move, lastSegment);
            }
            else
            {
                m_move = move;
            }
        }

        public MachineMove GetInterpolatedMove(float fromFactor, float toFactor)
        {
            // toFactor must lie in (0, 1] and fromFactor in [0, toFactor], so an empty range is
            // allowed only at a positive boundary.
            if (toFactor <= 0 || toFactor > 1)
            {
                throw new ArgumentOutOfRangeException("toFactor");
            }

            if (fromFactor < 0 || fromFactor > toFactor)
            {
                throw new ArgumentOutOfRangeException("fromFactor");
            }

            // The full range returns the stored move itself rather than a rebuilt one.
            if (fromFactor == 0 && toFactor == 1)
            {
                return m_move;
            }
            // A single-segment arc move cannot be split here and is returned whole for any valid
            // factors.
            if (m_move.ArcCommands.Count > 0 && m_move.Segments.Count == 1)
            {
                return m_move;
            }

            var newSegments = new List<MachineMoveSegment>(1 + (int)Math.Ceiling((toFactor - fromFactor) * m_move.Segments.Count));

            // Each segment counts as an equal share of the move: with 4 segments and fromFactor
            // 0.5, beginSegment is 2, so copying starts at segment 2.
            float beginSegment = fromFactor * m_move.Segments.Count;
            int fromSegmentid = MathUtil.IsEq(beginSegment, (float)Math.Round(beginSegment), TOLERANCE)
                ? (int)Math.Round(beginSegment)
                : (int)Math.Floor(beginSegment);
            // Rechecks in factor units, where the tolerance is not scaled by the segment count:
            // with 4 segments and fromFactor 0.2499, beginSegment 0.9996 floors to 0, but 1/4
            // matches 0.2499 within tolerance, so copying starts at segment 1.
            if (MathUtil.IsEq((fromSegmentid + 1f) / m_move.Segments.Count, fromFactor, TOLERANCE))
            {
                fromSegmentid++;
            }

            float endSegment = toFactor * m_move.Segments.Count;
            int toSegmentid = MathUtil.IsEq(endSegment, (float)Math.Round(endSegment), TOLERANCE)
                ? (int)Math.Round(endSegment)
                : (int)Math.Floor(endSegment);

            // Copies whole segments only; when fromFactor lies inside a segment, the result starts
            // at that segment's beginning.
            for (int i = fromSegmentid; i < toSegmentid; i++)
            {
                newSegments.Add(m_move.Segments[i]);
            }

            // Runs when toFactor falls inside a segment: with 4 segments and toFactor 0.6,
            // endSegment 2.4 gives toSegmentid 2, and 2/4 differs from 0.6.
            if (!MathUtil.IsEq((float)toSegmentid / (float)m_move.Segments.Count, toFactor, TOLERANCE))
            {
                int idLast = toSegmentid - 1;
                var segmentToStartFrom = idLast < 0
                    ? m_previousMove.Segments.Last()
                    : m_move.Segments[idLast];
                var segmentToEndAt = m_move.Segments[idLast + 1];

                // The fraction of the segment being entered: for 2.4 this is 2.4 - (3 - 1) = 0.4,
                // so the new point lies 40% of the way from segment 1's values to segment 2's.
                float factor = toFactor * m_move.Segments.Count - ((int)Math.Ceiling(toFactor * m_move.Segments.Count) - 1f);
                // Arc moves are not interpolated linearly; the whole end segment's values are used
                // instead.
                if (m_move.ArcCommands.Count > 0)
                {
                    newSegments.Add(new MachineMoveSegment(segmentToEndAt.AxisValues));
                }
                else
                {
                    var newSegmentAxisValues = InterpolateAxisValues(
                         segmentToStartFrom.AxisValues,
                         segmentToEndAt.AxisValues,
                         factor);
                    newSegments.Add(new MachineMoveSegment(newSegmentAxisValues));
                }
            }
            else if (newSegments.Count == 0)
            {
                // Reached when both factors hit the same boundary, as with 4 segments and both
                // factors 0.5; the move is then reduced to the single point at that boundary, here
                // segment 1.
                int idLast = toSegmentid - 1;
                var segmentToStartFrom = idLast < 0
                    ? m_previousMove.Segments.Last()
                    : m_move.Segments[idLast];
                newSegments.Add(segmentToStartFrom);
            }
            return MachineMove.CreateFrom(m_move, newSegments);
        }

        public MachineMove GetRTCPInterpolatedMove(float fromFactor, float toFactor, ISimulationWithRTCPSupport simulation)
        {
            // Same factor rules as GetInterpolatedMove, but positions are measured by accumulated
            // MaxLength rather than by segment count.
            if (toFactor <= 0 || toFactor > 1)
            {
                throw new ArgumentOutOfRangeException("toFactor");
            }

            if (fromFactor < 0 || fromFactor > toFactor)
            {
                throw new ArgumentOutOfRangeException("fromFactor");
            }

            if (fromFactor == 0f && toFactor == 1f)
            {
                return m_move;
            }

            var segmentsUpToFromFactor = new List<MachineMoveSegment>();
            // For a start of zero, GetOnlySegmentsBetweenFactors returns every segment up to
            // toFactor, so this list is not searched in that case.
            if (fromFactor == 0)
            {
                if (m_previousMove != null)
                {
                    var lastSegment = new MachineMoveSegment(m_previousMove.Segments.Last().AxisValues)
                    {
                        Duration = TimeSpan.FromMilliseconds(0),
                        MaxLength = 0
                    };
                    segmentsUpToFromFactor = new List<MachineMoveSegment> { lastSegment };
                }
            }
            else
            {
                segmentsUpToFromFactor = GetSegmentsToFactor(fromFactor, simulation);
            }

            // Whole segments in both lists are the same objects taken from m_move.Segments, which
            // lets the next call find the shared ones.
            var segmentsUpToToFactor = GetSegmentsToFactor(toFactor, simulation);

            var interpolatedSegments = GetOnlySegmentsBetweenFactors(fromFactor, segmentsUpToFromFactor, segmentsUpToToFactor);
            return MachineMove.CreateFrom(m_move, interpolatedSegments);
        }

        private List<MachineMoveSegment> GetSegmentsToFactor(float factor, ISimulationWithRTCPSupport simulation)
        {
            // Returns the whole segments that end before factor's share of the total length,
            // followed by one closing segment that ends exactly at that point.
            var segments = new List<MachineMoveSegment>(m_move.Segments.Count);
            var moveDuration = TimeSpan.Zero;

            double moveLength = 0;
            GetTotalDurationAndLength(ref moveDuration, ref moveLength);

            // The target distance along the path: lengths 2, 3, 5 with factor 0.9 give 9.
            double fromLength = moveLength * factor;

            double lengthBeforeMoveToBeAdded = 0;
            int toSegmentIndex = 0;
            // For the example, segments 0 and 1 are added whole, the index stops at 2 and
            // lengthBeforeMoveToBeAdded becomes 5.
            CalculateToSegmentIndexAndData(ref toSegmentIndex, ref lengthBeforeMoveToBeAdded, segments, fromLength);

            double factorPerSegmentLength = 0;
            if (fromLength != 0)
            {
                // This is the share of the target segment's length that lies before fromLength.
                // For example, with lengths 2, 3, 5 and factor 0.4, fromLength is 4. Segment 0 is
                // taken whole, lengthBeforeMoveToBeAdded is 2, and this value is 2 / 3.
                factorPerSegmentLength = (fromLength - lengthBeforeMoveToBeAdded) / m_move.Segments[Math.Min(toSegmentIndex, m_move.Segments.Count - 1)].MaxLength;
            }
            // A zero fromLength (factor 0 or total length 0) stops the walk at index 0, and the
            // raw factor is used as the fraction.
            var factorInRemainingSegment = fromLength != 0 ? factorPerSegmentLength : factor;

            // The walk can end at Count when the summed lengths never reach fromLength, so the
            // index is clamped to the last segment.
            var toSegment = m_move.Segments[toSegmentIndex < m_move.Segments.Count ? toSegmentIndex : m_move.Segments.Count - 1];
            if (factor != 1f)
            {
                var duration = toSegment.Duration;
                var length = toSegment.MaxLength;

                // Casting to long drops fractional milliseconds, and the floors below keep the
                // closing segment's duration at least 1 ms and its length at least 0.000001.
                var timeToBeAdded = TimeSpan.FromMilliseconds((long)(duration.TotalMilliseconds * factorInRemainingSegment));
                if (timeToBeAdded.TotalMilliseconds < 1)
                {
                    timeToBeAdded = TimeSpan.FromMilliseconds(1);
                }
                var lengthToBeAdded = length * factorInRemainingSegment;
                if (lengthToBeAdded < 0.000001)
                {
                    lengthToBeAdded = 0.000001;
                }

                // The interpolation runs from the target segment's start point to its end point,
                // both converted to the simulation's axis pairs.
                var fromValuePairs = GetFromMove(toSegmentIndex, simulation);
                var toValuePairs = simulation.NodeCache.ConvertAxisValues(toSegment.AxisValues);

                var newSegments = simulation.EngineInterpolator.GetTCPInterpolatedAxesValues(fromValuePairs, toValuePairs, factorInRemainingSegment);
                segments.Add(ConvertAxisValuesToSegments(newSegments, timeToBeAdded, lengthToBeAdded, simulation));
            }
            else
            {
                // At factor 1 the closing segment is the target segment itself, given whatever
                // duration and length the whole segments did not use: for lengths 2, 3, 5 that is
                // 10 - 5 = 5.
                var usedDuration = TimeSpan.FromMilliseconds(0);
                double usedLength = 0;
                for (int i = 0; i < segments.Count; i++)
                {
                    var segment = segments[i];
                    usedDuration += segment.Duration;
                    usedLength += segment.MaxLength;
                }

                var segmentToAdd = new MachineMoveSegment(toSegment.AxisValues)
                {
                    Duration = moveDuration - usedDuration,
                    MaxLength = moveLength - usedLength
                };

                // No closing segment is added when nothing remains, so the list can end on a whole
                // segment.
                if (segmentToAdd.MaxLength > 0)
                {
                    segments.Add(segmentToAdd);
                }
            }
            return segments;
        }

        private AxisValuePair[] GetFromMove(int toSegmentIndex, ISimulationWithRTCPSupport simulation)
        {
            // Without a previous move, the simulation's current values for the first segment's
            // axes serve as the start point.
            if (m_previousMove != null)
            {
                MachineMoveSegment fromSegment = null;
                // A single-segment move or a target at index 0 starts from the previous move's
                // last point; otherwise it starts from the segment before the target.
                if (m_move.Segments.Count == 1 || (m_move.Segments.Count > 1 && toSegmentIndex == 0))
                {
                    fromSegment = new MachineMoveSegment(m_previousMove.Segments.Last().AxisValues);
                }
                else
                {
                    fromSegment = m_move.Segments[toSegmentIndex - 1];
                }
                return simulation.NodeCache.ConvertAxisValues(fromSegment.AxisValues);
            }
            else
            {
                var axisNames = m_move.Segments.First().AxisValues.Select(x => x.Name);
                return simulation.NodeCache.GetCurrentAxisValues(axisNames);
            }
        }

        private void CalculateToSegmentIndexAndData(ref int toSegmentIndex, ref double lengthBeforeMoveToBeAdded, List<MachineMoveSegment> segments, double fromLength)
        {
            // Advances past every segment that ends strictly before fromLength, adding each to
            // segments and summing its length; it stops at the first segment whose end reaches
            // fromLength.
            while (toSegmentIndex < m_move.Segments.Count)
            {
                var segment = m_move.Segments[toSegmentIndex];
                if (lengthBeforeMoveToBeAdded + segment.MaxLength >= fromLength)
                {
                    break; // target segment found
                }

                lengthBeforeMoveToBeAdded += segment.MaxLength;
                if (!segments.Contains(m_move.Segments[toSegmentIndex]))
                {
                    segments.Add(m_move.Segments[toSegmentIndex]);
                }
                toSegmentIndex++;
            }
        }

        private void GetTotalDurationAndLength(ref TimeSpan moveDuration, ref double moveLength)
        {
            for (int i = 0; i < m_move.Segments.Count; i++)
            {
                var segment = m_move.Segments[i];
                moveDuration += segment.Duration;
                moveLength += segment.MaxLength;
            }
        }

        private List<MachineMoveSegment> GetOnlySegmentsBetweenFactors(float fromFactor, List<MachineMoveSegment> fromSegments, List<MachineMoveSegment> toSegments)
        {
            // With lengths 2, 3, 5, from 0.4 and to 0.9, the from-list is [s0, partial of s1] and
            // the to-list is [s0, s1, partial of s2]; s0 appears in both and is skipped, which
            // leaves [s1, partial of s2].
            var statisticSegments = new List<MachineMoveSegment>(m_move.Segments.Count);
            var lastSegment = toSegments.Last();
            if (fromFactor != 0)
            {
                for (int i = 0; i < toSegments.Count - 1; i++)
                {
                    if (!fromSegments.Contains(toSegments[i]))
                    {
                        statisticSegments.Add(toSegments[i]);
                    }
                }
                // The closing segment of the to-list is always kept, whether or not a matching
                // segment was found earlier.
                statisticSegments.Add(lastSegment);
            }
            else
            {
                statisticSegments.AddRange(toSegments);
            }
            return statisticSegments;
        }

        private MachineMoveSegment ConvertAxisValuesToSegments(IEnumerable<IEnumerable<AxisValuePair>> interpolatedMove, TimeSpan duration, double maxLength, ISimulationWithRTCPSupport simulation)
        {
            MachineMoveSegment newSegment = null;
            // Each loop pass replaces newSegment, so the returned segment carries the last
            // interpolated axis set and the value null comes back for an empty sequence.
            foreach (var interpolatedAxisValuePair in interpolatedMove)
            {
                newSegment = new MachineMoveSegment(CNCSimNodeUtils.ConvertAxisValues(simulation.Simulator, interpolatedAxisValuePair).ToList());

                // Every set gets an equal share, with the fraction cut off: 10 ms over 3 sets
                // gives 3 ms each.
                var timeToBeAdded = TimeSpan.FromMilliseconds((long)(duration.TotalMilliseconds * (1.0 / interpolatedMove.Count())));
                var lengthToBeAdded = maxLength * (1.0 / interpolatedMove.Count());

                newSegment.Duration = timeToBeAdded;
                newSegment.MaxLength = lengthToBeAdded;
            }
            return newSegment;
        }

        private void RemoveDiffrentAxisElementsFromBigList(List<AxisValue> bigList, IEnumerable<AxisValue> smallList)
        {
            // Walking backward means RemoveAt never shifts an index that has not been visited yet.
            for (int i = (bigList.Count - 1); i >= 0; i--)
            {
                var foundSame = false;
                for (int j = smallList.Count() - 1; j >= 0; j--)
                {
                    if (bigList[i].Name == smallList.ElementAt(j).Name)
                    {
                        foundSame = true;
                        break;
                    }
                }
                if (!foundSame)
                {
                    bigList.RemoveAt(i);
                }
            }
        }

        private List<AxisValue> InterpolateAxisValues(List<AxisValue> from, List<AxisValue> to, float factor)
        {
            var fromList = new List<AxisValue>(from);
            var toList = new List<AxisValue>(to);
            // When the counts differ, the longer list keeps only axes whose names occur in the
            // shorter one; lists of equal length are not checked by name.
            if (from.Count != to.Count)
            {
                if (fromList.Count > toList.Count)
                {
                    RemoveDiffrentAxisElementsFromBigList(fromList, toList);
                }
                else
                {
                    RemoveDiffrentAxisElementsFromBigList(toList, fromList);
                }
            }

            // Zip pairs values by position and stops at the shorter list, so both lists must list
            // their axes in the same order.
            return fromList.Zip(toList, new LinearInterpolation(factor).Interpolate).ToList();
        }
    }
}
