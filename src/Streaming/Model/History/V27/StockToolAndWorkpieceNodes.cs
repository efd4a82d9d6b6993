/*
 * Node subclasses for stock, tail stock, tools, transformations and workpieces in the V27 machine
 * tree. Each constructor passes parent and id to its base, which attaches the new node to that
 * parent, and then stores its own fields.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model.History.V27
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public class StockNode : GeometryNode
    {
        /// <summary>
        /// Stock always has spinning sense indication off; initialMesh becomes the GeometryNode
        /// Mesh.
        /// </summary>
        public StockNode(Node parent, string id, Meshf initialMesh, Color color, Color initialStockColor, float precision)
            : base(parent, id, initialMesh, color, false)
        {
            Precision = precision;
            InitialStockColor = initialStockColor;
        }

        [DataMember]
        public float Precision;

        [DataMember]
        public Color InitialStockColor;
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public class TailStockNode : GeometryNode
    {
        /// <summary>
        /// Adds no fields; it differs from a plain GeometryNode only by its type, with spinning
        /// sense indication always off.
        /// </summary>
        public TailStockNode(Node parent, string id, Meshf mesh, Color color) : base(parent, id, mesh, color, false)
        {
        }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public class ToolNode : Node
    {
        public ToolNode(Node parent, string id, Color noneCuttingColor, Color cuttingColor, Color arborColor, Color holderColor) : base(parent, id)
        {
            NoneCuttingColor = noneCuttingColor;
            CuttingColor = cuttingColor;
            ArborColor = arborColor;
            HolderColor = holderColor;
        }

        [DataMember]
        public Color NoneCuttingColor;
        /// <summary>
        /// Carries no DataMember attribute, so the data contract serializer neither writes nor
        /// reads it, and MachineTreeConverter does not copy it to the V34 tool.
        /// </summary>
        public string WelrivikToolName;

        [DataMember]
        public Color CuttingColor;

        [DataMember]
        public Color ArborColor;

        [DataMember]
        public Color HolderColor;
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public class TransformationNode : Node
    {
        /// <summary>
        /// The matrix is stored through an implicit conversion into the Serializable wrapper field;
        /// WorkpieceTransformNode inherits this unchanged.
        /// </summary>
        public TransformationNode(Node parent, string id, TransformationMatrixManaged matrix) : base(parent, id)
        {
            Matrix = matrix;
        }

        [DataMember]
        public Serializable<TransformationMatrixManaged> Matrix;
    }
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public class WorkpieceNode : GeometryNode
    {
        /// <summary>
        /// AssociatedStockId is stored as given and is not checked against any StockNode in the
        /// tree.
        /// </summary>
        public WorkpieceNode(Node parent, string id, string associatedStockId, Meshf mesh, Color color, bool enableSpinningSenseIndication) : base(parent, id, mesh, color, enableSpinningSenseIndication)
        {
            AssociatedStockId = associatedStockId;
        }

        [DataMember]
        public string AssociatedStockId { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public class WorkpieceTransformNode : TransformationNode
    {
        public WorkpieceTransformNode(Node parent, string id, TransformationMatrixManaged matrix)
            : base(parent, id, matrix)
        {
        }
    }
}
