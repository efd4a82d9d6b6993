using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// What an IOF simulation carries from one loop of the program into the next. When a part was
    /// transferred or advanced by a bar feeder, the jaws that still clamp it at the end of a loop
    /// must keep their positions in the next loop: they are neither reset to their initial values
    /// nor driven by the axis values of the operation's moves.
    /// </summary>
    public class LoopSpecificExtraData
    {
        /// <summary>
        /// The axis values each segment had before jaw axes were taken out, so a segment can be
        /// applied again in a later loop with another set of held jaws.
        /// </summary>
        private readonly ConditionalWeakTable<MachineMoveSegment, List<AxisValue>> m_originalAxisValues =
            new ConditionalWeakTable<MachineMoveSegment, List<AxisValue>>();

        private HashSet<string> m_jawTranslationAxisThatWillNotChangeNextLoop;
        private HashSet<string> m_jawTranslationAxisNotUpdatedWithValuesFromOperation;

        public LoopSpecificExtraData(List<string> jawTranslationAxisThatWillNotChangeNextLoop,
            List<string> jawTranslationAxisNotUpdatedWithValuesFromOperation,
            bool transferStockHappenedInSimulation, bool cutOffHappenedInLastLoop)
        {
            m_jawTranslationAxisThatWillNotChangeNextLoop = new HashSet<string>(jawTranslationAxisThatWillNotChangeNextLoop);
            m_jawTranslationAxisNotUpdatedWithValuesFromOperation = new HashSet<string>(jawTranslationAxisNotUpdatedWithValuesFromOperation);
            TransferStockHappenedInSimulation = transferStockHappenedInSimulation;
            CutOffHappenedInLastLoop = cutOffHappenedInLastLoop;
        }

        /// <summary>
        /// Set once a part was transferred, cut off or advanced by a bar feeder; from then on every
        /// new loop keeps the clamping jaws where they are.
        /// </summary>
        public bool TransferStockHappenedInSimulation { get; set; }

        public bool CutOffHappenedInLastLoop { get; set; }

        /// <summary>
        /// Whether stocks and workpieces are reset at the start of the next loop even when material
        /// is left on them.
        /// </summary>
        public bool ResetStockAndWorkpiece { get; set; }

        /// <summary>
        /// The jaw axes held in the current loop: they keep their position on reset and ignore the
        /// axis values of the operation's moves.
        /// </summary>
        public IReadOnlyCollection<string> ListOfJawTranslationAxisNotUpdatedWithValuesFromOperation
        {
            get { return m_jawTranslationAxisNotUpdatedWithValuesFromOperation; }
        }

        /// <summary>
        /// Starts the record for the next loop with the given jaw axes; clamp commands then add and
        /// remove jaws as they close and open.
        /// </summary>
        public void SetJawTranslationAxisThatWillNotChangeNextLoop(List<string> jawTranslationAxisNames)
        {
            m_jawTranslationAxisThatWillNotChangeNextLoop = new HashSet<string>(jawTranslationAxisNames);
        }

        public void AddToJawTranslationAxisThatWillNotChangeNextLoop(string jawTranslationAxisName)
        {
            m_jawTranslationAxisThatWillNotChangeNextLoop.Add(jawTranslationAxisName);
        }

        public void RemoveFromJawTranslationAxisThatWillNotChangeNextLoop(string jawTranslationAxisName)
        {
            m_jawTranslationAxisThatWillNotChangeNextLoop.Remove(jawTranslationAxisName);
        }

        /// <summary>
        /// Called when a new loop starts: the jaws recorded during the loop that ended become the
        /// jaws held in the new loop.
        /// </summary>
        public void SetListOfJawAxisNotUpdatedWithValuesFromOperation()
        {
            m_jawTranslationAxisNotUpdatedWithValuesFromOperation = new HashSet<string>(m_jawTranslationAxisThatWillNotChangeNextLoop);
        }

        /// <summary>
        /// Jaws that clamp the given stock stop being kept for the next loop, because the stock they
        /// held is gone.
        /// </summary>
        public void RemoveJawsThatClampingEmptyStock(NodeCache nodeCache, IOFStock stock)
        {
            if (stock.Node == null)
                return;

            foreach (string jawName in m_jawTranslationAxisThatWillNotChangeNextLoop.ToList())
            {
                if (CNCSimNodeUtils.IsJawClampingStock(nodeCache, jawName, stock.Node))
                {
                    m_jawTranslationAxisThatWillNotChangeNextLoop.Remove(jawName);
                }
            }
        }

        /// <summary>
        /// Whether a move may set the axis; false for the jaws held in this loop.
        /// </summary>
        public bool ShouldUpdateValueForAxis(string axisName)
        {
            return !(TransferStockHappenedInSimulation && m_jawTranslationAxisNotUpdatedWithValuesFromOperation.Contains(axisName));
        }

        /// <summary>
        /// Takes the held jaws out of the segment's axis values, so the segment does not move them.
        /// The segment's own values are kept aside and the segment always ends up as its original
        /// values without the jaws held now.
        /// </summary>
        public void ApplyLoopSpecificExtraData(MachineMoveSegment segment)
        {
            if (segment.AxisValues == null)
                return;

            List<AxisValue> original;
            if (!m_originalAxisValues.TryGetValue(segment, out original))
            {
                if (segment.AxisValues.All(x => ShouldUpdateValueForAxis(x.Name)))
                    return;

                original = segment.AxisValues;
                m_originalAxisValues.Add(segment, original);
            }

            // A new list is assigned rather than the stored one changed, so readers on other
            // threads never see a list being modified.
            segment.AxisValues = original.Where(x => ShouldUpdateValueForAxis(x.Name)).ToList();
        }
    }
}
