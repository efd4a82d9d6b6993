using MeldeRix.Simulations;
using MeldeRix.Streaming.Model.MachineTree;

namespace MeldeRix
{
    // The objects registered in the picking colour table. A picking pass draws each pickable item
    // in the colour the table gives its object, and the colour read back under the mouse leads to
    // the object, which says what was hit.

    /// <summary>
    /// A machine tree node drawn by the machine rendering.
    /// </summary>
    public class PickableNode
    {
        public Node Node { get; set; }
    }

    /// <summary>
    /// A stock node of a machine (CNCSim) simulation.
    /// </summary>
    public class PickableCNCSimStock : PickableNode, IPickableStock
    {
        public StockId StockId { get; set; }
    }

    /// <summary>
    /// The stock of a verification simulation, at the simulation position it was drawn at.
    /// </summary>
    public class PickableVerifier : IPickableStock
    {
        public StockId StockId { get; set; }

        public SimulationPosition simulationPosition;
    }

    /// <summary>
    /// The labels of a verification stock.
    /// </summary>
    public class PickableLabelHandler
    {
        public IVerifyLabelHandler labelHandler;
    }

    /// <summary>
    /// One of the two section planes of a stock.
    /// </summary>
    public class PickableSectionPlane : IPickableStock
    {
        public StockId StockId { get; set; }

        /// <summary>
        /// True for the primary plane, false for the secondary one.
        /// </summary>
        public bool IsPrimary { get; set; }

        public SectionPlaneDefinition Definition { get; set; }
    }

    /// <summary>
    /// The primary (First) and secondary (Second) section plane of a stock.
    /// </summary>
    public class PlanePair
    {
        public PlanePair(SectionPlaneDefinition first, SectionPlaneDefinition second)
        {
            First = first;
            Second = second;
        }

        public SectionPlaneDefinition First { get; }

        public SectionPlaneDefinition Second { get; }
    }
}
