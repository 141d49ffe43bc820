using System;
using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// A promotion of the Parse "Promotion" class. Branch is "N/A" (every branch) or a comma list
    /// of branch ids; PromotionVariables holds "id-price[-outId][-outValue]" entries joined by
    /// commas; InCategories and OutProducts are comma lists or "N/A".
    /// </summary>
    [Table("Promotions")]
    public class PromotionClass
    {
        [PrimaryKey]
        public string objectId { get; set; }
        public string PromotionType { get; set; }
        public string Title { get; set; }
        public string SubTitle { get; set; }
        public string Description { get; set; }
        public string SubDescription { get; set; }
        public string ImageId { get; set; }
        public string Branch { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int Priority { get; set; }
        public DateTime? CreatedDate { get; set; }
        public string PromotionVariables { get; set; }
        public string InCategories { get; set; }
        public decimal SaleValue { get; set; }
        public int InProductCount { get; set; }
        public string OutProducts { get; set; }
    }
}
