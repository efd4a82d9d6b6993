namespace MeldeRix {
    /// <summary>Provides axis information.</summary>
    public interface IAxisInfo {
        /// <summary>Gets the value of this axis.</summary>
        /// <value>A float value. In metric units.</value>
        float Value { get; }
        /// <summary>Gets the name of this axis.</summary>
        /// <value>A string containing the name of this axis element.</value>
        string Name { get; }
        /// <summary>Gets the initial value, or 0 if no initial value was given.</summary>
        /// <value>A float value. In metric units.</value>
        float InitialValue { get; }
        /// <summary>Gets the minimum value of this axis.</summary>
        /// <value>A float value If no value is specified the min and max value are both zero. In metric units.</value>
        /// <remarks>
        ///     The minimum or maximum value is typically given in kinematic description for axes with limited range, and zero
        ///     otherwise.
        /// </remarks>
        float MinValue { get; }
        /// <summary>Gets the maximum value of this axis.</summary>
        /// <value>A float value If no value is specified the min and max value are both 360. In metric units.</value>
        /// <remarks>The minimum or maximum value is typically given in kinematic description for axes with limited range.</remarks>
        float MaxValue { get; }
        /// <summary>Gets a boolean indicating whether the axis is a rotation about and axis, or a translation along one.</summary>
        /// <value>
        ///     <c>true</c> if this instance is rotation; otherwise, <c>false</c>.
        /// </value>
        /// <remarks>
        ///     For CNC machines, rotational axes are usually associated with the letters A - C while linear axis are
        ///     associated with the letters X - Z and U - W.
        /// </remarks>
        bool IsRotation { get; }
        /// <summary>
        ///     Gets an ID number for this axis that should be unique to that axis within the current axis configuration
        ///     including all axisgroups
        /// </summary>
        /// <value>
        ///     The channel identifier.
        /// </value>
        int ChannelId { get; }
    }
}
