namespace fenravio.Common.Objects
{
    /// <summary>
    /// An outlet listed by SelectLocationPickerPage.
    /// </summary>
    public class Outlet
    {
        public string objectId { get; set; }
    }
}
