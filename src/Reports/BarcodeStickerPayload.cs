namespace BillingApp.Reports;

/// <summary>What one barcode sticker prints.</summary>
public class BarcodeStickerPayload
{
    public string ShopName { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string UnitValue { get; set; } = "";
    public string MeasureUnitCode { get; set; } = "";
    public string BarcodeId { get; set; } = "";
    public decimal MRP { get; set; }
    public decimal SellingPrice { get; set; }
    public DateTime PackedDate { get; set; }
    public DateTime ExpiryDate { get; set; }
    /// <summary>Appends the unit code to the encoded barcode and the printed title.</summary>
    public bool ShowUnitInBarcode { get; set; }
}
