/*
 * Product category record: identifier, name defaulting to empty, creation time.
 */
namespace BillingApp.Models
{
    public class Category
    {
        public int CategoryId { get; set; }

        public string CategoryName { get; set; } = string.Empty;

        public DateTime CreatedDate { get; set; }
    }
}
