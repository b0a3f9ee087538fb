namespace BillingApp.Models
{
    /// <summary>One row in <c>CustomerRewardHistory</c> (convert point / redeem / rollback debit).</summary>
    public class CustomerRewardHistory
    {
        public int HistoryId { get; set; }

        public int CustomerId { get; set; }

        /// <summary>Invoice for redeem and invoice rollback; null for convert point.</summary>
        public int? InvoiceId { get; set; }

        /// <summary>Positive = balance increased; negative = debited.</summary>
        public decimal PointsDelta { get; set; }

        /// <summary>Balance immediately after this row's delta.</summary>
        public decimal BalanceAfter { get; set; }

        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Kind of entry, stored as free text; the summary above lists convert point, redeem and
        /// rollback debit.
        /// </summary>
        public string EntryType { get; set; } = string.Empty;

        public string Note { get; set; } = string.Empty;

        public string? CustomerName { get; set; }

        /// <summary>
        /// Defaults to empty rather than null, so rows without an invoice still bind as text.
        /// </summary>
        public string InvoiceNumber { get; set; } = string.Empty;
    }
}
