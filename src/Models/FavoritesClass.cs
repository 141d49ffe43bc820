using SQLite;

namespace fenravio.Models
{
    /// <summary>
    /// One favourite product id of the Favorites table.
    /// </summary>
    [Table("Favorites")]
    public class FavoritesClass
    {
        [PrimaryKey]
        public string productID { get; set; }
    }
}
