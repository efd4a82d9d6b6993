/*
 * Tags CNCSim machine nodes by writing marker strings into their CustomData field, and reads those
 * tags back to sort nodes into fixture, workpiece, tail stock, stock or plain machine parts.
 * Builds the simulator's node tree from a MachineTree with a ConverterNodeVisitor, then preloads
 * the NodeCache. Applies display attributes, highlight colors and stock color schemes to the
 * created nodes. Answers kinematic questions during simulation: jaw clamping, fixture bounds,
 * shortest-path rotation jumps and spindle direction reports. Can also dump the engine tree and
 * its collision pairs as XML.
 */
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util.Extensions;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using StockNode = MeldeRix.CNCSim.StockNode;
using TransformationNode = MeldeRix.CNCSim.TransformationNode;
using AxisNode = MeldeRix.CNCSim.AxisNode;
using RotationAxisNode = MeldeRix.CNCSim.RotationAxisNode;
using GeometryNode = MeldeRix.CNCSim.GeometryNode;
using ToolNode = MeldeRix.CNCSim.ToolNode;

namespace MeldeRix.Util
{
    ///<summary>
    ///A static utility class that is specialized for helping out with
    ///common operations on CNCSim nodes and etc..
    ///</summary>
    public static class CNCSimNodeUtils
    {

        /// <summary>
        /// These strings are tags kept in a node's single CustomData field. Each Set method
        /// overwrites that field, so a node holds at most one tag at a time. SetStockId writes into
        /// the same field on stock nodes. The Is checks compare the whole string exactly, and most
        /// of them also test the node type, so a matching tag on a node of the wrong type still
        /// reads as false.
        /// </summary>
        public const String BAR_FEED_TRANSLATION_NODE = "barFeedTranslationNode";
        public const String FIXTURE_NODE = "fixture";
        public const String TAIL_STOCK_NODE = "tailStock";
        public const String WORKPIECE_NODE = "workpiece";
        public const String WORKPIECE_TRANSFORM_NODE = "workpiece_transform";
        public const String HEAD_NODE = "head";
        public const String CLAMP_NODE = "clamp";
        public const String MAGAZINE_NODE = "magazine";
        public const String DUMMY_NODE = "dummy";
        public const String NO_MESH = "noMesh";

        public static void SetIsBarFeedTranslationNode(AxisNode node)
        {
            node.CustomData = BAR_FEED_TRANSLATION_NODE;
        }

        /// <summary>
        /// The type test runs first. A node that is not an AxisNode returns false even when its
        /// CustomData holds this tag.
        /// </summary>
        public static bool IsBarFeedTranslationNode(this MachineItemNode node)
        {
            return node is AxisNode && node.CustomData == BAR_FEED_TRANSLATION_NODE;
        }

        public static bool IsFixtureNode(this MachineItemNode node)
        {
            return node is MachineGeometryNode && node.CustomData == FIXTURE_NODE;
        }

        public static void SetIsFixtureNode(MachineGeometryNode node)
        {
            node.CustomData = FIXTURE_NODE;
        }

        /// <summary>
        /// The setter below accepts any MachineItemNode, but this check also requires a
        /// MachineGeometryNode. A tail stock tag on any other node type therefore reads as false
        /// here.
        /// </summary>
        public static bool IsTailStockNode(MachineItemNode node)
        {
            return node is MachineGeometryNode && node.CustomData == TAIL_STOCK_NODE;
        }

        public static bool IsTailStockNode(MachineGeometryNode node)
        {
           // The cast makes overload resolution pick the MachineItemNode version. Without it this
           // call would bind to itself and recurse without end.
           return IsTailStockNode((MachineItemNode)node);
        }
       

        public static void SetIsTailStockNode(MachineItemNode node)
        {
            node.CustomData = TAIL_STOCK_NODE;
        }

        public static bool IsWorkpieceNode(this MachineItemNode node)
        {
            return node is MachineGeometryNode && node.CustomData == WORKPIECE_NODE;
        }

        public static void SetIsWorkpieceNode(this MachineGeometryNode node)
        {
            node.CustomData = WORKPIECE_NODE;
        }

        public static bool IsWorkpieceTransformNode(this MachineItemNode node)
        {
            return node is TransformationNode && node.CustomData == WORKPIECE_TRANSFORM_NODE;
        }

        /// <summary>
        /// This overload skips the type test because the parameter is already a TransformationNode,
        /// so only the tag is compared.
        /// </summary>
        public static bool IsWorkpieceTransformNode(this TransformationNode node)
        {
            return node.CustomData == WORKPIECE_TRANSFORM_NODE;
        }

        public static void SetIsWorkpieceTransformNode(TransformationNode node)
        {
            node.CustomData = WORKPIECE_TRANSFORM_NODE;
        }

        public static bool IsHeadNode(MachineItemNode node)
        {
            // Unlike most checks here, this one compares only the tag and tests no node type.
            return node.CustomData == HEAD_NODE;
        }

        public static void SetIsHeadNode(MachineItemNode node)
        {
            node.CustomData = HEAD_NODE;
        }

        public static void SetIsMagazineNode(MachineItemNode node)
        {
            node.CustomData = MAGAZINE_NODE;
        }

        public static bool IsMachineHousingNode(this MachineItemNode node)
        {
            // Housing parts are found by the "mh_" name prefix instead of the CustomData tag, so
            // this check is independent of any tag the node carries.
            return node is MachineGeometryNode && node.Name.StartsWith("mh_");
        }

        public static bool IsMachineNode(MachineItemNode node)
        {
            // Every geometry node that is not a fixture or a workpiece counts as machine,
            // including tail stock and housing parts. A non-geometry node is never a machine node.
            return node is MachineGeometryNode && !(IsFixtureNode(node) || IsWorkpieceNode(node));
        }

        public static void SetStockId(StockNode stockNode, StockId? id)
        {
            // A null id is stored as an empty string. Any tag the stock node held before is
            // replaced.
            stockNode.CustomData = id?.ToString() ?? "";
        }

        public static StockId GetStockId(StockNode stockNode)
        {
            // Parses the same CustomData string that SetStockId wrote.
            return StockId.FromString(stockNode.CustomData);
        }

        public static void SetIsDummyNode(MachineItemNode node)
        {
            node.CustomData = DUMMY_NODE;
        }

        public static bool GetIsDummyNode(MachineItemNode node)
        {
            return node.CustomData == DUMMY_NODE;
        }

        ///<summary>
        ///Goes up in the hierarchy from the given node and returns the first TransformationNode that is a workpiece transform node.
        ///</summary>
        public static TransformationNode FindWorkpieceTransformNode(this MachineItemNode node)
        {
            // Walks up the parent chain and stops at the first TransformationNode whose tag is
            // workpiece_transform.
            return node.FindFirstAbove<TransformationNode>(IsWorkpieceTransformNode);
        }

        #region update of machine state

        public static IEnumerable<AxisValue> ConvertAxisValues(Simulator simulator, IEnumerable<AxisValuePair> axisValues)
        {
            // This query is deferred, so each enumeration looks the ids up in the simulator again
            // and converts them at that moment.
            return from axisValue in axisValues select ConvertAxisValue(simulator, axisValue);
        }

