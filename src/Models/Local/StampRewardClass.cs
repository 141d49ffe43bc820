using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// A discount item the user UserId picked for a full stamp card StampId.
    /// </summary>
    [Table("StampRewardTable")]
    public class StampRewardClass
    {
        [PrimaryKey]
        public string objectId { get; set; }
        public string ProductId { get; set; }
        public string StampId { get; set; }
        public string UserId { get; set; }
    }
}
