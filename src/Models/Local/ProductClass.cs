using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// A product of the catalogue (Parse "Products"). ProductNumberInCart keeps the product's
    /// quantity in the cart, so the cart survives a restart.
    /// </summary>
    [Table("Products")]
    public class ProductClass
    {
        [PrimaryKey]
        public string objectId { get; set; }
        public string Name { get; set; }
        public string Quantity { get; set; }
        public string Description { get; set; }
        public string SubTitle { get; set; }
        public string SubDescription { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// The product's own (sub) category.
        /// </summary>
        public string CategoryId { get; set; }
        /// <summary>
        /// The main category the product is listed under.
        /// </summary>
        public string ParentCategoryId { get; set; }
        public string ImageName { get; set; }
        /// <summary>
        /// Comma-separated image ids of the detail page carousel.
        /// </summary>
        public string DetailImageIds { get; set; }
        public bool IsInStock { get; set; }
        public bool IsInStore { get; set; }
        public bool IsSelectedByBrand { get; set; }
        public int Priority { get; set; }
        public bool IsDeleted { get; set; }
        public int ProductNumberInCart { get; set; }
    }
}
