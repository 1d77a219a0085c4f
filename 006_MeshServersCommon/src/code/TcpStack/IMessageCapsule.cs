/*
 * Declares feeding a message to the parser one byte-array chunk at a time.
 */
using System.Net.Http;

namespace MeshServersCommon.code.TcpStack
{
    public interface IMessageCapsule
    {
        void ParseMessageByChunks(byte[] chunk);
    }
}
