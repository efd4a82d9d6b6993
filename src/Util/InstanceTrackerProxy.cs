/*
 * Counts an owner type through InstanceTracker by registering in its constructor and unregistering
 * in its finalizer, so the count drops only once the garbage collector finalizes the proxy.
 */
using System;

namespace MeldeRix.Util
{
    public class InstanceTrackerProxy
    {
        private readonly Type owningType;

        public InstanceTrackerProxy(Type owningType)
        {
            this.owningType = owningType;

            InstanceTracker.Register(owningType);
        }

        ~InstanceTrackerProxy()
        {
            InstanceTracker.Unregister(owningType);
        }

    }
}
