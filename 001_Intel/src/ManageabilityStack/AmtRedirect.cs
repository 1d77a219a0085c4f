using System;

namespace ManageabilityStack
{
    /// <summary>
    /// Redirection (SOL and IDE-R) of one managed machine over its WS-Man connection.
    /// </summary>
    public class AmtRedirect
    {
        private readonly WsManCore WsMan;

        public AmtRedirect(WsManCore wsman)
        {
            WsMan = wsman ?? throw new NullReferenceException("wsman");
        }
    }
}
