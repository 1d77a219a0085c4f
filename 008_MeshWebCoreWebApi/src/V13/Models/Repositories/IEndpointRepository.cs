using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshInterface;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    /// <summary>
    /// Endpoint ids arrive as byte arrays in most members but as strings in the AMT hardware and
    /// capability calls, so callers must pass the form each member expects.
    /// </summary>
    public interface IEndpointRepository
    {
        /// <summary>
        /// Retrieves specific endpoint information from Endpoint Table. IMPORTANT: This method should only be invoked
        /// AFTER verifying the user has permissions to retrieve the information. In addition, the method is READ ONLY,
        /// and only returns endpoints which are within the user's domain.
        /// </summary>
        /// <param name="endpointIdBytes">Endpoint's guid in byte array format.</param>
        Task<Endpoint> GetEndpointByIdAsync(byte[] endpointIdBytes);


        /// <summary>
        /// Summaries are scoped by a domainEntities string and an endpoint group id. Both are
        /// passed as strings, not parsed ids.
        /// </summary>
        Task<List<EndpointSummary>> GetEndpointSummariesAsync(string domainEntities, string endpointGroupId);

        /// <summary>
        /// Stop Active Usbr Session
        /// </summary>
        Task StopActiveUsbrSession(byte[] endpointIdBytes, Guid userId);

        void DeleteEndpoint(byte[] endpointIdBytes);

        IEnumerable<string> GetNodeNameWrapper(List<byte[]> endpointIdBytesList);

        /// <summary>
        /// The result is a bool. C# requires both out blocks to be assigned on every return path,
        /// so check the result before reading mi and ni.
        /// </summary>
        bool GetNodeInformationWrapper(byte[] endpointIdBytes, out PolicyInfoBlock mi,out NodeInfoBlock ni);

        Task<bool> Exists(byte[] endpointId);
        /// <summary>
        /// Synchronous, unlike most members here. It reduces a user name to a single string of
        /// domain identities.
        /// </summary>
        string GetAllDomainIdentitiesToStr(string username);

        /// <summary>
        /// Retrieves Hardware Info from EndpointAMT and EndpointAMTVersions tables. IMPORTANT: This method should only be invoked
        /// AFTER verifying the user has permissions to retrieve the information. In addition, the method is READ ONLY,
        /// and only returns endpoints which are within the user's domain.
        /// </summary>
        Task<Tuple<EndpointOpStatus, EndpointAmtHardwareInfo>> GetEndpointAmtHardwareInfoAsync(string endpointId, CallerUserInfo callerInfo);
        Task<bool> CheckIfEndpointIsRoutableAsync(byte[] endpointIdBytes);
        Task<NodeInfoBlock> GetNodeInformation(byte[] endpointIdBytes);
        /// <summary>
        /// Returns true when the name is invalid, so the sense is inverted compared with the other
        /// checks. fullComputerName selects which form of the name is checked.
        /// </summary>
        bool IsComputerNameInvalid(string computername, bool fullComputerName);
        bool IsValidFirmwareForUsbrWithCira(string meVersion);

        /// <summary>
        /// Scoped by a domainEntities string, the same as GetEndpointSummariesAsync.
        /// </summary>
        Task<EndpointSummaryCount> GetEndpointSummaryCountsAsync(string domainEntities);

        /// <summary>
        ///  Retrieves endpoint's AMT Platform Capabilities. IMPORTANT: This method should only be invoked
        /// AFTER verifying the user has permissions to retrieve the information. In addition, the method is READ ONLY,
        /// and only returns endpoints which are within the user's domain.
        /// </summary>
        Task<Tuple<EndpointOpStatus, EndpointAmtBootCapabilitiesResponse, bool>> GetEndpointAmtPlatformCapabilitiesAsync(string endpointId, MeshWebCore.WebApi.Helpers.CallerUserInfo callerInfo);
    }
}
