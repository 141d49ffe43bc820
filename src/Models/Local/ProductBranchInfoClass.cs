using System;
using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// The price and availability of product ProductId at branch BranchIndex (Parse
    /// "ProductBranchInfos").
    /// </summary>
    [Table("ProductBranchInfoTable")]
    public class ProductBranchInfoClass
    {
        [PrimaryKey]
        public string objectId { get; set; }
        public string CategoryId { get; set; }
        public string ProductId { get; set; }
        public int BranchIndex { get; set; }
        public bool IsInStock { get; set; }
        public bool IsInStore { get; set; }
        public decimal Price { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
