/*
 * Catalog product record: barcode, name, category, unit, packed and expiry dates, MRP, selling and
 * purchase prices, CGST and SGST percentages, and HSN code.
 */
namespace BillingApp.Models
{
    public class Product
    {
        public int ProductId { get; set; }

        public string BarcodeId { get; set; } = string.Empty;

        public string ProductName { get; set; } = string.Empty;

        public bool IsBarcodeGenerated { get; set; }

        /// <summary>
        /// New instances default to branded.
        /// </summary>
        public bool IsBranded { get; set; } = true;

        /// <summary>
        /// Defaults to -1 rather than 0 until a stock figure is assigned.
        /// </summary>
        public decimal StockQuantity { get; set; } = -1;

        public int CategoryId { get; set; }

        public string? Unit { get; set; }

        public DateTime? PackedDate { get; set; }

        public DateTime? ExpiryDate { get; set; }

        public decimal MRP { get; set; }

        public decimal SellingPrice { get; set; }

        public decimal PurchasePrice { get; set; }

        public decimal CgstPercent { get; set; }

        public decimal SgstPercent { get; set; }

        public string HsnCode { get; set; } = "";

        public DateTime CreatedDate { get; set; }

        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Optional name carried alongside CategoryId; this class does not derive it from the id.
        /// </summary>
        public string? CategoryName { get; set; }
    }
}
