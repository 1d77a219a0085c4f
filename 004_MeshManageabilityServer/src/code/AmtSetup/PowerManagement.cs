/*
 * Selects the active power package in Intel AMT firmware from a fixed set of known package GUIDs,
 * and sets the idle wake timeout within the range 1 to 65535.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManageabilityStack;
using static ManageabilityStack.CIRAProxiesManager;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshManageabilityServer.code.AmtSetup
{
    public class PowerManagement : IPowerManagement
    {
        #region Fields

        private readonly AmtSystem _system;
        /// <summary>
        /// These instance lists can read the static GUIDs declared below them, because static
        /// readonly fields are initialized before any instance is constructed.
        /// </summary>
        private readonly List<Guid> _powerOnS0GuidList = new List<Guid> { DesktopOnInS0Guid, MobileOnInS0Guid };
        private readonly List<Guid> _powerAlwaysOnGuidList = new List<Guid>
        {
            DesktopOnInS0S3S45Guid,
            MobileOnInS0S3AcS45AcGuid,
            DesktopOnInS0MeWakeInS3S4S5Guid,
            MobileOnInS0MeWakeInS3AcS4S5AcGuid
        };
        private static readonly Guid DesktopOnInS0Guid = new Guid("{12834F94-10FB-DC4F-968E-1E232B0C9065}");
        private static readonly Guid MobileOnInS0Guid = new Guid("{11973976-560B-4350-8870-9812F391B560}");

        private static readonly Guid DesktopOnInS0S3S45Guid = new Guid("{7286ABAC-96B4-48E2-9B9E-9B7DF91C7FD4}");
        private static readonly Guid MobileOnInS0S3AcS45AcGuid = new Guid("{DB080E53-0F6C-48D9-B2D2-8958D3F1156E}");
        private static readonly Guid DesktopOnInS0MeWakeInS3S4S5Guid = new Guid("{46732273-DC23-2F43-A98A-13D37982D855}");
        private static readonly Guid MobileOnInS0MeWakeInS3AcS4S5AcGuid = new Guid("{EE0D8030-C009-4378-AF28-7868A2DBBE3A}");

        #endregion

        public PowerManagement(AmtSystem system)
        {
            _system = system;
        }
        /// <summary>
        /// Upper bound for SetIdleWakeTimeout; out-of-range requests are replaced with this value.
        /// </summary>
        public uint MaxIdleWakeTimeout { get { return 65535; } }

        public AmtCallStatus SetAmtPowerProfile(PowerPackageActiveState? activePowerState)
        {
            var packages = _system.SecurityAdmin.GetPowerPackages();
            // Any state other than OnInS0, including null, picks the always-on list, so a
            // missing policy never falls back to S0-only.
            var powerList = activePowerState == PowerPackageActiveState.OnInS0 ? _powerOnS0GuidList : _powerAlwaysOnGuidList;
            // The match is the first package in the order the firmware returns them whose id is in
            // the chosen list; the order of GUIDs in the list does not rank them.
            var package = packages.FirstOrDefault(p => powerList.Contains(p.id));
            // UNSUPPORTED is returned without a firmware call when no known package is offered.
            return package != null ? _system.SecurityAdmin.SetActivePowerPackage(package) : AmtCallStatus.UNSUPPORTED;
        }

        public AmtCallStatus SetIdleWakeTimeout(uint idleWakeTimeout)
        {
            // Zero and values above the maximum both become 65535; for example, 0 gives 65535,
            // 70000 gives 65535, and 300 stays 300.
            return _system.SecurityAdmin.SetIdleWakeTimeout(idleWakeTimeout == 0 || idleWakeTimeout > MaxIdleWakeTimeout ? MaxIdleWakeTimeout : idleWakeTimeout);
        }
    }
}
