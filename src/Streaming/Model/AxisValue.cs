/*
 * A serializable name/value pair for one tool axis, marked as the newer form of the V16 history
 * AxisValue and filled from it through ConvertFrom. The properties store into private fields, and
 * equality and hashing use both the name and the value.
 */
using System;
using System.Runtime.Serialization;
using H = MeldeRix.Streaming.Model.History.V16;

namespace MeldeRix.Streaming.Model
{
    /// <summary>
    /// Tool axis value.
    /// </summary>
    [DataContract(Namespace = "UBVS"), NewVersionOf(typeof(H.AxisValue))]
    public struct AxisValue : IConvertibleFrom<H.AxisValue>
    {
        public AxisValue(string name, float value)
        {
            this.name = name;
            // The field must be assigned before the Value setter runs, since a struct constructor
            // cannot use an instance member until all fields are set.
            this.fb = 0f;
            this.Value = value;
        }

        public void ConvertFrom(H.AxisValue source)
        {
            Name = source.Name;
            Value = source.Value;
        }

        [DataMember]
        public string Name
        {
            get { return name; }
            set
            {
                // Interning lets equal names share one instance; null is passed through because
                // string.Intern rejects null.
                name = value == null ? null : string.Intern(value);
            }
        }

        [DataMember]
        public float Value
        {
            get { return fb; }
            set 
            {
                fb = value;
            }
        }

        public override bool Equals(object other)
        {
            if (other is AxisValue v)
                return Equals(v);
            return false;
        }
        public bool Equals(AxisValue other)
        {
            // The static string.Equals treats two null names as equal.
            if (string.Equals(Name, other.Name))
                return Value.Equals(other.Value);
            return false;
        }
        public override int GetHashCode()
        {
            // A null name adds 0 to the hash.
            return (Name?.GetHashCode() ?? 0) ^ Value.GetHashCode();
        }
        public override string ToString()
        {
            return string.Format("{0}: {1}", Name, Value);
        }
        
        /// <summary>
        /// Value field to avoid VS warning about undocumented struct.
        /// <see cref="Value"/> too.
        /// </summary>
        float fb;        

        /// <summary>
        /// Name field to avoid VS warning about undocumented struct.
        /// <see cref="Name"/> too.
        /// </summary>
        string name;
    }
}
