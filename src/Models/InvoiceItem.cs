namespace BillingApp.Models;

/// <summary>
/// One line of a saved bill; ProductName and BarcodeId are read from the joined product.
/// </summary>
public class InvoiceItem
{
    public int InvoiceItemId { get; set; }
    public int InvoiceId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string BarcodeId { get; set; } = "";
    public decimal Quantity { get; set; } = 1;
    public decimal MRP { get; set; }
    public decimal SellingPrice { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal TotalAmount { get; set; }
    public string? ProductUnit { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal CgstPercent { get; set; }
    public decimal SgstPercent { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public string HsnCode { get; set; } = "";
}
