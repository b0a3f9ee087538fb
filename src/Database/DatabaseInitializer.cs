/*
 * Finds the application's SQLite database file and brings its schema up to date at start-up.
 * GetDatabasePath picks a location and may create a folder or copy an existing file while doing
 * so. GetConnectionString wraps that path, and Initialize opens a single connection through it.
 * Initialize runs the full schema when core tables are missing, then the column migrations, then
 * the versioned migrations in DatabaseMigrations. Each step can run again on an existing database
 * without failing, because it uses IF NOT EXISTS, INSERT OR IGNORE, or catch filters on SQLite's
 * "already exists", "duplicate column" and "no such table" messages.
 */
using Microsoft.Data.Sqlite;
using BillingApp.Helpers;

namespace BillingApp.Database;

/// <summary>
/// Stateless static class; everything it sets up lives in the database file, and every public call
/// works the path out again from the file system.
/// </summary>
public static class DatabaseInitializer
{
    /// <summary>
    /// The same file name is used for every candidate location, so a database found beside the
    /// executable, in the per-user folder or in a parent folder is recognised the same way.
    /// </summary>
    private const string DbFileName = "RBillingApp.db";

    private const string EmbeddedSchema = """

PRAGMA foreign_keys = ON;
CREATE TABLE IF NOT EXISTS AppLicense (Id INTEGER PRIMARY KEY AUTOINCREMENT, ValidFromDate TEXT NOT NULL, ValidToDate TEXT NOT NULL, TrialDays INTEGER NOT NULL DEFAULT 14, IsTrialExpired INTEGER NOT NULL DEFAULT 0, LastCheckedDate TEXT);
CREATE INDEX IF NOT EXISTS IX_AppLicense_ValidToDate ON AppLicense(ValidToDate);
CREATE TABLE IF NOT EXISTS Users (UserId INTEGER PRIMARY KEY AUTOINCREMENT, Username TEXT NOT NULL UNIQUE, PasswordHash TEXT NOT NULL, Role TEXT NOT NULL CHECK(Role IN ('Admin','SuperAdmin')), IsApproved INTEGER NOT NULL DEFAULT 0, IsActive INTEGER NOT NULL DEFAULT 1, CreatedDate TEXT NOT NULL, LastLogin TEXT);
CREATE UNIQUE INDEX IF NOT EXISTS IX_Users_Username ON Users(Username);
CREATE TABLE IF NOT EXISTS AppSettings (SettingId INTEGER PRIMARY KEY AUTOINCREMENT, SettingKey TEXT NOT NULL UNIQUE, SettingValue TEXT NOT NULL DEFAULT '0');
CREATE UNIQUE INDEX IF NOT EXISTS IX_AppSettings_Key ON AppSettings(SettingKey);
CREATE TABLE IF NOT EXISTS Categories (CategoryId INTEGER PRIMARY KEY AUTOINCREMENT, CategoryName TEXT NOT NULL UNIQUE, CreatedDate TEXT NOT NULL, last_updated TEXT NOT NULL DEFAULT (datetime('now')), is_deleted INTEGER NOT NULL DEFAULT 0, sync_status TEXT NOT NULL DEFAULT 'pending');
CREATE UNIQUE INDEX IF NOT EXISTS IX_Categories_CategoryName ON Categories(CategoryName);
CREATE INDEX IF NOT EXISTS IX_Categories_SyncStatus ON Categories(sync_status);
CREATE INDEX IF NOT EXISTS IX_Categories_LastUpdated ON Categories(last_updated);
CREATE TABLE IF NOT EXISTS MeasureUnits (UnitId INTEGER PRIMARY KEY AUTOINCREMENT, Code TEXT NOT NULL UNIQUE, Name TEXT NOT NULL DEFAULT '', SortOrder INTEGER NOT NULL DEFAULT 0, IsActive INTEGER NOT NULL DEFAULT 1, CreatedDate TEXT NOT NULL, LastUpdated TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS IX_MeasureUnits_Code ON MeasureUnits(Code);
INSERT OR IGNORE INTO MeasureUnits (Code, Name, SortOrder, IsActive, CreatedDate, LastUpdated) VALUES ('KG','Kilogram',1,1,datetime('now'),datetime('now'));
INSERT OR IGNORE INTO MeasureUnits (Code, Name, SortOrder, IsActive, CreatedDate, LastUpdated) VALUES ('GMS','Grams',2,1,datetime('now'),datetime('now'));
INSERT OR IGNORE INTO MeasureUnits (Code, Name, SortOrder, IsActive, CreatedDate, LastUpdated) VALUES ('PCS','Pieces',3,1,datetime('now'),datetime('now'));
INSERT OR IGNORE INTO MeasureUnits (Code, Name, SortOrder, IsActive, CreatedDate, LastUpdated) VALUES ('LTR','Litre',4,1,datetime('now'),datetime('now'));
INSERT OR IGNORE INTO MeasureUnits (Code, Name, SortOrder, IsActive, CreatedDate, LastUpdated) VALUES ('BOX','Box',5,1,datetime('now'),datetime('now'));
INSERT OR IGNORE INTO MeasureUnits (Code, Name, SortOrder, IsActive, CreatedDate, LastUpdated) VALUES ('NOS','Numbers',6,1,datetime('now'),datetime('now'));
CREATE TABLE IF NOT EXISTS ShopDetails (ShopId INTEGER PRIMARY KEY AUTOINCREMENT, ShopName TEXT NOT NULL, Address TEXT NOT NULL, CreatedDate TEXT NOT NULL, LastUpdated TEXT NOT NULL);
INSERT OR IGNORE INTO ShopDetails (ShopId, ShopName, Address, CreatedDate, LastUpdated) VALUES (1,'Shree Green Mart','No. 12, Market Road, Green Town, City - 600001',datetime('now'),datetime('now'));
CREATE TABLE IF NOT EXISTS Customers (CustomerId INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, Phone TEXT, BlockNumber TEXT, AlternateMobile TEXT, AmountDue REAL NOT NULL DEFAULT 0, IsActive INTEGER NOT NULL DEFAULT 1, CreatedDate TEXT NOT NULL, UpdatedDate TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS IX_Customers_Phone ON Customers(Phone);
CREATE INDEX IF NOT EXISTS IX_Customers_Name ON Customers(Name);
CREATE TABLE IF NOT EXISTS Products (ProductId INTEGER PRIMARY KEY AUTOINCREMENT, BarcodeId TEXT NOT NULL, ProductName TEXT NOT NULL, CategoryId INTEGER NOT NULL, IsBranded INTEGER NOT NULL DEFAULT 1, IsBarcodeGenerated INTEGER NOT NULL DEFAULT 0, Unit TEXT, PackedDate TEXT, ExpiryDate TEXT, MRP REAL NOT NULL DEFAULT 0, SellingPrice REAL NOT NULL DEFAULT 0, PurchasePrice REAL NOT NULL DEFAULT 0, StockQuantity REAL NOT NULL DEFAULT -1, CgstPercent REAL NOT NULL DEFAULT 0, SgstPercent REAL NOT NULL DEFAULT 0, HsnCode TEXT NOT NULL DEFAULT '', CreatedDate TEXT NOT NULL, LastUpdated TEXT NOT NULL, last_updated TEXT NOT NULL DEFAULT (datetime('now')), is_deleted INTEGER NOT NULL DEFAULT 0, sync_status TEXT NOT NULL DEFAULT 'pending', FOREIGN KEY (CategoryId) REFERENCES Categories(CategoryId));
CREATE UNIQUE INDEX IF NOT EXISTS IX_Products_BarcodeId ON Products(BarcodeId);
CREATE INDEX IF NOT EXISTS IX_Products_ProductName ON Products(ProductName);
CREATE INDEX IF NOT EXISTS IX_Products_CategoryId ON Products(CategoryId);
CREATE INDEX IF NOT EXISTS IX_Products_IsBranded ON Products(IsBranded);
CREATE INDEX IF NOT EXISTS IX_Products_SyncStatus ON Products(sync_status);
CREATE INDEX IF NOT EXISTS IX_Products_LastUpdated ON Products(last_updated);
CREATE TABLE IF NOT EXISTS BarcodeProducts (BarcodeProductId INTEGER PRIMARY KEY AUTOINCREMENT, BarcodeId TEXT NOT NULL UNIQUE, ShopName TEXT NOT NULL, ShopAddress TEXT NOT NULL, ProductName TEXT NOT NULL, UnitValue TEXT NOT NULL DEFAULT '', MeasureUnitCode TEXT NOT NULL DEFAULT '', MRP REAL NOT NULL DEFAULT 0, SellingPrice REAL NOT NULL DEFAULT 0, PackedDate TEXT NOT NULL, ExpiryDate TEXT NOT NULL, ProductId INTEGER, CreatedDate TEXT NOT NULL, LastUpdated TEXT NOT NULL, FOREIGN KEY (ProductId) REFERENCES Products(ProductId));
CREATE UNIQUE INDEX IF NOT EXISTS IX_BarcodeProducts_BarcodeId ON BarcodeProducts(BarcodeId);
CREATE INDEX IF NOT EXISTS IX_BarcodeProducts_ProductName ON BarcodeProducts(ProductName);
CREATE TABLE IF NOT EXISTS HoldBills (HoldBillId INTEGER PRIMARY KEY AUTOINCREMENT, HoldCode TEXT NOT NULL UNIQUE, CustomerId INTEGER, CustomerName TEXT, FinalAmount REAL NOT NULL DEFAULT 0, ItemCount INTEGER NOT NULL DEFAULT 0, Status TEXT NOT NULL DEFAULT 'Held', SnapshotJson TEXT NOT NULL DEFAULT '', CreatedDate TEXT NOT NULL, LastUpdated TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS IX_HoldBills_Status ON HoldBills(Status);
CREATE INDEX IF NOT EXISTS IX_HoldBills_CreatedDate ON HoldBills(CreatedDate);
CREATE TABLE IF NOT EXISTS PosBackupSchedule (ScheduleId INTEGER PRIMARY KEY CHECK (ScheduleId = 1), InstallationId INTEGER NOT NULL DEFAULT 0, ShopLabel TEXT NOT NULL DEFAULT '', IsEnabled INTEGER NOT NULL DEFAULT 0, Destination TEXT NOT NULL DEFAULT 'local', Frequency TEXT NOT NULL DEFAULT 'daily', RunAtTime TEXT NOT NULL DEFAULT '02:00:00', RunWeekday INTEGER NULL, TimezoneName TEXT NOT NULL DEFAULT 'Asia/Kolkata', RetentionDays INTEGER NOT NULL DEFAULT 30, LastRunSlotKey TEXT NULL, LastSyncedUtc TEXT NULL);
CREATE TABLE IF NOT EXISTS PaymentModes (PaymentModeId INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL UNIQUE, FeePercent REAL NOT NULL DEFAULT 0, SortOrder INTEGER NOT NULL DEFAULT 0, IsActive INTEGER NOT NULL DEFAULT 1, CreatedDate TEXT NOT NULL, LastUpdated TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS IX_PaymentModes_Name ON PaymentModes(Name);
INSERT OR IGNORE INTO PaymentModes (Name, FeePercent, SortOrder, IsActive, CreatedDate, LastUpdated) VALUES ('Cash',0,1,1,datetime('now'),datetime('now'));
INSERT OR IGNORE INTO PaymentModes (Name, FeePercent, SortOrder, IsActive, CreatedDate, LastUpdated) VALUES ('Credit Card',2,2,1,datetime('now'),datetime('now'));
CREATE TABLE IF NOT EXISTS Invoices (InvoiceId INTEGER PRIMARY KEY AUTOINCREMENT, InvoiceNumber TEXT NOT NULL UNIQUE, CustomerId INTEGER, ParentBillNumber TEXT, SupersededByInvoiceNumber TEXT, EditRemarks TEXT, TotalAmount REAL NOT NULL DEFAULT 0, DiscountAmount REAL NOT NULL DEFAULT 0, FinalAmount REAL NOT NULL DEFAULT 0, RoundOffAmount REAL NOT NULL DEFAULT 0, ActualPaid REAL NOT NULL DEFAULT 0, BalanceAmount REAL NOT NULL DEFAULT 0, IsCredit INTEGER NOT NULL DEFAULT 0, Status TEXT NOT NULL DEFAULT 'Open', DeliveryVanSelected INTEGER NOT NULL DEFAULT 0, CreatedDate TEXT NOT NULL, LastUpdated TEXT NOT NULL, PaymentModeId INTEGER, PaymentFeePercent REAL NOT NULL DEFAULT 0, PaymentFeeAmount REAL NOT NULL DEFAULT 0, FOREIGN KEY (CustomerId) REFERENCES Customers(CustomerId), FOREIGN KEY (PaymentModeId) REFERENCES PaymentModes(PaymentModeId));
CREATE UNIQUE INDEX IF NOT EXISTS IX_Invoices_InvoiceNumber ON Invoices(InvoiceNumber);
CREATE INDEX IF NOT EXISTS IX_Invoices_CustomerId ON Invoices(CustomerId);
CREATE INDEX IF NOT EXISTS IX_Invoices_CreatedDate ON Invoices(CreatedDate);
CREATE TABLE IF NOT EXISTS InvoiceItems (InvoiceItemId INTEGER PRIMARY KEY AUTOINCREMENT, InvoiceId INTEGER NOT NULL, ProductId INTEGER NOT NULL, Quantity REAL NOT NULL DEFAULT 1, MRP REAL NOT NULL DEFAULT 0, SellingPrice REAL NOT NULL DEFAULT 0, PurchasePrice REAL NOT NULL DEFAULT 0, TotalAmount REAL NOT NULL DEFAULT 0, ProductUnit TEXT, TaxableAmount REAL NOT NULL DEFAULT 0, CgstPercent REAL NOT NULL DEFAULT 0, SgstPercent REAL NOT NULL DEFAULT 0, CgstAmount REAL NOT NULL DEFAULT 0, SgstAmount REAL NOT NULL DEFAULT 0, HsnCode TEXT NOT NULL DEFAULT '', FOREIGN KEY (InvoiceId) REFERENCES Invoices(InvoiceId) ON DELETE CASCADE, FOREIGN KEY (ProductId) REFERENCES Products(ProductId));
CREATE INDEX IF NOT EXISTS IX_InvoiceItems_InvoiceId ON InvoiceItems(InvoiceId);
CREATE INDEX IF NOT EXISTS IX_InvoiceItems_ProductId ON InvoiceItems(ProductId);
CREATE TABLE IF NOT EXISTS CustomerRewardPoints (RewardId INTEGER PRIMARY KEY AUTOINCREMENT, CustomerId INTEGER NOT NULL, PointsEarned REAL NOT NULL DEFAULT 0, PointsRedeemed REAL NOT NULL DEFAULT 0, PointsBalance REAL NOT NULL DEFAULT 0, LastUpdated TEXT NOT NULL, FOREIGN KEY (CustomerId) REFERENCES Customers(CustomerId));
CREATE INDEX IF NOT EXISTS IX_CustomerRewardPoints_CustomerId ON CustomerRewardPoints(CustomerId);
CREATE TABLE IF NOT EXISTS CustomerRewardTransactions (TransactionId INTEGER PRIMARY KEY AUTOINCREMENT, InvoiceId INTEGER NOT NULL, CustomerId INTEGER NOT NULL, PointsEarned REAL NOT NULL DEFAULT 0, PointsRedeemed REAL NOT NULL DEFAULT 0, IsActive INTEGER NOT NULL DEFAULT 1, CreatedDate TEXT NOT NULL, FOREIGN KEY (InvoiceId) REFERENCES Invoices(InvoiceId) ON DELETE CASCADE, FOREIGN KEY (CustomerId) REFERENCES Customers(CustomerId));
CREATE INDEX IF NOT EXISTS IX_CustomerRewardTransactions_InvoiceId ON CustomerRewardTransactions(InvoiceId);
CREATE TABLE IF NOT EXISTS MilkMembership (MembershipId INTEGER PRIMARY KEY AUTOINCREMENT, CustomerId INTEGER NOT NULL, StartDate TEXT NOT NULL, EndDate TEXT NOT NULL, FreeMilkPacketsGiven INTEGER NOT NULL DEFAULT 0, PurchasesMade INTEGER NOT NULL DEFAULT 0, TotalPurchaseAmount REAL NOT NULL DEFAULT 0, FOREIGN KEY (CustomerId) REFERENCES Customers(CustomerId));
CREATE INDEX IF NOT EXISTS IX_MilkMembership_CustomerId ON MilkMembership(CustomerId);
CREATE TABLE IF NOT EXISTS MilkCouponTypes (
    CouponTypeId INTEGER PRIMARY KEY AUTOINCREMENT,
    Code TEXT NOT NULL UNIQUE,
    Name TEXT NOT NULL,
    Description TEXT,
    MilkProductId INTEGER NOT NULL,
    MilkPricePerPacket REAL NOT NULL DEFAULT 0,
    FrequencyDays INTEGER NOT NULL DEFAULT 1,
    DurationDays INTEGER NOT NULL DEFAULT 30,
    IsActive INTEGER NOT NULL DEFAULT 1,
    FOREIGN KEY (MilkProductId) REFERENCES Products(ProductId)
);
CREATE INDEX IF NOT EXISTS IX_MilkCouponTypes_IsActive ON MilkCouponTypes(IsActive);

CREATE TABLE IF NOT EXISTS MilkCoupons (
    CouponId INTEGER PRIMARY KEY AUTOINCREMENT,
    CouponTypeId INTEGER NOT NULL,
    CustomerId INTEGER NOT NULL,
    StartDate TEXT NOT NULL,
    EndDate TEXT NOT NULL,
    CouponPaidAmount REAL NOT NULL DEFAULT 0,
    Status TEXT NOT NULL DEFAULT 'Active',
    MilkDeliveredCount INTEGER NOT NULL DEFAULT 0,
    CreatedDate TEXT NOT NULL,
    FOREIGN KEY (CouponTypeId) REFERENCES MilkCouponTypes(CouponTypeId) ON DELETE CASCADE,
    FOREIGN KEY (CustomerId) REFERENCES Customers(CustomerId)
);
CREATE INDEX IF NOT EXISTS IX_MilkCoupons_CustomerId ON MilkCoupons(CustomerId);
CREATE INDEX IF NOT EXISTS IX_MilkCoupons_Status ON MilkCoupons(Status);

CREATE TABLE IF NOT EXISTS MilkCouponDeliveries (
    DeliveryId INTEGER PRIMARY KEY AUTOINCREMENT,
    CouponId INTEGER NOT NULL,
    DeliveryDate TEXT NOT NULL,
    MilkProductId INTEGER NOT NULL,
    PriceCharged REAL NOT NULL DEFAULT 0,
    CreatedDate TEXT NOT NULL,
    FOREIGN KEY (CouponId) REFERENCES MilkCoupons(CouponId) ON DELETE CASCADE,
    FOREIGN KEY (MilkProductId) REFERENCES Products(ProductId)
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_MilkCouponDeliveries_CouponDate ON MilkCouponDeliveries(CouponId, DeliveryDate);
CREATE INDEX IF NOT EXISTS IX_MilkCouponDeliveries_DeliveryDate ON MilkCouponDeliveries(DeliveryDate);
CREATE TABLE IF NOT EXISTS CustomerAmountDueHistory (HistoryId INTEGER PRIMARY KEY AUTOINCREMENT, CustomerId INTEGER NOT NULL, InvoiceId INTEGER, InvoiceNumber TEXT NOT NULL DEFAULT '', ChangeAmount REAL NOT NULL DEFAULT 0, BalanceAfter REAL NOT NULL DEFAULT 0, Note TEXT NOT NULL DEFAULT '', CreatedDate TEXT NOT NULL, FOREIGN KEY (CustomerId) REFERENCES Customers(CustomerId));
CREATE INDEX IF NOT EXISTS IX_CustomerAmountDueHistory_CustomerId ON CustomerAmountDueHistory(CustomerId);
CREATE INDEX IF NOT EXISTS IX_CustomerAmountDueHistory_InvoiceId ON CustomerAmountDueHistory(InvoiceId);
CREATE TABLE IF NOT EXISTS SpecialPriceTypes (Id INTEGER PRIMARY KEY AUTOINCREMENT, Code TEXT NOT NULL, Name TEXT NOT NULL, Description TEXT, IsActive INTEGER NOT NULL DEFAULT 1, CreatedAt TEXT NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%S','now')), UpdatedAt TEXT NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%S','now')), last_updated TEXT NOT NULL DEFAULT (datetime('now')), is_deleted INTEGER NOT NULL DEFAULT 0, sync_status TEXT NOT NULL DEFAULT 'pending');
CREATE UNIQUE INDEX IF NOT EXISTS IX_SpecialPriceTypes_Code ON SpecialPriceTypes(Code);
CREATE INDEX IF NOT EXISTS IX_SpecialPriceTypes_SyncStatus ON SpecialPriceTypes(sync_status);
CREATE INDEX IF NOT EXISTS IX_SpecialPriceTypes_LastUpdated ON SpecialPriceTypes(last_updated);
CREATE TABLE IF NOT EXISTS ProductSpecialPrices (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProductId INTEGER NOT NULL, SpecialPriceTypeId INTEGER NOT NULL, Price REAL NOT NULL, CreatedAt TEXT NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%S','now')), UpdatedAt TEXT NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%S','now')), last_updated TEXT NOT NULL DEFAULT (datetime('now')), is_deleted INTEGER NOT NULL DEFAULT 0, sync_status TEXT NOT NULL DEFAULT 'pending', FOREIGN KEY (ProductId) REFERENCES Products(ProductId) ON DELETE CASCADE, FOREIGN KEY (SpecialPriceTypeId) REFERENCES SpecialPriceTypes(Id) ON DELETE CASCADE);
CREATE UNIQUE INDEX IF NOT EXISTS IX_ProductSpecialPrices_Product_Type ON ProductSpecialPrices(ProductId, SpecialPriceTypeId);
CREATE INDEX IF NOT EXISTS IX_ProductSpecialPrices_SyncStatus ON ProductSpecialPrices(sync_status);
CREATE INDEX IF NOT EXISTS IX_ProductSpecialPrices_LastUpdated ON ProductSpecialPrices(last_updated);
INSERT OR IGNORE INTO SpecialPriceTypes (Code, Name, Description) VALUES
('MEMBER','Member price','Discounted price for registered members'),
('WHOLESALE','Wholesale','Bulk / trade wholesale rate'),
('FESTIVE','Festive offer','Seasonal or festival promotional price'),
('BULK','Bulk / carton','Price for bulk or carton purchase'),
('STAFF','Staff price','Internal staff / employee price'),
('ONLINE','Online order','Price for online or app orders');
INSERT OR IGNORE INTO AppSettings (SettingKey, SettingValue) VALUES ('AllowMRPChangeInBilling','0'),('AllowSellingPriceChangeInBilling','1'),('DefaultSaveAndPrint','1'),('RoundOffBillAmount','0'),('ShopName','My Billing Store'),
('RewardPointsPerHundred','1'),
('RewardPointsRedeemPerRupee','100'),
('RewardPointsMaxRedeemPercent','100'),
('RewardPointsAwardOnPaidOnly','0'),
('RewardAmountFor100Points','1500'),
('EnableMilkCoupons','0'),
('ShowDashboard','1'),
('HomeScreen','Dashboard'),
('SendBillWhatsApp','0'),
('ShowWhatsAppInBilling','1'),
('BillShareMode','Print'),
('BillReportHideEditedOriginals','1'),
('ShowDeliveryVanOnBillingReport','1'),
('DorreviaApiSecret',''),
('DorreviaLicenseKey',''),
('ShopAddress',''),
('ShopPhone',''),
('GSTIncludeInCalculations','0'),
('ShowGSTOnProductScreen','0'),
('ShowGSTOnBilling','0'),
('ShowGSTOnBillingReport','0'),
('ShowGSTOnInvoice','0'),
('ShowHSNOnProductScreen','0'),
('ShowHSNOnBilling','0'),
('ShowHSNOnBillingReport','0'),
('ShowHSNOnInvoice','0'),
('AllowCustomSpecialPriceInBilling','1'),
('ShowMRPInBillingSpDropdown','1'),
('BillingSearchSuggestionVisibleRows','20'),
('UseCustomTaxInvoice','0'),
('InvoiceDueDays','30'),
('ShopLogoPath',''),
('ShopQrCodePath',''),
('PrintShopLogoOnBill','0'),
('PrintShopQrOnBill','0'),
('ThermalLogoScalePercent','100'),
('ThermalQrScalePercent','100'),
('UseGeneratedUpiQrOnBill','0'),
('UpiId',''),
('UpiPayeeName',''),
('SignatureImagePath',''),
('ProfileBankName',''),
('ProfileBankIfsc',''),
('ProfileBankAccount',''),
('ProfileBankHolderName',''),
('CatalogSyncDirection','BiDirectional'),
('CatalogSyncImmediate','1'),
('CatalogLastSyncUtc','1970-01-01 00:00:00');

""";

