/*
 * Keeps one named-pipe connection from the server to a running service package and exchanges
 * framed blocks over it. Connect starts ConnectEx on a new thread, which connects on the local
 * machine with a 6-second timeout. It then raises OnManagementMessage with null data to signal the
 * connection and hands off to OnRead, which reassembles blocks and raises the same event for each
 * one. Any connect, read or end-of-stream failure goes to Fail. Fail drops the pipe and arms a
 * 15-second timer whose tick calls Connect again, unless a pipe exists or Disconnect has set
 * disposing.
 */
using Microsoft.Win32;
using NetFwTypeLib;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace PlatformManagerServer
{
    public class SoftwareManager
    {
        NamedPipeClientStream pipe = null;
        public ServiceRuntime package = null;
        Timer pipeWatchdogTimer = null;
        private PlatformControllerServer parent = null;
        /// <summary>
        /// Set only by Disconnect and never cleared, so once it is set neither Connect nor the
        /// timer starts another attempt.
        /// </summary>
        private bool disposing = false;
        public bool connected = false;

        /// <summary>
        /// Handlers receive the whole block, including its 4-byte header. On the single call made
        /// right after a connect, data is null and offset and length are 0.
        /// </summary>
        public delegate void OnManagementMessageHandler(SoftwareManager manager, ServiceRuntime runtime, byte[] data, int offset, int len);
        public event OnManagementMessageHandler OnManagementMessage;

        public enum SProtocolBlocks { MESSAGE = 1, CONSOLE = 2, EVENT = 3, TRACKING = 4, WATCHDOG0 = 5, WATCHDOG1 = 6, WATCHDOG2 = 7, WATCHDOG3 = 8, CRITICALEVENT = 9, SHUTDOWN = 10, TRACE = 11 }

        public SoftwareManager(PlatformControllerServer parent, ServiceRuntime package) { this.parent = parent; this.package = package; }
        void OnTimer(object arg) { if ((pipe == null) && (disposing == false)) { Connect(); } }

        public void Connect() { if (pipeWatchdogTimer != null) { pipeWatchdogTimer.Dispose(); pipeWatchdogTimer = null; } if (!disposing) { new Thread(ConnectEx).Start(); } }
        void ConnectEx()
        {
            if (pipeWatchdogTimer != null) { pipeWatchdogTimer.Dispose(); pipeWatchdogTimer = null; }
            // When the package is not running, this returns without arming the timer, so no retry
            // happens until Connect is called again.
            if (package.state != ServiceRuntime.RunState.Running) return;
            try
            {
                parent.Debug(NetworkManager.EventSeverity.Information, "Attempting to connect pipe: " + package.namedpipe);
                pipe = new NamedPipeClientStream(".", package.namedpipe, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
                pipe.Connect(6000);
                connected = true;

                if (OnManagementMessage != null) { OnManagementMessage(this, this.package, null, 0, 0); }
                parent.Debug(NetworkManager.EventSeverity.Information, "Connected Pipe: " + package.namedpipe);

                OnRead();
            }
            catch (TimeoutException)
            {
                connected = false;
                parent.Debug(NetworkManager.EventSeverity.Warning, "Failed to connect pipe: " + package.name);
                Fail();
            }
            catch (Exception ex)
            {
                connected = false;
                parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString());
                Fail();
            }
        }

        public void Disconnect()
        {
            disposing = true;
            if (pipe != null) { try { pipe.Close(); } catch (Exception) { } try { pipe.Dispose(); } catch (Exception) { } }
            connected = false;
            pipe = null;
        }

        public void Fail()
        {
            if (pipe != null) { try { pipe.Close(); } catch (Exception) { } try { pipe.Dispose(); } catch (Exception) { } }
            connected = false;
            pipe = null;
            pipeWatchdogTimer = new Timer(OnTimer, null, 15000, 15000);
        }

        async private void OnRead()
        {
            if (pipe == null) return;
            byte[] data = new byte[1024];
            int ptr = 0;
            try
            {
                while (true)
                {
                    // Loops until the 4-byte header is complete, because a pipe read may return
                    // fewer bytes than asked for; a 0-byte read means the other end closed.
                    while (ptr < 4) { int r = await pipe.ReadAsync(data, ptr, 4 - ptr).ConfigureAwait(false); if (r == 0) { Fail(); return; } ptr += r; }
                    // The header is a 2-byte type followed by a 2-byte big-endian total length.
                    // For example, bytes 00 01 00 0A mean a MESSAGE block of 10 bytes, 6 of them
                    // payload.
                    UInt16 blockLen = (UInt16)System.Net.IPAddress.NetworkToHostOrder((Int16)BitConverter.ToUInt16(data, 2));
                    if (blockLen < 4) { Fail(); return; } // Block must at least hold its header.
                    // The buffer only grows, up to 65535 bytes, and the header is copied over so
                    // the block stays contiguous. The buffer is reused for the next block, so
                    // handlers that keep the data must copy it.
                    if (data.Length < blockLen) { byte[] newBuf = new byte[blockLen]; Array.Copy(data, 0, newBuf, 0, 4); data = newBuf; }
                    while (ptr < blockLen) { int r = await pipe.ReadAsync(data, ptr, blockLen - ptr).ConfigureAwait(false); if (r == 0) { Fail(); return; } ptr += r; }
                    if (OnManagementMessage != null) { OnManagementMessage(this, this.package, data, 0, blockLen); }
                    ptr = 0;
                }
            }
            catch (Exception) { Fail(); }
        }

        public void SendConsoleInput(string command) { SendCommand(SProtocolBlocks.CONSOLE, UTF8Encoding.UTF8.GetBytes(command)); }
        public void SendShutdown() { SendCommand(SProtocolBlocks.SHUTDOWN, null); }

        /// <summary>
        /// Frames data as type, total length and payload, with both header fields big-endian. For
        /// example, SendShutdown sends 00 0A 00 04, and console input "ls" sends 00 02 00 06
        /// followed by its two UTF-8 bytes.
        /// </summary>
        public void SendCommand(SProtocolBlocks type, byte[] data)
        {
            short len = 4; // Type(2) + Length(2)
            if (data != null) { len = (short)(4 + data.Length); }
            MemoryStream ms = Utils.GetMemoryStream();
            ms.Write(BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder((Int16)type)), 0, 2);
            ms.Write(BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(len)), 0, 2);
            if ((data != null) && (data.Length > 0)) { ms.Write(data, 0, data.Length); }
            // ToArray copies the bytes written, so the stream can be recycled while the write is
            // still pending.
            Write(ms.ToArray(), 0, len);
            Utils.RecycleMemoryStream(ms);
        }

        public void SendCommand(SProtocolBlocks type, byte[] data, int off, int len)
        {
            short length = 4; // Type(2) + Length(2)
            // Here the length counts len rather than the whole array, so only data[off..off+len)
            // is framed; a non-null array with len 0 sends the header alone.
            if (data != null) { length = (short)(4 + len); }
            MemoryStream ms = Utils.GetMemoryStream();
            ms.Write(BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder((Int16)type)), 0, 2);
            ms.Write(BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(length)), 0, 2);
            if ((data != null) && (len > 0)) { ms.Write(data, off, len); }
            Write(ms.ToArray(), 0, length);
            Utils.RecycleMemoryStream(ms);
        }

        /// <summary>
        /// Every Write overload is async void, so callers cannot await it. It returns quietly when
        /// no pipe is open and swallows any write or flush exception.
        /// </summary>
        internal async void Write(BinaryWriter bw)
        {
            try
            {
                if (pipe == null) return;
                // GetBuffer exposes the stream's whole backing array, so only the first Length
                // bytes are sent.
                await pipe.WriteAsync(((MemoryStream)bw.BaseStream).GetBuffer(), 0, (int)((MemoryStream)bw.BaseStream).Length).ConfigureAwait(false);
                await pipe.FlushAsync().ConfigureAwait(false);
                // The writer goes back to the pool only after a successful write and flush; after
                // an exception it is not recycled.
                Utils.RecycleBinaryWriter(bw); // Recycle the BinaryWriter
            } catch (Exception) { }
        }

        internal async void Write(string message)
        {
            try
            {
                // Sends the UTF-8 text as is, without a block header; null or empty messages are
                // skipped.
                if ((pipe == null) || (message == null) || (message.Length == 0)) return;
                byte[] buf = UTF8Encoding.UTF8.GetBytes(message);
                await pipe.WriteAsync(buf, 0, buf.Length).ConfigureAwait(false);
                await pipe.FlushAsync().ConfigureAwait(false);
            } catch (Exception) { }
        }

        internal async void Write(byte[] data)
        {
            try
            {
                if (pipe == null) return;
                await pipe.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                await pipe.FlushAsync().ConfigureAwait(false);
            } catch (Exception) { }
        }

        internal async void Write(byte[] data, int off, int len)
        {
            try
            {
                if (pipe == null) return;
                await pipe.WriteAsync(data, off, len).ConfigureAwait(false);
                await pipe.FlushAsync().ConfigureAwait(false);
            } catch (Exception) { }
        }
    }
}
