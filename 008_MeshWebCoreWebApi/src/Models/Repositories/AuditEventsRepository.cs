/*
 * Reads audit events through a stored procedure and filters them again in code before returning
 * them. GetAuditEventLogList maps each row to an AuditEvent, keeps it according to the caller's
 * role and the row's tenant, and passes it through ValidateRow. ValidateRow chains checks for
 * event, resource type, resource, caller and time, and the first check that fails rejects the row.
 * Some checks also fill in enum fields on the event through its ref parameter.
 * ValidateEnumAndDateTimeValue separately turns raw query strings into typed filter values,
 * throwing on any value it cannot parse.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using MeshServersCommon;
using MeshServersCommon.code.DataCast;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using AuditEventFiltersDTO = MeshWebCore.WebApi.V12.Models.AuditEventFiltersDTO;


namespace MeshWebCore.WebApi.Models.Repositories
{
    public class AuditEventsRepository : IAuditEventsRepository
    {
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();
        public async Task<List<AuditEvent>> GetAuditEventLogList(AuditEventFiltersDTO auditEventsFilter, CallerUserInfo userInfo)
        {
            // The filter values go to the procedure as parameters, and the same values are checked
            // again per row in ValidateRow.
            var userIdSqlData = new List<SqlParameter>
              {
                  new SqlParameter("@ResourceName",auditEventsFilter.ResourceName),
                  new SqlParameter("@ResourceId",auditEventsFilter.ResourceID),
                  new SqlParameter("@CallerId",auditEventsFilter.CallerID),
                  new SqlParameter("@CallerName",auditEventsFilter.CallerName),
                  new SqlParameter("@StartDate",auditEventsFilter.StartDate),
                  new SqlParameter("@EndDate",auditEventsFilter.EndDate),
                  new SqlParameter("@TenantId",userInfo.tenantId),
                  new SqlParameter("@SourceId",auditEventsFilter.SourceId)
            
        };

            // Execute the SQL and get back the raw data.
            List<AuditEvent> auditEventList = new List<AuditEvent>();
            using (DataTable dataTable = await MeshDatabase.ExecuteDataTableSqlAsync("[dbo].[USP_GetAuditEvents]", null, userIdSqlData))
            {
                // A null table returns an empty list instead of throwing.
                if (dataTable == null) { return auditEventList; }

                // Read each of the rows from the database and store it in the list.
                foreach (DataRow singleRowData in dataTable.Rows)
                {
                    // Id is cast directly, so a non-Guid cell throws InvalidCastException. The
                    // other columns use `as`, which turns DBNull or a mismatched type into null.
                    var auditEvent = new AuditEvent()
                    {
                        Id = (Guid)singleRowData["Id"],
                        ExecutionDurationInMsec = singleRowData["ExecutionDuration"] as int?,
                        Uri = singleRowData["Uri"] as string,
                        TenantId = singleRowData["TenantId"] as Guid?,
                        ResourceId = singleRowData["ResourceId"] as string,
                        ResourceName = singleRowData["ResourceName"] as string,
                        CallerId = singleRowData["CallerId"] as Guid?,
                        CallerName = singleRowData["CallerName"] as string,
                        CallerIpAddress = singleRowData["CallerIpAddress"] as string,
                        CallerUserAgent = singleRowData["CallerUserAgent"] as string,
                        Event = singleRowData["Event"] as string,
                        Timestamp = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(singleRowData["Time"])
                    };

                    // Validate each row and add to return list if accepted.
                    
                   bool isEmptyTenantId = auditEvent.TenantId == null || auditEvent.TenantId == Guid.Empty;
                    
                    // When the caller's role is 0, only rows with a null or empty tenant id are
                    // considered. Any other role considers every row. In both cases the row must
                    // still pass ValidateRow.
                    if (userInfo.role != 0 || isEmptyTenantId)
                    {
                        if (this.ValidateRow(auditEventsFilter, userInfo.userId, singleRowData, ref auditEvent))
                        {
                            auditEventList.Add(auditEvent);
                        }
                    }
                }
            }
            return auditEventList;
        }

        /// <summary>
        /// The event is passed by ref so the helpers can set Source, Action and ResourceType on it.
        /// Those fields are filled only for rows that get past the relevant check.
        /// </summary>
        public bool ValidateRow(AuditEventFiltersDTO auditEventsFilter, Guid userId, DataRow row, ref AuditEvent auditEvent)
        {
            if (auditEventsFilter == null) { throw new ArgumentNullException(nameof(auditEventsFilter)); }
            if (row == null) { throw new ArgumentNullException(nameof(row)); }
            if (auditEvent == null) { throw new ArgumentNullException(nameof(auditEvent)); }

            if (!ValidateRowForEvent(auditEventsFilter, row, userId, ref auditEvent)) { return false; }


            // Resourcetype is read from the raw row because AuditEvent has no string field for it
            // before it is parsed.
            var resourceTypeAsString = (string)(row["Resourcetype"] as string);
            if (!ValidateRowForResourceType(auditEventsFilter.LogResourceType, resourceTypeAsString, userId, auditEvent.Id, ref auditEvent)) { return false; }

            if (!ValidateRowForResource(auditEventsFilter.ResourceName, auditEventsFilter.ResourceID, auditEvent.ResourceName, auditEvent.ResourceId)) { return false; }

            if (!ValidateRowForCaller(auditEventsFilter.CallerName, auditEventsFilter.CallerID, auditEvent.CallerName, auditEvent.CallerId)) { return false; ; }

            if (!ValidateRowForTime(auditEventsFilter.StartDate, auditEventsFilter.EndDate, auditEvent.Timestamp)) { return false; }

            return true;
        }

        /// <summary>
        /// If a cell cannot be unboxed to its enum, for example a DBNull, the error is logged and
        /// the row is kept with that field unset. In that case the matching filter is not applied
        /// to the row.
        /// </summary>
        private static bool ValidateRowForEvent(AuditEventFiltersDTO auditEventsFilter, DataRow row, Guid userId, ref AuditEvent auditEvent)
        {
            if (auditEventsFilter == null) { throw new ArgumentNullException(nameof(auditEventsFilter)); }
            if (row == null) { throw new ArgumentNullException(nameof(row)); }
            if (auditEvent == null) { throw new ArgumentNullException(nameof(auditEvent)); }

            // Attempt source code from row.
            try
            {
                var sourceValue = (MeshDatabase.LogEventSource)row["source"];
                if (auditEventsFilter.LogEventSource != null && sourceValue != auditEventsFilter.LogEventSource) { return false; }
                auditEvent.Source = sourceValue;
            }
            catch
            {
                WebApiLogger.GetNLogger(userId).Error($"Cannot cast {(row["source"])} to a LogEventSource for Audit Event having ID of {auditEvent.Id}");
            }

            // Attempt action from row.
            try
            {
                var actionValue = (MeshDatabase.LogEventAction)row["Action"];
                if (auditEventsFilter.LogEventAction != null && actionValue != auditEventsFilter.LogEventAction) { return false; }
                auditEvent.Action = actionValue;
            }
            catch
            {
                WebApiLogger.GetNLogger(userId).Error($"Cannot cast {row["Action"]} to a LogEventAction for Audit Event having ID of {auditEvent.Id}");
            }

            // Success.
            return true;
        }

        /// <summary>
        /// Enum.TryParse accepts both names and numeric strings. A null or unknown value is logged,
        /// and the row is still accepted without a ResourceType.
        /// </summary>
        private static bool ValidateRowForResourceType(MeshDatabase.LogResourceType? typeFilter, string typeData, Guid userId, Guid eventId, ref AuditEvent auditEvent)
        {
            // See if enum can be converted.
            if (Enum.TryParse(typeData, out MeshDatabase.LogResourceType resourceType) == true)
            {
                // Filter has value;
                if (typeFilter != null)
                {
                    // Do not match; reject the record.
                    if (resourceType != typeFilter) { return false; }
                }

                // Validated.
                auditEvent.ResourceType = resourceType;
            }
            else
            {
                WebApiLogger.GetNLogger(userId).Error($"Cannot convert {typeData} to a LogResourceType for Audit Event having ID of {eventId}");
            }

            return true;
        }

        /// <summary>
        /// A blank filter matches everything. Otherwise the match is an exact, case-sensitive
        /// string comparison.
        /// </summary>
        private static bool ValidateRowForResource(string nameFilter, string idFilter, string nameData, string idData)
        {
            if (string.IsNullOrWhiteSpace(nameFilter) == false)
            {
                if (nameData != nameFilter) { return false; }
            }

            if (string.IsNullOrWhiteSpace(idFilter) == false)
            {
                if (idData != idFilter) { return false; }
            }

            return true;
        }

        /// <summary>
        /// With an id filter set, a row whose CallerId is null never matches, because Equals
        /// compares against a null value.
        /// </summary>
        private static bool ValidateRowForCaller(string nameFilter, Guid? idFilter, string nameData, Guid? idData)
        {
            if (string.IsNullOrWhiteSpace(nameFilter) == false)
            {
                if (nameData != nameFilter) { return false; }
            }

            if (idFilter != null)
            {
                if (idFilter.Equals(idData) == false) { return false; }
            }

            return true;
        }

        /// <summary>
        /// Missing bounds become MinValue and MaxValue. A null timestamp is replaced by the
        /// opposite extreme for each check, so it fails any bound that is set. For example, with
        /// only a start date set, MinValue is earlier than the start, so the row is rejected. With
        /// no bounds at all, the row passes.
        /// </summary>
        private static bool ValidateRowForTime(DateTime? startTimeFilter, DateTime? endTimeFilter, DateTime? timestamp)
        {
            var dateTimeStart = startTimeFilter ?? DateTime.MinValue;
            var dateTimeEvent = timestamp ?? DateTime.MinValue;
            if (DateTime.Compare(dateTimeStart, dateTimeEvent) > 0) { return false; }

            var dateTimeEnd = endTimeFilter ?? DateTime.MaxValue;
            var dateTimeEventForEndTime = timestamp ?? DateTime.MaxValue;
            if (DateTime.Compare(dateTimeEventForEndTime, dateTimeEnd) > 0) { return false; }

            return true;
        }
        /// <summary>
        /// Empty input means no filter. IsDefined with a string checks it against the enum's names,
        /// case-sensitively. So "1" passes TryParse but is still rejected, while an exact name is
        /// accepted.
        /// </summary>
        private static Nullable<TEnum> ParseEnumValues<TEnum>(string value) where TEnum : struct
        {
            if (String.IsNullOrEmpty(value))
                return null;
            TEnum valuesEnum;
            if (Enum.TryParse(value, out valuesEnum) && Enum.IsDefined(typeof(TEnum), value))
                return valuesEnum;

            else
                throw new Exception("Unable to parse the enum value");

        }
        /// <summary>
        /// Parsing uses the current culture. ToUniversalTime treats a value without a zone as local
        /// time before converting it, so "2020-01-01" on a UTC+2 server becomes 22:00 UTC on the
        /// previous day.
        /// </summary>
        private static Nullable<DateTime> ParseDateTimeValues(string value)
        {
            if (String.IsNullOrEmpty(value))
                return null;

            if (DateTime.TryParse(value, out DateTime dateValue))
                return dateValue.ToUniversalTime();

            else
                throw new Exception("Unable to parse the datetime value");

        }
        /// <summary>
        /// Each argument is parsed on its own, and the first value that fails to parse throws, so
        /// no partial DTO is returned.
        /// </summary>
        public AuditLogEnumValidationDto ValidateEnumAndDateTimeValue(string source, string action, string resourceType, string startDate, string endDate)
        {
            return new AuditLogEnumValidationDto
            {
                EventSource = ParseEnumValues<MeshDatabase.LogEventSource>(source),
                EventAction = ParseEnumValues<MeshDatabase.LogEventAction>(action),
                ResourceType = ParseEnumValues<MeshDatabase.LogResourceType>(resourceType),
                StartDate = ParseDateTimeValues(startDate),
                EndDate = ParseDateTimeValues(endDate),
            };
        }
    }
}
