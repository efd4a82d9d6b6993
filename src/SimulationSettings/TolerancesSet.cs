using System;
using System.Xml.Serialization;
using MeldeRix.Util;

namespace MeldeRix.SimulationSettings
{
    /// <summary>
    /// The first two tolerances are saved to the XML. Cutting and HolderCollision are derived from
    /// CollisionTolerance. The plain float fields are never saved and are carried over by
    /// KeepIgnoredValues.
    /// </summary>
    [Serializable]
    public class TolerancesSet
    {
        /// <summary>
        /// unit [mm], default value is 0.006
        /// </summary>
        public ImplicitNullable<float> CollisionTolerance;

        /// <summary>
        /// unit [mm], default value is 0.03
        /// </summary>
        public ImplicitNullable<float> ProximityAlertTolerance;

        /// <summary>
        /// unit [mm], unused [xml], defaults to the CollisionTolerance
        /// </summary>
        [XmlIgnore]
        public ImplicitNullable<float> CuttingTolerance;

        /// <summary>
        /// unit [mm], unused [xml], defaults to the CollisionTolerance
        /// </summary>
        [XmlIgnore]
        public ImplicitNullable<float> HolderCollisionTolerance;

        /// <summary>
        /// unit [mm], This tolerance is used to sample the profile shape of the tool and holder in the collision checker, it is not used visually. Lower inaccuracy. Folder: Types.
        /// </summary>
        [XmlIgnore]
        public float CollisionCheckerToolProfileTolerance = 0.0f;

        /// <summary>
        /// unit [mm], This tolerance is used to sample the profile shape of the holder in the collision checker, it is not used visually. Lower inaccuracy. Folder: Types.
        /// </summary>
        [XmlIgnore]
        public float CollisionCheckerHolderToolProfileTolerance = 0.0f;

        /// <summary>
        /// unit [mm], This tolerance is used to sample the geometry of the tool's meshing profile, it does not affect the simulation or the collision checking.
        /// </summary>
        [XmlIgnore]
        public float ToolMeshProfileTolerance = 0.0f;

        /// <summary>
        /// unit [mm], This tolerance is used to analyze the workpiece geometry for stock simulation initialization, it does not affect the geometry of the workpiece itself.
        /// </summary>
        [XmlIgnore]
        public float InitialStockToleranceReadOnly = 0.0f;

        /// <summary>
        /// unit [mm], This tolerance is used to locate the point to cut off the workpiece in lathe, it does not affect the geometry of the workpiece.
        /// </summary>
        [XmlIgnore]
        public float LatheCutOffTolerance = 0.0f;

        /// <summary>
        /// unit [mm], This tolerance is used when interpolating arc moves inside the Simulator, it does not affect the geometry of the workpiece.
        /// </summary>
        [XmlIgnore]
        public float ArcInterpolationTolerance = 0.0f;

    }
}
