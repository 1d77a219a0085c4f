using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using MeshInterface;
using LinkTrak;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.Manageability.AMT.Provision;

namespace MeshServer
{
    /// <summary>
    /// The swarm server's own database work: the nodes its agents report, the links (PeerLinks)
    /// that say which node is reachable through this server and how, and the Intel AMT CIRA port
    /// bindings (AmtLinks, AmtCertMap).
    /// </summary>
    public class MeshDatabase
    {
        public static MeshDatabase DB = null;

        /// <summary>
        /// Lazy singleton without locking; concurrent first calls can each create an instance.
        /// </summary>
        public static MeshDatabase GetDatabase()
        {
            if (DB != null) return DB;
            DB = new MeshDatabase();
            return DB;
        }

        // Remove every link this server holds, so that no node is shown as reachable through it.
        public static void ClearAllPeerLinksStatic(ushort serverId)
        {
            using (SqlCommand command = new SqlCommand("DELETE FROM PeerLinks WHERE ServerId = @ServerId"))
            {
                command.Parameters.AddWithValue("@ServerId", (int)serverId);
                DBCore.ExecuteNonQuerySafe(command, true);
            }
        }

        public void ClearAllPeerLinks(ushort serverId) { ClearAllPeerLinksStatic(serverId); }

        public void WipeAmtLinks(ushort serverId)
        {
            using (SqlCommand command = new SqlCommand("DELETE FROM AmtLinks WHERE Server = @Server"))
            {
                command.Parameters.AddWithValue("@Server", (int)serverId);
                DBCore.ExecuteNonQuerySafe(command, true);
            }
        }

        public DateTime GetDatabaseTime()
        {
            using (SqlCommand command = new SqlCommand("SELECT GETUTCDATE()"))
            {
                using (DBCore.DBWrap dbWrap = DBCore.ExecuteQuerySafe(command).Result)
                {
                    // DateTime.MinValue signals that the query failed.
                    if (dbWrap.DbDataReader == null || !dbWrap.DbDataReader.HasRows || !dbWrap.DbDataReader.Read()) return DateTime.MinValue;
                    return dbWrap.DbDataReader.GetDateTime(0);
                }
            }
        }

        // Mark the swarm server's settings as seen now; the server does this at start and on every housekeeping tick.
        public void UpdateServerSettingsLastModified()
        {
            using (SqlCommand command = new SqlCommand("UPDATE ServerSettings SET LastModified = GETUTCDATE() WHERE Name = @Name AND Type = 1"))
            {
                command.Parameters.AddWithValue("@Name", "SwarmServer");
                DBCore.ExecuteNonQuerySafe(command, true);
            }
        }

        public byte[] GetNodeBlock(byte[] nodeId) { return GetNodeValue(nodeId, "NodeData") as byte[]; }
        public byte[] GetNodeMesh(byte[] nodeId) { return GetNodeValue(nodeId, "MeshID") as byte[]; }
        public string GetNodeName(byte[] nodeId) { return GetNodeValue(nodeId, "ComputerName") as string; }

        public int GetNodeType(byte[] nodeId)
        {
            object type = GetNodeValue(nodeId, "PlatformType");
            return (type == null) ? 0 : Convert.ToInt32(type);
        }

        public void SetNodeName(byte[] nodeId, string name) { SetNodeValue(nodeId, "ComputerName", name); }
        public void SetNodeType(byte[] nodeId, int type) { SetNodeValue(nodeId, "PlatformType", type); }
        public void SetNodeProxy(byte[] nodeId, string proxy) { SetNodeValue(nodeId, "Proxy", proxy); }

        public void ChangePowerStateInDb(byte[] nodeId, int powerState)
        {
            using (SqlCommand command = new SqlCommand("UPDATE Nodes SET PowerState = @PowerState, PowerStateUpdate = GETUTCDATE() WHERE NodeID = @NodeId"))
            {
                command.Parameters.AddWithValue("@NodeId", nodeId);
                command.Parameters.AddWithValue("@PowerState", powerState);
                DBCore.ExecuteNonQuerySafe(command, true);
            }
        }

