/*
 * Serializable move segment holding the axis values to reach, a duration and a maximum length.
 * Normal construction sets MaxLength to zero and Duration to zero unless one is given, while the
 * ISerializable pair stores the three properties under fixed keys that both methods must share.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MeldeRix
{
    [Serializable]
    public class MachineMoveSegment : ISerializable
    {
        public List<AxisValue> AxisValues { get; set; }
        public TimeSpan Duration { get; set; }
        public double MaxLength { get; set; }

        /// <summary>
        /// The serialization constructor
        /// </summary>
        public MachineMoveSegment(SerializationInfo info, StreamingContext context)
        {
            // AxisValues comes back null if it was written as null; Duration and MaxLength are
            // value types and are unboxed by their casts.
            this.AxisValues = (List<AxisValue>)info.GetValue("<backing_store>AxisValues", typeof(List<AxisValue>));
            this.Duration = (TimeSpan)info.GetValue("<backing_store>Duration", typeof(TimeSpan));
            this.MaxLength = (double)info.GetValue("<backing_store>MaxLength", typeof(double));
        }

        /// <summary>
        /// The serialization method
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("<backing_store>AxisValues", this.AxisValues);
            info.AddValue("<backing_store>Duration", this.Duration);

            // SerializationInfo looks entries up by name, so the order of these calls does not
            // matter, but every key written here must be read in the serialization constructor.
            info.AddValue("<backing_store>MaxLength", this.MaxLength);

        }

        /// <summary>
        /// Shorthand for a segment with zero duration.
        /// </summary>
        public MachineMoveSegment(List<AxisValue> axisValues) : this(axisValues, TimeSpan.Zero) { }

        public MachineMoveSegment(List<AxisValue> axisValues, TimeSpan duration)
        {
            // The list is stored by reference, so later changes the caller makes to it are visible
            // in the segment.
            this.AxisValues = axisValues;
            this.Duration = duration;
            MaxLength = 0;
        }
    }
}
