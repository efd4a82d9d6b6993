/*
 * Describes the stock in the machine tree: geometry from GeometryNode plus precision, initial
 * stock colour, reflectivity, and the raw bytes of an optional texture file read once at
 * construction. Visitors reach it through double dispatch, and ConvertFrom upgrades a V34 stock
 * node.
 */
using System;
using System.Runtime.Serialization;
using System.IO;
using System.Drawing;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V34.StockNode))]
  public class StockNode : GeometryNode, IConvertibleFrom<History.V34.StockNode>
    {
        [DataMember]
        public float Precision;
        [DataMember]
        public Color InitialStockColor;
        [DataMember]
        public float ReflectivityIndex;
        [DataMember]
        public byte[] TextureBytes;

        public StockNode(Node parent, String id, Meshf initialMesh, Color color, Color initialStockColor, float precision, float reflectivityIndex=0.0F, String textureFile="")
            : base(parent, id, initialMesh, color, false)
        {
            this.Precision = precision;
            this.InitialStockColor = initialStockColor;
            this.ReflectivityIndex = reflectivityIndex;
            // Any failure to read the file is caught, so TextureBytes ends as an empty array
            // rather than null.
            try
            {
                TextureBytes = File.ReadAllBytes(textureFile);
            }
            catch (Exception) { 
                // Do not load texture
                TextureBytes = new Byte[0];
            }
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor) {
            nodeVisitor.Visit(this);
        }

        public void ConvertFrom(MeldeRix.Streaming.Model.History.V34.StockNode source)
        {
            this.Precision = source.Precision;
            this.InitialStockColor = source.InitialStockColor;
            // Only precision and colour come from V34; reflectivity and texture are reset to zero
            // and an empty array.
            this.ReflectivityIndex = 0.0f;
            this.TextureBytes = new Byte[0];
        }
    }
}