        public static AxisValue ConvertAxisValue(Simulator simulator, AxisValuePair axisValue)
        {
            // The node found by id is cast to AxisNode, so an id that maps to a non-axis node
            // throws InvalidCastException. Only the axis name and value go into the result.
            return new AxisValue(((AxisNode) simulator.GetNodeById(axisValue.Id)).Name, axisValue.Value);
        }

        public static void InterpolateAxisValues(IEnumerable<AxisValuePair> initialValues, IEnumerable<AxisValuePair> targetValues, float factor, out AxisValuePair[] interpolatedValues)
        {
            // Count() walks both sequences. Lists of different lengths are rejected before any
            // value is computed.
            if (initialValues.Count() != targetValues.Count())
                throw new ArgumentException();
            // The comparisons are negated so that NaN, which fails both of them, is rejected along
            // with values below 0 or above 1.
            if (!(factor >= 0) || !(factor <= 1))
                throw new ArgumentOutOfRangeException("factor");
            // Zip pairs entries by position, so both lists must give the axes in the same order.
            // Example: initial (X, 10) and target (X, 30) with factor 0.25 give 10 + 0.25 * (30 -
            // 10) = 15.
            interpolatedValues = (from pair in initialValues.Zip<AxisValuePair, AxisValuePair, AxisValuePair>(targetValues, (initial, target) =>
            {
                // This check runs lazily while ToArray materializes the result. A mismatched id at
                // any position throws before interpolatedValues is assigned.
                if (initial.Id != target.Id)
                    throw new ArgumentException();
                return new AxisValuePair(
                   initial.Id, initial.Value + factor * (target.Value - initial.Value));
            })
            select pair).ToArray<AxisValuePair>();
        }
        #endregion

        #region CNCSim

        ///<summary>
        ///Initializes the machine in a simulator from the machine tree and preloads the NodeCache.
        ///Every node of the machine tree is converted with a ConverterNodeVisitor into a CNCSim node,
        ///and the created nodes are attached to their parents recursively.
        ///</summary>
        public static void InitializeMachine(Simulator simulator, NodeCache nodeCache, MachineTree machineTree, bool iofFlavour, bool isKinematicsOnly, bool includeMagazine, CNCSimNodeTags nodeMap = null)
        {
            RootNode node = machineTree.Root;
            // A single visitor converts the whole tree. After each AcceptVisitor call its created
            // node must be read before the next visit replaces it.
            ConverterNodeVisitor converterNodeVisitor
               = new ConverterNodeVisitor(
                  simulator.NodeFactory, iofFlavour) { IsKinematicsOnly = isKinematicsOnly };
            node.AcceptVisitor(converterNodeVisitor);
            MachineItemNode cncsimNode = converterNodeVisitor.GetCreatedMachineItemNode();

            // The as-cast leaves MachineDefinition null if the converted root is not a
            // MachineDefinitionNode.
            simulator.MachineDefinition = cncsimNode as MachineDefinitionNode;

            // The optional nodeMap records, for every created CNCSim node id, the source node it
            // was converted from.
            nodeMap?.Add(cncsimNode.Id, node);

            AddChildren(cncsimNode, node, converterNodeVisitor, includeMagazine, nodeMap);

            // Preloading runs only after the whole tree has been built and attached, so the cache
            // sees every node.
            nodeCache.Preload();
        }

        /// <summary>
        /// Converts the children of the source node depth-first and mirrors the source hierarchy
        /// under cncsimParent.
        /// </summary>
        static void AddChildren(MachineItemNode cncsimParent, Node parent, ConverterNodeVisitor visitor, bool includeMagazine, CNCSimNodeTags nodeMap)
        {
            foreach (Node child in parent.Children)
            {
                // A magazine node, together with its whole subtree, is skipped unless
                // includeMagazine is set.
                if (!(child is MagazineNode) || includeMagazine)
                {
                    child.AcceptVisitor(visitor);
                    MachineItemNode node = visitor.GetCreatedMachineItemNode();
                    // An included magazine node is not given cncsimParent as its parent. Its own
                    // children are still attached to it by the recursive call below.
                    if (!(child is MagazineNode))
                        node.Parent = cncsimParent;

                    nodeMap?.Add(node.Id, child);

                    AddChildren(node, child, visitor, includeMagazine, nodeMap);
                }
            }
        }

        /// <summary>
        /// Maps a visibility mode, a color and an opacity factor onto the display info.
        /// Reflectivity survives only when textures are on.
        /// </summary>
        private static void UpdateGeometryDisplayInfo(GeometryDisplayInfo displayInfo, ComponentVisibility visibility, Color color, float alpha, bool useTexture, float reflectivity)
        {
            if (useTexture)
            {
                displayInfo.Reflectivity = reflectivity;
            }
            else
            {
                // With textures off, reflectivity is forced to 0 whatever value was passed in.
                displayInfo.Reflectivity = 0;
            }

            switch (visibility)
            {
                case ComponentVisibility.Hide:
                    displayInfo.Visibility = false;
                    // A hidden part keeps its RGB but gets alpha 0.
                    displayInfo.Color = Color.FromArgb(0, color);

                    break;
                case ComponentVisibility.Transparent:
                    displayInfo.Visibility = true;
                    // Alpha scales the color's own alpha. Example: alpha 0.5 and color.A 255 give
                    // (int)127.5 = 127. Color.FromArgb accepts only 0 to 255, so alpha must stay
                    // within 0 to 1 for an opaque color.
                    displayInfo.Color = Color.FromArgb((int) (alpha * color.A), color);

                    break;
                case ComponentVisibility.Show:
                    displayInfo.Visibility = true;
                    displayInfo.Color = color;

                    break;
                default:
                    // Any enum value outside the three handled modes throws.
                    throw new ArgumentException("visibility");
            }
        }

        /// <summary>
        /// Returns false and a null color only for None. Every other handled status returns true
        /// with a color, and an unhandled status throws.
        /// </summary>
        public static bool GetHighlightColor(NodeHighlightStatus status, out Color? highlightColor)
        {
            switch (status)
            {
                case NodeHighlightStatus.None:
                    highlightColor = null;
                    return false;
                case NodeHighlightStatus.Highlighted:
                    highlightColor = Color.FromArgb(0, 255, 0);
                    break;
                // Collision part A statuses use the red channel and part B statuses use the blue
                // channel. The Light variants use the full channel value 255, the others 128.
                case NodeHighlightStatus.HighlightedAsCollisionPartA:
                    highlightColor = Color.FromArgb(128, 0, 0);
                    break;
                case NodeHighlightStatus.HighlightedAsCollisionPartALight:
                    highlightColor = Color.FromArgb(255, 0, 0);
                    break;
                case NodeHighlightStatus.HighlightedAsCollisionPartB:
                    highlightColor = Color.FromArgb(0, 0, 128);
                    break;
                case NodeHighlightStatus.HighlightedAsCollisionPartBLight:
                    highlightColor = Color.FromArgb(0, 0, 255);
                    break;
                default:
                    throw new NotImplementedException("highlight status not handled");
            }
            return true;
        }

