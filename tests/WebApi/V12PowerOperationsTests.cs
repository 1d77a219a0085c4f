using MeshInterface;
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
    }
}
