/*
 * Declares persistence for per-endpoint setup records keyed by endpoint id bytes, covering insert,
 * update of attempt, state, profile and adoption, delete and fetch by setup method. It also covers
 * 802.1X setup records, realm tracking and a serialized profile migration. The only async members
 * are the three 802.1X setup calls. GetNextSetupAction returns a bool and fills a record, a hello
 * IPEndPoint and an extra string as out values.
 */
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.Manageability.AMT.Provision;
using System.Net;
using System.Threading.Tasks;

namespace MeshServersCommon.code.Manageability.AMT.Repositories
{
    public interface IEndpointAmtSetupRepository
    {
        void InsertAmtSetupRecord(byte[] endpointId, AmtProvisioningRecord amtProvisioningRecord);
        void UpdateAmtSetupRecordAttempt(AmtSetupRecord setupRecord);
        void UpdateAmtSetupRecordStateAndExtra(AmtSetupRecord setupRecord, AmtProvisioningKeyState state, string extra);
        void UpdateAmtSetupRecordProfile(byte[] endpointId, string newProfileColumn);
        void UpdateAmtSetupRecordAdoptionState(byte[] endpointId, AmtSetupRecord.EndpointAdoptionState adoptionState);
        /// <summary>
        /// Takes no endpoint id, only a window in days, so it acts across records rather than on a
        /// single endpoint.
        /// </summary>
        void UpdateAmtSetupRecordToPendingPhase2For8021XCertRenewal(int expiringWindowInDays);
        void DeleteAmtSetupRecord(byte[] endpointId);
        AmtSetupRecord GetAmtSetupRecord(byte[]endpointId, string setupMethod);
        /// <summary>
        /// The time delay is in minutes, and targetState selects the provisioning state to look
        /// for.
        /// </summary>
        bool GetNextSetupAction(out AmtSetupRecord record, out IPEndPoint helloIp, out string extra, int timeDelayMinutes, AmtProvisioningKeyState targetState);
        /// <summary>
        /// The nullable short lets callers tell an absent value apart from a stored zero.
        /// </summary>
        short? GetMebxPasswordStateByEpId(byte[] endpointId);
        Task Insert8021XSetupAsync(byte[] endpointId, Amt8021XSetupWithCertExpiration endpointSetupData);
        Task Delete8021XSetupAsync(byte[] endpointId);                
        Task<Amt8021XSetupWithCertExpiration> Get8021XSetupAsync(byte[] endpointId);
        /// <summary>
        /// WasRealmUsed and StoreRealm pair as a check and a record for the same realm string.
        /// </summary>
        bool WasRealmUsed(string realm);
        void StoreRealm(string realm);
        void StoreEndpointConnectRealm(byte[] endpointIdBytes, string realm);
        void RemoveEndpointConnectInfo(byte[] endpointIdBytes);
        void UpdateSerializedAmtProfileToMoveProxyOutOfCiraSettings();
        /// <summary>
        /// Takes old serialized data and returns the modified string, whereas the update method
        /// above takes no input.
        /// </summary>
        string GetModifiedSerializedAmtProfileToMoveProxyOutOfCiraSettings(string oldData);
    }
}
