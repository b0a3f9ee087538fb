/*
 * Stores and loads milk-membership records in the MilkMembership table, opening a fresh connection
 * from the shared factory for each call and disposing it at the end of that call. Dates are
 * written as yyyy-MM-dd text and parsed back with DateTime.Parse, and the purchase total is read
 * as a double and converted to decimal. A membership is inserted with its customer and date range,
 * and UpdateAsync afterwards changes only its packet and purchase counters and its total.
 */
using BillingApp.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static BillingApp.Database.DbConnectionFactory;

namespace BillingApp.Repositories
{
    public class MilkMembershipRepository : IMilkMembershipRepository
    {
        public async Task<MilkMembership?> GetByCustomerIdAsync(int customerId)
        {
            using var conn = CreateConnection(); await conn.OpenAsync();
            using var cmd  = conn.CreateCommand();
            // EndDate is stored as yyyy-MM-dd text, so descending text order is also descending
            // date order, and LIMIT 1 picks the membership with the latest end date. A customer
            // with several rows gets only that one, and a customer with none gets null.
            cmd.CommandText = "SELECT MembershipId, CustomerId, StartDate, EndDate, FreeMilkPacketsGiven, PurchasesMade, TotalPurchaseAmount FROM MilkMembership WHERE CustomerId=@Id ORDER BY EndDate DESC LIMIT 1";
            cmd.Parameters.AddWithValue("@Id", customerId);
            using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;
            // The column indexes follow the SELECT list above, so changing the column order means
            // changing these getters too.
            return new MilkMembership
            {
                MembershipId          = r.GetInt32(0), CustomerId = r.GetInt32(1),
                StartDate             = DateTime.Parse(r.GetString(2)),
                EndDate               = DateTime.Parse(r.GetString(3)),
                FreeMilkPacketsGiven  = r.GetInt32(4), PurchasesMade = r.GetInt32(5),
                TotalPurchaseAmount   = (decimal)r.GetDouble(6)
            };
        }

        public async Task<List<MilkMembership>> GetAllAsync()
        {
            var list = new List<MilkMembership>();
            using var conn = CreateConnection(); await conn.OpenAsync();
            using var cmd  = conn.CreateCommand();
            // This uses the same column list as GetByCustomerIdAsync, so the loop reads the same
            // indexes. An empty table gives an empty list, not null.
            cmd.CommandText = "SELECT MembershipId, CustomerId, StartDate, EndDate, FreeMilkPacketsGiven, PurchasesMade, TotalPurchaseAmount FROM MilkMembership ORDER BY EndDate DESC";
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(new MilkMembership
                {
                    MembershipId = r.GetInt32(0), CustomerId = r.GetInt32(1),
                    StartDate = DateTime.Parse(r.GetString(2)), EndDate = DateTime.Parse(r.GetString(3)),
                    FreeMilkPacketsGiven = r.GetInt32(4), PurchasesMade = r.GetInt32(5),
                    TotalPurchaseAmount = (decimal)r.GetDouble(6)
                });
            return list;
        }

        public async Task<int> InsertAsync(MilkMembership membership)
        {
            using var conn = CreateConnection(); await conn.OpenAsync();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO MilkMembership (CustomerId, StartDate, EndDate, FreeMilkPacketsGiven, PurchasesMade, TotalPurchaseAmount) VALUES (@CustId, @Start, @End, @Given, @Purchases, @Total)";
            cmd.Parameters.AddWithValue("@CustId",    membership.CustomerId);
            // Only the date part is written, so any time of day on StartDate or EndDate is lost
            // and comes back as midnight after parsing.
            cmd.Parameters.AddWithValue("@Start",     membership.StartDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@End",       membership.EndDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@Given",     membership.FreeMilkPacketsGiven);
            cmd.Parameters.AddWithValue("@Purchases", membership.PurchasesMade);
            cmd.Parameters.AddWithValue("@Total",     membership.TotalPurchaseAmount);
            await cmd.ExecuteNonQueryAsync();
            // The id is read from the same still-open connection that ran the insert, before the
            // using declaration disposes it.
            return GetLastInsertRowId(conn);
        }

        public async Task<int> UpdateAsync(MilkMembership membership)
        {
            using var conn = CreateConnection(); await conn.OpenAsync();
            using var cmd  = conn.CreateCommand();
            // CustomerId and both dates keep their inserted values. The returned count of changed
            // rows is 0 when no row has this MembershipId.
            cmd.CommandText = "UPDATE MilkMembership SET FreeMilkPacketsGiven=@Given, PurchasesMade=@Purchases, TotalPurchaseAmount=@Total WHERE MembershipId=@Id";
            cmd.Parameters.AddWithValue("@Id",        membership.MembershipId);
            cmd.Parameters.AddWithValue("@Given",     membership.FreeMilkPacketsGiven);
            cmd.Parameters.AddWithValue("@Purchases", membership.PurchasesMade);
            cmd.Parameters.AddWithValue("@Total",     membership.TotalPurchaseAmount);
            return await cmd.ExecuteNonQueryAsync();
        }
    }
}
