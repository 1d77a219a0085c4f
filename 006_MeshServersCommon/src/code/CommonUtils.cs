/*
 * Gathers shared server helpers: bit-string and IPv4 conversions, DNS and log formatting,
 * config-file backup, AES-GCM string and byte encryption, result types, a fan-in background-worker
 * pattern, and hex, hashing and validation utilities. AesGcmEncryption asks AesGcmKey for a key,
 * which reloads the matching server settings or certificate on every call, and EmaUtils builds its
 * password encryption on top of it. CustomBackgroundWorkerHandler keeps static maps from request
 * ids to worker ids and from worker ids to workers, routes each request to its worker, and drops
 * both entries when the worker raises its completion event or outlives the abandon interval.
 * Callers register a worker with AddWorker before AddWorkerRequest, and store each request's
 * details with SetRequestDetails before sending it, since processing reads them by request id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Crypto.Lib;
using MeshInterface;
using MeshServersCommon.code.ServerSettings;

namespace MeshServersCommon.code
{
    #region *** CommonUtils ***
    public static class CommonUtils
    {
        /// <summary>
        /// The receiver supplies T, the data contract type the serializer is built for. The JSON
        /// text is turned into UTF-16 bytes (Encoding.Unicode) for the stream, and the result is
        /// returned as object, so callers cast it again.
        /// </summary>
        public static object JSONDeserializeObject<T>(this T toDeserialize, string json)
        {
            var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(json)))
            {
                return (T)ser.ReadObject(stream);
            }
        }

        public static bool IsValidSubnetMask(string mask)
        {
            // isToFill turns true at the first '1' and filled at the first '0' after it; a '1'
            // once filled, or a '0' before any '1', ends the check with false.
            var isToFill = false;
            var filled = false;

            var boolValidMask = false;
            var corretMaskLength = 32;

            //subnetmask length == 32
            if (mask.Length != corretMaskLength)
            {
                return false;
            }

            var maskDigits = mask;
            foreach (var maskDigit in maskDigits)
            {
                if (maskDigit == '1')
                {
                    //subnetmask contains invalid value
                    if (filled)
                    {
                        return false;
                    }

                    isToFill = true;
                }
                else if (maskDigit == '0')
                {
                    //subnetmask conteins invalid value
                    if (!isToFill)
                    {
                        return false;
                    }

                    filled = true;
                }
                else
                {
                    //subnetmask does not contains 0 or 1
                    return false;
                }
            }

            boolValidMask = true;

            return boolValidMask;
        }

        /// <summary>
        /// Writes each byte as 8 binary digits, most significant first, left-padded with zeros:
        /// {255, 10} becomes "1111111100001010". An empty array gives an empty string.
        /// </summary>
        public static string GetBinaryStringFromByteArray(byte[] input)
        {
            var bytePadding = 8;
            var fillChar = '0';
            const int fromBase = 2;
            var mystns = new StringBuilder();

            foreach (var b in input)
            {
                var a = Convert.ToString(b, fromBase).PadLeft(bytePadding, fillChar);
                mystns.Append(a);
            }

            return mystns.ToString();
        }

        public static uint IPv4AddressToUint(string addr)
        {
            IPAddress ip;

            if (!IPAddress.TryParse(addr, out ip))
            {
                return 0;
            }

            return (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ip.GetAddressBytes(), 0));
        }

        public static string UIntToIPv4Address(uint addr)
        {
            return new IPAddress((long)(uint)IPAddress.NetworkToHostOrder((int)addr)).ToString();
        }

        /// <summary>
        /// Get computername with Dns look up. return null if can not find.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>        
        public static string DnsLookupIP(string ipAddress)
        {
            // A null result means the text did not parse as an IP address; otherwise the host name
            // comes from a reverse lookup through Dns.GetHostEntry.
            string strHostName = null;
            IPAddress ip;
            if (IPAddress.TryParse(ipAddress, out ip))
            {
                strHostName = Dns.GetHostEntry(ip).HostName;
            }

            return strHostName;
        }

        public static string DnsLookupIP(uint ipAddress)
        {
            return DnsLookupIP(UIntToIPv4Address(ipAddress));
        }

        /// <summary>
        /// Builds a short tag for log lines in the form "(name,id)". A null computer name gives an
        /// empty name and a null endpoint id an empty id, so both null give "(,)".
        /// </summary>
        public static string GetEndpointStringForLogging(string ComputerName, byte[] endpointId = null)
        {
            string tempEndpointId = string.Empty;
            if (endpointId != null)
            {
                // EndpointId is larger than 8, so taking part of it for display.
                tempEndpointId = MeshUtils.BytesToHex(endpointId).Substring(0, 8);
            }

            return string.Format("({0},{1})", ComputerName ?? string.Empty, tempEndpointId);
        }

        /// <summary>
        /// Both protocol getters pass straight through to MeshUtils, forwarding the
        /// internal-servers flag unchanged.
        /// </summary>
        public static System.Net.SecurityProtocolType GetSupportedSecurityProtocolType(bool forInternalServers = false)
        {
            return MeshUtils.GetSupportedSecurityProtocolType(forInternalServers);
        }

        public static System.Security.Authentication.SslProtocols GetSupportedSslProtocolType(bool forInternalServers = false)
        {
            return MeshUtils.GetSupportedSslProtocolType(forInternalServers);
        }

        /// <summary>
        /// Backs up an existing config file by moving it, so nothing is left at the original path,
        /// into rootPath. The new name is fileCheck plus ".orig." and a local-time stamp formatted
        /// yyyy-MM-dd_hh-mm-ss, where hh is a 12-hour hour. Returns the backup path, or null when
        /// configFile is null or does not exist, in which case nothing is moved.
        /// </summary>
        public static string ConfigFileCheck(string rootPath, string configFile, string fileCheck)
        {
            if (configFile == null || !File.Exists(configFile))
            {
                return null;
            }

            // Move the existing config file to a time-stamped backup file
            string backupFileName = $"{fileCheck}.orig.{DateTime.Now:yyyy-MM-dd_hh-mm-ss}";
            var backupConfigFile = Path.Combine(rootPath, backupFileName);
            File.Move(configFile, backupConfigFile);

            return backupConfigFile;
        }

        private static RNGCryptoServiceProvider CryptoRandom = new RNGCryptoServiceProvider();
    }
    #endregion

    #region *** AesGcmEncryption ***
    /// <summary>
    /// The string overloads fetch the key from AesGcmKey and wrap the byte overloads: UTF-8 then
    /// Base64 on the way out, Base64 then UTF-8 on the way back. The byte overloads build a new
    /// Crypto.Lib AuthenticatedAESCryptoHelper on each call. Every overload returns null when the
    /// key is null or empty or when the helper reports failure.
    /// </summary>
    public sealed class AesGcmEncryption : IAesGcmEncryption
    {
        public string Encrypt(string plainText, AesGcmKey.Key keyType = AesGcmKey.Key.gcmkey, X509Certificate2 encryptCert = null)
        {
            var key = AesGcmKey.Get(keyType, encryptCert);
            // An empty key also covers AesGcmKey's default branch, which returns String.Empty.
            if (String.IsNullOrEmpty(key))
            {
                return null;
            }

            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            var encrypted = Encrypt(plainTextBytes, key);
            if (encrypted != null)
            {
                return Convert.ToBase64String(encrypted);
            }

            return null;
        }

        /// <summary>
        /// Despite its name, plainText is the Base64 text that Encrypt produced. Text that is not
        /// Base64 makes Convert.FromBase64String throw FormatException rather than return null.
        /// </summary>
        public string Decrypt(string plainText, AesGcmKey.Key keyType = AesGcmKey.Key.gcmkey, X509Certificate2 encryptCert = null)
        {
            var key = AesGcmKey.Get(keyType, encryptCert);
            if (String.IsNullOrEmpty(key))
            {
                return null;
            }

            var plainTextBytes = Convert.FromBase64String(plainText);
            var decrypted = Decrypt(plainTextBytes, key);
            if (decrypted != null)
            {
                return Encoding.UTF8.GetString(decrypted);
            }
            return null;
        }

        public byte[] Encrypt(byte[] plainText, string key)
        {
            if (String.IsNullOrEmpty(key))
            {
                return null;
            }

            IAuthenticatedAESCryptoHelper aesHelper = new AuthenticatedAESCryptoHelper();
            aesHelper.InitializeAESEncryption(key);
            // The helper reports through OperationResult: Result is cast to byte[] only when
            // Success is true.
            global::Crypto.Lib.OperationResult ret = aesHelper.AESEncrypt(plainText, null);
            if (ret.Success)
            {
                return (byte[])ret.Result;
            }

            return null;
        }

        public byte[] Decrypt(byte[] plainText, string key)
        {
            IAuthenticatedAESCryptoHelper aesHelper = new AuthenticatedAESCryptoHelper();
            if (String.IsNullOrEmpty(key))
            {
                return null;
            }

            aesHelper.InitializeAESEncryption(key);
            global::Crypto.Lib.OperationResult ret = aesHelper.AESDecrypt(plainText, null);
            if (ret.Success)
            {
                return (byte[])ret.Result;
            }

            return null;
        }
    }
    #endregion

    #region *** AesGcmKey ***
    /// <summary>
    /// Maps each key kind to where its key is kept. Nothing is cached: each call builds and loads a
    /// new settings object or reads the certificate again, so a changed setting is picked up on the
    /// next call.
    /// </summary>
    public static class AesGcmKey
    {
        public enum Key
        {
            gcmkey,
            gcmkey_master,
            gcmkey_mfa
        }

        public static string Get(Key keyType = Key.gcmkey, X509Certificate2 encryptCert = null)
        {
            switch (keyType)
            {
                case Key.gcmkey_master:
                    {
                        // Without a caller-supplied certificate, the master key is read with the
                        // certificate found under that name in the machine store; cert.cert is the
                        // certificate inside the lookup result.
                        if (encryptCert == null)
                        {
                            var cert = CertificateOperations.GetCertificateFromMachineStore("MeshSettingsCertificate");
                            return MeshSettings.GetMasterKey(cert.cert);
                        }
                        else
                        {
                            return MeshSettings.GetMasterKey(encryptCert);
                        }
                    }
                case Key.gcmkey_mfa:
                    {
                        var serverSetting = new WebServerSettings();
                        serverSetting.GetServerSettings(true);
                        return serverSetting.MfaGcmKey;
                    }
                case Key.gcmkey:
                    {
                        var serverSetting = new ManageabilityServerSettings();
                        serverSetting.GetServerSettings();
                        return serverSetting.GcmKey;
                    }
                // Reached only by an enum value outside the three names. The empty string makes
                // the encryption methods return null.
                default:
                    return String.Empty;
            }
        }
    }
    #endregion

    #region *** OperationResult ***
    [Obsolete("Derive a type of TypedOperationResult with the desired result and code types")]
    public class OperationResult
    {
        #region *** Public Properties ***
        public virtual bool Success { get; set; }
        public object Result { get; set; }
        public string Message { get; set; }
        #endregion
    }

    public class TypedOperationResult<TRes, TCode> : OperationResult where TRes : class where TCode : Enum
    {
        #region *** Public Properties ***
        /// <summary>
        /// This Result hides the base object-typed Result instead of overriding it, so the two are
        /// separate properties. Code holding the instance as OperationResult reads and writes the
        /// base one; code holding the typed class reads and writes this one.
        /// </summary>
        public virtual TRes Result { get; set; }
        public virtual TCode ResultCode { get; set; }
        #endregion
    }

    public class DbOperationResult<T> : TypedOperationResult<T, DbReturn> where T : class
    {
        #region *** Public Properties ***
        /// <summary>
        /// Success comes only from ResultCode: every code except Error and Nothing (no row found) counts as
        /// success. The setter is inherited from the base, so assigning Success never changes what
        /// this getter returns.
        /// </summary>
        public override bool Success
        {
            get => ResultCode != DbReturn.Error && ResultCode != DbReturn.Nothing;
        }
        public override T Result { get; set; }
        public override DbReturn ResultCode { get; set; }
        #endregion
    }
    #endregion

    #region *** CustomBackgroundWorker ***
    /// <summary>
    /// Collects the results of a fixed number of requests handled in parallel. Initialize sets the
    /// expected count and the two callbacks. Each ProcessItem call runs the item callback on the
    /// thread pool and stores its result under the request id. The call that brings the stored
    /// count up to the expected count runs the completion callback over all stored results and
    /// raises OnProcessingComplete once.
    /// </summary>
    public class CustomBackgroundWorker : ICustomBackgroundWorker
    {
        public Guid WorkerId { get; private set; }

        private object _padlock = new object();

        private bool _processingComplete;
        private int _itemCount;
        private Dictionary<string, object> _requestDetails;
        private Dictionary<string, OperationResult> _items;
        private Func<object, object, OperationResult> _processItem;
        private Func<object, OperationResult> _processCompletedItems;
        private DateTime _createdOn;

        /// <summary>
        /// Must run before any other member. It also creates fresh result and request-detail maps
        /// and stamps the UTC creation time that the handler's watcher uses to age the worker. With
        /// itemCount 0 the count check never matches, because at least one result is stored before
        /// the check, so completion never fires.
        /// </summary>
        public void Initialize(
            Guid workerId,
            int itemCount,
            Func<object, object, OperationResult> processItemActivity,
            Func<object, OperationResult> processCompletedItemsActivity
        )
        {
            WorkerId = workerId;
            _itemCount = itemCount;
            _processItem = processItemActivity;
            _processCompletedItems = processCompletedItemsActivity;
            _items = new Dictionary<string, OperationResult>();
            _requestDetails = new Dictionary<string, object>();
            _createdOn = DateTime.UtcNow;
        }

        public event ProcessingCompleteHandler OnProcessingComplete;

        public Task<OperationResult> ProcessItem(string requestId, object item)
        {
            // Returns at once with a thread-pool task. When _processItem is null, nothing is
            // stored and the task yields an empty OperationResult.
            return Task.Run(() =>
            {
                var result = new OperationResult();

                if (_processItem != null)
                {
                    try
                    {
                        // The item callback receives the details that SetRequestDetails saved for
                        // this request id. A request id with no details throws
                        // KeyNotFoundException here, which the catch below turns into a logged
                        // message.
                        result = _processItem(_requestDetails[requestId], item);
                    }
                    catch (Exception ex)
                    {
                        // result is still the fresh OperationResult, so it carries Success false
                        // and only this message.
                        result.Message =
                            $"Error while executing CustomBackgroundWorker.ProcessItem._processItem() - Message: {ex.Message} StackTrace: {ex.StackTrace}";
                        MeshLogger.Log(MeshLogger.Message.Exception, result.Message);
                    }

                    lock (_padlock)
                    {
                        // Storing the result and checking the count share one lock, so exactly one
                        // caller sees the count reach _itemCount. A request id that is already
                        // stored makes Add throw ArgumentException, which faults the returned
                        // task.
                        _items.Add(requestId, result);

                        // Check if processing completed
                        if (!_processingComplete)
                        {
                            // This is the last worker that requested is processing
                            if (_items.Count == _itemCount)
                            {
                                if (_processCompletedItems != null)
                                {
                                    try
                                    {
                                        // The batch result replaces this item's result. The caller
                                        // whose item completed the batch therefore gets the
                                        // completion callback's result from its task, while
                                        // earlier callers got their own item results.
                                        result = _processCompletedItems(_items);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Here result still points at this item's result object,
                                        // the same object stored in _items, so marking it failed
                                        // also changes that stored entry.
                                        result.Success = false;
                                        result.Message =
                                            $"Error while executing CustomBackgroundWorker.ProcessItem._processCompletedItems() - Message: {ex.Message} StackTrace: {ex.StackTrace}";
                                        MeshLogger.Log(MeshLogger.Message.Exception, result.Message);
                                    }
                                }
                                else
                                {
                                    // With no completion callback, the batch is reported as failed
                                    // and whatever message the last item carried is logged.
                                    result.Success = false;
                                    MeshLogger.Log(MeshLogger.Message.Exception, result.Message);
                                }

                                // The flag stops any later ProcessItem call on this worker from
                                // running the completion step again.
                                _processingComplete = true;

                                // Return all processed items
                                result.Result = _items;

                                // The event is raised while _padlock is held. The handler's
                                // subscriber only queues its cleanup on another task, so it does
                                // not block here.
                                OnProcessingComplete?.Invoke(result);
                            }
                        }
                    }
                }

                return result;
            });
        }

        /// <summary>
        /// The first details stored for a request id win; later calls with the same id are ignored.
        /// </summary>
        public void SetRequestDetails(string requestId, object data)
        {
            lock (_padlock)
            {
                if (!_requestDetails.ContainsKey(requestId))
                {
                    _requestDetails.Add(requestId, data);
                }
            }
        }

        /// <summary>
        /// Read by the handler's watcher to decide when a worker is abandoned.
        /// </summary>
        public DateTime GetCreationDate()
        {
            return _createdOn;
        }
    }
    #endregion

    #region *** CustomBackgroundWorkerHandler ***
    /// <summary>
    /// Static registry that routes requests to workers and removes them once they finish or are
    /// abandoned. Changes to both maps are made under padlock.
    /// </summary>
    public static class CustomBackgroundWorkerHandler
    {
        private static bool _workerWatcherRunning;
        /// <summary>
        /// Serves both as the watcher's sleep between passes and as the age after which a worker is
        /// dropped.
        /// </summary>
        private static TimeSpan _waitBeforeAbandoningTaskInMinutes = TimeSpan.FromMinutes(5);
        private static object padlock = new object();

        // Requests
        private static Dictionary<string, Guid>
            _workerRequests; // KeyValuePair<requestId, workerId> - Keeps track of all worker requests

        // Workers
        private static Dictionary<Guid, ICustomBackgroundWorker>
            _backgroundWorkers; // KeyValuePair<workerId, backgroundWorker> - Stores all workers

        static CustomBackgroundWorkerHandler()
        {
            _backgroundWorkers = new Dictionary<Guid, ICustomBackgroundWorker>();
            _workerRequests = new Dictionary<string, Guid>();
        }

        public static bool IsRequestRegistered(string requestId)
        {
            lock (padlock)
            {
                return _workerRequests.ContainsKey(requestId);
            }
        }

        /// <summary>
        /// Takes a TimeSpan, not a count of minutes. The new value applies from the watcher's next
        /// sleep and age check.
        /// </summary>
        public static void SetWaitBeforeAbandoningTask(TimeSpan minutes)
        {
            _waitBeforeAbandoningTaskInMinutes = minutes;
        }

        /// <summary>
        /// The completion handler is subscribed before the duplicate check. A second worker passed
        /// with an id that is already registered is not stored, but its completion still runs the
        /// cleanup for its request ids.
        /// </summary>
        public static void AddWorker(ICustomBackgroundWorker worker, Guid workerId)
        {
            worker.OnProcessingComplete += OnWorkerProcessingComplete;

            lock (padlock)
            {
                if (!_backgroundWorkers.ContainsKey(workerId))
                {
                    _backgroundWorkers.Add(workerId, worker);
                }
            }
        }

        public static void AddWorkerRequest(string requestId, Guid workerId)
        {
            // Dictionary.Add throws ArgumentException when the request id is already registered.
            // The worker id is not checked; an unknown one makes SendRequestToWorker return false.
            // Call this after AddWorker, because the watcher started below stops as soon as it
            // finds no workers.
            lock (padlock)
            {
                // Add request workerId
                _workerRequests.Add(requestId, workerId);
            }

            ActivateWorkerWatcher();
        }


        /// <summary>
        /// True means the request was handed to its worker and processing started, not that it
        /// succeeded, because the ProcessItem task is not awaited. False means the request id is
        /// unknown or its worker is gone, for example after the watcher dropped it.
        /// </summary>
        public static async Task<bool> SendRequestToWorker(string requestId, object requestData)
        {
            return await Task.Run(() =>
            {
                lock (padlock)
                {
                    // Pass the request to the worker to execute
                    if (_workerRequests.ContainsKey(requestId) &&
                        _backgroundWorkers.ContainsKey(_workerRequests[requestId]))
                    {
                        _backgroundWorkers[_workerRequests[requestId]].ProcessItem(requestId, requestData);
                        return true;
                    }

                    return false;
                }
            });
        }

        /// <summary>
        /// Uses the first request id in the batch to find the worker id, so it relies on every id
        /// in the batch mapping to the same worker. It then removes each processed request id and
        /// the worker. A missing key, such as one the watcher already removed, throws inside the
        /// try and is only logged.
        /// </summary>
        private static void OnWorkerProcessingComplete(OperationResult result)
        {
            Task.Run(() =>
            {
                lock (padlock)
                {
                    try
                    {
                        // Finished processing - clean the request and worker from lists
                        var results = (Dictionary<string, OperationResult>)result.Result;
                        var workerId = _workerRequests[results.Keys.First()];
                        foreach (var requestId in results.Keys)
                        {
                            _workerRequests.Remove(requestId);
                        }

                        _backgroundWorkers.Remove(workerId);
                    }
                    catch (Exception ex)
                    {
                        var message =
                            $"Error while executing CustomBackgroundWorkerHandler.OnWorkerProcessingComplete() - Message: {ex.Message} StackTrace: {ex.StackTrace}";
                        MeshLogger.Log(MeshLogger.Message.Exception, message);
                    }
                }
            });
        }

        /// <summary>
        /// Starts one background loop when none is marked running. Each pass sleeps the abandon
        /// interval, then drops every worker whose age has reached it, along with the request ids
        /// that point to it. The loop ends when no workers remain and clears the running flag, so
        /// the next AddWorkerRequest starts it again. With the default 5 minutes, a worker created
        /// 2 minutes into a sleep is 3 minutes old at that check and survives. It is dropped at the
        /// next check, at 8 minutes old.
        /// </summary>
        private static void ActivateWorkerWatcher()
        {
            bool startingWorkerWatcher;
            lock (padlock)
            {
                startingWorkerWatcher = !_workerWatcherRunning;
            }

            if (startingWorkerWatcher)
            {
                Task.Run(() =>
                {
                    lock (padlock)
                    {
                        _workerWatcherRunning = true;
                    }

                    while (_backgroundWorkers.Count > 0)
                    {
                        // Wait some time before clearing worker requests
                        Thread.Sleep(_waitBeforeAbandoningTaskInMinutes);

                        lock (padlock)
                        {
                            try
                            {
                                // ToList copies the matches first, because removing from
                                // _backgroundWorkers while the Where enumeration is still running
                                // would throw.
                                var trackedWorkerIndexes = _backgroundWorkers.Where(w =>
                                    DateTime.UtcNow - w.Value.GetCreationDate() >= _waitBeforeAbandoningTaskInMinutes
                                ).ToList();

                                foreach (var worker in trackedWorkerIndexes)
                                {
                                    // The request ids are collected into a list before removal for
                                    // the same reason.
                                    var associatedWorkerRequests = _workerRequests
                                        .Where(r => r.Value == worker.Key)
                                        .Select(r => r.Key)
                                        .ToList();

                                    foreach (var requestId in associatedWorkerRequests)
                                    {
                                        _workerRequests.Remove(requestId);
                                    }


                                    _backgroundWorkers.Remove(worker.Key);
                                }
                            }

                            //catch any problem that may occur in the next part and log it
                            catch (Exception ex)
                            {
                                var message =
                                    $"Error while executing CustomBackgroundWorkerHandler.ActivateWorkerWatcher() - " +
                                    $"- Message: {ex.Message} StackTrace: {ex.StackTrace}.";
                                MeshLogger.Log(MeshLogger.Message.Exception, message);
                            }
                        }
                    }

                    lock (padlock)
                    {
                        _workerWatcherRunning = false;
                    }
                });
            }
        }
    }
    #endregion

    #region *** EmaUtils ***
    /// <summary>
    /// Instance helpers for endpoint ids, hex, hashing, user validation and result building, plus a
    /// pool of reusable BinaryWriters over MemoryStreams.
    /// </summary>
    public class EmaUtils : IEmaUtils
    {
        /// <summary>
        /// Length in characters of an endpoint id written as hex, two characters per byte.
        /// </summary>
        public const int EndpointIdSize = 64;

        // BinaryWriter recycle list - the WebServer is using MemoryStreams to write data on Server Managed Events
        private System.Collections.Concurrent.ConcurrentStack<BinaryWriter> BinaryWriterRecycleList;

        public EmaUtils()
        {
            this.BinaryWriterRecycleList = new System.Collections.Concurrent.ConcurrentStack<BinaryWriter>();
        }
        /// <summary>
        /// Serializes with BinaryFormatter, so every object in the graph must be marked
        /// serializable or Serialize throws. Null input returns null rather than an empty array.
        /// </summary>
        public byte[] CreateBinaryData(object data)
        {
            if (data == null)
            {
                return null;
            }

            using (var stream = new MemoryStream())
            {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(stream, data);

                return stream.ToArray();
            }
        }

        /// <summary>
        /// The length check runs before the regex, so only 64-character strings are tested against
        /// the hex pattern; null or empty returns false.
        /// </summary>
        public bool IsValidEndpointId(string endpointId)
        {
            if (string.IsNullOrEmpty(endpointId))
            {
                return false;
            }

            // Must be a 32 bytes hex string (64 characters) e.g.: 1AA6D33537728E16be22488d98f57f4cf65310efb22488d98f57f4cf65310efb
            if (endpointId.Length != EndpointIdSize)
            {
                return false;
            }

            // Must be a HEX, can contain upper and lower case letters
            return System.Text.RegularExpressions.Regex.IsMatch(endpointId, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        /// <summary>
        /// True for a provisioning record state whose AMT credentials may be handed out: Completed or
        /// PendingAgentPush, as AMTProvision gives them out.
        /// </summary>
        public static bool ValidateNode(short state)
        {
            return state == (short)MeshServersCommon.Manageability.AMT.Provision.AmtProvisioningKeyState.Completed
                || state == (short)MeshServersCommon.Manageability.AMT.Provision.AmtProvisioningKeyState.PendingAgentPush;
        }

        /// <summary>
        /// Reads hex pairs high nibble first, case-insensitively through ToUpper. For "1aF0": '1'
        /// gives 1, times 16 is 16; 'A' adds 10 for 26 (0x1A), which is stored; 'F' gives 240; '0'
        /// adds 0, giving { 0x1A, 0xF0 }. Any non-hex character returns null, an odd trailing
        /// nibble is dropped, and an empty string gives an empty array.
        /// </summary>
        public byte[] HexToByteArray(string hexString)
        {
            if (hexString == null)
            {
                return null;
            }

            hexString = hexString.ToUpper();
            bool nextIsLowNibble = true;
            byte b = 0;
            var ret = new System.Collections.ArrayList();
            foreach (var c in hexString)
            {
                if ((c >= '0') && (c <= '9'))
                {
                    b += (byte)(c - '0');
                }
                else if ((c >= 'A') && (c <= 'F'))
                {
                    b += (byte)((c - 'A') + 10);
                }
                else
                {
                    return null;
                }

                if (nextIsLowNibble)
                {
                    // At most 15 times 16 is 240, so the byte never overflows before the low
                    // nibble is added.
                    b *= 16;
                    nextIsLowNibble = false;
                }
                else
                {
                    ret.Add(b);
                    b = 0;
                    nextIsLowNibble = true;
                }
            }

            return (byte[])ret.ToArray(typeof(byte));
        }

        /// <summary>
        /// Writes two uppercase hex characters per byte, taken from the quotient and remainder by
        /// 16. For 0x1A (26), 26/16 = 1 and 26%16 = 10, giving "1A". A null array throws when its
        /// Length is read.
        /// </summary>
        public string ByteArrayToHex(byte[] hexByteArray)
        {
            char[] Digits = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };
            int i = 0, count = 0, length = hexByteArray.Length;
            char[] hexOut = new char[length * 2];
            while (i < length)
            {
                byte b = hexByteArray[i++];
                hexOut[count++] = Digits[b / 16];
                hexOut[count++] = Digits[b % 16];
            }

            return new string(hexOut, 0, hexOut.Length);
        }

        // For user management
        public string EncryptPassword(string value)
        {
            // Both password helpers use the default gcmkey from the manageability server settings
            // and return null when that key is missing.
            return new AesGcmEncryption().Encrypt(value);
        }

        // For user management
        public string DecryptPassword(string value)
        {
            return new AesGcmEncryption().Decrypt(value);
        }

        /// <summary>
        /// Reuses a pooled writer when one is available, taking the most recently returned writer
        /// first; otherwise it creates a new one. Writers should come back through
        /// RecycleBinaryWriter, which expects a MemoryStream as the base stream.
        /// </summary>
        public BinaryWriter GetBinaryWriter()
        {
            BinaryWriter binWriter;

            if (BinaryWriterRecycleList.TryPop(out binWriter))
            {
                return binWriter;
            }
            else
            {
                // Allocate 32K data for this stream and initialize the encoding to UTF8
                return new System.IO.BinaryWriter(new MemoryStream(32000), System.Text.Encoding.UTF8);
            }
        }

        public void RecycleBinaryWriter(BinaryWriter binWriter)
        {
            ((System.IO.MemoryStream)binWriter.BaseStream).SetLength(0); // Reset the size to zero
            // SetLength(0) also moves Position back to 0 while keeping the buffer's capacity, so
            // the next user writes from the start without reallocating.
            BinaryWriterRecycleList.Push(binWriter); // Put this back on the recycle list
        }

        /// <summary>
        /// Hashes the desired user string into SHA384, sent to webserver.js
        /// </summary>
        /// <param name="value"></param>
        /// <returns>Hashed value in hexadecimal</returns>
        public string StrToHexSHA384(string value)
        {
            // The input is lowercased with the current culture before hashing, so strings that
            // differ only in case give the same hash. The 48-byte digest comes back as 96
            // uppercase hex characters. Any exception, including one from a null value, is logged
            // and yields null.
            string result = null;

            try
            {
                using (System.Security.Cryptography.SHA384 sha2 = System.Security.Cryptography.SHA384.Create())
                {

                    Encoding enc = Encoding.UTF8;
                    byte[] hashBytes = sha2.ComputeHash(enc.GetBytes(value.ToLower()));

                    result = ByteArrayToHex(hashBytes);
                }
            }
            catch (Exception ex)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, ex);
            }

            return result;
        }

        /// <summary>
        /// Replaces a piece of the desired string starting at startTextToBeReplaced until endTextToBeReplaced
        /// for a href="#auditLogModal2357bb08a5004e499f39f76fd5bc1934" href="#desire"
        /// </summary>
        /// <param name="startTextToBeReplaced">Text that defines the start of the text to be replaced</param>
        /// <param name="endTextToBeReplaced">Text that defines the end of the text to be replaced</param>
        /// <param name="originalText"></param>
        /// <param name="targetText">Text that replaces the result string</param>
        /// <returns>String with the targetText</returns>
        public string ReplaceString(string startTextToBeReplaced, string endTextToBeReplaced, string originalText, string targetText)
        {
            // Replaces the first span from the start marker through the end marker, both included,
            // with targetText. The end search starts at the start marker's index, not after it.
            // Example: "a<x>b</x>c" with "<x>" and "</x>" gives begin 1 and end 5, removes 5 - 1 +
            // 4 = 8 characters to leave "ac", then inserts "Y" at 1 for "aYc". Empty text, an
            // empty marker, or a marker that is not found returns the original unchanged.
            if (string.IsNullOrEmpty(originalText))
            {
                return originalText;
            }


            if (string.IsNullOrEmpty(startTextToBeReplaced))
            {
                return originalText;
            }

            if (string.IsNullOrEmpty(endTextToBeReplaced))
            {
                return originalText;
            }

            var beginIndex = originalText.IndexOf(startTextToBeReplaced, StringComparison.InvariantCulture);
            if (beginIndex < 0)
            {
                return originalText;
            }

            var endIndex = originalText.IndexOf(endTextToBeReplaced, beginIndex, StringComparison.InvariantCulture);
            if (endIndex < 0)
            {
                return originalText;
            }

            var removeText = originalText.Remove(beginIndex, endIndex - beginIndex + endTextToBeReplaced.Length);
            return removeText.Insert(beginIndex, targetText);
        }

        // Encapsulates logging exception code. Enables complete solution of logging without modifying big set of lines of code.
        public DbOperationResult<T> HandleExceptionWithLogger<T>(string message) where T : class
        {
            // The Error code is what makes Success false; the result is logged before it is
            // returned.
            DbOperationResult<T> ret = new DbOperationResult<T>()
            {
                Success = false,
                ResultCode = DbReturn.Error,
                Message = message
            };
            MeshLogger.Log(MeshLogger.Message.Exception, ret.Message);
            return ret;
        }

        public OperationResult HandleExceptionWithLogger(string message)
        {
            // Reuses the generic overload with T as object to get the same logging and Error code,
            // then stores the boxed DbReturn.Error in the typed Result.
            DbOperationResult<object> ret = HandleExceptionWithLogger<object>(message);
            ret.Result = DbReturn.Error;
            return ret;
        }

        private bool CheckEmaUserLengthIsValid(string email)
        {
            // Bounds are inclusive, 3 to 256 characters. A null email throws here, before the
            // format check runs.
            return email.Length >= Globals.MinSizeEmaUser && email.Length <= Globals.MaxSizeEmaUser;
        }

        private bool CheckEmaUserFormatIsValid(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);

                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        public bool CheckEmaUserIsValid(string email)
        {
            return CheckEmaUserLengthIsValid(email) && CheckEmaUserFormatIsValid(email);
        }

        private bool CheckEmaUserPasswordLengthIsValid(string password)
        {
            // Bounds are inclusive, 8 to 255 characters. A null password throws here.
            return password.Length >= Globals.MinSizeEmaPassword && password.Length <= Globals.MaxSizeEmaPassword;
        }

        private bool CheckEmaUserPasswordFormatIsValid(string password)
        {
            // Must contain at least one upper case, one lower case, one digit and one special character
            Regex hasCorrectChars =
                new Regex(
                    @"(?=.*\d)(?=.*[a-z])(?=.*[A-Z])(?=.*[&""'(\-_)=~#{[|`\\^@\]}^$*¨£µ%,;:!?./§+]).*"
                );

            // The lookaheads require at least one digit, one lowercase letter, one uppercase
            // letter and one of the listed symbols anywhere in the string. "Passw0rd!" passes,
            // while "Password1" fails for lack of a symbol.
            bool hasCorrectChartypes = hasCorrectChars.IsMatch(password);
            var hasValidWhiteSpacing = !string.IsNullOrWhiteSpace(password);
            return hasValidWhiteSpacing && hasCorrectChartypes;
        }

        public bool CheckEmaUserPasswordIsValid(string password)
        {
            return CheckEmaUserPasswordLengthIsValid(password) && CheckEmaUserPasswordFormatIsValid(password);
        }

        // Checks that the value of the parameter means a valid IP address
        // Returns:
        //  The resulting valid IP address (if the conversion success), otherwise null
        //  A boolen value indicating if the parameter value has a valid IPv4 format or not IPv6
        public bool ValidateIpAddress(string ipAddress, out IPAddress validIpAddress)
        {
            var isValidIpv4Address = true;
            IPAddress result;

            if (!IPAddress.TryParse(ipAddress, out result))
            {
                isValidIpv4Address = false;
            }
            else if (ipAddress.Split('.').Length != 4)
            {
                isValidIpv4Address = false;
                result = null;
            }

            validIpAddress = result;

            return isValidIpv4Address;
        }

        #region *** Utils ***
        public enum MebxPasswordState
        {
            doNotSetMebxPassword = 101,
            setRandomMebxPasswordPending = 102,
            setRandomMebxPasswordFailed = 103,
            setRandomMebxPasswordSucceeded = 104
        }

        public enum PeerLinkType
        {
            SwarmServer = 10,
            Peer = 100,
            CIRA = 20
        }

        // Returns if position requested into a uint is set or not according the value received
        public bool CheckBitSet(uint value, int position)
        {
            // Position 0 is the least significant bit: value 5 (binary 101) is set at positions 0
            // and 2 and clear at 1. The shift is done on int, whose shift count uses only its low
            // five bits, so position 32 tests bit 0 again.
            return ((value & (1 << position)) != 0);
        }

        /// <summary>
        /// Convert time measured in seconds to time in milliseconds.
        /// </summary>
        /// <param name="timeInSeconds">Time measured in seconds.</param>
        /// <returns>Time measured in milliseconds.</returns>
        public double ConvertSecondsToMilliseconds(double timeInSeconds)
        {
            return TimeSpan.FromSeconds(timeInSeconds).TotalMilliseconds;
        }

        /// <summary>
        /// Convert time measured in minutes to time in milliseconds.
        /// </summary>
        /// <param name="timeInMinutes">Time measured in minutes.</param>
        /// <returns>Time measured in milliseconds.</returns>
        public double ConvertMinutesToMilliseconds(double timeInMinutes)
        {
            return TimeSpan.FromMinutes(timeInMinutes).TotalMilliseconds;
        }
        #endregion

        #region *** Client Certificate ***

        public byte[] GetCertPublicKeyHash(X509Certificate2 cert)
        {
            if (cert == null)
            {
                throw new ArgumentNullException(nameof(cert));
            }

            // I am intentionally to use SHA256Managed instead of SHA256CryptoServiceProvider. Reference: https://github.com/dotnet/SqlClient/issues/475#issuecomment-614856271
            using (SHA256Managed sha256 = new SHA256Managed())
            {
                // Hashes only the bytes from GetPublicKey, not the whole certificate, giving 32
                // bytes, so two certificates that share a key pair produce the same hash.
                return sha256.ComputeHash(cert.GetPublicKey());
            }
        }
        #endregion
    }
    #endregion

    #region *** Classes ***
    /// <summary>
    /// Class that contains all global/define's.
    /// NOTE: Try not to add here definitions that apply to specific project/solution, instead use the ServerWideDefines.cs or specific class files.
    /// </summary>
    public sealed class Globals
    {
        public const string LoopBackIp = "127.0.0.1";
        /// <summary>
        /// The EMA user and password limits here are the inclusive bounds that EmaUtils checks
        /// before testing the format.
        /// </summary>
        public const int MinSizeEmaUser = 3;
        public const int MaxSizeEmaUser = 256; // according to EMAIL_MAX_LENGTH_LIMIT_RFC3696

        public const int MinSizeEmaPassword = 8;
        public const int MaxSizeEmaPassword =
            255;

        public const int MaxTimeToWaitEndpointToConnect = 2000; // Used to wait in multi-threads functions

        // HTTPS Protocol
        public const string Http = "http";
        public const string Https = "https";

        // URL Port
        public const string PortNonTls = "80";
        public const string PortTls = "443";

        // Http methods
        public const string HttpMethodHead = "HEAD";
        public const string HttpMethodGet = "GET";

        // Extensions
        public const string IsoExtension = ".iso";

        // OCR Otp size
        public const int OcrOtpSize = 16; // KCS OTP max size

        public Globals() { }

        public enum Scope
        {
            EndpointManager = 1,
            TenantManager = 2
        }

        public enum AmtTlsSetup // Copied from MeshAmtStack.cs; defines are used for local use
        {
            NoTLS = 0,
            TlsNoAuth = 1,
            TlsRemoteAuth = 2,
            TlsLocalAuth = 3,
            TlsAuth = 4,
        }

        public struct ManageabilityPorts
        {
            public const int AMT_HTTP = 16992;
            public const int AMT_HTTPS = 16993;
            public const int AMT_Redirection_Tcp = 16994;
            public const int AMT_Redirection_Tls = 16995;
            public const int ASF_RMCP = 623;
            public const int ASF_RMCP_Secure = 664;
            public const int VNC_KVM = 5900;
        };

        public sealed class MeshAgentGlobals
        {
            public MeshAgentGlobals() { }

            public struct Port
            {
                public const int P2P_TCP_UDP = 16990;
                public const int Management = 16991;
            }
        }

        public struct IntelAMTConfig
        {
            public const string AMTActivationCertIntelOrgName = "Intel(R) Client Setup Certificate";

            // The common name must be located in the sequence 2.16.840.1.113741.1.2.3
            public const string AMTActivationCertEKU = "2.16.840.1.113741.1.2.3";
        };

        public enum UsbrSessionState
        {
            Initialized = 0,
            Connected = 1,
            ConnectionDroppedMaxSessions = 2,
            DisconnectedByUser = 3,
            DisconnectedDueToError = 4,
            DisconnectedDueToIdleTimeout = 5,
            DisconnectedDueToUserConsent = 6
        }

        // Database auth type
        public enum DbAuthType
        {
            WindowsAuthentication = 0,
            SqlAuthentication = 1,
            AdvancedMode = 2
        }

        // Server wide values to define mutually exclusive scopes
        public enum CC_ScopeEnum
        {
            None = 0,
            EndpointManager = 1,
            TenantManager = 2
        }
    }
    #endregion

    #region *** Exceptions ***
    [Serializable]
    public class DbEntityMappingException : Exception
    {
        public DbEntityMappingException(string message) : base(message) { }
    }
    #endregion
}
