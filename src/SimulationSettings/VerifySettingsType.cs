using System;
using System.Xml.Serialization;
using MeldeRix.Util;

namespace MeldeRix.SimulationSettings
{
    /// <summary>
    /// Values that control the cut simulation. DataModel and AllowAutoAdjustPrecision are never
    /// read from XML and are carried over when loading.
    /// </summary>
    [Serializable]
    public class VerifySettingsType
    {
        /// <summary>
        /// when using TrueThreadCutting with a helical milling toolpath, using ce_dexelmesh as workpiece representation, the track toolpath will have gaps
        /// </summary>
        public ImplicitNullable<bool> TrueThreadCutting;

        /// <summary>
        /// visualize triangle edges of workpiece mesh. Does not affect dexel implementation.
        /// </summary>
        public ImplicitNullable<bool> ShowEdges;

        /// <summary>
        /// true: the mesh assembly is not sorted
        /// thus allowing dimond shaped triangles
        /// false: the mesh assembly is sorted for true height delivery
        /// </summary>
        public ImplicitNullable<bool> FastRendering;

        /// <summary>
        /// 0...Analyze all toolpath segments
        /// 1...Analyze trace., follow, rapids & uncheck.dashed
        /// 2...Analyze all 
        /// </summary>
        public ImplicitNullable<int> ReplayCaptureQuality;

        /// <summary>
        /// 5-axis full mode is active {only for dexelmesh approach at the current release}
        /// </summary>
        public ImplicitNullable<bool> Force5Axis;

        /// <summary>
        /// default implementation of workpiece representation.
        /// 
        /// This setting cannot be set from here.
        /// </summary>
        [XmlIgnore]
        public WorkpieceRepresentation DataModel;

        /// <summary>
        /// If this flag is set and DataModel is WorkpieceRepresentation.CE_MESH, the precision of the simulation will be adjusted automatically to match either
        /// the tolerance or the computational time specified in terms of quality in Interface Options. If it is not set, it will ignore these quality specifications.
        /// 
        /// This setting cannot be set from here.
        /// </summary>
        [XmlIgnore]
        public bool AllowAutoAdjustPrecision;

        /// <summary>
        /// valid values are between 0 and 13, when DataModel is ce_mesh, default is 5, if DataModel is ce_dexelmesh, then value is set to "precision factor" * 100 
        /// </summary>
        public ImplicitNullable<int> PrecisionIndex;

        /// <summary>
        /// Defaults: every cut flag is true. For collision checks, TurningArbor and TurningShaft
        /// are false and the rest true.
        /// </summary>
        public ImplicitNullable<bool> TurningHolderCut;
        public ImplicitNullable<bool> TurningArborCut;
        public ImplicitNullable<bool> TurningShaftCut;
        public ImplicitNullable<bool> TurningFluteCut;
        public ImplicitNullable<bool> LatheHolderCut;
        public ImplicitNullable<bool> LatheFluteCut;
        public ImplicitNullable<bool> TurningHolderCollCheck;
        public ImplicitNullable<bool> TurningArborCollCheck;
        public ImplicitNullable<bool> TurningShaftCollCheck;
        public ImplicitNullable<bool> TurningFluteCollCheck;
        public ImplicitNullable<bool> LatheHolderCollCheck;
        public ImplicitNullable<bool> LatheFluteCollCheck;

        /// <summary>
        /// valid values are between 0.0 and 1.3
        /// 
        /// default is 1
        /// </summary>
        public ImplicitNullable<float> PrecisionFactor;
    }
}
