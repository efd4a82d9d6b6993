/*
 * Draws one geometry node of a machine tree through its view model, with a pickable object that
 * names the tree node and, for stock nodes, the stock id. BeforeDraw refreshes the node's global
 * visual matrix, and GetCenterPoint reads its translation from it, so the center is current only
 * after BeforeDraw. Visibility is not computed on demand: Synchronize turns the node's display
 * infos into Hide, Transparent or Show and stores it, and until it runs GetVisibility returns the
 * enum's default value.
 */
namespace MeldeRix
{
    using MeldeRix.CNCSim;
    using MeldeRix.CNCSimVisualization;
    using MeldeRix.Measure;
    using MeldeRix.Streaming.Model.MachineTree;
    using MeldeRix.Util;
    using OpenTK.Graphics.OpenGL;
    using System.Diagnostics.CodeAnalysis;
    using GeometryNode = MeldeRix.CNCSim.GeometryNode;
    using StockNode = MeldeRix.CNCSim.StockNode;

    public class RenderableNode : RenderableItem
    {
        private readonly MachineTreeViewModel m_viewModel;
        private readonly GeometryNode m_node;
        private readonly int m_nodeId;
        private TransformationMatrix m_cachedMatrix;
        private readonly PickableNode m_pickable;
        private ComponentVisibility m_visibility;

        public RenderableNode(GeometryNode cncsimNode, Node ubvsNode, MachineTreeViewModel viewModel, DataProvider simData, IRendering mainRendering)
            : base(simData, mainRendering)
        {
            m_viewModel = viewModel;
            m_node = cncsimNode;
            m_nodeId = cncsimNode.Id;
            // Stock nodes get a PickableCNCSimStock carrying the stock id as well as the tree
            // node.
            var stock = m_node as StockNode;

            if (stock != null)
            {
                m_pickable = new PickableCNCSimStock
                {
                    StockId = CNCSimNodeUtils.GetStockId(stock), 
                    Node = ubvsNode
                };
            }
            else
            {
                m_pickable = new PickableNode
                {
                    Node = ubvsNode
                };
            }
        }

        public override void BeforeDraw()
        {
            m_viewModel.GetCachedGlobalVisualMatrix(m_node, out m_cachedMatrix);
        }

        public override ComponentVisibility GetVisibility()
        {
            return m_visibility;
        }

        public override Vectorf GetCenterPoint()
        {
            // Translation is read from column 3 of the cached matrix, rows 0 to 2.
            return new Vectorf(m_cachedMatrix[0, 3], m_cachedMatrix[1, 3], m_cachedMatrix[2, 3]);
        }

        public override void Draw(RenderingOptions renderingOptions)
        {
            var mode = MachineTreeViewModel.DrawMode.MuDrawAsSolidBit | MachineTreeViewModel.DrawMode.MuDrawAsLinesBit;
            // When UpdatePickingColorIfRequired returns true, the solid and line mode is replaced
            // by flat shading with picking.
            if (rendering.UpdatePickingColorIfRequired(GetPickable(), renderingOptions))
            {
                // When in pick mode, draw with flat shading so that the surface color is unambiguity translated to the selected component:
                mode = MachineTreeViewModel.DrawMode.MuDrawFlatShadingBit | MachineTreeViewModel.DrawMode.MuDrawPicking;
            }

            // All attributes are saved so the view model's drawing state does not leak into later
            // items.
            GL.PushAttrib(AttribMask.AllAttribBits);
            m_viewModel.Draw(mode, new[] { m_nodeId });
            GL.PopAttrib();
        }

        public override string ToString()
        {
            return $"NodeId {m_nodeId}";
        }

        protected PickableNode GetPickable()
        {
            return m_pickable;
        }

        /// <summary>
        /// Hidden means switched off or fully transparent, e.g. alpha 0 with visibility on.
        /// </summary>
        private static bool IsHidden(GeometryDisplayInfo displayInfo)
        {
            return !displayInfo.Visibility || displayInfo.Color.A == 0;
        }

        /// <summary>
        /// Transparent needs visibility on and alpha strictly between 0 and 255, so alpha 255
        /// counts as opaque.
        /// </summary>
        private static bool IsTransparent(GeometryDisplayInfo displayInfo)
        {
            return displayInfo.Visibility && displayInfo.Color.A > 0 && displayInfo.Color.A < 255;
        }

        public void Synchronize()
        {
            var nodeDisplayInfo = m_node.DisplayInfo;
            if (m_node is StockNode stock)
            {
                var stockDisplayInfo = stock.InitialStockDisplayInfo;
                var targetDisplayInfo = stock.TargetDisplayInfo;

                // A stock is hidden only when the node, initial stock and target displays are all
                // hidden, and any one transparent display makes it Transparent, e.g. a hidden node
                // with a half-transparent target.
                if (IsHidden(nodeDisplayInfo) && IsHidden(stockDisplayInfo) && IsHidden(targetDisplayInfo))
                {
                    m_visibility = ComponentVisibility.Hide;
                }
                else if (IsTransparent(nodeDisplayInfo) || IsTransparent(stockDisplayInfo) || IsTransparent(targetDisplayInfo))
                {
                    m_visibility = ComponentVisibility.Transparent;
                }
                else
                {
                    m_visibility = ComponentVisibility.Show;
                }
                return;
            }

            // Other nodes use only their own display info.
            if (IsHidden(nodeDisplayInfo))
            {
                m_visibility = ComponentVisibility.Hide;
            } 
            else if (IsTransparent(nodeDisplayInfo))
            {
                m_visibility = ComponentVisibility.Transparent;
            }
            else 
            {
                m_visibility = ComponentVisibility.Show;
            }
        }
    }
}