        public static void ApplyNodeDisplayAttributes(Simulator simulator, String nodeId, INodeDisplayAttributes attributes, ISimStreamParameterAdapter parameters)
        {
            // nodeId is matched as a node name. Every node with that name gets the same
            // attributes.
            foreach (var node in simulator.GetNodesByName(nodeId))
            {
                // The stock branch is tested first, so a node that could match more than one
                // branch is styled as stock.
                if (attributes is IStockNodeDisplayAttributes && node is StockNode)
                {
                    StockNode stockNode = (StockNode) node;
                    IStockNodeDisplayAttributes stockAttributes = (IStockNodeDisplayAttributes) attributes;
                    var stockGeometryDisplayInfo = stockNode.DisplayInfo;
                    var initialStockGeometryDisplayInfo = stockNode.InitialStockDisplayInfo;

                    // ShouldUseReceivedColors chooses between the colors and opacities carried by
                    // the attributes and those from the parameters. Visibility always comes from
                    // the attributes, and texture settings always come from the parameters.
                    if (parameters.ShouldUseReceivedColors())
                    {
                        UpdateGeometryDisplayInfo(stockGeometryDisplayInfo, stockAttributes.Visibility, stockAttributes.ColorValue.CastToDrawing(), stockAttributes.Opacity, parameters.GetStockTextureVisibility(), parameters.GetStockTextureReflectivity());
                        // The initial stock has its own display info, styled with the
                        // initial-stock visibility, color and opacity.
                        UpdateGeometryDisplayInfo(initialStockGeometryDisplayInfo, stockAttributes.InitialStockVisibility, stockAttributes.InitialStockColorValue.CastToDrawing(), stockAttributes.InitialStockOpacity, parameters.GetStockTextureVisibility(), parameters.GetStockTextureReflectivity());
                    }
                    else
                    {
                        UpdateGeometryDisplayInfo(stockGeometryDisplayInfo, stockAttributes.Visibility, parameters.GetStockColor(), parameters.GetStockAlpha(), parameters.GetStockTextureVisibility(), parameters.GetStockTextureReflectivity());
                        UpdateGeometryDisplayInfo(initialStockGeometryDisplayInfo, stockAttributes.InitialStockVisibility, parameters.GetInitialStockColor(), parameters.GetInitialStockAlpha(), parameters.GetStockTextureVisibility(), parameters.GetStockTextureReflectivity());
                    }
                }
                else if (attributes is IGeometryNodeDisplayAttributes && node is GeometryNode)
                {
                    GeometryNode geometryNode = (GeometryNode) node;
                    IGeometryNodeDisplayAttributes geometryAttributes = (IGeometryNodeDisplayAttributes) attributes;
                    var geometryDisplayInfo = geometryNode.DisplayInfo;

                    // When an STL compare mesh is set, workpiece geometry is shown or hidden only
                    // by the GetShowStockCompareStl parameter. The visibility from the attributes
                    // is ignored in that case.
                    if (parameters.IsSTLCompareMeshSet() && IsWorkpieceNode(geometryNode))
                    {
                        var visibility = parameters.GetShowStockCompareStl()
                           ? ComponentVisibility.Show
                           : ComponentVisibility.Hide;
                        UpdateGeometryDisplayInfo(geometryDisplayInfo, visibility
                            , geometryAttributes.ColorValue.CastToDrawing()
                            , geometryAttributes.Opacity
                            , parameters.GetWorkpieceTextureVisibility()
                            , parameters.GetWorkpieceTextureReflectivity());
                    }
                    else
                    {
                        // Only workpiece geometry can get a texture. Fixtures and machine parts
                        // keep setTexture false, so their reflectivity is written as 0.
                        bool setTexture = false;
                        Color diagramColor;
                        float diagramAlpha;

                        if (IsWorkpieceNode(node))
                        {
                            diagramColor = parameters.GetWorkpieceColor();
                            diagramAlpha = parameters.GetWorkpieceAlpha();
                            setTexture = parameters.GetWorkpieceTextureVisibility();
                        }
                        else if (IsFixtureNode(node))
                        {
                            diagramColor = parameters.GetFixtureColor();
                            diagramAlpha = parameters.GetFixtureAlpha();
                        }
                        else
                        {
                            // Machine geometry keeps its received color even on the parameter
                            // path. Only its alpha comes from the parameters.
                            diagramColor = geometryAttributes.ColorValue.CastToDrawing();
                            diagramAlpha = parameters.GetMachineAlpha();
                        }

                        if (parameters.ShouldUseReceivedColors())
                        {
                            // On this path diagramColor and diagramAlpha are ignored, and the
                            // received color and opacity are used for every geometry kind.
                            UpdateGeometryDisplayInfo(geometryDisplayInfo, geometryAttributes.Visibility
                                , geometryAttributes.ColorValue.CastToDrawing()
                                , geometryAttributes.Opacity
                                , setTexture, parameters.GetWorkpieceTextureReflectivity());
                        }
                        else
                        {
                            UpdateGeometryDisplayInfo(geometryDisplayInfo, geometryAttributes.Visibility
                                , diagramColor
                                , diagramAlpha
                                , setTexture, parameters.GetWorkpieceTextureReflectivity());
                        }
                    }
                }
                else if (attributes is IToolNodeDisplayAttributes && node is ToolNode)
                {
                    ToolNode toolNode = (ToolNode) node;
                    IToolNodeDisplayAttributes toolAttributes = (IToolNodeDisplayAttributes) attributes;
                    // A tool node without a tool gets no color update at all. ShowEdges below is
                    // still applied to it if it is a GeometryNode.
                    if (toolNode.GetTool() != null)
                    {
                        var geometryInfo = toolNode.DisplayInfo;
                        bool isTurningTool = toolNode.GetTool().Usage == SimulationTool.UsageType.Turning;
                        // Each tool part uses the received visibility when its parameter flag is
                        // on, and Hide when it is off. Turning tools read the turning-holder and
                        // inserter flags in place of the holder and flute flags. The int casts
                        // only round-trip the enum.
                        ComponentVisibility holderVis = (ComponentVisibility) (((isTurningTool ? parameters.GetHolderTurningVis() : parameters.GetHolderVis()) ? (int) toolAttributes.Visibility : (int) ComponentVisibility.Hide));
                        ComponentVisibility arborVis = (ComponentVisibility) (parameters.GetArborVis() ? (int) toolAttributes.Visibility : (int) ComponentVisibility.Hide);
                        ComponentVisibility shaftVis = (ComponentVisibility) (parameters.GetShaftVis() ? (int) toolAttributes.Visibility : (int) ComponentVisibility.Hide);
                        ComponentVisibility fluteVis = (ComponentVisibility) (((isTurningTool ? parameters.GetInserterVis() : parameters.GetFluteVis()) ? (int) toolAttributes.Visibility : (int) ComponentVisibility.Hide));
                        // Only milling tools can get a texture, and their reflectivity comes from
                        // the parameters.
                        var useTexture = !isTurningTool && parameters.GetMillingTextureVisibility();
                        var reflectivity = !isTurningTool ? parameters.GetMillingTextureReflectivity() : 0.1f;
                        if (parameters.ShouldUseReceivedColors())
                        {
                            UpdateGeometryDisplayInfo(geometryInfo.HolderDisplayInfo, holderVis, toolAttributes.HolderColor.CastToDrawing(), toolAttributes.Opacity, useTexture, reflectivity);
                            UpdateGeometryDisplayInfo(geometryInfo.ArborDisplayInfo, arborVis, toolAttributes.ArborColor.CastToDrawing(), toolAttributes.Opacity, useTexture, reflectivity);
                            UpdateGeometryDisplayInfo(geometryInfo.ShaftDisplayInfo, shaftVis, toolAttributes.NonCuttingPartColor.CastToDrawing(), toolAttributes.Opacity, useTexture, reflectivity);
                            UpdateGeometryDisplayInfo(geometryInfo.FluteDisplayInfo, fluteVis, toolAttributes.CuttingPartColor.CastToDrawing(), toolAttributes.Opacity, useTexture, reflectivity);
                        }
                        else
                        {
                            // A single alpha, picked by tool kind, is shared by all four parts.
                            var alpha = isTurningTool ? parameters.GetLatheToolAlpha() : parameters.GetMillingToolAlpha();
                            UpdateGeometryDisplayInfo(geometryInfo.HolderDisplayInfo, holderVis, isTurningTool ? parameters.GetLatheHolderColor() : parameters.GetMillingHolderColor(), alpha, useTexture, reflectivity);
                            // Turning tools get a fixed black arbor and shaft on the parameter
                            // path.
                            UpdateGeometryDisplayInfo(geometryInfo.ArborDisplayInfo, arborVis, isTurningTool ? Color.Black : parameters.GetMillingArborColor(), alpha, useTexture, reflectivity);
                            UpdateGeometryDisplayInfo(geometryInfo.ShaftDisplayInfo, shaftVis, isTurningTool ? Color.Black : parameters.GetMillingShaftColor(), alpha, useTexture, reflectivity);
                            UpdateGeometryDisplayInfo(geometryInfo.FluteDisplayInfo, fluteVis, isTurningTool ? parameters.GetLatheInserterColor() : parameters.GetMillingFluteColor(), alpha, useTexture, reflectivity);
                        }

                        // This block runs after the color pass and overwrites holder and flute
                        // colors for tools whose part meshes are overridden. It always uses the
                        // received opacity, even when parameter colors were chosen above.
                        if (UbvsIniParams.Highlight_3DVisualTools)
                        {
                            if (toolNode.GetTool().GetPartMeshOverride(ToolPartType.Holder) != null)
                            {
                                UpdateGeometryDisplayInfo(geometryInfo.HolderDisplayInfo, holderVis, Color.Aqua, toolAttributes.Opacity, useTexture, reflectivity);
                            }

                            if (toolNode.GetTool().GetPartMeshOverride(ToolPartType.Flute) != null)
                            {
                                UpdateGeometryDisplayInfo(geometryInfo.FluteDisplayInfo, fluteVis, Color.SaddleBrown, toolAttributes.Opacity, useTexture, reflectivity);
                            }
                        }
                    }
                }

                // Edge display is set on every named GeometryNode, even when no branch above
                // matched its attributes.
                if (node is GeometryNode)
                {
                    ((GeometryNode) node).DisplayInfo.ShowEdges = parameters.GetShowEdges();
                }
            }
        }
        #endregion

