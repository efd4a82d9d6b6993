using MeldeRix.CNCSim;
using MeldeRix.Simulations;
using System;
using System.Linq;
using Tree = MeldeRix.Streaming.Model.MachineTree;

namespace MeldeRix.Util
{
    /// <summary>
    /// Converts the nodes of the streamed machine tree into CNCSim engine nodes, one node per
    /// visit. The created node carries the stream node's id as its name, its role as CNCSimNodeUtils
    /// tag, and its placement, axis and geometry data; it is left without parent, which the caller
    /// sets (see CNCSimNodeUtils.InitializeMachine). Stocks and tools are created empty: the
    /// simulation's stocks set the stock material, and operations load the tools.
    /// </summary>
    public class ConverterNodeVisitor : INodeVisitor
    {
        private readonly NodeFactory m_nodeFactory;
        private readonly bool m_iofFlavour;
        private MachineItemNode m_createdNode;

        /// <param name="nodeFactory">Factory of the simulator the nodes are made for.</param>
        /// <param name="iofFlavour">
        /// IOF simulations identify their stocks by name, machine simulations by index; the stock
        /// nodes are tagged with the matching stock id.
        /// </param>
        public ConverterNodeVisitor(NodeFactory nodeFactory, bool iofFlavour)
        {
            m_nodeFactory = nodeFactory ?? throw new ArgumentNullException(nameof(nodeFactory));
            m_iofFlavour = iofFlavour;
        }

        /// <summary>
        /// When set, geometry nodes get no meshes; enough for computing positions only.
        /// </summary>
        public bool IsKinematicsOnly { get; set; }

        /// <summary>
        /// The node made by the last visit.
        /// </summary>
        public MachineItemNode GetCreatedMachineItemNode()
        {
            if (m_createdNode == null)
                throw new InvalidOperationException("No node has been converted yet.");
            return m_createdNode;
        }

        public void Visit(Tree.RootNode node)
        {
            Created(m_nodeFactory.CreateMachineDefinitionNode(), node);
        }

        public void Visit(Tree.MagazineNode node)
        {
            var created = m_nodeFactory.CreateTransformationNode();
            CNCSimNodeUtils.SetIsMagazineNode(created);
            Created(created, node);
        }

        public void Visit(Tree.HeadNode node)
        {
            var created = m_nodeFactory.CreateTransformationNode();
            CNCSimNodeUtils.SetIsHeadNode(created);
            Created(created, node);
        }

        public void Visit(Tree.AxisNode node)
        {
            var created = m_nodeFactory.CreateTranslationAxisNode();
            SetAxisData(created, node);
            if (node.IsBarFeedTranslationNode)
            {
                CNCSimNodeUtils.SetIsBarFeedTranslationNode(created);
            }
            Created(created, node);
        }

        public void Visit(Tree.RotationAxisNode node)
        {
            var created = m_nodeFactory.CreateRotationAxisNode();
            SetAxisData(created, node);
            if (node.RotationPoint != null)
            {
                created.RotationPoint = new Vectorf(node.RotationPoint);
            }
            Created(created, node);
        }

        public void Visit(Tree.TransformationNode node)
        {
            Created(CreateTransformationNode(node), node);
        }

        public void Visit(Tree.WorkpieceTransformNode node)
        {
            var created = CreateTransformationNode(node);
            CNCSimNodeUtils.SetIsWorkpieceTransformNode(created);
            Created(created, node);
        }

        public void Visit(Tree.GeometryNode node)
        {
            Created(CreateGeometryNode(node), node);
        }

        public void Visit(Tree.FixtureNode node)
        {
            var created = CreateGeometryNode(node);
            CNCSimNodeUtils.SetIsFixtureNode(created);
            Created(created, node);
        }

        public void Visit(Tree.TailStockNode node)
        {
            var created = CreateGeometryNode(node);
            CNCSimNodeUtils.SetIsTailStockNode(created);
            Created(created, node);
        }

        public void Visit(Tree.WorkpieceNode node)
        {
            var created = CreateGeometryNode(node);
            CNCSimNodeUtils.SetIsWorkpieceNode(created);
            Created(created, node);
        }

        public void Visit(Tree.StockNode node)
        {
            var created = m_nodeFactory.CreateStockNode();
            created.DisplayInfo.Color = node.Color;
            created.InitialStockDisplayInfo.Color = node.InitialStockColor;
            CNCSimNodeUtils.SetStockId(created, m_iofFlavour ? new StockId(node.Id) : new StockId(GetStockIndex(node)));
            Created(created, node);
        }

        public void Visit(Tree.ToolNode node)
        {
            Created(m_nodeFactory.CreateToolNode(), node);
        }

        private void Created(MachineItemNode created, Tree.Node node)
        {
            created.Name = node.Id;
            m_createdNode = created;
        }

        private static void SetAxisData(CNCSim.AxisNode created, Tree.AxisNode node)
        {
            created.MinValue = (float)node.MinValue;
            created.MaxValue = (float)node.MaxValue;
            created.InitialValue = (float)node.InitialValue;
            created.Value = (float)node.Value;
            if (node.Direction != null)
            {
                created.Axis = new Vectorf(node.Direction);
            }
        }

        private CNCSim.TransformationNode CreateTransformationNode(Tree.TransformationNode node)
        {
            var created = m_nodeFactory.CreateTransformationNode();
            TransformationMatrixManaged matrix = node.Matrix.Value;
            if (matrix != null)
            {
                created.BaseMatrix = matrix;
            }
            return created;
        }

        private MachineGeometryNode CreateGeometryNode(Tree.GeometryNode node)
        {
            var created = m_nodeFactory.CreateMachineGeometryNode();
            created.DisplayInfo.Color = node.Color;
            Meshf mesh = node.Mesh.Value;
            if (!IsKinematicsOnly && mesh != null && mesh.TriangleCount > 0)
            {
                created.SetMeshes(new[] { mesh });
            }
            return created;
        }

        /// <summary>
        /// A machine simulation numbers its stocks in the order the machine tree lists them
        /// (Node.FindAll), and looks its stocks up in the tree by that number.
        /// </summary>
        private static int GetStockIndex(Tree.StockNode node)
        {
            Tree.Node root = node;
            while (root.Parent != null)
            {
                root = root.Parent;
            }
            return root.FindAll<Tree.StockNode>().ToList().IndexOf(node);
        }
    }
}
