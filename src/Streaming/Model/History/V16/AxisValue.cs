/*
 * Pairs a name with a float, serialized under the keys "Name" and "Value" and compared, hashed and
 * printed as that pair.
 */
using System;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model.History.V16 {
	/// <summary>
	/// Represents a named value, can be used for pan, zoom or whatever user values you need.
	/// </summary>
	[Serializable]
	public struct AxisValue : ISerializable {
		public string Name {
			get {
				return name;
			}
			set {
				// Equal names set here share one interned instance; null stays null.
				name = value != null ? string.Intern(value) : null;
			}
		}
		public float Value {
			get {
				return fg;
			}
			set {
				fg = value;
			}
		}
		public AxisValue(string name, float value) {
			// Stored directly, so this name is not interned.
			this.name = name;
			Value = value;
		}

		public AxisValue(SerializationInfo info, StreamingContext context) {
			name = (string)info.GetValue("Name", typeof(string));
			Value = (float)info.GetValue("Value", typeof(float));
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("Name", Name, typeof(string));
			info.AddValue("Value", Value, typeof(float));
		}

		public override bool Equals(object other) {
			if (other is AxisValue) {
				AxisValue a = (AxisValue)other;
				return Equals(a);
			}
			else {
				return false;
			}
		}

		public bool Equals(AxisValue other) {
			if (string.Equals(Name, other.Name)) {
				// float.Equals counts NaN equal to NaN, so same-named NaN values compare equal.
				return Value.Equals(other.Value);
			}
			else {
				return false;
			}
		}

		public override int GetHashCode() {
			// A null name adds 0, leaving only the value's hash.
			return (Name != null ? Name.GetHashCode() : 0) ^ Value.GetHashCode();
		}

		public override string ToString() {
			// Name "pan" with value 2 gives "pan: 2".
			return string.Format("{0}: {1}", Name, Value);
		}

		#region Variable declarations

		float fg;
		string name;

		#endregion
	}
}
