/*
 * Declares reading a WS-Man class from an endpoint for a caller. The results come back as a list
 * of key–value string lists, alongside an EndpointOpStatus.
 */
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshInterface;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IWsManBrowserRepository
    {
        Task<Tuple<EndpointOpStatus, List<List<KeyValuePair<string,string>>>>> GetWsManClassData(string endpointId, CallerUserInfo callerInfo, WsManClass wsmanClass);
    }
}
