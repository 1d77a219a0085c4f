/*
 * Declares listing, adding and deleting an endpoint's alarm clocks, keyed by user and endpoint id.
 * Delete returns a nullable EndpointOpStatus, so callers must handle null.
 */
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using System;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager
{
	public interface IAlarmClockManager
	{
		Tuple<EndpointOpStatus, List<DataModels.AmtAlarmClock>> GetAlarmClocks(Guid userId, string userName, string endpointId);
		EndpointOpStatus PostAlarmClock(Guid userId, string userName, string endpointId, DataModels.AmtAlarmClock amtAlarmClock);
		EndpointOpStatus? DeleteAlarmClock(Guid userId, string userName, string endpointId, string name);
	}
}
