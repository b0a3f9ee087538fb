/*
 * Customer record with contact fields, an outstanding amount due, and a computed label for
 * display.
 */
namespace BillingApp.Models
{
    public class Customer
    {
        public int CustomerId { get; set; }

        /// <summary>Customer name.</summary>
        public string Name { get; set; } = string.Empty;

        public string? Phone { get; set; }

        /// <summary>Shop block / street / colony fragment.</summary>
        public string? BlockNumber { get; set; }

        public string? AlternateMobile { get; set; }

        public decimal AmountDue { get; set; }

        public DateTime CreatedDate { get; set; }

        public DateTime UpdatedDate { get; set; }

        /// <summary>Name plus block when present, for grids and lookups.</summary>
        public string DisplayName
        {
            get
            {
                // Both parts are trimmed, and null counts as empty, so whitespace-only values are
                // treated as missing.
                var n = Name?.Trim() ?? "";
                var b = BlockNumber?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(n))
                {
                    return string.IsNullOrWhiteSpace(b) ? n : $"{n} - {b}";
                }

                // Examples: name "Shop A" with block "B-12" gives "Shop A - B-12". An empty name
                // with that block gives "B-12". Both empty with id 7 gives "Customer #7".
                return string.IsNullOrWhiteSpace(b) ? $"Customer #{CustomerId}" : b;
            }
        }
    }
}
