/*
 * Describes a tool in the machine tree by the colours of its non-cutting, cutting, arbor and
 * holder parts, a reflectivity index, and texture bytes read once from an optional file. It is a
 * plain Node rather than a GeometryNode. Visitors reach it through double dispatch, and
 * ConvertFrom upgrades a V34 tool node.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;
using System.IO;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V34.ToolNode))]
    public class ToolNode : Node, IConvertibleFrom<History.V34.ToolNode>
    {
        /// <summary>
        /// Has no DataMember attribute, so data contract serialization skips it.
        /// </summary>
        public String WelrivikToolName;

        [DataMember]
        public Color NoneCuttingColor;
        [DataMember]
        public Color CuttingColor;
        [DataMember]
        public Color ArborColor;
        [DataMember]
        public Color HolderColor;
        [DataMember]
        public byte[] TextureBytes;
        [DataMember]
        public float ReflectivityIndex;

        /// <summary>
        /// Unlike StockNode and WorkpieceNode, textureFile comes before reflectivityIndex here, so
        /// positional calls must follow this order.
        /// </summary>
        public ToolNode(Node parent, String id, Color noneCuttingColor, Color cuttingColor, Color arborColor, Color holderColor, String textureFile="", float reflectivityIndex=0.0F)
            : base(parent, id)
        {
            this.NoneCuttingColor = noneCuttingColor;
            this.CuttingColor = cuttingColor;
            this.ArborColor = arborColor;
            this.HolderColor = holderColor;
            this.ReflectivityIndex = reflectivityIndex;
            // A file that cannot be read leaves an empty array rather than null.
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

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }

        public void ConvertFrom(MeldeRix.Streaming.Model.History.V34.ToolNode source)
        {
            this.NoneCuttingColor = source.NoneCuttingColor;
            this.CuttingColor = source.CuttingColor;
            this.ArborColor = source.ArborColor;
            this.HolderColor = source.HolderColor;
            this.TextureBytes = new byte[0];
            this.ReflectivityIndex = 0.0f;
        }
    }
}
