/*
 * Watches one accepted TLS connection and force-closes it once the idle timeout passes.
 * StartChecking records the client and a start time, then runs a background loop that wakes every
 * five seconds and compares the elapsed time with the configured timeout. On expiry the loop
 * closes the stream and TCP client, writes an audit entry and ends. Dispose stops the loop through
 * the shared cancellation source, and WaitForCheckingTask lets the owner wait for the loop to
 * finish.
 */
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.ServerSettings;
using static MeshServersCommon.SoftwareManager;
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace MeshServersCommon.code.DoSMitigation
{
    public sealed class IdleTimeoutChecker : IIdleTimeoutChecker, IDisposable
    {
        /// <summary>
        /// Wake-up interval of the background loop, so a timeout is noticed up to five seconds
        /// late.
        /// </summary>
        private const int CheckingPeriodInMilliSeconds = 5 * 1000;
        /// <summary>
        /// Signals the loop to stop. It belongs to this instance, so one checker serves one
        /// connection.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private readonly IdleTimeoutCheckingSettings _settings;
        private readonly ITimeProvider _timeProvider;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Stays null when checking is disabled, because StartChecking returns before setting it.
        /// </summary>
        public IdleTimeoutTrackingInfo IdleTrackingInfo { get; private set; }
        private Task _task;

        public IdleTimeoutChecker(ITimeProvider timeProvider, IEmaAuditLogger emaAuditLogger, IdleTimeoutCheckingSettings settings)
        {
            _timeProvider = timeProvider;
            _emaAuditLogger = emaAuditLogger;
            _settings = settings;
        }

        /// <summary>
        /// Does nothing when checking is disabled, so no task runs and WaitForCheckingTask returns
        /// at once.
        /// </summary>
        public void StartChecking(string ip, SslStream stream, TcpClient client)
        {
            if (!_settings.IsCheckingEnabled)
            {
                return;
            }

            IdleTrackingInfo = new IdleTimeoutTrackingInfo(ip, _timeProvider.UtcNow(), stream, client);
            var cancellationToken = _cancellationTokenSource.Token;
            _task = Task.Run(() =>
            {
                do
                {
                    // WaitOne returns true only when cancellation is signalled, which ends the
                    // loop; a false return means the five seconds simply elapsed.
                    if (cancellationToken.WaitHandle.WaitOne(CheckingPeriodInMilliSeconds))
                    {
                        break;
                    }

                    // Elapsed time is measured from the call to StartChecking, since StartTime is
                    // set once. With a 30000 ms timeout, the checks at about 5 to 30 s pass
                    // because 30000 is not greater than 30000, and the connection closes at the
                    // check near 35 s.
                    var ts = _timeProvider.UtcNow()
                        .Subtract(IdleTrackingInfo.StartTime)
                        .TotalMilliseconds;
                    if (ts > _settings.TimeoutDurationInMilliSeconds)
                    {
                        // The connection is closed first, so the client is cut off even if the
                        // audit write throws.
                        StopConnection();

                        _emaAuditLogger.BatchLogAudit(new EmaAuditLogEntry()
                        {
                            Source = _settings.DosEventSource,
                            Action = _settings.DosEventAction,
                            ResourceName = _settings.DosResourceName.ToString(),
                            ResourceType = MeshDatabase.LogResourceType.PORT,
                            CallerIpAddress = IdleTrackingInfo.ClientIp
                        }, _settings.TargetPort);

                        MeshLogger.Trace(
                            string.Format("This connection for {0} is closed due to idle timeout on port {1}.", IdleTrackingInfo.ClientIp, _settings.TargetPort),
                            EventSeverity.Information);
                        break;
                    }

                } while (!cancellationToken.IsCancellationRequested);

                MeshLogger.Trace(
                    string.Format("Idle checking task for {0} is finished on port {1}.", IdleTrackingInfo.ClientIp, _settings.TargetPort),
                    EventSeverity.Information);
            }, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Blocks until the loop ends and returns at once if no task was started. If the token is
        /// cancelled, the wait ends with OperationCanceledException.
        /// </summary>
        public void WaitForCheckingTask()
        {
            _task?.Wait(_cancellationTokenSource.Token);
        }

        /// <summary>
        /// Cancellation is requested only when checking was enabled, because only then can a loop
        /// be running. The token source is disposed either way, and failures are traced rather than
        /// thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_settings.IsCheckingEnabled)
                {
                    _cancellationTokenSource.Cancel();
                }

                _cancellationTokenSource.Dispose();
            }
            catch (Exception e)
            {
                MeshLogger.Trace(
                    string.Format("Failed to Dispose on port {0} with {1}", _settings.TargetPort, e),
                    EventSeverity.Error);
            }
        }

        /// <summary>
        /// Closes the TLS stream before the TCP client; either may be null. A close failure is
        /// traced rather than thrown, so the audit entry is still written.
        /// </summary>
        private void StopConnection()
        {
            try
            {
                IdleTrackingInfo.ClientStream?.Close();
                IdleTrackingInfo.Client?.Close();
            }
            catch (Exception ex)
            {
                MeshLogger.Trace(
                    string.Format("Failed to stop connection on port {0} with {1}", _settings.TargetPort, ex),
                    EventSeverity.Error);
            }
        }
    }
}
