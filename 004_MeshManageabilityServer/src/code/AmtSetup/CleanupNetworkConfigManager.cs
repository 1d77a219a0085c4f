/*
 * Removes a device's 802.1X network settings and, when the profile names an 802.1X organizational
 * unit, the device's computer object in Active Directory. The wired and directory steps catch
 * their own exceptions and log only warnings, so CleanupAmtConfigurations reports no result to its
 * caller. Exceptions from the wireless profile cleanup are not caught here.
 */
using MeshManageabilityServer.code.IEEE802_1X;
using MeshServersCommon;
using MeshServersCommon.code.AD;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.Manageability.AMT.Profiles;
using static MeshServersCommon.SoftwareManager;
using System;
using System.Collections.Generic;

namespace MeshManageabilityServer.code.AmtSetup
{
    public class CleanupNetworkConfigManager : ICleanupNetworkConfigManager
    {
        private readonly ICentralManageabilityServer __centralManageabilityServer;
        private readonly IAmt8021XManager __amt8021XManager;
        private readonly IWirelessManager __wirelessManagerWithout8021XFeature;
        private readonly IActiveDirectoryService __activeDirectoryService;
        private readonly int __slot;
        private readonly string __endpointString;
        private readonly string __computerName;
        private readonly Guid __tenantId;

        /// <summary>
        /// Every collaborator except commonData has a default, with the 802.1X manager bound to
        /// commonData.MyAmtSystem. Computer name and tenant id are kept for the directory lookup.
        /// </summary>
        public CleanupNetworkConfigManager(AmtSetupCommonData commonData, IAmt8021XManager amt8021XManager = null, IWirelessManager wirelessManager = null, IActiveDirectoryService activeDirectoryService = null)
        {
            if (commonData == null)
            {
                throw new ArgumentNullException(nameof(commonData));
            }

            __amt8021XManager = amt8021XManager ?? new Amt8021XManager(commonData.MyAmtSystem);
            __wirelessManagerWithout8021XFeature = wirelessManager ?? new WirelessManager(commonData);
            __activeDirectoryService = activeDirectoryService ?? new ActiveDirectoryService();
            __centralManageabilityServer = commonData.CentralManageabilityServer;
            __slot = commonData.Slot;
            __endpointString = commonData.EndpointString;
            __computerName = commonData.ComputerName;
            __tenantId = commonData.TenantId;
        }

        public void CleanupAmtConfigurations(AMTProfile amtProfile, int ldapPort)
        {
            // IEEE802X - wired
            try
            {
                __centralManageabilityServer.State(EventSeverity.Information, __slot,
                    "Disable wired 802.1X settings : " + __endpointString + ".");
                // A wired failure is logged as a warning, and the wireless and directory steps
                // still run.
                __amt8021XManager.DisableWiredIeee8021X();
            }
            catch (Exception ex)
            {
                __centralManageabilityServer.State(EventSeverity.Warning, __slot,
                    "Failed to disable wired 802.1X settings : " + __endpointString + ".", ex);
            }

            // IEEE802X - wireless
            __wirelessManagerWithout8021XFeature.CleanupExistingWirelessProfiles();

            TryCleanupComputerInActiveDirectory(amtProfile, ldapPort);
        }

        /// <summary>
        /// The unit's distinguished name comes from the wired 802.1X settings and falls back to the
        /// Wi-Fi profiles. If neither yields one, no directory call is made.
        /// </summary>
        private void TryCleanupComputerInActiveDirectory(AMTProfile amtProfile, int ldapPort)
        {
            try
            {
                var ieee8021XSettings = new Ieee8021XSettings();
                var baseOrgUnitDistinguishedName = ieee8021XSettings.Get8021XOrgUnitDistinguishedNameFromWiredSettings(
                    amtProfile, __tenantId);
                if (string.IsNullOrEmpty(baseOrgUnitDistinguishedName))
                {
                    baseOrgUnitDistinguishedName =
                        ieee8021XSettings.Get8021XOrgUnitDistinguishedNameFromWiFiProfiles(amtProfile, __tenantId);
                }

                if (string.IsNullOrEmpty(baseOrgUnitDistinguishedName))
                {
                    return;
                }

                __centralManageabilityServer.State(EventSeverity.Information, __slot,
                    "Try removing computer objects in active directory : " + __endpointString + ".");

                // The computer's distinguished name is built from __computerName under that unit,
                // and only that one object is passed for removal over the given LDAP port.
                var adAbstraction = new AdAbstraction(__activeDirectoryService, __endpointString, new RandomStringGenerator());
                var computerRepresentationInAd =
                    adAbstraction.ConstructAmtAdComputerRepresentation(__computerName, baseOrgUnitDistinguishedName);
                adAbstraction.RemoveAdComputerObjects(new HashSet<string>{computerRepresentationInAd.DistinguishedName}, ldapPort);
            }
            catch (Exception ex)
            {
                // Any exception here is logged as a warning and swallowed, so directory trouble
                // never stops the surrounding cleanup.
                __centralManageabilityServer.State(EventSeverity.Warning, __slot,
                    "Failed to clean up computer in AD : " + __endpointString + ".", ex);
            }
        }
    }
}