    /// <summary>
    /// Tries each location in order: the per-user folder when the executable's folder can't be
    /// written or lies under Program Files, then the file beside the executable, then three and two
    /// folders above it. If none of these exists it returns the path beside the executable. It can
    /// create a folder or copy a file, and it runs a write test each time, so every
    /// GetConnectionString call repeats this work.
    /// </summary>
    public static string GetDatabasePath()
    {
        // Every candidate location is worked out relative to the executable's folder, not the
        // current working directory.
        var baseDir = AppPaths.ExecutableDirectory;
        var local = Path.Combine(baseDir, DbFileName);

        // Per-user folder under LocalApplicationData; it is only created when
        // ShouldUseAppDataDatabase chooses it.
        var appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorreVia SmartPOS");
        var appDataFile = Path.Combine(appDataDir, DbFileName);

        // Installed builds under Program Files are often read-only — use the per-user data folder.
        if (ShouldUseAppDataDatabase(baseDir))
        {
            // CreateDirectory does nothing if the folder already exists, so calling it on every
            // start is harmless.
            Directory.CreateDirectory(appDataDir);
            // Copies a database found beside the executable only when the per-user file does not
            // exist yet, and never overwrites it. If the copy fails the database beside the
            // executable is used as it is, so the shop's data is not swapped for an empty file.
            if (!File.Exists(appDataFile) && File.Exists(local))
            {
                // With overwrite false, a per-user file that appears between the Exists check and
                // the copy makes the copy throw, and that case also falls back to the database
                // beside the executable.
                try { File.Copy(local, appDataFile, overwrite: false); } catch { return local; }
            }
            // Returned even when neither file exists; opening a path that does not exist makes
            // SQLite create a new, empty database there.
            return appDataFile;
        }

        // Reached only for a writable folder outside Program Files, where a database beside the
        // executable wins over any file higher up.
        if (File.Exists(local)) return local;

        // Three levels up reaches a project folder from a build output such as
        // Project\bin\Debug\<target>, so a database kept there is found while running from a build
        // folder.
        var parent = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", DbFileName));
        if (File.Exists(parent)) return parent;

        // Two levels up is checked only after the three-level path; the first existing file in
        // this order wins.
        var solutionRoot = Path.GetFullPath(Path.Combine(baseDir, "..", "..", DbFileName));
        if (File.Exists(solutionRoot)) return solutionRoot;

        // No file was found anywhere, so a new database is created beside the executable when it
        // is first opened.
        return local;
    }

