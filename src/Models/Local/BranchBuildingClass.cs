/*
 * SQLite row for BranchBuildingTable, keyed by the objectId string, linking a branch to a building
 * with two minimum-order values and a deletion flag.
 */
using SQLite;

namespace fenravio.Models.Local
{
    [Table("BranchBuildingTable")]
    public class BranchBuildingClass
    {
        [PrimaryKey]
        public string objectId { get; set; }
        public int BranchId { get; set; }
        public string BuildingId { get; set; }
        public int MinOrder { get; set; }
        public int MinOrderWithout { get; set; }
        public bool IsDeleted { get; set; }
    }
}
