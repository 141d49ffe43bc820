using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// How many stamps of the stamp card StampId the user UserId holds (Parse "UserStamps").
    /// </summary>
    [Table("UserStampTable")]
    public class UserStampClass
    {
        [PrimaryKey]
        public string objectId { get; set; }
        public string UserId { get; set; }
        public string StampId { get; set; }
        public int Count { get; set; }
    }
}
