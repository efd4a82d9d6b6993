/*
 * A visitor over machine tree nodes with one Visit overload for each of thirteen node types,
 * chosen by overload resolution on the static type passed in. Every implementer must provide all
 * thirteen overloads.
 */
using MeldeRix.Streaming.Model.MachineTree;

namespace MeldeRix {
    public interface INodeVisitor {
        void Visit(AxisNode node);
        void Visit(GeometryNode node);
        void Visit(RootNode node);
        void Visit(MagazineNode node);
        void Visit(HeadNode node);
        void Visit(RotationAxisNode node);
        void Visit(StockNode node);
        void Visit(ToolNode node);
        void Visit(TransformationNode node);
        void Visit(WorkpieceTransformNode node);
        void Visit(FixtureNode node);
        void Visit(TailStockNode node);
        void Visit(WorkpieceNode node);
    }
}
