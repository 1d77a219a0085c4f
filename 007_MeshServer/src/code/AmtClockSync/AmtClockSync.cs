/*
 * Periodically syncs the Intel AMT clocks of queued endpoints to the server's UTC time. Ids go
 * into QueueHash, which keeps one pending entry per key. A one-minute timer started by
 * StartBatchSyncClocks drains up to ten ids per tick. For each id the code loads the AMT setup
 * record and opens a MiniRouter. It then reaches the device through a WS-Management client on the
 * loopback address and pushes the current time through AMT_TimeSynchronizationService. Failures
 * are logged per endpoint, and any router that was created is stopped and disposed.
 */
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.code.MiniRouter;
using static MeshServersCommon.SoftwareManager;
using System;
using System.Collections;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Timers;

namespace MeshServer.code.AmtClockSync
{
    public interface IAmtClockSync
    {
        void StartBatchSyncClocks();
        void StopBatchSyncClocks();
    }

    /// <summary>
    /// Thread-safe FIFO of endpoint ids that refuses to enqueue a key that is already pending. The
    /// hashtable mirrors the queue contents, so a membership check needs no scan, and all access
    /// goes through _myLock.
    /// </summary>
    public sealed class QueueHash
    {
        private readonly Queue _queue = new Queue();
        private readonly Hashtable _hashTable = new Hashtable();
        private readonly object _myLock = new object();

        /// <summary>
        /// Shared process-wide instance; the AmtClockSync constructor still accepts any QueueHash,
        /// so the caller chooses which queue is drained.
        /// </summary>
        public static readonly QueueHash Instance = new QueueHash();

        public void QueueEntry(byte[] endPointId)
        {
            lock (_myLock)
            {
                // A key already waiting is ignored, so the same key queued twice before being
                // drained is synced once. Queue and hashtable are updated together under the lock
                // so they stay in step.
                if (_hashTable.ContainsKey(endPointId))
                {
                    return;
                }

                _queue.Enqueue(endPointId);
                _hashTable.Add(endPointId, 0);
            }
        }

        public bool TryDequeue(out byte[] endPointId)
        {
            endPointId = null;
            
            lock (_myLock)
            {
                if (_queue.Count == 0)
                {
                    return false;
                }

                // Removing the key on dequeue lets the same id be queued again while its sync is
                // still running.
                endPointId = (byte[])_queue.Dequeue();
                _hashTable.Remove(endPointId);
            }

            return true;
        }

        /// <summary>
        /// Only a snapshot: the count can change as soon as the lock is released, which is why
        /// ProcessEndpointsBatch still checks the result of TryDequeue.
        /// </summary>
        public int Count()
        {
            lock (_myLock)
            {
                return _queue.Count;
            }
        }
    }   

    public class AmtClockSync : IAmtClockSync
    {
        private System.Timers.Timer _amtClockSyncTimer;
        private readonly QueueHash _endPoints;
        private readonly IEndpointAmtSetupRepository _endpointAmtSetupRepository;
        private readonly byte[] _certificateRevocationList;
        private readonly X509Certificate2 _swarmServerCert;
        private readonly X509Certificate2 _emaRootCert;
        private readonly Hashtable _swarmServers;
        private const uint _intervalOneMinuteInMilliseconds = 60000;
        /// <summary>
        /// One tick per minute with at most ten endpoints each, so a backlog of 25 ids takes three
        /// ticks (10, 10, then 5).
        /// </summary>
        private const int _endpointsPerBatch = 10;

        public AmtClockSync(QueueHash endPoints, IEndpointAmtSetupRepository endpointAmtSetupRepository, X509Certificate2 swarmServerCert,
             X509Certificate2 emaRootCert, byte[] certificateRevocationList)
        {
            _endPoints = endPoints;
            _endpointAmtSetupRepository = endpointAmtSetupRepository;
            _swarmServerCert = swarmServerCert;
            _emaRootCert = emaRootCert;
            _certificateRevocationList = certificateRevocationList;
            // The manageability server list is read once here and handed to every MiniRouter this
            // instance creates.
            MeshSettings.GetSettingsForAutoScaling("ManageabilityServer", false, out _swarmServers);
        }

        public void StartBatchSyncClocks()
        {
            // A second start only resumes the existing timer, so the Elapsed handler is never
            // attached twice.
            if(_amtClockSyncTimer != null)
            {
                _amtClockSyncTimer.Start();
                return;
            }
            _amtClockSyncTimer = new System.Timers.Timer();
            _amtClockSyncTimer.Interval = _intervalOneMinuteInMilliseconds;
            _amtClockSyncTimer.Elapsed += EndPointSyncClock;
            _amtClockSyncTimer.Enabled = true;
        }

