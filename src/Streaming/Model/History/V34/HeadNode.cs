/*
 * Declares a serializable head node, tagged as a newer version of V27.HeadNode, whose constructor
 * requires a MagazineNode parent.
 */
namespace MeldeRix.Streaming.Model.History.V34
{
  /// <summary>
  /// The contract namespace is part of the serialized names, so changing it breaks reading
  /// previously written data.
  /// </summary>
  [System.Runtime.Serialization.DataContract(Namespace = "UBVS")]
  [NewVersionOf(typeof(V27.HeadNode))]
  public class HeadNode : Node
  {
    #region Construction

    /// <see cref="Node(Node,string)"/>
    public HeadNode(MagazineNode parent, string id)
      : base(parent, id) { }

    #endregion
  }
}
