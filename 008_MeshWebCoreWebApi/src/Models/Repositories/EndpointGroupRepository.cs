/*
 * Maps endpoint groups between the web API models and stored mesh rows, whose MeshData column
 * holds a serialized PolicyInfoBlock. Reads unpack that block into permission flags and a timeout.
 * Creation runs the other way: SetupPolicyInfoBlock builds a block from the request, app settings
 * and the tenant, and CreateEndpointGroup serializes it into a MeshModel that it hands to
 * MeshManager. Group ids arrive as hex strings and are turned into bytes with MeshUtils.HexToBytes
 * before they are used. Methods that query directly open and dispose their own EmaEntityDataModel.
 * The only instance state is the two helper objects created with the repository.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using TaldaVel.MeshAgent;
using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Models;
using MeshWebCore.Common;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models.EntityData;
using System.Web;
using System.IO;
using Mesh = MeshWebCore.WebApi.Models.EntityData.Mesh;
using System.Net;
using System.Configuration;
using System.Data.Entity;
using System.Net.Sockets;
using MeshUtils = TaldaVel.MeshAgent.MeshUtils;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class EndpointGroupRepository : IEndpointGroupRepository
    {
        /// <summary>
        /// Supplies CreatePolicyBlock and the certificate cleanup that CreateEndpointGroup runs
        /// after serializing.
        /// </summary>
        private readonly IEndpointGroupOperation _endpointGroupOperation = new EndpointGroupOperation();
        /// <summary>
        /// Provides the AMT password that SetupPolicyInfoBlock passes to CreatePolicyBlock.
        /// </summary>
        private readonly IRandomStringGenerator _randomStringGenerator = new RandomStringGenerator();
        public EndpointGroupRepository() {}

        public async Task<EndpointGroup> GetById(string endpointGroupIdHex)
        {
            byte[] endpointGroupId = MeshUtils.HexToBytes(endpointGroupIdHex);
            Mesh endpointGroup = null;

            using (var dbcontext = new EmaEntityDataModel())
            {
                // SingleOrDefaultAsync returns null when no row matches and throws if more than
                // one row has this id.
                endpointGroup = await dbcontext.Meshs.Where(x => x.MeshID == endpointGroupId).SingleOrDefaultAsync();
            }

            if (endpointGroup == null)
                return null;

            // Permissions and the consent timeout are not stored as columns; they are read back
            // out of the serialized policy block.
            PolicyInfoBlock policyBlock = PolicyInfoBlock.Unserialize(endpointGroup.MeshData);

            // AllowP2P is the one permission not read from the web service flags: it comes from
            // IsPeerToPeerDisabled, inverted.
            EndpointGroupPermissions permissions = new EndpointGroupPermissions
            {
                AllowAlert = policyBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Alert),
                AllowWakeup = policyBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Wakeup),
                AllowSleep = policyBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Sleep),
                AllowReset = policyBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Reset),
                AllowTcpCommunication = policyBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.TcpRelay),
                AllowConsole = policyBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Command),
                AllowKvm = policyBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Kvm),
                AllowFileAccess = policyBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Files),
                AllowWmi = policyBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Manage),
                AllowLocation = policyBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Location),
                AllowP2P = !policyBlock.IsPeerToPeerDisabled(),
                AllowUserConsentKVM = policyBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.UserConsentKvm)
            };

            // The block stores the consent timeout in milliseconds and the API reports seconds,
            // e.g. 30000 becomes 30, reversing the multiplication in SetupPolicyInfoBlock.
            EndpointGroup returnedEndpointGroup = new EndpointGroup
            {
                EndpointGroupId = endpointGroupIdHex,
                LastUpdated = endpointGroup.LastUpdate,
                Name = endpointGroup.Name,
                Description = endpointGroup.Description,
                TenantId = endpointGroup.TenantId.ToString(),
                Permissions = permissions,
                UserConsentKVM_Timeout = (ushort)(policyBlock.UserConsentKvmTimeout / 1000)
            };

            // Values read from the database carry an unspecified Kind; marking them UTC lets
            // serializers emit them as UTC, matching the DateTime.UtcNow that UpdateEndpointGroup
            // writes.
            if (returnedEndpointGroup.LastUpdated.HasValue)
                returnedEndpointGroup.LastUpdated = DateTime.SpecifyKind(endpointGroup.LastUpdate.Value, DateTimeKind.Utc);

            return returnedEndpointGroup;
        }

        public List<EndpointGroupSummary> GetEndpointGroups(MeshIdentityUser meshIdentityUser)
        {
            List<EndpointGroupSummary> endpointGroupSummaries = new List<EndpointGroupSummary>();

            // The identity string is passed as the user-id list for MeshManager's multi-user
            // lookup; when it is null or empty a fixed zero GUID is sent instead, so the query
            // still receives an id.
            string allDomainIdentitiesStr = WebTools.GetAllDomainIdentitiesToStr(meshIdentityUser);
            if (string.IsNullOrEmpty(allDomainIdentitiesStr))
                allDomainIdentitiesStr = "00000000-0000-0000-0000-000000000000";
            
            List<Dictionary<string, object>> meshDataResult = MeshManager.GetMeshListByMultipleUserId(allDomainIdentitiesStr);
            // Each row is read by column name with direct casts, so MeshID must come back as
            // bytes, Name as a string and NodeCount as an int, or the cast throws.
            meshDataResult.ForEach(dr => endpointGroupSummaries.Add(new EndpointGroupSummary
            {
                EndpointGroupId = MeshUtils.BytesToHex((byte[])dr["MeshID"]),
                Name = (string)dr["Name"],
                EndpointCount = (int)dr["NodeCount"]
            }));

            return endpointGroupSummaries;
        }

        public async Task<PolicyInfoBlock> CreateEndpointGroup(NewEndpointGroup endpointGroup, Guid userId)
        {
            // The tenant is taken from the calling user's record; a missing user and a user
            // without a tenant both end in null.
            Guid? tenantId = MeshServersCommon.UserRoleSystem.Managers.UserManager.GetUserById(userId)?.TenantId;

            //tenant cannot be null for this operation
            if (!tenantId.HasValue)
                return null;

            PolicyInfoBlock policyBlock = SetupPolicyInfoBlock(endpointGroup, tenantId.Value, userId);

            if (policyBlock == null)
            {
                return null;
            }

            // The stored row copies id, serial, name and serialized bytes from the block, so the
            // row and the returned block describe the same policy.
            MeshModel mesh = new MeshModel();
            mesh.MeshId = policyBlock.PolicyID;
            mesh.MeshSerial = (int)policyBlock.Serial;
            mesh.MeshData = policyBlock.Serialize();
            mesh.Name = policyBlock.Name;
            mesh.Description = endpointGroup.Description;
            mesh.TenantId = tenantId;

            // Runs after Serialize, so the stored MeshData was captured before the certificate in
            // the block is cleaned up and disposed.
            _endpointGroupOperation.CleanupAndDisposeCertInPolicyBlock(policyBlock);

            // Null is returned for a failed insert and also, earlier, for a missing tenant or a
            // failed block setup, so callers cannot tell these cases apart from the result.
            if (MeshManager.AddMesh(mesh, userId))
                return await Task.FromResult(policyBlock);

            return await Task.FromResult<PolicyInfoBlock>(null);
        }

        public async Task<bool> DeleteEndpointGroup(string endpointGroupId, Guid userId)
        {
            using (var dbcontext = new EmaEntityDataModel())
            {
                var endpointGroupIdBytes = MeshUtils.HexToBytes(endpointGroupId);
                var param1 = new System.Data.SqlClient.SqlParameter("@MeshId", MeshUtils.HexToBytes(endpointGroupId));
                // The stored procedure does the deletion; its reported affected-row count decides
                // the result, so zero rows gives false.
                int queryResult = await dbcontext.Database.ExecuteSqlCommandAsync("exec [dbo].[Meshs_DeleteByMeshId] @MeshId", param1);
                if (queryResult == 0)
                    return false;
                else
                    return true;
            }
        }

        public async Task<bool> UpdateEndpointGroup(EndpointGroup endpointGroup, Guid userId)
        {
            byte[] endpointGroupIdBytes = MeshUtils.HexToBytes(endpointGroup.EndpointGroupId);
            LoggerWrapper logger = WebApiLogger.GetNLogger(userId);

            using (var dbcontext = new EmaEntityDataModel())
            {
                // Only the description and timestamp are copied from the request below; name,
                // tenant and permissions in the model stay as stored.
                Mesh existingEndpointGroup = await dbcontext.Meshs.Where(x => x.MeshID == endpointGroupIdBytes).FirstOrDefaultAsync();
                if (existingEndpointGroup == null)
                {
                    return false;
                }

                //update usage related meta data
                existingEndpointGroup.Description = endpointGroup.Description;
                existingEndpointGroup.LastUpdate = DateTime.UtcNow; //update last activity for both rsp and web api

                // Only DbUpdateException is caught, logged for the calling user and turned into
                // false; other exceptions from SaveChanges propagate.
                try
                {
                    dbcontext.SaveChanges();
                }
                catch (System.Data.Entity.Infrastructure.DbUpdateException dbue)
                {
                    logger.Error(dbue.Message);
                    return false;
                }

                return true;
            }
        }

        public byte[] GetMshFile(string endpointGroupId)
        {
            var meshId = MeshUtils.HexToBytes(endpointGroupId);
            // The stored policy bytes are fetched by the binary id; a missing group yields null
            // instead of a file.
            var policyBlock = WebTools.GetMeshBlock(meshId);

            if (policyBlock == null)
                return null;

            return MeshPolicyToMshFile(meshId, policyBlock);
        }

        /// <summary>
        /// Creates a new instance of a PolicyInfoBlock
        /// </summary>
        /// <param name="endpointGroup"></param>
        /// <param name="tenantId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        private PolicyInfoBlock SetupPolicyInfoBlock(NewEndpointGroup endpointGroup, Guid tenantId, Guid userId)
        {
            var callingUserId = userId;
            var logger = WebApiLogger.GetNLogger(callingUserId);
            // A tenant id that does not resolve stops setup with null before any block is created.
            MeshServersCommon.UserRoleSystem.Models.Tenant tenant = MeshServersCommon.UserRoleSystem.Managers.TenantManager.GetTenantById(tenantId);
            if (tenant == null)
                return null;

            (string pwGenErrorMessage, PolicyInfoBlock policyBlock) = _endpointGroupOperation.CreatePolicyBlock(endpointGroup.Name, tenant.Name, _randomStringGenerator.GenerateAmtRandomPassword());

            // CreatePolicyBlock reports failure through the message half of the tuple; any
            // non-empty message is logged and the block is discarded.
            if (!string.IsNullOrEmpty(pwGenErrorMessage))
            {
                logger.Error(pwGenErrorMessage);
                return null;
            }

            // Packs the requested permissions into the bit mask built by GetPolicyPermissions.
            policyBlock.WebPermissionFlags1 = GetPolicyPermissions(endpointGroup.Permissions);

            // A missing or non-numeric SwarmServerPort setting falls back to port 8080.
            if (!int.TryParse(ConfigurationManager.AppSettings["SwarmServerPort"], out policyBlock.WebServicePort))
                policyBlock.WebServicePort = 8080;

            // Without a SwarmServerHost setting, the host of the current HTTP request is used, so
            // this path needs a live request context.
            string sswarmHost = ConfigurationManager.AppSettings["SwarmServerHost"] ?? HttpContext.Current.Request.Url.Host;
            if (IPAddress.TryParse(sswarmHost, out var sswarmIp) && string.Compare(sswarmIp.ToString(), sswarmHost, true) == 0 && sswarmIp.AddressFamily == AddressFamily.InterNetwork)
            {
                policyBlock.WebService = new IPEndPoint(sswarmIp, policyBlock.WebServicePort);
            }
            else
            {
                policyBlock.WebServiceDns = sswarmHost;
            }

            policyBlock.WebServiceHash = WebTools.GetSwarmServerLongHash();

            // With P2P turned off, Settings gets this fixed four-value array; a null Permissions
            // object leaves Settings unchanged here.
            if ((endpointGroup.Permissions != null) && !endpointGroup.Permissions.AllowP2P)
            {
                policyBlock.Settings = new ushort[] { 13, 31, 14, 5 };
            }

            // The consent timeout is written as the pair 17 and milliseconds, placed before any
            // existing entries. For example, with P2P off and 30 seconds the result is 17, 30000,
            // 13, 31, 14, 5. The cast keeps 16 bits, so only timeouts up to 65 seconds fit.
            if ((endpointGroup.Permissions != null) && endpointGroup.Permissions.AllowUserConsentKVM)
            {
                if (policyBlock.Settings == null || policyBlock.Settings.Length == 0)
                {
                    policyBlock.Settings = new ushort[] { 17, (ushort)(endpointGroup.UserConsentKVM_Timeout*1000) };
                }
                else
                {
                    ushort[] newSettings = new ushort[policyBlock.Settings.Length + 2];
                    newSettings[0] = 17;
                    newSettings[1] = (ushort)(endpointGroup.UserConsentKVM_Timeout * 1000);
                    Array.Copy(policyBlock.Settings, 0, newSettings, 2, policyBlock.Settings.Length);
                    policyBlock.Settings = newSettings;
                }
            }

            return policyBlock;
        }

        /// <summary>
        /// Converts the a host permissions object to a custom policy permission flags setting
        /// </summary>
        /// <param name="permissions"></param>
        /// <returns></returns>
        private uint GetPolicyPermissions(EndpointGroupPermissions permissions)
        {
            // Each Allow flag adds its own power of two, so the sum equals a bitwise OR; e.g.
            // Wakeup, Reset and Kvm give 1 + 4 + 64 = 69. AllowP2P has no bit here and is carried
            // in Settings instead; null permissions give 0.
            if (permissions == null)
                return 0;

            int buffer = 0;
            if (permissions.AllowWakeup)
                buffer = buffer + 1;
            if (permissions.AllowSleep)
                buffer = buffer + 2;
            if (permissions.AllowReset)
                buffer = buffer + 4;
            if (permissions.AllowTcpCommunication)
                buffer = buffer + 8;
            if (permissions.AllowAlert)
                buffer = buffer + 16;
            if (permissions.AllowConsole)
                buffer = buffer + 32;
            if (permissions.AllowKvm)
                buffer = buffer + 64;
            if (permissions.AllowFileAccess)
                buffer = buffer + 128;
            if (permissions.AllowWmi)
                buffer = buffer + 256;
            if (permissions.AllowLocation)
                buffer = buffer + 512;
            if (permissions.AllowUserConsentKVM)
                buffer = buffer + 1024;
            return (uint)buffer;
        }

        /// <summary>
        /// Converts a Policy info block to a msh file
        /// </summary>
        /// <param name="meshid"></param>
        /// <param name="meshpolicy"></param>
        /// <returns></returns>
        public static byte[] MeshPolicyToMshFile(byte[] meshid, byte[] meshpolicy)
        {
            // Ensure that the mesh msh file has the right header
            using (MemoryStream ms = new MemoryStream())
            {
                // Writes two records with big-endian 16-bit type and length headers. The first is
                // type 16 with length 36 (4 header bytes plus the 32-byte id). The second is type
                // 17 with the policy length plus 4; e.g. a 200-byte policy yields 17, 204 and a
                // 240-byte file.
                ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)16)), 0, 2);
                ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)36)), 0, 2);
                // Exactly 32 bytes of the id are written; a shorter array makes Write throw.
                ms.Write(meshid, 0, 32);
                byte[] policyIdConst = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)17));
                // The record length is cast to short, so it fits only policies up to 32763 bytes.
                byte[] policyLength = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(meshpolicy.Length + 4)));
                ms.Write(policyIdConst, 0, 2);
                ms.Write(policyLength, 0, 2);
                ms.Write(meshpolicy, 0, meshpolicy.Length);
                return ms.ToArray();
            }
        }

        //call has to check id not null to make sure an existing name of the same endpoint group is not ignored
        public bool IsNameUnique(string name, Guid tenantId, byte[] id = null)
        {
            bool enpointGroupNameIsUnique = false;

            using (EmaEntityDataModel db = new EmaEntityDataModel())
            {
                // A name counts as taken when a stored name in the same tenant both starts and
                // ends with it. Passing the group's own id leaves that group out, so re-saving its
                // current name is not reported as a clash.
                if (id != null)
                {
                    enpointGroupNameIsUnique = (db.Meshs.Where(x => x.Name.StartsWith(name) && x.Name.EndsWith(name) && x.TenantId == tenantId && x.MeshID != id).Count() == 0 ? true : false);
                }
                else
                {
                    enpointGroupNameIsUnique = (db.Meshs.Where(x => x.Name.StartsWith(name) && x.Name.EndsWith(name) && x.TenantId == tenantId).Count() == 0 ? true : false);
                }
            }

            return enpointGroupNameIsUnique;
        }

        public async Task<bool> ExistsAsync(byte[] endpointGroupId)
        {
            bool result = false;
            using (var dbcontext = new EmaEntityDataModel())
            {
                // AnyAsync lets the database answer with an existence test instead of loading the
                // row.
                result = await dbcontext.Meshs.AnyAsync(m => m.MeshID == endpointGroupId);
            }
            return result;
        }
    }
}
