using System.Collections.Generic;

namespace MeldeRix {
    /// <summary>An axis group consisting of two or three linear axes represents Cartesian coordinates.</summary>
    public interface IAxisGroup {
        /// <summary>Returns the name of the axis group.</summary>
        /// <value>String with the axis group name.</value>
        /// <remarks>An axis group ia s defined in the kinematic description.</remarks>
        string GroupName { get; }
        /// <summary>Gets the axis identifiers.</summary>
        /// <value>The axes in order as found in machine.</value>
        /// <remarks>This order is important for the <c>AxisConfiguration.GetValues()</c> method.</remarks>
        IEnumerable<string> AxesInOrderAsFoundInMachine { get; }
    }
}
