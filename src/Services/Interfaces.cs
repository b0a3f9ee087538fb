/*
 * Declares the service contracts above the repositories: login and portal sessions, license
 * checks, invoice numbering and saving. It also defines the enum naming which way catalog sync
 * runs.
 */
using BillingApp.Models;

namespace BillingApp.Services;

public enum CatalogSyncDirection
{
    LocalToServer,
    ServerToLocal,
    BiDirectional
}

public interface IAuthService
{
    Task<(bool Success, string Message, User? User)> LoginAsync(string username, string password);
    Task<(bool Success, string Message)> RegisterAsync(string username, string password, string confirmPassword, string role);

    /// <summary>Restores portal login from saved session only when personnel license is still valid.</summary>
    Task<User?> TryResumeValidPortalSessionAsync();

    Task ClearPortalSessionAsync();
}

public interface ILicenseService
{
    Task<(bool IsValid, string Message, int? DaysUntilExpiry)> ValidateLicenseAsync();
    Task<AppLicense?> GetCurrentLicenseAsync();
    Task UpdateLicenseAsync(AppLicense license);
}

public interface IBillingService
{
    Task<string> GetNextInvoiceNumberAsync();
    Task SetNextInvoiceNumberAsync(int nextNumber);
    Task<int> SaveInvoiceAsync(Invoice invoice, List<InvoiceItem> items, int? customerId, decimal? rewardPointsRedeemed = null);
    /// <summary>
    /// Takes the id of the invoice being replaced and a reason, matching what
    /// IInvoiceRepository.MarkInvoiceAsEditedAsync stores on the original.
    /// </summary>
    Task<int> SaveInvoiceEditedAsync(Invoice invoice, List<InvoiceItem> items, int editingInvoiceId, string editReason, decimal? rewardPointsRedeemed = null);
}
