using MeldeRix.Streaming.Model;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix
{
    /// <summary>
    /// The axes an operator may move by hand, with their current values. The simulation adds the
    /// axes when it initializes and updates their values after each step.
    /// </summary>
    public class AxisController
    {
        private readonly object sync = new object();
        private readonly List<AxisInfo> axes = new List<AxisInfo>();

        /// <summary>
        /// The axes in the order they were added.
        /// </summary>
        public IReadOnlyList<IAxisInfo> Axes
        {
            get { lock (sync) return axes.ToList(); }
        }

        /// <summary>
        /// An axis with the name of one already held replaces it.
        /// </summary>
        public void Add(AxisInfo axis)
        {
            lock (sync)
            {
                int index = axes.FindIndex(x => x.Name == axis.Name);
                if (index >= 0)
                    axes[index] = axis;
                else
                    axes.Add(axis);
            }
        }

        public bool Contains(string axisName)
        {
            lock (sync)
                return axes.Any(x => x.Name == axisName);
        }

        /// <summary>
        /// Values of axes that are not held are ignored.
        /// </summary>
        public void SetAxisValues(IEnumerable<AxisValue> values)
        {
            lock (sync)
            {
                foreach (AxisValue value in values)
                {
                    AxisInfo axis = axes.Find(x => x.Name == value.Name);
                    if (axis != null)
                        axis.Value = value.Value;
                }
            }
        }
    }

    /// <summary>
    /// One axis of the <see cref="AxisController"/>. Its value starts at the initial value.
    /// </summary>
    public class AxisInfo : IAxisInfo
    {
        public AxisInfo(string name, float minValue, float maxValue, float initialValue, bool isRotation, int channelId)
        {
            Name = name;
            MinValue = minValue;
            MaxValue = maxValue;
            InitialValue = initialValue;
            IsRotation = isRotation;
            ChannelId = channelId;
            Value = initialValue;
        }

        public float Value { get; internal set; }

        public string Name { get; }

        public float InitialValue { get; }

        public float MinValue { get; }

        public float MaxValue { get; }

        public bool IsRotation { get; }

        public int ChannelId { get; }
    }
}
