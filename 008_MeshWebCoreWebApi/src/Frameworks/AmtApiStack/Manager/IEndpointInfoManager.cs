/*
 * Declares endpoint queries for hardware info, boot capabilities and raw WS-Management class data,
 * each keyed by user and endpoint id. Each returns an EndpointOpStatus paired with the data, and
 * callers should check the status before reading the data.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshInterface;
using System;
using System.Collections.Generic;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager
{
    public interface IEndpointInfoManager
    {
        Tuple<EndpointOpStatus, EndpointAmtHardwareInfo> GetHardwareInfo(Guid userId, string userName, string endpointId);
        (EndpointOpStatus status, EndpointAmtBootCapabilities amtBootCapabilities) GetPlatformCapabilities(Guid userId, string userName, string endpointId);
        Tuple<EndpointOpStatus, List<List<KeyValuePair<string, string>>>> GetWsManClassData(Guid userId, string userName, string endpointId, WsManClass wsManClass);
    }
}
