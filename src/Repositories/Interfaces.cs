/*
 * Declares the data-access contracts the app codes against, one interface per stored entity, all
 * returning Tasks so callers await database work. Single-item lookups return nullable models, and
 * queries return List<T> or tuples that carry totals alongside a page. Several contracts line up
 * with tables the migrations create. The backup schedule holds one row, and day closings hold one
 * row per business date with a separate edit audit. Settings are string pairs keyed by name.
 */
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IProductRepository
{
    /// <summary>
    /// The result is nullable, so callers must handle a barcode that matches nothing; soft-deleted
    /// products are found through the separate method below.
    /// </summary>
    Task<Product?> GetByBarcodeAsync(string barcode);
    /// <summary>Returns a soft-deleted product with the given barcode, if any — used when re-adding a barcode.</summary>
    Task<Product?> GetDeletedByBarcodeAsync(string barcode);
    /// <summary>Restores a soft-deleted product with new details (used when re-adding a deleted barcode).</summary>
    Task<int> ReviveAsync(Product product);
    Task<Product?> GetByIdAsync(int id);
    Task<List<Product>> GetAllAsync();
    Task<List<Product>> SearchAsync(string searchText);
    Task<int> InsertAsync(Product product);
    Task<int> UpdateAsync(Product product);
    /// <summary>
    /// Each price field has its own single-value update. Changing MRP does not touch the selling or
    /// purchase price unless those are updated too.
    /// </summary>
    Task<int> UpdateMRPAsync(int productId, decimal mrp);
    Task<int> UpdateSellingPriceAsync(int productId, decimal sellingPrice);
    Task<int> UpdatePurchasePriceAsync(int productId, decimal purchasePrice);
    Task<int> DeleteAsync(int id);
    Task<List<Product>> GetNonBrandedOrderedAsync();
    /// <summary>
    /// The delta is a signed decimal, so it can remove stock with a negative value and carry
    /// fractional quantities such as 0.5. The result is a bool, not a row count.
    /// </summary>
    Task<bool> AdjustStockAsync(int productId, decimal delta);
    /// <summary>
    /// maxQuantityForLowStock is the threshold paired with lowStockOnly. The expiry cutoff is
    /// nullable so that filter can be left out.
    /// </summary>
    Task<List<Product>> SearchStockAvailabilityAsync(string searchText, DateTime? expiresOnOrBefore, bool lowStockOnly, decimal maxQuantityForLowStock);
}

public interface IInvoiceRepository
{
    Task<int> GetMaxInvoiceSequenceAsync();
    Task<int> InsertInvoiceAsync(Invoice invoice);
    Task<int> InsertInvoiceItemAsync(InvoiceItem item);
    Task<Invoice?> GetByIdAsync(int invoiceId);
    Task<Invoice?> GetByInvoiceNumberAsync(string invoiceNumber);
    /// <summary>
    /// hideEditedOriginalBills defaults to false, so bills superseded by an edit are included
    /// unless the caller asks otherwise.
    /// </summary>
    Task<List<Invoice>> GetFilteredAsync(DateTime? fromDate, DateTime? toDate, int? customerId, bool? isCredit, string? invoiceNumber, bool hideEditedOriginalBills = false);
    Task<List<InvoiceItem>> GetItemsByInvoiceIdAsync(int invoiceId);
    /// <summary>
    /// Returns one page of invoices together with the filtered row count and bill-value sum, so a
    /// pager can show totals without loading every row.
    /// </summary>
    Task<(List<Invoice> Invoices, int TotalCount, decimal SumFilteredBillValue)> GetFilteredPagedAsync(DateTime? fromDate, DateTime? toDate, int? customerId, bool? isCredit, string? invoiceNumber, int pageIndex, int pageSize, bool hideEditedOriginalBills = false, int? paymentModeId = null);
    Task<List<Invoice>> GetFilteredForCustomerIdsAsync(IReadOnlyList<int> customerIds, DateTime fromDate, DateTime toDate, bool hideEditedOriginalBills = false);
    /// <summary>
    /// Stores on the original invoice the number of the bill that replaces it plus the edit
    /// remarks. IBillingService.SaveInvoiceEditedAsync takes the matching inputs.
    /// </summary>
    Task<int> MarkInvoiceAsEditedAsync(int invoiceId, string supersededByInvoiceNumber, string editRemarks);
    Task<int> SetDeliveryVanSelectedAsync(int invoiceId, bool selected);
}

public interface ICategoryRepository
{
    Task<List<Category>> GetAllAsync();
    Task<Category?> GetByIdAsync(int id);
    Task<int> InsertAsync(Category category);
    Task<int> UpdateAsync(Category category);
    Task<int> DeleteAsync(int id);
}

