using System.Runtime.Serialization;
using MeshInterface;
using MeshServer;
using Xunit;

namespace Backend.Tests.MeshServer
{
    public class AgentVersionControlTests
    {
        private static NodeInfoBlock Agent(ushort agentType, uint agentVersion)
        {
            // The block's own constructor is kept for Unserialize; only the computer information matters here.
            var block = (NodeInfoBlock)FormatterServices.GetUninitializedObject(typeof(NodeInfoBlock));
            block.ComputerInfo = new ComputerInformationStruct { AgentType = agentType, AgentVersion = agentVersion };
            return block;
        }

        private static AgentVersionControl Store()
        {
            var control = new AgentVersionControl();
            control.agentStore[4] = new AgentVersionControl.AgentStoreEntry(20315, new byte[] { 1, 2, 3 });
            return control;
        }

        [Fact]
        public void OlderAgentOfAStoredTypeGetsTheStoredBinary()
        {
            var action = Store().CheckAgentUpdate(Agent(4, 20314), out byte[] bin);
            Assert.Equal(MeshAgent.UpdateAction.PendingDownload, action);
            Assert.Equal(new byte[] { 1, 2, 3 }, bin);
        }

        [Theory]
        [InlineData(4, 20315u)] // same version
        [InlineData(2, 100u)]   // a type the store has no binary for
        public void AgentIsLeftAloneUnlessTheStoreHoldsANewerBinaryOfItsType(ushort agentType, uint agentVersion)
        {
            var action = Store().CheckAgentUpdate(Agent(agentType, agentVersion), out byte[] bin);
            Assert.Equal(MeshAgent.UpdateAction.None, action);
            Assert.Null(bin);
        }
    }
}
