/*
 * Column id value that wraps one VerifyAxis enum value; the private setter leaves the constructor
 * and the serializer as the only ways to set it.
 */
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
    [DataContract(Namespace = "UBVS")]
    public struct VerifyAxisColumnId : IColumnId
    {
        public VerifyAxisColumnId(Enums.VerifyAxis axis)
        {
            this.Axis = axis;
        }

        [DataMember]
        public Enums.VerifyAxis Axis { get; private set; }
    }
}