        // The column name is one of this class's own constants, never caller text.
        private object GetNodeValue(byte[] nodeId, string column)
        {
            if (nodeId == null) return null;
            using (SqlCommand command = new SqlCommand("SELECT " + column + " FROM Nodes WHERE NodeID = @NodeId"))
            {
                command.Parameters.AddWithValue("@NodeId", nodeId);
                using (DBCore.DBWrap dbWrap = DBCore.ExecuteQuerySafe(command).Result)
                {
                    if (dbWrap.DbDataReader == null || !dbWrap.DbDataReader.Read() || dbWrap.DbDataReader.IsDBNull(0)) return null;
                    return dbWrap.DbDataReader.GetValue(0);
                }
            }
        }

        private void SetNodeValue(byte[] nodeId, string column, object value)
        {
            using (SqlCommand command = new SqlCommand("UPDATE Nodes SET " + column + " = @Value WHERE NodeID = @NodeId"))
            {
                command.Parameters.AddWithValue("@NodeId", nodeId);
                command.Parameters.AddWithValue("@Value", value ?? DBNull.Value);
                DBCore.ExecuteNonQuerySafe(command, true);
            }
        }

        /// <summary>
        /// Stores the node information an agent sent. A powerState of -1 keeps the stored power
        /// state. A new node's platform type is 0 (unknown, as GetNodeType reads it). Returns Added
        /// for a new node, Updated for an updated one and 0 if nothing was stored.
        /// </summary>
        public DBCore.DbReturn StoreNodeInfo(NodeInfoBlock block, string proxy, int powerState)
        {
            if (block == null || block.NodeID == null) return 0;
            string columns = "MeshID = @MeshId, NodeSerial = @Serial, NodeData = @NodeData, ComputerName = @Name, Hostname = @Hostname, AgentVersion = @AgentVersion, AgentIdentifier = @AgentType, Proxy = @Proxy, UpdateTime = GETUTCDATE()";
            using (SqlCommand command = new SqlCommand(
                "UPDATE Nodes SET " + columns + ", PowerState = CASE WHEN @PowerState = -1 THEN PowerState ELSE @PowerState END WHERE NodeID = @NodeId; " +
                "IF @@ROWCOUNT = 0 BEGIN INSERT INTO Nodes (NodeID, MeshID, NodeSerial, NodeData, ComputerName, Hostname, AgentVersion, AgentIdentifier, Proxy, UpdateTime, PlatformType, PowerState) " +
                "VALUES (@NodeId, @MeshId, @Serial, @NodeData, @Name, @Hostname, @AgentVersion, @AgentType, @Proxy, GETUTCDATE(), 0, CASE WHEN @PowerState = -1 THEN 0 ELSE @PowerState END); SELECT 1 END ELSE SELECT 0"))
            {
                command.Parameters.AddWithValue("@NodeId", block.NodeID);
                command.Parameters.AddWithValue("@MeshId", (object)block.TrustedPolicy ?? DBNull.Value);
                command.Parameters.AddWithValue("@Serial", (long)block.Serial);
                command.Parameters.AddWithValue("@NodeData", block.RawBlock);
                command.Parameters.AddWithValue("@Name", (object)block.ComputerInfo?.Name ?? DBNull.Value);
                command.Parameters.AddWithValue("@Hostname", (object)block.ComputerInfo?.Fqdn ?? DBNull.Value);
                command.Parameters.AddWithValue("@AgentVersion", (long)(block.ComputerInfo?.AgentVersion ?? 0));
                command.Parameters.AddWithValue("@AgentType", (int)(block.ComputerInfo?.AgentType ?? 0));
                command.Parameters.AddWithValue("@Proxy", (object)proxy ?? DBNull.Value);
                command.Parameters.AddWithValue("@PowerState", powerState);
                using (DBCore.DBWrap dbWrap = DBCore.ExecuteQuerySafe(command).Result)
                {
                    if (dbWrap.DbDataReader == null || !dbWrap.DbDataReader.Read()) return 0;
                    return (Convert.ToInt32(dbWrap.DbDataReader.GetValue(0)) == 1) ? DBCore.DbReturn.Added : DBCore.DbReturn.Updated;
                }
            }
        }

