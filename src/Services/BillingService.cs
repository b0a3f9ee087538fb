/*
 * Saves new and edited bills and carries their effects into stock, customer balances and reward
 * points. Both save paths round the final amount when RoundOffBillAmount is "1" and derive
 * balance, credit flag and status. Both then check stock, insert the invoice and its items, adjust
 * product stock, and flush the catalog upload. For a known customer they also update the amount
 * due with history rows and recompute reward points. An edit writes a new invoice, reverses the
 * old invoice's stock and point effects, and marks the old invoice as edited last.
 */
using System.Globalization;
using BillingApp.Models;
using BillingApp.Repositories;

namespace BillingApp.Services;

public class BillingService : IBillingService
{
    private readonly IInvoiceRepository _invoiceRepo;
    private readonly ICustomerRepository _customerRepo;
    private readonly IProductRepository _productRepo;
    private readonly IAppSettingsRepository _settingsRepo;
    private readonly IRewardPointsRepository _rewardRepo;
    private readonly ICustomerRewardTransactionRepository _rewardTxnRepo;
    private readonly ICustomerAmountDueHistoryRepository _dueHistoryRepo;
    private readonly ICustomerRewardHistoryRepository _rewardHistoryRepo;
    /// <summary>
    /// Settings key holding the number the next GetNextInvoiceNumberAsync call hands out, stored as
    /// an invariant-culture integer string.
    /// </summary>
    private const string InvoiceNumberNextKey = "InvoiceNumberNext";

    public BillingService(
        IInvoiceRepository invoiceRepo,
        ICustomerRepository customerRepo,
        IProductRepository productRepo,
        IAppSettingsRepository settingsRepo,
        IRewardPointsRepository rewardRepo,
        ICustomerRewardTransactionRepository rewardTxnRepo,
        ICustomerAmountDueHistoryRepository dueHistoryRepo,
        ICustomerRewardHistoryRepository rewardHistoryRepo)
    {
        _invoiceRepo = invoiceRepo;
        _customerRepo = customerRepo;
        _productRepo = productRepo;
        _settingsRepo = settingsRepo;
        _rewardRepo = rewardRepo;
        _rewardTxnRepo = rewardTxnRepo;
        _dueHistoryRepo = dueHistoryRepo;
        _rewardHistoryRepo = rewardHistoryRepo;
    }

    /// <summary>
    /// Uses the stored counter, or the highest existing invoice sequence plus one when the setting
    /// is blank or not an integer, and stores that value plus one before returning. Stored "57"
    /// returns "57" and leaves "58". With no setting and a maximum of 120, it returns "121" and
    /// stores "122". Every call consumes a number, whether or not the bill is saved.
    /// </summary>
    public async Task<string> GetNextInvoiceNumberAsync()
    {
        var raw = await _settingsRepo.GetValueAsync(InvoiceNumberNextKey);
        int nextSeq;
        if (string.IsNullOrWhiteSpace(raw))
        {
            nextSeq = await _invoiceRepo.GetMaxInvoiceSequenceAsync() + 1;
        }
        else if (!int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out nextSeq))
        {
            nextSeq = await _invoiceRepo.GetMaxInvoiceSequenceAsync() + 1;
        }

