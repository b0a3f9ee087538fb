/*
 * Drives the report screens through their named controls on the test thread. Each test first seeds
 * data through the real services, then reads back what the screens stored through the
 * repositories. Run executes async service work on the pool and blocks until it finishes. Until
 * pumps the message loop, so the forms' async handlers complete before each check.
 */
using BillingApp.Forms;
using BillingApp.Models;
using BillingApp.Services;
using static BillingApp.Tests.TestUi;

namespace BillingApp.Tests;

/// <summary>The report screens driven as a user would, on the test thread's message loop.</summary>
public class ReportsTests
{
    private static readonly User Admin = new() { UserId = 1, Username = "admin" };

    /// <summary>
    /// Bills qty of the product at its selling price, with no discount and the full amount paid. It
    /// takes the next number from the billing service and returns what SaveInvoiceAsync returns.
    /// </summary>
    private static async Task<int> BillAsync(Product p, decimal qty, int paymentModeId, int? customerId = null)
    {
        var total = p.SellingPrice * qty;
        var invoice = new Invoice
        {
            InvoiceNumber = await AppServices.BillingService.GetNextInvoiceNumberAsync(), TotalAmount = total, FinalAmount = total,
            ActualPaid = total, PaymentModeId = paymentModeId, CreatedDate = DateTime.Now, LastUpdated = DateTime.Now
        };
        return await AppServices.BillingService.SaveInvoiceAsync(invoice, [CoreTests.Line(p, qty)], customerId);
    }

    /// <summary>
    /// Re-reads today's closing on each call, so later checks see edits the form has just saved.
    /// </summary>
    private static DayClosing Today() => Run(() => AppServices.DayClosingRepository.GetByBusinessDateAsync(DateTime.Today))!;

    [Fact]
    public void Day_closing_saves_todays_sales_and_an_edit_needs_a_reason()
    {
        Run(async () =>
        {
            var (_, milk, rice) = await CoreTests.SeedAsync();
            await BillAsync(milk, 2, paymentModeId: 1);
            return await BillAsync(rice, 1, paymentModeId: 2);
        });
        var form = Open(new DayClosingForm(Admin, isSignOutFlow: true));
        var save = Get<Button>(form, "btnSave");
        Until(() => save.Enabled);
        // Worked: an opening of 500 with one 500, one 100 and one 10 note gives 610 in hand.
        // Expected cash is 500 plus 120 of cash sales (two milk at 60), which is 620, so the
        // difference is −10. The rice bill uses payment mode 2 and counts as 400 of card sales.
        Get<TextBox>(form, "txtOpening").Text = "500";
        Get<TextBox>(form, "txt500").Text = "1";
        Get<TextBox>(form, "txt100").Text = "1";
        Get<TextBox>(form, "txt10").Text = "1";
        Assert.StartsWith("Cash in hand ₹ 610.00", Get<Label>(form, "lblCash").Text);
        save.PerformClick();
        Until(() => form.IsDisposed);
        // In the sign-out flow, a successful save closes the form and does not skip the sign-out.
        Assert.True(form.SavedSuccessfully && !form.SkipSignOut);
        var saved = Today();
        Assert.Equal((120m, 400m, 2, 620m, -10m), (saved.CashSales, saved.CardSales, saved.TotalBills, saved.ExpectedCash, saved.CashDifference));

        // Reopened outside sign-out, the form edits the stored closing. A second 10 note makes the
        // cash 620 and the difference 0, but only once an edit reason is given.
        var edit = Open(new DayClosingForm(Admin, isSignOutFlow: false));
        save = Get<Button>(edit, "btnSave");
        Until(() => save.Enabled);
        Get<TextBox>(edit, "txt10").Text = "2";
        var status = Get<Label>(edit, "lblStatus");
        save.PerformClick();
        // The first save has no reason, so it must only report in the status label and leave the
        // stored difference at −10.
        Until(() => status.Text != "");
        Assert.Contains("reason", status.Text);
        Assert.Equal(-10m, Today().CashDifference);
        Get<TextBox>(edit, "txtEditReason").Text = "Counted again";
        save.PerformClick();
        Until(() => status.Text.StartsWith("Saved"));
        Assert.Equal(0m, Today().CashDifference);
        edit.Close();
    }

    [Fact]
    public void Day_closing_report_lists_closings_newest_first()
    {
        Run(async () =>
        {
            TestDb.Reset();
            // Today's closing has an opening of 200 and 3 × 100 = 300 counted. The asserted
            // difference of 100 is those 300 less the 200 opening, and this newest closing must
            // sit in the top row.
            await AppServices.DayClosingService.SaveAsync(new DayClosing { BusinessDate = DateTime.Today.AddDays(-1), Count100 = 2 }, 1);
            return await AppServices.DayClosingService.SaveAsync(new DayClosing { BusinessDate = DateTime.Today, OpeningBalance = 200, Count100 = 3 }, 1);
        });
        var form = Open(new DayClosingReportForm(Admin));
        var grid = Get<DataGridView>(form, "gridClosings");
        Until(() => grid.Rows.Count == 2);
        // The Date column holds dd-MM-yyyy strings, so the cell is compared with the formatted
        // text, not with a DateTime.
        Assert.Equal(DateTime.Today.ToString("dd-MM-yyyy"), grid.Rows[0].Cells["Date"].Value);
        Assert.Equal(100m, grid.Rows[0].Cells["Difference"].Value);
        form.Close();
    }

