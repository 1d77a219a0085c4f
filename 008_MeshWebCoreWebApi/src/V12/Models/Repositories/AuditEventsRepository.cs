/*
 * Loads audit events from the USP_GetAuditEvents stored procedure, turns each row into an
 * AuditEvent, and keeps only the rows that pass a chain of in-memory filter checks.
 * GetAuditEventLogList drives the flow. It sends the filter values and the caller's tenant as SQL
 * parameters, then passes each mapped event to ValidateRow. ValidateRow runs the event,
 * resource-type, resource, caller and time checks in that order and stops at the first failure.
 * The event and resource-type checks also copy Source, Action and ResourceType onto the event, so
 * a rejected row may be left partly filled. ValidateEnumAndDateTimeValue is a separate entry point
 * that parses raw query strings into typed, nullable filter values.
 */
using MeshServersCommon.code.DataCast;
using static MeshServersCommon.MeshDatabase;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    /// <summary>
    /// Audit Events Repository.
    /// </summary>
    public class AuditEventsRepository : IAuditEventsRepository
    {
        /// <summary>
        /// Used only to convert the Time column into a DateTime with UTC kind.
        /// </summary>
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();

        /// <summary>
        /// Gets audit event log list.
        /// </summary>
        /// <param name="auditEventsFilter">
        /// The audit events filter.
        /// </param>
        /// <param name="userInfo">
        /// The user info.
        /// </param>
        /// <returns>
        /// The <see cref="List{T}"/>.
        /// </returns>
        public async Task<List<AuditEvent>> GetAuditEventLogList(
            AuditEventFiltersDTO auditEventsFilter,
            CallerUserInfo userInfo)
        {
            // Every filter value is sent even when null, and most of them are checked again row by
            // row in ValidateRow, so a returned row must satisfy both the procedure and those
            // checks.
            var cmdParameters = new List<SqlParameter>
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

            var auditEventList = new List<AuditEvent>();

            using (var dataTable =
                await MeshServersCommon.MeshDatabase.ExecuteDataTableSqlAsync(
                    "[dbo].[USP_GetAuditEvents]",
                    null,
                    cmdParameters))
            {
                // A null table gives an empty list, not null, so callers can always enumerate the
                // result.
                if (dataTable == null)
                {
                    return auditEventList;
                }

                foreach (DataRow row in dataTable.Rows)
                {
                    // Id is unboxed directly and throws on DBNull; every other column uses as, so
                    // DBNull or a type mismatch yields null instead of throwing.
                    var auditEvent = new AuditEvent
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

                    // Null and Guid.Empty both count as having no tenant.
                    var isTenantIdEmpty = auditEvent.TenantId == null || auditEvent.TenantId == Guid.Empty;
                    // A global administrator keeps only events with no tenant, so an event with a
                    // real TenantId is dropped before any filter check. Every other role sends
                    // each row to ValidateRow.
                    if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator || isTenantIdEmpty)
                    {
                        var isAdd = ValidateRow(auditEventsFilter, userInfo.userId, row, ref auditEvent);
                        if (isAdd)
                        {
                            auditEventList.Add(auditEvent);
                        }
                    }
                }
            }

            return auditEventList;
        }

        /// <summary>
        /// The validate row.
        /// </summary>
        /// <param name="auditEventsFilter">
        /// The audit events filter.
        /// </param>
        /// <param name="userId">
        /// The user id.
        /// </param>
        /// <param name="row">
        /// The row.
        /// </param>
        /// <param name="auditEvent">
        /// The audit event.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool ValidateRow(
            AuditEventFiltersDTO auditEventsFilter,
            Guid userId,
            DataRow row,
            ref AuditEvent auditEvent)
        {
            // Null arguments throw ArgumentNullException before any check runs;
            // GetAuditEventLogList has no catch, so such an exception reaches its caller.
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

            // Runs first because it fills Source and Action; a failure here skips every later
            // check.
            if (!ValidateRowForEvent(auditEventsFilter, row, userId, ref auditEvent))
            {
                return false;
            }

            // The column is read as Resourcetype. A DBNull or non-string value becomes null, which
            // ValidateRowForResourceType logs and then keeps.
            var resourceTypeString = row["Resourcetype"] as string;
            if (!ValidateRowForResourceType(auditEventsFilter.LogResourceType, resourceTypeString, userId,
                    auditEvent.Id, ref auditEvent))
            {
                return false;
            }

            if (!ValidateRowForResource(auditEventsFilter.ResourceName, auditEventsFilter.ResourceID,
                    auditEvent.ResourceName, auditEvent.ResourceId))
            {
                return false;
            }

            if (!ValidateRowForCaller(auditEventsFilter.CallerName, auditEventsFilter.CallerID,
                    auditEvent.CallerName, auditEvent.CallerId))
            {
                return false;
            }

            // Both time bounds are inclusive, so an event stamped exactly at StartDate or EndDate
            // passes.
            if (!ValidateRowForTime(auditEventsFilter.StartDate, auditEventsFilter.EndDate, auditEvent.Timestamp))
            {
                return false;
            }

            return true;
        }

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

            // If the unboxing cast throws, the error is logged and the row is kept with Source
            // unset. This holds even when a source filter was given, because the filter comparison
            // sits inside the same try.
            try
            {
                var source = (LogEventSource)row["source"];
                if (auditEventsFilter.LogEventSource != null && source != auditEventsFilter.LogEventSource)
                {
                    return false;
                }

                auditEvent.Source = source;
            }
            catch
            {
                WebApiLogger.GetNLogger(userId).Error(
                    $"Cannot cast {row["source"]} to a LogEventSource for Audit Event having ID of {auditEvent.Id}");
            }

            try
            {
                // Same pattern as Source: a filter mismatch rejects the row, while a failed cast
                // is only logged and the row passes.
                var action = (LogEventAction)row["Action"];
                if (auditEventsFilter.LogEventAction != null && action != auditEventsFilter.LogEventAction)
                {
                    return false;
                }

                auditEvent.Action = action;
            }
            catch
            {
                WebApiLogger.GetNLogger(userId).Error(
                    $"Cannot cast {row["Action"]} to a LogEventAction for Audit Event having ID of {auditEvent.Id}");
            }

            return true;
        }

        private static bool ValidateRowForResourceType(
            LogResourceType? typeFilter,
            string typeData,
            Guid userId,
            Guid eventId,
            ref AuditEvent auditEvent)
        {
            // Enum.TryParse is case-sensitive here and also accepts numeric text. A null or
            // unparsable value is logged and the row passes, so a resource-type filter cannot
            // exclude such a row.
            if (Enum.TryParse(typeData, out LogResourceType resourceType))
            {
                if (typeFilter != null && resourceType != typeFilter)
                {
                    return false;
                }

                auditEvent.ResourceType = resourceType;
            }
            else
            {
                WebApiLogger.GetNLogger(userId).Error(
                    $"Cannot convert {typeData} to a LogResourceType for Audit Event having ID of {eventId}");
            }

            return true;
        }

        private static bool ValidateRowForResource(string nameFilter, string idFilter, string nameData, string idData)
        {
            // Blank or whitespace filters are ignored. Otherwise matching is exact and
            // case-sensitive, and a null column value never matches a set filter.
            if (!string.IsNullOrWhiteSpace(nameFilter)
                && nameData != nameFilter)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(idFilter)
                && idData != idFilter)
            {
                return false;
            }

            return true;
        }

        private static bool ValidateRowForCaller(
            string nameFilter,
            Guid? idFilter,
            string nameData,
            Guid? idData)
        {
            if (!string.IsNullOrWhiteSpace(nameFilter)
                && nameData != nameFilter)
            {
                return false;
            }

            // A set CallerID rejects any row whose CallerId is null, because the boxed null is not
            // equal to a Guid? that has a value.
            if (idFilter != null
                && !idFilter.Equals(idData))
            {
                return false;
            }

            return true;
        }

        private static bool ValidateRowForTime(DateTime? startTimeFilter, DateTime? endTimeFilter, DateTime? timestamp)
        {
            // A missing bound becomes MinValue or MaxValue, so it never rejects. A null timestamp
            // counts as MinValue against the start and MaxValue against the end, so it fails
            // whenever either bound is set; for example, any StartDate with a null Time gives
            // Compare(StartDate, MinValue) > 0.
            if (DateTime.Compare(startTimeFilter ?? DateTime.MinValue, timestamp ?? DateTime.MinValue) > 0)
            {
                return false;
            }

            if (DateTime.Compare(timestamp ?? DateTime.MaxValue, endTimeFilter ?? DateTime.MaxValue) > 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Null or empty text means no filter. TryParse alone would accept numbers and
        /// comma-separated lists, so the IsDefined check on the raw string also requires an exact,
        /// case-sensitive member name; input such as "1" or a wrongly cased name throws.
        /// </summary>
        private static TEnum? ParseEnumValues<TEnum>(string value) where TEnum : struct
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (Enum.TryParse(value, out TEnum result) && Enum.IsDefined(typeof(TEnum), value))
            {
                return result;
            }

            throw new Exception("Unable to parse the enum value");
        }

        /// <summary>
        /// Parsed with the current culture. Text without a time zone is treated as local time, and
        /// ToUniversalTime then converts it to UTC.
        /// </summary>
        private static DateTime? ParseDateTimeValues(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (DateTime.TryParse(value, out DateTime result))
            {
                return result.ToUniversalTime();
            }

            throw new Exception("Unable to parse the datetime value");
        }

        /// <inheritdoc />
        public AuditLogEnumValidationDto ValidateEnumAndDateTimeValue(
            string source,
            string action,
            string resourceType,
            string startDate,
            string endDate)
        {
            // The fields are parsed one after another in this order; the first invalid value
            // throws a plain Exception and no DTO is returned.
            return new AuditLogEnumValidationDto
            {
                EventSource = ParseEnumValues<LogEventSource>(source),
                EventAction = ParseEnumValues<LogEventAction>(action),
                ResourceType = ParseEnumValues<LogResourceType>(resourceType),
                StartDate = ParseDateTimeValues(startDate),
                EndDate = ParseDateTimeValues(endDate)
            };
        }
    }
}
