/*
 * Exercises the billing core end to end against a fresh test database: saving and editing bills
 * with customer credit and reward points, bill numbering, stock checks, day closing, schema setup
 * and upgrade, password hashing and held bills. Most tests start from SeedAsync, which resets the
 * database and inserts one category, two products and one customer. The Line helper turns a
 * product and quantity into an invoice item. Each test then drives the services in AppServices and
 * reads the results back through the repositories to check what was stored.
 */
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Security;
using BillingApp.Services;

namespace BillingApp.Tests;

public class CoreTests
{
    /// <summary>
    /// Resets the database and inserts one category, two products with 50 in stock each, and a
    /// customer already owing 100. Returns the new ids so tests can refer to them. Later stock, due
    /// and points figures in the tests are traced from these starting values.
    /// </summary>
    internal static async Task<(int CustomerId, Product Milk, Product Rice)> SeedAsync()
    {
        TestDb.Reset();
        var catId = await AppServices.CategoryRepository.InsertAsync(new Category { CategoryName = "Grocery", CreatedDate = DateTime.Now });
        // Local helper that captures catId, so both products land in the seeded category. It
        // copies the id the repository returns back onto the object, because Line reads ProductId
        // from it.
        async Task<Product> AddAsync(string barcode, string name, decimal price)
        {
            // Purchase price is set to the price minus 5, so milk costs 55 and rice 395.
            var p = new Product { BarcodeId = barcode, ProductName = name, CategoryId = catId, MRP = price, SellingPrice = price, PurchasePrice = price - 5, StockQuantity = 50 };
            p.ProductId = await AppServices.ProductRepository.InsertAsync(p);
            return p;
        }
        var milk = await AddAsync("8901000000011", "Milk 1L", 60);
        var rice = await AddAsync("8901000000028", "Rice 5kg", 400);
        var customerId = await AppServices.CustomerRepository.InsertAsync(new Customer
        {
            Name = "Ravi", Phone = "9876543210", BlockNumber = "B-12", AmountDue = 100, CreatedDate = DateTime.Now, UpdatedDate = DateTime.Now
        });
        return (customerId, milk, rice);
    }

    /// <summary>
    /// Builds an item that sells at the product's own price, with total and taxable amounts both
    /// set to price times quantity. For example, Line(milk, 4) gives 60 × 4 = 240, which matches
    /// the first bill's total.
    /// </summary>
    internal static InvoiceItem Line(Product p, decimal qty) => new()
    {
        ProductId = p.ProductId, Quantity = qty, MRP = p.MRP, SellingPrice = p.SellingPrice,
        PurchasePrice = p.PurchasePrice, TotalAmount = p.SellingPrice * qty, TaxableAmount = p.SellingPrice * qty
    };

