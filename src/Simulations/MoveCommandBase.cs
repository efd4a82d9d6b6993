using System.Collections.Generic;
using MeldeRix.Util;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// Base class for movement commands.
    /// </summary>
    public class MoveCommandBase
    {
        /// <summary>
        /// Linear segments for move command
        /// </summary>
        public List<AxisValuePair[]> Segments { get; set; }

        /// <summary>
        /// Returns info about whether the entire move command has movement as rapid. 
        /// </summary>
        public Optional<bool> IsRapidForEntireMoveCommanSegmets { get; set; }

        /// <summary>
        /// Returns info about whether per each segment, channel and axis has movement as rapid. 
        /// </summary>
        public Optional<List<List<Pair<bool, int>>>> RapidFlagValuesOfChanells { get; set; }

        /// <summary>
        /// The rapid flag here applies to every segment of the command.
        /// </summary>
        public MoveCommandBase(List<AxisValuePair[]> segments, bool isRapid)
        {
            Segments = segments;
            IsRapidForEntireMoveCommanSegmets = isRapid;
        }
        
        /// <summary>
        /// No rapid information is set, so GetAllSegmentsIsRapid throws for a command built this
        /// way.
        /// </summary>
        public MoveCommandBase(List<AxisValuePair[]> segments)
        {
            Segments = segments;
        }
        
        /// <summary>
        /// Per channel rapid flags; the flag for the entire command stays unset.
        /// </summary>
        public MoveCommandBase(List<AxisValuePair[]> segments, List<List<Pair<bool, int>>> rapidFlagValuesOfChanells)
        {
            Segments = segments;
            RapidFlagValuesOfChanells = rapidFlagValuesOfChanells;
        }
    }   
}
