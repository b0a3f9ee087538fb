namespace BillingApp.Models;

/// <summary>
/// A shop-generated barcode for a loose (non-branded) product, with what its sticker prints.
/// </summary>
public class BarcodeProduct
{
    public int BarcodeProductId { get; set; }
    public string BarcodeId { get; set; } = "";
    public string ShopName { get; set; } = "";
    public string ShopAddress { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string UnitValue { get; set; } = "";
    public string MeasureUnitCode { get; set; } = "";
    public decimal MRP { get; set; }
    public decimal SellingPrice { get; set; }
    public DateTime PackedDate { get; set; }
    public DateTime ExpiryDate { get; set; }
    public int? ProductId { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime LastUpdated { get; set; }
}