        // Removes a transitive node and all that is stored about it.
        public void DeleteNode(byte[] nodeId)
        {
            MeshServersCommon.MeshDatabase.ExecuteNonQuerySql("[dbo].[Node_DeleteInformationFromSystem]", null, new List<SqlParameter> { new SqlParameter("@EndpointId", nodeId) });
        }

        public PolicyInfoBlock GetPolicy(byte[] policyId) { return MeshServersCommon.MeshDatabase.GetPolicy(policyId); }

        /// <summary>
        /// Fills the record from the node's provisioning record, its AMT profile and admin and
        /// MEBx password settings included. The record's Pid, when set, is searched for too.
        /// Returns false if there is none.
        /// </summary>
        public bool GetAmtProvisioningRecord(byte[] nodeId, AmtProvisioningRecord record)
        {
            string pid = record.Pid;
            if (!AMTProvision.GetAmtProvisioningRecord(ref pid, nodeId, out AmtProvisioningKeyState state, out string profile, out Guid userId, out string helloAddress,
                out int? profileId, out short? mebxPasswordState, out bool? isAdminPasswordRandom)) return false;
            record.Pid = pid;
            record.State = state;
            record.Profile = profile;
            record.UserId = userId;
            record.HelloAddress = helloAddress;
            record.ProfileId = profileId;
            record.MebxPasswordState = mebxPasswordState;
            record.HasToSetRandomAdminPassword = isAdminPasswordRandom;
            return true;
        }

        // True if the node is already in another endpoint group than the one its agent reports, as when another application provisioned its Intel AMT.
        public bool CheckAmtOnlyMeshRecord(byte[] nodeId, byte[] meshId)
        {
            byte[] storedMesh = GetNodeMesh(nodeId);
            return (storedMesh != null) && (meshId != null) && !MeshUtils.ByteArrayCompare(storedMesh, meshId);
        }

        #region Links: which node is reachable through this server, and how

        // The agent (nodeId) reports one target: itself when connected to this server, or a peer it can reach.
        public void StoreTarget(byte[] nodeId, MeshComm.TargetInformation info, int serverId)
        {
            if (nodeId == null || info == null || info.targetnode == null) return;
            byte[] target = MeshUtils.HexToBytes(info.targetnode);
            bool self = MeshUtils.ByteArrayCompare(target, nodeId);
            int type = self ? (int)EmaUtils.PeerLinkType.SwarmServer : (int)EmaUtils.PeerLinkType.Peer;
            if (info.state == ConnectionState.Expired || info.state == ConnectionState.Unknown)
            {
                RemoveLink(target, self ? null : nodeId, serverId, type);
                return;
            }
            SetLink(target, self ? null : nodeId, serverId, type, (int)info.state, (int)info.power, (info.addr == null) ? null : info.addr.ToString(), info.lastcontact);
        }

        // A server side link (CIRA or direct to Intel AMT). A powerState of -1 removes the link.
        public void StoreTarget(byte[] nodeId, IPAddress address, int powerState, int serverId, DBCore.TargetType type)
        {
            if (nodeId == null) return;
            if (powerState == -1) { RemoveLink(nodeId, null, serverId, (int)type); return; }
            SetLink(nodeId, null, serverId, (int)type, (int)ConnectionState.ConnectedServer, powerState, (address == null) ? null : address.ToString(), DateTime.UtcNow);
        }