        #region cncsimvisualization
        //this must be called after updating the cnc visualization simulation with the
        //machine state
        public static bool UpdateNodeHighlighting(MachineTreeViewModel vm, NodeHighlightStatus highlightStatus, GeometryNode node)
        {
            // Without override display info for the node, nothing changes and false is returned.
            // In every other case the method returns true.
            OverrideGeometryDisplayInfo overrideDisplayInfo = vm.GetOverrideDisplayInfo(node);

            if (overrideDisplayInfo == null)
                return false;

            Color? highlightColor;
            bool shouldHighlight = GetHighlightColor(highlightStatus, out highlightColor);

            if (shouldHighlight)
            {

                // The highlight color goes into the override with Alpha set to 1.
                overrideDisplayInfo.Color = new OverrideColor() { Alpha = 1, Rgb = highlightColor };

            }
            else
            {

                // A default-constructed override color replaces any earlier highlight.
                overrideDisplayInfo.Color = new OverrideColor();
            }

            return true;
        }
        #endregion

        #region level1 reuse of code

        /// <summary>
        /// Checks whether the transformation node above the jaw is a direct child of the stock's workpiece transform node.
        /// </summary>
        public static bool IsJawClampingStock(NodeCache nodeCache, string jawName, StockNode stockNode)
        {
            // The jaw's nearest TransformationNode ancestor is compared with the stock's workpiece
            // transform node. The jaw name must resolve in the cache.
            var jawParent = nodeCache.GetNodeByName(jawName).FindFirstAbove<TransformationNode>();
            var stockParent = FindWorkpieceTransformNode(stockNode);
            if(stockParent is not null)
            {
                foreach (var child in stockParent.Children)
                {
                    // Ids are compared only against direct children of the workpiece transform. A
                    // jaw sitting deeper in the subtree does not count.
                    if (jawParent.Id == child.Id)
                        return true;
                }
            }
            return false;
        }

        public static bool IsJawClampingTouchingStock(NodeCache nodeCache, string jawName, IOFStock stock, out string workpieceTransfNodeName)
        {
            // The fixture box comes from the workpiece transform above the jaw, so it covers every
            // fixture under that transform, not only this jaw.
            var workpieceTransfNode = FindWorkpieceTransformNode(nodeCache.GetNodeByName(jawName));
            var fixtureBBox = CNCSimNodeUtils.GetFixtureBoundingBox(workpieceTransfNode);
            if (stock.IsEmpty == false)
            {
                // The local box is refreshed before the global box is read, so the test uses the
                // stock's current bounds.
                stock.Node.RefreshLocalBoundingBox();
                BoundingBoxf stockBoundingBox = stock.Node.GetGlobalBoundingBox();
                // Returns true as soon as the stock's global box intersects the fixture box, and
                // hands back the workpiece transform node's name.
                if (stockBoundingBox != null && stockBoundingBox.IsIntersecting(fixtureBBox))
                {
                    workpieceTransfNodeName = workpieceTransfNode.Name;
                    return true;
                }
            }
            // On false the out name is always null, including when the stock is empty.
            workpieceTransfNodeName = null;
            return false;
        }

        public static BoundingBoxf GetFixtureBoundingBox(this MachineItemNode node)
        {
            // A node that is itself a workpiece transform is used directly. Any other node
            // searches upward for one.
            TransformationNode workpieceTransformNode = IsWorkpieceTransformNode(node) ? (TransformationNode)node : FindWorkpieceTransformNode(node);
            // Collects every fixture-tagged geometry node below the workpiece transform,
            // depth-first.
            List<MachineGeometryNode> fixtureNodes = workpieceTransformNode.FindAllBelow<MachineGeometryNode>(SubtreeSearchType.DEPTH_FIRST, IsFixtureNode);

            BoundingBoxCalculator bbCalc = new BoundingBoxCalculator();
            foreach (var fixtureNode in fixtureNodes)
            {
                // The result is the union of the fixtures' global boxes, so it is expressed in
                // world coordinates.
                bbCalc.Add(fixtureNode.GetGlobalBoundingBox());
            }

            return bbCalc.BoundingBox;
        }

