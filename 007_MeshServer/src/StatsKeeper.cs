using System;
using MeshServersCommon;
using MeshServersCommon.code.TcpStack;
using Newtonsoft.Json;

namespace MeshServer
{
    /// <summary>
    /// Counts this server's traffic and new connections. CurrentStats covers the time since the
    /// last RecordStats (every 15 minutes), which logs it as a server event; CurrentSendStats covers
    /// the time since the last SendStats (every 5 seconds), which sends it on the message bus to the
    /// AJAX servers.
    /// </summary>
    public class StatsKeeper
    {
        public class Stats
        {
            public DateTime Start = DateTime.UtcNow;
            public long AgentInBytes = 0;
            public long AgentOutBytes = 0;
            public int AgentConnections = 0;
            public long ConsoleInBytes = 0;
            public long ConsoleOutBytes = 0;
            public int ConsoleConnections = 0;
            public long AmtInBytes = 0;
            public long AmtOutBytes = 0;
            public int AmtConnections = 0;
        }

        public Stats CurrentStats = new Stats();
        public Stats CurrentSendStats = new Stats();

        // Logs the counters of the period that just ended and starts a new period.
        public void RecordStats()
        {
            Stats stats = CurrentStats;
            CurrentStats = new Stats();
            MeshServersCommon.MeshDatabase.LogServerEvent(MeshServersCommon.MeshDatabase.LogEventSource.SwarmServer, Guid.Empty, MeshServersCommon.MeshDatabase.LogEventAction.Stats, 0, null, ToJson(stats), null, DBCore.ServerId.ToString(), "SWARM ID", MeshServersCommon.MeshDatabase.LogResourceType.SERVERID);
        }

        // Sends the counters of the last few seconds to the AJAX servers and starts a new period.
        public void SendStats()
        {
            Stats stats = CurrentSendStats;
            CurrentSendStats = new Stats();
            MessageManager messageManager = (CentralServer.Server == null) ? null : CentralServer.Server.messageManager;
            if (messageManager == null) return;
            messageManager.SendMessage(MessageLabels.ServerStats, messageManager.ConvertToByteArray(ToJson(stats)));
        }

        private static string ToJson(Stats stats)
        {
            return JsonConvert.SerializeObject(new { ServerId = DBCore.ServerId, Start = stats.Start, End = DateTime.UtcNow, stats.AgentInBytes, stats.AgentOutBytes, stats.AgentConnections, stats.ConsoleInBytes, stats.ConsoleOutBytes, stats.ConsoleConnections, stats.AmtInBytes, stats.AmtOutBytes, stats.AmtConnections });
        }
    }
}
