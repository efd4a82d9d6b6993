using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;


namespace MeldeRix.Util
{
/// <summary>
/// Stores one value per integer position and exposes runs of adjacent positions with equal values
/// as merged ranges.
/// </summary>
public class RangeDictionary<T>:IEnumerable<RangeElement<T>>
    {
        private List<KeyValuePair<int, T>> data;
        private List<RangeElement<T>> ranges;

        /// <summary>
        /// Gets or sets the IEqualityComparer that will be used for comparison of RangeDictionary elements.
        /// </summary>
        public IEqualityComparer<T> EqualityComparer
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the number of merged ranges
        /// </summary>
        public int Count
        {
            get
            {
                // Counts merged ranges, not positions. This triggers a rebuild if the cache has
                // been invalidated.
                return GetDictionary().Count;
            }
        }

        public RangeDictionary()
        {
            data = new List<KeyValuePair<int, T>>();
            EqualityComparer = null;
        }

        /// <summary>
        /// Constructor which set the specified IEqualityComparer for comparing RangeDictionary<T> elements
        /// </summary>
        /// <param name="comparer"></param>
        public RangeDictionary(IEqualityComparer<T> comparer)
        {
            data = new List<KeyValuePair<int, T>>();
            EqualityComparer = comparer;
        }

        /// <summary>
        /// Constructor without the need for single Add operations. However, the number of positions and types are required to align.
        /// </summary>
        /// <param name="positions">the target positions given as array</param>
        /// <param name="types">the stored data</param>

        public RangeDictionary(int[] positions, T[] types)
        {
            // The array constructors do not sort or remove duplicates, so unordered or repeated
            // positions split or overlap the ranges that get built.
            if (positions.Count() != types.Count())
            {
                throw new ArgumentOutOfRangeException("array ranges do not fit!");
            }
            data = new List<KeyValuePair<int, T>>();
            for (int i = 0; i < positions.Count(); i++)
            {
                data.Add(new KeyValuePair<int, T>(positions[i], types[i]));
            }
            EqualityComparer = null;
        }

        /// <summary>
        /// constructor with positions, data and comparer
        /// </summary>
        /// <param name="positions">the target positions given as array</param>
        /// <param name="types">the stored data</param>
        /// <param name="comparer"> IEqualityComparer<T> that will be used to determine if to types are equal</param>
        public RangeDictionary(int[] positions, T[] types, IEqualityComparer<T> comparer)
        {
            if (positions.Count() != types.Count())
            {
                throw new ArgumentOutOfRangeException("array ranges do not fit!");
            }
            data = new List<KeyValuePair<int, T>>();
            for (int i = 0; i < positions.Count(); i++)
            {
                data.Add(new KeyValuePair<int, T>(positions[i], types[i]));
            }
            EqualityComparer = comparer;
        }

        /// <summary>
        /// adds a single position to the dictionary
        /// </summary>
        /// <param name="position">target position</param>
        /// <param name="type">type which should be stored</param>
        public void Add(int position, T type)
        {
            foreach (KeyValuePair<int, T> d in data)
            {
                if (d.Key == position)
                {
                    data.Remove(d);
                    break;
                }
            }
            data.Add(new KeyValuePair<int, T>(position, type));
            // Keeps data sorted by key after every add, which the merging step depends on. An
            // existing entry with the same key is replaced, not duplicated.
            data = data.OrderBy(x => x.Key).ToList();
            // Drops the cached ranges so that the next read rebuilds them.
            ranges = null;
        }

        public void Add(KeyValuePair<int,T> keyValuePair)
        {
            foreach (KeyValuePair<int, T> d in data)
            {
                if (d.Key == keyValuePair.Key)
                {
                    data.Remove(d);
                    break;
                }
            }
            data.Add(keyValuePair);
            // Same rule as Add(position, type): replaces an entry with the same key and keeps data
            // sorted.
            data = data.OrderBy(x => x.Key).ToList();
            ranges = null;
        }

        private List<RangeElement<T>> CalculateDictionary()
        {
            List<RangeElement<T>> RangesList = new List<RangeElement<T>>();
            if (data.Count != 0)
            {
                RangeElement<T> current = new RangeElement<T>(data[0]);
                for (int i = 0; i < data.Count; i++)
                {
                    RangeElement<T> next = new RangeElement<T>(data[i]);
                    // Two entries merge only if their positions are adjacent and their values are
                    // equal, so keys 3, 4 and 6 with equal values give the ranges [3;4] and [6;6].
                    // This relies on data being sorted by key.
                    if (next.StartPosition == current.EndPosition + 1 && ItemsEqual(next.Type, current.Type))
                    {
                        // update end value of current with the positions next value
                        current.EndPosition = next.EndPosition;
                        // The last entry has to be flushed here, because the loop never adds a
                        // range after it finishes.
                        if (i == data.Count - 1)
                        {
                            RangesList.Add(current);
                        }
                    }
                    else
                    {
                        // At i 0, current is already data[0], so nothing is added yet. The single
                        // entry is emitted through the last-index check.
                        if (i != 0)
                        {
                            // add existing and overworked range
                            RangesList.Add(current);
                        }
                        // current does not fit or is empty
                        current = next;
                        if (i == data.Count - 1)
                        {
                            RangesList.Add(current);
                        }
                    }
                }
                // Sorts by StartPosition only. Since data is already ordered, this does not change
                // the order.
                RangesList.Sort();
            }
            return RangesList;
        }

