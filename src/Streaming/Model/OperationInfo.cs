/*
 * Describes one machining operation, identified by an OperationId of three long parts, together
 * with wire heights, a compensation offset, a modification time and two flags. ConvertFrom
 * upgrades the V17 history form, whose three separate id members are packed into one OperationId.
 * Equality compares the full id and the other data fields but not OperationNo. The hash uses only
 * the id, so equal instances always hash alike.
 */
using System.Runtime.Serialization;

using MeldeRix.Util;

namespace MeldeRix.Streaming.Model
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof (History.V17.OperationInfo))]
    public class OperationInfo : IConvertibleFrom<History.V17.OperationInfo>
	{
		#region DataContractMembers
		[DataMember]
		public int OperationNo;
        [DataMember]
        public OperationId OperationId;
		[DataMember]
        public float XYWireHeight;
        [DataMember]
        public float UVWireHeight;
        [DataMember]
        public float toolCenterCompOffset;
        [DataMember]
        public long lastModificationTime;
        [DataMember]
        public bool OpIsContainingBarFeedData;
        [DataMember]
        public bool PartHandlingOperation;
		#endregion

        #region IConvertibleFrom<V17.OperationInfo> Members

        public virtual void ConvertFrom(History.V17.OperationInfo source)
        {
            this.OperationNo = source.OperationNo;
            this.OperationId = new OperationId() 
            {
                Id = source.OperationId, 
                SubId = source.OperationSubId, 
                SecondarySubId = source.OperationSecondarySubId
            };
            this.XYWireHeight = source.XYWireHeight;
            this.UVWireHeight = source.UVWireHeight;
            this.toolCenterCompOffset = source.toolCenterCompOffset;
            this.lastModificationTime = source.lastModificationTime;
            this.OpIsContainingBarFeedData = source.OpIsContainingBarFeedData;
            this.PartHandlingOperation = source.PartHandlingOperation;
        }

        #endregion

        /// <summary>
        /// Returns false for null and for any object that is not an OperationInfo. OperationNo
        /// takes no part, so two infos with different numbers but the same id and data are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            OperationInfo op = obj as OperationInfo;
            if (op == null)
                return false;
            return OperationId.IsSameSubOperation(op.OperationId) &&
                this.XYWireHeight == op.XYWireHeight && 
                this.UVWireHeight == op.UVWireHeight &&
                this.toolCenterCompOffset == op.toolCenterCompOffset &&
                this.lastModificationTime == op.lastModificationTime &&
                this.OpIsContainingBarFeedData == op.OpIsContainingBarFeedData &&
                this.PartHandlingOperation == op.PartHandlingOperation;
        }
        public override int GetHashCode()
        {
            return this.OperationId.GetHashCode();
        }
    }

    [DataContract(Namespace = "UBVS")]
    public struct OperationId
    {
        [DataMember]
        public long Id;
        [DataMember]
        public long SubId;
        [DataMember]
        public long SecondarySubId;

        public override int GetHashCode()
        {
            // The long sum is cast to int. For example, Id 3, SubId 2 and SecondarySubId 1 give
            // 30000 + 200 + 1 = 30201. Different ids can share a hash, and Equals then tells them
            // apart.
            return (int)(Id * 10000 + SubId * 100 + SecondarySubId);
        }

        /// <summary>
        /// Compares only the top-level Id, so every sub-operation of one operation matches.
        /// IsSameSubOperation below needs all three parts to be equal.
        /// </summary>
        public bool IsSameOperation(OperationId other)
        {
            return this.Id == other.Id;
        }
        public bool IsSameSubOperation(OperationId other)
        {
            return this.Id == other.Id &&
                this.SubId == other.SubId &&
                this.SecondarySubId == other.SecondarySubId;
        }
        /// <summary>
        /// A SubId of 0 marks the top-level operation; SecondarySubId is not consulted.
        /// </summary>
        public bool IsSubOperation()
        {
            return SubId != 0;
        }
    }
}
