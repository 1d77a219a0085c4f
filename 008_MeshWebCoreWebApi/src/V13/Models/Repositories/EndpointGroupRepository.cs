/*
 * Reads, lists, creates, updates and deletes endpoint groups, which are stored as mesh rows whose
 * MeshData holds a serialized PolicyInfoBlock, and converts between those rows and the API's
 * EndpointGroup models. Group ids travel as hex strings and are turned into bytes with
 * MeshUtils.HexToBytes before every lookup. Creation builds a policy block in
 * SetupPolicyInfoBlock, then stores it through MeshManager.AddMesh. Permission checkboxes are
 * packed into a bit mask by GetPolicyPermissions and unpacked in GetById through the block's own
 * flag checks. GetMshFile wraps a stored policy in the tag-length-value layout built by
 * MeshPolicyToMshFile.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TaldaVel.MeshAgent;
using MeshUtils = TaldaVel.MeshAgent.MeshUtils;
using MeshInterface;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models.EntityData;
using Mesh = MeshWebCore.WebApi.V13.Models.EntityData.Mesh;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class EndpointGroupRepository : IEndpointGroupRepository
    {
        /// <summary>
        /// One helper instance per repository; it creates policy blocks and cleans them up after
        /// serialization.
        /// </summary>
        private readonly IEndpointGroupOperation _endpointGroupOperation = new MeshWebCore.Common.EndpointGroupOperation();
        private readonly IRandomStringGenerator _randomStringGenerator = new RandomStringGenerator();

        /// <summary>
        /// Returns null when no mesh row has this id; SingleOrDefaultAsync throws if more than one
        /// row matches.
        /// </summary>
        public async Task<EndpointGroup> GetById(string endpointGroupIdHex)
        {
            var endpointGroupId = MeshUtils.HexToBytes(endpointGroupIdHex);

            Mesh endpointGroup;
            using (var dbcontext = new EmaEntityDataModel())
            {
                // The entity is fully loaded before the context is disposed, so reading its fields
                // below needs no open context.
                endpointGroup = await dbcontext.Meshs.Where(x => x.MeshID == endpointGroupId).SingleOrDefaultAsync();
            }

            if (endpointGroup == null)
                return null;

            // The permission flags and the KVM consent timeout are not columns; they come only
            // from the serialized policy block.
            var policyInfoBlock = MeshInterface.PolicyInfoBlock.Unserialize(endpointGroup.MeshData);

            var permissions = new EndpointGroupPermissions()
            {
                AllowAlert = policyInfoBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Alert),
                AllowWakeup = policyInfoBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Wakeup),
                AllowSleep = policyInfoBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Sleep),
                AllowReset = policyInfoBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Reset),
                AllowTcpCommunication = policyInfoBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.TcpRelay),
                AllowConsole = policyInfoBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Command),
                AllowKvm = policyInfoBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Kvm),
                AllowFileAccess = policyInfoBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Files),
                AllowWmi = policyInfoBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Manage),
                AllowLocation = policyInfoBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Location),
                AllowP2P = !policyInfoBlock.IsPeerToPeerDisabled(),
                AllowUserConsentKVM = policyInfoBlock.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.UserConsentKvm)
            };

            var result = new EndpointGroup()
            {
                EndpointGroupId = endpointGroupIdHex,
                LastUpdated = endpointGroup.LastUpdate,
                Name = endpointGroup.Name,
                Description = endpointGroup.Description,
                TenantId = endpointGroup.TenantId.ToString(),
                Permissions = permissions,
                UserConsentKVM_Timeout = (ushort)(policyInfoBlock.UserConsentKvmTimeout/1000)
            };
            if (result.LastUpdated.HasValue)
            {
                // SpecifyKind only tags the value as UTC without shifting it, so it serializes
                // with a UTC marker.
                result.LastUpdated = DateTime.SpecifyKind((DateTime)endpointGroup.LastUpdate, DateTimeKind.Utc);
            }
            return result;
        }

        /// <summary>
        /// Returns one summary per mesh visible to any of the user's identities, with its node
        /// count.
        /// </summary>
        public List<EndpointGroupSummary> GetEndpointGroups(MeshWebCore.Identity.Models.MeshIdentityUser meshIdentityUser)
        {
            var summaries = new List<EndpointGroupSummary>();

            // Get user groups
            var usergroups = WebTools.GetAllDomainIdentitiesToStr(meshIdentityUser);

            // Fall back to the wildcard user id when no identities were found
            if (string.IsNullOrEmpty(usergroups))
            {
                usergroups = "00000000-0000-0000-0000-000000000000";
            }

            var meshs = MeshManager.GetMeshListByMultipleUserId(usergroups);
            meshs.ForEach(dr =>
            {
                summaries.Add(new EndpointGroupSummary()
                {
                    EndpointGroupId = MeshUtils.BytesToHex((byte[])dr["MeshID"]),
                    Name = (String)dr["Name"],
                    EndpointCount = (int)dr["NodeCount"]
                });
            });

            return summaries;
        }

        /// <summary>
        /// Returns null when the user is missing or has no tenant, when the tenant or policy block
        /// can't be built, or when the insert fails.
        /// </summary>
        public async Task<PolicyInfoBlock> CreateEndpointGroup(NewEndpointGroup endpointGroup, Guid userId)
        {
            var user = UserManager.GetUserById(userId);
            if (user == null || !user.TenantId.HasValue)
                return null;

            var policyInfoBlock = SetupPolicyInfoBlock(endpointGroup, user.TenantId.Value);
            if (policyInfoBlock == null)
                return null;

            var mesh = new MeshModel();
            mesh.MeshId = policyInfoBlock.PolicyID;
            mesh.MeshSerial = (int)policyInfoBlock.Serial;
            // MeshData is captured here, before the cleanup call below, so whatever that call
            // changes in the block does not reach the stored data.
            mesh.MeshData = policyInfoBlock.Serialize();
            mesh.Name = policyInfoBlock.Name;
            mesh.Description = endpointGroup.Description;
            mesh.TenantId = user.TenantId.Value;
            
            _endpointGroupOperation.CleanupAndDisposeCertInPolicyBlock(policyInfoBlock);
            
            if (!MeshManager.AddMesh(mesh, userId))
            {
                return await Task.FromResult((PolicyInfoBlock)null);
            }

            return policyInfoBlock;
        }

        /// <summary>
        /// Deletes through a stored procedure and reports success when the reported affected-row
        /// count is non-zero.
        /// </summary>
        public async Task<bool> DeleteEndpointGroup(string endpointGroupId, Guid userId)
        {
            using (var dbcontext = new EmaEntityDataModel())
            {
                var meshIdByteArr = MeshUtils.HexToBytes(endpointGroupId);
                var deleteMeshById = new System.Data.SqlClient.SqlParameter("@MeshId", MeshUtils.HexToBytes(endpointGroupId));
                var queryRowsDeleted = await dbcontext.Database.ExecuteSqlCommandAsync("exec [dbo].[Meshs_DeleteByMeshId] @MeshId", deleteMeshById);

                return queryRowsDeleted != 0;
            }
        }

        /// <summary>
        /// Only Description and LastUpdate are written; other fields of the incoming model,
        /// including Name, are ignored.
        /// </summary>
        public async Task<bool> UpdateEndpointGroup(EndpointGroup endpointGroup, Guid userId)
        {
            var endpointGroupIdBytes = MeshUtils.HexToBytes(endpointGroup.EndpointGroupId);

            using (var dbcontext = new EmaEntityDataModel())
            {
                var mesh = await dbcontext.Meshs.Where(x => x.MeshID == endpointGroupIdBytes).FirstOrDefaultAsync();
                if (mesh == null)
                    return false;

                mesh.Description = endpointGroup.Description;
                mesh.LastUpdate = DateTime.UtcNow;
                try
                {
                    dbcontext.SaveChanges();
                }
                catch (DbUpdateException e)
                {
                    var logger = Loggers.WebApiLogger.GetNLogger(userId);
                    logger.Error(e.Message);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Returns null when no policy block is stored for the id, otherwise the block in its file
        /// layout.
        /// </summary>
        public byte[] GetMshFile(string endpointGroupId)
        {
            var meshIdByteArr = MeshUtils.HexToBytes(endpointGroupId);
            var meshblock = WebTools.GetMeshBlock(meshIdByteArr);
            if (meshblock == null)
                return null;
            return MeshPolicyToMshFile(meshIdByteArr, meshblock);
        }

        /// <summary>
        /// Builds a new policy block for a tenant: permission mask, server endpoint, server hash
        /// and the advanced settings array of option/value pairs.
        /// </summary>
        private PolicyInfoBlock SetupPolicyInfoBlock(NewEndpointGroup endpointGroup, Guid tenantId)
        {
            var tenant = TenantManager.GetTenantById(tenantId);
            if (tenant == null)
                return null;

            // CreatePolicyBlock returns a tuple; only its second item, the block, is used here.
            var policyInfoBlock = _endpointGroupOperation.CreatePolicyBlock(endpointGroup.Name, tenant.Name, _randomStringGenerator.GenerateAmtRandomPassword()).Item2;
            if (policyInfoBlock == null)
                return null;

            policyInfoBlock.WebPermissionFlags1 = GetPolicyPermissions(endpointGroup.Permissions);

            // Falls back to port 8080 when the SwarmServerPort setting is missing or not an
            // integer.
            if (!int.TryParse(System.Configuration.ConfigurationManager.AppSettings["SwarmServerPort"], out policyInfoBlock.WebServicePort))
            {
                policyInfoBlock.WebServicePort = 8080;
            }
            var swarmServerHost = System.Configuration.ConfigurationManager.AppSettings["SwarmServerHost"]
                                  ?? System.Web.HttpContext.Current.Request.Url.Host;
            System.Net.IPAddress parsedAddress;
            // Only a canonical IPv4 literal becomes an IP endpoint; the text round-trip check
            // rejects short forms like "127.1" that parse to a different string, and hostnames or
            // IPv6 addresses go into WebServiceDns.
            if (System.Net.IPAddress.TryParse(swarmServerHost, out parsedAddress)
                && string.Compare(parsedAddress.ToString(), swarmServerHost, ignoreCase: true) == 0
                && parsedAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                policyInfoBlock.WebService = new System.Net.IPEndPoint(parsedAddress, policyInfoBlock.WebServicePort);
            }
            else
            {
                policyInfoBlock.WebServiceDns = swarmServerHost;
            }

            policyInfoBlock.WebServiceHash = WebTools.GetSwarmServerLongHash();

            // A null Permissions object leaves P2P enabled and adds no KVM timeout.
            if (endpointGroup.Permissions != null && !endpointGroup.Permissions.AllowP2P)
            {
                policyInfoBlock.Settings = new ushort[]
                {
                    (ushort)PolicyInfoBlock.AdvancedSettingsOptions.MasPeerToPeerMode, // Disable Peer to Peer
                    (ushort)(PolicyInfoBlock.PeerToPeerMode.P2PmTcpLoopbackOnly | PolicyInfoBlock.PeerToPeerMode.P2PmBlockTcp | PolicyInfoBlock.PeerToPeerMode.P2PmUdpLoopbackOnly | PolicyInfoBlock.PeerToPeerMode.P2PmBlockUdp | PolicyInfoBlock.PeerToPeerMode.P2PmNoMulticast), // Set P2P Container Discovery Mode
                    (ushort)PolicyInfoBlock.AdvancedSettingsOptions.MasManagementMode, // Set P2P Container Direct TCP port number
                    0x0005 // 5 is the Disable P2P mode
                };
            }

            if (endpointGroup.Permissions != null && endpointGroup.Permissions.AllowUserConsentKVM)
            {
                if (policyInfoBlock.Settings == null || policyInfoBlock.Settings.Length == 0)
                {
                    policyInfoBlock.Settings = new ushort[] { (ushort)PolicyInfoBlock.AdvancedSettingsOptions.MasTimeoutUserConsentKvm, (ushort)(endpointGroup.UserConsentKVM_Timeout * 1000) };
                }
                else
                {
                    // Prepends the timeout pair so the P2P pairs written above stay after it, e.g.
                    // a 4-entry array becomes 6 entries.
                    ushort[] result = new ushort[policyInfoBlock.Settings.Length + 2];
                    result[0] = (ushort)PolicyInfoBlock.AdvancedSettingsOptions.MasTimeoutUserConsentKvm;
                    result[1] = (ushort)(endpointGroup.UserConsentKVM_Timeout * 1000);
                    Array.Copy(policyInfoBlock.Settings, 0, result, 2, policyInfoBlock.Settings.Length);
                    policyInfoBlock.Settings = result;
                }
            }

            return policyInfoBlock;
        }

        /// <summary>
        /// Each permission adds a distinct power of two, giving the mask stored in
        /// WebPermissionFlags1; e.g. Wakeup, Reset and Kvm give 1 + 4 + 64 = 69, and a null object
        /// gives 0.
        /// </summary>
        private uint GetPolicyPermissions(EndpointGroupPermissions permissions)
        {
            if (permissions == null)
                return 0;
            int allow = 0;
            if (permissions.AllowWakeup)
                allow += 1;
            if (permissions.AllowSleep)
                allow += 2;
            if (permissions.AllowReset)
                allow += 4;
            if (permissions.AllowTcpCommunication)
                allow += 8;
            if (permissions.AllowAlert)
                allow += 16;
            if (permissions.AllowConsole)
                allow += 32;
            if (permissions.AllowKvm)
                allow += 64;
            if (permissions.AllowFileAccess)
                allow += 128;
            if (permissions.AllowWmi)
                allow += 256;
            if (permissions.AllowLocation)
                allow += 512;
            if (permissions.AllowUserConsentKVM)
                allow += 1024;

            return (uint)allow;
        }

        /// <summary>
        /// Writes two records, each a big-endian 2-byte tag and 2-byte length that counts the
        /// 4-byte header: tag 16 with length 36 for the 32-byte mesh id, then tag 17 with the
        /// policy; a 100-byte policy gets length 104.
        /// </summary>
        public static byte[] MeshPolicyToMshFile(byte[] meshid, byte[] meshpolicy)
        {
            using (var memoryStream = new System.IO.MemoryStream())
            {
                memoryStream.Write(System.BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder((short)16)), 0, 2);
                memoryStream.Write(System.BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder((short)36)), 0, 2);
                // Exactly 32 bytes of the id are written; a shorter array makes Write throw.
                memoryStream.Write(meshid, 0, 32);
                byte[] tag = System.BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder((short)17));
                byte[] length = System.BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder((short)(meshpolicy.Length + 4)));
                memoryStream.Write(tag, 0, 2);
                memoryStream.Write(length, 0, 2);
                memoryStream.Write(meshpolicy, 0, meshpolicy.Length);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// A name counts as taken when another mesh of the same tenant has a name that both starts
        /// and ends with it; passing id excludes that mesh, so a group can keep its own name on
        /// update.
        /// </summary>
        public bool IsNameUnique(string name, Guid tenantId, byte[] id = null)
        {
            bool isUnique = false;
            using (var dbcontext = new EmaEntityDataModel())
            {
                if (id != null)
                {
                    isUnique = dbcontext.Meshs.Where(x => x.Name.StartsWith(name) && x.Name.EndsWith(name)
                        && x.TenantId == tenantId && x.MeshID != id).Count() == 0;
                }
                else
                {
                    isUnique = dbcontext.Meshs.Where(x => x.Name.StartsWith(name) && x.Name.EndsWith(name)
                        && x.TenantId == tenantId).Count() == 0;
                }
            }
            return isUnique;
        }

        /// <summary>
        /// Compares the raw id bytes in the database query and returns whether any row matches.
        /// </summary>
        public async Task<bool> ExistsAsync(byte[] endpointGroupId)
        {
            var exists = false;

            using (var dbcontext = new EmaEntityDataModel())
            {
                exists = await dbcontext.Meshs.AnyAsync(m => m.MeshID == endpointGroupId);
            }

            return exists;
        }
    }
}
