using BillingApp.Database;
using BillingApp.Helpers;
using BillingApp.Services;
using Microsoft.Data.Sqlite;
using static BillingApp.Tests.PortalStub;

namespace BillingApp.Tests;

/// <summary>The program's portal calls against the local stand-in (stubs/portal_stub.py).</summary>
public class PortalTests
{
    private static string Api => AppConstants.PortalUrl(AppConstants.DorreviaApiBaseUrl);

    [Fact]
    public async Task Register_then_sign_in_brings_the_backup_schedule_and_a_wrong_password_is_refused()
    {
        TestDb.Reset();
        using var portal = PortalStub.Start();
        // The schedule is written before sign-in so that the schedule sync started by sign-in
        // reads it. "9:05" is expected back as "09:05:00", and weekday 3 and 14 retention days are
        // expected unchanged.
        File.WriteAllText(Path.Combine(portal.DataDir, "schedule.json"),
            "{\"is_enabled\": true, \"destination\": \"both\", \"frequency\": \"weekly\", \"run_at_time\": \"9:05\", \"run_weekday\": 3, \"retention_days\": 14}");
        await portal.SignUpAsync();

        Assert.Equal("Admin", (await portal.SignInAsync()).Role);
        var schedule = await AppServices.BackupScheduleRepository.GetAsync();
        Assert.True(schedule.IsEnabled);
        Assert.Equal(("both", "weekly", "09:05:00", 3, 14, 1),
            (schedule.Destination, schedule.Frequency, schedule.RunAtTime, schedule.RunWeekday, schedule.RetentionDays, schedule.InstallationId));

        // A wrong password gets one combined message that does not say whether the key, the user
        // or the password was wrong.
        var wrong = await AppServices.AuthService.LoginAsync(User, "not-it");
        Assert.False(wrong.Success);
        Assert.Equal("Invalid licence key, username or password.", wrong.Message);
    }

