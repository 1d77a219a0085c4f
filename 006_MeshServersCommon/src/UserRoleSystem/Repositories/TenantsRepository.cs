/*
 * Stores, lists, fetches and removes tenant rows through stored procedures in the Security schema,
 * and turns the returned rows back into Tenant objects. Adding and updating share one path: the
 * tenant list is packed into a table-valued parameter and sent in a single call to the add-edit
 * procedure. Deleting issues one procedure call per tenant. Each public method catches any
 * exception and returns the OperationResult produced by _sydalixUtils instead of throwing, so
 * callers check Success rather than catch.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Collections.Generic;
using MeshServersCommon.code;
using MeshServersCommon.code.DataCast;
using Microsoft.SqlServer.Server;
using MeshServersCommon.UserRoleSystem.Models;

namespace MeshServersCommon.UserRoleSystem.Repositories
{
	/// <summary>
	/// Holds no per-call state; both helper fields are created once per instance and are readonly
	/// afterwards.
	/// </summary>
	public class TenantsRepository : ITenantsRepository
	{
		#region private members/objects

        private const string AddEditTenantSp = "[Security].[Tenants_AddEdit]";
        private const string GetTenantsSp = "[Security].[Tenants_GetTenants]";
        private const string GetTenantByIdSp = "[Security].[Tenants_GetTenantById]";
        private const string RemoveTenantByIdSp = "[Security].[Tenants_RemoveById]";

        /// <summary>
        /// Used by ParseQueryResultIntoTenant to convert the CreatedOn and ModifiedOn cells into
        /// DateTime values.
        /// </summary>
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();
		private readonly IEmaUtils _sydalixUtils = new EmaUtils();

        #endregion

        #region Public methods

        public OperationResult AddTenants(List<Tenant> tenants)
        {
            OperationResult result;

            try
            {
                List<SqlDataRecord> tenantDataRecords = new List<SqlDataRecord>();

                // Column order, types and sizes here form the row shape sent as
                // [Security].[TenantList_TVP]; the ordinals passed to the setters below must match
                // these positions, so a new column needs both a new entry here and its own setter
                // call.
                SqlMetaData[] tenantMetaData = new SqlMetaData[]
                {
                    new SqlMetaData("TenantId", SqlDbType.UniqueIdentifier),
                    new SqlMetaData("Name", SqlDbType.NVarChar, 450),
                    new SqlMetaData("Description", SqlDbType.NVarChar, SqlMetaData.Max),
                    new SqlMetaData("CreatedOn", SqlDbType.DateTime),
                    new SqlMetaData("CreatedBy", SqlDbType.UniqueIdentifier),
                    new SqlMetaData("ModifiedOn", SqlDbType.DateTime),
                    new SqlMetaData("ModifiedBy", SqlDbType.UniqueIdentifier),
                    new SqlMetaData("Valid", SqlDbType.Bit)
                };

                foreach (Tenant tenant in tenants)
                {
                    SqlDataRecord dataRecord = new SqlDataRecord(tenantMetaData);
                    dataRecord.SetSqlGuid(0, tenant.TenantId);
                    dataRecord.SetSqlString(1, tenant.Name);
                    dataRecord.SetSqlString(2, tenant.Description);
                    dataRecord.SetSqlDateTime(3, tenant.CreatedOn);
                    dataRecord.SetSqlGuid(4, tenant.CreatedBy);

                    // ModifiedOn and ModifiedBy are nullable on Tenant, so a missing value is
                    // written as database NULL; the casts in the else branches are only reached
                    // when a value is present.
                    if (tenant.ModifiedOn == null)
                    {
                        dataRecord.SetDBNull(5);
                    }
                    else
                    {
                        dataRecord.SetSqlDateTime(5, (DateTime)tenant.ModifiedOn);
                    }

                    if (tenant.ModifiedBy == null)
                    {
                        dataRecord.SetDBNull(6);
                    }
                    else
                    {
                        dataRecord.SetSqlGuid(6, (Guid)tenant.ModifiedBy);
                    }

                    dataRecord.SetBoolean(7, tenant.Valid);

                    tenantDataRecords.Add(dataRecord);
                }

                // Structured marks this as a table-valued parameter; TypeName must name the
                // server-side table type whose columns match the metadata above.
                SqlParameter sqlParam = new SqlParameter("@TenantsList", SqlDbType.Structured)
                {
                    TypeName = "[Security].[TenantList_TVP]",
                    Value = tenantDataRecords
                };

                // The returned table is handed to CheckAndProcessDbResult inside the using block,
                // so it is read before it is disposed.
                using (var result1 = MeshDatabase.ExecuteDataTableSql(AddEditTenantSp, null, new List<SqlParameter>() { sqlParam }))
                {
                    result = MeshDatabase.CheckAndProcessDbResult(result1);
                }
            }
            catch (Exception exception)
            {
                // Any failure, including one thrown while building the records, is logged with its
                // message and stack trace, and the logger's result is what the caller gets.
                result = _sydalixUtils.HandleExceptionWithLogger("TenantsRepository.AddTenants: Unexpected exception -Message: " + exception.Message + " StackTrace: " + exception.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Sends one remove call per tenant, using only TenantId. result is overwritten on each
        /// pass, so the method returns the outcome of the last call; an empty list returns a fresh
        /// OperationResult. If a call throws, the loop stops and tenants already removed stay
        /// removed.
        /// </summary>
        public OperationResult DeleteTenants(List<Tenant> tenants)
        {
            OperationResult result = new OperationResult();
            try
            {
                foreach (Tenant t in tenants)
                {
                    List<SqlParameter> sqlParam= new List<SqlParameter>()
                    {
                        new SqlParameter("@TenantId", t.TenantId),
                    };


                    using (var result1 = MeshDatabase.ExecuteDataTableSql(RemoveTenantByIdSp, null, sqlParam))
                    {
                        result= MeshDatabase.CheckAndProcessDbResult(result1);
                    }
                }
            }
            catch (Exception exception)
            {
                result = _sydalixUtils.HandleExceptionWithLogger("TenantsRepository.DeleteTenants: Unexpected exception -Message: " + exception.Message + " StackTrace: " + exception.StackTrace);
            }


            return result;
        }

        /// <summary>
        /// Only the first returned row is parsed; with no rows the result reports Success false and
        /// a message, and no exception is raised.
        /// </summary>
        public OperationResult GetTenantById(Guid tenantId)
        {
            OperationResult result = new OperationResult();

            try
            {
                  
                using (var result1 = MeshDatabase.ExecuteDataTableSql(GetTenantByIdSp,
                    null,
                    new List<SqlParameter>()
                    {
                       new SqlParameter("@TenantId", tenantId)
                    }))
                {
                    if (result1.Rows.Count > 0)
                    {
                        var tenant = ParseQueryResultIntoTenant(result1.Rows[0]);
                        result.Success = true;
                        result.Result = tenant;
                    }
                    else
                    {
                        result.Success = false;
                        result.Message = "No tenant found with provided id.";
                    }
                }

            }
            catch (Exception exception)
            {
                result = _sydalixUtils.HandleExceptionWithLogger("TenantsRepository.GetTenantById: Unexpected exception -Message: " + exception.Message + " StackTrace: " + exception.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// An empty tenant list still counts as success: both branches set Success true and the
        /// list as Result, and only Message tells the cases apart. Example: zero rows gives Success
        /// true, an empty list, and Message "No tenants found."
        /// </summary>
        public OperationResult GetTenants()
        {
            OperationResult result = new OperationResult();
           
            try
            {
                List<Tenant> listOfTenants = new List<Tenant>();
                using (var result1 = MeshDatabase.ExecuteDataTableSql(GetTenantsSp, null, null))
                {
                    foreach (DataRow dataRow in result1.Rows)
                    {
                        var tenant = ParseQueryResultIntoTenant(dataRow);

                        listOfTenants.Add(tenant);
                    }
                }

                if (listOfTenants.Any())
                {
                    result.Success = true;
                    result.Result = listOfTenants;
                }
                else
                {
                    result.Success = true;
                    result.Result = listOfTenants;
                    result.Message = "No tenants found.";
                }
            }

            catch (Exception exception)
            {
                result = _sydalixUtils.HandleExceptionWithLogger("TenantsRepository.GetTenants: Unexpected exception -Message: " + exception.Message + " StackTrace: " + exception.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Update shares the add path, so the add-edit procedure receives the same table-valued
        /// parameter whether the tenants are new or existing.
        /// </summary>
        public OperationResult UpdateTenants(List<Tenant> tenants)
        {
            return AddTenants(tenants);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Name and Description go through ToString and Trim, so a NULL Description becomes an
        /// empty string rather than null. TenantId, CreatedBy and Valid are cast directly, so a
        /// NULL in those cells throws InvalidCastException, which the calling method's catch turns
        /// into a failure result. ModifiedOn and ModifiedBy map NULL to null.
        /// </summary>
        private Tenant ParseQueryResultIntoTenant(DataRow dataRow)
        {
            var tenant = new Tenant
            {
                TenantId = (Guid)dataRow["TenantId"],
                Name = dataRow["Name"].ToString().Trim(),
                Description = dataRow["Description"].ToString().Trim(),
                Valid = (bool)dataRow["Valid"],
                CreatedOn = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dataRow["CreatedOn"]),
                CreatedBy = (Guid)dataRow["CreatedBy"],
                ModifiedOn = dataRow.IsNull("ModifiedOn") ? (DateTime?)null : _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dataRow["ModifiedOn"]),
                ModifiedBy = dataRow.IsNull("ModifiedBy") ? (Guid?)null : (Guid)dataRow["ModifiedBy"]
            };

            return tenant;
        }

        #endregion
    }
}
