/*
 * Keeps a short-lived in-memory table of one-click recovery sessions keyed by OTP, and serves each
 * session's ISO file over HTTP. Entries arrive through SetOcrDataOnTable and are stamped when
 * inserted. A request for an .iso path is looked up in the table, checked for age and for the
 * tenant's ISO on disk, and audited. It is then answered with headers only for HEAD or with the
 * file for GET. A one-shot timer, restarted after each run, purges entries older than ten minutes,
 * the same limit applied at lookup, and all table access happens under a lock on the table itself.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Timers;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.FileManagement;
using MeshServersCommon.code.HttpWrapper;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.Logging.Wrappers;
using MeshServersCommon.code.ServerSettings;
using static MeshServersCommon.MeshDatabase;
using static MeshServersCommon.SoftwareManager;
using StackTraceFrame = MeshServersCommon.code.Logging.Wrappers.StackTraceFrame;

namespace EmaRecoveryServer.code.OneClickRecovery
{
    public class OneClickRecoveryService : IOneClickRecoveryService
    {
        /// <summary>
        /// Serves both as the cleanup timer period and as the lifetime of an OTP entry.
        /// </summary>
        private const int Interval10MinInMilliseconds = 10 * 60 * 1000; // 10 mins
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly ManageabilityServerSettings _manageabilityServerSettings;
        private readonly EmaLoggerWrapper _emaLogger = new EmaLoggerWrapper();
        /// <summary>
        /// Maps a cleaned OTP string to its OcrStartData. The table is also the lock object for
        /// every read and write, because the timer thread and request threads reach it
        /// concurrently.
        /// </summary>
        private readonly Hashtable _ocrDataTable = new Hashtable();
        private readonly ITimeProvider _timeProvider;

        private Timer _timer;

        public OneClickRecoveryService(IFileSystemUtils fileSystemUtils,
            ManageabilityServerSettings manageabilityServerSettings, ITimeProvider timeProvider,
            IEmaAuditLogger emaAuditLogger)
        {
            _fileSystemUtils = fileSystemUtils;
            _manageabilityServerSettings = manageabilityServerSettings;
            _timeProvider = timeProvider;
            _emaAuditLogger = emaAuditLogger;
        }

        #region Public Methods

        /// <summary>
        /// Start cleanup timer.
        /// </summary>
        public void Start()
        {
            // Creates a fresh timer on each call. With AutoReset off it fires once, and
            // CleanupOcrDataTable restarts it, so each run starts ten minutes after the previous
            // purge finished and runs never overlap.
            _timer = new Timer
            {
                Interval = Interval10MinInMilliseconds
            };
            _timer.Elapsed += CleanupOcrDataTable;
            _timer.AutoReset = false; // The timer event will only be raised once.
            _timer.Enabled = true;
        }

        /// <summary>
        /// Dispose cleanup timer.
        /// </summary>
        public void Stop()
        {
            // Returns at once if Start never ran or Stop has already run.
            if (_timer == null)
            {
                return;
            }

            // The handler is detached before disposal, and the table is cleared, so a later Start
            // begins with no sessions.
            _timer.Elapsed -= CleanupOcrDataTable;
            _timer.Dispose();
            _timer = null;

            lock (_ocrDataTable)
            {
                _ocrDataTable.Clear();
            }
        }

        #region Process Message

        /// <summary>
        /// Receives OCR Data from BLAST Service.
        /// </summary>
        /// <param name="ocrData">OCR Data.</param>
        public void SetOcrDataOnTable(OcrStartData ocrData)
        {
            if (ocrData == null)
            {
                _emaLogger.Trace("OCR data is null.");
                return;
            }

            lock (_ocrDataTable)
            {
                // The key is normalized the same way as incoming URL segments: the last four
                // characters are cut off and leading slashes trimmed.
                var otpString = CleanupOtpString(ocrData.Otp);

                // A duplicate OTP is ignored. The first entry and its timestamp are kept, so a
                // repeated message does not extend the session.
                if (GetDataByKey(otpString)) // Check if OTP exists.
                {
                    return;
                }

                // This insertion time is what both the lookup check and the periodic purge measure
                // age against.
                ocrData.Timestamp = DateTime.UtcNow;

                _ocrDataTable.Add(otpString, ocrData);
            }

            _emaLogger.Trace(
                $"Adding entry to OCR data table. BootOption: {ocrData.BootOption}, Otp: {ocrData.Otp}, Timestamp: {ocrData.Timestamp}, TenantId: {ocrData.TenantId}");
        }

        #endregion

        #region Process ISO

        /// <summary>
        /// Process received HTTP method.
        /// </summary>
        /// <param name="contextWrapper">HTTP context.</param>
        public HttpStatusCode ProcessHttpMethod(IHttpListenerContextWrapper contextWrapper)
        {
            // Returns 404 for a null context, an unknown OTP, an expired entry or a missing ISO;
            // otherwise it returns OK after HEAD or GET handling.
            HttpStatusCode statusCode = HttpStatusCode.NotFound;

            if (contextWrapper == null)
            {
                return statusCode;
            }

            // The element at index 1 of the wrapper's URL segments is taken as the OTP segment.
            // Lookup does not remove the entry, so the same OTP keeps working for repeated
            // downloads until it expires.
            var segment = contextWrapper.GetRequestUrlSegments()[1];
            var ocrData = OtpExists(segment);

            if (ocrData == null)
            {
                return statusCode;
            }

            // The ISO path is resolved even for an expired entry; MapOtpToExistingSession rejects
            // either an empty path or an old timestamp.
            var isoPath = IsoExists(ocrData.TenantId, ocrData.BootOption);

            // Sets the status and, on success, the length and content type before any body is
            // written, so a HEAD reply already carries the file size.
            statusCode = MapOtpToExistingSession(contextWrapper, ocrData.Timestamp, isoPath);

            if (statusCode != HttpStatusCode.OK)
            {
                return statusCode;
            }

            // Any method other than HEAD or GET is only logged, and the OK status is still
            // returned.
            switch (contextWrapper.GetHttpMethod())
            {
                case "HEAD":
                    ProcessHttpMethodHead(contextWrapper);
                    break;
                case "GET":
                    ProcessHttpMethodGet(contextWrapper, isoPath, ocrData.BootOption);
                    break;
                default:
                    _emaLogger.Trace("HTTP method not supported " + contextWrapper.GetHttpMethod() + ".",
                        EventSeverity.Warning);
                    break;
            }

            return statusCode;
        }

        #endregion

        #endregion

        #region Private Methods

        /// <summary>
        /// Changes the response according if OTP exists or not.
        /// </summary>
        /// <param name="contextWrapper">HTTP context.</param>
        /// <param name="timestamp">Timestamp of byte order for creating OTP in OCR data.</param>
        /// <param name="isoPath">Path to ISO file.</param>
        /// <returns>HTTP status code.</returns>
        private HttpStatusCode MapOtpToExistingSession(IHttpListenerContextWrapper contextWrapper, DateTime timestamp,
             string isoPath)
        {
            // OK requires both an entry younger than ten minutes and an existing ISO. An entry
            // stamped at t and requested at t+9 min passes; one requested at t+10 min fails, since
            // the comparison is strict. In either case the status is set on the response and one
            // audit entry records whether the OTP matched a session.
            const string OcrSessionExistAuditLogEvent = "OTP in the HTTP request maps to a known recovery session.";
            const string OcrSessionDoesNotExistAuditLogEvent =
                "OTP in the HTTP request does not map to a known recovery session.";
            HttpStatusCode statusCode = HttpStatusCode.NotFound;
            string auditEvent = OcrSessionDoesNotExistAuditLogEvent;

            if (IsTimestampWithinThreshold(timestamp) && isoPath != string.Empty)
            {
                statusCode = HttpStatusCode.OK;
                contextWrapper.SetContentLength64(_fileSystemUtils.GetFileSize(isoPath));
                contextWrapper.SetContentType("application/octet-stream");
                auditEvent = OcrSessionExistAuditLogEvent;
            }

            contextWrapper.SetStatusCode((int)statusCode);
            RecordDbAuditLog(LogEventAction.OneClickRecovery, auditEvent);

            return statusCode;
        }

        /// <summary>
        /// Checks if an OTP exists in OCR Data Table.
        /// </summary>
        /// <param name="otp">OTP.</param>
        /// <returns><see langword="true"/> if OTP exists; otherwise, <see langword="false"/>.</returns>
        private bool GetDataByKey(string otp)
        {
            // Callers already hold the table lock when calling this.
            return _ocrDataTable.ContainsKey(otp);
        }

        /// <summary>
        /// Check if OTP exists.
        /// </summary>
        /// <param name="segment">Segment in /[OTP].iso.</param>
        /// <returns>OTP if its found in OCR Data Table. Null otherwise.</returns>
        private OcrStartData OtpExists(string segment)
        {
            OcrStartData ocrData = null;

            // A null or empty segment is rejected here, because CleanupOtpString would throw on
            // it.
            if (string.IsNullOrEmpty(segment))
            {
                return null;
            }

            if (_ocrDataTable == null)
            {
                _emaLogger.Trace("OCR data table is null.");
                return null;
            }

            // The check and the read share one lock, so the timer cannot remove the entry between
            // them.
            lock (_ocrDataTable)
            {
                var otpString = CleanupOtpString(segment);

                if (!GetDataByKey(otpString))
                {
                    _emaLogger.Trace("OTP " + otpString + " not found in OCR data table.");
                    return null;
                }

                ocrData = (OcrStartData)_ocrDataTable[otpString];
                _emaLogger.Trace("OTP " + otpString + " found in OCR data table.");
            }

            return ocrData;
        }

        /// <summary>
        /// Format OTP string.
        /// </summary>
        /// <param name="segment">URL Segment.</param>
        /// <returns>Formatted OTP string.</returns>
        private static string CleanupOtpString(string segment)
        {
            // Drops the last four characters without checking them; a string shorter than four
            // characters makes Remove throw ArgumentOutOfRangeException.
            segment = segment.Remove(segment.Length - ".iso".Length);
            // Then strips any leading slashes, e.g. '/ab12.iso' becomes '/ab12' and then 'ab12'.
            segment = segment.TrimStart('/');
            return segment;
        }

        /// <summary>
        /// Process HTTP method HEAD.
        /// </summary>
        /// <param name="contextWrapper">HTTP context.</param>
        private void ProcessHttpMethodHead(IHttpListenerContextWrapper contextWrapper)
        {
            _emaLogger.Trace("ProcessHttpMethodHead received method " + contextWrapper.GetHttpMethod());

            // Closing sends the status, length and content type set in MapOtpToExistingSession,
            // with no body.
            contextWrapper.Close();
        }

        /// <summary>
        /// Process HTTP method GET.
        /// </summary>
        /// <param name="contextWrapper">HTTP context.</param>
        /// <param name="isoPath">ISO path.</param>
        /// <param name="iso">ISO name.</param>
        private void ProcessHttpMethodGet(IHttpListenerContextWrapper contextWrapper, string isoPath, string iso)
        {
            _emaLogger.Trace("ProcessHttpMethodGet received method " + contextWrapper.GetHttpMethod());

            // Writing and finishing the response body are left to the wrapper; the boot option is
            // passed as the ISO name.
            contextWrapper.WriteGetResponseToFile(isoPath, iso);
        }

        /// <summary>
        /// Timer event for removing entry from OCR data table.
        /// </summary>
        /// <param name="sender">Signal sender.</param>
        /// <param name="e">Elapsed event.</param>
        private void CleanupOcrDataTable(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread. Restarting only after the purge keeps the one-shot timer
            // firing about every ten minutes.
            RemoveEntryFromOcrDataTable();
            _timer.Start();
        }

        /// <summary>
        /// Remove entry from OCR data table based on the difference between the timestamp and the current datetime.
        /// </summary>
        private void RemoveEntryFromOcrDataTable()
        {
            _emaLogger.Trace("Removing entries from OCR data table.");

            lock (_ocrDataTable)
            {
                // Expired keys are first copied into a list, because removing from a Hashtable
                // while enumerating it throws InvalidOperationException.
                foreach (var itemToBeRemoved in _ocrDataTable.Cast<DictionaryEntry>()
                             .Select(entry => new { entry, ocrData = (OcrStartData)entry.Value })
                             .Where(e => !IsTimestampWithinThreshold(e.ocrData.Timestamp))
                             .Select(e => e.entry.Key.ToString()).ToList())
                {
                    _emaLogger.Trace("Removing OTP " + itemToBeRemoved + " from OCR data table.");
                    _ocrDataTable.Remove(itemToBeRemoved);
                }
            }
        }

        /// <summary>
        /// Determines if a timestamp is within interval.
        /// </summary>
        /// <param name="time">Timestamp.</param>
        /// <returns><see langword="true"/> if within interval; otherwise, <see langword="false"/>.</returns>
        private bool IsTimestampWithinThreshold(DateTime time)
        {
            // Anything strictly under ten minutes old counts as current. A timestamp ahead of now
            // gives a negative difference and also counts as current.
            var isWithinInterval = _timeProvider.UtcNow().Subtract(time).TotalMilliseconds < Interval10MinInMilliseconds;

            _emaLogger.Trace("Timestamp is " + (!isWithinInterval ? "not " : "") +
                             "withing interval.");

            return isWithinInterval;
        }

        /// <summary>
        /// Check if ISO exists in the specified path.
        /// </summary>
        /// <param name="tenantId">TenantId.</param>
        /// <param name="iso">ISO name.</param>
        /// <returns>Path to ISO.</returns>
        private string IsoExists(Guid tenantId, string iso)
        {
            // Waits for GetServerSettingsAsync to finish on every call before reading the images
            // root directory.
            _manageabilityServerSettings.GetServerSettingsAsync().Wait();

            // The path is built as images root, then tenant GUID, then boot option. An empty
            // string return means the file was not found, which MapOtpToExistingSession turns into
            // 404.
            var isoPath = Path.Combine(_manageabilityServerSettings.UsbrImagesRootDirectory,
                                                  tenantId.ToString(),
                                                  iso);

            if (_fileSystemUtils.FileExists(isoPath))
            {
                _emaLogger.Trace("ISO " + iso + " exists.");
                return isoPath;
            }

            _emaLogger.Trace("ISO " + iso + " does not exist.");
            return string.Empty;
        }

        private void RecordDbAuditLog(LogEventAction eventAction, string eventMessage)
        {
            // Audit failures are traced and swallowed so the request carries on; start and end
            // times are both taken as the current time.
            try
            {
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.RecoveryServer,
                    Action = eventAction,
                    ResourceType = LogResourceType.ONE_CLICK_RECOVERY,
                    ResourceId = DBCore.ServerId.ToString(),
                    ResourceName = "One Click Recovery",
                    Event = eventMessage,
                    ExecutionStartTimeUtc = _timeProvider.UtcNow(),
                    ExecutionEndTimeUtc = _timeProvider.UtcNow()
                });
            }
            catch (Exception ex)
            {
                _emaLogger.Trace(
                    $"{LogEventSource.RecoveryServer}: Audit log could not be recorded into the database during server {eventAction}.",
                    EventSeverity.Information, string.Empty, string.Empty, ex, StackTraceFrame.Index2);
            }
        }

        #endregion
    }
}
