using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// A stamp card of the Parse "Stamps" class. StampType "1" lists category ids in
    /// StampVariables, "2" product ids (comma separated).
    /// </summary>
    [Table("StampTable")]
    public class StampClass
    {
        [PrimaryKey]
        public string objectId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ImageId { get; set; }
        /// <summary>
        /// The number of stamps that fills the card.
        /// </summary>
        public int Count { get; set; }
        public string StampType { get; set; }
        public string StampVariables { get; set; }

        /// <summary>
        /// Bumped by the stamp popups when the card changed; not stored.
        /// </summary>
        [Ignore]
        public int ChangeTriggerCounter { get; set; }
    }
}