    /// <summary>
    /// Returns true when the executable's folder fails the write test, or when it lies under
    /// Program Files even though it passed, as it can when the process runs elevated.
    /// </summary>
    private static bool ShouldUseAppDataDatabase(string baseDir)
    {
        // The write test runs first; it also creates the folder if it is missing.
        if (!IsDirectoryWritable(baseDir))
            return true;
        return IsUnderProgramFiles(baseDir);
    }

    /// <summary>
    /// Checks with a case-insensitive prefix match whether the path lies inside the 64-bit or x86
    /// Program Files folder.
    /// </summary>
    private static bool IsUnderProgramFiles(string path)
    {
        try
        {
            // Trailing separators are trimmed from both sides so "...\App\" and "...\App" compare
            // the same way against the Program Files prefix.
            var normalized = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // GetFolderPath returns an empty string for a folder the system doesn't define; the
            // IsNullOrEmpty checks below skip such a folder instead of matching every path against
            // an empty prefix.
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // Windows paths ignore case, so OrdinalIgnoreCase lets "c:\program files\..." match
            // the folder that GetFolderPath reports.
            if (!string.IsNullOrEmpty(pf) && normalized.StartsWith(
                    Path.GetFullPath(pf).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrEmpty(pfx86) && normalized.StartsWith(
                    Path.GetFullPath(pfx86).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
                return true;
        }
        catch { }

        // Any exception from GetFullPath, such as one for an invalid path, also lands here, so the
        // path is treated as outside Program Files.
        return false;
    }

    /// <summary>
    /// Recomputes the path on each call, so a connection opened later follows the same choice, and
    /// the same side effects, as Initialize.
    /// </summary>
    public static string GetConnectionString() =>
        $"Data Source={GetDatabasePath()}";

    /// <summary>
    /// Steps run in a fixed order: full schema if needed, column migrations, then versioned
    /// migrations. Each later step assumes the tables and columns from the earlier ones. An
    /// exception that no filter catches ends the method, and statements already run stay applied
    /// because no transaction wraps them.
    /// </summary>
    public static void Initialize()
    {
        // The path is used only to look for a Schema.sql beside the database file when none sits
        // beside the executable.
        var dbPath = GetDatabasePath();
        // Opening a database file that does not exist yet creates it empty; the table check below
        // then finds nothing and the schema runs.
        using var conn = new SqliteConnection(GetConnectionString());
        conn.Open();

        // Apply schema if the core tables are missing
        if (!TableExists(conn, "AppLicense") || !TableExists(conn, "MilkCouponTypes"))
        {
            // A database missing either of the two checked tables gets the whole schema run again;
            // CREATE ... IF NOT EXISTS leaves tables that already exist untouched.
            var schemaPath = Path.Combine(AppPaths.ExecutableDirectory, "Database", "Schema.sql");
            if (!File.Exists(schemaPath))
                schemaPath = Path.Combine(Path.GetDirectoryName(dbPath) ?? "", "Database", "Schema.sql");

            // A Schema.sql file on disk takes priority over the embedded copy.
            var schema = File.Exists(schemaPath) ? File.ReadAllText(schemaPath) : EmbeddedSchema;
            RunSchema(conn, schema);
        }
        // The column migrations run on a new database too, so its first bill finds every column.
        ApplyColumnMigrations(conn);

        // Always apply versioned migrations
        DatabaseMigrations.ApplyPending(conn);
    }

    /// <summary>
    /// Brings databases of any age to one shape by adding missing columns, tables, indexes and seed
    /// rows, then runs fixes to existing data. It runs on every start, so every statement must be
    /// harmless to repeat. The order matters: each index and each data fix comes after the ALTER or
    /// CREATE that supplies its columns or tables.
    /// </summary>
    static void ApplyColumnMigrations(SqliteConnection conn)
    {
        // SQLite has no ADD COLUMN IF NOT EXISTS, so the "duplicate column" error is how an
        // existing column is recognised. "no such table" covers tables an older database doesn't
        // have yet. Matching relies on SQLite's English message text. Any other error propagates.
        void TryAddColumn(string sql)
        {
            try
            {
                // A fresh command is created and disposed for each statement, so no parameters or
                // text carry over between calls.
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            catch (SqliteException ex) when (
                ex.Message.Contains("duplicate column")
                || ex.Message.Contains("no such table"))
            {
            }
        }

        // INSERT OR IGNORE hits the UNIQUE Name, so an existing "Cash" row keeps any fee or order
        // the user changed; only a missing mode is added. It has no catch, so a failure
        // propagates.
        void TryInsertPaymentMode(string name, double fee, int sort)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
INSERT OR IGNORE INTO PaymentModes (Name, FeePercent, SortOrder, IsActive, CreatedDate, LastUpdated)
VALUES (@n, @f, @s, 1, datetime('now'), datetime('now'))
""";
            cmd.Parameters.AddWithValue("@n", name);
            cmd.Parameters.AddWithValue("@f", fee);
            cmd.Parameters.AddWithValue("@s", sort);
            cmd.ExecuteNonQuery();
        }

        // Also used for indexes. With IF NOT EXISTS the "already exists" filter rarely fires.
        // Other errors, such as an index on a column that is absent, are not caught.
        void TryCreateTable(string sql)
        {
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            catch (SqliteException ex) when (ex.Message.Contains("already exists")) { }
        }

        // Adds a setting only when the key is absent; a value the user already saved is never
        // overwritten, because SettingKey is UNIQUE.
        void TryInsertSetting(string key, string value)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT OR IGNORE INTO AppSettings (SettingKey, SettingValue) VALUES (@k, @v)";
            cmd.Parameters.AddWithValue("@k", key);
            cmd.Parameters.AddWithValue("@v", value);
            cmd.ExecuteNonQuery();
        }

        // Seeds a unit by its UNIQUE Code; a renamed or deactivated unit that keeps its code is
        // left as the user set it.
        void TryInsertUnit(string code, string name, int sort)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
INSERT OR IGNORE INTO MeasureUnits (Code, Name, SortOrder, IsActive, CreatedDate, LastUpdated)
VALUES (@c, @n, @s, 1, datetime('now'), datetime('now'))
""";
            cmd.Parameters.AddWithValue("@c", code);
            cmd.Parameters.AddWithValue("@n", name);
            cmd.Parameters.AddWithValue("@s", sort);
            cmd.ExecuteNonQuery();
        }

        // Runs the same statement as TryInsertSetting, so a key passed to both, such as
        // ThermalLogoScalePercent, is inserted by the first call and ignored by the second.
        void TryInsertSettingKey(string key, string value)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT OR IGNORE INTO AppSettings (SettingKey, SettingValue) VALUES (@k, @v)";
            cmd.Parameters.AddWithValue("@k", key);
            cmd.Parameters.AddWithValue("@v", value);
            cmd.ExecuteNonQuery();
        }

        // SQLite accepts ADD COLUMN ... NOT NULL only with a non-null default, so every NOT NULL
        // column added here carries a DEFAULT, and existing rows take that value.
        TryAddColumn("ALTER TABLE Customers ADD COLUMN IsActive INTEGER NOT NULL DEFAULT 1");
        TryAddColumn("ALTER TABLE Invoices ADD COLUMN RoundOffAmount REAL NOT NULL DEFAULT 0");
        // The default matches the embedded schema's, so rows added by the ALTER and rows created
        // fresh start with the same value.
        TryAddColumn("ALTER TABLE Products ADD COLUMN StockQuantity REAL NOT NULL DEFAULT -1");
        TryAddColumn("ALTER TABLE Products ADD COLUMN IsBranded INTEGER NOT NULL DEFAULT 1");
        TryAddColumn("ALTER TABLE Products ADD COLUMN IsBarcodeGenerated INTEGER NOT NULL DEFAULT 0");
        // Added as a plain INTEGER: unlike the Invoices table in the embedded schema, a column
        // added by this ALTER has no foreign key to PaymentModes.
        TryAddColumn("ALTER TABLE Invoices ADD COLUMN PaymentModeId INTEGER");
        TryAddColumn("ALTER TABLE Invoices ADD COLUMN PaymentFeePercent REAL NOT NULL DEFAULT 0");
        TryAddColumn("ALTER TABLE Invoices ADD COLUMN PaymentFeeAmount REAL NOT NULL DEFAULT 0");
        TryAddColumn("ALTER TABLE Invoices ADD COLUMN SupersededByInvoiceNumber TEXT");
        TryAddColumn("ALTER TABLE Invoices ADD COLUMN EditRemarks TEXT");
        TryAddColumn("ALTER TABLE Invoices ADD COLUMN DeliveryVanSelected INTEGER NOT NULL DEFAULT 0");
        // These two columns are not in the embedded schema, so a database built from it gets them
        // only here. CustomerBalanceAfterBill has no default, so existing invoices read NULL.
        TryAddColumn("ALTER TABLE Invoices ADD COLUMN PriorBalanceRepayment REAL NOT NULL DEFAULT 0");
        TryAddColumn("ALTER TABLE Invoices ADD COLUMN CustomerBalanceAfterBill REAL");
        TryAddColumn("ALTER TABLE InvoiceItems ADD COLUMN ProductUnit TEXT");
        TryAddColumn("ALTER TABLE Products ADD COLUMN CgstPercent REAL NOT NULL DEFAULT 0");
        TryAddColumn("ALTER TABLE Products ADD COLUMN SgstPercent REAL NOT NULL DEFAULT 0");
        TryAddColumn("ALTER TABLE Products ADD COLUMN HsnCode TEXT NOT NULL DEFAULT ''");
        // SQLite refuses a parenthesised expression such as datetime('now') as the default in ADD
        // COLUMN, so a constant is used here; the stamping step below replaces it with the current
        // time.
        TryAddColumn("ALTER TABLE Categories ADD COLUMN last_updated TEXT NOT NULL DEFAULT '1970-01-01 00:00:00'");
        TryAddColumn("ALTER TABLE Categories ADD COLUMN is_deleted INTEGER NOT NULL DEFAULT 0");
        TryAddColumn("ALTER TABLE Categories ADD COLUMN sync_status TEXT NOT NULL DEFAULT 'pending'");
        TryAddColumn("ALTER TABLE Products ADD COLUMN last_updated TEXT NOT NULL DEFAULT '1970-01-01 00:00:00'");
        TryAddColumn("ALTER TABLE Products ADD COLUMN is_deleted INTEGER NOT NULL DEFAULT 0");
        TryAddColumn("ALTER TABLE Products ADD COLUMN sync_status TEXT NOT NULL DEFAULT 'pending'");
        TryAddColumn("ALTER TABLE SpecialPriceTypes ADD COLUMN last_updated TEXT NOT NULL DEFAULT '1970-01-01 00:00:00'");
        TryAddColumn("ALTER TABLE SpecialPriceTypes ADD COLUMN is_deleted INTEGER NOT NULL DEFAULT 0");
        TryAddColumn("ALTER TABLE SpecialPriceTypes ADD COLUMN sync_status TEXT NOT NULL DEFAULT 'pending'");
        TryAddColumn("ALTER TABLE ProductSpecialPrices ADD COLUMN last_updated TEXT NOT NULL DEFAULT '1970-01-01 00:00:00'");
        TryAddColumn("ALTER TABLE ProductSpecialPrices ADD COLUMN is_deleted INTEGER NOT NULL DEFAULT 0");
        TryAddColumn("ALTER TABLE ProductSpecialPrices ADD COLUMN sync_status TEXT NOT NULL DEFAULT 'pending'");
        // Tax columns for invoice lines; existing lines get zeros, which the backfill below relies
        // on to find lines saved before tax was recorded.
        TryAddColumn("ALTER TABLE InvoiceItems ADD COLUMN TaxableAmount REAL NOT NULL DEFAULT 0");
        TryAddColumn("ALTER TABLE InvoiceItems ADD COLUMN CgstPercent REAL NOT NULL DEFAULT 0");
        TryAddColumn("ALTER TABLE InvoiceItems ADD COLUMN SgstPercent REAL NOT NULL DEFAULT 0");
        TryAddColumn("ALTER TABLE InvoiceItems ADD COLUMN CgstAmount REAL NOT NULL DEFAULT 0");
        TryAddColumn("ALTER TABLE InvoiceItems ADD COLUMN SgstAmount REAL NOT NULL DEFAULT 0");
        TryAddColumn("ALTER TABLE InvoiceItems ADD COLUMN HsnCode TEXT NOT NULL DEFAULT ''");
        // Lines with zero taxable amount and zero tax get TaxableAmount = TotalAmount. Example: an
        // old line with TotalAmount 250 and all three values at 0 ends with TaxableAmount 250. On
        // the next start that line is no longer below 0.00001 and is skipped. A line with
        // TotalAmount 0 stays 0. The tolerance absorbs REAL rounding; COALESCE treats NULL as 0.
        try
        {
            using var tax = conn.CreateCommand();
            tax.CommandText = """
UPDATE InvoiceItems
SET TaxableAmount = TotalAmount
WHERE ABS(COALESCE(TaxableAmount, 0)) < 0.00001
  AND ABS(COALESCE(CgstAmount, 0)) < 0.00001
  AND ABS(COALESCE(SgstAmount, 0)) < 0.00001
""";
            tax.ExecuteNonQuery();
        }
        catch (SqliteException) { }

        // Creates PaymentModes for databases older than the table; a database built from the
        // schema already has it, and IF NOT EXISTS skips it.
        TryCreateTable("""
CREATE TABLE IF NOT EXISTS PaymentModes (
            PaymentModeId INTEGER PRIMARY KEY AUTOINCREMENT,
            Name TEXT NOT NULL UNIQUE,
            FeePercent REAL NOT NULL DEFAULT 0,
            SortOrder INTEGER NOT NULL DEFAULT 0,
            IsActive INTEGER NOT NULL DEFAULT 1,
            CreatedDate TEXT NOT NULL,
            LastUpdated TEXT NOT NULL)
""");
        TryCreateTable("CREATE UNIQUE INDEX IF NOT EXISTS IX_PaymentModes_Name ON PaymentModes(Name)");
        // The SortOrder and IsActive indexes exist only here, not in the embedded schema, so every
        // database gets them from this step.
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_PaymentModes_SortOrder ON PaymentModes(SortOrder)");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_PaymentModes_IsActive ON PaymentModes(IsActive)");
        // Same seed rows as the embedded schema, for databases whose PaymentModes table was
        // created above.
        TryInsertPaymentMode("Cash", 0, 1);
        TryInsertPaymentMode("Credit Card", 2, 2);

        // Products in the 'Non Branded' category are never branded
        try
        {
            // Runs on every start, so a product in that category that was saved as branded is set
            // back to 0 on the next start. The name must match exactly, because SQLite's default
            // text comparison is case-sensitive.
            using var nbSync = conn.CreateCommand();
            nbSync.CommandText = """
UPDATE Products
SET IsBranded = 0
WHERE CategoryId IN (
    SELECT CategoryId FROM Categories WHERE CategoryName = 'Non Branded'
);
""";
            nbSync.ExecuteNonQuery();
        }
        catch (SqliteException) { }

        // Ledger of changes to a customer's amount due, created here for databases built before it
        // existed.
        TryCreateTable("""
CREATE TABLE IF NOT EXISTS CustomerAmountDueHistory (
            HistoryId INTEGER PRIMARY KEY AUTOINCREMENT,
            CustomerId INTEGER NOT NULL,
            InvoiceId INTEGER,
            InvoiceNumber TEXT NOT NULL DEFAULT '',
            ChangeAmount REAL NOT NULL DEFAULT 0,
            BalanceAfter REAL NOT NULL DEFAULT 0,
            Note TEXT NOT NULL DEFAULT '',
            CreatedDate TEXT NOT NULL,
            FOREIGN KEY (CustomerId) REFERENCES Customers(CustomerId))
""");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_CustomerAmountDueHistory_CustomerId ON CustomerAmountDueHistory(CustomerId)");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_CustomerAmountDueHistory_InvoiceId ON CustomerAmountDueHistory(InvoiceId)");
        // These indexes need the sync columns added by the ALTERs above, so they must stay after
        // them. On an older database the matching schema statements were skipped with "no such
        // column" and are created here.
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_Categories_SyncStatus ON Categories(sync_status)");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_Categories_LastUpdated ON Categories(last_updated)");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_Products_SyncStatus ON Products(sync_status)");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_Products_LastUpdated ON Products(last_updated)");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_SpecialPriceTypes_SyncStatus ON SpecialPriceTypes(sync_status)");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_SpecialPriceTypes_LastUpdated ON SpecialPriceTypes(last_updated)");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_ProductSpecialPrices_SyncStatus ON ProductSpecialPrices(sync_status)");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_ProductSpecialPrices_LastUpdated ON ProductSpecialPrices(last_updated)");

        // Replaces a blank timestamp, or the constant default from the ALTERs, with the current
        // UTC time from datetime('now'); rows stamped once are not touched again. The four
        // statements run in order in one command, so an error in one ends the batch and the tables
        // after it wait for a later start.
        try
        {
            using var stamp = conn.CreateCommand();
            stamp.CommandText = """
UPDATE Categories SET last_updated = datetime('now')
WHERE COALESCE(TRIM(last_updated), '') = '' OR last_updated = '1970-01-01 00:00:00';
UPDATE Products SET last_updated = datetime('now')
WHERE COALESCE(TRIM(last_updated), '') = '' OR last_updated = '1970-01-01 00:00:00';
UPDATE SpecialPriceTypes SET last_updated = datetime('now')
WHERE COALESCE(TRIM(last_updated), '') = '' OR last_updated = '1970-01-01 00:00:00';
UPDATE ProductSpecialPrices SET last_updated = datetime('now')
WHERE COALESCE(TRIM(last_updated), '') = '' OR last_updated = '1970-01-01 00:00:00';
""";
            stamp.ExecuteNonQuery();
        }
        catch (SqliteException) { }
        // Not in the embedded schema, so every database, new or old, gets this table only from
        // this call.
        TryCreateTable("""
CREATE TABLE IF NOT EXISTS CustomerRewardHistory (
            HistoryId INTEGER PRIMARY KEY AUTOINCREMENT,
            CustomerId INTEGER NOT NULL,
            InvoiceId INTEGER,
            InvoiceNumber TEXT NOT NULL DEFAULT '',
            EntryType TEXT NOT NULL,
            PointsDelta REAL NOT NULL DEFAULT 0,
            BalanceAfter REAL NOT NULL DEFAULT 0,
            Note TEXT NOT NULL DEFAULT '',
            CreatedDate TEXT NOT NULL,
            FOREIGN KEY (CustomerId) REFERENCES Customers(CustomerId))
""");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_CustomerRewardHistory_CustomerId ON CustomerRewardHistory(CustomerId)");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_CustomerRewardHistory_CreatedDate ON CustomerRewardHistory(CreatedDate)");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_CustomerRewardHistory_EntryType ON CustomerRewardHistory(EntryType)");
        // Default settings for keys added after the embedded schema or missing from older
        // databases; existing values stay.
        TryInsertSetting("ShowDashboard", "1");
        TryInsertSetting("HomeScreen", "Dashboard");
        TryInsertSetting("SendBillWhatsApp", "0");
        TryInsertSetting("ShowWhatsAppInBilling", "1");
        TryInsertSetting("BillShareMode", "Print");
        TryInsertSetting("BillReportHideEditedOriginals", "1");
        TryInsertSetting("ShowDeliveryVanOnBillingReport", "1");
        // Printer names start blank and are filled in when the user picks a printer.
        TryInsertSetting("BillingPrinterName", "");
        TryInsertSetting("BarcodePrinterName", "");
        TryInsertSetting("PrintUnitOnBillingGrid", "0");
        TryInsertSetting("PrintUnitOnReceiptPreview", "0");
        TryInsertSetting("PrintUnitOnBillPrint", "0");
        TryInsertSetting("ThermalLogoScalePercent", "100");
        TryInsertSetting("ThermalQrScalePercent", "100");
        TryInsertSetting("UseGeneratedUpiQrOnBill", "0");
        TryInsertSetting("UpiId", "");
        TryInsertSetting("UpiPayeeName", "");
        TryInsertSetting("ShowUnitInBarcodeSticker", "0");
        TryInsertSetting("DorreviaApiSecret", "");
        TryInsertSetting("DorreviaLicenseKey", "");
        TryInsertSetting("RewardAmountFor100Points", "1500");
        TryInsertSetting("ShowMRPInBillingSpDropdown", "1");
        TryInsertSetting("ShowStockInBillingGrid", "0");
        // Default grid column widths, stored as text like every other setting and read back by the
        // screens that draw these grids.
        TryInsertSetting("BillingColWidth_ProductName", "150");
        TryInsertSetting("BillingColWidth_Unit", "44");
        TryInsertSetting("BillingColWidth_PurchasePrice", "56");
        TryInsertSetting("BillingColWidth_MRP", "50");
        TryInsertSetting("BillingColWidth_GstCgstPct", "42");
        TryInsertSetting("BillingColWidth_GstSgstPct", "42");
        TryInsertSetting("BillingColWidth_HsnCode", "58");
        TryInsertSetting("BillingColWidth_Sp", "132");
        TryInsertSetting("BillingColWidth_Qty", "48");
        TryInsertSetting("BillingColWidth_Stock", "48");
        TryInsertSetting("BillingColWidth_Total", "56");
        TryInsertSetting("BillingColWidth_Act", "68");
        TryInsertSetting("BillReportColWidth_InvoiceNo", "124");
        TryInsertSetting("BillReportColWidth_BlockNo", "76");
        TryInsertSetting("BillReportColWidth_Mobile", "132");
        TryInsertSetting("BillReportColWidth_Amount", "108");
        TryInsertSetting("BillReportColWidth_Status", "104");
        TryInsertSetting("BillReportColWidth_Credit", "72");
        TryInsertSetting("BillReportColWidth_SpecialPrice", "108");
        TryInsertSetting("BillReportColWidth_ParentBill", "124");
        TryInsertSetting("BillReportColWidth_BillType", "92");
        TryInsertSetting("BillReportColWidth_EditRemarks", "168");
        TryInsertSetting("BillReportColWidth_ReplacedBy", "124");
        TryInsertSetting("BillReportColWidth_LastUpdated", "148");
        TryInsertSetting("BillReportColWidth_BillDate", "148");
        TryInsertSetting("BillReportColWidth_PaymentMode", "108");
        // Billing reads these as on (or as its default) when missing, but a missing key reads "0".
        TryInsertSetting("ShowCustomerPriorBalancePopup", "1");
        TryInsertSetting("BillingAddExactBarcodeMatchDirect", "1");
        TryInsertSetting("PrintCustomerDetailsOnBill", "");
        TryInsertSetting("BillingCustomerShowName", "1");
        TryInsertSetting("BillingCustomerShowBlock", "1");
        TryInsertSetting("BillingCustomerShowMobile", "1");
        TryInsertSetting("ThermalTotalPayableLabelFontPt", "9");
        TryInsertSetting("ThermalTotalPayableAmountFontPt", "9");
        // Runs on every start and has no catch: the five listed session keys are deleted each
        // time, so none of them lasts past a restart.
        using (var purge = conn.CreateCommand())
        {
            purge.CommandText = """
DELETE FROM AppSettings WHERE SettingKey IN (
                'DorreviaPortalSessionToken','DorreviaPortalSessionExpiresUtc','DorreviaPortalSubscriptionValidTo',
                'DorreviaPortalLastUsername','DorreviaPortalMachineId')
""";
            purge.ExecuteNonQuery();
        }
        // Measure units table for databases older than it, followed by its indexes and the same
        // six seed codes as the embedded schema.
        TryCreateTable("""
CREATE TABLE IF NOT EXISTS MeasureUnits (
            UnitId INTEGER PRIMARY KEY AUTOINCREMENT,
            Code TEXT NOT NULL UNIQUE,
            Name TEXT NOT NULL DEFAULT '',
            SortOrder INTEGER NOT NULL DEFAULT 0,
            IsActive INTEGER NOT NULL DEFAULT 1,
            CreatedDate TEXT NOT NULL,
            LastUpdated TEXT NOT NULL)
""");
        TryCreateTable("CREATE UNIQUE INDEX IF NOT EXISTS IX_MeasureUnits_Code ON MeasureUnits(Code)");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_MeasureUnits_SortOrder ON MeasureUnits(SortOrder)");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_MeasureUnits_IsActive ON MeasureUnits(IsActive)");
        TryInsertUnit("KG", "Kilogram", 1);
        TryInsertUnit("GMS", "Grams", 2);
        TryInsertUnit("PCS", "Pieces", 3);
        TryInsertUnit("LTR", "Litre", 4);
        TryInsertUnit("BOX", "Box", 5);
        TryInsertUnit("NOS", "Numbers", 6);
        // Shop details hold one row; the insert below always uses ShopId 1.
        TryCreateTable("""
CREATE TABLE IF NOT EXISTS ShopDetails (
            ShopId INTEGER PRIMARY KEY AUTOINCREMENT,
            ShopName TEXT NOT NULL,
            Address TEXT NOT NULL,
            CreatedDate TEXT NOT NULL,
            LastUpdated TEXT NOT NULL)
""");
        // The fixed ShopId 1 makes INSERT OR IGNORE collide with the primary key once the row
        // exists, so shop details the user edited are kept and a second row is never added.
        using (var shopInsert = conn.CreateCommand())
        {
            shopInsert.CommandText = """
INSERT OR IGNORE INTO ShopDetails (ShopId, ShopName, Address, CreatedDate, LastUpdated)
VALUES (1, @n, @a, datetime('now'), datetime('now'))
""";
            shopInsert.Parameters.AddWithValue("@n", "Shree Green Mart");
            shopInsert.Parameters.AddWithValue("@a", "No. 12, Market Road, Green Town, City - 600001");
            shopInsert.ExecuteNonQuery();
        }

        // Table of generated barcode labels, each linked to a product when ProductId is set.
        TryCreateTable("""
CREATE TABLE IF NOT EXISTS BarcodeProducts (
            BarcodeProductId INTEGER PRIMARY KEY AUTOINCREMENT,
            BarcodeId TEXT NOT NULL UNIQUE,
            ShopName TEXT NOT NULL,
            ShopAddress TEXT NOT NULL,
            ProductName TEXT NOT NULL,
            UnitValue TEXT NOT NULL DEFAULT '',
            MeasureUnitCode TEXT NOT NULL DEFAULT '',
            MRP REAL NOT NULL DEFAULT 0,
            SellingPrice REAL NOT NULL DEFAULT 0,
            PackedDate TEXT NOT NULL,
            ExpiryDate TEXT NOT NULL,
            ProductId INTEGER,
            CreatedDate TEXT NOT NULL,
            LastUpdated TEXT NOT NULL,
            FOREIGN KEY (ProductId) REFERENCES Products(ProductId))
""");
        TryCreateTable("CREATE UNIQUE INDEX IF NOT EXISTS IX_BarcodeProducts_BarcodeId ON BarcodeProducts(BarcodeId)");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_BarcodeProducts_ProductName ON BarcodeProducts(ProductName)");
        // Stores bills put on hold, with the bill's contents kept in SnapshotJson.
        TryCreateTable("""
CREATE TABLE IF NOT EXISTS HoldBills (
            HoldBillId INTEGER PRIMARY KEY AUTOINCREMENT,
            HoldCode TEXT NOT NULL UNIQUE,
            CustomerId INTEGER,
            CustomerName TEXT,
            FinalAmount REAL NOT NULL DEFAULT 0,
            ItemCount INTEGER NOT NULL DEFAULT 0,
            Status TEXT NOT NULL DEFAULT 'Held',
            SnapshotJson TEXT NOT NULL DEFAULT '',
            CreatedDate TEXT NOT NULL,
            LastUpdated TEXT NOT NULL)
""");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_HoldBills_Status ON HoldBills(Status)");
        TryCreateTable("CREATE INDEX IF NOT EXISTS IX_HoldBills_CreatedDate ON HoldBills(CreatedDate)");

        // Flags every product that has a BarcodeProducts row. It never sets the flag back to 0,
        // and it must run after BarcodeProducts is created above, since an older database may not
        // have that table before this point.
        try
        {
            using var barSync = conn.CreateCommand();
            barSync.CommandText = """
UPDATE Products
SET IsBarcodeGenerated = 1
WHERE ProductId IN (SELECT ProductId FROM BarcodeProducts);
""";
            barSync.ExecuteNonQuery();
        }
        catch (SqliteException) { }

        // Second group of default settings; some keys repeat earlier inserts and are then ignored.
        TryInsertSettingKey("ShopAddress", "");
        TryInsertSettingKey("ShopPhone", "");
        TryInsertSettingKey("GSTIncludeInCalculations", "0");
        TryInsertSettingKey("ShowGSTOnProductScreen", "0");
        TryInsertSettingKey("ShowGSTOnBilling", "0");
        TryInsertSettingKey("ShowGSTOnBillingReport", "0");
        TryInsertSettingKey("ShowGSTOnInvoice", "0");
        TryInsertSettingKey("ShowHSNOnProductScreen", "0");
        TryInsertSettingKey("ShowHSNOnBilling", "0");
        TryInsertSettingKey("ShowHSNOnBillingReport", "0");
        TryInsertSettingKey("ShowHSNOnInvoice", "0");
        TryInsertSettingKey("AllowCustomSpecialPriceInBilling", "1");
        TryInsertSettingKey("UseCustomTaxInvoice", "0");
        TryInsertSettingKey("InvoiceDueDays", "30");
        TryInsertSettingKey("ShopLogoPath", "");
        TryInsertSettingKey("ShopQrCodePath", "");
        TryInsertSettingKey("PrintShopLogoOnBill", "0");
        TryInsertSettingKey("PrintShopQrOnBill", "0");
        TryInsertSettingKey("ThermalLogoScalePercent", "100");
        TryInsertSettingKey("ThermalQrScalePercent", "100");
        TryInsertSettingKey("UseGeneratedUpiQrOnBill", "0");
        TryInsertSettingKey("UpiId", "");
        TryInsertSettingKey("UpiPayeeName", "");
        TryInsertSettingKey("PrintUnitOnBillingGrid", "0");
        TryInsertSettingKey("PrintUnitOnReceiptPreview", "0");
        TryInsertSettingKey("PrintUnitOnBillPrint", "0");
        TryInsertSettingKey("ShowUnitInBarcodeSticker", "0");
        TryInsertSettingKey("SignatureImagePath", "");
        TryInsertSettingKey("ProfileBankName", "");
        TryInsertSettingKey("ProfileBankIfsc", "");
        TryInsertSettingKey("ProfileBankAccount", "");
        TryInsertSettingKey("ProfileBankHolderName", "");
        TryInsertSettingKey("InvoiceNumberNext", "");
        TryInsertSettingKey("CatalogSyncDirection", "BiDirectional");
        TryInsertSettingKey("CatalogSyncImmediate", "1");
        TryInsertSettingKey("CatalogLastSyncUtc", "1970-01-01 00:00:00");
        TryInsertSettingKey("PrintPaidBalanceOnBill", "1");
    }

    /// <summary>
    /// Looks up sqlite_master for an object of type 'table' with exactly that name. A view or index
    /// of the same name does not count, and ExecuteScalar returns null when no row matches.
    /// </summary>
    private static bool TableExists(SqliteConnection conn, string tableName)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=@name";
        cmd.Parameters.AddWithValue("@name", tableName);
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>
    /// Runs each ';'-separated statement on its own, so an ignored error in one doesn't stop the
    /// rest. Only "already exists" and "no such column" errors are swallowed. Any other error
    /// propagates out of Initialize, and the statements before it stay applied.
    /// </summary>
    private static void RunSchema(SqliteConnection conn, string schema)
    {
        var cleaned = RemoveSqlLineComments(schema);
        // RemoveEmptyEntries and the whitespace check together drop the empty pieces, such as the
        // text after the final ';'.
        foreach (var stmt in cleaned.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var sql = stmt.Trim();
            if (string.IsNullOrWhiteSpace(sql)) continue;
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            catch (SqliteException ex) when (ex.Message.Contains("already exists") || ex.Message.Contains("no such column"))
            {
                // Ignore — table/index already exists, or an older table still lacks the indexed
                // column (ApplyColumnMigrations adds it afterwards), safe to continue
            }
        }
    }

    /// <summary>
    /// Proves the folder can be written by creating, writing and deleting a test file with a unique
    /// name, which avoids clashing with a concurrent check. A failure at any step, including the
    /// delete, returns false.
    /// </summary>
    private static bool IsDirectoryWritable(string dirPath)
    {
        try
        {
            Directory.CreateDirectory(dirPath);
            var testFile = Path.Combine(dirPath, ".write_test_" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(testFile, "ok");
            File.Delete(testFile);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Removes SQL comment lines so schema blocks split correctly on ';'.</summary>
    private static string RemoveSqlLineComments(string sql)
    {
        // Line endings are made uniform first so a trailing '\r' can't hide a comment line. Only
        // lines whose first non-blank characters are "--" are removed; a "--" comment after code
        // stays, and any ';' inside it still splits.
        var lines = sql.Replace("\r\n", "\n").Split('\n');
        var kept = new List<string>(lines.Length);
        foreach (var line in lines)
        {
            if (line.TrimStart().StartsWith("--", StringComparison.Ordinal))
                continue;
            kept.Add(line);
        }

        // Lines are joined with '\n' only, and RunSchema ignores line breaks anyway, since it
        // splits on ';'.
        return string.Join('\n', kept);
    }

}