        var result = nextSeq.ToString(CultureInfo.InvariantCulture);
        await _settingsRepo.SetValueAsync(InvoiceNumberNextKey, (nextSeq + 1).ToString(CultureInfo.InvariantCulture));
        return result;
    }

    public async Task SetNextInvoiceNumberAsync(int nextNumber)
    {
        if (nextNumber < 1)
            throw new ArgumentOutOfRangeException(nameof(nextNumber), "Next bill number must be at least 1.");
        await _settingsRepo.SetValueAsync(InvoiceNumberNextKey, nextNumber.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returns the new invoice id after a fixed order of separate repository calls. Stock is
    /// validated before any insert, so a shortage throws with nothing written. A later failure,
    /// such as AdjustStockAsync returning false, throws after the invoice and its items are already
    /// stored.
    /// </summary>
    public async Task<int> SaveInvoiceAsync(Invoice invoice, List<InvoiceItem> items, int? customerId, decimal? rewardPointsRedeemed = null)
    {
        // Rounding comes before the balance is derived, so the balance matches the rounded total.
        // Math.Round on decimal rounds halves to even: 152.50 becomes 152 and 153.50 becomes 154.
        if (await _settingsRepo.GetValueAsync("RoundOffBillAmount") == "1")
            invoice.FinalAmount = Math.Round(invoice.FinalAmount, 0);
        invoice.BalanceAmount = invoice.FinalAmount - invoice.ActualPaid;
        // IsCredit ignores balances up to 0.005, while Status treats any positive balance as Open.
        // A balance of 0.003 is therefore Open but not credit. A negative balance from overpayment
        // gives Paid.
        invoice.IsCredit = invoice.BalanceAmount > 0.005m;
        invoice.CustomerId = customerId;
        invoice.Status = invoice.BalanceAmount > 0 ? "Open" : "Paid";

        Customer? customerBeforeChange = null;
        if (customerId.HasValue && customerId.Value > 0)
        {
            customerBeforeChange = await _customerRepo.GetByIdAsync(customerId.Value);
            if (customerBeforeChange != null)
            {
                var oldDue = customerBeforeChange.AmountDue;
                // The repayment of earlier dues is clamped between zero and the current due. Due
                // 200 with a request of 250 gives 200, and a negative request gives 0. The clamped
                // value is written back to the invoice.
                var repay = Math.Min(Math.Max(0m, invoice.PriorBalanceRepayment), oldDue);
                invoice.PriorBalanceRepayment = repay;
                var afterPrior = oldDue - repay;
                invoice.CustomerBalanceAfterBill = afterPrior + invoice.BalanceAmount;
            }
            else
            {
                invoice.PriorBalanceRepayment = 0;
                invoice.CustomerBalanceAfterBill = null;
            }
        }
        else
        {
            // Bills with no customer id, or an id of zero or less, carry no prior-balance
            // repayment and no after-bill balance.
            invoice.PriorBalanceRepayment = 0;
            invoice.CustomerBalanceAfterBill = null;
        }
        // null means no earlier quantities are released, so each product needs its full requested
        // amount in stock.
        await ValidateStockForSaleAsync(items, null);

        var invoiceId = await _invoiceRepo.InsertInvoiceAsync(invoice);
        foreach (var item in items)
        {
            item.InvoiceId = invoiceId;
            await _invoiceRepo.InsertInvoiceItemAsync(item);
        }

        // Stock is reduced once per line, so two lines for one product make two adjustments. A
        // false result aborts everything after it, including the customer and reward updates.
        foreach (var item in items)
        {
            if (!await _productRepo.AdjustStockAsync(item.ProductId, -item.Quantity))
                throw new InvalidOperationException($"Could not reduce stock for product id {item.ProductId}.");
        }
        await CatalogSyncTrigger.FlushPendingUploadAsync();

        if (customerId.HasValue && customerId.Value > 0)
        {
            // The customer is read again, and the due is recomputed from this fresh value using
            // the clamped repayment stored on the invoice.
            var customer = await _customerRepo.GetByIdAsync(customerId.Value);
            if (customer != null)
            {
                var oldAmountDue = customer.AmountDue;
                var priorRepay = invoice.PriorBalanceRepayment;
                var amountDueAfterPrior = oldAmountDue - priorRepay;
                customer.AmountDue = amountDueAfterPrior + invoice.BalanceAmount;
                customer.UpdatedDate = DateTime.Now;
                await _customerRepo.UpdateAsync(customer);
                // Up to two history rows are written. The repayment row's BalanceAfter reflects
                // the repayment alone, and the bill row follows it. With due 500, repayment 200
                // and bill balance 80, the rows are -200 leaving 300, then +80 leaving 380.
                if (priorRepay > 0.005m)
                {
                    await _dueHistoryRepo.InsertAsync(new CustomerAmountDueHistory
                    {
                        CustomerId = customerId.Value,
                        InvoiceId = invoiceId,
                        InvoiceNumber = invoice.InvoiceNumber,
                        ChangeAmount = -priorRepay,
                        BalanceAfter = amountDueAfterPrior,
                        Note = "Prior balance payment on bill " + invoice.InvoiceNumber,
                        CreatedDate = DateTime.Now
                    });
                }

                // Also runs for a negative balance, so an overpaid bill records a negative change
                // that lowers the due.
                if (invoice.BalanceAmount != 0)
                {
                    await _dueHistoryRepo.InsertAsync(new CustomerAmountDueHistory
                    {
                        CustomerId = customerId.Value,
                        InvoiceId = invoiceId,
                        InvoiceNumber = invoice.InvoiceNumber,
                        ChangeAmount = invoice.BalanceAmount,
                        BalanceAfter = customer.AmountDue,
                        Note = "New bill " + invoice.InvoiceNumber,
                        CreatedDate = DateTime.Now
                    });
                }

                var amountPerPoint = await GetAmountPerPointAsync();
                var awardOnlyWhenPaid = await _settingsRepo.GetValueAsync("RewardPointsAwardOnPaidOnly") == "1";
                var netAmountForPoints = invoice.TotalAmount - invoice.DiscountAmount;
                // Points are whole multiples of the amount per point over TotalAmount minus
                // DiscountAmount, not over the rounded final amount. Net 470 at 15 per point gives
                // floor(31.33) = 31. With RewardPointsAwardOnPaidOnly set to "1", an Open bill
                // earns nothing.
                var pointsEarned = awardOnlyWhenPaid && invoice.Status != "Paid"
                    ? 0m
                    : Math.Floor(netAmountForPoints / amountPerPoint);
                // A customer without a points row starts from zeros, and UpsertAsync stores the
                // result either way.
                var reward = await _rewardRepo.GetByCustomerIdAsync(customerId.Value) ?? new CustomerRewardPoints
                {
                    CustomerId = customerId.Value,
                    PointsEarned = 0,
                    PointsRedeemed = 0,
                    PointsBalance = 0
                };
                var pointsRedeemedToApply = rewardPointsRedeemed ?? 0m;
                if (pointsRedeemedToApply > 0)
                {
                    // Redemption is capped at the balance before this bill's earnings, so points
                    // earned on this bill cannot be spent on it. Balance 40 with a request of 60
                    // applies 40. The check below keeps the amount at zero when the stored balance
                    // is negative.
                    pointsRedeemedToApply = Math.Min(pointsRedeemedToApply, reward.PointsBalance);
                    if (pointsRedeemedToApply < 0) pointsRedeemedToApply = 0;
                    reward.PointsRedeemed += pointsRedeemedToApply;
                }

                reward.PointsEarned += pointsEarned;
                // The balance is rebuilt from the two running totals rather than adjusted in
                // place.
                reward.PointsBalance = reward.PointsEarned - reward.PointsRedeemed;
                reward.LastUpdated = DateTime.Now;
                await _rewardRepo.UpsertAsync(reward);
                // This row ties the bill's earned and redeemed points to its invoice id;
                // SaveInvoiceEditedAsync looks it up by that id to reverse them.
                await _rewardTxnRepo.InsertAsync(new CustomerRewardTransaction
                {
                    InvoiceId = invoiceId,
                    CustomerId = customerId.Value,
                    PointsEarned = pointsEarned,
                    PointsRedeemed = pointsRedeemedToApply,
                    IsActive = 1,
                    CreatedDate = DateTime.Now
                });
                // Both history rows carry the balance after earning and redemption together.
                await RecordRewardHistoryAsync(customerId.Value, invoiceId, invoice.InvoiceNumber, pointsEarned, pointsRedeemedToApply, reward.PointsBalance);
            }
        }

        return invoiceId;
    }

    /// <summary>
    /// Saves an edit as a new invoice that inherits the old customer and records the old number as
    /// ParentBillNumber. The customer cannot change, and no prior-balance repayment is taken. The
    /// old invoice is marked edited only after stock, balance and point changes succeed.
    /// </summary>
    public async Task<int> SaveInvoiceEditedAsync(Invoice invoice, List<InvoiceItem> items, int editingInvoiceId, string editReason, decimal? rewardPointsRedeemed = null)
    {
        var oldInvoice = await _invoiceRepo.GetByIdAsync(editingInvoiceId);
        if (oldInvoice == null)
            throw new InvalidOperationException("Invoice to edit not found.");

        var oldItems = await _invoiceRepo.GetItemsByInvoiceIdAsync(editingInvoiceId);
        // The old quantities count as available during validation, because they are returned to
        // stock below.
        await ValidateStockForSaleAsync(items, editingInvoiceId, oldItems);

        invoice.ParentBillNumber = oldInvoice.InvoiceNumber;
        invoice.EditRemarks = editReason;
        if (await _settingsRepo.GetValueAsync("RoundOffBillAmount") == "1")
            invoice.FinalAmount = Math.Round(invoice.FinalAmount, 0);
        invoice.BalanceAmount = invoice.FinalAmount - invoice.ActualPaid;
        invoice.IsCredit = invoice.BalanceAmount > 0.005m;
        invoice.CustomerId = oldInvoice.CustomerId;
        invoice.Status = invoice.BalanceAmount > 0 ? "Open" : "Paid";
        invoice.PriorBalanceRepayment = 0m;
        if (oldInvoice.CustomerId.HasValue && oldInvoice.CustomerId.Value > 0)
        {
            var editCust = await _customerRepo.GetByIdAsync(oldInvoice.CustomerId.Value);
            if (editCust != null)
            {
                // This is only the value stored on the invoice. The real due is recomputed later
                // from a fresh read. Old balance 100, new balance 60 and due 300 give 260.
                var deltaEst = invoice.BalanceAmount - oldInvoice.BalanceAmount;
                invoice.CustomerBalanceAfterBill = editCust.AmountDue + deltaEst;
            }
            else
                invoice.CustomerBalanceAfterBill = null;
        }
        else
            invoice.CustomerBalanceAfterBill = null;

        var invoiceId = await _invoiceRepo.InsertInvoiceAsync(invoice);
        foreach (var item in items)
        {
            item.InvoiceId = invoiceId;
            await _invoiceRepo.InsertInvoiceItemAsync(item);
        }

        // All old quantities go back before any new ones come off, matching the release assumed
        // during validation.
        foreach (var item in oldItems)
        {
            if (!await _productRepo.AdjustStockAsync(item.ProductId, item.Quantity))
                throw new InvalidOperationException($"Could not restore stock for product id {item.ProductId}.");
        }
        foreach (var item in items)
        {
            if (!await _productRepo.AdjustStockAsync(item.ProductId, -item.Quantity))
                throw new InvalidOperationException($"Could not reduce stock for product id {item.ProductId}.");
        }
        await CatalogSyncTrigger.FlushPendingUploadAsync();

        if (oldInvoice.CustomerId.HasValue && oldInvoice.CustomerId.Value > 0)
        {
            var customer = await _customerRepo.GetByIdAsync(oldInvoice.CustomerId.Value);
            if (customer != null)
            {
                var delta = invoice.BalanceAmount - oldInvoice.BalanceAmount;
                var oldDue = customer.AmountDue;
                customer.AmountDue = oldDue + delta;
                customer.UpdatedDate = DateTime.Now;
                await _customerRepo.UpdateAsync(customer);

                if (delta != 0)
                {
                    await _dueHistoryRepo.InsertAsync(new CustomerAmountDueHistory
                    {
                        CustomerId = oldInvoice.CustomerId.Value,
                        InvoiceId = invoiceId,
                        InvoiceNumber = invoice.InvoiceNumber,
                        ChangeAmount = delta,
                        BalanceAfter = customer.AmountDue,
                        Note = "Bill edit: " + invoice.ParentBillNumber + " → " + invoice.InvoiceNumber,
                        CreatedDate = DateTime.Now
                    });
                }

                // The old invoice's active transaction supplies the points to reverse. When none
                // is found, nothing is reversed.
                var oldTxn = await _rewardTxnRepo.GetActiveByInvoiceIdAsync(editingInvoiceId);
                var oldTxnEarned = oldTxn?.PointsEarned ?? 0m;
                var oldTxnRedeemed = oldTxn?.PointsRedeemed ?? 0m;
                var amountPerPoint = await GetAmountPerPointAsync();
                var awardOnlyWhenPaid = await _settingsRepo.GetValueAsync("RewardPointsAwardOnPaidOnly") == "1";
                var netAmountForPoints = invoice.TotalAmount - invoice.DiscountAmount;
                var newPointsEarned = awardOnlyWhenPaid && invoice.Status != "Paid"
                    ? 0m
                    : Math.Floor(netAmountForPoints / amountPerPoint);
                var reward = await _rewardRepo.GetByCustomerIdAsync(oldInvoice.CustomerId.Value)
                    ?? new CustomerRewardPoints { CustomerId = oldInvoice.CustomerId.Value, PointsEarned = 0, PointsRedeemed = 0, PointsBalance = 0 };
                // Spendable points leave out what the old bill earned and add back what it
                // redeemed. Balance 50, old earned 10 and old redeemed 5 give 45.
                var maxSpendable = reward.PointsBalance - oldTxnEarned + oldTxnRedeemed;
                var pointsRedeemedToApply = rewardPointsRedeemed ?? 0m;
                if (pointsRedeemedToApply > 0)
                {
                    pointsRedeemedToApply = Math.Min(pointsRedeemedToApply, maxSpendable);
                    if (pointsRedeemedToApply < 0) pointsRedeemedToApply = 0;
                }

                // Totals swap the old transaction's amounts for the new ones, and the balance is
                // then rebuilt from them.
                reward.PointsEarned = reward.PointsEarned - oldTxnEarned + newPointsEarned;
                reward.PointsRedeemed = reward.PointsRedeemed - oldTxnRedeemed + pointsRedeemedToApply;
                reward.PointsBalance = reward.PointsEarned - reward.PointsRedeemed;
                reward.LastUpdated = DateTime.Now;
                await _rewardRepo.UpsertAsync(reward);
                // The old transaction is deactivated so it is no longer returned as active for the
                // old invoice id.
                if (oldTxn != null)
                    await _rewardTxnRepo.MarkInactiveByInvoiceIdAsync(editingInvoiceId);
                await _rewardTxnRepo.InsertAsync(new CustomerRewardTransaction
                {
                    InvoiceId = invoiceId,
                    CustomerId = oldInvoice.CustomerId.Value,
                    PointsEarned = newPointsEarned,
                    PointsRedeemed = pointsRedeemedToApply,
                    IsActive = 1,
                    CreatedDate = DateTime.Now
                });
            }
        }

        await _invoiceRepo.MarkInvoiceAsEditedAsync(editingInvoiceId, invoice.InvoiceNumber, editReason);
        return invoiceId;
    }

    /// <summary>
    /// Throws when a product's combined quantity across all lines exceeds its stock plus what the
    /// edited invoice held. Products not found, or with negative stock, are skipped and never block
    /// the sale. Stock 3, old bill 2 units and new lines of 4 and 1 give need 5 and available 5, so
    /// it passes.
    /// </summary>
    private async Task ValidateStockForSaleAsync(List<InvoiceItem> items, int? editingInvoiceId, List<InvoiceItem>? cachedOldItems = null)
    {
        var releasedByProduct = new Dictionary<int, decimal>();
        if (editingInvoiceId.HasValue)
        {
            var oldItems = cachedOldItems ?? await _invoiceRepo.GetItemsByInvoiceIdAsync(editingInvoiceId.Value);
            foreach (var o in oldItems)
                releasedByProduct[o.ProductId] = releasedByProduct.GetValueOrDefault(o.ProductId) + o.Quantity;
        }

        foreach (var g in items.GroupBy(i => i.ProductId))
        {
            var pid = g.Key;
            var need = g.Sum(x => x.Quantity);
            var p = await _productRepo.GetByIdAsync(pid);
            if (p == null || p.StockQuantity < 0) continue;
            var release = releasedByProduct.GetValueOrDefault(pid);
            var avail = p.StockQuantity + release;
            if (need > avail)
                throw new InvalidOperationException(
                    $"{p.ProductName}: Out of stock or insufficient quantity. " +
                    $"Available: {avail}, bill needs: {need}.");
        }
    }

    /// <summary>
    /// Writes up to two rows, redemption first, both with the same final balance and timestamp;
    /// zero amounts write nothing.
    /// </summary>
    private async Task RecordRewardHistoryAsync(int customerId, int invoiceId, string invoiceNumber, decimal pointsEarned, decimal pointsRedeemed, decimal balanceAfter)
    {
        var now = DateTime.Now;
        if (pointsRedeemed > 0)
        {
            await _rewardHistoryRepo.InsertAsync(new CustomerRewardHistory
            {
                CustomerId = customerId,
                InvoiceId = invoiceId,
                InvoiceNumber = invoiceNumber,
                EntryType = "Redeem",
                PointsDelta = -pointsRedeemed,
                BalanceAfter = balanceAfter,
                Note = "Redeemed on bill " + invoiceNumber,
                CreatedDate = now
            });
        }

        if (pointsEarned > 0)
        {
            await _rewardHistoryRepo.InsertAsync(new CustomerRewardHistory
            {
                CustomerId = customerId,
                InvoiceId = invoiceId,
                InvoiceNumber = invoiceNumber,
                EntryType = "Earn",
                PointsDelta = pointsEarned,
                BalanceAfter = balanceAfter,
                Note = "Earned on bill " + invoiceNumber,
                CreatedDate = now
            });
        }
    }

    /// <summary>
    /// Returns the net bill amount needed per point. RewardAmountFor100Points is divided by 100, so
    /// 1500 gives 15; otherwise RewardPointsRedeemPerRupee is used as is. Either value is raised to
    /// at least 1, so no bill earns more points than its net amount. 15 applies when neither
    /// setting parses, in the current culture, to a positive number.
    /// </summary>
    private async Task<decimal> GetAmountPerPointAsync()
    {
        if (decimal.TryParse(await _settingsRepo.GetValueAsync("RewardAmountFor100Points"), out var amount100Points) && amount100Points > 0)
            return Math.Max(1m, amount100Points / 100m);

        if (decimal.TryParse(await _settingsRepo.GetValueAsync("RewardPointsRedeemPerRupee"), out var legacyPerPoint) && legacyPerPoint > 0)
            return Math.Max(1m, legacyPerPoint);

        return 15m;
    }

}
