/*
 * Stores and reads 802.1X setups through SQL Server stored procedures. AddOrUpdate serializes the
 * setup's Data to JSON and leaves the choice between insert and update to the procedure. The
 * readers map each returned row into an _802_1Setup with PerformCustomMapping. Every method
 * catches all exceptions and reports them as an OperationResult with Success false and a message
 * holding the exception text and stack trace, so callers check Success instead of catching.
 */
using MeshInterface;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace MeshServersCommon.code.Manageability.AMT.Repositories {
    public class _802_1SetupRepository : I802_1Repository {
        private const string AddOrUpdateSPName = "[Manageability].[802_1Setup_AddEdit]";
        private const string RemoveByIdSPName = "[Manageability].[802_1Setup_RemoveById]";
        private const string GetByIdSPName = "[Manageability].[802_1Setup_SelectBySetupId]";
        private const string GetListByIdSPName = "[Manageability].[802_1Setup_SelectListBySetupIds]";
        private const string GetByTenantIdAndNameSPName = "[Manageability].[802_1Setup_SelectByTenantIdAndName]";
        private const string GetByTenantIdSPName = "[Manageability].[802_1Setup_SelectByTenantId]";

        public OperationResult AddOrUpdate(_802_1Setup setup, Guid userId) {
            var ret = new OperationResult();
            try {
                // Because this throw is inside the try, a null setup comes back as a failed result
                // and not as an exception.
                if (setup == null) {
                    throw new ArgumentNullException(nameof(setup));
                }

                // SetupId is sent on every call; the procedure decides between adding and updating
                // and reports the outcome as a DbReturn code.
                var cmdParams = new List<SqlParameter> {
                new SqlParameter("@TenantId", setup.TenantId),
                new SqlParameter("@Name", setup.SetupName),
                new SqlParameter("@SerializedData", JsonConvert.SerializeObject(setup.Data)),
                new SqlParameter("@UserId", userId),
                new SqlParameter("@SetupId", setup.SetupId)
            };

                using DataTable result = MeshDatabase.ExecuteDataTableSql(AddOrUpdateSPName, parameters: cmdParams);
                // Only a table with more than one column goes to ProcessDbResult; otherwise ret
                // stays the new OperationResult.
                if (result.Columns.Count > 1) {
                    ret = MeshDatabase.ProcessDbResult(result);
                }

                // On Added, the result becomes the value in the second column of the first row; on
                // Updated, the value in the first column. Any other code keeps the result from
                // ProcessDbResult.
                if (ret.Success && (DbReturn)ret.Result == DbReturn.Added) {
                    ret.Result = result.Rows[0][1];
                }
                else if (ret.Success && (DbReturn)ret.Result == DbReturn.Updated) {
                    ret.Success = true;
                    ret.Result = result.Rows[0][0];
                }
            }
            catch (Exception ex) {
                ret.Success = false;
                ret.Message = $"{nameof(_802_1SetupRepository)}.{nameof(AddOrUpdate)}: Unexpected exception -" +
                    $"Message: {ex.Message} StackTrace: {ex.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -" +
                    $"Message: {ex.Message} StackTrace: {ex.StackTrace}");
            }

            return ret;
        }

        /// <summary>
        /// Returns Success true with a null Result when no row matches, so a missing setup is not
        /// an error; if several rows return, only the first is mapped.
        /// </summary>
        public OperationResult Get802_1SetupById(int setupId, Guid tenantId) {
            var ret = new OperationResult();
            try {
                using DataTable setupProfileTable = MeshDatabase.ExecuteDataTableSql(GetByIdSPName, parameters: new List<SqlParameter> {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@SetupId", setupId)
                });

                _802_1Setup setupProfile = null;

                if (setupProfileTable.Rows.Count > 0) {
                    setupProfile = new _802_1Setup();
                    setupProfile.PerformCustomMapping(setupProfileTable.Rows[0]);
                }

                ret.Success = true;
                ret.Result = setupProfile;
            }
            catch (Exception e) {
                ret.Success = false;
                ret.Message = $"{nameof(_802_1SetupRepository)}.{nameof(Get802_1SetupById)}: Unexpected exception -" +
                    $"Message: {e.Message} StackTrace: {e.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -" +
                    $"Message: {e.Message} StackTrace: {e.StackTrace}");
            }

            return ret;
        }
        /// <summary>
        /// Follows the same pattern by name: no row gives success with a null Result. The using
        /// block disposes the table before the result is filled in.
        /// </summary>
        public OperationResult Get802_1SetupByTenantIdAndName(Guid tenantId, string name) {
            var result = new OperationResult();
            try {
                _802_1Setup setupProfile = null;
                using (DataTable setupTable = MeshDatabase.ExecuteDataTableSql(GetByTenantIdAndNameSPName, parameters: new List<SqlParameter> {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@SetupName", name)
                })) {
                    if (setupTable.Rows.Count > 0) {
                        setupProfile = new _802_1Setup();
                        setupProfile.PerformCustomMapping(setupTable.Rows[0]);
                    }
                }

                result.Success = true;
                result.Result = setupProfile;
            }
            catch (Exception ex) {
                result.Success = false;
                result.Message = $"{nameof(_802_1SetupRepository)}.{nameof(Get802_1SetupByTenantIdAndName)}: Unexpected exception -" +
                    $"Message: {ex.Message} StackTrace: {ex.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -" +
                    $"Message: {ex.Message} StackTrace: {ex.StackTrace}");
            }

            return result;
        }

        public OperationResult Get802_1SetupListBySetupId(List<int> setupIds) {
            var ret = new OperationResult();
            try {
                // The ids travel as a table-valued parameter of type dbo.IntegerList_TVP, one Int
                // row per id in a column named Value; a null list throws inside Select and returns
                // a failed result.
                var setupIdsVariable = new SqlDataCollection<object>(
                    new Dictionary<string, SqlDataRecordMetaData> {
                                { "Value", new SqlDataRecordMetaData{ DbType = SqlDbType.Int } }
                    })
                {
                    HostsAnonymousObjects = true
                };
                // Each id is wrapped as an anonymous object whose Value property lines up with the
                // single Value column declared above.
                setupIdsVariable.AddRange(setupIds.Select(setupId => new { Value = setupId }).ToList());

                var setupListParam = new SqlParameter("@SetupList", SqlDbType.Structured)
                {
                    TypeName = "dbo.IntegerList_TVP",
                    Value = setupIdsVariable
                };
                var setupList = new List<_802_1Setup>();

                using DataTable setupProfileTable = MeshDatabase.ExecuteDataTableSql(GetListByIdSPName, parameters: new List<SqlParameter> { setupListParam });
                // An empty table gives an empty list, not null; rows keep the order the procedure
                // returns them in.
                if (setupProfileTable.Rows.Count > 0) {
                    foreach (DataRow row in setupProfileTable.Rows) {
                        var setupProfile = new _802_1Setup();
                        setupProfile.PerformCustomMapping(row);
                        setupList.Add(setupProfile);
                    }
                }

                ret.Success = true;
                ret.Result = setupList;
            }
            catch (Exception e) {
                ret.Success = false;
                ret.Message = $"{nameof(_802_1SetupRepository)}.{nameof(Get802_1SetupListBySetupId)}: Unexpected exception -" +
                    $"Message: {e.Message} StackTrace: {e.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -" +
                    $"Message: {e.Message} StackTrace: {e.StackTrace}");
            }

            return ret;
        }

        /// <summary>
        /// A tenant with no setups yields Success true and an empty list.
        /// </summary>
        public OperationResult Get802_1SetupsByTenant(Guid tenantId) {
            var ret = new OperationResult();
            try {
                var setupList = new List<_802_1Setup>();
                using DataTable setupProfileTable = MeshDatabase.ExecuteDataTableSql(GetByTenantIdSPName, parameters: new List<SqlParameter> {
                    new SqlParameter("@TenantId", tenantId)
                });
                if (setupProfileTable.Rows.Count > 0) {
                    foreach (DataRow row in setupProfileTable.Rows) {
                        var setupProfile = new _802_1Setup();
                        setupProfile.PerformCustomMapping(row);
                        setupList.Add(setupProfile);
                    }
                }

                ret.Success = true;
                ret.Result = setupList;
            }
            catch (Exception e) {
                ret.Success = false;
                ret.Message = $"{nameof(_802_1SetupRepository)}.{nameof(Get802_1SetupsByTenant)}: Unexpected exception -" +
                    $"Message: {e.Message} StackTrace: {e.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -" +
                    $"Message: {e.Message} StackTrace: {e.StackTrace}");
            }

            return ret;
        }

        /// <summary>
        /// Only a first-row DbReturn below zero is processed as a database outcome; no rows, or a
        /// code of zero or above, all report success with DbReturn.Nothing.
        /// </summary>
        public OperationResult RemoveById(int setupId) {
            var ret = new OperationResult();
            try {
                //Create the command with the params
                var cmdParams = new List<SqlParameter> {
                    new SqlParameter("@SetupId", setupId)
                };

                DataTable result = DBCore.ExecuteDataTableSql(RemoveByIdSPName, parameters: cmdParams);
                // A missing DbReturn column, or a value that is not an int, throws and becomes a
                // failed result; DBNull is not null, so a DBNull value also reaches the cast and
                // throws.
                if (result.Rows.Count > 0 && result.Rows[0]["DbReturn"] != null && (int)result.Rows[0]["DbReturn"] < 0) {
                    ret = MeshDatabase.ProcessDbResult(result);
                }
                else {
                    ret.Success = true;
                    ret.Result = (int)DbReturn.Nothing;
                }

            }
            catch (Exception e) {
                ret.Success = false;
                ret.Message = $"{nameof(_802_1SetupRepository)}.{nameof(RemoveById)}: Unexpected exception -" +
                    $"Message: {e.Message} StackTrace: {e.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -" +
                    $"Message: {e.Message} StackTrace: {e.StackTrace}");
            }

            return ret;
        }
    }
}