        public static Vectorf GetCloneDirection(StockNode source, StockNode target)
        {
            // Both local boxes are refreshed before their centers are read.
            source.RefreshLocalBoundingBox();
            var sourceBox = source.GetLocalBoundingBox();
            
            target.RefreshLocalBoundingBox();
            var targetBox = target.GetLocalBoundingBox();

            // The result points from the target's center to the source's center. Example: source
            // center (10, 0, 0) and target center (4, 0, 0) give (6, 0, 0).
            return sourceBox.Center - targetBox.Center;
        }

        public static MachinePart ConvertToMachinePart(this MachineItemNode node)
        {
            // Stock and tool nodes are tested before the general geometry case, so they are never
            // reported as machine parts.
            if (node is StockNode)
                return MachinePart.Stock;
            if (node is ToolNode)
                return MachinePart.Tool;
            if (node is MachineGeometryNode)
            {
                // Fixture, workpiece and tail stock are separate tags in CustomData, so at most
                // one of these tests can match. A geometry node with none of them is a machine
                // part.
                if (IsFixtureNode(node))
                    return MachinePart.Fixture;
                if (IsWorkpieceNode(node))
                    return MachinePart.Workpiece;
                if (IsTailStockNode(node))
                    return MachinePart.TailStock;
                return MachinePart.Machine;
            }
            // A node that is neither stock, tool nor geometry has no machine part and throws.
            throw new ArgumentException("Unknown machine part.");
        }

        #endregion


        /// <summary>
        /// Appends the stockNode with the corresponding color scheme.
        /// </summary>
        public static void SetColorScheme(StockNode node, ISimStreamParameterAdapter parameters, IOperationList<IOperation<IMove>, IMove> operations)
        {
            // The scheme's draw mode decides how stock color is set. A mode not listed below
            // leaves the node unchanged.
            var colorScheme = parameters.GetStockColorScheme();

            switch (colorScheme.DrawMode)
            {
                case WorkpieceDrawMode.FromTool:
                {
                    Dictionary<int, System.Drawing.Color> dict = new Dictionary<int, System.Drawing.Color>();

                    foreach (var color in colorScheme.Colors)
                    {
                        // Keys are the scheme's first items cast to int. A duplicate key keeps the
                        // later color.
                        dict[(int)color.Item1] = color.Item2;
                    }

                    node.ColorMode = ColorMode.CustomOperation;
                    node.AdjustCustomColorScheme(dict);
                    break;
                }
                case WorkpieceDrawMode.ByOperation:
                {
                    // Keys are operation indices, not tool ids. An operation without a tool gets
                    // no entry.
                    Dictionary<int, System.Drawing.Color> dict = new System.Collections.Generic.Dictionary<int, System.Drawing.Color>();
                    for (int i = 0; i < operations.Count; ++i)
                    {
                        IOperation<IMove> operation = operations[i];
                        if (operation.Tool != null)
                        {
                            int toolId = operation.Tool.Value.ToolId;
                            // Colors[0] requires a non-empty scheme whenever any operation has a
                            // tool. Example: scheme [(3, red), (7, blue)] with op 0 on tool 7, op
                            // 1 without a tool and op 2 on tool 5 yields {0: blue, 2: red}.
                            Color color = colorScheme.Colors[0].Item2; //Default to the first color of the scheme.
                            foreach (var col in colorScheme.Colors)
                            {
                                if (col.Item1 == toolId)
                                {
                                    color = col.Item2;
                                    break;
                                }
                            }
                            
                            dict[i] = color;
                        }
                    }

                    node.ColorMode = ColorMode.CustomOperation;
                    node.AdjustCustomColorScheme(dict);
                    break;
                }
                case WorkpieceDrawMode.Deviation:
                {
                    float offset = parameters.GetDeviationOffset();

                    // Every deviation threshold is shifted by the offset. Example: a threshold of
                    // -0.1 with an offset of 0.05 becomes -0.05. The offset is stored on the node
                    // as well.
                    var scaledColors = (from x in colorScheme.Colors select new Pair<float, Color>(x.Item1 + offset, x.Item2)).ToList();

                    node.ColorMode = ColorMode.Deviation;
                    node.DeviationOffset = offset;
                    node.AdjustDeviationColorScheme(scaledColors);
                    break;
                }
                case WorkpieceDrawMode.NCColor:
                    // Only removed material is colored, using the scheme's first color. This mode
                    // also needs a non-empty scheme.
                    node.ColorMode = ColorMode.RemovedMaterialOnly;
                    node.RemovedMaterialColor = colorScheme.Colors[0].Item2;
                    break;
            }
        }

        public static void DumpEngine(Simulator simulator, TextWriter textWriter)
        {
            XmlDocument doc = new XmlDocument();
            var def = simulator.MachineDefinition;
            // The machine definition becomes the root element, and the whole node tree is nested
            // under it in child order.
            var defElement = CreateXmlElement(def, doc);
            doc.AppendChild(defElement);
            AppendChildren(def, defElement);

            var pairs = simulator.GetCollisionPairs();
            // Collision pairs go into a single CollisionPairs element that is appended after the
            // tree children of the root.
            var collisionPairs = doc.CreateElement("CollisionPairs");
            defElement.AppendChild(collisionPairs);
            foreach (var pair in pairs)
            {
                var pairElement = doc.CreateElement("NodePair");
                // Pairs are written by node name, even though the attributes are called NodeId1
                // and NodeId2.
                AppendAttribute("NodeId1", pair.First.Name, pairElement);
                AppendAttribute("NodeId2", pair.Second.Name, pairElement);
                collisionPairs.AppendChild(pairElement);
            }

            // The document is written to the caller's writer, and the writer stays open.
            doc.Save(textWriter);
        }

        static void AppendAttribute(string attrName, string attrValue, XmlElement element)
        {
            // Attributes are created through the element's owner document, which XmlDocument
            // requires before they can be attached.
            var xmlAttr = element.OwnerDocument.CreateAttribute(attrName);
            xmlAttr.Value = attrValue;
            element.Attributes.Append(xmlAttr);
        }

        static XmlElement CreateXmlElement(MachineItemNode node, XmlDocument doc)
        {
            // The element name is the node type's enum name, and a Name and an Id attribute are
            // always added.
            var element = doc.CreateElement(node.NodeType.ToString());

            AppendAttribute("Name", node.Name, element);
            AppendAttribute("Id", string.Format("{0}", node.Id), element);

            if (node is MachineGeometryNode geomNode)
            {
                // Geometry nodes report only the number of meshes they hold.
                AppendAttribute("Meshes", string.Format("{0}", geomNode.GetMeshes().Count()), element);
            }

            if (node is TransformationNode transformNode)
            {
                var matrix = transformNode.LocalMatrix;
                AppendAttribute("LocalMatrix", matrix.ToString(), element);
            }

            if (node is AxisNode axisNode)
            {
                // Axis values are written with four decimals, so 12.5 becomes "12.5000". The
                // decimal separator follows the current culture.
                AppendAttribute("Value", string.Format("{0:F4}", axisNode.Value), element);
            }

            // Every node gets its global matrix, and transformation nodes also get their local
            // matrix above.
            AppendAttribute("GlobalMatrix", node.GlobalMatrix.ToString(), element);

            return element;
        }

