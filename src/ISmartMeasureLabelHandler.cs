using MeldeRix.Util;

namespace MeldeRix {
    /// <summary>
    /// Adds, moves, picks and removes smart measure labels.
    /// </summary>
    public interface ISmartMeasureLabelHandler {
        /// <summary>
        /// Labels are identified by an integer id.
        /// </summary>
        bool ContainsLabel(int labelId);
        void Clear();
        void Remove(int labelId);
        void Move(int labelId, Point2d<int> offset);
        /// <summary>
        /// Highlights the label under the mouse; snapping selects snapped positions.
        /// </summary>
        void Highlight(Point2d<int> mousePos, LabelType type, bool snapping);
        /// <summary>
        /// Returns whether a point or distance was added.
        /// </summary>
        bool AddPointOrDistance(Point2d<int> pos, LabelType type, bool snapping);
        /// <summary>
        /// Returns whether the point at pointIdx of the label was switched to a center.
        /// </summary>
        bool SwitchPointToCenter(int labelId, int pointIdx);

        /// <summary>Returns the index of a label if hit.</summary>
        Optional<int> PickLabel(Point2d<int> pos);
        /// <summary>Returns a pair containing a label index and the point index if a point of this label is hit.</summary>
        Optional<System.Tuple<int, int>> PickPoint(Point2d<int> pos);
    }

    /// <summary>
    /// Provides the smart measure label handler.
    /// </summary>
    public interface ISmartMeasureProvider {
        ISmartMeasureLabelHandler SmartMeasureLabelHandler { get; }
    }
}
