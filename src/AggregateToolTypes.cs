/*
 * Two aggregate tool kinds: a regular tool or a block drill.
 */
namespace MeldeRix {
    public enum AggregateToolTypes { Regular, BlockDrill }
}
