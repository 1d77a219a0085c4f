/*
 * Wraps WS-Management calls on IPS_AlarmClockOccurrence instances. It enumerates them, creates one
 * and returns a uint, or deletes the one named by its CIM keys.
 */
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using System.Collections.ObjectModel;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
	public interface IAmtAlarmClockWsManWrapper
	{
		Collection<IPS_AlarmClockOccurrence> EnumerateAlarmClocks(IWSManClient wsManClient);
		uint SetAlarmClock(IPS_AlarmClockOccurrence ipsAlarmClockInstance, IWSManClient wsManClient);
		void DeleteAlarmClocks(IWSManClient wsManClient, IPS_AlarmClockOccurrence.CimKeys keys);
	}
}
