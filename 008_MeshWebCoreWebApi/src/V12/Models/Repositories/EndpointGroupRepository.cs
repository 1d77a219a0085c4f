/*
 * Stores and reads endpoint groups, each a mesh row whose MeshData holds a serialized
 * PolicyInfoBlock, and converts between that block and the API's EndpointGroup models. Group ids
 * travel through the API as hex strings and are turned into bytes for each database lookup.
 * Creating a group builds a policy block from the requested permissions, the tenant name, app
 * settings for the server host and port, and a server hash, then stores it through MeshManager.
 * Reading a group decodes the same block back into permission booleans. GetMshFile wraps a stored
 * block in a small binary envelope built by MeshPolicyToMshFile.
 */
using TaldaVel.MeshAgent;
using MeshInterface;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models.EntityData;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using static MeshInterface.PolicyInfoBlock;
using MeshUtils = TaldaVel.MeshAgent.MeshUtils;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class EndpointGroupRepository : IEndpointGroupRepository
    {
        /// <summary>
        /// Created once per repository instance. SetupPolicyInfoBlock uses it to build the policy
        /// block, and CreateEndpointGroup uses it to clean up that block's certificate.
        /// </summary>
        private readonly IEndpointGroupOperation _endpointGroupOperation = null;

        public EndpointGroupRepository()
        {
            _endpointGroupOperation = new EndpointGroupOperation();
        }

        public async Task<EndpointGroup> GetById(string endpointGroupIdHex)
        {
            // The hex id is converted once and compared byte for byte against MeshID, while the
            // original hex string is reused as EndpointGroupId in the result.
            byte[] endpointGroupId = MeshUtils.HexToBytes(endpointGroupIdHex);

            // Get the Mesh group from database
            EntityData.Mesh emaMesh = null;
            using (var dbcontext = new EmaEntityDataModel())
            {
                // SingleOrDefaultAsync yields null when no row matches and throws if more than one
                // row shares the id, so MeshID is expected to be unique here.
                emaMesh = await dbcontext.Meshs.Where(x => x.MeshID == endpointGroupId).SingleOrDefaultAsync();
            }

            if (emaMesh == null)
            {
                return null;
            }

            // determine if the mesh policy's web permission flags indicate whether the mesh group allows any of the web services
            PolicyInfoBlock meshPolicyBlock = PolicyInfoBlock.Unserialize(emaMesh.MeshData);
            // Every boolean except AllowP2P is read from the block's web permission flags;
            // AllowP2P is the negation of IsPeerToPeerDisabled. The block keeps the user-consent
            // KVM timeout in milliseconds and the result exposes seconds, so 30000 becomes 30, and
            // integer division drops any remainder.
            EndpointGroupPermissions migratedPermissions = new EndpointGroupPermissions
            {
                AllowAlert = meshPolicyBlock.IsWebServiceAllowed(WebServicePermissionFlags.Alert),
                AllowWakeup = meshPolicyBlock.IsWebServiceAllowed(WebServicePermissionFlags.Wakeup),
                AllowSleep = meshPolicyBlock.IsWebServiceAllowed(WebServicePermissionFlags.Sleep),
                AllowReset = meshPolicyBlock.IsWebServiceAllowed(WebServicePermissionFlags.Reset),
                AllowTcpCommunication = meshPolicyBlock.IsWebServiceAllowed(WebServicePermissionFlags.TcpRelay),
                AllowConsole = meshPolicyBlock.IsWebServiceAllowed(WebServicePermissionFlags.Command),
                AllowKvm = meshPolicyBlock.IsWebServiceAllowed(WebServicePermissionFlags.Kvm),
                AllowFileAccess = meshPolicyBlock.IsWebServiceAllowed(WebServicePermissionFlags.Files),
                AllowWmi = meshPolicyBlock.IsWebServiceAllowed(WebServicePermissionFlags.Manage),
                AllowLocation = meshPolicyBlock.IsWebServiceAllowed(WebServicePermissionFlags.Location),
                AllowP2P = !meshPolicyBlock.IsPeerToPeerDisabled(),
                AllowUserConsentKVM = meshPolicyBlock.IsWebServiceAllowed(WebServicePermissionFlags.UserConsentKvm)
            };

            // create an EndpointGroup
            EndpointGroup migratedMesh = new EndpointGroup
            {
                EndpointGroupId = endpointGroupIdHex,
                LastUpdated = emaMesh.LastUpdate,
                Name = emaMesh.Name,
                Description = emaMesh.Description,
                TenantId = emaMesh.TenantId.ToString(),
                Permissions = migratedPermissions,
                UserConsentKVM_Timeout = (ushort)(meshPolicyBlock.UserConsentKvmTimeout / 1000)
            };

            if (migratedMesh.LastUpdated != null)
            {
                // The stored value is re-tagged as UTC without shifting it, because values read
                // through Entity Framework carry an unspecified kind and UpdateEndpointGroup
                // writes DateTime.UtcNow.
                migratedMesh.LastUpdated = DateTime.SpecifyKind(emaMesh.LastUpdate.Value, DateTimeKind.Utc);
            }

            return migratedMesh;
        }

        public List<EndpointGroupSummary> GetEndpointGroups(Identity.Models.MeshIdentityUser meshIdentityUser)
        {
            List<EndpointGroupSummary> summaries = new List<EndpointGroupSummary>();

            // WebTools turns the user's domain identities into one string that MeshManager uses to
            // select meshes; when it is empty, the text of Guid.Empty is used so the lookup still
            // runs with a value.
            string tenantIdStr = WebTools.GetAllDomainIdentitiesToStr(meshIdentityUser);
            if (string.IsNullOrEmpty(tenantIdStr))
            {
                tenantIdStr = Guid.Empty.ToString();
            }

            // If tenant id is not set, fallback to user id string
            if (string.IsNullOrEmpty(tenantIdStr))
            {
                tenantIdStr = meshIdentityUser.Id.ToString();
            }

            // Each row must hold MeshID as byte[], Name as string and NodeCount as int; a missing
            // key or another type makes a cast below throw, and the whole call fails.
            List<Dictionary<string, object>> lst = MeshManager.GetMeshListByMultipleUserId(tenantIdStr);

            // Get the list of EndpointGroupSummaries
            lst.ForEach((Dictionary<string, object> dr) =>
            {
                summaries.Add(new EndpointGroupSummary
                {
                    EndpointGroupId = MeshUtils.BytesToHex((byte[])dr["MeshID"]),
                    Name = (string)dr["Name"],
                    EndpointCount = (int)dr["NodeCount"]
                });
            });

            return summaries;
        }

        /// <summary>
        /// Returns null at each failure point: an unknown user or a user without a tenant, a failed
        /// tenant lookup or policy creation in SetupPolicyInfoBlock, or MeshManager.AddMesh
        /// rejecting the row. On success the built policy block is returned.
        /// </summary>
        public async Task<PolicyInfoBlock> CreateEndpointGroup(NewEndpointGroup endpointGroup, Guid userId)
        {
            // Get the user
            var user = UserManager.GetUserById(userId);

            if (user == null || user.TenantId == null)
            {
                return null;
            }

            // Create the cert block
            PolicyInfoBlock policyBlock = SetupPolicyInfoBlock(endpointGroup, user.TenantId.Value);
            if (policyBlock == null)
            {
                return null;
            }

            // Add the Mesh to EMA DB
            MeshModel mesh = new MeshModel();
            // The row's id, serial, data and name all come from the block, so the stored row and
            // the serialized policy agree; only Description is taken from the request.
            mesh.MeshId = policyBlock.PolicyID;
            mesh.MeshSerial = (int)policyBlock.Serial;
            mesh.MeshData = policyBlock.Serialize();
            mesh.Name = policyBlock.Name;
            mesh.Description = endpointGroup.Description;
            mesh.TenantId = user.TenantId;

            // Serialize has already run, so MeshData holds the block as it was built before this
            // certificate cleanup; the block returned to the caller is the cleaned-up one.
            _endpointGroupOperation.CleanupAndDisposeCertInPolicyBlock(policyBlock);

            if (!MeshManager.AddMesh(mesh, userId))
            {
                return await Task.FromResult<PolicyInfoBlock>(null);
            }

            return policyBlock;
        }

        public async Task<bool> DeleteEndpointGroup(string endpointGroupId, Guid userId)
        {
            using (var dbcontext = new EmaEntityDataModel())
            {
                var meshId = MeshUtils.HexToBytes(endpointGroupId);

                var param = new SqlParameter("@MeshId", MeshUtils.HexToBytes(endpointGroupId));
                // The delete runs through a stored procedure with the id bound as a SqlParameter.
                // The method returns true when the command reports any affected rows, so an
                // unknown id gives false.
                var rowsDeleted = await dbcontext.Database.ExecuteSqlCommandAsync("exec [dbo].[Meshs_DeleteByMeshId] @MeshId", param);

                return rowsDeleted != 0;
            }
        }

        public async Task<bool> UpdateEndpointGroup(EndpointGroup endpointGroup, Guid userId)
        {
            var endpointGroupIdBytes = MeshUtils.HexToBytes(endpointGroup.EndpointGroupId);

            // Only Description and LastUpdate change here. The name, tenant and the policy data
            // that holds the permissions stay as stored even when the incoming EndpointGroup
            // differs, and FirstOrDefaultAsync takes the first match without checking for
            // duplicates.
            using (var dbcontext = new EmaEntityDataModel())
            {
                // Find the group
                var emaMesh = await dbcontext.Meshs.Where(x => x.MeshID == endpointGroupIdBytes).FirstOrDefaultAsync();
                if (emaMesh == null)
                {
                    return false;
                }

                // Change the description
                emaMesh.Description = endpointGroup.Description;
                // Stamped in UTC, which matches GetById tagging LastUpdate as UTC when it reads it
                // back.
                emaMesh.LastUpdate = DateTime.UtcNow;

                // Save the endpoint db entry
                try
                {
                    // Only DbUpdateException is caught; it is logged under the user's logger and
                    // turned into false. Any other exception from SaveChanges propagates.
                    dbcontext.SaveChanges();
                }
                catch (System.Data.Entity.Infrastructure.DbUpdateException e)
                {
                    WebApiLogger.GetNLogger(userId).Error(e.Message);
                    return false;
                }

                return true;
            }
        }

        public byte[] GetMshFile(string endpointGroupId)
        {
            byte[] meshId = MeshUtils.HexToBytes(endpointGroupId);
            // WebTools.GetMeshBlock supplies the stored serialized policy for the id; when none is
            // found the method returns null instead of an empty file.
            byte[] policyBlock = WebTools.GetMeshBlock(meshId);

            if (policyBlock == null)
            {
                return null;
            }

            return MeshPolicyToMshFile(meshId, policyBlock);
        }

        /// <summary>
        /// Builds the block in a fixed order: tenant lookup, block creation from the group name,
        /// tenant name and password, then permission flags, server port and address, server hash,
        /// and finally the optional Settings values. A null from the tenant lookup or from block
        /// creation stops the build with null.
        /// </summary>
        private PolicyInfoBlock SetupPolicyInfoBlock(NewEndpointGroup endpointGroup, Guid tenantId)
        {
            // Get the tenant
            var tenant = TenantManager.GetTenantById(tenantId);

            if (tenant == null)
            {
                return null;
            }

            // Create the policy block
            PolicyInfoBlock policyBlock = _endpointGroupOperation.CreatePolicyBlock(endpointGroup.Name, tenant.Name, endpointGroup.Password).Item2;

            if (policyBlock == null)
            {
                return null;
            }

            policyBlock.WebPermissionFlags1 = GetPolicyPermissions(endpointGroup.Permissions);

            string webserverPort = ConfigurationManager.AppSettings["SwarmServerPort"];
            // A missing or non-numeric SwarmServerPort setting falls back to 8080; TryParse writes
            // into the block's field directly.
            if (!int.TryParse(webserverPort, out policyBlock.WebServicePort))
            {
                policyBlock.WebServicePort = 8080;
            }

            // Get the Swarm Server host
            string webserver = (ConfigurationManager.AppSettings["SwarmServerHost"] ?? System.Web.HttpContext.Current.Request.Url.Host);

            // The endpoints will always contact the same IP address, so no need to include DNS name.
            IPAddress ip;
            if (IPAddress.TryParse(webserver, out ip) == true && string.Compare(ip.ToString(), webserver, true) == 0 && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                policyBlock.WebService = new IPEndPoint(ip, policyBlock.WebServicePort);
            }
            else
            {
                policyBlock.WebServiceDns = webserver;
            }
            policyBlock.WebServiceHash = WebTools.GetSwarmServerLongHash();

            // policy setting
            if (endpointGroup.Permissions != null && (endpointGroup.Permissions.AllowP2P == false))
            {
                // This fixed four-value list is written only when Permissions is present and
                // AllowP2P is false, and it replaces any earlier Settings.
                policyBlock.Settings = new ushort[] { 0x0D, 0x1F, 0x0E, 0x05 }; // 13, 31, 14, 5
            }

            if (endpointGroup.Permissions != null && endpointGroup.Permissions.AllowUserConsentKVM)
            {
                // With user-consent KVM on, the pair 0x11 and the timeout in milliseconds goes in
                // front of any existing values, e.g. AllowP2P false plus a 30 second timeout gives
                // {0x11, 30000, 0x0D, 0x1F, 0x0E, 0x05}. The ushort cast keeps 16 bits, so only
                // timeouts up to 65 seconds round-trip through GetById's division by 1000.
                if (policyBlock.Settings == null || policyBlock.Settings.Length == 0)
                {
                    policyBlock.Settings = new ushort[] { 0x11, (ushort)(endpointGroup.UserConsentKVM_Timeout * 1000) }; // 17, UserConsent Timeout in ms
                }
                else
                {
                    ushort[] arr = new ushort[policyBlock.Settings.Length + 2];
                    arr[0] = 0x11; // 17
                    arr[1] = (ushort)(endpointGroup.UserConsentKVM_Timeout * 1000); // UserConsent Timeout in ms
                    Array.Copy(policyBlock.Settings, 0, arr, 2, policyBlock.Settings.Length);
                    policyBlock.Settings = arr;
                }
            }

            return policyBlock;
        }

        /// <summary>
        /// Packs the permission booleans into the WebPermissionFlags1 bit mask, one power of two
        /// per permission, so wakeup, reset and KVM give 1 + 4 + 64 = 69. Null permissions yield 0.
        /// </summary>
        private uint GetPolicyPermissions(EndpointGroupPermissions permissions)
        {
            if (permissions == null)
            {
                return 0;
            }

            int flags = 0;

            if (permissions.AllowWakeup)
                flags += 1;

            if (permissions.AllowSleep)
                flags += 2;

            if (permissions.AllowReset)
                flags += 4;

            if (permissions.AllowTcpCommunication)
                flags += 8;

            if (permissions.AllowAlert)
                flags += 16;

            if (permissions.AllowConsole)
                flags += 32;

            if (permissions.AllowKvm)
                flags += 64;

            if (permissions.AllowFileAccess)
                flags += 128;

            if (permissions.AllowWmi)
                flags += 256;

            if (permissions.AllowLocation)
                flags += 512;

            if (permissions.AllowUserConsentKVM)
                flags += 1024;

            return (uint)flags;
        }

        /// <summary>
        /// Writes 16-bit big-endian values through HostToNetworkOrder: 16 and 36, then the first 32
        /// bytes of meshid, then 17 and the policy length plus 4, then the policy bytes. A 100-byte
        /// policy gives a size field of 104 and 140 bytes in all. A meshid shorter than 32 bytes
        /// makes Write throw, and the size is cast to short, so it must fit in 16 signed bits.
        /// </summary>
        public static byte[] MeshPolicyToMshFile(byte[] meshid, byte[] meshpolicy)
        {
            using (MemoryStream output = new MemoryStream())
            {
                output.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)16)), 0, 2);
                output.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)36)), 0, 2);
                output.Write(meshid, 0, 32);
                byte[] type = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)17));
                byte[] size = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(meshpolicy.Length + 4)));
                output.Write(type, 0, 2);
                output.Write(size, 0, 2);
                output.Write(meshpolicy, 0, meshpolicy.Length);

                return output.ToArray();
            }
        }

        public bool IsNameUnique(string name, Guid tenantId, byte[] id = null)
        {
            int count;
            // If the endpoint group id is not specified, count the number of names already used
            using (var dbContext = new EmaEntityDataModel())
            {
                if (id != null)
                {
                    // Counts names in the same tenant that both start and end with the given text,
                    // so an exact match counts, and so does a longer name that begins and ends
                    // with it. When id is given, that group itself is excluded, so a group's own
                    // name does not count against it.
                    count = dbContext.Meshs.Where(x => x.Name.StartsWith(name) && x.Name.EndsWith(name) && x.TenantId == tenantId && x.MeshID != id).Count();
                }
                else
                {
                    count = dbContext.Meshs.Where(x => x.Name.StartsWith(name) && x.Name.EndsWith(name) && x.TenantId == tenantId).Count();
                }
            }

            return count == 0;
        }

        public async Task<bool> ExistsAsync(byte[] endpointGroupId)
        {
            bool result = false;
            using (var dbcontext = new EmaEntityDataModel())
            {
                // AnyAsync lets the database answer with a yes or no instead of returning the row.
                result = await dbcontext.Meshs.AnyAsync(m => m.MeshID == endpointGroupId);
            }
            return result;
        }
    }
}
