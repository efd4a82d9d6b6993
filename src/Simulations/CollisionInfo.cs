/*
 * Holds the result of checking one pair of machine item nodes: the pair, whether it counts as a
 * real collision, and a safety distance.
 */
using MeldeRix;
using MeldeRix.CNCSim;

namespace MeldeRix.Simulations
{
    public readonly struct CollisionInfo
    {
        public readonly (MachineItemNode, MachineItemNode) NodePair;
        /// <summary>
        /// Tells a real collision apart from a pair reported for another reason.
        /// </summary>
        public readonly bool IsRealCollision;
        public readonly float SafetyDistance;

        public CollisionInfo((MachineItemNode, MachineItemNode) nodePair, bool isRealCollision,
            float safetyDistance)
        {
            this.NodePair = nodePair;
            this.IsRealCollision = isRealCollision;
            this.SafetyDistance = safetyDistance;
        }
    }
}
