/*
 * Declares the endpoint data contract. Most members address an endpoint by its raw byte-array id.
 * The two Amt queries differ: they take a string id plus the caller's CallerUserInfo, and return
 * an EndpointOpStatus paired with their result in a Tuple. Other members look up, list, count or
 * delete endpoints, stop a Usbr session for a given user, and check computer names or an ME
 * version string.
 */
using MeshInterface;
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IEndpointRepository
    {
        Task<Endpoint> GetEndpointByIdAsync(byte[] endpointIdBytes);
        Task<List<EndpointSummary>> GetEndpointSummariesAsync(string domainEntities, string endpointGroupId);
        Task StopActiveUsbrSession(byte[] endpointIdBytes, Guid userId);
        void DeleteEndpoint(byte[] endpointIdBytes);
        IEnumerable<string> GetNodeNameWrapper(List<byte[]> endpointIdBytesList);
        /// <summary>
        /// Returns a bool and hands back its two info blocks through out parameters, so an
        /// implementation must assign both before it returns, whatever the bool says.
        /// </summary>
        bool GetNodeInformationWrapper(byte[] endpointIdBytes, out PolicyInfoBlock mi, out NodeInfoBlock ni);
        Task<bool> Exists(byte[] endpointId);
        string GetAllDomainIdentitiesToStr(string username);
        Task<Tuple<EndpointOpStatus, EndpointAmtHardwareInfo>> GetEndpointAmtHardwareInfoAsync(string endpointId, CallerUserInfo callerInfo);
        Task<bool> CheckIfEndpointIsRoutableAsync(byte[] endpointIdBytes);
        Task<NodeInfoBlock> GetNodeInformation(byte[] endpointIdBytes);
        bool IsComputerNameInvalid(string computername, bool fullComputerName);
        bool IsValidFirmwareForUsbrWithCira(string meVersion);
        Task<EndpointSummaryCount> GetEndpointSummaryCountsAsync(string domainEntities);
        /// <summary>
        /// The Tuple carries a status, the boot capabilities response, and a third bool item.
        /// </summary>
        Task<Tuple<EndpointOpStatus, EndpointAmtBootCapabilitiesResponse, bool>> GetEndpointAmtPlatformCapabilitiesAsync(string endpointId, CallerUserInfo callerInfo);
    }
}
