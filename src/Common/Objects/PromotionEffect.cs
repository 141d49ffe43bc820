using fenravio.Models.Local;

namespace fenravio.Common.Objects
{
    /// <summary>
    /// What a promotion does to one product or category. -1 marks a value the promotion type does
    /// not use.
    /// </summary>
    public class PromotionEffect
    {
        public PromotionClass promotion { get; }

        /// <summary>
        /// Percent off (types 1, 2, 7, 8).
        /// </summary>
        public decimal percentage { get; }

        /// <summary>
        /// Amount off (types 3, 6) or the new price (types 4, 5).
        /// </summary>
        public decimal amount { get; }

        /// <summary>
        /// Type 9: buying requiredProductQuantity of requiredProductId gives rewardProductQuantity
        /// of rewardProductId free.
        /// </summary>
        public string requiredProductId { get; }
        public string rewardProductId { get; }
        public int requiredProductQuantity { get; }
        public int rewardProductQuantity { get; }

        public PromotionEffect(PromotionClass promotion, decimal percentage, decimal amount)
        {
            this.promotion = promotion;
            this.percentage = percentage;
            this.amount = amount;
        }

        public PromotionEffect(PromotionClass promotion, decimal percentage, decimal amount,
                               string requiredProductId, string rewardProductId,
                               int requiredProductQuantity, int rewardProductQuantity)
            : this(promotion, percentage, amount)
        {
            this.requiredProductId = requiredProductId;
            this.rewardProductId = rewardProductId;
            this.requiredProductQuantity = requiredProductQuantity;
            this.rewardProductQuantity = rewardProductQuantity;
        }
    }
}