public interface ICustomerRepository
{
    Task<List<Customer>> GetAllAsync();
    Task<Customer?> GetByIdAsync(int id);
    Task<Customer?> GetByPhoneAsync(string phone);
    Task<List<Customer>> SearchAsync(string searchText);
    Task<List<Customer>> SearchForBillingAsync(string searchText, bool matchName, bool matchBlock, bool matchMobile);
    Task<int> InsertAsync(Customer customer);
    Task<int> UpdateAsync(Customer customer);
    Task<int> DeleteAsync(int id);
    Task UpdateAmountDueAsync(int customerId, decimal amountDue);
    Task<List<Customer>> GetCustomersWithCouponActivityAsync(int? couponTypeId);
}

public interface ISpecialPriceTypeRepository
{
    Task<List<SpecialPriceType>> GetAllActiveAsync();
}

public interface IProductSpecialPriceRepository
{
    Task<List<ProductSpecialPrice>> GetByProductIdAsync(int productId);
    /// <summary>
    /// ReplacePricesAsync takes a product's whole price set, while UpsertPriceAsync sets one price
    /// type at a time.
    /// </summary>
    Task ReplacePricesAsync(int productId, IEnumerable<ProductSpecialPrice> prices);
    Task UpsertPriceAsync(int productId, int specialPriceTypeId, decimal price);
}

public interface IBarcodeProductRepository
{
    Task<BarcodeProduct?> GetByBarcodeIdAsync(string barcodeId);
    Task<int> InsertAsync(BarcodeProduct item);
    Task<bool> UpdateBarcodeIdsAsync(int productId, string newBarcodeId);
    Task<bool> UpdateByProductIdAsync(BarcodeProduct item);
}

public interface IUserRepository
{
    Task<User?> GetByUsernameAsync(string username);
    Task<User?> GetByIdAsync(int userId);
    Task<List<User>> GetAllUsersAsync();
    Task<int> InsertAsync(User user);
    Task<int> UpdateAsync(User user);
    Task<int> UpdateLastLoginAsync(int userId);
    Task<int> UpdatePasswordHashAsync(int userId, string passwordHash);
}

public interface IAppLicenseRepository
{
    Task<AppLicense?> GetCurrentLicenseAsync();
    Task<int> UpdateLicenseAsync(AppLicense license);
    Task EnsureDefaultLicenseAsync();
}

public interface IAppSettingsRepository
{
    /// <summary>
    /// Values are strings, so numeric settings need parsing; the migrations seed
    /// BillingSearchSuggestionVisibleRows as the text '20'. A null result leaves the caller to pick
    /// a fallback.
    /// </summary>
    Task<string?> GetValueAsync(string key);
    Task SetValueAsync(string key, string value);
}

public interface IBackupScheduleRepository
{
    /// <summary>
    /// Returns the single row of the PosBackupSchedule table (ScheduleId fixed at 1), or null
    /// when no schedule is saved yet.
    /// </summary>
    Task<PosBackupSchedule?> GetAsync();
    /// <summary>
    /// The PosBackupSchedule table has CHECK (ScheduleId = 1), so it can hold only one row, and a
    /// save creates or overwrites that row.
    /// </summary>
    Task UpsertAsync(PosBackupSchedule schedule);
    /// <summary>
    /// Writes the nullable LastRunSlotKey column alone, so a run can be marked without rewriting
    /// the rest of the schedule.
    /// </summary>
    Task SetLastRunSlotKeyAsync(string slotKey);
}

public interface IShopDetailRepository
{
    /// <summary>
    /// The result is not nullable, so callers always receive a detail record.
    /// </summary>
    Task<ShopDetail> GetOrCreateDefaultAsync();
    Task UpdateAsync(ShopDetail detail);
}

public interface ICustomerAmountDueHistoryRepository
{
    Task InsertAsync(CustomerAmountDueHistory record);
    /// <summary>
    /// Defaults to the 50 most relevant rows unless the caller passes another limit; GetAllAsync on
    /// day closings defaults to 365.
    /// </summary>
    Task<List<CustomerAmountDueHistory>> GetByCustomerIdAsync(int customerId, int limit = 50);
}

public interface ICustomerRewardTransactionRepository
{
    Task<CustomerRewardTransaction?> GetActiveByInvoiceIdAsync(int invoiceId);
    Task<int> InsertAsync(CustomerRewardTransaction txn);
    Task<int> MarkInactiveByInvoiceIdAsync(int invoiceId);
}

public interface IRewardPointsRepository
{
    Task<CustomerRewardPoints?> GetByCustomerIdAsync(int customerId);
    Task<int> UpsertAsync(CustomerRewardPoints reward);
}

public interface ICustomerRewardHistoryRepository
{
    Task InsertAsync(CustomerRewardHistory row);
    Task<List<CustomerRewardHistory>> GetFilteredAsync(DateTime? fromDate, DateTime? toDate, int? customerId, string? entryType);
}

