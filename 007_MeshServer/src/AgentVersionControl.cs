using System;
using System.Collections;
using System.Data.SqlClient;
using MeshInterface;
using MeshServersCommon;

namespace MeshServer
{
    /// <summary>
    /// The agent store: the newest active agent binary of each agent type, read from the
    /// MeshAgents table, and the rule that tells whether a connected agent must update.
    /// </summary>
    public class AgentVersionControl
    {
        public class AgentStoreEntry
        {
            public int Version;
            public byte[] Binary;

            public AgentStoreEntry(int version, byte[] binary)
            {
                Version = version;
                Binary = binary;
            }
        }

        /// <summary>
        /// Keyed by agent type (MeshAgents.Architecture, the AgentType an agent reports). Empty
        /// until UpdateAgentStore first runs.
        /// </summary>
        public Hashtable agentStore = new Hashtable();

        /// <summary>
        /// No new agent download starts before this time, so that downloads are spread out.
        /// </summary>
        public DateTime NextDownload = DateTime.MinValue;

        // Reload the agent store from the database
        public void UpdateAgentStore()
        {
            Hashtable store = new Hashtable();
            using (SqlCommand command = new SqlCommand("SELECT Architecture, Version, AgentBinary FROM MeshAgents WHERE Active = @Active"))
            {
                command.Parameters.AddWithValue("@Active", true);
                using (DBCore.DBWrap result = DBCore.ExecuteQuerySafe(command).Result)
                {
                    if (result.DbDataReader != null)
                    {
                        while (result.DbDataReader.Read())
                        {
                            int agentType = Convert.ToInt32(result.DbDataReader[0]);
                            int version = Convert.ToInt32(result.DbDataReader[1]);
                            AgentStoreEntry entry = (AgentStoreEntry)store[agentType];
                            // Keep only the newest binary of each agent type
                            if ((entry == null) || (entry.Version < version)) { store[agentType] = new AgentStoreEntry(version, (byte[])result.DbDataReader[2]); }
                        }
                    }
                }
            }
            agentStore = store;
        }

        // An agent must update when the store holds a newer binary of its own agent type.
        public MeshAgent.UpdateAction CheckAgentUpdate(NodeInfoBlock nodeInfo, out byte[] agentUpdateBin)
        {
            agentUpdateBin = null;
            if ((nodeInfo == null) || (nodeInfo.ComputerInfo == null)) return MeshAgent.UpdateAction.None;
            AgentStoreEntry entry = (AgentStoreEntry)agentStore[(int)nodeInfo.ComputerInfo.AgentType];
            if ((entry == null) || (entry.Binary == null) || (entry.Version <= nodeInfo.ComputerInfo.AgentVersion)) return MeshAgent.UpdateAction.None;
            agentUpdateBin = entry.Binary;
            return MeshAgent.UpdateAction.PendingDownload;
        }
    }
}
