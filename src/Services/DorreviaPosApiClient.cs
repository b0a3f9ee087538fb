/*
 * Wraps the portal's HTTP endpoints for the billing app: login, password change, installation
 * recovery, session verify, user registration, bill registration, and backup and sync-report
 * upload, listing and download. Each call trims the base URL, appends a fixed PHP path, posts JSON
 * or multipart content, and reads a JSON reply whose boolean "ok" decides success, with "error" as
 * the message otherwise. Send failures, unreadable replies and ok=false are returned as an
 * ok=false tuple with a readable error rather than thrown. Shop-level calls send licence and
 * secret as headers, while login, password change, recovery and verify put the machine id in the
 * JSON body. Uploads open the local file through a retrying opener, and the download streams to
 * disk while reporting progress.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BillingApp.Helpers;

namespace BillingApp.Services;

/// <summary>DorreVia portal HTTP API (login, bill register, backups, sync reports). No database access.</summary>
public static class DorreviaPosApiClient
{
    /// <summary>
    /// Shared client for the short JSON calls. Upload, download and sync-report calls build their
    /// own clients with longer timeouts, so large file transfers are not cut off at 30 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// The naming policy renames object properties, not dictionary keys, so the request
    /// dictionaries below spell their keys in snake_case themselves.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSnakeWrite = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Returns null when the property is absent or JSON null. A string comes back as is, and any
    /// other kind comes back as its JSON text, so a number 42 gives "42". TryGetProperty throws if
    /// root is not an object, for example when the reply is a JSON array. Callers let that
    /// exception reach their catch blocks, which report an unreadable response.
    /// </summary>
    private static string? JsonOptionalString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;
        if (el.ValueKind == JsonValueKind.String)
            return el.GetString();
        return el.ToString();
    }

    /// <summary>Short preview for error messages when an endpoint returns non-JSON (for example HTML 404).</summary>
    private static string SummarizeBody(string? text, int maxLen = 300)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "(empty response body)";
        var t = text!.Trim().Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        if (t.Length > maxLen)
            return t[..maxLen] + "…";
        return t;
    }

    /// <summary>Browser URL: {apiBase}/bills/view.php?token=...</summary>
    public static string BuildBillViewUrl(string apiBaseUrl, string token)
    {
        var root = apiBaseUrl.Trim().TrimEnd('/');
        return $"{root}/bills/view.php?token={Uri.EscapeDataString(token)}";
    }

    /// <summary>
    /// Fields mirror the schedule object in the get_schedule reply. The defaults match the
    /// fallbacks GetBackupScheduleAsync uses when a field is missing, so a bare object and a
    /// missing field yield the same values.
    /// </summary>
    public sealed class PosBackupScheduleDto
    {
        public bool IsEnabled { get; set; }
        public string Destination { get; set; } = "local";
        public string Frequency { get; set; } = "daily";
        public string RunAtTime { get; set; } = "02:00:00";
        /// <summary>
        /// Stays null unless the server sends a JSON number for run_weekday.
        /// </summary>
        public int? RunWeekday { get; set; }
        public string TimezoneName { get; set; } = "Asia/Kolkata";
        public int RetentionDays { get; set; } = 30;
    }

    /// <summary>
    /// Filled by ListBackupsAsync, where each string falls back to empty and the size falls back to
    /// 0. RelativePath and ShopFolder are the values DownloadBackupAsync sends back to fetch the
    /// file.
    /// </summary>
    public sealed class ServerBackupFileDto
    {
        public string FileName { get; set; } = "";
        public string RelativePath { get; set; } = "";
        public string BackupDate { get; set; } = "";
        public long SizeBytes { get; set; }
        public string ShopFolder { get; set; } = "";
    }

    /// <summary>Portal login (license + username + password).</summary>
    public static async Task<(bool ok, string? error, string? sessionToken, string? expiresAt, string? subscriptionValidTo, string? role, string? shopName, string? shopAddress, string? shopPhone)>
        PortalLoginAsync(string apiBaseUrl, string licenseKey, string username, string password, CancellationToken ct = default)
    {
        // The tuple carries, in order: success flag, error text, session token, expiry,
        // subscription end, role, and the shop's name, address and phone. All data slots are null
        // on failure.
        var root = apiBaseUrl.Trim().TrimEnd('/');
        var url = root + "/auth/login.php";
        // Licence and username are trimmed but the password is sent exactly as typed, so leading
        // or trailing spaces count as part of it.
        var body = new Dictionary<string, string>
        {
            ["license_key"] = licenseKey.Trim(),
            ["username"] = username.Trim(),
            ["password"] = password,
            ["machine_id"] = MachineIdProvider.GetMachineId()
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new StringContent(JsonSerializer.Serialize(body, JsonSnakeWrite), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        // Any exception from sending, including cancellation and timeout, is turned into a failure
        // tuple instead of being thrown. Reading the body on the next line sits outside this try,
        // so errors there do reach the caller.
        try { resp = await Http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            return (false, "Cannot reach portal API: " + ex.Message, null, null, null, null, null, null, null);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            // The HTTP status is not checked here: a 4xx reply whose JSON says ok:false still
            // surfaces the server's own error text. If "ok" exists but is not a boolean,
            // GetBoolean throws and the catch below reports an unreadable response.
            if (!r.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            {
                var err = JsonOptionalString(r, "error") ?? "Login failed.";
                return (false, err, null, null, null, null, null, null, null);
            }

            // Each field may be null even on success when the server omits it or sends JSON null.
            var token = JsonOptionalString(r, "session_token");
            var exp = JsonOptionalString(r, "expires_at");
            var subUntil = JsonOptionalString(r, "subscription_valid_to");
            var role = JsonOptionalString(r, "role");
            var shopName = JsonOptionalString(r, "shop_name");
            var shopAddr = JsonOptionalString(r, "shop_address");
            var shopPhone = JsonOptionalString(r, "shop_phone");
            return (true, null, token, exp, subUntil, role, shopName, shopAddr, shopPhone);
        }
        catch (Exception ex)
        {
            // Reached for non-JSON bodies, non-object JSON, or a non-boolean "ok". The message
            // includes the status code and a one-line preview, for example "HTTP 404. <html>…".
            var hint = $"HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}";
            // A body starting with "<" is taken as an HTML page, which usually means the URL hit a
            // web page rather than a PHP endpoint.
            if (text.TrimStart().StartsWith("<", StringComparison.Ordinal))
                hint += "\r\nThe server returned HTML (check API base URL and that PHP is running).";
            return (false, $"Could not read portal response. {hint}\r\n({ex.GetType().Name})", null, null, null, null, null, null, null);
        }
    }

    /// <summary>
    /// Same request and reply handling as PortalLoginAsync. A successful change returns (true,
    /// null) and reads nothing else from the reply.
    /// </summary>
    public static async Task<(bool ok, string? error)> PortalChangePasswordAsync(
        string apiBaseUrl,
        string licenseKey,
        string username,
        string currentPassword,
        string newPassword,
        CancellationToken ct = default)
    {
        var root = apiBaseUrl.Trim().TrimEnd('/');
        var url = root + "/auth/change_password.php";
        // Both passwords are sent untrimmed, while licence key and username are trimmed.
        var body = new Dictionary<string, string>
        {
            ["license_key"] = licenseKey.Trim(),
            ["username"] = username.Trim(),
            ["current_password"] = currentPassword,
            ["new_password"] = newPassword,
            ["machine_id"] = MachineIdProvider.GetMachineId()
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new StringContent(JsonSerializer.Serialize(body, JsonSnakeWrite), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try { resp = await Http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            return (false, "Cannot reach portal API: " + ex.Message);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            if (!r.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            {
                var err = JsonOptionalString(r, "error") ?? "Change password failed.";
                return (false, err);
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            var hint = $"HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}";
            if (text.TrimStart().StartsWith("<", StringComparison.Ordinal))
                hint += "\r\nThe server returned HTML (check API base URL and that PHP is running).";
            return (false, $"Could not read portal response. {hint}\r\n({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Identifies the installation only by this machine's id, with no licence or credentials. On
    /// success it hands back the licence key, API secret and shop details the server holds for that
    /// machine.
    /// </summary>
    public static async Task<(bool ok, string? error, string? licenseKey, string? apiSecret, string? shopName, string? shopAddress, string? shopPhone)>
        RecoverPortalSettingsByMachineAsync(
            string apiBaseUrl,
            CancellationToken ct = default)
    {
        var root = apiBaseUrl.Trim().TrimEnd('/');
        var url = root + "/auth/recover_installation.php";
        var body = new Dictionary<string, string>
        {
            ["machine_id"] = MachineIdProvider.GetMachineId()
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new StringContent(JsonSerializer.Serialize(body, JsonSnakeWrite), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try { resp = await Http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            return (false, "Cannot reach portal API: " + ex.Message, null, null, null, null, null);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            if (!r.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            {
                var err = JsonOptionalString(r, "error") ?? "Recovery failed.";
                return (false, err, null, null, null, null, null);
            }

            // Any of these may be null when the server omits the field, even though ok is true.
            return (
                true,
                null,
                JsonOptionalString(r, "license_key"),
                JsonOptionalString(r, "api_secret"),
                JsonOptionalString(r, "shop_name"),
                JsonOptionalString(r, "shop_address"),
                JsonOptionalString(r, "shop_phone")
            );
        }
        catch (Exception ex)
        {
            var hint = $"HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}";
            if (text.TrimStart().StartsWith("<", StringComparison.Ordinal))
                hint += "\r\nThe server returned HTML (check API base URL and that PHP is running).";
            return (false, $"Could not read portal response. {hint}\r\n({ex.GetType().Name})", null, null, null, null, null);
        }
    }

    /// <summary>
    /// Checks a stored session token against the portal, sending the trimmed token together with
    /// the machine id.
    /// </summary>
    public static async Task<(bool ok, string? error, string? expiresAt, string? username, string? role, string? shopName, string? shopAddress, string? shopPhone)>
        PortalVerifyAsync(string apiBaseUrl, string sessionToken, CancellationToken ct = default)
    {
        var root = apiBaseUrl.Trim().TrimEnd('/');
        var url = root + "/auth/verify.php";
        var body = new Dictionary<string, string>
        {
            ["session_token"] = sessionToken.Trim(),
            ["machine_id"] = MachineIdProvider.GetMachineId()
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new StringContent(JsonSerializer.Serialize(body, JsonSnakeWrite), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try { resp = await Http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            return (false, "Cannot reach portal API: " + ex.Message, null, null, null, null, null, null);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            if (!r.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            {
                var err = JsonOptionalString(r, "error") ?? "Verify failed.";
                return (false, err, null, null, null, null, null, null);
            }
            // The reply's expires_at is not read here.
            var subUntil = JsonOptionalString(r, "subscription_valid_to");
            var username = JsonOptionalString(r, "username");
            var role = JsonOptionalString(r, "role");
            var shopName = JsonOptionalString(r, "shop_name");
            var shopAddr = JsonOptionalString(r, "shop_address");
            var shopPhone = JsonOptionalString(r, "shop_phone");
            return (true, null, subUntil, username, role, shopName, shopAddr, shopPhone);
        }
        catch (Exception ex)
        {
            // Unlike the other auth calls, this message omits the HTML hint but still includes
            // status and body preview.
            return (false, $"Could not read portal response. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}\r\n({ex.GetType().Name})", null, null, null, null, null, null);
        }
    }

    /// <summary>Registers a portal login; the result tells whether it is already approved. Licence + API secret in headers.</summary>
    public static async Task<(bool ok, string? error, string? message, string? roleName, bool alreadyApproved)> PortalRegisterAsync(
        string apiBaseUrl,
        string licenseKey,
        string apiSecret,
        string username,
        string password,
        string role,
        CancellationToken ct = default)
    {
        // Authorization travels in the X-Dorrevia-License and X-Dorrevia-Secret headers rather
        // than the body, and this request sends no machine id.
        var root = apiBaseUrl.Trim().TrimEnd('/');
        var url = root + "/auth/register.php";
        var body = new Dictionary<string, string>
        {
            ["username"] = username.Trim(),
            ["password"] = password,
            ["role"] = role.Trim()
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", licenseKey.Trim());
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", apiSecret);
        req.Content = new StringContent(JsonSerializer.Serialize(body, JsonSnakeWrite), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try { resp = await Http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            return (false, "Cannot reach portal API: " + ex.Message, null, null, false);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            if (!r.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            {
                var err = JsonOptionalString(r, "error") ?? "Registration failed.";
                return (false, err, null, null, false);
            }

            var message = JsonOptionalString(r, "message");
            var roleName = JsonOptionalString(r, "role_name");
            // Approval defaults to true, and only an explicit JSON false flips it. A missing
            // is_approved, null, 0 or the string "false" all leave it true.
            var approved = true;
            if (r.TryGetProperty("is_approved", out var ap) && ap.ValueKind == JsonValueKind.False)
                approved = false;
            return (true, null, message, roleName, approved);
        }
        catch (Exception ex)
        {
            var hint = $"HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}";
            if (text.TrimStart().StartsWith("<", StringComparison.Ordinal))
                hint += "\r\nThe server returned HTML (check API base URL and that PHP is running).";
            return (false, $"Could not read portal response. {hint}\r\n({ex.GetType().Name})", null, null, false);
        }
    }

    /// <summary>Upload sale summary; returns public token for View Bill URL.</summary>
    public static async Task<(bool ok, string? error, string? token)> RegisterBillAsync(
        string apiBaseUrl,
        string licenseKey,
        string apiSecret,
        string invoiceNumber,
        string? shopName,
        IReadOnlyDictionary<string, object?> payload,
        CancellationToken ct = default)
    {
        // The sale data is nested under "payload" next to the invoice number and shop name. The
        // payload dictionary is serialized as is, so its keys must already be in the form the
        // server expects.
        var root = apiBaseUrl.Trim().TrimEnd('/');
        var url = root + "/bills/register.php";
        var body = new Dictionary<string, object?>
        {
            ["invoice_number"] = invoiceNumber,
            ["shop_name"] = shopName,
            ["payload"] = payload
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", licenseKey.Trim());
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", apiSecret);
        // Bill, backup and sync calls add the machine id as a header on top of licence and secret.
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Machine-Id", BillingApp.Helpers.MachineIdProvider.GetMachineId());
        req.Content = new StringContent(JsonSerializer.Serialize(body, JsonSnakeWrite), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try { resp = await Http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            return (false, "Cannot reach bill API: " + ex.Message, null);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            if (!r.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            {
                var err = JsonOptionalString(r, "error") ?? "Register bill failed.";
                return (false, err, null);
            }
            // The token can be null even when ok is true if the server omits it. Callers need a
            // non-null token before passing it to BuildBillViewUrl.
            var token = JsonOptionalString(r, "token");
            return (true, null, token);
        }
        catch (Exception ex)
        {
            return (false, $"Could not read bill API response. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}\r\n({ex.GetType().Name})", null);
        }
    }

    /// <summary>
    /// Returns ok, error, the schedule, the installation id and a shop label. On failure these are
    /// null, 0 and null.
    /// </summary>
    public static async Task<(bool ok, string? error, PosBackupScheduleDto? schedule, int installationId, string? shopLabel)>
        GetBackupScheduleAsync(string apiBaseUrl, string licenseKey, string apiSecret, CancellationToken ct = default)
    {
        var root = apiBaseUrl.Trim().TrimEnd('/');
        var url = root + "/backup/get_schedule.php";

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", licenseKey.Trim());
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", apiSecret);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Machine-Id", BillingApp.Helpers.MachineIdProvider.GetMachineId());
        // The body is an empty JSON object because the installation is identified entirely by the
        // headers.
        req.Content = new StringContent("{}", Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try { resp = await Http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            return (false, "Cannot reach backup API: " + ex.Message, null, 0, null);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            if (!r.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            {
                var err = JsonOptionalString(r, "error") ?? "Could not load backup schedule.";
                return (false, err, null, 0, null);
            }

            // A missing, null, text or non-integer installation_id becomes 0. Callers cannot tell
            // that case apart from a real id of 0.
            var instId = r.TryGetProperty("installation_id", out var iid) && iid.ValueKind == JsonValueKind.Number && iid.TryGetInt32(out var parsedId) ? parsedId : 0;
            var shopLabel = JsonOptionalString(r, "shop_label");
            PosBackupScheduleDto? schedule = null;
            // A missing or non-object schedule still returns ok=true, with the schedule as null.
            if (r.TryGetProperty("schedule", out var sch) && sch.ValueKind == JsonValueKind.Object)
            {
                // Each missing field falls back to the same default the DTO declares.
                schedule = new PosBackupScheduleDto
                {
                    IsEnabled = ReadJsonBool(sch, "is_enabled"),
                    Destination = JsonOptionalString(sch, "destination") ?? "local",
                    Frequency = JsonOptionalString(sch, "frequency") ?? "daily",
                    RunAtTime = JsonOptionalString(sch, "run_at_time") ?? "02:00:00",
                    RunWeekday = sch.TryGetProperty("run_weekday", out var wd) && wd.ValueKind == JsonValueKind.Number
                        ? wd.GetInt32()
                        : null,
                    TimezoneName = JsonOptionalString(sch, "timezone_name") ?? "Asia/Kolkata",
                    RetentionDays = sch.TryGetProperty("retention_days", out var ret) && ret.ValueKind == JsonValueKind.Number && ret.TryGetInt32(out var retDays)
                        ? retDays : 30
                };
            }

            return (true, null, schedule, instId, shopLabel);
        }
        catch (Exception ex)
        {
            return (false, $"Could not read backup schedule response. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}\r\n({ex.GetType().Name})", null, 0, null);
        }
    }

    /// <summary>
    /// Accepts several encodings of a boolean. true or false map directly, a number is true when it
    /// is a non-zero integer (1 gives true, 0 and 2.5 give false), and a string is true only for
    /// "1" or "true" in any case. Missing, null, "yes" and every other value give false.
    /// </summary>
    private static bool ReadJsonBool(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el))
            return false;
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => el.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => el.GetString() is { } s && (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)),
            _ => false
        };
    }

    /// <summary>
    /// The result carries the server's saved_path on success. The manual flag adds a header only
    /// when true.
    /// </summary>
    public static async Task<(bool ok, string? error, string? savedPath)> UploadBackupAsync(
        string apiBaseUrl,
        string licenseKey,
        string apiSecret,
        string localFilePath,
        bool manual = false,
        IProgress<BackupProgressInfo>? progress = null,
        CancellationToken ct = default)
    {
        var root = apiBaseUrl.Trim().TrimEnd('/');
        var url = root + "/backup/upload.php";

        // The file is opened before the request is built. If every retry fails, the IOException
        // propagates to the caller instead of becoming a failure tuple.
        using var fs = await OpenBackupFileForUploadAsync(localFilePath, ct).ConfigureAwait(false);
        using var streamContent = new StreamContent(fs);
        streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

        using var content = new MultipartFormDataContent();
        // The server reads the file from the multipart field "backup_file", under the local file's
        // name.
        content.Add(streamContent, "backup_file", Path.GetFileName(localFilePath));

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", licenseKey.Trim());
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", apiSecret);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Machine-Id", BillingApp.Helpers.MachineIdProvider.GetMachineId());
        if (manual)
            req.Headers.TryAddWithoutValidation("X-Dorrevia-Backup-Manual", "1");
        req.Content = content;

        // A dedicated client with a 10-minute timeout, disposed when the method returns. The
        // shared 30-second client would be too short for large archives.
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        HttpResponseMessage resp;
        try
        {
            // Only this fixed 80 percent is reported here. Completion is not reported by this
            // method.
            progress?.Report(new BackupProgressInfo { Stage = "Uploading to DorreVia server…", Percent = 80 });
            // ResponseHeadersRead lets the call return as soon as headers arrive. The JSON body is
            // then read in full just below.
            resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (false, "Cannot reach backup API: " + ex.Message, null);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            if (!r.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            {
                var err = JsonOptionalString(r, "error") ?? "Backup upload failed.";
                return (false, err, null);
            }

            var savedPath = JsonOptionalString(r, "saved_path");
            return (true, null, savedPath);
        }
        catch (Exception ex)
        {
            return (false, $"Could not read backup API response. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}\r\n({ex.GetType().Name})", null);
        }
    }

    /// <summary>
    /// Makes up to 12 attempts to open the file, waiting 50, 100, … 600 ms after each IOException,
    /// about 3.9 seconds of waiting in total. FileShare.ReadWrite allows opening a file that
    /// another handle still has open for writing. FileNotFoundException is an IOException, so a
    /// missing file is also retried 12 times before it is thrown.
    /// </summary>
    private static async Task<FileStream> OpenBackupFileForUploadAsync(string path, CancellationToken ct)
    {
        Exception? last = null;
        for (var i = 0; i < 12; i++)
        {
            // Cancellation is checked before each attempt and during each delay, and throws
            // OperationCanceledException.
            ct.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (IOException ex)
            {
                last = ex;
                await Task.Delay(50 * (i + 1), ct).ConfigureAwait(false);
            }
        }

        // Every failed attempt stores its exception, so the loop ends with the last one set. The
        // fallback IOException only covers a null.
        throw last ?? new IOException("Backup file is in use by another process.");
    }

    /// <summary>
    /// Same flow as UploadBackupAsync, but the file goes in the "report_file" field with a
    /// spreadsheet content type, uses a 5-minute client and reports no progress.
    /// </summary>
    public static async Task<(bool ok, string? error, string? savedPath)> UploadSyncReportAsync(
        string apiBaseUrl,
        string licenseKey,
        string apiSecret,
        string localFilePath,
        CancellationToken ct = default)
    {
        var root = apiBaseUrl.Trim().TrimEnd('/');
        var url = root + "/sync/upload_sync_report.php";

        using var fs = await OpenBackupFileForUploadAsync(localFilePath, ct).ConfigureAwait(false);
        using var streamContent = new StreamContent(fs);
        streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");

        using var content = new MultipartFormDataContent();
        content.Add(streamContent, "report_file", Path.GetFileName(localFilePath));

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", licenseKey.Trim());
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", apiSecret);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Machine-Id", BillingApp.Helpers.MachineIdProvider.GetMachineId());
        req.Content = content;

        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        HttpResponseMessage resp;
        try
        {
            resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (false, "Cannot reach sync report API: " + ex.Message, null);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            if (!r.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            {
                var err = JsonOptionalString(r, "error") ?? "Sync report upload failed.";
                return (false, err, null);
            }

            return (true, null, JsonOptionalString(r, "saved_path"));
        }
        catch (Exception ex)
        {
            return (false, $"Could not read sync report API response. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}\r\n({ex.GetType().Name})", null);
        }
    }

    /// <summary>
    /// Every return path, including failures, gives non-null lists, so callers can enumerate files
    /// and searchedDirs without null checks.
    /// </summary>
    public static async Task<(bool ok, string? error, List<ServerBackupFileDto> files, string? shopSlug, string? searchedFolder, List<string> searchedDirs)>
        ListBackupsAsync(string apiBaseUrl, string licenseKey, string apiSecret, CancellationToken ct = default)
    {
        var root = apiBaseUrl.Trim().TrimEnd('/');
        var url = root + "/backup/list.php";

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", licenseKey.Trim());
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", apiSecret);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Machine-Id", BillingApp.Helpers.MachineIdProvider.GetMachineId());
        req.Content = new StringContent("{}", Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try { resp = await Http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            return (false, "Cannot reach backup API: " + ex.Message, new List<ServerBackupFileDto>(), null, null, new List<string>());
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            if (!r.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            {
                return (false, JsonOptionalString(r, "error") ?? "Could not list backups.", new List<ServerBackupFileDto>(), null, null, new List<string>());
            }

            var files = new List<ServerBackupFileDto>();
            // Missing or null fields become empty strings and size becomes 0. An array element
            // that is not an object makes TryGetProperty throw, and the whole reply is reported as
            // unreadable.
            if (r.TryGetProperty("files", out var files_el) && files_el.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in files_el.EnumerateArray())
                {
                    files.Add(new ServerBackupFileDto
                    {
                        FileName = JsonOptionalString(el, "file_name") ?? "",
                        RelativePath = JsonOptionalString(el, "relative_path") ?? "",
                        BackupDate = JsonOptionalString(el, "backup_date") ?? "",
                        SizeBytes = el.TryGetProperty("size_bytes", out var sz_el) && sz_el.ValueKind == JsonValueKind.Number && sz_el.TryGetInt64(out var sz) ? sz : 0L,
                        ShopFolder = JsonOptionalString(el, "shop_folder") ?? ""
                    });
                }
            }

            var shopSlug = JsonOptionalString(r, "shop_slug");
            // The reply's backup_folder_name is returned as searchedFolder.
            var searchedFolder = JsonOptionalString(r, "backup_folder_name");
            var searchedDirs = new List<string>();
            if (r.TryGetProperty("searched_dirs", out var dirs_el) && dirs_el.ValueKind == JsonValueKind.Array)
            {
                foreach (var d in dirs_el.EnumerateArray())
                {
                    // Non-string entries in searched_dirs are skipped, and JSON null would add an
                    // empty string.
                    if (d.ValueKind == JsonValueKind.String)
                        searchedDirs.Add(d.GetString() ?? "");
                }
            }

            return (true, null, files, shopSlug, searchedFolder, searchedDirs);
        }
        catch (Exception ex)
        {
            return (false, $"Could not read backup list response. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}\r\n({ex.GetType().Name})", new List<ServerBackupFileDto>(), null, null, new List<string>());
        }
    }

    /// <summary>
    /// Fetches one server backup by the relativePath and shopFolder that ListBackupsAsync returned,
    /// and writes it to localDestPath.
    /// </summary>
    public static async Task<(bool ok, string? error)> DownloadBackupAsync(
        string apiBaseUrl,
        string licenseKey,
        string apiSecret,
        string relativePath,
        string? shopFolder,
        string localDestPath,
        IProgress<BackupProgressInfo>? progress = null,
        CancellationToken ct = default)
    {
        var root = apiBaseUrl.Trim().TrimEnd('/');
        var url = root + "/backup/download.php";

        var body = new Dictionary<string, object>
        {
            ["relative_path"] = relativePath
        };
        // shop_folder is sent only when non-blank, so the server applies its own default when it
        // is absent.
        if (!string.IsNullOrWhiteSpace(shopFolder))
            body["shop_folder"] = shopFolder.Trim();

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", licenseKey.Trim());
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", apiSecret);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Machine-Id", BillingApp.Helpers.MachineIdProvider.GetMachineId());
        req.Content = new StringContent(JsonSerializer.Serialize(body, JsonSnakeWrite), Encoding.UTF8, "application/json");

        // 15-minute timeout for large downloads. ResponseHeadersRead below starts the transfer
        // without buffering the whole file in memory.
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        HttpResponseMessage resp;
        try
        {
            progress?.Report(new BackupProgressInfo { Stage = "Downloading backup from DorreVia…", Percent = 20 });
            resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (false, "Cannot reach backup API: " + ex.Message);
        }

        // On a non-success status the body, often a JSON or HTML error, is read as text into the
        // message. On success the body is treated as raw file bytes, with no JSON check.
        if (!resp.IsSuccessStatusCode)
        {
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return (false, $"Download failed. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}");
        }

        // A bare file name has no directory part, and then nothing is created.
        var dest = Path.GetDirectoryName(localDestPath);
        if (!string.IsNullOrEmpty(dest))
            Directory.CreateDirectory(dest);

        using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileMode.Create overwrites an existing file at the destination. An exception during the
        // copy propagates rather than becoming a failure tuple.
        using var fs = new FileStream(localDestPath, FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[1024 * 80];
        // Without a Content-Length header, total stays 0 and only the start and finish progress
        // values are reported.
        var total = resp.Content.Headers.ContentLength ?? 0L;
        long read = 0;
        int n;
        while ((n = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await fs.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            read += n;
            if (total > 0)
            {
                // Maps the download onto 20 to 90 percent. For example, 50 MB read of 100 MB gives
                // 20 + 35 = 55. The multiplication is done in long, so multi-gigabyte sizes do not
                // overflow.
                var pct = 20 + (int)(read * 70 / total);
                // If the server sends more bytes than it declared, pct can pass 90, and the cap
                // holds it at 95 until the final 100.
                progress?.Report(new BackupProgressInfo { Stage = "Downloading backup from DorreVia…", Percent = Math.Min(95, pct) });
            }
        }

        progress?.Report(new BackupProgressInfo { Stage = "Download complete", Percent = 100 });
        return (true, null);
    }
}
