using MeshInterface;
using MeshServersCommon.Manageability.AMT.Provision;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using Xunit;

namespace Backend.Tests.WebApi
{
    public class V12EndpointRulesTests
    {
        [Fact]
        public void AccessRightsTravelAsBitsAndAnySharedBitGrants()
        {
            var kvmAndPower = new AccessRights(false) { HasKvmAccess = true, HasPowerOperationsAccess = true };
            var powerOnly = new AccessRights(false) { HasPowerOperationsAccess = true };

            Assert.Equal(33, kvmAndPower.ToInt());
            Assert.True(33.ToObject().HasPowerOperationsAccess);
            Assert.True(AccessRights.HasAnyAccess(powerOnly, kvmAndPower.ToInt()));
            Assert.False(AccessRights.HasAnyAccess(powerOnly, 1));
            Assert.False(AccessRights.HasAnyAccess(powerOnly, -1));
        }

        [Theory]
        [InlineData(0u, IntelAmtControlMode.Notprovisioned)]
        [InlineData(4u, IntelAmtControlMode.Admin)]
        [InlineData(6u, IntelAmtControlMode.Client)]
        public void ControlModeComesFromTheClientBitBeforeTheAdminBit(uint flags, IntelAmtControlMode expected)
        {
            Assert.Equal(expected, new EndpointRepository(null, null, null).GetAmtControlModeFromFlags(flags));
        }

        [Theory]
        [InlineData(AmtProvisioningKeyState.PendingPhase2, "USBX-XXXX", "RecordStateUSBKey")]
        [InlineData(AmtProvisioningKeyState.PendingPhase2, "1234-5678", "RecordStatePendingConfiguration")]
        [InlineData(AmtProvisioningKeyState.MeshPolicy, "1234-5678", "AutoProvisioningEnabled")]
        public void SetupRecordStatesHaveTheirDisplayKeys(AmtProvisioningKeyState state, string pid, string expected)
        {
            Assert.Equal(expected, new AmtSetupRepository().GetStateString(state, pid));
        }
    }
}