    [Fact]
    public void Reward_history_shows_the_points_a_bill_earned()
    {
        Run(async () =>
        {
            var (customerId, milk, _) = await CoreTests.SeedAsync();
            // Four milk make a 240 bill for the seeded customer. The history shows it as a single
            // Earn entry of 16 points, which is also the customer's balance.
            return await BillAsync(milk, 4, paymentModeId: 1, customerId);
        });
        var form = Open(new RewardPointsForm());
        var history = Get<DataGridView>(form, "gridHistory");
        Until(() => history.Rows.Count == 1);
        Assert.Equal(("Earn", 16m), (history.Rows[0].Cells["Type"].Value, history.Rows[0].Cells["Points"].Value));
        Assert.Equal(16m, Get<DataGridView>(form, "gridBalances").Rows[0].Cells["Balance"].Value);
        // Filtering to Redeem must empty the history, because the only entry is an Earn.
        Get<ComboBox>(form, "cmbType").SelectedItem = "Redeem";
        Get<Button>(form, "btnSearch").PerformClick();
        Until(() => history.Rows.Count == 0);
        form.Close();
    }

    [Fact]
    public void Milk_coupon_type_issue_delivery_and_impact()
    {
        var (customerId, milk, rice) = Run(CoreTests.SeedAsync);
        var form = Open(new MilkCouponReportForm());
        var tabs = Get<TabControl>(form, "tabs");
        var product = Get<ComboBox>(form, "cmbProduct");
        // Tab 0 defines coupon type M30 for milk at 55, tab 1 issues it, tab 2 records today's
        // delivery and tab 3 shows the impact.
        Until(() => product.Items.Count == 2 && Get<ComboBox>(form, "cmbImpactType").Items.Count == 1);
        Get<TextBox>(form, "txtCode").Text = "M30";
        Get<TextBox>(form, "txtTypeName").Text = "Milk monthly";
        product.SelectedItem = product.Items.Cast<Product>().Single(p => p.ProductId == milk.ProductId);
        Get<NumericUpDown>(form, "numPrice").Value = 55;
        Get<Button>(form, "btnAddType").PerformClick();
        var type = Get<ComboBox>(form, "cmbType");
        Until(() => type.Items.Count == 1);

        tabs.SelectedIndex = 1;
        Get<ComboBox>(form, "cmbCustomer").SelectedIndex = 0;
        type.SelectedIndex = 0;
        // 1650 equals 30 × 55. The coupon's end date is expected 29 days after today, so today is
        // the first of its 30 days.
        Get<NumericUpDown>(form, "numPaid").Value = 1650;
        Get<Button>(form, "btnIssue").PerformClick();
        Until(() => Get<DataGridView>(form, "gridCoupons").Rows.Count == 1);
        var coupon = Assert.Single(Run(() => AppServices.MilkCouponRepository.GetAllByCustomerIdAsync(customerId)));
        Assert.Equal(DateTime.Today.AddDays(29), coupon.EndDate);

        tabs.SelectedIndex = 2;
        var due = Get<DataGridView>(form, "gridDue");
        Until(() => due.Rows.Count == 1);
        // Recording the single due delivery must clear the due list and store a delivery for this
        // coupon today.
        Get<Button>(form, "btnRecord").PerformClick();
        Until(() => due.Rows.Count == 0);
        Assert.True(Run(() => AppServices.MilkCouponDeliveryRepository.DeliveryExistsAsync(coupon.CouponId, DateTime.Today)));

        // The same customer also buys milk and rice over the counter; only the rice is another product's sale.
        Run(() => BillAsync(milk, 1, paymentModeId: 1, customerId));
        Run(() => BillAsync(rice, 1, paymentModeId: 1, customerId));
        tabs.SelectedIndex = 3;
        Get<Button>(form, "btnShowImpact").PerformClick();
        var impact = Get<DataGridView>(form, "gridImpact");
        Until(() => impact.Rows.Count == 1);
        var row = (MilkCouponImpactRow)impact.Rows[0].DataBoundItem;
        // Worked: one delivered packet at 55 gives milk revenue 55 and the rice bill gives 400 of
        // other sales. Total earned is 455 = 55 + 400, so the 60 counter milk bill counts in
        // neither figure.
        Assert.Equal((customerId, 1, 1, 55m), (row.CustomerId, row.ActiveCouponCount, row.MilkPacketsDelivered, row.MilkRevenue));
        Assert.Equal((400m, 455m), (row.OtherProductsSales, row.TotalEarned));
        form.Close();
    }
}
