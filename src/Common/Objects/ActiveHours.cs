namespace fenravio.Common.Objects
{
    /// <summary>
    /// The opening hours of one weekday, from the JSON list in the Parse Settings row, e.g.
    /// {"DayofWeek":1,"Open":"08:00","Close":"23:00"}. DayofWeek counts as System.DayOfWeek
    /// (0 = Sunday).
    /// </summary>
    public class ActiveHours
    {
        public int DayofWeek { get; set; }
        public string Open { get; set; }
        public string Close { get; set; }
    }
}