        // The agent's full report of the peers it reaches replaces the one it sent before.
        public void StoreTargets(byte[] nodeId, MeshComm.TargetInformation[] targets, ushort serverId)
        {
            if (nodeId == null || targets == null) return;
            using (SqlCommand command = new SqlCommand("DELETE FROM PeerLinks WHERE LeaderId = @LeaderId AND ServerId = @ServerId"))
            {
                command.Parameters.AddWithValue("@LeaderId", nodeId);
                command.Parameters.AddWithValue("@ServerId", (int)serverId);
                DBCore.ExecuteNonQuerySafe(command, true);
            }
            foreach (MeshComm.TargetInformation target in targets) { StoreTarget(nodeId, target, serverId); }
        }

        // Set the power state of the node's links on this server; a null type means all its links.
        public void UpdateTargetState(byte[] nodeId, int powerState, ushort serverId, DBCore.TargetType? type)
        {
            if (nodeId == null) return;
            using (SqlCommand command = new SqlCommand("UPDATE PeerLinks SET PowerState = @PowerState, LastContact = GETUTCDATE() WHERE NodeId = @NodeId AND ServerId = @ServerId AND (@Type = -1 OR Type = @Type)"))
            {
                command.Parameters.AddWithValue("@NodeId", nodeId);
                command.Parameters.AddWithValue("@PowerState", powerState);
                command.Parameters.AddWithValue("@ServerId", (int)serverId);
                command.Parameters.AddWithValue("@Type", (type == null) ? -1 : (int)type.Value);
                DBCore.ExecuteNonQuerySafe(command, true);
            }
        }

        // The agent left this server: its own link and the peers it reported go.
        public void AgentDisconnect(byte[] nodeId)
        {
            using (SqlCommand command = new SqlCommand("DELETE FROM PeerLinks WHERE ServerId = @ServerId AND ((NodeId = @NodeId AND Type = @Type) OR LeaderId = @NodeId)"))
            {
                command.Parameters.AddWithValue("@NodeId", nodeId);
                command.Parameters.AddWithValue("@ServerId", (int)DBCore.ServerId);
                command.Parameters.AddWithValue("@Type", (int)EmaUtils.PeerLinkType.SwarmServer);
                DBCore.ExecuteNonQuerySafe(command, true);
            }
        }

        /// <summary>
        /// The agents on this server that see the target at an IPv4 address and that the user may
        /// use, keyed by their node id in hex.
        /// </summary>
        public Hashtable GetLeadersForIPv4Target(Guid userId, string username, byte[] target, ushort serverId)
        {
            Hashtable leaders = new Hashtable();
            List<byte[]> allowed = new EndpointGroupManager(null).GetPeerLinkLeadersByUserId(userId);
            if (allowed == null) return leaders;
            using (SqlCommand command = new SqlCommand("SELECT LeaderId, Address FROM PeerLinks WHERE NodeId = @NodeId AND ServerId = @ServerId AND Type = @Type AND LeaderId IS NOT NULL AND Address IS NOT NULL"))
            {
                command.Parameters.AddWithValue("@NodeId", target);
                command.Parameters.AddWithValue("@ServerId", (int)serverId);
                command.Parameters.AddWithValue("@Type", (int)EmaUtils.PeerLinkType.Peer);
                using (DBCore.DBWrap dbWrap = DBCore.ExecuteQuerySafe(command).Result)
                {
                    if (dbWrap.DbDataReader == null) return leaders;
                    while (dbWrap.DbDataReader.Read())
                    {
                        byte[] leader = (byte[])dbWrap.DbDataReader.GetValue(0);
                        if ((IPAddress.TryParse(dbWrap.DbDataReader.GetString(1), out IPAddress address) == false) || (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)) continue;
                        if (allowed.Exists(a => MeshUtils.ByteArrayCompare(a, leader))) { leaders[MeshUtils.BytesToHex(leader)] = address; }
                    }
                }
            }
            return leaders;
        }

