/*
 * Serializable value id for a comment column. It holds the comment index passed to the
 * constructor, and its private setter stops outside code from changing it.
 */
namespace MeldeRix.Streaming.Model
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = XmlSerializeStrategy.Namespace)]
    public struct CommentColumnId : IColumnId
    {
        public CommentColumnId(int commentIdx)
        {
            this.CommentIdx = commentIdx;
        }

        [DataMember]
        public int CommentIdx { get; private set; }
    }
}
