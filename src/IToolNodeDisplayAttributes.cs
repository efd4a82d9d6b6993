/*
 * Node display attributes for tools, adding colors for cutting and non-cutting parts, arbor and
 * holder.
 */
using System.Windows.Media;

namespace MeldeRix {
    public interface IToolNodeDisplayAttributes : INodeDisplayAttributes {
        Color NonCuttingPartColor { get; }
        Color CuttingPartColor { get; }
        Color ArborColor { get; }
        Color HolderColor { get; }
    }
}