    [Fact]
    public async Task Bill_with_customer_credit_and_points_saves_then_edit_moves_dues_and_points()
    {
        var (customerId, milk, rice) = await SeedAsync();
        var billing = AppServices.BillingService;
        // Earn 15 points first (1500 per 100 points = 15 per point), then redeem 5 on the bill.
        var first = new Invoice { InvoiceNumber = await billing.GetNextInvoiceNumberAsync(), TotalAmount = 240, FinalAmount = 240, ActualPaid = 240, CreatedDate = DateTime.Now, LastUpdated = DateTime.Now };
        // A 240 bill with no redemption earns floor(240 / 15) = 16 points, which is the balance
        // asserted next.
        await billing.SaveInvoiceAsync(first, [Line(milk, 4)], customerId);
        Assert.Equal(16m, (await AppServices.RewardPointsRepository.GetByCustomerIdAsync(customerId))!.PointsBalance);

        var invoice = new Invoice
        {
            InvoiceNumber = await billing.GetNextInvoiceNumberAsync(), TotalAmount = 520, DiscountAmount = 20, FinalAmount = 500,
            ActualPaid = 350, PriorBalanceRepayment = 50, CreatedDate = DateTime.Now, LastUpdated = DateTime.Now
        };
        // Leaves 500 − 350 = 150 unpaid on this bill, records 50 of the old due as repaid, and
        // redeems 5 of the 16 points.
        var id = await billing.SaveInvoiceAsync(invoice, [Line(milk, 2), Line(rice, 1)], customerId, rewardPointsRedeemed: 5);

        var saved = await AppServices.InvoiceRepository.GetByIdAsync(id);
        // Numbering restarted with the reset, and the first bill took "1".
        Assert.Equal("2", saved!.InvoiceNumber);
        Assert.True(saved.IsCredit);
        Assert.Equal(150m, saved.BalanceAmount);
        // Due 100, 50 of it repaid, plus this bill's 150.
        Assert.Equal(200m, saved.CustomerBalanceAfterBill);
        var items = await AppServices.InvoiceRepository.GetItemsByInvoiceIdAsync(id);
        Assert.Equal(new[] { "Milk 1L", "Rice 5kg" }, items.Select(i => i.ProductName).OrderBy(n => n));
        Assert.Equal(200m, (await AppServices.CustomerRepository.GetByIdAsync(customerId))!.AmountDue);
        // Milk stock goes from 50 to 46 after the first bill and to 44 after this one.
        Assert.Equal(44m, (await AppServices.ProductRepository.GetByIdAsync(milk.ProductId))!.StockQuantity);
        // 16 - 5 redeemed + floor(500 / 15) = 33 earned.
        Assert.Equal(44m, (await AppServices.RewardPointsRepository.GetByCustomerIdAsync(customerId))!.PointsBalance);

        var edited = new Invoice
        {
            InvoiceNumber = await billing.GetNextInvoiceNumberAsync(), TotalAmount = 120, FinalAmount = 120, ActualPaid = 100,
            CreatedDate = DateTime.Now, LastUpdated = DateTime.Now
        };
        // Saves the edit as a new invoice and returns its id. The original bill keeps its row but
        // is marked Edited and linked to the new number in both directions.
        var newId = await billing.SaveInvoiceEditedAsync(edited, [Line(milk, 2)], id, "Rice returned");

        var original = await AppServices.InvoiceRepository.GetByIdAsync(id);
        Assert.Equal("Edited", original!.Status);
        Assert.Equal(edited.InvoiceNumber, original.SupersededByInvoiceNumber);
        Assert.Equal("2", (await AppServices.InvoiceRepository.GetByIdAsync(newId))!.ParentBillNumber);
        // Due moves by the change in bill balance: 200 + (20 - 150).
        Assert.Equal(70m, (await AppServices.CustomerRepository.GetByIdAsync(customerId))!.AmountDue);
        // Rice is back to 50 because the edited bill has no rice line, so the unit sold earlier is
        // returned to stock.
        Assert.Equal(50m, (await AppServices.ProductRepository.GetByIdAsync(rice.ProductId))!.StockQuantity);
        // The edit takes back the 33 earned and the 5 redeemed, then earns floor(120 / 15) = 8.
        Assert.Equal(24m, (await AppServices.RewardPointsRepository.GetByCustomerIdAsync(customerId))!.PointsBalance);
    }

