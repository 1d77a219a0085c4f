using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PlatformManagerServer
{
    public class Packager
    {
        /// <summary>
        /// SHA-1 thumbprints of the accepted root certificates, in uppercase hex.
        /// </summary>
        static string[] ValidRootCerts = new string[] { "C91EF93BCCC4B8439A15988BA1CE52B885AF5AA2" };

        /// <summary>
        /// Matches the certificate's thumbprint against the accepted list, ignoring case.
        /// </summary>
        public static bool IsValidCert(X509Certificate2 cert)
        {
            string hash = cert.GetCertHashString().ToUpper();
            foreach (string validhash in ValidRootCerts)
            {
                if (String.Compare(hash, validhash, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Verifies the signature file, then checks each manifest entry against its file under
        /// path. Returns the signer certificate or null; files on disk not named in the manifest
        /// are not rejected.
        /// </summary>
        public static X509Certificate2 ValidateFile(string signaturefile, string path)
        {
            if (File.Exists(signaturefile)==false)
            {
                return null;
            }

            byte[] sig = File.ReadAllBytes(signaturefile);
            byte[] signedmsg;
            X509Certificate2 cert = null;
            if (!Utils.VerifyMsg(sig, out signedmsg, out cert))
            {
                return null;
            }

            string[] Items = Encoding.UTF8.GetString(signedmsg).Split('\r');
            DirectoryInfo dInfo = new DirectoryInfo(path);
            if (dInfo.Exists==false)
            {
                return null;
            }
            FileInfo[] files = dInfo.GetFiles("*.*", SearchOption.AllDirectories);

            foreach (string hashentry in Items)
            {
                (string eHash, string eEntry) = GetEHashEEntry(hashentry);
                // manifest.txt is exempt because it cannot contain its own hash.
                if (String.Compare(eEntry, "manifest.txt", true) != 0)
                {
                    FileInfo fileInfo = new FileInfo(System.IO.Path.Combine(path,eEntry));
                    if (fileInfo.Exists == false)
                    {
                        return null;
                    }

                    // FileShare.ReadWrite lets files already open by a running service still be
                    // hashed.
                    FileStream fStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    fStream.Position = 0;
                    string hv = GetHv(hashentry, fStream);
                    fStream.Close();
                    if (String.Compare(hv, eHash) != 0)
                    {
                        return null;
                    }
                }            
            }
            return cert;
        }

        /// <summary>
        /// Validates a zip package: every manifest entry must exist and match its hash, and no
        /// entry other than __signatures.bin may be left unlisted.
        /// </summary>
        public static X509Certificate2 Validate(string packageFilename)
        {
            X509Certificate2 cert = null;
            if (File.Exists(packageFilename) == false)
            {
                return null;
            }
            using (ZipArchive archive = ZipFile.OpenRead(packageFilename))
            {
                ZipArchiveEntry sigentry = archive.GetEntry("__signatures.bin");
                if (sigentry == null)
                {
                    return null;
                }
                Stream sigstream = sigentry.Open();
                byte[] data = new byte[sigentry.Length];
                int total = 0;
                // A deflate stream may return fewer bytes per Read, so reading loops until the
                // declared length or end of stream.
                while (total < data.Length)
                {
                    int read = sigstream.Read(data, total, data.Length - total);
                    if (read <= 0)
                    {
                        break;
                    }
                    total += read;
                }
                sigstream.Close();

                byte[] signedmsg;
                if (!Utils.VerifyMsg(data, out signedmsg, out cert))
                {
                    return null;
                }    
                
                string[] Items = Encoding.UTF8.GetString(signedmsg).Split('\r');

                // Create a copy of the full list of files to compare against
                List<ZipArchiveEntry> AllEntries = new List<ZipArchiveEntry>(archive.Entries);
                // The signature entry is excluded because it is not listed in its own manifest.
                AllEntries.Remove(sigentry);

                // NOTE: A 'folder' is a ZipArchiveEntry with it's FullName length > 0 while name = 0

                foreach (string hashentry in Items)
                {
                    (string eHash, string eEntry) = GetEHashEEntry(hashentry);
                    ZipArchiveEntry zentry = archive.GetEntry(eEntry);

                    if (zentry == null)
                    {
                        return null;
                    }

                     // The entries are not identical across zip files regardless of 
                     // file order OR Folders vs files
                     // We will remove an entry on fine and continue
                    if (AllEntries.Contains(zentry))
                    {
                        AllEntries.Remove(zentry);
                    }
                    else
                    { 
                        ZipArchiveEntry delete = null;

                        // We leave the second check just in case NET decides that zip entries
                        // should be unique on smth other than FullName and if that were to happen we could
                        // fix this in the future without breaking the signature
                        foreach (ZipArchiveEntry vfile in AllEntries)
                        {
                            if (vfile.FullName == zentry.FullName)
                            {
                                delete = vfile;
                            }
                        }

                        // Found one of the above - delete it out of the complete entry list
                        if (delete != null)
                        {
                             AllEntries.Remove(delete);
                        }
                    }
                    Stream entrystream = zentry.Open();
                    string hv = GetHv(hashentry, entrystream);
                    entrystream.Close();
                    if (String.Compare(hv, eHash) != 0)
                    {
                        return null;
                    }
                }

                // Any files left over are illegal additions
                if (AllEntries.Count > 0)
                {
                    return null;
                }
            }
            return cert;
        }

        /// <summary>
        /// Splits a manifest line into hash and path. Lines whose first 128 chars are all hex use a
        /// 128-hex SHA-512 prefix, otherwise a 64-hex SHA-256 prefix; e.g. a 70-char line gives a 64-char
        /// hash and 6-char path. A line shorter than 64 chars throws.
        /// </summary>
        public static (string, string) GetEHashEEntry(string hashentry)
        {
            if (string.IsNullOrEmpty(hashentry))
                return ("", "");

            bool isSha512 = IsSha512Entry(hashentry);
            string eHash = isSha512 ? hashentry.Substring(0, 128) : hashentry.Substring(0, 64);
            string eEntry = isSha512 ? hashentry.Substring(128) : hashentry.Substring(64);

            return (eHash, eEntry);
        }

        private static bool IsSha512Entry(string hashentry)
        {
            if (hashentry.Length < 128)
            {
                return false;
            }
            for (int i = 0; i < 128; i++)
            {
                if (!Uri.IsHexDigit(hashentry[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Picks the algorithm by the same rule as GetEHashEEntry so the hash matches the
        /// manifest's digest size; an empty entry hashes to "".
        /// </summary>
        public static string GetHv(string hashEntry, Stream fileStream)
        {
            if (string.IsNullOrEmpty(hashEntry))
            {
                return "";
            }

            string hv = "";

            if (!IsSha512Entry(hashEntry))
            {
                SHA256 sha255 = SHA256.Create();
                hv = Utils.BytesToHex(sha255.ComputeHash(fileStream));
                sha255.Dispose();
            }
            else
            {
                SHA512 sha512 = SHA512.Create();
                hv = Utils.BytesToHex(sha512.ComputeHash(fileStream));
                sha512.Dispose();
            }

            return hv;
        }
    }
}
