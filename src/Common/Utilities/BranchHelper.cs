using System.Collections.Generic;
using System.Linq;

namespace fenravio.Common.Utilities
{
    /// <summary>
    /// The branches loaded by BranchModel.PopulateBranchList.
    /// </summary>
    public static class BranchHelper
    {
        /// <summary>
        /// The open branches.
        /// </summary>
        public static List<Branch> BranchList { get; set; } = new List<Branch>();

        /// <summary>
        /// The open branches followed by the closed ones.
        /// </summary>
        public static List<Branch> CompleteBranchList { get; set; } = new List<Branch>();

        /// <summary>
        /// The open branches that deliver to the building: those linked to it in the
        /// branch-building table and those that list it among their buildings.
        /// </summary>
        public static List<Branch> GetServingBranches(string buildingId)
        {
            if (string.IsNullOrEmpty(buildingId))
                return new List<Branch>();

            var linkedBranchIds = BranchBuildingClassFunctions.GetBranchBuilding()
                .Where(x => x.BuildingId == buildingId)
                .Select(x => x.BranchId)
                .ToList();

            return BranchList.Where(x => linkedBranchIds.Contains(x.ID) || (x.Buildings != null && x.Buildings.Contains(buildingId)))
                             .ToList();
        }

        /// <summary>
        /// Null when no branch has the id.
        /// </summary>
        public static Branch GetBranch(int id)
        {
            return CompleteBranchList.FirstOrDefault(x => x.ID == id);
        }
    }
}
