/*
 * Runs a named-pipe channel through which a managing process watches and commands this server. One
 * instance, made by SetupManager, accepts pipe clients and greets each with a watchdog frame,
 * every tracking value and the kept event history, then reads its framed commands. Each frame is a
 * big-endian 2-byte type and a 2-byte total length that counts the 4-byte header, followed by the
 * payload. Timers broadcast to all connected clients: a watchdog frame every 30 seconds and, each
 * second, changed tracking values and newly queued events. Console text from the pipe or
 * LocalConsoleInput reaches OnConsoleCommand, whose handlers can use HandleCommonCommands.
 */
using MeshInterface;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Windows.Forms;
using System.Security;

namespace MeshServersCommon
{
	public class SoftwareManager : IDisposable
	{
		public static SoftwareManager Manager = null;
		/// <summary>
		/// Pipe-less pServer that LocalConsoleInput hands to console handlers; text written to its
		/// Console goes back into OnConsoleCommand instead of a pipe.
		/// </summary>
		private static pServer NullPipeServer = null;
		private System.Collections.Generic.List<pServer> pServers = new List<pServer>();
		public delegate void OnConsoleCommandhandler(SoftwareManager sender, pServer stream, string command);
		public event OnConsoleCommandhandler OnConsoleCommand;
		public bool RemoteTracing = false;

		public enum EventSeverity { Information, Warning, Error, Console };
		private System.Collections.Generic.List<pEvent> pEvents = new List<pEvent>();
		private class pEvent
		{
			public EventSeverity type;
			public DateTime time;
			public string message;
			public pEvent(EventSeverity type, DateTime time, string message) { this.type = type; this.time = time; this.message = message; }
		}

		public class pServer
		{
			public SoftwareManager parent;
			public NamedPipeServerStream pipeServer;
			public pServer(SoftwareManager parent, NamedPipeServerStream pipeServer) { this.parent = parent; this.pipeServer = pipeServer; }
			public void Console(string text)
			{
				// With no pipe, the text is raised as a new console command with a null stream, so
				// handlers that reply must cope with a null stream.
				if (pipeServer == null)
				{
					if (parent.OnConsoleCommand != null) { parent.OnConsoleCommand(parent, null, text); }
				}
				else
				{
					SendCommand(SProtocolBlocks.CONSOLE, System.Text.UTF8Encoding.UTF8.GetBytes(text));
				}
			}

			public void SendCommand(SProtocolBlocks type, byte[] data)
			{
				if (data.Length > 65530) { throw new Exception(string.Format("Command {0} too large: {1}", type.ToString(), data.Length)); }
				if (pipeServer == null || data.Length > 65530) return;
				// The length counts the 4-byte header, so a CONSOLE payload of 2 UTF-8 bytes gives
				// length 6 and the frame 00 02 00 06 followed by the payload.
				short len = 4; if (data != null) { len = (short)(4 + data.Length); }
				System.IO.BinaryWriter writer = MeshInterface.MeshUtils.GetBinaryWriter();
				writer.Write(IPAddress.HostToNetworkOrder((short)type));
				writer.Write(IPAddress.HostToNetworkOrder(len));
				if (data != null && data.Length > 0) { writer.Write(data, 0, data.Length); }
				Write(writer);
			}
			internal async void Write(BinaryWriter bw)
			{
				if (pipeServer == null) return;
				try
				{
					// GetBuffer avoids a copy, and only the first Length bytes are sent because
					// the pooled buffer may be larger.
					await this.pipeServer.WriteAsync(((MemoryStream)bw.BaseStream).GetBuffer(), 0, (int)((MemoryStream)bw.BaseStream).Length).ConfigureAwait(false);
					await this.pipeServer.FlushAsync().ConfigureAwait(false);
					MeshInterface.MeshUtils.RecycleBinaryWriter(bw);
				}
				catch (Exception) { }
			}
			internal async void Write(byte[] data, int off, int len)
			{
				if (pipeServer == null) return;
				try { await this.pipeServer.WriteAsync(data, off, len).ConfigureAwait(false); await this.pipeServer.FlushAsync().ConfigureAwait(false); }
				catch (Exception) { }
			}
		}

		public void Dispose()
		{
			foreach (var p in pServers.ToList())
			{
				p.pipeServer.Dispose();
			}
		}

