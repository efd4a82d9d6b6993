/*
 * Collects move commands together with the simulation positions produced for them. They sit in two
 * lists that AddCommand grows together and Clear empties together, along with the RTCP flag. The
 * query methods flatten the commands into all linear segments in command order, the arc parameters
 * of the commands that have them, and one rapid flag per segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// Container for multiple movement commands for the hybrid approach
    /// </summary>
    public class MoveCommandsContainer
    {
        /// <summary>
        /// Collection of move commands (MoveLinear or MoveArc)
        /// </summary>
        public List<MoveCommand> MoveCommands { get; set; }

        /// <summary>
        /// Movement position buffer for all commands
        /// All simulation positions
        /// </summary>
        public List<SimulationPosition> MovePositionBuffer { get; set; }
        
        /// <summary>
        /// Indicates whether RTCP values were detected
        /// </summary>
        public bool RTCPValuesDetected { get; set; }
        
        public MoveCommandsContainer()
        {
            // 1000 for initial capacity with the assumption that simulation stops before 1000 commands are processed
            MoveCommands = new List<MoveCommand>(capacity: 1000);
            MovePositionBuffer = new List<SimulationPosition>(capacity: 1000);
            RTCPValuesDetected = false;
        }
        
        public void AddCommand(MoveCommand moveCommand, List<SimulationPosition> positions)
        {
            MoveCommands.Add(moveCommand);
            // Positions are appended flat, so MovePositionBuffer keeps no per-command boundaries:
            // a command with three positions just adds three entries.
            MovePositionBuffer.AddRange(positions);
        }
        
        public void Clear()
        {
            MoveCommands.Clear();
            MovePositionBuffer.Clear();
            RTCPValuesDetected = false;
        }
        
        public bool Any()
        {
            return MoveCommands.Any();
        }
        
        public bool HasArcs()
        {
            return MoveCommands.Any(cmd => cmd.ArcParameters.HasValue);
        }

        public bool HasPositions()
        {
            // The null check covers the public setter replacing the buffer with null.
            return MovePositionBuffer != null && MovePositionBuffer.Count > 0 ;
        }

        public List<AxisValuePair[]> GetAllSegments()
        {
            // Commands with a null MoveBase or null Segments are skipped instead of throwing.
            return MoveCommands.Where(cmd => cmd.MoveBase != null && cmd.MoveBase.Segments != null)
                  .SelectMany(cmd => cmd.MoveBase.Segments)
                  .ToList();
        }
        
        public List<ArcCommandParameters> GetAllArcParameters()
        {
            return MoveCommands.Where(cmd => cmd.ArcParameters.HasValue)
                    .Select(cmd => cmd.ArcParameters.Value)
                    .ToList();
        }

        public List<bool> GetAllSegmentsIsRapid()
        {
            var segmentIsRapid = new List<bool>();
            foreach (var cmd in MoveCommands)
            {
                // This skips the same commands as GetAllSegments, so the flag list lines up index
                // by index with the segment list.
                if (cmd.MoveBase?.Segments != null)
                {
                    var totalSegmentss = cmd.MoveBase.Segments.Count;
                    for (int i = 0; i < totalSegmentss; i++)
                    {
                        if (cmd.MoveBase.IsRapidForEntireMoveCommanSegmets.HasValue)
                        {
                            segmentIsRapid.Add(cmd.MoveBase.IsRapidForEntireMoveCommanSegmets.Value);
                        }
                        else
                        {
                            // Only the whole-command flag is used. A command with at least one
                            // segment that was built without it throws here, even if
                            // RapidFlagValuesOfChanells is set.
                            throw new InvalidOperationException("Rapid flag for all axes is not available.");
                        }
                    }
                }
            }
            return segmentIsRapid;
        }
    }  
}
