/*
 * Forwards a message as an event stamped with the current UTC time to the static NetworkManager.
 * It does nothing until that field is set, and any exception from the send is discarded.
 */
using System;

namespace PlatformManagerServer
{
    public static class MasterLog
    {
        public static NetworkManager NetworkManager;
        public static void Debug(NetworkManager.EventSeverity type , string msg)
        {
            if(NetworkManager!=null)
            {
                try
                {
                    NetworkManager.SendEvent(type, DateTime.UtcNow, msg);
                }
                catch (Exception)
                {                    
                }
            }
        }
    }
}
