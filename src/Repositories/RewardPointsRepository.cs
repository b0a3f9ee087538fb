/*
 * Stores one reward points record per customer in CustomerRewardPoints. The read returns the first
 * matching row or null. The write uses that read to choose between UPDATE and INSERT, and it
 * stores the earned, redeemed and balance figures exactly as the caller supplies them.
 */
using BillingApp.Database;
using BillingApp.Models;
using Microsoft.Data.Sqlite;

namespace BillingApp.Repositories;

public class RewardPointsRepository : IRewardPointsRepository
{
    public async Task<CustomerRewardPoints?> GetByCustomerIdAsync(int customerId)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT RewardId, CustomerId, PointsEarned, PointsRedeemed, PointsBalance, LastUpdated " +
                          "FROM CustomerRewardPoints WHERE CustomerId=@Id";
        cmd.Parameters.AddWithValue("@Id", customerId);

        using var r = await cmd.ExecuteReaderAsync();
        // Only the first row is read; numeric columns come back through GetDouble and are cast to
        // decimal, and LastUpdated must hold text that DateTime.Parse accepts.
        if (await r.ReadAsync())
        {
            return new CustomerRewardPoints
            {
                RewardId = r.GetInt32(0),
                CustomerId = r.GetInt32(1),
                PointsEarned = (decimal)r.GetDouble(2),
                PointsRedeemed = (decimal)r.GetDouble(3),
                PointsBalance = (decimal)r.GetDouble(4),
                LastUpdated = DateTime.Parse(r.GetString(5))
            };
        }
        return null;
    }

    /// <summary>
    /// Returns the number of rows the UPDATE or INSERT changed, normally 1, not the RewardId. The
    /// existence check runs on a separate connection from the write and outside any transaction.
    /// </summary>
    public async Task<int> UpsertAsync(CustomerRewardPoints reward)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        var existing = await GetByCustomerIdAsync(reward.CustomerId);
        // The timestamp is local time, formatted in the text layout that GetByCustomerIdAsync
        // parses back.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // An existing record is updated by CustomerId, so its RewardId is kept; PointsBalance is
        // not recalculated from earned minus redeemed.
        if (existing != null)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE CustomerRewardPoints SET PointsEarned=@Earned, PointsRedeemed=@Redeemed, " +
                              "PointsBalance=@Balance, LastUpdated=@Updated WHERE CustomerId=@CustId";
            cmd.Parameters.AddWithValue("@CustId", reward.CustomerId);
            cmd.Parameters.AddWithValue("@Earned", reward.PointsEarned);
            cmd.Parameters.AddWithValue("@Redeemed", reward.PointsRedeemed);
            cmd.Parameters.AddWithValue("@Balance", reward.PointsBalance);
            cmd.Parameters.AddWithValue("@Updated", now);
            return await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO CustomerRewardPoints (CustomerId, PointsEarned, PointsRedeemed, PointsBalance, LastUpdated) " +
                              "VALUES (@CustId, @Earned, @Redeemed, @Balance, @Updated)";
            cmd.Parameters.AddWithValue("@CustId", reward.CustomerId);
            cmd.Parameters.AddWithValue("@Earned", reward.PointsEarned);
            cmd.Parameters.AddWithValue("@Redeemed", reward.PointsRedeemed);
            cmd.Parameters.AddWithValue("@Balance", reward.PointsBalance);
            cmd.Parameters.AddWithValue("@Updated", now);
            return await cmd.ExecuteNonQueryAsync();
        }
    }
}
