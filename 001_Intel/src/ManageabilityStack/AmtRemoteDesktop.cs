using System;

namespace ManageabilityStack
{
    /// <summary>
    /// Remote desktop (KVM) of one managed machine over its WS-Man connection.
    /// </summary>
    public class AmtRemoteDesktop
    {
        private readonly WsManCore WsMan;

        public AmtRemoteDesktop(WsManCore wsman)
        {
            WsMan = wsman ?? throw new NullReferenceException("wsman");
        }
    }
}
