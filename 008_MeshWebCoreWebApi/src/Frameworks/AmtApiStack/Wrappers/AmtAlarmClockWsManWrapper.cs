using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using System.Collections.ObjectModel;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
    /// <summary>
    /// AMT alarm clock management stack wrapper
    /// Realizes and wraps operations such as get, put and operational actions.
    /// </summary>
    public class AmtAlarmClockWsManWrapper : IAmtAlarmClockWsManWrapper
    {
        /// <summary>
        /// Get the enumeration of alarm clock occurrence object
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <returns></returns>
        public Collection<IPS_AlarmClockOccurrence> EnumerateAlarmClocks(IWSManClient wsManClient)
        {
            // Returns every alarm occurrence on the device. The collection can be empty.
            return IPS_AlarmClockOccurrence.Enumerate(wsManClient);
        }

        /// <summary>
        /// Set the alarm clock object and return a result code
        /// </summary>
        /// <param name="ipsAlarmClockInstance"></param>
        /// <param name="wsManClient"></param>
        /// <returns></returns>
        public uint SetAlarmClock(IPS_AlarmClockOccurrence ipsAlarmClockInstance, IWSManClient wsManClient)
        {
            var amtAlarmClockService = new AMT_AlarmClockService(wsManClient);
            // ReSharper disable once RedundantAssignment - AddAlarm requires this out parameter, although not immediately used.
            CimReference setAlarmClockReference;
            // The reference to the new alarm is discarded. Callers learn the outcome only from the
            // returned firmware code.
            return amtAlarmClockService.AddAlarm(ipsAlarmClockInstance, out setAlarmClockReference);
        }

        /// <summary>
        /// Delete the alarm clock occurrence object for the corresponding control mode and alarm keys.
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <param name="keys"></param>
        public void DeleteAlarmClocks(IWSManClient wsManClient, IPS_AlarmClockOccurrence.CimKeys keys)
        {
            // Only the occurrence matching the given keys is removed.
            IPS_AlarmClockOccurrence.Delete(wsManClient, keys);
        }
    }
}