public interface IHoldBillRepository
{
    Task<int> UpsertHeldAsync(HoldBill holdBill);
    Task<List<HoldBill>> GetHeldAsync();
    Task<HoldBill?> GetByIdAsync(int holdBillId);
    Task<int> DeleteAsync(int holdBillId);
    Task<int> MarkConvertedAsync(int holdBillId);
}

public interface IPaymentModeRepository
{
    Task<List<PaymentMode>> GetActiveOrderedAsync();
    Task<List<PaymentMode>> GetAllOrderedAsync();
    Task<PaymentMode?> GetByIdAsync(int id);
    Task<int> InsertAsync(PaymentMode mode);
    Task UpdateAsync(PaymentMode mode);
    Task SetActiveAsync(int id, bool active);
}

public interface IMeasureUnitRepository
{
    Task<List<MeasureUnit>> GetActiveOrderedAsync();
    Task<List<MeasureUnit>> GetAllOrderedAsync();
    Task<MeasureUnit?> GetByIdAsync(int id);
    Task<int> InsertAsync(MeasureUnit unit);
    Task UpdateAsync(MeasureUnit unit);
    Task SetActiveAsync(int id, bool active);
}

public interface IMilkCouponTypeRepository
{
    Task<List<MilkCouponType>> GetAllAsync();
    Task<MilkCouponType?> GetByIdAsync(int id);
    Task<int> InsertAsync(MilkCouponType type);
    Task<int> UpdateAsync(MilkCouponType type);
    Task<int> DeleteAsync(int id);
}

public interface IMilkCouponRepository
{
    Task<int> IssueAsync(MilkCoupon coupon);
    Task<List<MilkCoupon>> GetActiveOverlappingAsync(DateTime fromDate, DateTime toDate, int? couponTypeId);
    Task<List<MilkCoupon>> GetActiveByCustomerIdAsync(int customerId);
    Task<MilkCoupon?> GetByIdAsync(int couponId);
    Task<(List<MilkCouponListRow> Items, int TotalCount)> GetListPagedAsync(int pageIndex, int pageSize, string? searchText);
    Task UpdateAsync(MilkCoupon coupon);
    Task DeleteAsync(int couponId);
    Task<List<MilkCoupon>> GetAllByCustomerIdAsync(int customerId);
}

public interface IMilkCouponDeliveryRepository
{
    /// <summary>
    /// Checks one coupon and date, which lets a caller avoid recording a second delivery for the
    /// same day.
    /// </summary>
    Task<bool> DeliveryExistsAsync(int couponId, DateTime deliveryDate);
    Task<List<MilkCouponDueDelivery>> GetDueDeliveriesAsync(DateTime date);
    Task<int> InsertDeliveryAsync(MilkCouponDelivery delivery);
    Task<List<MilkCouponDelivery>> GetDeliveriesByCustomerAndDateRangeAsync(int customerId, DateTime fromDate, DateTime toDate, int? couponTypeId);
    Task<List<MilkCouponDelivery>> GetDeliveriesByDateAsync(DateTime date, int? couponTypeId);
    Task UpdateDeliveryAsync(MilkCouponDelivery delivery);
    Task DeleteDeliveryAsync(int deliveryId);
    Task<List<MilkCouponDeliveryListRow>> SearchDeliveriesAsync(DateTime? fromDate, DateTime? toDate, int? customerId, int? couponTypeId, string? searchText);
}

public interface IMilkMembershipRepository
{
    Task<MilkMembership?> GetByCustomerIdAsync(int customerId);
    Task<List<MilkMembership>> GetAllAsync();
    Task<int> InsertAsync(MilkMembership membership);
    Task<int> UpdateAsync(MilkMembership membership);
}

public interface IMilkCouponReportRepository
{
    Task<List<MilkCouponImpactRow>> GetCouponImpactAsync(DateTime fromDate, DateTime toDate, int? couponTypeId);
    Task<List<Invoice>> GetCustomerInvoiceHistoryAsync(int customerId, DateTime fromDate, DateTime toDate);
}

public interface IDayClosingRepository
{
    /// <summary>
    /// DayClosings declares BusinessDate UNIQUE, so each stored date has at most one closing row.
    /// </summary>
    Task<DayClosing?> GetByBusinessDateAsync(DateTime businessDate);
    Task<DayClosing?> GetLatestBeforeDateAsync(DateTime businessDate);
    Task<List<DayClosing>> GetAllAsync(int limit = 365);
    Task<int> InsertAsync(DayClosing closing);
    Task UpdateAsync(DayClosing closing);
    /// <summary>
    /// DayClosingEdits declares a foreign key to DayClosings(ClosingId), so an audit row should
    /// refer to a closing that already exists.
    /// </summary>
    Task InsertEditAuditAsync(DayClosingEditAudit audit);
    Task<DayClosingSalesSummary> GetSalesSummaryForDateAsync(DateTime businessDate);
}
