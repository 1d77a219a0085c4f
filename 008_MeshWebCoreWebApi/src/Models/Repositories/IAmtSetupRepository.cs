using System;
using System.Security;
using MeshServersCommon.code.Manageability;
using MeshServersCommon.code.TcpStack;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.code;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IAmtSetupRepository
    {
        /// <summary>
        /// The node id is raw bytes, and the setup type selects which record is read.
        /// </summary>
        AmtSetup<SecureString> ReadDbValues(byte[] _nodeId, SetupType setupType);
        
        void DeleteDbValues(byte[] _nodeId, Guid user);
        void WriteDbValues(byte[] _nodeId, string pid, string profile, Guid userId, short recordState, EmaUtils.MebxPasswordState mebxPasswordState);
        void TriggerProvisioning(byte[] nodeid);
        
        /// <summary>
        /// Takes the node id as a hex string, unlike the byte-array ids used by the other members
        /// here.
        /// </summary>
        void SendAmtActivationMessage(string nodeIdHex);

        bool Exists(byte[] endpointId);

        /// <summary>
        /// Only the first four arguments are required. The profile id and certificate default to
        /// null and the three password flags default to false, so any option left unset is off.
        /// </summary>
        void WriteDbValuesForEnablingAutoProvisioning(bool usesEmaAccount, string amtAdminPassword, byte[] MeshId, bool suppressRedoPhase2, Nullable<int> amtProfileId = null, AmtCertificate amtCertificate = null, bool SetsRandomMebxPassword = false, bool setsAdminRandomPassword = false, bool isAdminPasswordChangeNeeded = false);

        /// <summary>
        /// Write to database the AMT Profiles (wireless, normal or certificate based) for adoption
        /// </summary>
        /// <param name="endpointId">Identifier of endpoint to be adopted</param>
        /// <param name="profileString">Comma-delimited string with wireless, normal, certificate based configurations</param>
        /// <param name="pId">PhysicalPort to avoid null physical port on ProfileSync for adoption virtual record.</param>
        /// <param name="autoprovisioningRecord">autoprovisioningRecord to override some of the AMT Profiles configurations necessary to perform adoption</param>
        void WriteDbValuesForEndpointAdoption(byte[] endpointId, string profileString, string pId, AmtSetup<SecureString> autoprovisioningRecord);
        
        void RemoveEndpointConnectInfo(byte[] endpointId);
    }
}
