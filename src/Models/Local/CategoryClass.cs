using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// A category of the catalogue (Parse "Categories"). A main category has no ParentId; a
    /// sub-category names its main category there.
    /// </summary>
    [Table("Categories")]
    public class CategoryClass
    {
        [PrimaryKey]
        public string objectId { get; set; }
        public string Name { get; set; }
        public string ParentId { get; set; }
        public string ImageId { get; set; }
        public int Priority { get; set; }
        public bool IsDeleted { get; set; }
    }
}
