using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// A building (or villa cluster when IsCluster) of the Parse "Building" class, inside the area
    /// AreaId. The selection popup lists it under its BuildingName.
    /// </summary>
    [Table("BuildingTable")]
    public class BuildingClass : GeneralPopUpItemModel
    {
        [PrimaryKey]
        public string objectId { get; set; }

        /// <summary>
        /// Stored as the column; the popup shows it through Name.
        /// </summary>
        public string BuildingName
        {
            get { return Name; }
            set { Name = value; }
        }

        public string AreaId { get; set; }
        public int Index { get; set; }
        public bool IsCluster { get; set; }
        public bool IsDeleted { get; set; }
    }
}
