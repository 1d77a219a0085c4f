/*
 * Declares reading a WS-Management class from an endpoint as lists of key-value string pairs.
 */
using System;
using System.Collections.Generic;
using Intel.Manageability.WSManagement;
using MeshInterface;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    public interface IWsManBrowser
    {
        List<List<KeyValuePair<string, string>>> GetWsManClassData(Guid userId, WsManClass wsManClass, IWSManClient wsManClient);
    }
}
