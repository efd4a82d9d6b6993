/*
 * Carries the cutter compensation direction and the move type of a move, and upgrades them from
 * the V17 history type. Subclasses override ConvertFrom to add their own fields after calling this
 * one.
 */
using System.Runtime.Serialization;

using MeldeRix.Util;

namespace MeldeRix.Streaming.Model
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V17.MoveInfo))]
    public class MoveInfo : IConvertibleFrom<MeldeRix.Streaming.Model.History.V17.MoveInfo>
	{
        #region DataContractMembers
        [DataMember]
        public Enums.CutterCompensationDir ccDir;
        [DataMember]
        public Enums.MoveType type = Enums.MoveType.Unspecified;
        #endregion

        #region constructors
        public MoveInfo() {            
        }
        #endregion
        #region IConvertibleFrom<V17.MoveInfo> Members

        public virtual void ConvertFrom(MeldeRix.Streaming.Model.History.V17.MoveInfo source)
        {
            // The direction is cast from the history enum to the current enum by numeric value, so
            // both enums must keep matching values.
            this.ccDir = (MeldeRix.Streaming.Model.Enums.CutterCompensationDir) source.ccDir;
            this.type = source.type;
        }

        #endregion
    }
}
