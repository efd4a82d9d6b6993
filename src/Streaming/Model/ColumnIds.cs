using System.Runtime.Serialization;
using MeldeRix.Streaming.Model.Enums;

namespace MeldeRix.Streaming.Model
{
    /// <summary>
    /// Column ID for machine axis columns.
    /// </summary>
    [DataContract(Namespace = "UBVS")]
    public struct MachineAxisColumnId : IColumnId
    {
        /// <summary>
        /// The parameterless chain leaves any other field at its default before the axis name is
        /// set.
        /// </summary>
        public MachineAxisColumnId(string axisName) : this()
        {
            AxisName = axisName;
        }

        [DataMember]
        public string AxisName { get; private set; }
    }

    /// <summary>
    /// Column ID for move property columns.
    /// </summary>
    [DataContract(Namespace = "UBVS")]
    public struct MovePropertyColumnId : IColumnId
    {
        /// <summary>
        /// Same pattern as the axis column: a value-type id whose only member is serialized through
        /// its private setter.
        /// </summary>
        public MovePropertyColumnId(MoveProperty moveProperty) : this()
        {
            MoveProperty = moveProperty;
        }

        [DataMember]
        public MoveProperty MoveProperty { get; private set; }
    }
}
