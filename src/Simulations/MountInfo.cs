/*
 * Records a mount: the moved entity, its parent at construction time, and a target that can be
 * replaced.
 */
using MeldeRix.CNCSim;

namespace MeldeRix.Simulations
{
    public class MountInfo {

        public MachineItemNode Entity { get; }
        public MachineItemNode OriginalParent { get; }
        public MachineItemNode Target { get; private set; }

        public MountInfo(MachineItemNode entity, MachineItemNode target)
        {
            Entity = entity;
            // Read once here, so later reparenting leaves OriginalParent unchanged.
            OriginalParent = entity.Parent;
            Target = target;
        }

        public void UpdateTarget(MachineItemNode target)
        {
            Target = target;
        }
    }
}
