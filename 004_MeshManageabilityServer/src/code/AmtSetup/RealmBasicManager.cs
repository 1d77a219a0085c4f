/*
 * Checks whether an Intel AMT digest realm has the short form, and passes realm and
 * endpoint-connection records to the AMT setup repository.
 */
using System.Text.RegularExpressions;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.DataCast;
using MeshServersCommon.code.Manageability.AMT.Repositories;

namespace MeshManageabilityServer.code.AmtSetup
{
    public class RealmBasicManager : IRealmBasicManager
    {
        private readonly IEndpointAmtSetupRepository _endpointAmtSetupRepository;

        /// <summary>
        /// A null repository is replaced by the default EndpointAmtSetupRepository.
        /// </summary>
        public RealmBasicManager(IEndpointAmtSetupRepository endpointAmtSetupRepository = null)
        {
            _endpointAmtSetupRepository = endpointAmtSetupRepository ?? new EndpointAmtSetupRepository();
        }

        #region Public
        /// <summary>
        /// The match needs exactly 39 characters: "Digest:", then four uppercase hex digits, then
        /// 28 zeros. For example, "Digest:" followed by "AB12" and 28 zeros matches, while
        /// lowercase hex or any nonzero digit in the tail does not. Null or empty realms return
        /// false without running the regex.
        /// </summary>
        public bool IsShortRealm(string realm)
        {
            var regexForShortRealm = new Regex(@"(?=^.{39}$)(^(Digest:[A-F0-9]{4}0{28})$)");
            return !string.IsNullOrEmpty(realm) && regexForShortRealm.IsMatch(realm);
        }

        /// <summary>
        /// Read-only lookup in the repository; StoreRealm is the call that records a realm for
        /// later checks.
        /// </summary>
        public bool WasRealmUsed(string realm)
        {
            return _endpointAmtSetupRepository.WasRealmUsed(realm);
        }

        public void StoreRealm(string realm)
        {
            _endpointAmtSetupRepository.StoreRealm(realm);
        }

        public void StoreEndpointConnectRealm(byte[] endpointIdBytes, string realm)
        {
            _endpointAmtSetupRepository.StoreEndpointConnectRealm(endpointIdBytes, realm);
        }

        public void RemoveEndpointConnectInfo(byte[] endpointIdBytes)
        {
            _endpointAmtSetupRepository.RemoveEndpointConnectInfo(endpointIdBytes);
        }

        #endregion Public
    }
}
