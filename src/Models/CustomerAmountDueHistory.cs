/*
 * One row in a customer's due-balance history. The invoice link is nullable, so a row may have
 * none. Invoice number and note default to empty, and the customer name is optional.
 */
namespace BillingApp.Models
{
    public class CustomerAmountDueHistory
    {
        public int HistoryId { get; set; }
        public int CustomerId { get; set; }
        public int? InvoiceId { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        /// <summary>Positive = balance added; negative = balance cleared (e.g. paid full).</summary>
        public decimal ChangeAmount { get; set; }
        public decimal BalanceAfter { get; set; }
        public DateTime CreatedDate { get; set; }
        public string Note { get; set; } = string.Empty;
        public string? CustomerName { get; set; }
    }
}
