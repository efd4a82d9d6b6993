using System;

namespace MeldeRix
{
    /// <summary>
    /// A lathe tool does not fit the turning direction of the spindle that holds its stock.
    /// </summary>
    public class ToolOrientationReportItem : ReportItem
    {
        public ToolOrientationReportItem(string toolLabel, string spindleName)
        {
            ToolLabel = toolLabel;
            SpindleName = spindleName;
        }

        public string ToolLabel { get; }

        /// <summary>
        /// Name of the rotation axis that turns the stock.
        /// </summary>
        public string SpindleName { get; }

        public override string ToDebugString()
        {
            return "Tool orientation " + ToolLabel + " on " + SpindleName;
        }

        protected override int InheritedCompareTo(ReportItem other)
        {
            var otherItem = (ToolOrientationReportItem)other;
            int labelComparison = string.Compare(ToolLabel, otherItem.ToolLabel, StringComparison.Ordinal);
            return labelComparison != 0 ? labelComparison : string.Compare(SpindleName, otherItem.SpindleName, StringComparison.Ordinal);
        }
    }
}
