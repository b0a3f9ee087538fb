/*
 * Reads and writes milk coupon types in a SQLite table, opening a new connection for each call.
 * IsActive is stored as the integer 1 or 0 and read back as true only when it is 1. Description is
 * the one column handled as nullable: it is written as DBNull and read back as null. Update and
 * delete return the number of affected rows, so a caller can tell whether the id existed.
 */
using BillingApp.Database;
using BillingApp.Models;
using Microsoft.Data.Sqlite;

namespace BillingApp.Repositories
{
    public class MilkCouponTypeRepository : IMilkCouponTypeRepository
    {
        /// <summary>
        /// Returns every type, active or not, with the highest id first.
        /// </summary>
        public async Task<List<MilkCouponType>> GetAllAsync()
        {
            var list = new List<MilkCouponType>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT CouponTypeId, Code, Name, Description, MilkProductId, MilkPricePerPacket, FrequencyDays, DurationDays, IsActive FROM MilkCouponTypes ORDER BY CouponTypeId DESC";
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapType(r));
            return list;
        }

        /// <summary>
        /// Returns null when no type has this id.
        /// </summary>
        public async Task<MilkCouponType?> GetByIdAsync(int id)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT CouponTypeId, Code, Name, Description, MilkProductId, MilkPricePerPacket, FrequencyDays, DurationDays, IsActive FROM MilkCouponTypes WHERE CouponTypeId=@Id";
            cmd.Parameters.AddWithValue("@Id", id);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? MapType(r) : null;
        }

        /// <summary>
        /// Returns the new type's id, read on the same connection that ran the insert.
        /// </summary>
        public async Task<int> InsertAsync(MilkCouponType type)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO MilkCouponTypes (Code, Name, Description, MilkProductId, MilkPricePerPacket, FrequencyDays, DurationDays, IsActive)
VALUES (@Code, @Name, @Desc, @MilkProdId, @MilkPrice, @Freq, @Dur, @Active)";
            cmd.Parameters.AddWithValue("@Code", type.Code);
            cmd.Parameters.AddWithValue("@Name", type.Name);
            // The cast to object lets ?? pick DBNull, so a null description is stored as SQL NULL
            // and MapType turns it back into null.
            cmd.Parameters.AddWithValue("@Desc", type.Description ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@MilkProdId", type.MilkProductId);
            cmd.Parameters.AddWithValue("@MilkPrice", type.MilkPricePerPacket);
            cmd.Parameters.AddWithValue("@Freq", type.FrequencyDays);
            cmd.Parameters.AddWithValue("@Dur", type.DurationDays);
            // IsActive is stored as 1 or 0.
            cmd.Parameters.AddWithValue("@Active", type.IsActive ? 1 : 0);
            await cmd.ExecuteNonQueryAsync();
            return DbConnectionFactory.GetLastInsertRowId(conn);
        }

        /// <summary>
        /// Returns the number of rows changed, where 0 means no type had this CouponTypeId.
        /// </summary>
        public async Task<int> UpdateAsync(MilkCouponType type)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE MilkCouponTypes
SET Code=@Code, Name=@Name, Description=@Desc, MilkProductId=@MilkProdId, MilkPricePerPacket=@MilkPrice, FrequencyDays=@Freq, DurationDays=@Dur, IsActive=@Active
WHERE CouponTypeId=@Id";
            cmd.Parameters.AddWithValue("@Id", type.CouponTypeId);
            cmd.Parameters.AddWithValue("@Code", type.Code);
            cmd.Parameters.AddWithValue("@Name", type.Name);
            cmd.Parameters.AddWithValue("@Desc", type.Description ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@MilkProdId", type.MilkProductId);
            cmd.Parameters.AddWithValue("@MilkPrice", type.MilkPricePerPacket);
            cmd.Parameters.AddWithValue("@Freq", type.FrequencyDays);
            cmd.Parameters.AddWithValue("@Dur", type.DurationDays);
            cmd.Parameters.AddWithValue("@Active", type.IsActive ? 1 : 0);
            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the number of rows removed, 0 when the id is not found. Unlike the coupon
        /// delete, it removes no related rows itself.
        /// </summary>
        public async Task<int> DeleteAsync(int id)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM MilkCouponTypes WHERE CouponTypeId=@Id";
            cmd.Parameters.AddWithValue("@Id", id);
            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Any stored IsActive other than 1, such as 2, reads as false. The price is read as a
        /// double and converted to decimal.
        /// </summary>
        private static MilkCouponType MapType(SqliteDataReader r)
        {
            return new MilkCouponType
            {
                CouponTypeId = r.GetInt32(0),
                Code = r.GetString(1),
                Name = r.GetString(2),
                Description = r.IsDBNull(3) ? null : r.GetString(3),
                MilkProductId = r.GetInt32(4),
                MilkPricePerPacket = (decimal)r.GetDouble(5),
                FrequencyDays = r.GetInt32(6),
                DurationDays = r.GetInt32(7),
                IsActive = r.GetInt32(8) == 1
            };
        }
    }
}
