/*
 * Event arguments that pair a report item with the simulation position where it was reported; both
 * are fixed at construction.
 */
using System;

namespace MeldeRix
{
    public class ReportEventArgs : EventArgs
    {
        public ReportEventArgs(SimulationPosition simulationPosition, ReportItem reportItem)
        {
            ReportItem = reportItem;
            SimulationPosition = simulationPosition;
        }

        public ReportItem ReportItem { get; }

        public SimulationPosition SimulationPosition { get; }
    }
}