        /// <summary>
        /// Answers a peer's question about one node (32 byte node id, 4 more bytes) with this
        /// server's view of it: a TARGETEVENT record as MeshComm.UnserializeTarget reads it, or
        /// null when this server has no link to the node.
        /// </summary>
        public byte[] SyncMetadataSingle(byte[] id)
        {
            if (id == null || id.Length < 32) return null;
            byte[] nodeId = new byte[32];
            Array.Copy(id, 0, nodeId, 0, 32);
            using (SqlCommand command = new SqlCommand("SELECT TOP 1 State, PowerState, LastContact, Address FROM PeerLinks WHERE NodeId = @NodeId AND LeaderId IS NULL ORDER BY LastContact DESC"))
            {
                command.Parameters.AddWithValue("@NodeId", nodeId);
                using (DBCore.DBWrap dbWrap = DBCore.ExecuteQuerySafe(command).Result)
                {
                    if (dbWrap.DbDataReader == null || !dbWrap.DbDataReader.Read()) return null;
                    int state = Convert.ToInt32(dbWrap.DbDataReader.GetValue(0));
                    int power = Convert.ToInt32(dbWrap.DbDataReader.GetValue(1));
                    int seconds = dbWrap.DbDataReader.IsDBNull(2) ? 0 : (int)Math.Max(0, (DateTime.UtcNow - dbWrap.DbDataReader.GetDateTime(2)).TotalSeconds);
                    byte[] address = new byte[0];
                    if (!dbWrap.DbDataReader.IsDBNull(3) && IPAddress.TryParse(dbWrap.DbDataReader.GetString(3), out IPAddress addr)) { address = addr.GetAddressBytes(); }
                    BinaryWriter bw = MeshUtils.GetBinaryWriter();
                    bw.Write(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.TARGETEVENT));
                    bw.Write(IPAddress.HostToNetworkOrder((short)(4 + 32 + 2 + 4 + 1 + address.Length)));
                    bw.Write(nodeId);
                    bw.Write((byte)state);
                    bw.Write((byte)(power > 255 ? (int)PowerState.Unknown : power));
                    bw.Write(IPAddress.HostToNetworkOrder(seconds));
                    bw.Write((byte)address.Length);
                    bw.Write(address);
                    byte[] result = ((MemoryStream)bw.BaseStream).ToArray();
                    MeshUtils.RecycleBinaryWriter(bw);
                    return result;
                }
            }
        }

        /// <summary>
        /// Answers a peer's list of nodes (a block header, then one 36 byte entry per node as for
        /// SyncMetadataSingle) with this server's view of each node it has a link to.
        /// </summary>
        public byte[] SyncMetadataFull(byte[] nodeId, byte[] buffer, int offset, int len)
        {
            MemoryStream result = new MemoryStream();
            for (int ptr = offset + 4; ptr + 36 <= offset + len; ptr += 36)
            {
                byte[] id = new byte[36];
                Array.Copy(buffer, ptr, id, 0, 36);
                byte[] record = SyncMetadataSingle(id);
                if (record != null) { result.Write(record, 0, record.Length); }
            }
            return result.ToArray();
        }

        private void SetLink(byte[] nodeId, byte[] leaderId, int serverId, int type, int state, int powerState, string address, DateTime lastContact)
        {
            using (SqlCommand command = new SqlCommand(
                "DELETE FROM PeerLinks WHERE NodeId = @NodeId AND ServerId = @ServerId AND Type = @Type AND ((@LeaderId IS NULL AND LeaderId IS NULL) OR LeaderId = @LeaderId); " +
                "INSERT INTO PeerLinks (NodeId, LeaderId, ServerId, Type, State, PowerState, Address, LastContact) VALUES (@NodeId, @LeaderId, @ServerId, @Type, @State, @PowerState, @Address, @LastContact)"))
            {
                command.Parameters.AddWithValue("@NodeId", nodeId);
                command.Parameters.Add("@LeaderId", System.Data.SqlDbType.VarBinary).Value = (object)leaderId ?? DBNull.Value;
                command.Parameters.AddWithValue("@ServerId", serverId);
                command.Parameters.AddWithValue("@Type", type);
                command.Parameters.AddWithValue("@State", state);
                command.Parameters.AddWithValue("@PowerState", powerState);
                command.Parameters.AddWithValue("@Address", (object)address ?? DBNull.Value);
                command.Parameters.AddWithValue("@LastContact", lastContact);
                DBCore.ExecuteNonQuerySafe(command, true);
            }
        }

