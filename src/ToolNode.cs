/*
 * Tool node in the machine tree holding four display colors and a tool name string; the
 * constructor sets only the colors and attaches the node under its parent.
 */
using System;
using System.Drawing;

namespace MeldeRix
{
    [Serializable]
    public class ToolNode : Node
    {
        /// <summary>
        /// Not set by the constructor, so it stays null until assigned through the public field.
        /// </summary>
        public string WelrivikToolName;
        public Color NoneCuttingColor;
        public Color CuttingColor;
        public Color ArborColor;
        public Color HolderColor;

        public ToolNode(Node parent, string id, Color noneCuttingColor, Color cuttingColor, Color arborColor, Color holderColor) :
            base(parent, id)
        {
            NoneCuttingColor = noneCuttingColor;
            CuttingColor = cuttingColor;
            ArborColor = arborColor;
            HolderColor = holderColor;
        }

        /// <summary>
        /// Dispatches to the ToolNode overload of the visitor.
        /// </summary>
        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
