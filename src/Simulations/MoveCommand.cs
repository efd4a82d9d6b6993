using MeldeRix.Util;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// Represents a move command with MoveBase and possibly ArcParameters
    /// </summary>
    public class MoveCommand
    {
        /// <summary>
        /// Basic move command information
        /// </summary>
        public MoveCommandBase MoveBase { get; set; }
        
        /// <summary>
        /// Arc command information when ArcSegmentizer is used
        /// </summary>
        public Optional<ArcCommandParameters> ArcParameters { get; set; }
        
        /// <summary>
        /// The nullable default lets callers omit the arc; null becomes an empty Optional so
        /// ArcParameters always holds a value.
        /// </summary>
        public MoveCommand(MoveCommandBase moveBase, Optional<ArcCommandParameters>? arcParameters = null)
        {
            MoveBase = moveBase;
            ArcParameters = arcParameters ?? Optional.None<ArcCommandParameters>();
        }
    }  
}
