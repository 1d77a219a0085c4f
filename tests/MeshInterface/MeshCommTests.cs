using System;
using System.Net;
using LinkTrak;
using MeshInterface;
using Xunit;

namespace Backend.Tests.MeshInterface
{
    public class MeshCommTests
    {
        // A command 31 record: 4-byte header, 32-byte node id, state, power, 4 big-endian seconds, address.
        private static byte[] Target(byte state, byte power, int seconds, byte[] addr)
        {
            byte[] data = new byte[4 + 32 + 2 + 4 + 1 + addr.Length];
            data[1] = 31;
            for (int i = 0; i < 32; i++) data[4 + i] = (byte)i;
            data[36] = state;
            data[37] = power;
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(seconds)).CopyTo(data, 38);
            data[42] = (byte)addr.Length;
            addr.CopyTo(data, 43);
            return data;
        }

        [Fact]
        public void UnserializeTargetReadsStatePowerAndAddress()
        {
            var t = MeshComm.UnserializeTarget(Target((byte)ConnectionState.ConnectedUpdate, (byte)PowerState.PowerOff, 10, new byte[] { 10, 0, 0, 7 }), 0);
            Assert.Equal(ConnectionState.ConnectedUpdate, t.state);
            Assert.Equal(PowerState.PowerOff, t.power);
            Assert.Equal("10.0.0.7", t.addr.ToString());
            Assert.StartsWith("000102", t.targetnode, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void UnserializeTargetsSkipsOldEntriesAndRejectsBadState()
        {
            byte[] fresh = Target((byte)ConnectionState.Present, 0, 5, new byte[4]);
            byte[] old = Target((byte)ConnectionState.Present, 0, 3000, new byte[4]);
            byte[] msg = new byte[4 + fresh.Length + old.Length];
            msg[1] = 6;
            msg[3] = (byte)msg.Length;
            fresh.CopyTo(msg, 4); // an entry of a command 6 message has the same layout
            old.CopyTo(msg, 4 + fresh.Length);
            var list = MeshComm.UnserializeTargets(msg, 0);
            Assert.Single(list);
            Assert.Equal(ConnectionState.Present, list[0].state);

            msg[4 + 36] = 11; // a state above 10 rejects the whole message
            Assert.Null(MeshComm.UnserializeTargets(msg, 0));
        }
    }
}