		private static byte[] WGGuard = new byte[] { 0xAA, 0xBB, 0xCC };
		private string pipename;
		private string manageruser;
		private NamedPipeServerStream listeningPipeServer;
		private System.Threading.Timer watchdogTimer;
		private System.Threading.Timer trackingTimer;
		/// <summary>
		/// Guards OnTrackingTimer so that a tick arriving while the previous one still runs is
		/// skipped instead of sending in parallel.
		/// </summary>
		private bool OnTrackingTimerActive = false;

		public bool IsConsoleApp { get; set; }

		private void OnTimer(object arg)
		{
			try { SendCommandAll(SProtocolBlocks.WATCHDOG0, WGGuard); } catch (Exception) { }
		}

		/// <summary>
		/// Fires every second and flushes tracking values first, then queued events; each step's
		/// exception is dropped so the other still runs.
		/// </summary>
		private void OnTrackingTimer(object arg)
		{
			if (OnTrackingTimerActive) return;
			OnTrackingTimerActive = true;
			try { SendNewTracking(); } catch (Exception) { }
			try { SendNewEventAll(); } catch (Exception) { }
			OnTrackingTimerActive = false;
		}

		/// <summary>
		/// Creates the single instance on the first call; later calls return it unchanged and
		/// ignore their arguments, including isConsoleApp.
		/// </summary>
		public static SoftwareManager SetupManager(string pipename, string manageruser, bool isConsoleApp = false)
		{
			if (Manager != null) return Manager;
			Manager = new SoftwareManager(pipename, manageruser);
			Manager.IsConsoleApp = isConsoleApp;
			return Manager;
		}

		private SoftwareManager(string pipename, string manageruser)
		{
			this.pipename = pipename;
			this.manageruser = manageruser;
			ListenForClient();
            // Version is written straight into Tracking, bypassing TrackingNew, so clients get it
            // only in the full snapshot sent on connect or on a TRACKING request.
            Tracking["Version"] = Application.ProductVersion;
            watchdogTimer = new System.Threading.Timer(OnTimer, null, 30000, 30000);
			trackingTimer = new System.Threading.Timer(OnTrackingTimer, null, 1000, 1000);
			NullPipeServer = new pServer(this, null);
		}

		public enum SProtocolBlocks { MESSAGE = 1, CONSOLE = 2, EVENT = 3, TRACKING = 4, WATCHDOG0 = 5, WATCHDOG1 = 6, WATCHDOG2 = 7, WATCHDOG3 = 8, CRITICALEVENT = 9, SHUTDOWN = 10, TRACE = 11 }
		private Hashtable Tracking = new Hashtable();
		private ArrayList TrackingNew = new ArrayList();
		public void SetTracking(string name, string value)
		{
			lock (Tracking)
			{
				// Setting the same value again queues nothing; a name changed several times before
				// the next tick is queued once and sent with its latest value.
				if (Tracking.ContainsKey(name) && (string.Compare(value, (string)Tracking[name]) == 0)) return; // No change in the value
				Tracking[name] = value;
				if (!TrackingNew.Contains(name)) { TrackingNew.Add(name); }
			}
		}
		private ArrayList SendNewTrackinglist = new ArrayList();

		private void SendNewTracking()
		{
			lock (SendNewTrackinglist)
			{
				SendNewTrackinglist.Clear();
				lock (Tracking) { SendNewTrackinglist.AddRange(TrackingNew); TrackingNew.Clear(); }
				foreach (string name in SendNewTrackinglist)
				{
					SendTracking(name);
				}
			}
		}

		private void SendTracking(string name)
		{
			string value;
			lock (Tracking) { value = (string)Tracking[name]; }
			if (value == null) return;
			BinaryWriter writer = MeshInterface.MeshUtils.GetBinaryWriter();
			// BinaryWriter writes name and value each as a length-prefixed UTF-8 string, forming
			// the TRACKING payload.
			writer.Write(name);
			writer.Write(value);
			SendCommandAll(SProtocolBlocks.TRACKING, ((MemoryStream)writer.BaseStream).ToArray());
			MeshInterface.MeshUtils.RecycleBinaryWriter(writer);
		}