    [Fact]
    public async Task Bill_numbers_follow_on_and_can_be_set()
    {
        await SeedAsync();
        var billing = AppServices.BillingService;
        // The seed reset restarts numbering at 1, and each call hands out a number and moves on to
        // the next.
        Assert.Equal("1", await billing.GetNextInvoiceNumberAsync());
        Assert.Equal("2", await billing.GetNextInvoiceNumberAsync());
        // After this call the next number handed out is 500. A value of 0 is refused with
        // ArgumentOutOfRangeException.
        await billing.SetNextInvoiceNumberAsync(500);
        Assert.Equal("500", await billing.GetNextInvoiceNumberAsync());
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => billing.SetNextInvoiceNumberAsync(0));
    }

    [Fact]
    public async Task Stock_shortfall_refuses_the_bill_before_anything_is_written()
    {
        var (_, milk, _) = await SeedAsync();
        // Asks for 51 units of milk when only 50 are in stock.
        var invoice = new Invoice { InvoiceNumber = "1", TotalAmount = 60 * 51, FinalAmount = 60 * 51, ActualPaid = 60 * 51, CreatedDate = DateTime.Now, LastUpdated = DateTime.Now };
        await Assert.ThrowsAsync<InvalidOperationException>(() => AppServices.BillingService.SaveInvoiceAsync(invoice, [Line(milk, 51)], null));
        // The refused bill leaves no invoice under its number.
        Assert.Null(await AppServices.InvoiceRepository.GetByInvoiceNumberAsync("1"));
    }

    [Fact]
    public async Task Day_closing_counts_cash_and_an_edit_needs_a_reason()
    {
        var (_, milk, rice) = await SeedAsync();
        var billing = AppServices.BillingService;
        // The summary below counts payment mode 1 as cash and mode 2 as card.
        var cash = new Invoice { InvoiceNumber = "1", TotalAmount = 120, FinalAmount = 120, ActualPaid = 120, PaymentModeId = 1, CreatedDate = DateTime.Now, LastUpdated = DateTime.Now };
        await billing.SaveInvoiceAsync(cash, [Line(milk, 2)], null);
        var card = new Invoice { InvoiceNumber = "2", TotalAmount = 400, FinalAmount = 400, ActualPaid = 400, PaymentModeId = 2, CreatedDate = DateTime.Now, LastUpdated = DateTime.Now };
        await billing.SaveInvoiceAsync(card, [Line(rice, 1)], null);

        var service = AppServices.DayClosingService;
        var (summary, opening, existing) = await service.LoadForDateAsync(DateTime.Today);
        Assert.Null(existing);
        Assert.Equal(120m, summary.CashSales);
        Assert.Equal(400m, summary.CardSales);
        Assert.Equal(2, summary.TotalBills);

        var closing = new DayClosing
        {
            BusinessDate = DateTime.Today, OpeningBalance = 500, TotalSales = summary.TotalSales, CashSales = summary.CashSales,
            CardSales = summary.CardSales, TotalBills = summary.TotalBills, Count500 = 1, Count100 = 1, Count10 = 1
        };
        // Notes counted give 500 + 100 + 10 = 610 in hand. Expected cash is the opening 500 plus
        // cash sales of 120, which is 620, so the difference is 610 − 620 = −10.
        var saved = await service.SaveAsync(closing, userId: 1);
        Assert.Equal(610m, saved.CashInHand);
        Assert.Equal(620m, saved.ExpectedCash);
        Assert.Equal(-10m, saved.CashDifference);

        var (_, _, reloaded) = await service.LoadForDateAsync(DateTime.Today);
        // Two tens raise the count to 620, which matches the expected cash.
        reloaded!.Count10 = 2;
        // Saving over an existing closing without a reason is refused; the next line passes one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SaveAsync(reloaded, 1));
        await service.SaveAsync(reloaded, 1, "Counted again");
        var rows = await service.GetReportRowsAsync();
        // The resave updates the day's closing in place rather than adding a second row, and its
        // difference is now zero.
        Assert.Equal(0m, Assert.Single(rows).CashDifference);
    }

    [Fact]
    public async Task A_new_database_file_is_set_up_once_and_again_with_every_column()
    {
        TestDb.Reset();
        // Runs initialization on the database that Reset just produced.
        DatabaseInitializer.Initialize();
        // Exec fails if either column or the reward history table is missing, so this line is the
        // check on the schema.
        TestDb.Exec("SELECT PriorBalanceRepayment, CustomerBalanceAfterBill FROM Invoices; SELECT * FROM CustomerRewardHistory;");
        Assert.Equal("Cash", (await AppServices.PaymentModeRepository.GetAllOrderedAsync()).First().Name);
        // TrimEnd('/') drops the trailing separator from the base directory so it compares equal
        // to the directory part of the database path.
        Assert.Equal(AppContext.BaseDirectory.TrimEnd('/'), Path.GetDirectoryName(DatabaseInitializer.GetDatabasePath()));
    }

    [Fact]
    public async Task An_older_database_without_the_milk_coupon_tables_and_newer_product_columns_starts()
    {
        TestDb.Reset();
        // Builds an older layout: the three milk coupon tables are dropped and Products is
        // recreated without its later columns, such as the stock and branded flags, with one
        // product row already in it.
        TestDb.Exec("""
DROP TABLE MilkCouponDeliveries; DROP TABLE MilkCoupons; DROP TABLE MilkCouponTypes; DROP TABLE Products;
CREATE TABLE Products (ProductId INTEGER PRIMARY KEY AUTOINCREMENT, BarcodeId TEXT NOT NULL, ProductName TEXT NOT NULL, CategoryId INTEGER NOT NULL, Unit TEXT, PackedDate TEXT, ExpiryDate TEXT, MRP REAL NOT NULL DEFAULT 0, SellingPrice REAL NOT NULL DEFAULT 0, PurchasePrice REAL NOT NULL DEFAULT 0, CreatedDate TEXT NOT NULL, LastUpdated TEXT NOT NULL);
INSERT INTO Categories (CategoryName, CreatedDate) VALUES ('Grocery', datetime('now'));
INSERT INTO Products (BarcodeId, ProductName, CategoryId, MRP, SellingPrice, CreatedDate, LastUpdated) VALUES ('111', 'Old Soap', 1, 20, 18, datetime('now'), datetime('now'));
""");

        DatabaseInitializer.Initialize();
        var soap = await AppServices.ProductRepository.GetByBarcodeAsync("111");
        // The old row keeps its name and price and reads back with IsBranded true after the
        // upgrade.
        Assert.Equal(("Old Soap", 18m, true), (soap!.ProductName, soap.SellingPrice, soap.IsBranded));
        // Fails unless initialization recreated the dropped milk coupon tables.
        TestDb.Exec("SELECT * FROM MilkCouponTypes");
    }

    [Fact]
    public void Password_hash_round_trips_and_rejects_a_wrong_password()
    {
        var hash = PasswordHelper.Hash("s3cret!");
        // New hashes carry a PBKDF2$ prefix. Verify rejects a password that differs by one
        // character.
        Assert.StartsWith("PBKDF2$", hash);
        Assert.True(PasswordHelper.Verify("s3cret!", hash));
        Assert.False(PasswordHelper.Verify("s3cret", hash));
        // Hashes in the older SHA-256 hex form still verify.
        Assert.True(PasswordHelper.Verify("abc", "BA7684446E0BCB012D62784FB209533A2F64ABB3F60A81CB822C81F7BB11AE55"));
    }

    [Fact]
    public async Task Held_bills_are_stored_read_back_and_marked_converted()
    {
        TestDb.Reset();
        var repo = AppServices.HoldBillRepository;
        // Stores a held bill and returns its id; the snapshot JSON is read back unchanged below.
        var id = await repo.UpsertHeldAsync(new HoldBill { HoldCode = "KOT-001", CustomerName = "Ravi", FinalAmount = 180, ItemCount = 2, SnapshotJson = "{\"lines\":2}", CreatedDate = DateTime.Now, LastUpdated = DateTime.Now });
        var held = Assert.Single(await repo.GetHeldAsync());
        Assert.Equal("{\"lines\":2}", held.SnapshotJson);
        Assert.Equal(180m, (await repo.GetByIdAsync(id))!.FinalAmount);
        // Once converted, the bill no longer appears in the held list, though it is still found by
        // id beforehand.
        await repo.MarkConvertedAsync(id);
        Assert.Empty(await repo.GetHeldAsync());
    }
}
