/*
 * A disposable 802.1X setup service. WirelessManager calls ConfigureWirelessSettings once per
 * 802.1X Wi-Fi setup and calls RollBack when adding any profile fails.
 * AddAmt8021XCertSetupToDbFromFwAsync returns a Task, so its completion and errors are seen only
 * by awaiting it.
 */
using System;
using System.Threading.Tasks;
using ManageabilityStack;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    public interface IIeee8021XService : IDisposable
    {
        void ConfigureWiredSettings(string computerName, Ieee8021XSettings settings);
        Wireless8021XProfile ConfigureWirelessSettings(string computerName, Ieee8021XSettings settings);
        void RollBack();
        void CleanUpExistingSetup(byte[] endpointId, bool isAmtToBeCleanedUp);
        void InsertSetupTrackingData(byte[] endpointId);
        void RenewCertificates(int renewalWindowInDays);
        Task AddAmt8021XCertSetupToDbFromFwAsync(AmtConnectionInfo connInfo);
        void ReplaceAmtSystem(AmtSystem system);
    }
}