        private bool ItemsEqual(T x, T y)
        {
            if (EqualityComparer == null)
            {
                // With no comparer set, x.Equals is called, which throws on a null x. Null values
                // are already rejected earlier by RangeElement.
                return x.Equals(y);
            }
            else
            {
                return EqualityComparer.Equals(x, y);
            }
        }

        /// <summary>
        /// Ranges are built lazily and cached until the next Add or Clear.
        /// </summary>
        private List<RangeElement<T>> GetDictionary()
        {
            if (ranges == null)
            {
                ranges = CalculateDictionary();
            }

            if (ranges == null)
            {
                throw new Exception("Could not generate Dictionary");
            }
            return ranges;
        }

        public IEnumerator<RangeElement<T>> GetEnumerator()
        {
            return GetDictionary().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetDictionary().GetEnumerator();
        }

        /// <summary>
        /// Gets the element at the specified index.
        /// </summary>
        public RangeElement<T> this[int index]
        {
            get
            {
                return GetDictionary()[index];
            }
        }

        /// <summary>
        /// clears data and ranges
        /// </summary>
        public void Clear()
        {
            data = new List<KeyValuePair<int, T>>();
            // An empty list is the same result CalculateDictionary gives for no data.
            ranges = new List<RangeElement<T>>();
        }

    }

    /// <summary>
    /// represents one range with its source values and type of them
    /// </summary>
    /// <typeparam name="T">type of element</typeparam>
    public class RangeElement<T> : IComparable<RangeElement<T>>
    {
        /// <summary>
        /// Gets or sets the start position.
        /// </summary>
        public int StartPosition
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the end position.
        /// </summary>
        public int EndPosition
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        public T Type
        {
            get;
            set;
        }

        /// <summary>
        /// getting a RangeElement covering a range
        /// </summary>
        /// <param name="startposition">start position</param>
        /// <param name="endposition">end position</param>
        /// <param name="type">of element</param>
        public RangeElement(int startposition, int endposition, T type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("Type is null");
            }

            if (startposition < 0 || endposition < 0)
            {
                throw new ArgumentException("Start or End Position < 0");
            }

            // A range of length one has start equal to end, which is allowed.
            if (startposition > endposition)
            {
                throw new ArgumentException("End position > Start position");
            }
            StartPosition = startposition;
            EndPosition = endposition;
            Type = type;
        }

        /// <summary>
        /// getting a single RangeElement
        /// </summary>
        /// <param name="keyValuePair">start/ end position and type of element</param>
        public RangeElement(KeyValuePair<int, T> keyValuePair)
        {
            if (keyValuePair.Value == null)
            {
                throw new ArgumentNullException("Type is null");
            }

            if (keyValuePair.Key < 0)
            {
                throw new ArgumentException("Start Position < 0");
            }

            // Describes a single position: start and end are the same.
            EndPosition = StartPosition = keyValuePair.Key;
            Type = keyValuePair.Value;
        }

        /// <summary>
        /// Override comparator for two RangeElements
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            RangeElement<T> r = obj as RangeElement<T>;
            if (r == null)
            {
                return false;
            }

            if (StartPosition == r.StartPosition && EndPosition == r.EndPosition)
            {
                if (Type.Equals(r.Type))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// override hash code
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Consistent with Equals, because equal elements always share StartPosition.
            return StartPosition;
        }


        /// <summary>
        /// Compares the specified positions using CompareTo
        /// </summary>
        /// <param name="position1"></param>
        /// <param name="position2"></param>
        /// <returns></returns>
        public int SortByPositionAscending(int position1, int position2)
        {
            return position1.CompareTo(position2);
        }


        /// <summary>
        /// Orders only by StartPosition, so ranges with the same start compare as equal whatever
        /// their end or type. A null argument sorts before this element.
        /// </summary>
        public int CompareTo(RangeElement<T> compareElement)
        {
            if (compareElement == null)
            {
                return 1;
            }
            else
            {
                return SortByPositionAscending(this.StartPosition, compareElement.StartPosition);
            }
        }

        /// <summary>
        /// returns a cloned RangeElement
        /// </summary>
        /// <returns></returns>
        public RangeElement<T> Clone()
        {
            // Type is copied by reference, so a reference-type value is shared with the clone.
            return new RangeElement<T>(StartPosition, EndPosition, Type);
        }

        /// <summary>
        /// returns a string containing start/ end position and type
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "[" + StartPosition + ";" + EndPosition + "] " + Type.ToString();
        }
    }

    /// <summary>
    /// Factory that infers the type arguments for the tuple structs below.
    /// </summary>
    public static class ValueTuple
    {
        public static ValueTuple<T1, T2> Create<T1, T2>(T1 item1, T2 item2)
        {
            return new ValueTuple<T1, T2> { Item1 = item1, Item2 = item2 };
        }

        public static ValueTuple<T1, T2, T3> Create<T1, T2, T3>(T1 item1, T2 item2, T3 item3)
        {
            return new ValueTuple<T1, T2, T3> { Item1 = item1, Item2 = item2, Item3 = item3 };
        }
    }
    public struct ValueTuple<T1, T2>
    {
        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }
        public override string ToString()
        {
            // Throws if an item is null, because ToString is called on it directly.
            return $"[{Item1.ToString()}, {Item2.ToString()}]";
        }
    }
    public struct ValueTuple<T1, T2, T3>
    {
        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }
        public T3 Item3 { get; set; }
        public override string ToString()
        {
            return $"[{Item1.ToString()}, {Item2.ToString()}, {Item3.ToString()}]";
        }
    }

}
