/*
 * Signs users in and registers them through the remote portal API, then mirrors each portal
 * account as a local user row so the rest of the app has a User to work with. Login reads the
 * license key from settings and runs a settings recovery when the key is empty. It applies the
 * shop profile the portal returns, syncs the local row, stores the session token and clears the
 * older session keys from settings. Finally it starts a backup-schedule sync without waiting for
 * it.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using BillingApp.Repositories;
using BillingApp.Models;
using BillingApp.Security;

namespace BillingApp.Services;

public class AuthService : IAuthService
{
    /// <summary>
    /// Prefix stored in front of the random hash given to local mirror users, marking the row's
    /// password as not usable locally.
    /// </summary>
    private const string ShadowPasswordMarkerPrefix = "PORTAL:";
    /// <summary>
    /// Settings keys from an older session store; they are blanked after login and on session clear
    /// so no stale session data remains.
    /// </summary>
    private static readonly string[] LegacyPortalSessionKeys =
    [
        "DorreviaPortalSessionToken",
        "DorreviaPortalSessionExpiresUtc",
        "DorreviaPortalSubscriptionValidTo",
        "DorreviaPortalLastUsername",
        "DorreviaPortalMachineId"
    ];

    private readonly IUserRepository _userRepo;
    private readonly IAppSettingsRepository _settingsRepo;

    public AuthService(IUserRepository userRepo, IAppSettingsRepository settingsRepo)
    {
        _userRepo = userRepo;
        _settingsRepo = settingsRepo;
    }

    /// <summary>
    /// Spaces, underscores and hyphens are stripped before comparing, so "super_admin" and "Super
    /// Admin" both become "SuperAdmin". Every other value, including null, becomes "Admin".
    /// </summary>
    private static string NormalizeRole(string? role)
    {
        var r = (role ?? "Admin").Replace(" ", "").Replace("_", "").Replace("-", "");
        return r.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase) ? "SuperAdmin" : "Admin";
    }

    private async Task<User?> EnsureLocalShadowUserAsync(string username, string role, bool isApproved)
    {
        var uname = username.Trim();
        var normalizedRole = NormalizeRole(role);
        var existing = await _userRepo.GetByUsernameAsync(uname);
        // The hashed input is a fresh GUID plus username and tick count, so the stored value never
        // derives from the user's real password. The value is only written for new rows; existing
        // rows keep their current hash.
        var shadowHash = ShadowPasswordMarkerPrefix + PasswordHelper.Hash(Guid.NewGuid().ToString("N") + uname + DateTime.UtcNow.Ticks);
        if (existing is null)
        {
            var u = new User
            {
                Username = uname,
                PasswordHash = shadowHash,
                Role = normalizedRole,
                IsApproved = isApproved,
                IsActive = true,
                CreatedDate = DateTime.Now
            };
            await _userRepo.InsertAsync(u);
            // Re-reads the row so the caller gets what the repository stored, including the UserId
            // that LoginAsync passes to UpdateLastLoginAsync.
            return await _userRepo.GetByUsernameAsync(uname);
        }

        // An existing row is reactivated and takes the role and approval the portal reports,
        // overwriting any local changes to these fields.
        existing.Role = normalizedRole;
        existing.IsApproved = isApproved;
        existing.IsActive = true;
        await _userRepo.UpdateAsync(existing);
        return await _userRepo.GetByUsernameAsync(uname);
    }

    /// <summary>
    /// Sign-in is only via Dorrevia portal — there is no local password fallback or cached session resume.
    /// </summary>
    public Task<User?> TryResumeValidPortalSessionAsync() => Task.FromResult<User?>(null);

    public async Task<(bool Success, string Message, User? User)> LoginAsync(string username, string password)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return (false, "Please enter username and password.", null);

        var apiBase = BillingApp.Helpers.AppConstants.PortalUrl("https://pos-portal.example/PosApi");
        // An empty key triggers one recovery attempt and a re-read; if the key is still empty,
        // login stops before any network call.
        var license = (await _settingsRepo.GetValueAsync("DorreviaLicenseKey")).Trim();
        if (string.IsNullOrWhiteSpace(license))
        {
            await PortalSettingsRecoveryService.TryRecoverAsync(_settingsRepo, false);
            license = (await _settingsRepo.GetValueAsync("DorreviaLicenseKey")).Trim();
        }

        if (string.IsNullOrWhiteSpace(license))
        {
            return (false, "License key is not configured. Use \"Online license settings\" on the sign-in screen.", null);
        }

        var (loginOk, loginMessage, sessionToken, _, _, apiRole, shopName, shopAddress, shopPhone) =
            await DorreviaPosApiClient.PortalLoginAsync(apiBase, license, username, password);
        // A reported success without a session token is also treated as failure, since the token
        // is needed for PortalSessionStore.
        if (!loginOk || string.IsNullOrWhiteSpace(sessionToken))
        {
            return (false, loginMessage ?? "Portal login failed.", null);
        }

        // The shop details are applied before the local user is synced, so they are written even
        // if the later profile checks reject the login.
        await PortalShopProfileApplier.ApplyAsync(shopName, shopAddress, shopPhone);

        var portalUser = await EnsureLocalShadowUserAsync(username.Trim(), apiRole, isApproved: true);
        if (portalUser is null)
        {
            return (false, "Could not sync local user profile. Try again.", null);
        }

        if (!portalUser.IsActive)
            return (false, "Your account has been disabled. Contact administrator.", null);
        // Login is allowed when the account is approved or the role is SuperAdmin.
        if (!portalUser.IsApproved && portalUser.Role != "SuperAdmin")
            return (false, "Your account is pending approval.", null);

        await _userRepo.UpdateLastLoginAsync(portalUser.UserId);
        // The token is set only after every check passes, so a rejected login leaves no session
        // behind.
        PortalSessionStore.SetSession(sessionToken);
        await WipeLegacyPortalSessionSettingsAsync();
        // Started without awaiting; SyncFromServerAsync catches its own exceptions and returns
        // false, so a failure never reaches this login.
        _ = BackupScheduleSyncService.SyncFromServerAsync(CancellationToken.None);
        return (true, "Login successful.", portalUser);
    }

    /// <summary>
    /// Registration needs both the license key and the API secret; an empty value triggers one
    /// recovery attempt before the request is refused.
    /// </summary>
    public async Task<(bool Success, string Message)> RegisterAsync(string username, string password, string confirmPassword, string role)
    {
        if (string.IsNullOrWhiteSpace(username)) return (false, "Username is required.");
        if (string.IsNullOrWhiteSpace(password)) return (false, "Password is required.");
        if (password != confirmPassword) return (false, "Passwords do not match.");

        var normalizedRequested = NormalizeRole(role);
        if (normalizedRequested != "Admin" && normalizedRequested != "SuperAdmin")
            return (false, "Invalid role.");

        var apiBase = BillingApp.Helpers.AppConstants.PortalUrl("https://pos-portal.example/PosApi");
        var licenseKey = (await _settingsRepo.GetValueAsync("DorreviaLicenseKey")).Trim();
        var api = await _settingsRepo.GetValueAsync("DorreviaApiSecret");
        if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(api))
        {
            await PortalSettingsRecoveryService.TryRecoverAsync(_settingsRepo, false);
            licenseKey = (await _settingsRepo.GetValueAsync("DorreviaLicenseKey")).Trim();
            api = await _settingsRepo.GetValueAsync("DorreviaApiSecret");
        }

        if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(api))
        {
            return (false, "License key and API secret are required. Set them under \"Online license settings\" on the sign-in screen.");
        }

        var (ok, err, msg, serverRole, approvedToLogin) = await DorreviaPosApiClient.PortalRegisterAsync(
            apiBase, licenseKey, api, username.Trim(), password, role?.Trim() ?? "Admin");

        if (!ok)
        {
            return (false, err ?? "Registration failed.");
        }

        // The portal's role wins over the requested one. The local row gets the portal's approval
        // flag, so an unapproved account is stored but can't sign in until the portal approves it.
        var eff = NormalizeRole(serverRole ?? role);
        await EnsureLocalShadowUserAsync(username.Trim(), eff, approvedToLogin);
        return (true, msg ?? "Registration successful. An administrator must approve your account before you can sign in.");
    }

    public async Task ClearPortalSessionAsync()
    {
        PortalSessionStore.Clear();
        await WipeLegacyPortalSessionSettingsAsync();
    }

    /// <summary>
    /// Writes an empty string to each legacy key rather than deleting it.
    /// </summary>
    private async Task WipeLegacyPortalSessionSettingsAsync()
    {
        foreach (var key in LegacyPortalSessionKeys)
            await _settingsRepo.SetValueAsync(key, "");
    }
}
