/*
 * Reads and writes server settings, which are identified by name and numeric type, through fixed
 * stored procedures run by MeshDatabase, and maps the rows into ServerSettingTable objects. The
 * sync and async versions of each operation use the same procedure and parameters. Single-setting
 * reads go through GetServerSettingDataRow, which throws when no row comes back, while list reads
 * return an empty list. LastModified is always passed through DataCastUtils, so a missing or
 * unreadable date becomes DateTime.MinValue marked as UTC.
 */
using MeshServersCommon.code.DataCast;
using MeshServersCommon.code.DB.Wrappers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace MeshServersCommon.code.DB.Repositories
{
    public class ServerSettingRepository : IServerSettingRepository
    {
        private const string SelectServerSettingsByNameAndTypeSpName = "[dbo].[ServerSettings_SelectByNameAndType]";
        private const string SelectServerSettingsByTypeSpName = "[dbo].[ServerSettings_SelectByType]";
        private const string SelectIntelAmtSetupProfileSpName = "[dbo].[IntelAmtSetup_SelectProfilesNotHbpAndProvisioningStates]";
        private const string SelectIntelAmtSetupProfileByTenantIdSpName = "[dbo].[IntelAmtSetup_SelectProfilesNotHbpAndProvisioningStatesByTenantId]";
        private const string UpdateServerSettingsByNameAndTypeSpName = "[dbo].[USP_UpdateServerSettingsByNameAndType]";
        /// <summary>
        /// Created here rather than passed in, so every instance uses the concrete DataCastUtils.
        /// </summary>
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();

        /// <summary>
        /// Returns every setting of one type, in the order of the rows. A column holding DBNull
        /// leaves that property at its default value.
        /// </summary>
        public async Task<List<ServerSettingTable>> GetSettingByType(int type)
        {
            var serverSettingTables = new List<ServerSettingTable>();
            using (var data = await MeshDatabase.ExecuteDataTableSqlAsync(SelectServerSettingsByTypeSpName,
                                                                                  null,
                                                                                  new List<SqlParameter>
                                                                                  {
                                                                                      new SqlParameter("@Type", type),
                                                                                  }))
            {
                // Both a null table and a table with no rows give back an empty list, never null.
                if (data == null || data.Rows.Count == 0) return serverSettingTables;

                foreach (DataRow record in data.Rows)
                {
                    var serverSettingTable = new ServerSettingTable();
                    if (record["Name"] != DBNull.Value)
                    {
                        serverSettingTable.Name = record["Name"].ToString();
                    }
                    if (record["Value"] != DBNull.Value)
                    {
                        serverSettingTable.Value = record["Value"].ToString();
                    }
                    if (record["ValueInt"] != DBNull.Value)
                    {
                        // The direct cast needs the column to arrive as a 32-bit int; any other
                        // numeric type would throw here.
                        serverSettingTable.ValueInt = (int)record["ValueInt"];
                    }
                    // LastModified is read even when it is DBNull; in that case it becomes
                    // DateTime.MinValue with UTC kind rather than causing an exception.
                    serverSettingTable.LastModified = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(record["LastModified"]);
                    serverSettingTables.Add(serverSettingTable);
                }
            }
            return serverSettingTables;
        }

        /// <summary>
        /// Blocking version of GetSettingAsync, built on the same procedure and parameters.
        /// </summary>
        public ServerSettingTable GetSetting(string name, int type)
        {
            using (var data = MeshDatabase.ExecuteDataTableSql(SelectServerSettingsByNameAndTypeSpName,
                                                                                  null,
                                                                                  new List<SqlParameter>
                                                                                  {
                                                                                      new SqlParameter("@Name", name),
                                                                                      new SqlParameter("@Type", type),
                                                                                  }))
            {
                // Mapping happens inside the using block because the table is disposed when the
                // block ends.
                return GetServerSettingDataRow(data);
            }
        }

        public async Task<ServerSettingTable> GetSettingAsync(string name, int type)
        {
            using (var data = await MeshDatabase.ExecuteDataTableSqlAsync(SelectServerSettingsByNameAndTypeSpName,
                                                                                  null,
                                                                                  new List<SqlParameter>
                                                                                  {
                                                                                      new SqlParameter("@Name", name),
                                                                                      new SqlParameter("@Type", type),
                                                                                  }))
            {
                return GetServerSettingDataRow(data);
            }
        }

        /// <summary>
        /// Collects the Profile column from every row of the procedure's result, skipping DBNull
        /// values and keeping duplicates in row order.
        /// </summary>
        public List<string> GetProvisioningAmtCertificatesProfiles()
        {
            var profiles = new List<string>();
            using (var dataValues = MeshDatabase.ExecuteDataTableSql(SelectIntelAmtSetupProfileSpName,
                                                                           null,
                                                                           null))
            {
                foreach (DataRow raw in dataValues.Rows)
                {
                    if (raw["Profile"] != DBNull.Value)
                        profiles.Add(raw["Profile"].ToString());
                }
            }
            return profiles;
        }

        public List<string> GetProvisioningAmtCertificatesProfilesByTenantId(Guid tenantId)
        {
            var profiles = new List<string>();
            using (var dataValues = MeshDatabase.ExecuteDataTableSql(SelectIntelAmtSetupProfileByTenantIdSpName,
                                                                           null,
                                                                           new List<SqlParameter>
                                                                           {
                                                                               new SqlParameter("@TenantId", tenantId),
                                                                           }))
            {
                foreach (DataRow raw in dataValues.Rows)
                {
                    if (raw["Profile"] != DBNull.Value)
                        profiles.Add(raw["Profile"].ToString());
                }
            }
            return profiles;
        }

        /// <summary>
        /// Passes all five values to the update procedure, so both the string and the integer value
        /// are written together with the caller's timestamp.
        /// </summary>
        public async Task SetSettingAsync(string name, int type, string valstr, int valint, DateTime lastModified)
        {
            using (var data = await MeshDatabase.ExecuteDataTableSqlAsync(UpdateServerSettingsByNameAndTypeSpName,
                                                                                  null,
                                                                                  new List<SqlParameter>
                                                                                  {
                                                                                      new SqlParameter("@Name", name),
                                                                                      new SqlParameter("@Type", type),
                                                                                      new SqlParameter("@Value", valstr),
                                                                                      new SqlParameter("@ValueInt", valint),
                                                                                      new SqlParameter("@LastModified", lastModified),
                                                                                  }))
            {
                // Only a null table counts as failure. A returned table, even with no rows, is
                // taken as success.
                if (data == null) throw new ArgumentException("Could not update any register with the given parameters, in the DB.");
            }
        }

        public void SetSetting(string name, int type, string valStr, int valInt, DateTime lastModified)
        {
            using (var data = MeshDatabase.ExecuteDataTableSql(UpdateServerSettingsByNameAndTypeSpName,
                                                                                  null,
                                                                                  new List<SqlParameter>
                                                                                  {
                                                                                      new SqlParameter("@Name", name),
                                                                                      new SqlParameter("@Type", type),
                                                                                      new SqlParameter("@Value", valStr),
                                                                                      new SqlParameter("@ValueInt", valInt),
                                                                                      new SqlParameter("@LastModified", lastModified),
                                                                                  }))
            {
                if (data == null) throw new ArgumentException("Could not update any register with the given parameters, in the DB.");
            }
        }

        /// <summary>
        /// Maps only the first row, so any extra rows are ignored. Name is not copied, since both
        /// callers already supplied it.
        /// </summary>
        private ServerSettingTable GetServerSettingDataRow(DataTable data)
        {
            var serverSetting = new ServerSettingTable();
            if (data != null && data.Rows.Count > 0)
            {
                if (data.Rows[0]["Value"] != DBNull.Value)
                {
                    serverSetting.Value = data.Rows[0]["Value"].ToString();
                }
                if (data.Rows[0]["ValueInt"] != DBNull.Value)
                {
                    serverSetting.ValueInt = (int)data.Rows[0]["ValueInt"];
                }
                // For example, a DBNull value here gives DateTime.MinValue with UTC kind instead
                // of throwing.
                serverSetting.LastModified = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(data.Rows[0]["LastModified"]);
            }
            else
            {
                // An empty result is reported as an ArgumentException, so callers must catch it to
                // tell a missing setting apart from a real one.
                throw new ArgumentException("Could not get any register with the given parameters, from the DB.");
            }

            return serverSetting;
        }
    }
}
