/*
 * Holds one machine move segment as a list of per-axis values plus a duration and a maximum
 * length, serialized as a data contract. Older V16 segments are upgraded by ConvertFrom, which
 * fills all three members from the history type.
 */
using MeldeRix.Util;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace MeldeRix.Streaming.Model
{
    /// <summary>
    /// Represents a move segment point by point
    /// </summary>
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V16.MachineMoveSegment))]
    public class MachineMoveSegment : IConvertibleFrom<Streaming.Model.History.V16.MachineMoveSegment>
    {
        #region constructors
        public MachineMoveSegment(){}
        /// <summary>
        /// Machine movement constructor 
        /// </summary>
        /// <param name="axisValues">Axis values</param>
        public MachineMoveSegment(List<AxisValue> axisValues)
            :this(axisValues, TimeSpan.Zero) { }
        /// <summary>
        /// Both non-empty constructors end here. The one-argument form passes a zero duration, and
        /// MaxLength starts at 0 until it is set.
        /// </summary>
        public MachineMoveSegment(List<AxisValue> axisValues, TimeSpan duration) 
        {
            AxisValues = axisValues;
            Duration = duration;
            MaxLength = 0;
        }
        #endregion

        #region DataContractMembers
        [DataMember]
        public List<AxisValue> AxisValues { get; set; }
        [DataMember]
        public TimeSpan Duration { get; set; }
        [DataMember]
        public double MaxLength { get; set; }
        #endregion

        #region IConvertibleFrom<V16.MachineMoveSegment> Members

        public void ConvertFrom(History.V16.MachineMoveSegment source)
        {
            // The axis list goes through ForwardConverter into current AxisValue items rather than
            // being assigned, because the history list holds the V16 element type.
            AxisValues = ForwardConverter.Convert<Streaming.Model.AxisValue, Streaming.Model.History.V16.AxisValue>(source.AxisValues);
            Duration = source.Duration;
            MaxLength = source.MaxLength;
        }

        #endregion
    }
}
