using System;
using Intel.Manageability.Cim.Typed;

namespace ManageabilityStack
{
    /// <summary>
    /// The firmware clock of one managed machine over its WS-Man connection.
    /// </summary>
    public class AmtNetworkTime
    {
        private readonly WsManCore WsMan;

        public AmtNetworkTime(WsManCore wsman)
        {
            WsMan = wsman ?? throw new NullReferenceException("wsman");
        }

        /// <summary>
        /// Sets the firmware clock to newTime (UTC): the firmware's own time is read first and
        /// handed back with the new time, as the time synchronization protocol asks.
        /// </summary>
        public AmtCallStatus SetHighAccuracyTimeSynch(DateTime newTime)
        {
            var service = new AMT_TimeSynchronizationService(WsMan.Client);
            var status = (AmtCallStatus)service.GetLowAccuracyTimeSynch(out uint ta0);
            if (status != AmtCallStatus.SUCCESS)
            {
                return status;
            }
            uint time = Utils.DateToClock(newTime);
            return (AmtCallStatus)service.SetHighAccuracyTimeSynch(ta0, time, time);
        }
    }
}
