/*
 * Machine-tree node carrying a mesh, a display color and a spinning-sense indication flag; the
 * fixture, stock, tail stock and workpiece nodes reuse its constructor.
 */
using MeldeRix.Util;
using System;
using System.Drawing;

namespace MeldeRix
{
    [Serializable]
    public class GeometryNode : Node
    {
        public Serializable<Meshf> Mesh;
        public Color Color;
        public bool EnableSpinningSenseIndication;

        public GeometryNode(Node parent, string id, Meshf mesh, Color color, bool enableSpinningSenseIndication) : base(parent, id)
        {
            Mesh = mesh;
            Color = color;
            EnableSpinningSenseIndication = enableSpinningSenseIndication;
        }

        /// <summary>
        /// Each subclass overrides this again so the visitor receives the most derived type.
        /// </summary>
        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