		private void SendAllTracking(pServer server)
		{
			BinaryWriter writer = MeshInterface.MeshUtils.GetBinaryWriter();
			// The stream is reset before each entry, so every name goes out as its own TRACKING
			// frame, to this client only.
			lock (Tracking) { foreach (string name in Tracking.Keys) { string value = (string)Tracking[name]; if (value != null) { ((MemoryStream)writer.BaseStream).SetLength(0); writer.Write(name); writer.Write(value); server.SendCommand(SProtocolBlocks.TRACKING, ((MemoryStream)writer.BaseStream).ToArray()); } } }
			MeshInterface.MeshUtils.RecycleBinaryWriter(writer);
		}

		private void ListenForClient()
		{
			try
			{
				PipeSecurity pipesec = null;
				// A custom ACL is built only when a manager user is given and differs, ignoring
				// case, from the account running this process; otherwise the pipe keeps default
				// security.
				if ((manageruser != null) && (string.Compare(manageruser, Environment.UserName, true) != 0))
				{
					pipesec = new PipeSecurity();
					pipesec.AddAccessRule(new PipeAccessRule(manageruser, PipeAccessRights.ReadWrite, AccessControlType.Allow));
					IdentityReference admins = new System.Security.Principal.SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
					pipesec.AddAccessRule(new PipeAccessRule(admins, PipeAccessRights.FullControl, AccessControlType.Allow));
					admins = new System.Security.Principal.SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
					pipesec.AddAccessRule(new PipeAccessRule(admins, PipeAccessRights.FullControl, AccessControlType.Allow));
				}
				// Up to 32 pipe instances with 16000-byte buffers; asynchronous mode is needed for
				// BeginWaitForConnection and the async reads and writes.
				listeningPipeServer = new NamedPipeServerStream(pipename, PipeDirection.InOut, 32, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 16000, 16000, pipesec);
				// Each instance serves one client; OnConnect opens the next one, so a new client
				// can connect while others are served.
				listeningPipeServer.BeginWaitForConnection(OnConnect, new pServer(this, listeningPipeServer));
			}
			catch (Exception) { listeningPipeServer = null; }
		}

		private void OnConnect(IAsyncResult r)
		{
			pServer server = (pServer)r.AsyncState;
			// If the wait fails, this instance is discarded and a fresh one is started so
			// listening continues.
			try { server.pipeServer.EndWaitForConnection(r); } catch (Exception) { ClosePipe(server); ListenForClient(); return; }
			lock (pServers) { pServers.Add(server); }
			// Greeting order: watchdog, full tracking snapshot, event history, then the read loop,
			// which hands control back here at its first await.
			try { server.SendCommand(SProtocolBlocks.WATCHDOG0, WGGuard); SendAllTracking(server); SendAllEvents(server); OnRead(server); } catch (Exception) { ClosePipe(server); }
			ListenForClient();
		}

