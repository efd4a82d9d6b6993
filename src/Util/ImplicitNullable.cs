/*
 * Wraps a value type with a has-value flag that converts implicitly to and from T and reads and
 * writes itself as XML. An empty instance converts to default(T). Value throws when the instance
 * is empty. For XML, a T that implements IXmlSerializable is delegated to. Otherwise the element
 * text holds an enum name, a [Flags] enum as an integer, or the invariant-culture string of the
 * value. Reading parses that text back and always marks the instance as holding a value.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MeldeRix.Util
{
    /// <summary>
    /// This struct was implemented to get "Nullable" support that is implicitly usable for IXmlSerializable.
    /// We couldn't use "Nullable" for that because of its usage of the "HasValue" and the "Value" member
    /// that are not "Nullable"-able themselves because they are no value types.
    /// 
    /// Additionally it would be handy if we could use it in the UI so we added a type converter that will create
    /// instances of "ImplicitNullable" by default so we don't have to care anything about it in the view.
    /// </summary>
    [Serializable]
    public struct ImplicitNullable<T> : IXmlSerializable
    where T : struct
    {
        /// <summary>
        /// False in default(ImplicitNullable&lt;T&gt;), so an instance not built through the
        /// constructor or a conversion counts as empty.
        /// </summary>
        private bool hasValue;
        private T n;

        public ImplicitNullable(T initValue)
        {
            n = initValue;
            hasValue = true;
        }

        public static implicit operator ImplicitNullable<T>(T rhs)
        {
            return new ImplicitNullable<T>(rhs);
        }

        /// <summary>
        /// Unlike Value, this never throws: an empty instance becomes default(T), for example 0 for
        /// int.
        /// </summary>
        public static implicit operator T(ImplicitNullable<T> rhs)
        {
            return rhs.GetValueOrDefault();
        }

        public bool HasValue { get { return hasValue; } }
        public T Value
        {
            get
            {
                if (!hasValue)
                {
                    throw new InvalidOperationException();
                }
                return n;
            }
            // Private, and used only by ReadXml, so that each parsed value also sets the flag.
            private set
            {
                n = value;
                hasValue = true;
            }
        }

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            // Boxes n and tests whether T itself implements IXmlSerializable. This works even when
            // empty, because n then holds default(T).
            var xmlSerializable = n as IXmlSerializable;
            if (xmlSerializable != null)
            {
                return xmlSerializable.GetSchema();
            }
            else
            {
                return null;
            }
        }

        public void ReadXml(XmlReader reader)
        {
            var xmlSerializable = n as IXmlSerializable;
            if (xmlSerializable != null)
            {
                xmlSerializable.ReadXml(reader);
                // ReadXml changed the boxed copy and not n, so the box is unboxed back to T and
                // stored through Value.
                Value = (T)(object)xmlSerializable;
            }
            else
            {
                // ReadString takes the element's text, and ReadEndElement then consumes the
                // closing tag.
                var stringValue = reader.ReadString();
                reader.ReadEndElement();
                var type = typeof(T);
                if (type.IsEnum)
                {
                    // Matches names case-insensitively. Enum.Parse also accepts numeric text, so
                    // the integer form written for [Flags] enums reads back.
                    Value = (T)Enum.Parse(type, stringValue, true);
                }
                else
                {
                    Value = (T)Convert.ChangeType(stringValue, type, CultureInfo.InvariantCulture);
                }
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            var xmlSerializable = n as IXmlSerializable;
            if (xmlSerializable != null)
            {
                xmlSerializable.WriteXml(writer);
            }
            else
            {
                string stringValue;
                var type = typeof(T);
                if (type.IsEnum)
                {
                    var hasFlagsAttribute = type.CustomAttributes.Any(x => x.AttributeType == typeof(FlagsAttribute));
                    if (hasFlagsAttribute)
                    {
                        // A [Flags] combination may have no single name, so it is written as a
                        // number. For example, flags valued 1 and 2 together are written as "3".
                        stringValue = Convert.ChangeType(GetValueOrDefault(), typeof(int), CultureInfo.InvariantCulture).ToString();
                    }
                    else
                    {
                        stringValue = Enum.GetName(type, GetValueOrDefault());
                    }
                }
                else
                {
                    // An empty instance is written as default(T)'s text, because HasValue is not
                    // part of the output.
                    stringValue = (string)Convert.ChangeType(GetValueOrDefault(), typeof(string), CultureInfo.InvariantCulture);
                }
                writer.WriteString(stringValue);
            }
        }

        #endregion

        /// <summary>
        /// Returns n whether or not a value was set.
        /// </summary>
        public T GetValueOrDefault()
        {
            return n;
        }

        public T GetValueOrDefault(T defaultValue)
        {
            return hasValue ? n : defaultValue;
        }

        public override string ToString()
        {
            return hasValue ? n.ToString() : "";
        }

        public override int GetHashCode()
        {
            // All empty instances hash to 0, which agrees with Equals treating any two empty
            // instances as equal.
            return hasValue ? n.GetHashCode() : 0;
        }

        public override bool Equals(object obj)
        {
            if (obj is ImplicitNullable<T>)
            {
                var other = (ImplicitNullable<T>)obj;
                return (!HasValue && !other.HasValue) || (HasValue && other.HasValue && n.Equals(other.n));
            }
            // Compared with a raw object, an empty instance equals only null. A set instance
            // compares n.Equals(obj), so new ImplicitNullable<int>(5).Equals(5) is true.
            return (!HasValue && obj == null) || (HasValue && n.Equals(obj));
        }
    }
}
