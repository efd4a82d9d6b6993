/*
 * Geometry node for stock that adds a float precision and an initial stock color; the mesh passed
 * in is the initial one, and spinning-sense indication is always off.
 */
using System;
using System.Drawing;

namespace MeldeRix
{
    [Serializable]
    public class StockNode : GeometryNode
    {
        public float Precision;
        public Color InitialStockColor;

        public StockNode(Node parent, string id, Meshf initialMesh, Color color, Color initialStockColor, float precision) : 
            base(parent, id, initialMesh, color, false)
        {
            Precision = precision;
            InitialStockColor = initialStockColor;
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