		private async void OnRead(pServer server)
		{
			if (server == null) return;
			byte[] buf = new byte[1024];
			int len = 0;
			try
			{
				while (true)
				{
					// Collects exactly the 4 header bytes, which may arrive in pieces; a read of 0
					// means the client closed the pipe.
					while (len < 4) { int r = await server.pipeServer.ReadAsync(buf, len, 4 - len).ConfigureAwait(false); if (r == 0) { ClosePipe(server); return; } len += r; }
					SProtocolBlocks btyp = (SProtocolBlocks)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, 0));
					UInt16 blen = (UInt16)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, 2));
					// A length below 4 cannot cover the header, so the connection is dropped
					// instead of misreading the stream.
					if (blen < 4) { ClosePipe(server); return; }
					// Frames longer than the buffer get an array of their exact size with the
					// header copied over; blen 2000 replaces the 1024-byte buffer, which then
					// stays 2000 bytes for later frames.
					if (buf.Length < blen) { Array.Copy(buf, 0, buf = new byte[blen], 0, 4); }
					while (len < blen) { int r = await server.pipeServer.ReadAsync(buf, len, blen - len).ConfigureAwait(false); if (r == 0) { ClosePipe(server); return; } len += r; }
					ProcessCommand(server, btyp, buf, blen);
					len = 0;
				}
			}
			catch (Exception) { ClosePipe(server); }
		}

		/// <summary>
		/// Feeds a locally typed line to the same handlers as pipe input, with NullPipeServer as
		/// the reply target.
		/// </summary>
		public void LocalConsoleInput(string message)
		{
			if (OnConsoleCommand != null) { OnConsoleCommand(this, NullPipeServer, message); }
		}

		private void ProcessCommand(pServer server, SProtocolBlocks btyp, byte[] buffer, int blen)
		{
			switch (btyp)
			{
				case SProtocolBlocks.CONSOLE:
					{
						// At least one payload byte is needed, so a header-only CONSOLE frame is
						// ignored.
						if (blen >= 5)
						{
							string cmd = System.Text.Encoding.UTF8.GetString(buffer, 4, blen - 4);
							if (cmd == "platform-manager-shutdown") { if (IsConsoleApp) { Environment.Exit(0); } else { Application.Exit(); } }
							else { if (OnConsoleCommand != null) { OnConsoleCommand(this, server, cmd); } }
						}
						break;
					}
				// A TRACKING frame from the client requests the full snapshot again; frame types
				// not listed here are ignored.
				case SProtocolBlocks.TRACKING: { SendAllTracking(server); break; }
				// The level is read in this machine's byte order, not network order like the
				// header; only bit 0 counts, so level 3 turns remote tracing on and level 2 turns
				// it off.
				case SProtocolBlocks.TRACE: { if (blen >= 8) { int level = BitConverter.ToInt32(buffer, 4); RemoteTracing = ((level & 1) != 0); } break; }
				case SProtocolBlocks.SHUTDOWN: { if (IsConsoleApp) { Environment.Exit(0); } else { Application.Exit(); } break; }
			}
		}

		/// <summary>
		/// Queues the event for the next one-second broadcast and keeps it in a history of at most
		/// 200 events, oldest dropped first, for clients that connect later.
		/// </summary>
		public void SendEventAll(EventSeverity type, DateTime utctime, string message)
		{
			pEvent e = new pEvent(type, utctime, message);
			lock (pEvents) { pEvents.Add(e); pEventsNew.Add(e); while (pEvents.Count > 200) { pEvents.RemoveAt(0); } }
		}

		private System.Collections.Generic.List<pEvent> pEventsNew = new List<pEvent>();

		private ArrayList SendNewEventAllList = new ArrayList();
		private void SendNewEventAll()
		{
			lock (SendNewEventAllList)
			{
				SendNewEventAllList.Clear();
				// The queue is drained under the pEvents lock, so events added meanwhile wait for
				// the next tick.
				lock (pEvents) { SendNewEventAllList.AddRange(pEventsNew); pEventsNew.Clear(); }
				foreach (pEvent x in SendNewEventAllList) { SendEventAll(x); }
			}
		}

		/// <summary>
		/// Each step swallows its own failure, so a pipe that is already closed is still dropped
		/// from the broadcast list.
		/// </summary>
		private void ClosePipe(pServer server)
		{
			try { server.pipeServer.Close(); } catch (Exception) { }
			try { server.pipeServer.Dispose(); } catch (Exception) { }
			lock (pServers) { try { pServers.Remove(server); } catch (Exception) { } }
		}

		private void SendAllEvents(pServer server)
		{
			Queue<pEvent> arr;
			lock (pEvents) { arr = new Queue<pEvent>(pEvents); }
			BinaryWriter writer = MeshInterface.MeshUtils.GetBinaryWriter();
			foreach (pEvent e in arr)
			{
				byte[] tmp = System.Text.UTF8Encoding.UTF8.GetBytes(e.message);
				((MemoryStream)writer.BaseStream).SetLength(0);
				// Event payload: 1 severity byte, 8 bytes of ticks, then the raw UTF-8 message
				// with no length prefix, so its length is the frame length minus 13.
				writer.Write((byte)e.type);
				writer.Write(e.time.Ticks);
				writer.Write(tmp);
				server.SendCommand(SProtocolBlocks.EVENT, ((MemoryStream)writer.BaseStream).ToArray());
			}
			MeshInterface.MeshUtils.RecycleBinaryWriter(writer);
		}

		private void SendEventAll(pEvent e)
		{
			byte[] tmp = System.Text.UTF8Encoding.UTF8.GetBytes(e.message);
			BinaryWriter writer = MeshInterface.MeshUtils.GetBinaryWriter();
			writer.Write((byte)e.type);
			writer.Write(e.time.Ticks);
			writer.Write(tmp);
			SendCommandAll(SProtocolBlocks.EVENT, ((MemoryStream)writer.BaseStream).ToArray());
			MeshInterface.MeshUtils.RecycleBinaryWriter(writer);
		}

		public void SendCommandAll(SProtocolBlocks type, byte[] data)
		{
			// Builds the frame once, in the same layout as pServer.SendCommand, and sends the same
			// bytes to every client.
			short len = 4; if (data != null) { len = (short)(4 + data.Length); }
			MemoryStream writer = MeshInterface.MeshUtils.GetMemoryStream();
			writer.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)type)), 0, 2);
			writer.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(len)), 0, 2);
			if (data != null && data.Length != 0) { writer.Write(data, 0, data.Length); }
			WriteAll(writer.ToArray());
			MeshInterface.MeshUtils.RecycleMemoryStream(writer);
		}

		private void WriteAll(byte[] message)
		{
			Queue<pServer> arr;
			// The snapshot under lock keeps clients that connect or close during the sends from
			// disturbing the loop.
			lock (pServers) { arr = new Queue<pServer>(pServers); }
			foreach (pServer p in arr) { p.Write(message, 0, message.Length); }
		}

		public void SetWatchdog1() { try { SendCommandAll(SProtocolBlocks.WATCHDOG1, WGGuard); } catch (Exception) { } }
		public void SetWatchdog2() { try { SendCommandAll(SProtocolBlocks.WATCHDOG2, WGGuard); } catch (Exception) { } }

		/// <summary>
		/// Answers shared console commands and returns true when args[0] matched, or false so the
		/// caller can try its own; args must hold at least one element.
		/// </summary>
		public static bool HandleCommonCommands(pServer stream, string[] args)
		{
			string cmd = args[0];
			switch (cmd)
			{
				// args[0] is included, so "echo a b" replies "ECHO: echo a b".
				case "echo": { stream.Console("ECHO: " + string.Join(" ", args) + "\r\n"); break; }
				case "time": { stream.Console("TIME: " + DateTime.Now.ToString() + "\r\n"); break; }
				case "utc":
				case "utctime": { stream.Console("UTCTIME: " + DateTime.UtcNow.ToString() + "\r\n"); break; }
				case "ver":
				case "version": { stream.Console("VERSION: " + Application.ProductVersion + "\r\n"); break; }
				// Only the exact form "shutdown 1" exits; any other argument count or value just
				// prints the hint.
				case "shutdown": { if ((args.Length == 2) && (args[1] == "1")) { stream.Console("SHUTDOWN: Shutting down...\r\n"); if (Manager.IsConsoleApp) { Environment.Exit(0); } else { Application.Exit(); } } else { stream.Console("SHUTDOWN: This command will shutdown this AJAX server, type \"shutdown 1\" to do it.\r\n"); } break; }
				case "collect": { GC.Collect(); stream.SendCommand(SProtocolBlocks.CONSOLE, System.Text.Encoding.UTF8.GetBytes("COLLECT: Garbage Collection Done\r\n")); break; }
				case "whoami": { WindowsIdentity wi = WindowsIdentity.GetCurrent(); stream.Console("WHOAMI: " + wi.Name + "\r\n"); break; }
				case "logpath": { stream.Console("LOGPATH: " + MeshUtils.LogFilePath + "\r\n"); break; }
				case "trace":
					{
						if (args.Length <= 1)
						{
							string msg = MeshLogger.Tracing ? "Local Tracing Active" : "Local Tracing Disabled"; if ((Manager != null) && Manager.RemoteTracing) { msg += ", Remote Tracing Active"; } else { msg += ", Remote Tracing Disabled"; }
							stream.Console("TRACE: " + msg + ", type \"trace [start|stop]\".\r\n");
						}
						else
						{
							// An unknown subcommand prints nothing yet still returns true.
							switch (args[1].ToLower())
							{
								case "start":
									MeshLogger.StartTrace(null);
									stream.Console("TRACE: Started appending to existing trace data.\r\n");
									break;
								case "stop":
									MeshLogger.StopTrace();
									stream.Console("TRACE: Stopped.\r\n");
									break;
							}
						}
						break;
					}
				default: { return false; }
			}
			return true;
		}

        /// <summary>
        /// Command names shown to users; the aliases utc and ver are not listed.
        /// </summary>
        public static string HandledCommonCommands = ("ECHO, TIME, UTCTIME, VERSION, SHUTDOWN, COLLECT, WHOAMI, LOGPATH, TRACE");
	}
}
