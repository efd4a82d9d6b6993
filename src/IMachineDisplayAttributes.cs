/*
 * Reports the highlight and selection state of each machine tree node and signals highlight
 * changes.
 */
using MeldeRix.Streaming.Model.MachineTree;
using System;

namespace MeldeRix {
    public interface IMachineDisplayAttributes {
        event EventHandler NodeIsHighlightedChanged;

        NodeHighlightStatus GetHighlightStatus(Node node);
        bool GetIsNodeSelected(Node node);
    }
}
