using System;
using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// The single settings row of the "User" table (row _id = 1): the active branch and the
    /// last-sync dates of every synced Parse class.
    /// </summary>
    [Table("User")]
    public class UserClass
    {
        /// <summary>
        /// Stored as "_id", the name the raw SQL of UserClassFunctions selects on.
        /// </summary>
        [PrimaryKey, Column("_id")]
        public int Id { get; set; }
        public int ActiveBranch { get; set; }
        public DateTime? ImagesUpdateDate { get; set; }
        public DateTime? CategoriesUpdateDate { get; set; }
        public DateTime? ProductsUpdateDate { get; set; }
        public DateTime? PromotionsUpdateDate { get; set; }
        public DateTime? RewardsUpdateDate { get; set; }
        public DateTime? BranchesUpdateDate { get; set; }
        public DateTime? StatesUpdateDate { get; set; }
        public DateTime? AreasUpdateDate { get; set; }
        public DateTime? BranchBuildingUpdateDate { get; set; }
        public DateTime? BuildingsUpdateDate { get; set; }
        public DateTime? StampsUpdateDate { get; set; }
        public DateTime? UserStampsUpdateDate { get; set; }
        public DateTime? AlertsUpdateDate { get; set; }
        public string DBVersion { get; set; }
        public int ReleaseVersion { get; set; }
        public string AppVersion { get; set; }
    }
}
