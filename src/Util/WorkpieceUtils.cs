/*
 * Lists which lathe components to show for a workpiece from the WorkpieceMeshType flags:
 * MasterModel when that flag is set, and each stock when ScreenModel is set.
 */
using System.Collections.Generic;

namespace MeldeRix.Util
{
    public static class WorkpieceUtils
    {
        public static List<LatheComponents> GetLatheComponentModels(WorkpieceMeshType workpieceMeshOption)
        {
            var components = new List<LatheComponents>();
            components.AddRange(GetLatheComponentModels(workpieceMeshOption, LatheComponents.LeftStock));
            components.AddRange(GetLatheComponentModels(workpieceMeshOption, LatheComponents.RightStock));

            return components;
        }

        public static List<LatheComponents> GetLatheComponentModels(WorkpieceMeshType workpieceMeshOption, LatheComponents stockLatheComp)
        {
            var components = new List<LatheComponents>();
            // MasterModel is tied to LeftStock only, so the two-stock overload adds it once; for
            // example MasterModel|ScreenModel gives MasterModel, LeftStock, RightStock.
            if ((workpieceMeshOption & WorkpieceMeshType.MasterModel) != 0 && stockLatheComp == LatheComponents.LeftStock)
            {
                components.Add(LatheComponents.MasterModel);
            }

            if ((workpieceMeshOption & WorkpieceMeshType.ScreenModel) != 0)
            {
                components.Add(stockLatheComp);
            }

            return components;
        }
    }
}
