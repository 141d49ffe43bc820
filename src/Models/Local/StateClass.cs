using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// A city of the Parse "State" class. The selection popup lists it under its StateName.
    /// </summary>
    [Table("StateTable")]
    public class StateClass : GeneralPopUpItemModel
    {
        [PrimaryKey]
        public string objectId { get; set; }

        /// <summary>
        /// Stored as the column; the popup shows it through Name.
        /// </summary>
        public string StateName
        {
            get { return Name; }
            set { Name = value; }
        }

        public bool IsDeleted { get; set; }
    }
}
