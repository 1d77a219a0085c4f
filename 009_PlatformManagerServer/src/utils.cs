/*
 * Static helpers for random hex strings, tree-view node walks, hex formatting, exception and
 * rolling log files, an administrator check, CMS signature verification and object pools. The
 * pools hand out MemoryStream, BinaryWriter and StringBuilder instances from per-type stacks under
 * a lock and take them back reset to zero length. A caller therefore pairs each Get with one
 * Recycle and stops using the object afterwards. Both file loggers try a primary folder first and
 * fall back to other locations, ending with the temp folder, when a write throws.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace PlatformManagerServer
{
    public class Utils
    {
        public static string ExceptionFileName = "Exceptions-PlatformManagerServer.txt";
        public static RNGCryptoServiceProvider CryptoRandom = new RNGCryptoServiceProvider();
        /// <summary>
        /// Returns two uppercase hex digits per random byte, so len 16 yields 32 characters.
        /// </summary>
        public static string GetRandomHex(int len) { byte[] x = new byte[len]; CryptoRandom.GetBytes(x); return BytesToHex(x); }
        /// <summary>
        /// While this is null, GenerateExceptionFile skips its first location.
        /// </summary>
        public static string LogPath = null;

        /// <summary>
        /// ToString returns Text so list controls display it; Handle and Tag are carried along for
        /// the caller.
        /// </summary>
        public class DropDownItem { public string Text; public object Tag; public int Handle;
            public DropDownItem() { }
            public DropDownItem(string Text, int Handle, object Tag) { this.Text = Text; this.Handle = Handle; this.Tag = Tag; }
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// Depth-first search that compares Tag by reference, checking root first; it returns the
        /// first match in pre-order, or null.
        /// </summary>
        public static TreeNode GetNodeWithTagRec(TreeNode root, object tag)
        {
            if (root.Tag == tag) return root;
            foreach (TreeNode x in root.Nodes)
            {
                if (x.Tag == tag) return x;
                if (x.Nodes.Count > 0) { TreeNode y = GetNodeWithTagRec(x, tag); if (y != null) return y; }
            }
            return null;
        }

        /// <summary>
        /// Checks every descendant but leaves root itself unchanged.
        /// </summary>
        public static void CheckAllNodesRec(TreeNode root)
        {
            foreach (TreeNode x in root.Nodes) { x.Checked = true; CheckAllNodesRec(x); }
        }

        /// <summary>
        /// Checked children are gathered first and removed afterwards, because removing from Nodes
        /// inside its own foreach would throw. Recursion then visits only the surviving nodes, and
        /// root is never removed.
        /// </summary>
        public static void DeleteCheckedNodesRec(TreeNode root)
        {
            ArrayList list = new ArrayList();
            foreach (TreeNode x in root.Nodes) { if (x.Checked) { list.Add(x); } }
            foreach (TreeNode x in list) { root.Nodes.Remove(x); }
            foreach (TreeNode x in root.Nodes) { DeleteCheckedNodesRec(x); }
        }

        /// <summary>
        /// A null array gives an empty string; for example, {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        public static string BytesToHex(byte[] buf)
        {
            if (buf == null) return "";
            StringBuilder result = new StringBuilder(buf.Length * 3);
            foreach (byte b in buf) { result.Append(b.ToString("X02")); }
            return result.ToString();
        }

        /// <summary>
        /// Appends a timestamped, version-tagged entry to the first of three places that accepts
        /// the write: LogPath, the working directory, then the temp folder. If one succeeds in an
        /// interactive session, a Yes/No box offers to open the file, and a Win32Exception from
        /// opening it is ignored.
        /// </summary>
        public static void GenerateExceptionFile(string filename, Exception exception, string versionInfo)
        {
            string logfile = null;

            // Try to log into persisted data path
            try { if (LogPath != null) { using (FileStream f = new FileStream(Path.Combine(LogPath, filename), FileMode.Append)) { StringBuilder sb = new StringBuilder(); sb.AppendFormat("********** {0} - v{1}\r\n{2}\r\n\r\n", DateTime.Now.ToString(), versionInfo, exception); byte[] buffer = UTF8Encoding.UTF8.GetBytes(sb.ToString()); f.Write(buffer, 0, buffer.Length); logfile = f.Name; } } } catch (Exception) { logfile = null; }

            // Try to log in the local executable path
            if (logfile == null) { try { using (FileStream f = new FileStream(filename, FileMode.Append)) { StringBuilder sb = new StringBuilder(); sb.AppendFormat("********** {0} - v{1}\r\n{2}\r\n\r\n", DateTime.Now.ToString(), versionInfo, exception); byte[] buffer = UTF8Encoding.UTF8.GetBytes(sb.ToString()); f.Write(buffer, 0, buffer.Length); logfile = f.Name; } } catch (Exception) { logfile = null; } }

            // Try to log in the temp folder
            if (logfile == null) { try { using (FileStream f = new FileStream(System.IO.Path.GetTempPath() + filename, FileMode.Append)) { StringBuilder sb = new StringBuilder(); sb.AppendFormat("********** {0} - v{1}\r\n{2}\r\n\r\n", System.DateTime.Now.ToString(), versionInfo, exception); byte[] buffer = UTF8Encoding.UTF8.GetBytes(sb.ToString()); f.Write(buffer, 0, buffer.Length); logfile = f.Name; } } catch (Exception) { logfile = null; } }

            // The resource text holds literal backslash-r-backslash-n sequences, which are
            // replaced here by real line breaks before formatting.
            if ((logfile != null) && (System.Environment.UserInteractive == true)) { if (System.Windows.Forms.MessageBox.Show(string.Format(Properties.Resources.ExceptionLoggedIntoFile.Replace("\\r\\n", "\r\n"), exception.Message, logfile), Properties.Resources.ApplicationException, MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes) { try { System.Diagnostics.Process.Start(logfile); } catch (System.ComponentModel.Win32Exception) { } } }
        }

        public static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// CheckSignature(true) checks the signature only and does not validate the certificate
        /// chain. On a decode or signature failure both outputs are null. With no certificates
        /// attached it returns false, yet origMsg already holds the content, so callers must test
        /// the result first; only the first signer's certificate is returned.
        /// </summary>
        public static bool VerifyMsg(byte[] encodedSignedCms, out byte[] origMsg, out X509Certificate2 cert)
        {
            SignedCms signedCms = new SignedCms();
            try
            {
                signedCms.Decode(encodedSignedCms);
                signedCms.CheckSignature(true);
            }
            catch (CryptographicException)
            {
                origMsg = null;
                cert = null;
                return false;
            }

            origMsg = signedCms.ContentInfo.Content;
            if (signedCms.Certificates.Count == 0) { cert = null; return false; }

            // Take the certificate that CheckSignature matched to the signer, not another
            // certificate of the set.
            cert = signedCms.SignerInfos[0].Certificate;

            return true;
        }


        /// <summary>
        /// Pops a pooled writer, or creates one over a 32000-byte MemoryStream with UTF-8 encoding;
        /// the pool has no size limit.
        /// </summary>
        public static BinaryWriter GetBinaryWriter()
        {
            lock (BinaryWriteRecycleList) { return BinaryWriteRecycleList.Count == 0 ? new BinaryWriter(new MemoryStream(32000), UTF8Encoding.UTF8) : BinaryWriteRecycleList.Pop(); }
        }

        public static void RecycleBinaryWriter(BinaryWriter obj)
        {
            // SetLength(0) empties the stream but keeps its capacity, so the next user reuses the
            // buffer.
            lock (BinaryWriteRecycleList) { ((MemoryStream)obj.BaseStream).SetLength(0); BinaryWriteRecycleList.Push(obj); }
        }

        public static MemoryStream GetMemoryStream()
        {
            lock (MemoryStreamRecycleList) { return MemoryStreamRecycleList.Count == 0 ? new MemoryStream(32000) : MemoryStreamRecycleList.Pop(); }
        }

        public static void RecycleMemoryStream(MemoryStream obj)
        {
            lock (MemoryStreamRecycleList) { obj.SetLength(0); MemoryStreamRecycleList.Push(obj); }
        }

        public static StringBuilder GetStringBuilder()
        {
            lock (StringBuilderRecycleList) { return StringBuilderRecycleList.Count == 0 ? new StringBuilder(16000) : StringBuilderRecycleList.Pop(); }
        }

        public static void RecycleStringBuilder(StringBuilder obj)
        {
            // Setting Length to 0 clears the text but keeps the allocated capacity.
            lock (StringBuilderRecycleList) { obj.Length = 0; StringBuilderRecycleList.Push(obj); }
        }

        /// <summary>
        /// These are stacks, so the most recently recycled object is handed out first; each stack
        /// is also its own lock object.
        /// </summary>
        private static Stack<BinaryWriter> BinaryWriteRecycleList = new Stack<BinaryWriter>();
        private static Stack<MemoryStream> MemoryStreamRecycleList = new Stack<MemoryStream>();
        private static Stack<StringBuilder> StringBuilderRecycleList = new Stack<StringBuilder>();

        // Write a message to a log file, falling back to the temp folder.
		public static string LogFilePath = Application.StartupPath;
        /// <summary>
        /// Appends a timestamped line to filename.txt under LogFilePath. If that file exceeds
        /// 10,000,000 bytes, it is first renamed to the lowest free numbered name. For example,
        /// with log.1.txt present, a 10.5 MB log.txt becomes log.2.txt and a new log.txt is
        /// started. Any exception repeats the attempt in the temp folder.
        /// </summary>
        public static void LogToFile(string filename, string message)
        {
            lock (LogFileLock)
            {
                FileInfo finfo = null;
                string cPath = Path.Combine(LogFilePath, filename);
                // Try to use the current folder		
                try
                {
                    finfo = new FileInfo(cPath + ".txt");
                    if (finfo.Exists && (finfo.Length > 10000000)) { int i = 1; while (File.Exists(cPath + "." + i.ToString() + ".txt")) i++; finfo.MoveTo(cPath + "." + i.ToString() + ".txt"); }
                    File.AppendAllText(cPath + ".txt", DateTime.Now.ToString() + " - " + message + "\r\n", UTF8Encoding.UTF8);
                }
                catch (Exception) { finfo = null; }

                // Try to use the temp folder
                if (finfo == null)
                {
                    // GetTempPath ends with a directory separator, so plain concatenation gives a
                    // valid path.
                    cPath = Path.GetTempPath() + filename;
                    try
                    {
                        finfo = new FileInfo(cPath + ".txt");
                        if (finfo.Exists && (finfo.Length > 10000000)) { int i = 1; while (File.Exists(cPath + "." + i.ToString() + ".txt")) i++; finfo.MoveTo(cPath + "." + i.ToString() + ".txt"); }
                        File.AppendAllText(cPath + ".txt", DateTime.Now.ToString() + " - " + message + "\r\n", UTF8Encoding.UTF8);
                    }
                    catch (Exception) { finfo = null; }
                }
            }
        }

        /// <summary>
        /// A single lock covers every filename, so all writes and renames through LogToFile run one
        /// at a time.
        /// </summary>
        private static object LogFileLock = new object();
    }
}
