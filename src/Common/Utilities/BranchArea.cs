namespace fenravio.Common.Utilities
{
    /// <summary>
    /// An area a branch delivers to, with its minimum order amounts.
    /// </summary>
    public class BranchArea
    {
        public string AreaId { get; }
        public int MinOrderWithout { get; }
        public int MinOrder { get; }

        public BranchArea(string areaId, int minOrderWithout, int minOrder)
        {
            AreaId = areaId;
            MinOrderWithout = minOrderWithout;
            MinOrder = minOrder;
        }
    }
}
