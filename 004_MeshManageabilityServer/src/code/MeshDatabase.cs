/*
 * Reads and writes node data, the mapping from AMT certificate hash to node, and the database
 * clock, using parameterized SQL run by DBCore. One shared instance is created on first request
 * and kept in a static field. Query calls block on the task returned by ExecuteQuerySafe, so each
 * method here is synchronous.
 */
using System;
using System.Data.SqlClient;
using MeshServersCommon;

namespace MeshManageabilityServer.code
{
    public class MeshDatabase : IMeshDatabase
    {
        public static MeshDatabase DB = null;

        public static MeshDatabase GetDatabase()
        {
            if (DB != null) return DB;
            DB = new MeshDatabase();
            return DB;
        }

        public byte[] GetNodeBlock(byte[] NodeId)
        {
            byte[] result = null;
            using (SqlCommand command = new SqlCommand("SELECT NodeData FROM nodes WHERE NodeID = @NodeId"))
            {
                command.Parameters.AddWithValue("@NodeId", NodeId);

                using (DBCore.DBWrap dbWrap = DBCore.ExecuteQuerySafe(command).Result)
                {
                    // A null reader, no rows or a failed read all give null; otherwise only the
                    // NodeData column of the first row is returned.
                    if (dbWrap.DbDataReader == null || !dbWrap.DbDataReader.HasRows || !dbWrap.DbDataReader.Read()) return null;
                    result = dbWrap.DbDataReader.GetSqlBytes(0).Value;
                    dbWrap.DbDataReader.Close();
                }
            }

            return result;
        }

        public void AddAmtCertMap(byte[] amtCertHash, byte[] endpointId)
        {
            if (endpointId != null)
            {
                // Both deletes run before the insert, so a hash and a node each end up in one
                // mapping row. For example, mapping hash H to node N drops any old row for N and
                // any old row for H, adds (H, N) and points AmtLinks rows with hash H at N.
                using (SqlCommand command = new SqlCommand("DELETE FROM AmtCertMap WHERE NodeId=@NodeId; DELETE FROM AmtCertMap WHERE CertHash=@Certhash; " +
                "INSERT INTO AmtCertMap VALUES (@Certhash, @NodeId); UPDATE AmtLinks SET AmtLinks.NodeId = @NodeId WHERE AmtLinks.Certhash = @Certhash"))
                {
                    command.Parameters.AddWithValue("@Certhash", amtCertHash);
                    command.Parameters.AddWithValue("@NodeId", endpointId);
                    DBCore.ExecuteNonQuerySafe(command, false);
                }
            }
            else
            {
                // A null endpointId unlinks the hash: its mapping row is deleted and AmtLinks rows
                // with that hash get a NULL NodeId.
                using (SqlCommand command = new SqlCommand("DELETE FROM AmtCertMap WHERE CertHash=@Certhash; " +
                "UPDATE AmtLinks SET AmtLinks.NodeId = NULL WHERE AmtLinks.Certhash = @Certhash"))
                {
                    command.Parameters.AddWithValue("@Certhash", amtCertHash);
                    DBCore.ExecuteNonQuerySafe(command, false);
                }
            }
        }

        public void RemoveAmtCertMap(byte[] NodeId)
        {
            using (SqlCommand command = new SqlCommand("DELETE FROM AmtCertMap WHERE NodeId=@NodeId;"))
            {
                command.Parameters.AddWithValue("@NodeId", NodeId);
                DBCore.ExecuteNonQuerySafe(command, false);
            }
        }

        public DateTime GetDatabaseTime()
        {
            using (SqlCommand command = new SqlCommand("SELECT GETUTCDATE()"))
            {
                using (DBCore.DBWrap dbWrap = DBCore.ExecuteQuerySafe(command).Result)
                {
                    // Returns the database server's UTC time, or DateTime.MinValue when no row
                    // comes back.
                    if (dbWrap.DbDataReader == null || !dbWrap.DbDataReader.HasRows || !dbWrap.DbDataReader.Read()) return DateTime.MinValue;
                    return dbWrap.DbDataReader.GetSqlDateTime(0).Value;
                }
            }
        }
    }
}