    /// <summary>A portal that sends its numbers as other JSON types: one call answered with this body on a free local port.</summary>
    private static async Task<T> AnsweredWith<T>(string body, Func<string, Task<T>> call)
    {
        // Binding port 0 lets the system pick a free port; the socket is released at once so that
        // HttpListener can bind the same port.
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var url = $"http://127.0.0.1:{((System.Net.IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // Only the first request is answered: the body is written once the first context arrives,
        // and the response is then closed.
        var answer = listener.GetContextAsync().ContinueWith(t =>
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            t.Result.Response.ContentType = "application/json";
            t.Result.Response.OutputStream.Write(bytes, 0, bytes.Length);
            t.Result.Response.Close();
        });
        var result = await call(url);
        // The answer task is awaited after the call so that a failure while writing the response
        // also fails the test.
        await answer;
        return result;
    }

    /// <summary>
    /// The cases are: installation id as text "7" → 0, as number 7 → 7, as null → 0. Weekday "3"
    /// sent as text is read as null, and retention days "14" as text or null falls back to 30.
    /// </summary>
    [Theory]
    [InlineData("\"7\"", "{\"is_enabled\": true}")]
    [InlineData("7", "{\"is_enabled\": true, \"run_weekday\": \"3\", \"retention_days\": \"14\"}")]
    [InlineData("null", "{\"is_enabled\": true, \"retention_days\": null}")]
    public async Task A_schedule_whose_numbers_come_as_text_or_null_is_read_with_their_defaults(string installationId, string schedule)
    {
        var (ok, error, read, installId, _) = await AnsweredWith(
            $"{{\"ok\": true, \"installation_id\": {installationId}, \"schedule\": {schedule}}}",
            url => DorreviaPosApiClient.GetBackupScheduleAsync(url, License, Secret));

        Assert.True(ok, error);
        Assert.True(read!.IsEnabled);
        Assert.Equal((installationId == "7" ? 7 : 0, null, 30), (installId, read.RunWeekday, read.RetentionDays));
    }

    [Fact]
    public async Task After_sign_in_the_licence_check_is_refused_by_the_server()
    {
        TestDb.Reset();
        using var portal = PortalStub.Start();
        await portal.SignUpAsync();
        await portal.SignInAsync();

        var (valid, message, _) = await AppServices.LicenseService.ValidateLicenseAsync();
        Assert.False(valid);
        Assert.StartsWith("Subscription not active", message);
        await AppServices.AppSettingsRepository.SetValueAsync("LicenseServerBaseUrl", portal.Url);
        await AppServices.AppSettingsRepository.SetValueAsync("LicenseSystemId", "SYS-1");
        Assert.Equal((true, false, "License server returned an error."), await AppServices.ServerLicenseSyncService.TrySyncAsync(User));
    }

    [Fact]
    public async Task A_new_database_recovers_its_licence_settings_by_machine_id_when_signing_in()
    {
        TestDb.Reset();
        using var portal = PortalStub.Start();
        Assert.Equal((false, "No installation is registered for this machine."),
            await PortalSettingsRecoveryService.TryRecoverAsync(AppServices.AppSettingsRepository));
        await portal.SignUpAsync();
        await portal.SignInAsync();

        // Resetting wipes the stored key and secret; signing in alone brings both back from the
        // portal.
        TestDb.Reset();
        await portal.SignInAsync();
        Assert.Equal(License, await AppServices.AppSettingsRepository.GetValueAsync("DorreviaLicenseKey"));
        Assert.Equal(Secret, await AppServices.AppSettingsRepository.GetValueAsync("DorreviaApiSecret"));
    }

    [Fact]
    public async Task A_backup_is_uploaded_listed_downloaded_byte_for_byte_and_restored()
    {
        await CoreTests.SeedAsync();
        using var portal = PortalStub.Start();
        await portal.SignUpAsync();
        var folder = Path.Combine(portal.DataDir, "client");

        // The backup is written to the local folder and uploaded. The listing must then hold
        // exactly that one file, with the same name and byte size as the local copy.
        var (ok, message, backupPath) = await BackupService.BackupAsync(folder);
        Assert.True(ok, message);
        var list = await DorreviaPosApiClient.ListBackupsAsync(Api, License, Secret);
        var file = Assert.Single(list.files);
        Assert.Equal((Path.GetFileName(backupPath), new FileInfo(backupPath).Length), (file.FileName, file.SizeBytes));
        var downloaded = Path.Combine(folder, "downloaded.db");
        // The download uses the relative path and shop folder exactly as the listing gave them.
        var download = await DorreviaPosApiClient.DownloadBackupAsync(Api, License, Secret, file.RelativePath, file.ShopFolder, downloaded);
        Assert.True(download.ok, download.error);
        Assert.Equal(File.ReadAllBytes(backupPath), File.ReadAllBytes(downloaded));

        // The database is reset and the downloaded copy restored, which brings back both seeded
        // products.
        TestDb.Reset();
        Assert.True(BackupService.Restore(downloaded).Success);
        Assert.Equal(2, (await AppServices.ProductRepository.GetAllAsync()).Count);
    }

    [Fact]
    public async Task A_backup_listed_with_its_size_as_text_or_null_is_listed_with_size_0()
    {
        // A size sent as the text "2048" and a size sent as null are both listed as 0.
        var list = await AnsweredWith(
            "{\"ok\": true, \"files\": [{\"file_name\": \"a.db\", \"size_bytes\": \"2048\"}, {\"file_name\": \"b.db\", \"size_bytes\": null}]}",
            url => DorreviaPosApiClient.ListBackupsAsync(url, License, Secret));

        Assert.True(list.ok, list.error);
        Assert.Equal(new[] { ("a.db", 0L), ("b.db", 0L) }, list.files.Select(f => (f.FileName, f.SizeBytes)));
    }

    [Fact]
    public async Task On_demand_catalog_sync_carries_a_product_edit_from_one_database_to_another()
    {
        var (_, milk, _) = await CoreTests.SeedAsync();
        using var portal = PortalStub.Start();
        await portal.SignUpAsync();
        var dbPath = DatabaseInitializer.GetDatabasePath();
        var secondDb = Path.Combine(portal.DataDir, "second.db");
        // Pools are cleared so that no pooled connection holds the database file while it is
        // copied.
        SqliteConnection.ClearAllPools();
        // The copy is taken before the edit and later stands in for a second till that has not
        // seen it.
        File.Copy(dbPath, secondDb);
        // Sync times have whole seconds: the server's stamp must come after the copy's own rows.
        await Task.Delay(1100);
        milk.ProductName = "Milk 1L Toned";
        milk.SellingPrice = 58;
        await AppServices.ProductRepository.UpdateAsync(milk);
        // The first sync uploads the edited name and price.
        var first = await AppServices.CatalogSyncService.RunOnDemandSyncAsync();
        Assert.True(first.Ok, first.Message);

        SqliteConnection.ClearAllPools();
        // Putting the pre-edit copy back makes the services run on the stale database, so the
        // second sync has to bring the edit down from the server.
        File.Copy(secondDb, dbPath, true);
        var second = await AppServices.CatalogSyncService.RunOnDemandSyncAsync();
        Assert.True(second.Ok, second.Message);
        var synced = await AppServices.ProductRepository.GetByIdAsync(milk.ProductId);
        Assert.Equal(("Milk 1L Toned", 58m), (synced!.ProductName, synced.SellingPrice));
        Assert.NotNull(second.Report!.SavedServerPath);
    }

    [Fact]
    public async Task Server_edits_from_another_till_still_arrive_after_an_immediate_upload_here()
    {
        var (_, milk, rice) = await CoreTests.SeedAsync();
        using var portal = PortalStub.Start();
        await portal.SignUpAsync();
        // An initial sync puts both tills on the same server state before the copy is taken.
        Assert.True((await AppServices.CatalogSyncService.RunOnDemandSyncAsync()).Ok);
        var dbPath = DatabaseInitializer.GetDatabasePath();
        var otherTill = Path.Combine(portal.DataDir, "other.db");
        SqliteConnection.ClearAllPools();
        File.Copy(dbPath, otherTill);
        await Task.Delay(1100);
        // This till's edit goes up at once (CatalogSyncImmediate); then the other till edits and uploads.
        milk.SellingPrice = 58;
        await AppServices.ProductRepository.UpdateAsync(milk);
        SqliteConnection.ClearAllPools();
        // The other till's copy still has the old milk price; its rice edit is uploaded later than
        // this till's milk edit.
        File.Copy(otherTill, dbPath, true);
        rice.SellingPrice = 390;
        await AppServices.ProductRepository.UpdateAsync(rice);

        // The sync must still bring milk at 58 into the other till's database, even though that
        // till uploaded last.
        Assert.True((await AppServices.CatalogSyncService.RunOnDemandSyncAsync()).Ok);
        Assert.Equal(58m, (await AppServices.ProductRepository.GetByIdAsync(milk.ProductId))!.SellingPrice);
    }

    [Fact]
    public async Task An_edit_made_while_an_upload_is_in_flight_is_sent_by_the_next_upload()
    {
        var (_, milk, rice) = await CoreTests.SeedAsync();
        using var portal = PortalStub.Start();
        await portal.SignUpAsync();
        portal.Pause();
        milk.SellingPrice = 58;
        var first = AppServices.ProductRepository.UpdateAsync(milk);
        await Task.Delay(1500);
        rice.SellingPrice = 390;
        var second = AppServices.ProductRepository.UpdateAsync(rice);
        await Task.Delay(600);
        portal.Resume();
        // After resuming, both updates finish and the server catalog must hold the rice price,
        // which the server writes as offer_price.
        await Task.WhenAll(first, second);

        var server = File.ReadAllText(Path.Combine(portal.DataDir, "catalog", AppConstants.DefaultCatalogCategorySlug + ".json"));
        Assert.Contains("\"offer_price\": 390", server);
    }

    [Fact]
    public async Task Replace_permission_falls_back_to_the_cached_answer_when_the_portal_is_down()
    {
        TestDb.Reset();
        using var portal = PortalStub.Start();
        await portal.SignUpAsync();
        File.WriteAllText(Path.Combine(portal.DataDir, "sync_options.json"), "{\"allow_replace_server_catalog\": 1}");
        Assert.True((await AppServices.CatalogSyncService.GetInstallationSyncOptionsAsync()).AllowReplaceServerCatalog);
        portal.Stop();

        // With the portal stopped, the earlier answer is returned together with an error that
        // starts with "Cannot reach".
        var offline = await AppServices.CatalogSyncService.GetInstallationSyncOptionsAsync();
        Assert.True(offline.AllowReplaceServerCatalog);
        Assert.StartsWith("Cannot reach", offline.Error);
    }

    /// <summary>Writes the server's own catalog (as the portal keeps it) with one row in one table.</summary>
    private static void ServerCatalog(PortalStub portal, string table, string row)
    {
        // Writes the catalog file named after the default slug, with all four tables present and
        // only the named table holding the given row.
        Directory.CreateDirectory(Path.Combine(portal.DataDir, "catalog"));
        File.WriteAllText(Path.Combine(portal.DataDir, "catalog", AppConstants.DefaultCatalogCategorySlug + ".json"),
            $"{{\"categories\": [], \"products\": [], \"special_price_types\": [], \"product_special_prices\": [], \"{table}\": [{row}]}}");
    }

    [Fact]
    public async Task A_server_price_type_with_a_local_code_under_another_id_updates_that_type()
    {
        TestDb.Reset();
        using var portal = PortalStub.Start();
        await portal.SignUpAsync();
        // The pause puts the server row's stamp after the local rows created during setup.
        await Task.Delay(1100);
        // The server's own id 1 for WHOLESALE; locally 1 is MEMBER and WHOLESALE is 2.
        ServerCatalog(portal, "special_price_types",
            $"{{\"id\": 1, \"code\": \"WHOLESALE\", \"name\": \"Trade rate\", \"is_active\": 1, \"is_deleted\": 0, \"last_updated\": \"{SyncTimeHelper.UtcNowString()}\"}}");

        var sync = await AppServices.CatalogSyncService.RunOnDemandSyncAsync();
        Assert.True(sync.Ok, sync.Message);
        var types = await AppServices.SpecialPriceTypeRepository.GetAllActiveAsync();
        // Matching is by code: local MEMBER at id 1 is untouched, and local WHOLESALE at id 2
        // takes the server's name "Trade rate".
        Assert.Equal((1, "MEMBER"), (types[0].Id, types[0].Code));
        Assert.Equal((2, "Trade rate"), (types[1].Id, types[1].Name));
    }

    [Fact]
    public async Task A_server_price_sent_as_text_is_read_the_same_with_a_comma_decimal_culture()
    {
        var (_, milk, _) = await CoreTests.SeedAsync();
        using var portal = PortalStub.Start();
        await portal.SignUpAsync();
        await Task.Delay(1100);
        ServerCatalog(portal, "products",
            $"{{\"barcode\": \"{milk.BarcodeId}\", \"name\": \"Milk 1L\", \"category_name\": \"Grocery\", \"standard_price\": \"60.00\", \"offer_price\": \"58.50\", \"purchase_price\": \"55.00\", \"stock_quantity\": 50, \"is_deleted\": 0, \"last_updated\": \"{SyncTimeHelper.UtcNowString()}\"}}");
        var culture = Thread.CurrentThread.CurrentCulture;
        // de-DE uses a comma for decimals and a dot for grouping, so reading "58.50" with the
        // thread culture would give 5850; the expected 58.5 needs culture-independent parsing.
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            Assert.True((await AppServices.CatalogSyncService.RunOnDemandSyncAsync()).Ok);
        }
        finally
        {
            // The thread culture is restored even if the sync throws, so later tests keep their
            // culture.
            Thread.CurrentThread.CurrentCulture = culture;
        }

        Assert.Equal(58.5m, (await AppServices.ProductRepository.GetByIdAsync(milk.ProductId))!.SellingPrice);
    }

    [Fact]
    public async Task A_server_row_keeps_its_utc_time_on_a_machine_ahead_of_utc()
    {
        var (_, milk, _) = await CoreTests.SeedAsync();
        using var portal = PortalStub.Start();
        await portal.SignUpAsync();
        await Task.Delay(1100);
        var stamp = SyncTimeHelper.UtcNowString();
        ServerCatalog(portal, "products",
            $"{{\"barcode\": \"{milk.BarcodeId}\", \"name\": \"Milk 1L\", \"category_name\": \"Grocery\", \"standard_price\": 60, \"offer_price\": 58, \"purchase_price\": 55, \"stock_quantity\": 50, \"is_deleted\": 0, \"last_updated\": \"{stamp}\"}}");
        // A shop machine in India (UTC+5:30); Mono reads TZ again after ClearCachedData.
        Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
        TimeZoneInfo.ClearCachedData();
        try
        {
            Assert.True((await AppServices.CatalogSyncService.RunOnDemandSyncAsync()).Ok);
        }
        finally
        {
            // TZ is unset and the cache cleared again so that later tests see the normal zone.
            Environment.SetEnvironmentVariable("TZ", null);
            TimeZoneInfo.ClearCachedData();
        }

        using var conn = DbConnectionFactory.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The raw column must hold exactly the server's UTC stamp, not one shifted by the 5 h 30
        // min offset.
        cmd.CommandText = $"SELECT last_updated FROM Products WHERE ProductId = {milk.ProductId}";
        Assert.Equal(stamp, cmd.ExecuteScalar());
    }

    [Fact]
    public async Task A_bill_is_registered_for_its_share_link_and_the_token_returned()
    {
        TestDb.Reset();
        using var portal = PortalStub.Start();
        await portal.SignUpAsync();

        var payload = new Dictionary<string, object?> { ["customer_name"] = "Ravi", ["final_amount"] = 120.5m };
        // The bill payload is registered under bill number "42", and the returned token builds its
        // view URL.
        var (ok, error, token) = await DorreviaPosApiClient.RegisterBillAsync(Api, License, Secret, "42", "Demo Shop", payload);
        Assert.True(ok, error);
        using var web = new System.Net.WebClient();
        var bill = web.DownloadString(DorreviaPosApiClient.BuildBillViewUrl(Api, token!));
        // The view returns the stored payload, with 120.5 kept as a number.
        Assert.Contains("\"final_amount\": 120.5", bill);
    }

    [Fact]
    public async Task A_stopped_portal_gives_the_cannot_reach_messages()
    {
        TestDb.Reset();
        using var portal = PortalStub.Start();
        await portal.SignUpAsync();
        portal.Stop();

        Assert.StartsWith("Cannot reach portal API: ", (await AppServices.AuthService.LoginAsync(User, Password)).Message);
        var backup = await BackupService.BackupAsync(Path.Combine(portal.DataDir, "client"));
        Assert.StartsWith("Local backup created but server upload failed: Cannot reach backup API: ", backup.Message);
    }
}
