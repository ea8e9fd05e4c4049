namespace Veldabex.BizObjects
{
    public partial class BOCreditPoints
    {
        /// <summary>
        /// An item's requalification period type (the item's requalificationPeriodType; items
        /// without requalification are saved with 0).
        /// </summary>
        public enum RequalificationType
        {
            None = 0,
            Yearly = 1
        }
    }
}
