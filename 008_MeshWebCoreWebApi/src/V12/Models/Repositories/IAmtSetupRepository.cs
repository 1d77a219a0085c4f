/*
 * Declares reading, writing and deletion of AMT setup records keyed by a node byte-array id,
 * together with provisioning triggers.
 */
using MeshServersCommon.code;
using System;
using System.Security;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IAmtSetupRepository
    {
        AmtSetup<SecureString> ReadDbValues(byte[] _nodeId, SetupType setupType);
        void DeleteDbValues(byte[] _nodeId, Guid user);
        void WriteDbValues(byte[] _nodeId, string pid, string profile, Guid userId, short recordState, EmaUtils.MebxPasswordState mebxPasswordState);
        void TriggerProvisioning(byte[] nodeid);
        /// <summary>
        /// Unlike the other members, this takes the node id as a hex string rather than as bytes.
        /// </summary>
        void SendAmtActivationMessage(string nodeIdHex);
        bool Exists(byte[] endpointId);
        /// <summary>
        /// This record is keyed by a mesh id rather than a node id. The profile id and certificate
        /// default to null, and every trailing bool flag defaults to false.
        /// </summary>
        void WriteDbValuesForEnablingAutoProvisioning(bool usesEmaAccount, string amtAdminPassword, byte[] MeshId, bool suppressRedoPhase2, int? amtProfileId = null, AmtCertificate amtCertificate = null, bool SetsRandomMebxPassword = false, bool setsAdminRandomPassword = false, bool isAdminPasswordChangeNeeded = false);
        void WriteDbValuesForEndpointAdoption(byte[] endpointId, string amtPassword, string pId, AmtSetup<SecureString> autoprovisioningRecord);
        void RemoveEndpointConnectInfo(byte[] endpointId);
    }
}
