namespace BillingApp.Models;

/// <summary>
/// A saved bill. An edit saves a new invoice whose ParentBillNumber names the original, and the
/// original is marked Edited with SupersededByInvoiceNumber.
/// </summary>
public class Invoice
{
    public int InvoiceId { get; set; }
    public string InvoiceNumber { get; set; } = "";
    public int? CustomerId { get; set; }
    public string? ParentBillNumber { get; set; }
    public string? SupersededByInvoiceNumber { get; set; }
    public string? EditRemarks { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal FinalAmount { get; set; }
    public decimal RoundOffAmount { get; set; }
    public decimal ActualPaid { get; set; }
    public decimal BalanceAmount { get; set; }
    public bool IsCredit { get; set; }
    /// <summary>Open | Edited</summary>
    public string Status { get; set; } = "Open";
    public bool DeliveryVanSelected { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime LastUpdated { get; set; }
    public int? PaymentModeId { get; set; }
    public decimal PaymentFeePercent { get; set; }
    public decimal PaymentFeeAmount { get; set; }
    /// <summary>Part of ActualPaid that settles the customer's earlier dues.</summary>
    public decimal PriorBalanceRepayment { get; set; }
    public decimal? CustomerBalanceAfterBill { get; set; }

    /// <summary>Filled only by queries that join the customer.</summary>
    public string? CustomerName { get; set; }
    public string? CustomerBlockNumber { get; set; }
    public string? CustomerPhone { get; set; }
    public bool HasSpecialPrice { get; set; }
}
