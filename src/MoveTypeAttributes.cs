using System;

namespace MeldeRix
{
    /// <summary>
    /// Whether move type is enabled or not; and how it should be displayed
    /// </summary>
    [Serializable]
    public class MoveTypeAttributes
    {
        /// <summary>
        /// Each instance gets its own attributes object, so edits are not shared.
        /// </summary>
        public LineDisplayAttributes LineDisplayAttributes = new LineDisplayAttributes();
        public bool IsEnabled = true;
        public string DisplayName = string.Empty;

        public override string ToString()
        {
            // Throws if LineDisplayAttributes was set to null.
            return String.Format("{0} IsEnabled={1} {2}", DisplayName, IsEnabled, LineDisplayAttributes.ToString());
        }
    }
}
