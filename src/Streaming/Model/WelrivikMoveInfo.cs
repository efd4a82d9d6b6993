/*
 * Extends MoveInfo with a cutter compensation amount and type, coolant, a G-code, spindle speed,
 * tool-plane coordinates and a move label. The V17 upgrade runs through the overridden
 * ConvertFrom, which lets the base copy its fields first and then reads the Welrivik-specific
 * ones.
 */
using System.Text;
using System.Runtime.Serialization;

using MeldeRix.Util;
using MeldeRix.Streaming.Model.Enums;

namespace MeldeRix.Streaming.Model
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V17.WelrivikMoveInfo))]
    public class WelrivikMoveInfo : MoveInfo, IConvertibleFrom<Streaming.Model.History.V17.WelrivikMoveInfo>
	{
        #region constructors
        public WelrivikMoveInfo()
            : base()
        {
        }
        #endregion

        #region DataContractMembers
        [DataMember]
		public int cutterComp;
		[DataMember]
		public WelrivikCutterCompensationType ccType;
		[DataMember]
		public bool coolant;
		[DataMember]
		public int gCode;
		[DataMember]
		public double spindleSpeed;
		[DataMember]
		public Vectord toolplaneCoordinates = new Vectord();
		[DataMember]
		public string moveLabel = string.Empty;
        #endregion

        #region IConvertibleFrom<V17.WelrivikMoveInfo> Members
        public override void ConvertFrom(History.V17.MoveInfo source)
        {
            base.ConvertFrom(source);
            // The source must really be a V17 WelrivikMoveInfo; a plain V17 MoveInfo makes this
            // cast throw InvalidCastException.
            var mm = (History.V17.WelrivikMoveInfo)source;
            this.cutterComp = mm.cutterComp;
            this.ccType = (WelrivikCutterCompensationType)mm.ccType;
            this.coolant = mm.coolant;
            this.gCode = mm.gCode;
            this.spindleSpeed = mm.spindleSpeed;
            this.toolplaneCoordinates = mm.toolplaneCoordinates;
            this.moveLabel = mm.moveLabel;
        }
        /// <summary>
        /// This overload takes over the base fields and the move-specific fields, the same as
        /// the base-type overload.
        /// </summary>
        public void ConvertFrom(History.V17.WelrivikMoveInfo source)
        {
            // The upcast makes overload resolution pick the base-typed override. Without it, this
            // call would bind to itself and recurse until the stack overflows.
            ConvertFrom((History.V17.MoveInfo)source);
        }
        #endregion

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Shows only the compensation and the move type; a new instance shows amount 0 and
            // MoveType:Unspecified.
            sb.AppendFormat("CutterCompensation:[type:{0} direction:{1} amount:{2}] MoveType:{3}", this.ccType, this.ccDir, this.cutterComp, this.type);
            return sb.ToString();
        }
    }
}
