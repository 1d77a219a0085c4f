/*
 * Reads and writes per-endpoint AMT setup records through stored procedures run by the injected
 * IDBCoreWrapper, and turns result rows into AmtSetupRecord objects. Reads go through
 * CreateSetupRecordFromQueryResult, which uses only the first row and loads the linked AMTProfile
 * together with its wired and Wi-Fi 802.1X setups. Every setup method (PID) is stripped of hyphens
 * before it is sent, so inserts, updates and lookups match the same key. Beside the setup rows,
 * the class stores 802.1X setup data as JSON with its earliest certificate expiration, tracks used
 * realms, and migrates stored profile JSON so that CIRA proxies move to the root. Most calls block
 * on the wrapper's tasks with Wait or Result, while the 802.1X calls are awaited.
 */
using MeshServersCommon.code.DataCast;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.Manageability.AMT.Provision;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace MeshServersCommon.code.Manageability.AMT.Repositories
{
    public class EndpointAmtSetupRepository : IEndpointAmtSetupRepository
    {
        /// <summary>
        /// Public so other code can refer to the column; GetAdoptionStateColumnFromSetupRecord
        /// treats this column as optional in a result set.
        /// </summary>
        public const string AdoptionStateColumnName = "AdoptionState";
        private const string InsertSetupStoredProcedureName = "[dbo].[USP_InsertIntelAmtSetup]";
        private const string UpdateSetupLastAttemptStoredProcedureName = "[dbo].[USP_UpdateIntelAmtSetup_LastAttempt]";
        private const string UpdateSetupStateAndExtraStoredProcedureName = "[dbo].[USP_UpdateIntelAmtSetup_StateAndExtra]";
        private const string UpdateSetupProfileStoredProcedureName = "[dbo].[USP_UpdateIntelAmtSetup_Profile]";
        private const string UpdateSetupStateToPendingPhase2For8021XCertRenewalStoredProcedureName = "[dbo].[USP_IntelAmtSetup_UpdateStateToPendingPhase2For8021XCertRenewal]";
        private const string DeleteSetupStoredProcedureName = "[dbo].[USP_DeleteIntelAmtSetup]";
        private const string GetSetupByEndpointAndSetupMethodStoredProcedureName = "[dbo].[usp_IntelAmtSetup_SelectFirstByNodeIdAndPid]";
        private const string GetSetupByEndpointAndStateStoredProcedureName = "[dbo].[usp_IntelAmtSetup_SelectFirstByStateAndNodeId]";
        private const string UpdateSetupAdoptionStateStoredProcedureName = "[dbo].[usp_IntelAmtSetup_UpdateAdoptionState]";
        private const string Insert8021XSetupStoredProcedureName = "[Manageability].[USP_InsertAmt8021XSetup_IntelAmtSetup]";
        private const string Delete8021XSetupStoredProcedureName = "[Manageability].[USP_DeleteAmt8021XSetup_IntelAmtSetup]";
        private const string Get8021XSetupStoredProcedureName = "[Manageability].[USP_GetAmt8021XSetup_IntelAmtSetup]";
        private const string GetWiFiSetupStoredProcedureName = "[Manageability].[WiFiSetup_SelectListBySetupId]";
        private const string SelectMebxPassState = "[dbo].[USP_SelectMebxPassStateByEndpointId]";
        private const string SelectDuplicateRealmStoredProcedureName = "[dbo].[usp_UsedRealm_SelectDuplicatedRealm]";
        private const string StoreRealmStoredProcedureName = "[dbo].[usp_UsedRealm_StoreRealm]";
        private const string StoreEndpointConnectRealmStoredProcedureName = "[dbo].[usp_EndpointConnectInfo_StoreRealm]";
        private const string RemoveEndpointConnectInfoStoredProcedureName = "[dbo].[usp_EndpointConnectInfo_DropConnectInfo]";
        /// <summary>
        /// Negative on purpose: an insert with State above zero dates LastAttempt 20 minutes back.
        /// A record inserted at 12:00 gets 11:40, so under the rule in GetNextSetupAction's summary
        /// it is already due for any delay of up to 20 minutes.
        /// </summary>
        private const double InitLastAttemptBackwardInMinutes = -20;
        /// <summary>
        /// A hello address must split on ':' into exactly host and port. An IPv6 literal holds
        /// several colons, so it yields more than two parts and parses to null.
        /// </summary>
        private const int AddressItemsCount = 2;

        private readonly IDBCoreWrapper _dbCoreWrapper;
        private readonly IDataCastUtils _dataCastUtils;

        /// <summary>
        /// Either argument may be null and then falls back to the concrete wrapper or cast
        /// utilities, so callers can inject one, both or neither.
        /// </summary>
        public EndpointAmtSetupRepository(IDBCoreWrapper dbCoreWrapper = null, IDataCastUtils dataCastUtils = null)
        {
            _dbCoreWrapper = dbCoreWrapper ?? new DBCoreWrapper();
            _dataCastUtils = dataCastUtils ?? new DataCastUtils();
        }

        public void InsertAmtSetupRecord(byte[] endpointId, AmtProvisioningRecord amtProvisioningRecord)
        {
            // Without a record or a Pid there is no key to store under, so the call quietly does
            // nothing.
            if (amtProvisioningRecord?.Pid == null)
            {
                return;
            }

            using (var command = new SqlCommand(InsertSetupStoredProcedureName))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@EndpointId", endpointId);
                // Hyphens are removed, e.g. "ab-cd-12" is sent as "abcd12". The update and lookup
                // methods below do the same, so the stored key matches later queries.
                command.Parameters.AddWithValue("@SetupMethod", amtProvisioningRecord.Pid.Replace("-", ""));
                // States of zero or below store a NULL LastAttempt, while positive states get the
                // backdated time described at the constant.
                if (amtProvisioningRecord.State > 0)
                {
                    command.Parameters.AddWithValue("@LastAttempt", DateTime.UtcNow.AddMinutes(InitLastAttemptBackwardInMinutes));
                }
                else
                {
                    command.Parameters.AddWithValue("@LastAttempt", DBNull.Value);
                }

                command.Parameters.AddWithValue("@Profile", amtProvisioningRecord.Profile);
                command.Parameters.AddWithValue("@UserId", amtProvisioningRecord.UserId);
                command.Parameters.AddWithValue("@State", amtProvisioningRecord.State);
                // Optional values go in as DBNull.Value rather than null, because ADO.NET does not
                // send a parameter whose Value is null at all.
                if (amtProvisioningRecord.HelloAddress != null)
                {
                    command.Parameters.AddWithValue("@LastHelloAddress", amtProvisioningRecord.HelloAddress);
                }
                else
                {
                    command.Parameters.AddWithValue("@LastHelloAddress", DBNull.Value);
                }

                if (amtProvisioningRecord.ProfileId.HasValue)
                {
                    command.Parameters.AddWithValue("@ProfileId", amtProvisioningRecord.ProfileId.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@ProfileId", DBNull.Value);
                }

                if (amtProvisioningRecord.MebxPasswordState.HasValue)
                {
                    command.Parameters.AddWithValue("@MebxPasswordState", amtProvisioningRecord.MebxPasswordState.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@MebxPasswordState", DBNull.Value);
                }

                if (amtProvisioningRecord.HasToSetRandomAdminPassword.HasValue)
                {
                    command.Parameters.AddWithValue("@IsAdminPasswordRandom", amtProvisioningRecord.HasToSetRandomAdminPassword.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@IsAdminPasswordRandom", DBNull.Value);
                }

                // Wait blocks until the insert finishes; if the task faults, its exception comes
                // out wrapped in an AggregateException.
                _dbCoreWrapper.ExecuteNonQuerySafe(command).Wait();
            }
        }

        public void UpdateAmtSetupRecordAttempt(AmtSetupRecord setupRecord)
        {
            // A null record is ignored. A record with a null Pid is not covered by this check and
            // makes Replace throw.
            if (setupRecord == null)
            {
                return;
            }

            using (var command = new SqlCommand(UpdateSetupLastAttemptStoredProcedureName))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@EndpointId", setupRecord.NodeId);
                // Only the endpoint and setup method are passed and no timestamp is sent from
                // here. GetNextSetupAction calls this for records that lack a password.
                command.Parameters.Add("@SetupMethod", SqlDbType.NChar).Value = setupRecord.Pid.Replace("-", "");
                _dbCoreWrapper.ExecuteNonQuerySafe(command).Wait();
            }
        }

        public void UpdateAmtSetupRecordStateAndExtra(AmtSetupRecord setupRecord, AmtProvisioningKeyState state, string extra)
        {
            if (setupRecord == null)
            {
                return;
            }

            using (var command = new SqlCommand(UpdateSetupStateAndExtraStoredProcedureName))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@EndpointId", setupRecord.NodeId);
                command.Parameters.Add("@SetupMethod", SqlDbType.NChar).Value = setupRecord.Pid.Replace("-", "");
                // The state goes in as a SmallInt, matching the (short) cast used when State is
                // read back in CreateSetupRecordFromQueryResult.
                command.Parameters.Add("@State", SqlDbType.SmallInt).Value = (short)state;

                // A null extra is stored as SQL NULL, and GetNextSetupAction then returns null for
                // it.
                if (extra != null)
                {
                    command.Parameters.Add("@Extra", SqlDbType.NChar).Value = extra;
                }
                else
                {
                    command.Parameters.Add("@Extra", SqlDbType.NChar).Value = DBNull.Value;
                }

                _dbCoreWrapper.ExecuteNonQuerySafe(command).Wait();
            }
        }

        /// <summary>
        /// The text stored here is the Profile column that CreateSetupRecordFromQueryResult later
        /// hands to ParseSetupString.
        /// </summary>
        public void UpdateAmtSetupRecordProfile(byte[] endpointId, string newProfileColumn)
        {
            using (var command = new SqlCommand(UpdateSetupProfileStoredProcedureName))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@EndpointId", endpointId);
                command.Parameters.AddWithValue("@ProfileColumn", newProfileColumn);
                // The call is waited on, so the update has finished when the method returns.
                _dbCoreWrapper.ExecuteNonQuerySafe(command).Wait();
            }
        }

        public void UpdateAmtSetupRecordAdoptionState(byte[] endpointId, AmtSetupRecord.EndpointAdoptionState adoptionState)
        {
            using (var command = new SqlCommand(UpdateSetupAdoptionStateStoredProcedureName))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@EndpointId", endpointId);
                // AddWithValue infers the parameter type from the enum's underlying integer type,
                // so the number is stored. GetAdoptionStateColumnFromSetupRecord parses that
                // number back with Enum.TryParse.
                command.Parameters.AddWithValue("@AdoptionState", adoptionState);
                _dbCoreWrapper.ExecuteNonQuerySafe(command).Wait();
            }
        }

        /// <summary>
        /// No endpoint is passed, so the procedure acts across setup records, with the window
        /// counted in days.
        /// </summary>
        public void UpdateAmtSetupRecordToPendingPhase2For8021XCertRenewal(int expiringWindowInDays)
        {
            using (var command = new SqlCommand(UpdateSetupStateToPendingPhase2For8021XCertRenewalStoredProcedureName))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@ExpiringWindowInDays ", expiringWindowInDays);
                _dbCoreWrapper.ExecuteNonQuerySafe(command).Wait();
            }
        }

        public void DeleteAmtSetupRecord(byte[] endpointId)
        {
            using (var command = new SqlCommand(DeleteSetupStoredProcedureName))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@EndpointId", endpointId);
                _dbCoreWrapper.ExecuteNonQuerySafe(command).Wait();
            }
        }

        public AmtSetupRecord GetAmtSetupRecord(byte[] endpointId, string setupMethod)
        {
            // The setup method is stripped of hyphens to match the stored key. Only the first row
            // of the result is turned into a record.
            using (var resultTable = _dbCoreWrapper.ExecuteDataTableSql(GetSetupByEndpointAndSetupMethodStoredProcedureName, null, new List<SqlParameter> { new SqlParameter("@pid", setupMethod?.Replace("-", "")), new SqlParameter("@nodeid", endpointId) }))
            {
                if (resultTable == null || resultTable.Rows.Count == 0)
                {
                    return null;
                }

                var amtSetupRecord = CreateSetupRecordFromQueryResult(resultTable);
                if (amtSetupRecord == null)
                {
                    return null;
                }

                return amtSetupRecord;
            }
        }

        /// <summary>
        /// Picks one setup row in the target state whose last attempt lies at least
        /// timeDelayMinutes back. Returns true only when a record was found and its credentials
        /// hold a password, which the setup job logs in to Intel AMT with; out values stay null
        /// when no row is due. A record without one has its attempt dated now, so the next call
        /// finds the records behind it.
        /// </summary>
        public bool GetNextSetupAction(out AmtSetupRecord record, out IPEndPoint helloIp, out string extra, int timeDelayMinutes, AmtProvisioningKeyState targetState)
        {
            // The out values are cleared first, so a return with no due row leaves all three null.
            record = null;
            helloIp = null;
            extra = null;
            // The delay is negated, e.g. 30 minutes is sent as -30. @nodeid has a null value, so
            // no single endpoint is named and any due record can come back.
            using (var resultTable = _dbCoreWrapper.ExecuteDataTableSql(GetSetupByEndpointAndStateStoredProcedureName, null, new List<SqlParameter> { new SqlParameter("@timeDelay", -1 * timeDelayMinutes), new SqlParameter("@state", targetState), new SqlParameter("@nodeid", null) }))
            {
                if (resultTable == null || resultTable.Rows.Count == 0)
                {
                    return false;
                }

                string helloAddr = null;

                // The hello address and extra are taken straight from the first row, and DBNull
                // leaves them null.
                if (resultTable.Rows[0]["LastHelloAddress"] != DBNull.Value)
                {
                    helloAddr = resultTable.Rows[0]["LastHelloAddress"].ToString();
                }

                if (resultTable.Rows[0]["extra"] != DBNull.Value)
                {
                    extra = resultTable.Rows[0]["extra"].ToString();
                }

                // A missing or malformed address gives a null helloIp. This does not stop the
                // method from returning true.
                helloIp = ParseHelloIpString(helloAddr);

                record = CreateSetupRecordFromQueryResult(resultTable);
                if (record == null)
                {
                    return false;
                }

                record.FixSetupMethod();

                // The record is handed out only when its credentials can be used to log in; the
                // other case falls through to the attempt update below.
                if (!string.IsNullOrEmpty(record.Credentials.Password))
                {
                    return true;
                }

                UpdateAmtSetupRecordAttempt(record);
                return false;
            }
        }

        /// <summary>
        /// Gets the stored MEBx password state of an endpoint.
        /// </summary>
        public short? GetMebxPasswordStateByEpId(byte[] endpointId)
        {
            using (var command = new SqlCommand(SelectMebxPassState))
            {
                command.CommandType = CommandType.StoredProcedure;
                // With a null id the parameter is left off, and the procedure runs without it.
                if (endpointId != null)
                {
                    command.Parameters.Add("@EndpointId", SqlDbType.Binary).Value = endpointId;
                }

                // Result blocks on the query. The reader is used only inside this using block,
                // because disposing the wrapper ends it.
                using (var dbWrap = _dbCoreWrapper.ExecuteQuerySafe(command).Result)
                {
                    // A missing reader, no rows or a failed Read all give null. Only the first
                    // column of the first row is used.
                    if (dbWrap?.DbDataReader == null || !dbWrap.DbDataReader.HasRows || !dbWrap.DbDataReader.Read())
                    {
                        return null;
                    }

                    // SQL NULL is checked before Value is read, because Value throws on a null
                    // SqlInt16.
                    if (dbWrap.DbDataReader.GetSqlInt16(0).IsNull)
                    {
                        return null;
                    }

                    return dbWrap.DbDataReader.GetSqlInt16(0).Value;
                }
            }
        }

        public async Task Insert8021XSetupAsync(byte[] endpointId, Amt8021XSetupWithCertExpiration endpointSetupData)
        {
            if (endpointSetupData == null)
            {
                return;
            }

            using (var sqlCommand = new SqlCommand(Insert8021XSetupStoredProcedureName))
            {
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlCommand.Parameters.AddWithValue("@EndpointId", endpointId);
                // The expiration is sent as its own parameter next to the JSON. Get8021XSetupAsync
                // reads it back as column 0 and the JSON as column 1.
                sqlCommand.Parameters.AddWithValue("@CertExpiration", endpointSetupData.EarliestCertificateExpiration);
                sqlCommand.Parameters.AddWithValue("@SetupData", Serialize8021XSetupData(endpointSetupData.SetupDataInProfiles));
                await _dbCoreWrapper.ExecuteNonQuerySafeAsync(sqlCommand).ConfigureAwait(false);
            }
        }

        public async Task Delete8021XSetupAsync(byte[] endpointId)
        {
            using (var sqlCommand = new SqlCommand(Delete8021XSetupStoredProcedureName))
            {
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlCommand.Parameters.AddWithValue("@EndpointId", endpointId);
                await _dbCoreWrapper.ExecuteNonQuerySafeAsync(sqlCommand).ConfigureAwait(false);
            }
        }

        public async Task<Amt8021XSetupWithCertExpiration> Get8021XSetupAsync(byte[] endpointId)
        {
            using (var sqlCommand = new SqlCommand(Get8021XSetupStoredProcedureName))
            {
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlCommand.Parameters.AddWithValue("@EndpointId", endpointId);
                using (var result = await _dbCoreWrapper.ExecuteQuerySafeAsync(sqlCommand).ConfigureAwait(false))
                {
                    // An empty result gives null rather than an object with default fields.
                    if (result.DbDataReader == null || !result.DbDataReader.HasRows || !result.DbDataReader.Read())
                    {
                        return null;
                    }

                    // The date is marked as UTC kind. Column 1 must hold JSON and not NULL, since
                    // Value on a null SqlString throws.
                    var certExpiration = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(result.DbDataReader.GetDateTime(0));
                    var setupData = DeSerialize8021XSetupData(result.DbDataReader.GetSqlString(1).Value);
                    return new Amt8021XSetupWithCertExpiration(setupData, certExpiration);
                }
            }
        }

        /// <summary>
        /// This pairs with DeSerialize8021XSetupData, and both use Newtonsoft's default settings,
        /// so a change to one must be matched in the other.
        /// </summary>
        public static string Serialize8021XSetupData(Amt8021XSetup setupData)
        {
            return JsonConvert.SerializeObject(setupData);
        }

        public static Amt8021XSetup DeSerialize8021XSetupData(string setupData)
        {
            return JsonConvert.DeserializeObject<Amt8021XSetup>(setupData);
        }

        public bool WasRealmUsed(string realm)
        {
            // Any returned row counts as a previous use. The table is disposed as soon as its row
            // count has been read.
            var result = _dbCoreWrapper.ExecuteDataTableSql(SelectDuplicateRealmStoredProcedureName, null, new List<SqlParameter> { new SqlParameter("@realm", realm) });
            var toRet = result != null && result.Rows.Count != 0;
            result?.Dispose();
            return toRet;
        }

        public void StoreRealm(string realm)
        {
            // Only the side effect matters here, so the returned table is disposed at once if one
            // comes back.
            _dbCoreWrapper.ExecuteDataTableSql(StoreRealmStoredProcedureName, null, new List<SqlParameter> { new SqlParameter("@Realm", realm) })?.Dispose();
        }

        public void StoreEndpointConnectRealm(byte[] endpointIdBytes, string realm)
        {
            using (var command = new SqlCommand(StoreEndpointConnectRealmStoredProcedureName))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@nodeId", endpointIdBytes);
                command.Parameters.AddWithValue("@realm", realm);
                // This uses the wrapper's synchronous ExecuteNonQuery, not the Safe task-based
                // call used by most methods above.
                _dbCoreWrapper.ExecuteNonQuery(command);
            }
        }

        public void RemoveEndpointConnectInfo(byte[] endpointIdBytes)
        {
            using (var command = new SqlCommand(RemoveEndpointConnectInfoStoredProcedureName))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@nodeId", endpointIdBytes);
                _dbCoreWrapper.ExecuteNonQuery(command);
            }
        }

        /// <summary>
        /// Runs in two passes: every profile's JSON is read and rewritten in memory, and the
        /// updates run only after the reader's using block has closed. This way no UPDATE is issued
        /// while the reader is still open.
        /// </summary>
        public void UpdateSerializedAmtProfileToMoveProxyOutOfCiraSettings()
        {
            var setupsToUpdate = new Dictionary<int, string>();
            using (var command = new SqlCommand("SELECT [SerializedData], [ProfileId] FROM [Manageability].[AMTProfile]"))
            {
                using (var result = _dbCoreWrapper.ExecuteQuerySafe(command).Result)
                {
                    // With no profiles there is nothing to migrate and no update runs.
                    if (result.DbDataReader == null || !result.DbDataReader.HasRows)
                    {
                        return;
                    }

                    while (result.DbDataReader.Read())
                    {
                        var amtSerializedData = result.DbDataReader.GetSqlString(0);
                        // Rows with NULL data or a NULL ProfileId are skipped and keep their
                        // stored JSON.
                        if (!amtSerializedData.IsNull)
                        {
                            var profileId = result.DbDataReader.GetSqlInt32(1);
                            if (!profileId.IsNull)
                            {
                                // The dictionary is keyed by ProfileId, and Add throws if the same
                                // id appears twice.
                                setupsToUpdate.Add(profileId.Value, GetModifiedSerializedAmtProfileToMoveProxyOutOfCiraSettings(amtSerializedData.Value));
                            }
                        }
                    }
                }
            }

            UpdateSerializedDataForAmtProfiles(setupsToUpdate);
        }

        /// <summary>
        /// Example: {"CIRASettings":{"CIRAProxies":[p]}} becomes {"CIRASettings":{},"Proxies":[p]}.
        /// When a root Proxies key already exists it is kept and the CIRA list is dropped. A second
        /// run finds no CIRAProxies and an existing Proxies key, so the JSON content stays the
        /// same. Invalid JSON, or a CIRASettings value that is not an object, throws.
        /// </summary>
        public string GetModifiedSerializedAmtProfileToMoveProxyOutOfCiraSettings(string oldData)
        {
            JArray oldProxies = null;
            var json = JObject.Parse(oldData);
            if (json.TryGetValue("CIRASettings", out var child))
            {
                var cira = (JObject)child;
                if (cira.TryGetValue("CIRAProxies", out var cProxies))
                {
                    oldProxies = (JArray)cProxies;
                }

                cira.Property("CIRAProxies")?.Remove();
            }

            if (!json.ContainsKey("Proxies"))
            {
                //Add the Proxies to the root level
                json["Proxies"] = oldProxies ?? new JArray();
            }

            // Formatting.None writes the JSON compactly, without indentation.
            return json.ToString(Formatting.None);
        }

        /// <summary>
        /// Builds a table-valued parameter with one int column named Value, as dbo.IntegerList_TVP
        /// expects, and adds one row per id. Each returned row is deserialized from SerializedData,
        /// given its SetupId from its column, and has its passphrase decrypted. Any exception is
        /// only traced, and the setups collected before it are returned, so callers may get a
        /// partial or empty list.
        /// </summary>
        private List<WiFiSetup> GetWiFiSetups(List<object> ids)
        {
            var wiFiSetups = new List<WiFiSetup>();
            try
            {
                using (var wifiSetupIdsTvp = new DataTable
                {
                    Columns = { { "Value", typeof(int) } }
                })
                {
                    foreach (var id in ids)
                    {
                        // Each id object must convert to int, or Rows.Add throws and the catch
                        // below ends the method.
                        wifiSetupIdsTvp.Rows.Add(id);
                    }

                    using (var wifiSetupsResult = _dbCoreWrapper.ExecuteDataTableSql(GetWiFiSetupStoredProcedureName, null, new List<SqlParameter> { new SqlParameter("@list", SqlDbType.Structured) { TypeName = "dbo.IntegerList_TVP", Value = wifiSetupIdsTvp } }))
                    {
                        if (wifiSetupsResult.Rows.Count > 0)
                        {
                            foreach (DataRow row in wifiSetupsResult.Rows)
                            {
                                var setup = new WiFiSetup();
                                setup = (WiFiSetup)CommonUtils.JSONDeserializeObject(setup, row["SerializedData"].ToString());
                                setup.SetupId = (int)row["SetupId"];
                                // The Passphrase field is replaced with its decrypted form in the
                                // returned object.
                                setup.Passphrase = setup.GetDecryptedString(setup.Passphrase);
                                wiFiSetups.Add(setup);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MeshLogger.Trace($"GetWiFiSetups failed with {ex}");
            }

            return wiFiSetups;
        }

        /// <summary>
        /// Deserializes the profile JSON and then sets ProfileId from the database column,
        /// overriding any value in the JSON. It then resolves the wired 802.1X setup and each Wi-Fi
        /// setup's 802.1X setup by lookup key and TenantId. A lookup that fails leaves that Setup
        /// unset without raising an error. A new _802_1SetupRepository is made on each call.
        /// </summary>
        private AMTProfile GetAmtProfileFromSerializedData(int profileId, string data)
        {
            var repository = new _802_1SetupRepository();
            var result = new AMTProfile();
            result = (AMTProfile)CommonUtils.JSONDeserializeObject(result, data);
            result.ProfileId = profileId;
            if (result.Wired802_1XSettings?._802_1Setup_DBLookupKey != null)
            {
                var wired8021XSetupOperation = repository.Get802_1SetupById((int)result.Wired802_1XSettings._802_1Setup_DBLookupKey, result.TenantId);
                if (wired8021XSetupOperation.Success)
                {
                    result.Wired802_1XSettings.Setup = (_802_1Setup)wired8021XSetupOperation.Result;
                }
            }

            var wifiSetups = GetWiFiSetups(result.WiFiConnectionSettings.WiFiSetupLookupKeys);
            foreach (var setup in wifiSetups)
            {
                if (setup._802_1_SetupLookupKey != null)
                {
                    var wifi8021XSetupOperation = repository.Get802_1SetupById((int)setup._802_1_SetupLookupKey, result.TenantId);
                    if (wifi8021XSetupOperation.Success)
                    {
                        setup.RSN802_1_Setup = (_802_1Setup)wifi8021XSetupOperation.Result;
                    }
                }
            }

            // The resolved Wi-Fi list replaces whatever WiFiSetups the JSON held.
            result.WiFiConnectionSettings.WiFiSetups = wifiSetups;
            return result;
        }

        public static IPEndPoint ParseHelloIpString(string helloIpString)
        {
            if (helloIpString == null)
            {
                return null;
            }

            var addressItems = helloIpString.Split(new char[] { ':' });
            if (addressItems.Count() != AddressItemsCount)
            {
                return null;
            }

            int port;
            if (!int.TryParse(addressItems[1], out port))
            {
                return null;
            }

            IPAddress ipAddress;
            if (IPAddress.TryParse(addressItems[0], out ipAddress))
            {
                return new IPEndPoint(ipAddress, port);
            }

            return null;
        }

        /// <summary>
        /// Reads only Rows[0], so the table must have at least one row; both callers check that
        /// before calling. The column casts require NodeID to be binary, State smallint and
        /// ProfileId int. A NULL UserId becomes Guid.Empty, a NULL UserName becomes an empty
        /// string, and the profile is loaded only when SerializedData is not NULL. The password
        /// flags parse the column's text, e.g. "True", and an unparsable value sets false.
        /// ParseSetupString, CleanupSetupCiraSuffix and FixPps run last, after every field has been
        /// set.
        /// </summary>
        public AmtSetupRecord CreateSetupRecordFromQueryResult(DataTable resultTable)
        {
            if (resultTable == null)
            {
                return null;
            }

            var endpointId = (byte[])resultTable.Rows[0]["NodeID"];
            var pid = resultTable.Rows[0]["PID"].ToString();
            var creation = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(resultTable.Rows[0]["Creation"]);
            var lastSetup = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(resultTable.Rows[0]["LastSetup"]);
            var profileColumn = resultTable.Rows[0]["Profile"].ToString();
            var state = (short)resultTable.Rows[0]["State"];
            var operatorId = Guid.Empty;
            if (resultTable.Rows[0]["UserId"] != DBNull.Value)
            {
                operatorId = (Guid)resultTable.Rows[0]["UserId"];
            }

            var operatorName = string.Empty;
            if (resultTable.Rows[0]["UserName"] != DBNull.Value)
            {
                operatorName = resultTable.Rows[0]["UserName"].ToString();
            }

            AMTProfile amtServerSettingsProfile = null;
            if (resultTable.Rows[0]["SerializedData"] != DBNull.Value)
            {
                amtServerSettingsProfile = GetAmtProfileFromSerializedData((int)resultTable.Rows[0]["ProfileId"], resultTable.Rows[0]["SerializedData"].ToString());
            }

            var setupResult = new AmtSetupRecord(pid, (AmtProvisioningKeyState)state, creation, lastSetup, endpointId, operatorId, operatorName, amtServerSettingsProfile, new AesGcmEncryption(), profileColumn);
            if (resultTable.Rows[0]["IsAdminPasswordRandom"] != DBNull.Value)
            {
                bool.TryParse(resultTable.Rows[0]["IsAdminPasswordRandom"].ToString(), out var isAmtAdminPassRandom);
                setupResult.IsAdminPasswordRandom = isAmtAdminPassRandom;
            }

            if (resultTable.Rows[0]["IsAdminPasswordChangeNeeded"] != DBNull.Value)
            {
                bool.TryParse(resultTable.Rows[0]["IsAdminPasswordChangeNeeded"].ToString(), out var isAdminPasswordChangeNeeded);
                setupResult.IsAdminPasswordChangeNeeded = isAdminPasswordChangeNeeded;
            }

            setupResult.AdoptionState = GetAdoptionStateColumnFromSetupRecord(resultTable);

            setupResult.ParseSetupString(profileColumn);
            setupResult.CleanupSetupCiraSuffix();
            setupResult.FixPps();
            return setupResult;
        }

        /// <summary>
        /// OwnedByEma is the fallback in three cases: when the column is absent from the result
        /// set, when it is NULL, and when it cannot be parsed. Enum.TryParse accepts names and
        /// numeric strings, so a stored 2 read back as "2" parses. It also accepts numbers that
        /// match no named member.
        /// </summary>
        private AmtSetupRecord.EndpointAdoptionState GetAdoptionStateColumnFromSetupRecord(DataTable resultTable)
        {
            if (!resultTable.Columns.Contains(AdoptionStateColumnName))
            {
                return AmtSetupRecord.EndpointAdoptionState.OwnedByEma;
            }

            if (resultTable.Rows[0][AdoptionStateColumnName] == DBNull.Value)
            {
                return AmtSetupRecord.EndpointAdoptionState.OwnedByEma;
            }

            if (!Enum.TryParse(resultTable.Rows[0][AdoptionStateColumnName].ToString(), out AmtSetupRecord.EndpointAdoptionState adoptionState))
            {
                return AmtSetupRecord.EndpointAdoptionState.OwnedByEma;
            }

            return adoptionState;
        }

        /// <summary>
        /// Issues one parameterized UPDATE per profile, as a plain text command since CommandType
        /// is left at its default. Each one blocks on Result before the next starts, and the
        /// returned value is not used. A null or empty dictionary does nothing.
        /// </summary>
        private void UpdateSerializedDataForAmtProfiles(Dictionary<int, string> dataToUpdate)
        {
            if (dataToUpdate == null || dataToUpdate.Count == 0)
            {
                return;
            }

            var query = "UPDATE [Manageability].[AMTProfile] SET [SerializedData] = @data WHERE [ProfileId] = @id";
            foreach (var row in dataToUpdate)
            {
                var id = row.Key;
                var newData = row.Value;

                using (var cmds = new SqlCommand(query))
                {
                    cmds.Parameters.AddWithValue("@data", newData);
                    cmds.Parameters.AddWithValue("@id", id);
                    var result = _dbCoreWrapper.ExecuteNonQuerySafe(cmds).Result;
                }
            }
        }
    }
}
