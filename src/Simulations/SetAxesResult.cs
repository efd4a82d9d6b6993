namespace MeldeRix.Simulations
{
    /// <summary>
    /// Represents the result of setting axis values and updating the simulation runtime data.
    /// Contains information about axis limit violations, collisions, and material removal.
    /// </summary>
    public readonly struct SetAxesResult
    {
        /// <summary>
        /// Gets the axis limit violations encountered during the operation.
        /// Contains details about which axes exceeded their configured limits.
        /// </summary>
        public readonly AxisLimitViolation[] AxisLimitViolations;

        /// <summary>
        /// Gets the collision information detected during the operation.
        /// Contains details about collisions between model parts, implied parts, and protection areas.
        /// </summary>
        public readonly CollisionInfo[] Collisions;

        /// <summary>
        /// Gets a value indicating whether material was removed from stock tools during this operation.
        /// True if any tool removed material from stock; otherwise, false.
        /// </summary>
        public readonly bool RemovedMaterial;

        /// <summary>
        /// Gets a value indicating whether any collisions were detected during this operation.
        /// True if any collisions occurred; otherwise, false.
        /// </summary>
        public readonly bool HasCollisions;

        /// <summary>
        /// The arrays are stored by reference, so later changes the caller makes to them are
        /// visible through this result.
        /// </summary>
        public SetAxesResult(AxisLimitViolation[] axisLimitViolations, CollisionInfo[] collisions, bool removedMaterial,
            bool hasCollisions)
        {
            AxisLimitViolations = axisLimitViolations;
            Collisions = collisions;
            RemovedMaterial = removedMaterial;
            // HasCollisions is stored as passed, and nothing here derives it from Collisions, so
            // callers fill both.
            HasCollisions = hasCollisions;
        }
    }
}
