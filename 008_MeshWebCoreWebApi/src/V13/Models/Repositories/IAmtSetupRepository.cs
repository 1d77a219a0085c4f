/*
 * Declares the AMT setup records kept per endpoint and keyed by the endpoint id as bytes. It
 * covers reading, writing, deleting and checking that a record exists, along with the calls that
 * start provisioning.
 */
using MeshServersCommon.code;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using System;
using System.Security;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IAmtSetupRepository
    {
        AmtSetup<SecureString> ReadDbValues(byte[] _nodeId, SetupType setupType);
        void DeleteDbValues(byte[] _nodeId, Guid user);
        void WriteDbValues(byte[] _nodeId, string pid, string profile, Guid userId, short recordState, EmaUtils.MebxPasswordState mebxPasswordState);
        void TriggerProvisioning(byte[] nodeid);
        /// <summary>
        /// Unlike the other calls, this one takes the node id as a hex string rather than as bytes.
        /// </summary>
        void SendAmtActivationMessage(string nodeIdHex);
        bool Exists(byte[] endpointId);
        /// <summary>
        /// The optional parameters default to null or false. A caller who passes only the required
        /// ones therefore sends no profile id and no certificate, and leaves all of the
        /// random-password and password-change flags off.
        /// </summary>
        void WriteDbValuesForEnablingAutoProvisioning(bool usesEmaAccount, string amtAdminPassword, byte[] MeshId, bool suppressRedoPhase2, int? amtProfileId = null,  AmtCertificate amtCertificate = null, bool SetsRandomMebxPassword = false, bool setsAdminRandomPassword = false, bool isAdminPasswordChangeNeeded = false);
        void WriteDbValuesForEndpointAdoption(byte[] endpointId, string amtPassword, string pId, AmtSetup<SecureString> autoprovisioningRecord);
        void RemoveEndpointConnectInfo(byte[] endpointId);
    }
}
