namespace fenravio.Common.Objects
{
    /// <summary>
    /// A product category with the names of its picture.
    /// </summary>
    public class Category
    {
        public string CategoryID { get; set; }
        public string Name { get; set; }
        public string CategoryImageName { get; set; }
        public string CategoryImagePath { get; set; }
        public string CategoryImageEnviromentPath { get; set; }
    }
}
