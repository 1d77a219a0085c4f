/*
 * Groups an integer counter with two pairs of TcpClient and SslStream as a plain settable record
 * that has no behaviour of its own.
 */
using System.Net.Sockets;
using System.Net.Security;

namespace MeshServersCommon.code.MiniRouter
{
    public class MiniRouterClients
    {
        public int Counter { get; set; }
        public TcpClient Client { get; set; }
        public SslStream CStream { get; set; }
        public TcpClient TClient { get; set; }
        public SslStream TStream { get; set; }
    }
}
