/*
 * Power settings for an AMT device. activePowerState is nullable, and MaxIdleWakeTimeout is
 * exposed as a read-only value beside SetIdleWakeTimeout.
 */
using ManageabilityStack;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshManageabilityServer.code.AmtSetup
{
    public interface IPowerManagement
    {
        uint MaxIdleWakeTimeout { get; }

        AmtCallStatus SetAmtPowerProfile(PowerPackageActiveState? activePowerState);
        AmtCallStatus SetIdleWakeTimeout(uint idleWakeTimeout);
    }
}
