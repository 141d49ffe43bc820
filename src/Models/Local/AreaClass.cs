using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// A delivery area of the Parse "Area" class, inside the state StateId. The selection popup
    /// lists it under its AreaName.
    /// </summary>
    [Table("AreaTable")]
    public class AreaClass : GeneralPopUpItemModel
    {
        [PrimaryKey]
        public string objectId { get; set; }

        /// <summary>
        /// Stored as the column; the popup shows it through Name.
        /// </summary>
        public string AreaName
        {
            get { return Name; }
            set { Name = value; }
        }

        public string StateId { get; set; }
        public bool IsDeleted { get; set; }
    }
}