        private void RemoveLink(byte[] nodeId, byte[] leaderId, int serverId, int type)
        {
            using (SqlCommand command = new SqlCommand("DELETE FROM PeerLinks WHERE NodeId = @NodeId AND ServerId = @ServerId AND Type = @Type AND ((@LeaderId IS NULL AND LeaderId IS NULL) OR LeaderId = @LeaderId)"))
            {
                command.Parameters.AddWithValue("@NodeId", nodeId);
                command.Parameters.Add("@LeaderId", System.Data.SqlDbType.VarBinary).Value = (object)leaderId ?? DBNull.Value;
                command.Parameters.AddWithValue("@ServerId", serverId);
                command.Parameters.AddWithValue("@Type", type);
                DBCore.ExecuteNonQuerySafe(command, true);
            }
        }

        #endregion

        #region Intel AMT CIRA port bindings

        // The node an Intel AMT certificate hash belongs to, or null.
        public byte[] GetAmtCertMap(byte[] amtCertHash)
        {
            if (amtCertHash == null) return null;
            using (SqlCommand command = new SqlCommand("SELECT NodeId FROM AmtCertMap WHERE CertHash = @Certhash"))
            {
                command.Parameters.AddWithValue("@Certhash", amtCertHash);
                using (DBCore.DBWrap dbWrap = DBCore.ExecuteQuerySafe(command).Result)
                {
                    if (dbWrap.DbDataReader == null || !dbWrap.DbDataReader.Read() || dbWrap.DbDataReader.IsDBNull(0)) return null;
                    return (byte[])dbWrap.DbDataReader.GetValue(0);
                }
            }
        }

        // Intel AMT bound a port on this server's CIRA connection.
        public void StoreAmtLink(byte[] amtCertHash, byte[] nodeId, int port, string address, ushort serverId)
        {
            using (SqlCommand command = new SqlCommand(
                "DELETE FROM AmtLinks WHERE Certhash = @Certhash AND Port = @Port; " +
                "INSERT INTO AmtLinks (Certhash, NodeId, Port, Address, Server) VALUES (@Certhash, @NodeId, @Port, @Address, @Server)"))
            {
                command.Parameters.AddWithValue("@Certhash", amtCertHash);
                command.Parameters.AddWithValue("@NodeId", nodeId);
                command.Parameters.AddWithValue("@Port", port);
                command.Parameters.AddWithValue("@Address", (object)address ?? DBNull.Value);
                command.Parameters.AddWithValue("@Server", (int)serverId);
                DBCore.ExecuteNonQuerySafe(command, true);
            }
        }

        // Remove the port binding, or all bindings when port is 0; id is the certificate hash or the node id.
        public void RemoveAmtLink(byte[] id, int port, ushort serverId)
        {
            using (SqlCommand command = new SqlCommand("DELETE FROM AmtLinks WHERE (Certhash = @Id OR NodeId = @Id) AND Server = @Server AND (@Port = 0 OR Port = @Port)"))
            {
                command.Parameters.AddWithValue("@Id", id);
                command.Parameters.AddWithValue("@Port", port);
                command.Parameters.AddWithValue("@Server", (int)serverId);
                DBCore.ExecuteNonQuerySafe(command, true);
            }
        }

        #endregion
    }
}
