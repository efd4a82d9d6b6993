/*
 * Stores six values fixed at construction: a length and duration, elapsed length and time, an
 * in-cut time and an in-cut flag. Private setters keep them unchanged afterward.
 */
using System;

namespace MeldeRix.Util
{
    public class MoveLengthData
    {
        /// <summary>
        /// Parameter order pairs length with duration first, then elapsed length with elapsed time.
        /// </summary>
        public MoveLengthData(double length, TimeSpan duration, double elapsedLength, TimeSpan elapsedTime, TimeSpan inCutTime, bool inCutMove)
        {
            this.Length = length;
            this.ElapsedLength = elapsedLength;
            this.Duration = duration;
            this.ElapsedTime = elapsedTime;
            this.InCutTime = inCutTime;
            this.InCutMove = inCutMove;
        }

        public double Length { get; private set; }
        public TimeSpan Duration { get; private set; }

        public double ElapsedLength { get; private set; }
        public TimeSpan ElapsedTime { get; private set; }
        public TimeSpan InCutTime { get; private set; }
        public bool InCutMove { get; private set; }
    }
}
