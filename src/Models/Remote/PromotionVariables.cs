namespace fenravio.Models.Remote
{
    /// <summary>
    /// One entry of a promotion's "PromotionVariables" JSON list, e.g.
    /// {"ProductID":"prd0000001","NewPrice":"4.50"}. PromotionModel flattens the entries into
    /// "ProductID-NewPrice[-OutProductID][-OutNewValue]", so no value may contain a dash.
    /// </summary>
    public class PromotionVariables
    {
        public string ProductID { get; set; }
        public string NewPrice { get; set; }
        public string OutProductID { get; set; }
        public string OutNewValue { get; set; }
    }
}
