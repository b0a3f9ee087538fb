/*
 * Computes and stores the end-of-day cash count for a business date through IDayClosingRepository.
 * LoadForDateAsync gathers the day's sales summary, any saved closing and a suggested opening
 * balance. SaveAsync derives the cash totals from the note counts and inserts a new closing. For
 * an existing closing it updates the row instead and writes an audit entry, which requires an edit
 * reason.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;
using BillingApp.Repositories;

namespace BillingApp.Services
{
    public interface IDayClosingService
    {
        Task<(DayClosingSalesSummary Summary, decimal AutoOpeningBalance, DayClosing? Existing)> LoadForDateAsync(DateTime businessDate);

        Task<DayClosing> SaveAsync(DayClosing closing, int userId, string? editReason = null);

        Task<List<DayClosing>> GetReportRowsAsync(int limit = 365);
    }

    public sealed class DayClosingService : IDayClosingService
    {
        private readonly IDayClosingRepository _repo;

        public DayClosingService(IDayClosingRepository repo) => _repo = repo;

        /// <summary>
        /// Sums the note and coin counts by face value; for example, 3 of 500, 2 of 100 and 4 of 1
        /// give 1500 + 200 + 4 = 1704.
        /// </summary>
        public static decimal CalculateCashInHand(DayClosing c) =>
            c.Count500 * 500m + c.Count200 * 200m + c.Count100 * 100m
            + c.Count50 * 50m + c.Count20 * 20m + c.Count10 * 10m + c.Count5 * 5m + c.Count2 * 2m + c.Count1 * 1m;

        public async Task<(DayClosingSalesSummary Summary, decimal AutoOpeningBalance, DayClosing? Existing)> LoadForDateAsync(
            DateTime businessDate)
        {
            var date = businessDate.Date;
            var existing = await _repo.GetByBusinessDateAsync(date);
            var summary = await _repo.GetSalesSummaryForDateAsync(date);
            // A saved opening balance wins. Otherwise the cash counted at the latest earlier
            // closing carries forward, and 0 is used when there is none.
            decimal autoOpening = existing?.OpeningBalance
                ?? (await _repo.GetLatestBeforeDateAsync(date))?.CashInHand
                ?? 0m;
            return (summary, autoOpening, existing);
        }

        public async Task<DayClosing> SaveAsync(DayClosing closing, int userId, string? editReason = null)
        {
            var now = DateTime.Now;
            // These fields are recomputed from the counts, so values set by the caller are
            // overwritten. Example: opening 1000, cash sales 600 and counted 1704 give expected
            // 1600 and a difference of 104.
            closing.CashInHand = CalculateCashInHand(closing);
            closing.ExpectedCash = closing.OpeningBalance + closing.CashSales;
            closing.CashDifference = closing.CashInHand - closing.ExpectedCash;
            closing.LastUpdated = now;

            // A positive ClosingId marks a stored record. The reason check runs before any write,
            // so a missing reason leaves the stored row unchanged.
            if (closing.ClosingId > 0)
            {
                if (string.IsNullOrWhiteSpace(editReason))
                    throw new InvalidOperationException("Please enter a reason for editing today's day closing.");

                closing.ClosedByUserId = userId;
                closing.ClosedAt = now;
                await _repo.UpdateAsync(closing);
                await _repo.InsertEditAuditAsync(new DayClosingEditAudit
                {
                    ClosingId = closing.ClosingId,
                    EditedByUserId = userId,
                    EditReason = editReason.Trim(),
                    EditedAt = now
                });
                return closing;
            }

            closing.ClosedByUserId = userId;
            closing.ClosedAt = now;
            var id = await _repo.InsertAsync(closing);
            // Copying the new id back means a later save of the same object takes the edit path
            // above.
            closing.ClosingId = id;
            return closing;
        }

        public Task<List<DayClosing>> GetReportRowsAsync(int limit = 365) => _repo.GetAllAsync(limit);
    }
}
