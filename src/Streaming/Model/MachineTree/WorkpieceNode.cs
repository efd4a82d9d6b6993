/*
 * Describes a workpiece in the machine tree: geometry, the id of its associated stock,
 * reflectivity, and texture bytes read once from an optional file. Unlike the stock and tailstock
 * nodes, it passes its spinning indication flag through to GeometryNode. ConvertFrom upgrades a
 * V34 workpiece node.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V34.WorkpieceNode))]
    public class WorkpieceNode : GeometryNode, IConvertibleFrom<History.V34.WorkpieceNode>
    {
        public WorkpieceNode(Node parent, String id, String associatedStockId, Meshf mesh, Color color, Boolean enableSpinningSenseIndication, String textureFile="", float reflectivityIndex=0.0F)
            : base(parent, id, mesh, color, enableSpinningSenseIndication)
        {
            this.AssociatedStockId = associatedStockId;
            this.ReflectivityIndex = reflectivityIndex;
            // A read failure is caught, leaving an empty array rather than null.
            try
            {
                TextureBytes = File.ReadAllBytes(textureFile);
            }
            catch (Exception)
            {
                // Do not load texture
                TextureBytes = new Byte[0];
            }
        }

        [DataMember]
        public String AssociatedStockId { get; set; }
        [DataMember]
        public byte[] TextureBytes { get; set; }
        [DataMember]
        public float ReflectivityIndex { get; set; }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }

        /// <summary>
        /// Only the stock id comes from V34; texture and reflectivity are reset to an empty array
        /// and zero.
        /// </summary>
        public void ConvertFrom(MeldeRix.Streaming.Model.History.V34.WorkpieceNode source)
        {
            this.AssociatedStockId = source.AssociatedStockId;
            this.TextureBytes = new Byte[0];
            this.ReflectivityIndex = 0.0f;
        }
    }
}
