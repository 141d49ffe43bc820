using System;
using System.Collections.Generic;

namespace fenravio.Common.Objects
{
    /// <summary>
    /// A running promotion as the promotion pages show it, with the products it covers.
    /// </summary>
    public class Promotion
    {
        public string PromotionId { get; set; }
        public short PromotionTypeId { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Description { get; set; }
        public string Subdescription { get; set; }
        public string ImageId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public decimal DiscountPercentage { get; set; }
        public List<Product> ProductList { get; set; }
    }
}