        static void AppendChildren(MachineItemNode parentNode, XmlElement parentElement)
        {
            // Recurses depth-first so that nesting in the XML mirrors the node hierarchy.
            foreach (MachineItemNode child in parentNode.Children)
            {
                var childElement = CreateXmlElement(child, parentElement.OwnerDocument);
                parentElement.AppendChild(childElement);
                AppendChildren(child, childElement);
            }
        }

        /// <summary>
        /// Returns true when a shortest-path rotation axis of this move either fails the spindle
        /// and stock check or already sits at the target angle modulo 360, and its final value
        /// differs from the previous move's final value by more than 180.
        /// </summary>
        public static bool IsSpecialShortestPathCommandCaseWhenWeDoNotInterpolateMoves(this MachineMove move, MachineMove prevMove,
            MachineOperation operation, NodeCache nodeCache)
        {
            if (move.ShortestPathRotationCommands.Count > 0) 
            {
                foreach (var command in move.ShortestPathRotationCommands)
                {
                    foreach (var shortestPathAxisName in command.RotationAxis)
                    {
                        // Different problem categories:
                        // 1) If the shortest path is the axis is type where different length parts might be visible (such as C axis that is spinning spindle)
                        // 2) If the next spin axis move is "no move" command type to same axis value in 0-360, causing jump from e.g. 900 to 900-360*2.

                        if (IsSafeForLengthBasedToHaveInterpolationForShortestPathUsedOnAxis(shortestPathAxisName, operation, nodeCache) == false ||
                            IsSameAngleOnTheCircle(move, shortestPathAxisName, nodeCache))
                        {
                            // Both moves must have at least one segment, because Last() throws on
                            // an empty list. Only the final axis values of each move are compared.
                            var lastSegmentOfPrev = prevMove.Segments.Last();
                            var lastSegmentOfNext = move.Segments.Last();
                            foreach (var axisValueOfPrev in lastSegmentOfPrev.AxisValues)
                            {
                                if (axisValueOfPrev.Name == shortestPathAxisName)
                                {
                                    foreach (var axisValueOfNext in lastSegmentOfNext.AxisValues)
                                    {
                                        if (axisValueOfNext.Name == axisValueOfPrev.Name)
                                        {
                                            // Example: a previous value of 900 and a next value of
                                            // 180 differ by 720, which exceeds 180, so the move is
                                            // reported. A difference of 170 is not.
                                            if (System.Math.Abs(axisValueOfNext.Value - axisValueOfPrev.Value) > 180)
                                            {
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        private static bool IsToolJobTargetStockRevolvedNow(KeyValuePair<string, ToolJob> toolJob, NodeCache nodeCache)
        {
            // Returns false only when the job has a target stock whose nearest rotation axis above
            // is stopped. A job without a target counts as revolving.
            if (toolJob.Value.TargetStockId.HasValue) 
            {
                var rotAxisOfTarget = nodeCache.GetNodeByName(toolJob.Value.TargetStockId.Value).FindFirstAbove<RotationAxisNode>();
                if (rotAxisOfTarget.SpindleState == SpindleState.Stopped)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsSafeForLengthBasedToHaveInterpolationForShortestPathUsedOnAxis(string shortestPathAxisName,
            MachineOperation operation, NodeCache nodeCache) 
        {
            // The axis name must resolve to a RotationAxisNode, since the cast throws otherwise.
            var shortestPathAxis = (RotationAxisNode)nodeCache.GetAxisByName(shortestPathAxisName, true);
            // 1) If the axis is rotating that parts of the axis are visible on the stock, the length based error
            // will be visible if we interpolate and if tool job hits the stock.
            var stocksOnRotAxis = shortestPathAxis.FindAllBelow<StockNode>();
            // An axis with no stock below it always returns true.
            if (stocksOnRotAxis.Count > 0)
            {
                if (shortestPathAxis.SpindleState == SpindleState.Stopped)
                {
                    // Returns false only when the axis has stock below, is stopped, and at least
                    // one tool job targets a stock whose own spindle is stopped.
                    var areAllTargetStocksRevolving = operation.Tools.All(toolJob => IsToolJobTargetStockRevolvedNow(toolJob, nodeCache));
                    
                    if (!areAllTargetStocksRevolving)
                    {
                        // 2) If a tool targets a stock whose spindle is stopped, the tool sweeps over the stock.
                        return false;
                    }
                }
                // When the spindle is spinning, the amount of the stock being visible is naturally hiding the tiny difference
                // that is caused by shortest path commands. The spindle is most often spinning when when we have similar issue with
                // e.g. C axis move from 350 to 5 degrees in closed loop without 360 degree wrapping. Instead of blindly "just always"
                // omitting path interpolation to avoid these uncommon issues, we limit omitting interpolation to the known cases.
            }

            return true;
        }

        private static bool IsSameAngleOnTheCircle(MachineMove move, string shortestPathAxisName, NodeCache nodeCache) 
        {
            var shortestPathAxis = (RotationAxisNode)nodeCache.GetAxisByName(shortestPathAxisName, true);
            // Check if current angle is the same as modulo 360 deg and after completing the move, so we can compare safely...
            var axisValue = shortestPathAxis.Value;
            // The live axis value is wrapped into [0, 360) with a floor. Example: 900 becomes 180,
            // and -30 becomes -30 + 360 = 330.
            axisValue -= (float)(360 * System.Math.Floor(axisValue / 360));
            //and..
            var segment = move.Segments.Last();
            foreach (var axisValuePair in segment.AxisValues)
            {
                if (axisValuePair.Name == shortestPathAxisName)
                {
                    double axisValueTarget = axisValuePair.Value;
                    // The target from the move's last segment is wrapped the same way, so 540 and
                    // 180 compare as equal.
                    axisValueTarget -= 360 * System.Math.Floor(axisValueTarget / 360);
                    // The comparison uses the node's current value, so the result depends on the
                    // axis not yet holding the move's target value. The tolerance is 1e-5 degrees.
                    if (MathUtil.IsEq(axisValue, axisValueTarget, 1e-5f))
                    {
                        // 1) Visible path jumps are only possible if properly transformed part along the axis is visible.
                        // And only rotatig spindle shows properly such transforms. Otherwwise omitting move interpolation was the issue.
                        // The spindle state will restrict non-interpolation only when tot really needed.
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a List containing all the nodes of type MachineItemNode used for fixture chucking
        /// </summary>
        public static List<MachineItemNode> GetChuckJawsGeometrysNodesRelatedToUsedSimulationStock(this IOFStock stock)
        {
            List<MachineItemNode> nodes = new List<MachineItemNode>();
            
            // An unmounted stock always gives an empty list.
            if (stock.IsMounted)
            {
                var mcc = FindWorkpieceTransformNode(stock.Node);
                // Jaw candidates are all fixture-tagged geometry nodes under the stock's workpiece
                // transform.
                var jawGeomNodes = mcc.FindAllBelow<MachineGeometryNode>(SubtreeSearchType.DEPTH_FIRST, IsFixtureNode);                    
                foreach (var jawGeomNode in jawGeomNodes)
                {
                    // Fixtures with no translation axis above them are left out.
                    TranslationAxisNode jawTranslationNode = jawGeomNode.FindFirstAbove<TranslationAxisNode>();
                    if (jawTranslationNode != null)
                    {
                        var jawAxesBelow = jawTranslationNode.FindAllBelow<TranslationAxisNode>();
                        // A fixture is kept only when its nearest translation axis has no further
                        // translation axis below it.
                        if (jawAxesBelow.Count == 0) 
                        {
                            nodes.Add(jawGeomNode);
                        }
                    }
                }
            }
            return nodes;
        }

        /// <summary>
        /// Add jaws to 'match' ignored collision pairs:
        /// "It says that jaw (and all parent nodes of it until jaw workpiece, exclusive)
        /// is allowed to collide with simulation stock."
        /// </summary>
        public static void AddJawsAndStocksInIgnoredByCollChecking(List<PairAndKindOfIgnorance> ignoredCollisionPairs,
            IEnumerable<MachineItemNode> chuckJawsGeometrysNodes, IOFStock stock)
        {
            foreach (var jaw in chuckJawsGeometrysNodes)
            {
                // Only fixture-tagged nodes are added, and any other node in the input is skipped.
                if (IsFixtureNode(jaw))
                {
                    PairAndKindOfIgnorance pairKindIgnore = new PairAndKindOfIgnorance()
                    {
                        Kind = KindOfIgnorance.StartIgnore,
                        ObjectNameOne = jaw.Name,
                        ObjectNameTwo = stock.Node.Name,
                    };

                    bool isAlreadyIn = false;
                    foreach (var pkiExisting in ignoredCollisionPairs)
                    {
                        // A pair counts as present only when kind and both names match in this
                        // order. The same names in swapped order would still be added.
                        if (pairKindIgnore.Kind == pkiExisting.Kind
                            && pairKindIgnore.ObjectNameOne == pkiExisting.ObjectNameOne
                            && pairKindIgnore.ObjectNameTwo == pkiExisting.ObjectNameTwo)
                        {
                            isAlreadyIn = true;
                            break;
                        }
                    }

                    if (!isAlreadyIn)
                        ignoredCollisionPairs.Add(pairKindIgnore);
                }
            }
        }

        /// <summary>
        /// The returned dictionary maps the label of each reported tool to the name of the rotation axis node of its target stock.
        /// </summary>
        public static Dictionary<string, string> GetToolOrientationSesnsesReports(NodeCache nodeCache, MachineOperation operation, IEnumerable<IOFStock> stocks, IOFData IOFData)
        {
            Dictionary<string, string> toolOrientationsSesnses = new Dictionary<string, string>();
            // Each tool job is checked against every stock. A tool whose configuration disagrees
            // with the stock spindle's direction mode is reported.
            foreach (var tool in operation.Tools)
            {
                var toolWithMetaData = tool.Value.Tool;
                var toolName = tool.Key;
                // The tool name must resolve to a ToolNode, since the cast throws otherwise.
                var toolNode = (ToolNode)nodeCache.GetNodeByName(toolName);
                if (tool.Value.TargetStockId.HasValue)
                {
                    foreach (var stock in stocks)
                    {
                        // Reports are produced only for the job's target stock, and only when the
                        // tool is an active operation cutting tool with LatheCheckInsert set.
                        if (tool.Value.TargetStockId.Value == stock.Id.ToName()
                            && toolWithMetaData.ToolInfo.ActiveOperationCuttingTool
                            && toolWithMetaData.ToolInfo.LatheCheckInsert)
                        {
                            // The cutting part mesh is copied, so the transforms below do not move
                            // the tool's own mesh.
                            var mesh = new Meshf(toolNode.GetTool().CuttingPartMesh.Mesh);
                            
                            if (mesh.BoundingBox is not null)
                            {
                                // W_tool
                                Vectorf toolTip = new Vectorf(0, 0, 0);
                                // The tool node's origin is used as the tool tip and moved into
                                // world coordinates together with the mesh.
                                toolTip.TransformPoint(toolNode.GlobalMatrix);
                                mesh.Transform(toolNode.GlobalMatrix);

                                // R_W_wcs
                                TransformationMatrixManaged R_W_wcs = new TransformationMatrixManaged();
                                if (IOFData.WCSOffset is not null)
                                {
                                    // Rotations are collected by left-multiplication: the inverse
                                    // WCS rotation first, then the export rotation, then the
                                    // inverse stock-parent rotation. Only rotation parts are used,
                                    // so translations never enter this product.
                                    R_W_wcs = IOFData.WCSOffset.GetRotationPart().Inverted() * R_W_wcs;
                                }

                                // R_global_i_exportTransform
                                var streamStockPair = new ArmOrTurretStockPair(toolWithMetaData.StreamName, stock.Id.ToName());
                                // The export transform is looked up by the pair of stream name and
                                // stock name. When no entry exists, this step is skipped.
                                if (IOFData.ToolpathExportTransforms.TryGetValue(streamStockPair, out TransformationMatrixManaged R_global_i_exportTransform))
                                {
                                    R_W_wcs = R_global_i_exportTransform.GetRotationPart() * R_W_wcs;
                                }

                                // R_stock_parent_toolParams
                                var stockTransformNode = FindWorkpieceTransformNode(nodeCache.GetNodeByName(tool.Value.TargetStockId.Value));
                                TransformationMatrixManaged R_stock_parent = stockTransformNode.GlobalMatrix;
                                // A transform in the operation, keyed by the stock transform
                                // node's name, takes the place of that node's global matrix.
                                if (operation.Transforms.TryGetValue(stockTransformNode.Name, out TransformationMatrixManaged R_stock_parent_toolParams))
                                {
                                    R_stock_parent = R_stock_parent_toolParams.GetRotationPart();
                                }

                                R_W_wcs = R_stock_parent.Inverted().GetRotationPart() * R_W_wcs;
                                // Tip and mesh get the same rotation, so the side and height tests
                                // below compare them in one shared frame.
                                toolTip.TransformPoint(R_W_wcs);
                                mesh.Transform(R_W_wcs);

                                // Relevant rotation spin
                                var currentSpinState = stockTransformNode.FindFirstAbove<RotationAxisNode>().SpindleState;
                                // Counter-clockwise states are folded into their clockwise forms,
                                // so only plain spindle versus constant surface speed is compared
                                // later.
                                if (currentSpinState == SpindleState.ConstantSurfaceSpeedSpindleCounterClockwise)
                                {
                                    currentSpinState = SpindleState.ConstantSurfaceSpeedSpindleClockwise;
                                }
                                if (currentSpinState == SpindleState.SpindleCounterClockwise)
                                {
                                    currentSpinState = SpindleState.SpindleClockwise;
                                }
                                var stockRotationNode = stockTransformNode.FindFirstAbove<RotationAxisNode>();
                                if (currentSpinState == SpindleState.Stopped) 
                                {
                                    // A stopped spindle is always reported. Dictionary.Add throws
                                    // if two reported tools share a label.
                                    toolOrientationsSesnses.Add(toolWithMetaData.ToolInfo.ToolLabel, stockRotationNode.Name);
                                    continue;
                                }

                                // The tip's offset from the mesh center decides the cutting side.
                                // Example: tip X of 5 and center X of 2 give 3 * -1 = -3, which is
                                // below 0, so the tool cuts on the right.
                                var op = toolTip - mesh.BoundingBox.Center;
                                bool cutsOnLeftSide = true;
                                Vectorf lookingForinX = new Vectorf(-1, 0, 0);
                                if (op * lookingForinX < 0)
                                {
                                    cutsOnLeftSide = false;
                                }

                                var cuttingPartBoundingBoxCenter = GetBBoxForSide(mesh, cutsOnLeftSide).Center;
                                
                                // Direction of spinning
                                bool toolIsCounterClockwise = false;
                                Vectorf spinToolAroundD = stockRotationNode.Axis;

                                // For W_cutPTip we need rays, cuttingPartBoundingBoxCenter is not enough.
                                Vectorf lookingForInY = new Vectorf(0, 1, 0);
                                if (cuttingPartBoundingBoxCenter * lookingForInY < 0)
                                {
                                    // Three sign tests each flip the direction flag, so an even
                                    // number of flips cancels out. Example: a side center below Y
                                    // 0 plus a spindle axis with negative X leaves the flag false.
                                    toolIsCounterClockwise = !toolIsCounterClockwise;
                                }
                                var cuttingTipBBox = GetBBoxForTipSide(mesh, toolTip);
                                Vectorf lookingForInZ = new Vectorf(0, 0, 1);
                                var toolTipValue = toolTip * lookingForInZ;
                                // The flag flips when the part of the mesh near the tip lies lower
                                // in Z than the tip itself.
                                if (cuttingTipBBox.Center * lookingForInZ < toolTipValue)
                                {
                                    toolIsCounterClockwise = !toolIsCounterClockwise;
                                }

                                if ((new Vectorf(1, 0, 0)) * spinToolAroundD < 0)  
                                {
                                    toolIsCounterClockwise = !toolIsCounterClockwise;
                                }

                                // A counter-clockwise result expects SpindleClockwise, and any
                                // other result expects ConstantSurfaceSpeedSpindleClockwise. The
                                // tool is reported when the folded spindle state differs.
                                var sesnsOrientationSuggested = toolIsCounterClockwise ? SpindleState.SpindleClockwise : SpindleState.ConstantSurfaceSpeedSpindleClockwise;
                                if (currentSpinState != sesnsOrientationSuggested)
                                {
                                    toolOrientationsSesnses.Add(toolWithMetaData.ToolInfo.ToolLabel, stockRotationNode.Name);
                                }
                            }
                        }
                    }
                }
            }
            return toolOrientationsSesnses;
        }

        private static BoundingBoxf GetBBoxForSide(Meshf cuttingPartMesh, bool cutsOnLeftSide)
        {
            // Cuts the mesh box down to one end along X, then bounds the mesh vertices that fall
            // inside that slab.
            var fvec = cuttingPartMesh.BoundingBox.LowerLeft;
            var tvec = cuttingPartMesh.BoundingBox.UpperRight;
            
            float w = System.Math.Abs(tvec.X - fvec.X);
            if (cutsOnLeftSide)
            {
                // The slab keeps 20% of the width on the cutting side. Example: X from 0 to 10
                // gives w = 10, so the left side keeps 0 to 2 and the right side keeps 8 to 10.
                tvec.X -= (float)(w * 0.8);
            }
            else
            {
                fvec.X += (float)(w * 0.8);
            }
            var currentChoiceBBox = new BoundingBoxf(fvec, tvec);
            
            var bboxCalculator = new BoundingBoxCalculator();
            foreach (var vertex in cuttingPartMesh.Points)
            {
                if (currentChoiceBBox.Contains(vertex))
                {
                    bboxCalculator.Add(vertex);
                }
            }

            return bboxCalculator.BoundingBox;
        }

        private static BoundingBoxf GetBBoxForTipSide(Meshf cuttingPartMesh, Vectorf tip)
        {
            var bboxCalc = new BoundingBoxCalculator();
            // The search box starts as the single tip point.
            bboxCalc.Add(tip);
            var currentChoiceBBox = bboxCalc.BoundingBox;
            // The box grows by 1.01 times the mesh's Z extent. Example: DeltaZ 4 inflates it by
            // 4.04.
            currentChoiceBBox.Inflate(cuttingPartMesh.BoundingBox.DeltaZ + cuttingPartMesh.BoundingBox.DeltaZ*0.01f);
            
            var bboxCalculator = new BoundingBoxCalculator();
            foreach (var vertex in cuttingPartMesh.Points)
            {
                if (currentChoiceBBox.Contains(vertex))
                {
                    bboxCalculator.Add(vertex);
                }
            }

            // When no vertex falls near the tip, the whole cutting part box is returned instead.
            if (bboxCalculator.BoundingBox is null)
            {
                return cuttingPartMesh.BoundingBox;
            }

            return bboxCalculator.BoundingBox;
        }

        public static bool IsHavingStockInChildrens(this RotationAxisNode rotAxis)
        {
            // True if any StockNode lies anywhere below this rotation axis.
            return rotAxis.FindAllBelow<StockNode>().Any();
        }

        public static bool IsAxisHavingStockInChildrens(this AxisNode axis)
        {
            // Same test as above, for any axis type.
            return axis.FindAllBelow<StockNode>().Any();
        }

        /// <summary>
        /// Sets the cutting tolerance for the node provided, this is the level of resolution it should use
        /// when calculating cuts, eg. When milling with a ball end mill at 5mm depth we should determine how much
        /// of the material is removed from the material. The lower this number the higher precision is possible
        /// when determining how much material is removed and thus the more accurate the visualisation would be.
        /// 
        /// Sets the collision tolerance (also used for rapid moves) for the node provided, this is the level of resolution it should use
        /// when we're attempting to determine whether collisions are occuring in the stock. A smaller number
        /// results in a higher precision but longer time to perform the calculation.
        /// </summary>
        public static void SetStockTolerances(Simulator simulator, StockNode stockNode, float cuttingTolerance, float collisionTolerance)
        {
            stockNode.CuttingTolerance = cuttingTolerance;
            // The same collision tolerance is set for both normal and rapid moves.
            simulator.ExperimentalFeatures.SetCollisionTolerance(stockNode, collisionTolerance);
            simulator.ExperimentalFeatures.SetRapidCollisionTolerance(stockNode, collisionTolerance);
        }

        /// <summary>
        /// Helper struct used for defining a 2-*tuple*
        /// of two <see cref="MachineItemNode"/> objects,
        /// to provide methods for checking predicates
        /// against the nodes.
        /// </summary>
        public readonly struct NodePairChecker
        {
            /// <summary>
            /// The two nodes are fixed at construction and are never null-checked. A default
            /// instance holds two nulls.
            /// </summary>
            private readonly MachineItemNode node1, node2;
            public NodePairChecker(MachineItemNode node1, MachineItemNode node2)
            {
                this.node1 = node1;
                this.node2 = node2;
            }

            /// <summary>
            /// Checks if any node satisfies the predicate.
            /// </summary>
            public bool CheckAny(Func<MachineItemNode, bool> pred)
               => pred(node1) || pred(node2);

            /// <summary>
            /// Checks whether the nodes satisfy two predicates
            /// in any order.
            /// </summary>
            public bool CheckBoth(Func<MachineItemNode, bool> pred1, Func<MachineItemNode, bool> pred2)
               => (pred1(node1) && pred2(node2))
               || (pred1(node2) && pred2(node1));
        }
    }
}
