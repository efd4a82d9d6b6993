/*
 * Pairs a length with a duration; both are set only by the constructor and cannot change.
 */
using System;

namespace MeldeRix.Util
{
    public class OperationLengthData
    {
        public OperationLengthData(double length, TimeSpan duration)
        {
            this.Length = length;
            this.Duration = duration;
        }

        public double Length { get; private set; }
        public TimeSpan Duration { get; private set; }
    }
}