        public void StopBatchSyncClocks()
        {
            // Requires StartBatchSyncClocks to have run first, since the timer is only created
            // there; Stop keeps the timer, so a later start resumes it.
            _amtClockSyncTimer.Stop();
        }

        /// <summary>
        /// Timer callback; EndPointAmtTimeSync catches its own exceptions, so per-endpoint failures
        /// do not surface here.
        /// </summary>
        private async void EndPointSyncClock(object sender, ElapsedEventArgs e)
        {
            await ProcessEndpointsBatch();
        }

        private async System.Threading.Tasks.Task ProcessEndpointsBatch()
        {
            byte[] endPointId = null;
            // Endpoints are handled one after another: each sync runs on a thread-pool task and is
            // awaited before the next id is dequeued. The loop ends after ten ids or when the
            // queue is empty.
            for (int i = 0; i < _endpointsPerBatch && _endPoints.Count() > 0; i++)
            {
                if (_endPoints.TryDequeue(out endPointId))
                {
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        EndPointAmtTimeSync(endPointId, _swarmServerCert, _emaRootCert, _swarmServers, _certificateRevocationList);
                    });
                }
            }
        }

        private void EndPointAmtTimeSync(
            byte[] binaryEndPointId,
            X509Certificate2 swarmServerCert,
            X509Certificate2 emaRootCert,
            Hashtable swarmServers,
            byte[] certificateRevocationList)
        {
            var miniRouter = default(IMiniRouter);
            try
            {
                var endpointReadOnlyRepository = new EndpointRepository();

                // Without a setup record there are no AMT credentials, so the endpoint is skipped
                // without logging.
                var setupRecord = _endpointAmtSetupRepository.GetAmtSetupRecord(binaryEndPointId, null);
                if (setupRecord == null)
                {
                    return;
                }

                bool isCiraConnected = endpointReadOnlyRepository.IsCiraConnected(binaryEndPointId);
                // CIRA-connected endpoints use port 16992 and the others use 16993; the negated
                // flag is also passed to the WS-Man client below.
                var ciraPort = isCiraConnected ? 16992 : 16993;

                miniRouter = new MiniRouter(
                    binaryEndPointId,
                    ciraPort,
                    setupRecord.Username,
                    setupRecord.UserId,
                    false,
                    CentralServer.Server.ServerSettings.RoutingKey,
                    swarmServers,
                    swarmServerCert,
                    emaRootCert,
                    certificateRevocationList);
                // Zero is treated as a failed start. Any other value is used below as the port
                // argument of the WS-Man client, next to the loopback address.
                var status = miniRouter.Start();
                if (status == 0)
                {
                    throw new InvalidOperationException("Unable to start MiniRouter");
                }

                var client = new DotNetWSManClient("127.0.0.1", status, ciraPort, setupRecord.Credentials.UserName, 
                    setupRecord.Credentials.Password, !isCiraConnected, false, null, swarmServerCert, null,
                    binaryEndPointId);

                var tsService = new AMT_TimeSynchronizationService(client);

                // Captured once before the device calls, so both time arguments of
                // SetHighAccuracyTimeSynch carry the same server instant.
                var currentMemoryClock = ManageabilityStack.Utils.DateToClock(DateTime.UtcNow);
                
                uint initialTimeSyncLowAccuracy;
                // The value read from the device is passed back unchanged as the first argument of
                // the set call.
                tsService.GetLowAccuracyTimeSynch(out initialTimeSyncLowAccuracy);

                tsService.SetHighAccuracyTimeSynch(initialTimeSyncLowAccuracy, currentMemoryClock, currentMemoryClock);

            }
            catch (Exception ex)
            {
                // Failures are only logged and the id is not requeued, so it is synced again only
                // if it is queued anew.
                MeshLogger.Trace("Failed (EndPointAmtTimeSync) Amt Clock Sync for EndPoint: " +
                                 ManageabilityStack.Utils.BytesToHex(binaryEndPointId) + ". Error: " + ex.Message, EventSeverity.Error);
            }
            finally
            {
                // Runs on success and failure alike, releasing the router even when Start returned
                // zero or a later WS-Man call threw.
                if (miniRouter != null)
                {
                    miniRouter.Stop();
                    ((IDisposable)miniRouter).Dispose();
                }
            }
        }
    }
};
