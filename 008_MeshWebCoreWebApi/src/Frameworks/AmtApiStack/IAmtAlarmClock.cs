/*
 * Declares alarm-clock operations on an AMT endpoint: list, set and delete. Each takes the
 * requesting user's name and Guid, the endpoint id, and the WS-Management client used to reach the
 * endpoint.
 */
using System.Collections.Generic;
using Intel.Manageability.WSManagement;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    public interface IAmtAlarmClock
    {
        List<DataModels.AmtAlarmClock> EnumerateAlarmClocks(string userName, System.Guid userId, string endpointId, IWSManClient wsManClient);
        bool SetAlarmClock(string userName, System.Guid userId, DataModels.AmtAlarmClock amtAlarmClock, string endpointId, IWSManClient wsManClient);
        /// <summary>
        /// Deletion receives the total alarm count along with the alarm to remove.
        /// </summary>
        bool DeleteAlarmClock(string userName, System.Guid userId, string endpointId, DataModels.AmtAlarmClock alarm, int totalAlarms, IWSManClient wsManClient);
    }
}
