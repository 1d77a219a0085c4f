using System;
using System.Collections.ObjectModel;
using System.Linq;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using MeshInterface;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;
using MeshWebCore.WebApi.V12.Controllers;
using MeshWebCore.WebApi.V12.Models;
using Xunit;
using static MeshServersCommon.MeshDatabase;

namespace Backend.Tests.WebApi
{
    public class V12PowerOperationsTests
    {
        // The audit action of an out-of-band power route is looked up by "<command> <is batch>".
        // A duplicate key would make every route of the controller fail at construction.
        [Fact]
        public void OutOfBandAuditActionsAreKeyedByCommandAndBatch()
        {
            var actions = new EndpointOOBOperationsV12Controller(null, null, null, null).EventActionsDictionary;

            Assert.Equal(LogEventAction.EndpointOOBOperation_Multiple_Hibernate, actions[$"{MeshPowerCommands.Hibernate} {true}"]);
            Assert.Equal(LogEventAction.EndpointOOBOperations_Single_Hibernate, actions[$"{MeshPowerCommands.Hibernate} {false}"]);
            Assert.Equal(LogEventAction.EndpointOOBOperations_Single_PowerCycleToIderIsoSol, actions[$"{MeshPowerCommands.PowerCycleToIderIsoSol} {true}"]);
        }

        [Theory]
        [InlineData(MeshPowerCommands.PowerOffSoft, AmtPowerStates.PowerOffSoft)]
        [InlineData(MeshPowerCommands.PowerCycleToIderIsoSol, AmtPowerStates.PowerCycleOffHard)]
        [InlineData(MeshPowerCommands.Beep, AmtPowerStates.Unknown)]
        public void PowerCommandsMapToTheAmtPowerStateTheySet(MeshPowerCommands command, AmtPowerStates expected)
        {
            Assert.Equal(expected, new AMTPowerStatesResult().mapMeshPowerCommandsToAmtPowerStates(command));
        }

        private class AlarmClocks : IAmtAlarmClockWsManWrapper
        {
            public bool IgnoresDelete;
            private int count = 1;
            public Collection<IPS_AlarmClockOccurrence> EnumerateAlarmClocks(IWSManClient c) => new Collection<IPS_AlarmClockOccurrence>(Enumerable.Range(0, count).Select(i => new IPS_AlarmClockOccurrence()).ToList());
            public uint SetAlarmClock(IPS_AlarmClockOccurrence alarm, IWSManClient c) => 0;
            public void DeleteAlarmClocks(IWSManClient c, IPS_AlarmClockOccurrence.CimKeys keys) { if (!IgnoresDelete) count = 0; }
        }

        // An alarm the device still lists after every delete is not reported deleted.
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void AlarmIsReportedDeletedOnlyOnceTheDeviceNoLongerListsIt(bool ignoresDelete, bool deleted)
        {
            var alarm = new MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.AmtAlarmClock { Name = "Wake" };
            Assert.Equal(deleted, new AmtAlarmClock(null, new AlarmClocks { IgnoresDelete = ignoresDelete }).DeleteAlarmClock("admin", Guid.Empty, "E1", alarm, 1, null));
        }
    }
}
