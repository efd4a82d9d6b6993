using System;
using System.Globalization;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// Identifies a stock of a simulation. Each kind of simulation names its stocks its own way:
    /// verification and collision checking by lathe component, machine simulation by index, IOF
    /// simulation by the stock's node name. Two ids are equal only when kind and value match.
    /// </summary>
    [Serializable]
    public readonly struct StockId : IEquatable<StockId>
    {
        private enum Kind
        {
            Name,
            Number,
            LatheComponent,
        }

        // Prefixes of the text form; CNCSimNodeUtils keeps that text in a stock node's CustomData.
        private const string NamePrefix = "name:";
        private const string NumberPrefix = "number:";
        private const string LatheComponentPrefix = "lathe:";

        private readonly Kind kind;
        private readonly string name;
        private readonly int number;

        public StockId(string name)
        {
            kind = Kind.Name;
            this.name = name ?? throw new ArgumentNullException(nameof(name));
            number = 0;
        }

        public StockId(int number)
        {
            kind = Kind.Number;
            name = null;
            this.number = number;
        }

        public StockId(LatheComponents latheComponent)
        {
            kind = Kind.LatheComponent;
            name = null;
            number = (int)latheComponent;
        }

        /// <summary>
        /// The stock's node name. Only ids made from a name have one.
        /// </summary>
        public string ToName()
        {
            if (kind != Kind.Name)
                throw new InvalidOperationException("Stock id " + this + " has no name.");
            return name;
        }

        /// <summary>
        /// The stock's index. Only ids made from a number have one.
        /// </summary>
        public int ToNumber()
        {
            if (kind != Kind.Number)
                throw new InvalidOperationException("Stock id " + this + " has no number.");
            return number;
        }

        /// <summary>
        /// The stock's lathe component. Only ids made from a lathe component have one.
        /// </summary>
        public LatheComponents ToLatheComponent()
        {
            if (kind != Kind.LatheComponent)
                throw new InvalidOperationException("Stock id " + this + " has no lathe component.");
            return (LatheComponents)number;
        }

        /// <summary>
        /// Reads the text that ToString writes. Text without a known prefix, the empty text
        /// included, is taken as a stock name.
        /// </summary>
        public static StockId FromString(string text)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));

            if (text.StartsWith(NumberPrefix, StringComparison.Ordinal)
                && int.TryParse(text.Substring(NumberPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedNumber))
            {
                return new StockId(parsedNumber);
            }
            if (text.StartsWith(LatheComponentPrefix, StringComparison.Ordinal)
                && Enum.TryParse(text.Substring(LatheComponentPrefix.Length), out LatheComponents component))
            {
                return new StockId(component);
            }
            if (text.StartsWith(NamePrefix, StringComparison.Ordinal))
            {
                return new StockId(text.Substring(NamePrefix.Length));
            }
            return new StockId(text);
        }

        public override string ToString()
        {
            switch (kind)
            {
                case Kind.Number:
                    return NumberPrefix + number.ToString(CultureInfo.InvariantCulture);
                case Kind.LatheComponent:
                    return LatheComponentPrefix + (LatheComponents)number;
                default:
                    return NamePrefix + name;
            }
        }

        public bool Equals(StockId other)
        {
            return kind == other.kind && number == other.number && string.Equals(name, other.name, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is StockId other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = (int)kind * 397 ^ number;
                return hash * 397 ^ (name != null ? StringComparer.Ordinal.GetHashCode(name) : 0);
            }
        }

        public static bool operator ==(StockId left, StockId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(StockId left, StockId right)
        {
            return !left.Equals(right);
        }
    }
}
