/*
 * Wraps a DotNetWSManClient built from connection settings and exposes it only through the
 * IWSManClient interface. CreateWsManCore is the only way to build one, since the constructor is
 * private, and it returns null instead of throwing when the client constructor fails.
 */
using System;
using Intel.Manageability.WSManagement;
using System.Security.Cryptography.X509Certificates;

namespace ManageabilityStack
{
    public class WsManCore
    {
        readonly DotNetWSManClient WsmanClient;

        public IWSManClient Client { get { return WsmanClient; } }
        
        public static WsManCore CreateWsManCore(int amtPort, String host, UInt16 port, String user, String pass, bool tls, X509Certificate2 cert, byte[] endpointId)
        {
            DotNetWSManClient WsmanClient;

            try 
            {
                 WsmanClient = new DotNetWSManClient(host, port, amtPort, user, pass, tls, user.IndexOf("\\") > 0, null, cert, null, endpointId);
            } 
            catch(Exception) { return null; }
            return new WsManCore(WsmanClient);
        }

        private WsManCore(DotNetWSManClient WsmanClient)
        {
            this.WsmanClient = WsmanClient;            
        }

        public void WsmanException(Exception e)
        {           
        }
    }
}
