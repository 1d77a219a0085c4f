using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace PlatformManagerServer
{
    /// <summary>
    /// One remote management console on a TLS connection. A frame is a 2-byte type and a 2-byte
    /// total length that includes the header, both big-endian, then the payload. The TLS handshake
    /// has already checked the console's certificate against the allowed list; the console then
    /// names itself with AUTH, and only then are other commands taken and broadcasts sent to it.
    /// Lists of keys or names travel as UTF-8 text separated by '\r'.
    /// </summary>
    public class AdminConsole
    {
        public enum MProtocolBlocks
        {
            AUTH = 1, KEEPALIVE = 2, EVENT = 3, CRITICALEVENT = 4, CONSOLE = 5, MANAGE = 6,
            STORAGEKEYS = 7, STORAGEKEY = 8, RUNTIMEKEYS = 9, RUNTIMEKEY = 10, SITEKEYS = 11, SITEKEY = 12,
            NEWSTATE = 13, SYNCON = 14, SYNCOFF = 15, DEPLOY = 16, REMOVEPACKAGES = 17, LAUNCH = 18,
            HALT = 19, REMOVERUNTIMES = 20, DELETESITES = 21, SITESYNC = 22, SITEDEPLOY = 23,
            UPLOADSTART = 24, UPLOADDATA = 25, UPLOADEND = 26
        }

        /// <summary>
        /// The access level that NetworkManager asks of a console before sending it anything.
        /// </summary>
        private const int ManagementAccessLevel = 10;

        private PlatformControllerServer parent;
        private NetworkManager manager;
        private TcpClient client;
        private SslStream stream;
        private bool closed = false;
        private FileStream upload = null;
        private string uploadFile = null;
        private bool uploadDeploy = false;
        private string uploadSite = null;

        public IPEndPoint EndPoint;
        public string AuthUser = null;
        public int AccessLevel = 0;
        public DateTime LastReceivedCommand = DateTime.Now;

        public AdminConsole(PlatformControllerServer parent, NetworkManager manager, TcpClient client, SslStream stream)
        {
            this.parent = parent;
            this.manager = manager;
            this.client = client;
            this.stream = stream;
            this.EndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
        }

        public void Start()
        {
            LastReceivedCommand = DateTime.Now;
            OnRead();
        }

        public bool IsClientConnected()
        {
            try { return (closed == false) && client.Connected; } catch (Exception) { return false; }
        }

        /// <summary>
        /// Runs once. The connection slot counted when the console was accepted is released here.
        /// </summary>
        public void Shutdown()
        {
            lock (this) { if (closed) return; closed = true; }
            try { stream.Close(); } catch (Exception) { }
            try { client.Close(); } catch (Exception) { }
            if (upload != null) { try { upload.Close(); File.Delete(uploadFile); } catch (Exception) { } upload = null; }
            manager.DosMitigationServices.ConnectionCountCheckingService.DecrementConnectionCountForIp(EndPoint.Address.ToString());
            manager.Shutdown(this);
            if (AuthUser != null) { parent.Debug(NetworkManager.EventSeverity.Information, "Console disconnected: " + EndPoint + "/" + AuthUser); }
        }

        private async void OnRead()
        {
            byte[] data = new byte[4096];
            int ptr = 0;
            try
            {
                while (true)
                {
                    while (ptr < 4) { int r = await stream.ReadAsync(data, ptr, 4 - ptr).ConfigureAwait(false); if (r == 0) { Shutdown(); return; } ptr += r; }
                    int len = (UInt16)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(data, 2));
                    if (len < 4) { Shutdown(); return; } // A frame must at least hold its header.
                    if (data.Length < len) { byte[] newBuf = new byte[len]; Array.Copy(data, 0, newBuf, 0, 4); data = newBuf; }
                    while (ptr < len) { int r = await stream.ReadAsync(data, ptr, len - ptr).ConfigureAwait(false); if (r == 0) { Shutdown(); return; } ptr += r; }
                    LastReceivedCommand = DateTime.Now;
                    if (AuthUser != null) { manager.DosMitigationServices.RateLimitingPostAuthService.CheckPostAuthRequestFromIp(EndPoint.Address.ToString()); }
                    ProcessCommand((MProtocolBlocks)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(data, 0)), data, len);
                    ptr = 0;
                }
            }
            catch (Exception) { Shutdown(); }
        }

        private void ProcessCommand(MProtocolBlocks cmd, byte[] data, int len)
        {
            if (AuthUser == null)
            {
                // Nothing but AUTH is taken before the console has named itself.
                string user = Encoding.UTF8.GetString(data, 4, len - 4);
                if ((cmd != MProtocolBlocks.AUTH) || (user.Length == 0)) { Shutdown(); return; }
                AuthUser = user;
                AccessLevel = ManagementAccessLevel;
                parent.Debug(NetworkManager.EventSeverity.Information, "Console connected: " + EndPoint + "/" + AuthUser);
                SendCommand(MProtocolBlocks.AUTH, Encoding.UTF8.GetBytes(AuthUser));
                SendState();
                return;
            }

            if (cmd == MProtocolBlocks.UPLOADDATA) { if (upload != null) { upload.Write(data, 4, len - 4); } return; }
            if (cmd == MProtocolBlocks.CONSOLE) { ConsoleInput(data, len); return; }

            string[] args = Encoding.UTF8.GetString(data, 4, len - 4).Split(new char[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);
            switch (cmd)
            {
                case MProtocolBlocks.KEEPALIVE: { SendCommand(MProtocolBlocks.KEEPALIVE, null); break; }
                case MProtocolBlocks.STORAGEKEYS: { SendStorageKeys(); break; }
                case MProtocolBlocks.STORAGEKEY: { foreach (ServicePackage p in GetPackages(args)) { SendStorageKey(p); } break; }
                case MProtocolBlocks.RUNTIMEKEYS: { SendRuntimeKeys(); break; }
                case MProtocolBlocks.RUNTIMEKEY:
                    {
                        foreach (string name in args)
                        {
                            ServiceRuntime runtime = (ServiceRuntime)parent.RuntimeManager.RuntimePackages[name];
                            if (runtime != null) { SendRuntimeKey(runtime); }
                        }
                        break;
                    }
                case MProtocolBlocks.SITEKEYS: { SendSiteKeys(); break; }
                case MProtocolBlocks.SITEKEY:
                    {
                        if (parent.SiteManager == null) break;
                        foreach (string name in args) { string str = parent.SiteManager.GetSiteManifest(name); if (str != null) { SendCommand(MProtocolBlocks.SITEKEY, Encoding.UTF8.GetBytes(str)); } }
                        break;
                    }
                case MProtocolBlocks.DEPLOY:
                    {
                        // Web site packages go to a site with SITEDEPLOY, not to the runtime.
                        List<ServicePackage> packages = GetPackages(args);
                        packages.RemoveAll(p => p.iswebsite);
                        if (packages.Count > 0) { parent.RuntimeManager.DeployAsync(packages.ToArray()); }
                        break;
                    }
                case MProtocolBlocks.SITEDEPLOY:
                    {
                        // The first line names the site, the others the package keys.
                        if ((parent.SiteManager == null) || (args.Length < 2)) break;
                        string[] keys = new string[args.Length - 1];
                        Array.Copy(args, 1, keys, 0, keys.Length);
                        parent.SiteManager.DeployAsync(args[0], GetPackages(keys).ToArray(), true);
                        break;
                    }
                case MProtocolBlocks.REMOVEPACKAGES: { parent.PackageManager.RemovePackages(args); break; }
                case MProtocolBlocks.LAUNCH: { parent.RuntimeManager.Launch(args); break; }
                case MProtocolBlocks.HALT: { parent.RuntimeManager.Halt(args); break; }
                case MProtocolBlocks.REMOVERUNTIMES: { parent.RuntimeManager.Remove(args); break; }
                case MProtocolBlocks.DELETESITES: { if (parent.SiteManager != null) { parent.SiteManager.DeleteSites(args); } break; }
                case MProtocolBlocks.SITESYNC:
                    {
                        if (parent.SiteManager == null) break;
                        foreach (string name in args) { parent.SiteManager.SyncSiteAsync(name); }
                        if (parent.SiteManager.IsSyncInProcess()) { SendCommand(MProtocolBlocks.SYNCON, null); }
                        break;
                    }
                case MProtocolBlocks.UPLOADSTART:
                    {
                        // "1" as the first line deploys the package once stored; a second line
                        // names the web site to deploy it to.
                        if (upload != null) { upload.Close(); File.Delete(uploadFile); }
                        uploadDeploy = (args.Length > 0) && (args[0] == "1");
                        uploadSite = (args.Length > 1) ? args[1] : null;
                        uploadFile = Path.GetTempFileName();
                        upload = new FileStream(uploadFile, FileMode.Create, FileAccess.Write);
                        break;
                    }
                case MProtocolBlocks.UPLOADEND:
                    {
                        if (upload == null) break;
                        upload.Close();
                        upload = null;
                        try
                        {
                            bool added = parent.PackageManager.AddPackage(new FileInfo(uploadFile), uploadDeploy, uploadSite);
                            parent.Debug(added ? NetworkManager.EventSeverity.Information : NetworkManager.EventSeverity.Warning, "Package upload from " + AuthUser + (added ? " stored." : " rejected."));
                        }
                        catch (Exception ex) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); }
                        try { File.Delete(uploadFile); } catch (Exception) { }
                        break;
                    }
                default: { parent.Debug(NetworkManager.EventSeverity.Warning, string.Format("Unknown command {0} from console, len = {1}.", (int)cmd, len)); break; }
            }
        }

        /// <summary>
        /// Console input is a 2-byte big-endian name length, the UTF-8 runtime name, then the text,
        /// the same layout as the output sent with CONSOLE. It goes to the program's standard input
        /// as a line when that is redirected, else as it is over its management pipe.
        /// </summary>
        private void ConsoleInput(byte[] data, int len)
        {
            if (len < 6) return;
            int namelen = (UInt16)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(data, 4));
            if (6 + namelen > len) return;
            string name = Encoding.UTF8.GetString(data, 6, namelen);
            string input = Encoding.UTF8.GetString(data, 6 + namelen, len - 6 - namelen);
            ServiceRuntime runtime = (ServiceRuntime)parent.RuntimeManager.RuntimePackages[name];
            if (runtime == null) return;
            try
            {
                if (runtime.ioredirect && (runtime.process != null)) { runtime.process.StandardInput.WriteLine(input); runtime.process.StandardInput.Flush(); }
                else if (runtime.manager != null) { runtime.manager.SendConsoleInput(input); }
            }
            catch (Exception ex) { parent.Debug(NetworkManager.EventSeverity.Warning, ex.ToString()); }
        }

        private List<ServicePackage> GetPackages(string[] keys)
        {
            List<ServicePackage> packages = new List<ServicePackage>();
            lock (parent.PackageManager.ServicePackages)
            {
                foreach (string key in keys) { ServicePackage p = (ServicePackage)parent.PackageManager.ServicePackages[key]; if (p != null) { packages.Add(p); } }
            }
            return packages;
        }

        /// <summary>
        /// A newly named console gets the package, runtime and site lists, every runtime's state
        /// and the events kept so far.
        /// </summary>
        private void SendState()
        {
            SendStorageKeys();
            SendRuntimeKeys();
            SendSiteKeys();
            ServiceRuntime[] runtimes;
            lock (parent.RuntimeManager.RuntimePackages) { runtimes = new ServiceRuntime[parent.RuntimeManager.RuntimePackages.Count]; parent.RuntimeManager.RuntimePackages.Values.CopyTo(runtimes, 0); }
            StringBuilder sb = Utils.GetStringBuilder();
            foreach (ServiceRuntime c in runtimes)
            {
                if (c.account == null) { sb.Append((int)c.state + ";" + c.name + "\r"); } else { sb.Append((int)c.state + ";" + c.name + ";" + c.account + "\r"); }
            }
            if (sb.Length > 0) { SendCommand(MProtocolBlocks.NEWSTATE, Encoding.UTF8.GetBytes(sb.ToString())); }
            Utils.RecycleStringBuilder(sb);
            NetworkManager.ManagerEvent[] events;
            lock (manager.events) { events = manager.events.ToArray(); }
            foreach (NetworkManager.ManagerEvent e in events) { SendEvent(MProtocolBlocks.EVENT, e); }
            lock (manager.criticalevents) { events = manager.criticalevents.ToArray(); }
            foreach (NetworkManager.ManagerEvent e in events) { SendEvent(MProtocolBlocks.CRITICALEVENT, e); }
        }

        private void SendEvent(MProtocolBlocks type, NetworkManager.ManagerEvent e)
        {
            BinaryWriter writer = Utils.GetBinaryWriter();
            writer.Write((byte)e.type);
            writer.Write(e.time.Ticks);
            writer.Write(e.message);
            SendCommand(type, ((MemoryStream)writer.BaseStream).GetBuffer(), 0, (int)((MemoryStream)writer.BaseStream).Length);
            Utils.RecycleBinaryWriter(writer);
        }

        private void SendStorageKeys()
        {
            List<string> keys = new List<string>();
            lock (parent.PackageManager.ServicePackages) { foreach (string key in parent.PackageManager.ServicePackages.Keys) { keys.Add(key); } }
            SendCommand(MProtocolBlocks.STORAGEKEYS, Encoding.UTF8.GetBytes(string.Join("\r", keys)));
        }

        private void SendRuntimeKeys()
        {
            List<string> keys = new List<string>();
            lock (parent.RuntimeManager.RuntimePackages) { foreach (string key in parent.RuntimeManager.RuntimePackages.Keys) { keys.Add(key); } }
            SendCommand(MProtocolBlocks.RUNTIMEKEYS, Encoding.UTF8.GetBytes(string.Join("\r", keys)));
        }

        private void SendSiteKeys()
        {
            if (parent.SiteManager == null) return;
            SendCommand(MProtocolBlocks.SITEKEYS, Encoding.UTF8.GetBytes(string.Join("\r", parent.SiteManager.GetSiteNames())));
        }

        /// <summary>
        /// The package's key, size and signer certificate, then its manifest lines as they are.
        /// </summary>
        public void SendStorageKey(ServicePackage package)
        {
            StringBuilder sb = Utils.GetStringBuilder();
            sb.AppendFormat("key={0}\rsize={1}\r", package.key, package.size);
            if (package.signCertB64 != null) { sb.AppendFormat("signcert={0}\r", package.signCertB64); }
            if (package.manifest != null) { foreach (string line in package.manifest) { sb.Append(line); sb.Append('\r'); } }
            SendCommand(MProtocolBlocks.STORAGEKEY, Encoding.UTF8.GetBytes(sb.ToString()));
            Utils.RecycleStringBuilder(sb);
        }

        /// <summary>
        /// The runtime's name, state (as its integer value), account and signer certificate, then
        /// its manifest lines as they are.
        /// </summary>
        public void SendRuntimeKey(ServiceRuntime runtime)
        {
            StringBuilder sb = Utils.GetStringBuilder();
            sb.AppendFormat("key={0}\rstate={1}\r", runtime.name, (int)runtime.state);
            if (runtime.account != null) { sb.AppendFormat("account={0}\r", runtime.account); }
            if (runtime.signCertB64 != null) { sb.AppendFormat("signcert={0}\r", runtime.signCertB64); }
            if (runtime.manifest != null) { foreach (string line in runtime.manifest) { sb.Append(line); sb.Append('\r'); } }
            SendCommand(MProtocolBlocks.RUNTIMEKEY, Encoding.UTF8.GetBytes(sb.ToString()));
            Utils.RecycleStringBuilder(sb);
        }

        public void SendCommand(MProtocolBlocks type, byte[] data)
        {
            if (data == null) { SendCommand(type, null, 0, 0); } else { SendCommand(type, data, 0, data.Length); }
        }

        /// <summary>
        /// Frames longer than the 16-bit length allows are dropped. Writes are serialised, since
        /// events, state changes and replies come from different threads. A failed write only
        /// closes the stream: the read loop then ends and shuts the console down, outside any
        /// lock that the broadcasting caller holds on the console list.
        /// </summary>
        public void SendCommand(MProtocolBlocks type, byte[] data, int off, int len)
        {
            if (closed || (len + 4 > UInt16.MaxValue)) return;
            byte[] frame = new byte[4 + len];
            Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)type)), 0, frame, 0, 2);
            Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(4 + len))), 0, frame, 2, 2);
            if (len > 0) { Array.Copy(data, off, frame, 4, len); }
            try { lock (stream) { stream.Write(frame, 0, frame.Length); stream.Flush(); } }
            catch (Exception) { try { stream.Close(); } catch (Exception) { } }
        }
    }
}
