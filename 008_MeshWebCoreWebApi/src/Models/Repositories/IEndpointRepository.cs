using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using MeshInterface;
using MeshServersCommon.code.ServerSettings;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using ManageabilityStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IEndpointRepository
    {
        /// <summary>
        /// callerInfo may be omitted. A precise power state is requested only when
        /// getPrecisePowerState is set, and it defaults to false.
        /// </summary>
        Task<Endpoint> GetEndpointByIdAsync(byte[] endpointIdBytes, CallerUserInfo callerInfo = null, bool getPrecisePowerState = false);
        Task<EndpointListDto<Endpoint>> GetEndpointDetailsAsync(string domainEntities, IEnumerable<byte[]> endpointIds);
        Task<List<EndpointSummary>> GetEndpointSummariesAsync(string domainEntities, string endpointGroupId);
        Task<EndpointListDto<EndpointSummary>> GetEndpointSummariesAsync(string domainEntities, IEnumerable<byte[]> endpointIds);

        /// <summary>
        /// Stops any active USB redirection session for the endpoint based on the endpoint ID.
        /// </summary>
        /// <param name="endpointIdBytes">The ID of the endpoint for which to stop the USB redirection session. Your endpoint ID for a client will NOT be the same as your AMT.</param>
        /// <param name="userId">User Id recorded as the principal for the operation</param>
        /// <returns>Task object for signalling operation completion</returns>
        Task StopActiveUsbrSession(byte[] endpointIdBytes, Guid userId);

        void DeleteEndpoint(byte[] endpointIdBytes);

        // A helper method to bridge the gap between the WebAPI and legacy code. Because the legacy code has very tight coupling with database and it is not testable. This method allows protecting the legacy code and introduce an abstract type.
        IEnumerable<string> GetNodeNameWrapper(List<byte[]> endpointIdBytesList);

        /// <summary>
        /// The bool is the outcome, and both info blocks come back through out parameters.
        /// </summary>
        bool GetNodeInformationWrapper(byte[] endpointIdBytes, out PolicyInfoBlock mi, out NodeInfoBlock ni);

        Task<bool> Exists(byte[] endpointId);

        /// <summary>
        /// Produces the string form of a user's domain identities, the same type the domainEntities
        /// parameters of the query methods take.
        /// </summary>
        string GetAllDomainIdentitiesToStr(string username);

        /// <summary>
        /// Status and hardware info come back together, so check the status before using the info.
        /// </summary>
        Task<Tuple<EndpointOpStatus, EndpointAmtHardwareInfo>> GetEndpointAmtHardwareInfoAsync(string endpointId, CallerUserInfo callerInfo);
        Task<bool> CheckIfEndpointIsRoutableAsync(byte[] endpointIdBytes);
        Task<NodeInfoBlock> GetNodeInformation(byte[] endpointIdBytes);

        /// <summary>
        /// Check if the computer name has any of the restricted names/characters. Check with the case insensitive.
        ///  https://blogs.technet.microsoft.com/askds/2011/03/10/making-sense-of-groups-with-the-same-name-in-windows-active-directory/
        /// </summary>
        /// <param name="computername">Computer Name of ED</param>
        /// <param name="fullComputerName">True=fqdn, or False if we should use netbios</param>
        /// <returns></returns>
        bool IsComputerNameInvalid(string computername, bool fullComputerName);
        bool IsValidFirmwareForUsbrWithCira(string meVersion);
        Task<EndpointSummaryCount> GetEndpointSummaryCountsAsync(string domainEntities);

        Task<(EndpointOpStatus status, EndpointAmtBootCapabilitiesResponse bootCapabilities)> GetEndpointAmtPlatformCapabilitiesAsync(string endpointId, CallerUserInfo callerInfo);
        /// <summary>
        /// Every filter is optional and defaults to null. Several computer-name filters can be
        /// given at once.
        /// </summary>
        Task<List<Endpoint>> GetEndpointsDetailsAsync(string domainEntities, byte[] endpointGroupId = null, string computerName = null, string computerNameStartsWith = null, string computerNameContains = null);

        /// <summary>
        /// Return NodeDTO's from endpointsIds belonging to Domain Entity
        /// </summary>
        /// <param name="domainEntities">identifier of DomainEntity</param>
        /// <returns>Task<IEnumerable<NodeDTO>></returns>
        Task<IEnumerable<NodeDTO>> GetNodeDTOsAsync(string domainEntities);
    }
}
