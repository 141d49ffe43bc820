using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using fenravio.Models.Local;
using fenravio.Models.Remote;

namespace fenravio.Common.Objects
{
    /// <summary>
    /// A product of the catalogue as the pages show it. Price, IsInStock and IsInStore follow the
    /// active branch: the branch's row in ProductBranchInfoModel.ProductBranchInfoDictionary wins
    /// over the catalogue values set here.
    /// </summary>
    public class Product : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string ProductID { get; set; }
        public string Name { get; set; }
        public string Quantity { get; set; }
        public string Description { get; set; }
        public string SubTitle { get; set; }
        public string SubDescription { get; set; }

        /// <summary>
        /// The product's own (sub) category.
        /// </summary>
        public string RealCategoryID { get; set; }

        /// <summary>
        /// The main category the product is listed under.
        /// </summary>
        public string ParentCategory { get; set; }

        public string ImageName { get; set; }
        public string ProductImagePath { get; set; }
        public string ProductImageEnviromentPath { get; set; }
        public List<string> ProductDetailImageList { get; set; } = new List<string>();

        private decimal _price;
        public decimal Price
        {
            get { return BranchInfo?.Price ?? _price; }
            set { _price = value; }
        }

        private bool _isInStock;
        public bool IsInStock
        {
            get { return BranchInfo?.IsInStock ?? _isInStock; }
            set { _isInStock = value; }
        }

        private bool _isInStore;
        public bool IsInStore
        {
            get
            {
                var branchInfo = BranchInfo;
                return branchInfo == null ? _isInStore : branchInfo.IsInStore && !branchInfo.IsDeleted;
            }
            set { _isInStore = value; }
        }

        /// <summary>
        /// The unit price while IsInPromotion is set (PromotionModel sets both).
        /// </summary>
        public decimal DiscountedPrice { get; set; }
        public bool IsInPromotion { get; set; }

        public bool IsInStamp { get; set; }
        public List<StampClass> ProductRelatedStamps { get; set; } = new List<StampClass>();

        private int _productNumberInCart;
        /// <summary>
        /// How many units are in the cart; cart cells and pages bind to it.
        /// </summary>
        public int ProductNumberInCart
        {
            get { return _productNumberInCart; }
            set
            {
                if (_productNumberInCart == value)
                    return;
                _productNumberInCart = value;
                OnPropertyChanged();
            }
        }

        private ProductBranchInfoClass BranchInfo
        {
            get
            {
                if (ProductID == null)
                    return null;
                ProductBranchInfoModel.ProductBranchInfoDictionary.TryGetValue(ProductID, out var branchInfo);
                return branchInfo;
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
