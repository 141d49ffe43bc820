using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// A loyalty reward of the Parse "Rewards" class: Name costs Points.
    /// </summary>
    [Table("RewardTable")]
    public class RewardClass
    {
        [PrimaryKey]
        public string ObjectId { get; set; }
        public string Name { get; set; }
        public int Points { get; set; }
        public bool IsDeleted { get; set; }
    }
}
