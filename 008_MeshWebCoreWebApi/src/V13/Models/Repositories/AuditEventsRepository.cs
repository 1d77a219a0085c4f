/*
 * Loads audit events through the USP_GetAuditEvents stored procedure and then narrows them in
 * memory. GetAuditEventLogList sends the caller's tenant and the filter values as SQL parameters
 * and maps each returned row to an AuditEvent. For a GlobalAdministrator caller it drops events
 * that carry a tenant, and it passes every other row to ValidateRow. ValidateRow runs the event,
 * resource-type, resource, caller and time checks in that order and stops at the first failure.
 * The first two checks also fill Source, Action and ResourceType on the event through its ref
 * parameter. ValidateEnumAndDateTimeValue turns raw query text into typed source, action,
 * resource-type and date values, and throws on text it cannot parse.
 */
using MeshServersCommon;
using MeshServersCommon.code.DataCast;
using static MeshServersCommon.MeshDatabase;
using MeshWebCore.WebApi;
using MeshWebCore.WebApi.Loggers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class AuditEventsRepository : IAuditEventsRepository
    {
        /// <summary>
        /// Used here only to turn the raw Time column into a UTC-kind DateTime for each mapped row.
        /// </summary>
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();

        /// <summary>
        /// Only rows that pass ValidateRow are added, so Source, Action and ResourceType are filled
        /// in on every returned event where they could be read.
        /// </summary>
        public async Task<List<AuditEvent>> GetAuditEventLogList(AuditEventFiltersDTO auditEventsFilter, Helpers.CallerUserInfo userInfo)
        {
            // The source, action and resource-type filters are not sent to the procedure. They are
            // applied afterwards in ValidateRowForEvent and ValidateRowForResourceType.
            var sqlParamsList = new List<SqlParameter>()
            {
                new SqlParameter("@ResourceName", auditEventsFilter.ResourceName),
                new SqlParameter("@ResourceId", auditEventsFilter.ResourceID),
                new SqlParameter("@CallerId", auditEventsFilter.CallerID),
                new SqlParameter("@CallerName", auditEventsFilter.CallerName),
                new SqlParameter("@StartDate", auditEventsFilter.StartDate),
                new SqlParameter("@EndDate", auditEventsFilter.EndDate),
                new SqlParameter("@TenantId", userInfo.tenantId),
                new SqlParameter("@SourceId", auditEventsFilter.SourceId)
            };
            List<AuditEvent> auditEventList = new List<AuditEvent>();

            using (DataTable auditEventData = await MeshDatabase.ExecuteDataTableSqlAsync(storedProcedureName: "[dbo].[USP_GetAuditEvents]", commandTimeout: default, parameters: sqlParamsList))
            {
                // A null table from the database helper gives back the empty list instead of
                // throwing.
                if (auditEventData == null)
                {
                    return auditEventList;
                }

                foreach (DataRow row in auditEventData.Rows)
                {
                    // Id uses a direct cast, so a NULL Id column throws InvalidCastException out
                    // of the whole call. Every other column uses as, which turns DBNull or a value
                    // of another type into null.
                    AuditEvent auditEvent = new AuditEvent
                    {
                        Id = (Guid)row["Id"],
                        ExecutionDurationInMsec = row["ExecutionDuration"] as int?,
                        Uri = row["Uri"] as string,
                        TenantId = row["TenantId"] as Guid?,
                        ResourceId = row["ResourceId"] as string,
                        ResourceName = row["ResourceName"] as string,
                        CallerId = row["CallerId"] as Guid?,
                        CallerName = row["CallerName"] as string,
                        CallerIpAddress = row["CallerIpAddress"] as string,
                        CallerUserAgent = row["CallerUserAgent"] as string,
                        Event = row["Event"] as string,
                        Timestamp = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["Time"])
                    };

                    // A null TenantId and Guid.Empty are treated the same: both mark an event with
                    // no tenant.
                    bool isClassicTenantMgr = auditEvent.TenantId is null || auditEvent.TenantId == Guid.Empty;
                    // A row is skipped only when the caller is a GlobalAdministrator and the event
                    // carries a tenant. So a GlobalAdministrator receives only tenant-less events,
                    // while any other role receives every returned row that passes validation.
                    if (userInfo.role != MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator || isClassicTenantMgr)
                    {
                        bool isValid = ValidateRow(
                            auditEventsFilter,
                            userInfo.userId,
                            row,
                            ref auditEvent
                        );

                        if (isValid)
                        {
                            auditEventList.Add(auditEvent);
                        }
                    }
                }
            }

            return auditEventList;
        }


        /// <summary>
        /// Throws ArgumentNullException for a null filter, row or event. The checks short-circuit,
        /// so a row rejected by the event check never has ResourceType set and never reaches the
        /// resource, caller or time checks.
        /// </summary>
        public bool ValidateRow(
            AuditEventFiltersDTO auditEventsFilter,
            Guid userId,
            DataRow row,
            ref AuditEvent auditEvent)

        {
            if (auditEventsFilter == null)
            {
                throw new ArgumentNullException(nameof(auditEventsFilter));
            }

            if (row == null)
            {
                throw new ArgumentNullException(nameof(row));
            }

            if (auditEvent == null)
            {
                throw new ArgumentNullException(nameof(auditEvent));
            }

            if (!ValidateRowForEvent(
                    auditEventsFilter,
                    row,
                    userId,
                    ref auditEvent
                )
            )
            {
                return false;
            }

            // DataRow lookup falls back to a case-insensitive match when the exact name is
            // missing, so a column named ResourceType is also found here.
            string typeData = row["Resourcetype"] as string;
            if (!ValidateRowForResourceType(
                    auditEventsFilter.LogResourceType,
                    typeData,
                    userId,
                    auditEvent.Id,
                    ref auditEvent
                )
            )
            {
                return false;
            }

            // The resource, caller and time checks repeat filters already sent to the procedure,
            // this time against the values mapped onto the event.
            if (!ValidateRowForResource(
                    auditEventsFilter.ResourceName,
                    auditEventsFilter.ResourceID,
                    auditEvent.ResourceName,
                    auditEvent.ResourceId
                )
            )
            {
                return false;
            }

            if (!ValidateRowForCaller(
                    auditEventsFilter.CallerName,
                    auditEventsFilter.CallerID,
                    auditEvent.CallerName,
                    auditEvent.CallerId
                )
            )
            {
                return false;
            }

            if (!ValidateRowForTime(
                    auditEventsFilter.StartDate,
                    auditEventsFilter.EndDate,
                    auditEvent.Timestamp
                )
            )
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Each cast unboxes the column value, which succeeds only when the boxed type matches the
        /// enum's underlying type. DBNull or any other type throws into the catch, which logs the
        /// value and skips that filter. The row is then kept, with Source or Action left at its
        /// previous value.
        /// </summary>
        private static bool ValidateRowForEvent(
            AuditEventFiltersDTO auditEventsFilter,
            DataRow row,
            Guid userId,
            ref AuditEvent auditEvent)
        {
            if (auditEventsFilter == null)
            {
                throw new ArgumentNullException(nameof(auditEventsFilter));
            }
            if (row == null)
            {
                throw new ArgumentNullException(nameof(row));
            }
            if (auditEvent == null)
            {
                throw new ArgumentNullException(nameof(auditEvent));
            }

            try
            {
                LogEventSource sourceData = (LogEventSource)row["source"];
                // A null filter accepts every source. A set filter accepts only an equal value,
                // and the event's Source is assigned only when the value is accepted.
                if (auditEventsFilter.LogEventSource != null &&
                    sourceData != auditEventsFilter.LogEventSource
                )
                {
                    return false;
                }
                else
                {
                    auditEvent.Source = sourceData;
                }
            }
            catch
            {
                WebApiLogger.GetNLogger(userId).Error($"Cannot cast {row["source"]} to a LogEventSource for Audit Event having ID of {auditEvent.Id}");
            }

            try
            {
                LogEventAction actionData = (LogEventAction)row["Action"];
                if (auditEventsFilter.LogEventAction != null &&
                    actionData != auditEventsFilter.LogEventAction
                )
                {
                    return false;
                }
                else
                {
                    auditEvent.Action = actionData;
                }
            }
            catch
            {
                WebApiLogger.GetNLogger(userId).Error($"Cannot cast {row["Action"]} to a LogEventAction for Audit Event having ID of {auditEvent.Id}");
            }

            return true;
        }


        /// <summary>
        /// Enum.TryParse accepts a member name or numeric text, and numeric text parses even when
        /// no member has that value. A null or unparseable value is logged and the row still
        /// passes, with ResourceType unset and the type filter not applied.
        /// </summary>
        private static bool ValidateRowForResourceType(
            LogResourceType? typeFilter,
            string typeData,
            Guid userId,
            Guid eventId,
            ref AuditEvent auditEvent)
        {
            bool didParse = Enum.TryParse<LogResourceType>(
                typeData,
                out LogResourceType typeDataParsedAsEnum
            );

            if (didParse)
            {
                if (typeFilter != null &&
                    typeDataParsedAsEnum != typeFilter
                )
                {
                    return false;
                }
                else
                {
                    auditEvent.ResourceType = typeDataParsedAsEnum;
                }
            }
            else
            {
                WebApiLogger.GetNLogger(userId).Error(
                    $"Cannot convert {typeData} to a LogResourceType for Audit Event having ID of {eventId}"
                );
            }

            return true;
        }


        /// <summary>
        /// A null, empty or whitespace filter skips its check. Otherwise the comparison is ordinal
        /// and case-sensitive, so a name filter "abc" rejects a row whose name is "ABC".
        /// </summary>
        private static bool ValidateRowForResource(
            string nameFilter,
            string idFilter,
            string nameData,
            string idData)
        {
            if (!String.IsNullOrWhiteSpace(nameFilter) &&
                nameData != nameFilter
            )
            {
                return false;
            }

            if (!String.IsNullOrWhiteSpace(idFilter) &&
                idData != idFilter
            )
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// The name is matched as in ValidateRowForResource. For the id, Nullable.Equals boxes
        /// idData, so a set filter rejects a row whose CallerId is null as well as one with a
        /// different Guid.
        /// </summary>
        private static bool ValidateRowForCaller(
            string nameFilter,
            Guid? idFilter,
            string nameData,
            Guid? idData)
        {
            if (!String.IsNullOrWhiteSpace(nameFilter) &&
                nameData != nameFilter
            )
            {
                return false;
            }

            if (idFilter != null &&
                !idFilter.Equals(idData)
            )
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Both bounds are inclusive, because only a strictly positive comparison rejects; a
        /// timestamp equal to the start or the end passes. A missing bound becomes MinValue or
        /// MaxValue and never rejects. A null timestamp counts as MinValue against the start and as
        /// MaxValue against the end. It therefore passes only when neither bound is set: with only
        /// a start set, MinValue is earlier and fails, and with only an end set, MaxValue is later
        /// and fails. DateTime.Compare looks at ticks and ignores Kind.
        /// </summary>
        private static bool ValidateRowForTime(
            DateTime? startTimeFilter,
            DateTime? endTimeFilter,
            DateTime? timestamp)
        {
            DateTime startDate              = startTimeFilter       ?? DateTime.MinValue;
            DateTime auditEventTimestamp    = timestamp             ?? DateTime.MinValue;
            if (DateTime.Compare(startDate, auditEventTimestamp) > 0)
            {
                return false;
            }

            DateTime endDate                = endTimeFilter         ?? DateTime.MaxValue;
            auditEventTimestamp             = timestamp             ?? DateTime.MaxValue;
            if (DateTime.Compare(auditEventTimestamp, endDate) > 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Null or empty text gives null, which means no filter. Otherwise the text must parse and
        /// also pass Enum.IsDefined, which for a string checks member names exactly. Numeric text
        /// such as "1" parses but fails that check, so it throws a plain Exception just as
        /// misspelled text does.
        /// </summary>
        private static TEnum? ParseEnumValues<TEnum>(string value) where TEnum : struct
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (Enum.TryParse(value, out TEnum parsedValue) && Enum.IsDefined(typeof(TEnum), value))
            {
                return parsedValue;
            }
            else
            {
                throw new Exception("Unable to parse the enum value");
            }
        }

        /// <summary>
        /// Parsing uses the current culture. ToUniversalTime treats an unspecified-kind result as
        /// local time, so text without an offset is read as the server's local time before
        /// conversion.
        /// </summary>
        private static DateTime? ParseDateTimeValues(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (DateTime.TryParse(value, out var dateTimeValue))
            {
                return dateTimeValue.ToUniversalTime();
            }
            else
            {
                throw new Exception("Unable to parse the datetime value");
            }
        }


        /// <summary>
        /// The arguments are parsed in initializer order: source, action, resourceType, startDate,
        /// endDate. The first one that fails throws, and no DTO is returned.
        /// </summary>
        public AuditLogEnumValidationDto ValidateEnumAndDateTimeValue(
            string source,
            string action,
            string resourceType,
            string startDate,
            string endDate)
        {
            AuditLogEnumValidationDto valuesDto = new AuditLogEnumValidationDto
            {
                EventSource = ParseEnumValues<LogEventSource>(source),
                EventAction = ParseEnumValues<LogEventAction>(action),
                ResourceType = ParseEnumValues<LogResourceType>(resourceType),
                StartDate = ParseDateTimeValues(startDate),
                EndDate = ParseDateTimeValues(endDate)
            };

            return valuesDto;
        }
    }
}
