using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// The texts of one alert dialog. Type holds the name of the AlertType member it answers.
    /// </summary>
    [Table("Alerts")]
    public class AlertClass
    {
        [PrimaryKey]
        public string objectId { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; }
        public string CancelText { get; set; }
    }
}
