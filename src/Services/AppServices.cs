/*
 * Holds the app-wide single instances of every repository and service, each created once when the
 * class is first touched and shared for the rest of the process. The services take repositories
 * through their constructors, so they share the same repository objects the rest of the app reads
 * through these properties.
 */
using BillingApp.Repositories;

namespace BillingApp.Services;

public static class AppServices
{
    /// <summary>
    /// The repository instances are created directly and take no arguments, so their order among
    /// themselves has no effect on construction.
    /// </summary>
    public static IAppLicenseRepository AppLicenseRepository { get; } = new AppLicenseRepository();
    public static IUserRepository UserRepository { get; } = new UserRepository();
    public static IAppSettingsRepository AppSettingsRepository { get; } = new AppSettingsRepository();
    public static ICategoryRepository CategoryRepository { get; } = new CategoryRepository();
    public static ICustomerRepository CustomerRepository { get; } = new CustomerRepository();
    public static IProductRepository ProductRepository { get; } = new ProductRepository();
    public static IInvoiceRepository InvoiceRepository { get; } = new InvoiceRepository();
    public static IHoldBillRepository HoldBillRepository { get; } = new HoldBillRepository();
    public static IPaymentModeRepository PaymentModeRepository { get; } = new PaymentModeRepository();
    public static IMeasureUnitRepository MeasureUnitRepository { get; } = new MeasureUnitRepository();
    public static IShopDetailRepository ShopDetailRepository { get; } = new ShopDetailRepository();
    public static IBarcodeProductRepository BarcodeProductRepository { get; } = new BarcodeProductRepository();
    public static IRewardPointsRepository RewardPointsRepository { get; } = new RewardPointsRepository();
    public static IMilkMembershipRepository MilkMembershipRepository { get; } = new MilkMembershipRepository();
    public static ICustomerRewardTransactionRepository CustomerRewardTransactionRepository { get; } = new CustomerRewardTransactionRepository();
    public static ISpecialPriceTypeRepository SpecialPriceTypeRepository { get; } = new SpecialPriceTypeRepository();
    public static ICustomerAmountDueHistoryRepository CustomerAmountDueHistoryRepository { get; } = new CustomerAmountDueHistoryRepository();
    public static ICustomerRewardHistoryRepository CustomerRewardHistoryRepository { get; } = new CustomerRewardHistoryRepository();
    public static IProductSpecialPriceRepository ProductSpecialPriceRepository { get; } = new ProductSpecialPriceRepository();
    public static IBackupScheduleRepository BackupScheduleRepository { get; } = new BackupScheduleRepository();
    public static IDayClosingRepository DayClosingRepository { get; } = new DayClosingRepository();
    public static CatalogSyncService CatalogSyncService { get; } = new CatalogSyncService();
    public static IMilkCouponTypeRepository MilkCouponTypeRepository { get; } = new MilkCouponTypeRepository();
    public static IMilkCouponRepository MilkCouponRepository { get; } = new MilkCouponRepository();
    public static IMilkCouponDeliveryRepository MilkCouponDeliveryRepository { get; } = new MilkCouponDeliveryRepository();
    public static IMilkCouponReportRepository MilkCouponReportRepository { get; } = new MilkCouponReportRepository();

    /// <summary>
    /// Static initializers run in textual order, so the services must stay below the repositories
    /// they receive. Moving one above its dependency would hand it null.
    /// </summary>
    public static IAuthService AuthService { get; } = new AuthService(UserRepository, AppSettingsRepository);
    public static ILicenseService LicenseService { get; } = new LicenseService(AppLicenseRepository, AppSettingsRepository);
    /// <summary>
    /// This service receives the same license and settings repositories as LicenseService above, so
    /// both work through the same repository objects.
    /// </summary>
    public static ServerLicenseSyncService ServerLicenseSyncService { get; } = new ServerLicenseSyncService(AppLicenseRepository, AppSettingsRepository);

    /// <summary>
    /// BillingService gets eight repositories, all declared above. Adding a dependency means
    /// declaring that repository earlier in the class.
    /// </summary>
    public static IBillingService BillingService { get; } = new BillingService(
        InvoiceRepository,
        CustomerRepository,
        ProductRepository,
        AppSettingsRepository,
        RewardPointsRepository,
        CustomerRewardTransactionRepository,
        CustomerAmountDueHistoryRepository,
        CustomerRewardHistoryRepository);

    /// <summary>
    /// Kept last because it depends on DayClosingRepository; any later service that needs it must
    /// also come after its repository.
    /// </summary>
    public static IDayClosingService DayClosingService { get; } = new DayClosingService(DayClosingRepository);
}
