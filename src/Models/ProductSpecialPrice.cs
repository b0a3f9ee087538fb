/*
 * Price of one product under one special price type, with its own Id.
 */
namespace BillingApp.Models
{
    public class ProductSpecialPrice
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int SpecialPriceTypeId { get; set; }
        public decimal Price { get; set; }
    }
}
