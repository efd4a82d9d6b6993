using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util.Extensions;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace MeldeRix.Util
{
    /// <summary>
    /// Puts data-provider colors and kinematic-tree meshes onto the stock, fixture and workpiece
    /// nodes of a machine tree, and copies meshes between nodes for cloning pairs. A stock is told
    /// apart by its Id: "stock" maps to LatheComponents.LeftStock and any other id maps to
    /// RightStock. SetDefaultMeshes gives every target a mesh, and ApplyCloning then overwrites the
    /// meshes of cloning targets. Calling ApplyCloning after SetDefaultMeshes therefore keeps the
    /// cloned meshes.
    /// </summary>
    public static class MachineTreeInteractor
    {
        public static void UpdateColors(MachineTree machineTree, DataProvider dataProvider)
        {
            foreach (var stockNode in machineTree.Root.FindAll<StockNode>())
            {
                // A stock node whose stock type is missing from the kinematics keeps its current
                // colors.
                var stockType = stockNode.Id == "stock" ? LatheComponents.LeftStock : LatheComponents.RightStock;
                if (dataProvider.Kinematics.Stocks.ContainsKey(stockType))
                {
                    // The same color goes into both Color and InitialStockColor.
                    stockNode.Color = dataProvider.StockAndFixtureColors.GetValueOrDefault(stockType);
                    stockNode.InitialStockColor = dataProvider.StockAndFixtureColors.GetValueOrDefault(stockType);
                }
            }
            foreach (var fixtureNode in machineTree.Root.FindAll<FixtureNode>())
            {
                // This check does not depend on the node, so all fixture nodes get the
                // mill-fixture color or all keep theirs.
                if (dataProvider.Kinematics.Fixtures.ContainsKey(LatheComponents.MillFixture))
                {
                    fixtureNode.Color = dataProvider.StockAndFixtureColors.GetValueOrDefault(LatheComponents.MillFixture);
                }
            }
            foreach (var workpieceNode in machineTree.Root.FindAll<WorkpieceNode>())
            {
                // The stock found from the workpiece's parent picks the color. When no stock is
                // found there, the workpiece falls back to RightStock.
                var parentStockNode = workpieceNode.Parent.FindFirstOrDefault<StockNode>();
                var stockType = parentStockNode != null && parentStockNode.Id == "stock" ? LatheComponents.LeftStock : LatheComponents.RightStock;
                if (dataProvider.Kinematics.Workpieces.ContainsKey(stockType))
                {
                    workpieceNode.Color = dataProvider.WorkpieceColors.GetValueOrDefault(stockType);
                }
            }
        }

        public static void SetDefaultMeshes(MachineTree machineTree, KinematicTree kinematicTree, bool weHaveClonings)
        {
            var weHaveSpindleClonings = false;
            // Sets weHaveSpindleClonings when some magazine holds a stock and the current stock
            // has no magazine ancestor. The magazine scan does not depend on the current stock, so
            // it repeats for each stock. The loop stops at the first stock that meets the
            // condition.
            foreach (var stockNode in machineTree.Root.FindAll<StockNode>())
            {
                var stockHasMagazineParent = false;
                var magazineNodes = machineTree.Root.FindAll<MagazineNode>();
                if (magazineNodes != null && magazineNodes.Count() > 0)
                {
                    foreach (var magazineNode in magazineNodes)
                    {
                        var stockNodes = magazineNode.FindAll<StockNode>();
                        if (stockNodes != null && stockNodes.Count() > 0)
                        {
                            stockHasMagazineParent = true;
                            break;
                        }
                    }
                    if (stockHasMagazineParent && stockNode.FindParent<MagazineNode>() == null)
                    {
                        weHaveSpindleClonings = true;
                        break;
                    }
                }
            }
            foreach (var stockNode in machineTree.Root.FindAll<StockNode>())
            {
                // Every stock gets the LeftStock mesh, whatever its Id.
                stockNode.Mesh = kinematicTree.Stocks[LatheComponents.LeftStock];
                // With spindle clonings but no other clonings, only the first stock found receives
                // a mesh.
                if (!weHaveClonings && weHaveSpindleClonings)
                {
                    break;
                }
            }        
            
            // When the kinematic tree has no LeftStock workpiece, the workpiece nodes are left
            // untouched.
            if (kinematicTree.Workpieces.TryGetValue(LatheComponents.LeftStock, out var newWorkpieceMesh))
            {
                var firstWorkpieceFound = true;
                foreach (var workpieceNode in machineTree.Root.FindAll<WorkpieceNode>())
                {
                    // The flag is cleared only in the spindle-cloning case, after the first node.
                    // The first workpiece therefore always gets the mesh, and later ones get it
                    // only when that case does not apply.
                    if (firstWorkpieceFound)
                    {
                        workpieceNode.Mesh = newWorkpieceMesh;
                    }
                    else
                    {
                        // The remaining workpieces are marked with the id "noMesh" instead of
                        // receiving a mesh.
                        workpieceNode.AssociatedStockId = "noMesh";
                    }
                    if (!weHaveClonings && weHaveSpindleClonings)
                    {
                        firstWorkpieceFound = false;
                    }
                }
            }
            
            // The || short-circuits, so the MillFixture mesh is preferred and the LeftStock
            // fixture mesh is used only when that lookup fails.
            if (kinematicTree.Fixtures.TryGetValue(LatheComponents.MillFixture, out var newFixtureMesh) ||
                kinematicTree.Fixtures.TryGetValue(LatheComponents.LeftStock, out newFixtureMesh))
            {
                foreach (var fixtureNode in machineTree.Root.FindAll<FixtureNode>())
                {
                    fixtureNode.Mesh = newFixtureMesh;
                }
            }
        }

        public static void ApplyCloning(MachineTree machineTree, IClonings clonings)
        {
            foreach (var cloning in clonings.Pairs)
            {
                // Pairs are applied in order, so a target that later serves as a source passes its
                // new mesh on. For example, A→B followed by B→C gives C the mesh of A.
                var source = (GeometryNode)machineTree.Root.FindChildWithId(cloning.Source);
                ((GeometryNode)machineTree.Root.FindChildWithId(cloning.Target)).Mesh = source.Mesh;
            }
        }
    }
}
