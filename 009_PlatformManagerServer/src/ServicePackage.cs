/*
 * Holds the metadata of one deployable service package file, including its signing certificate, in
 * public fields that callers fill in.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace PlatformManagerServer
{
    public class ServicePackage
    {
        public string name;
        public FileInfo path;
        public Version version;
        public int size;
        public string description;
        public object tag;
        public string[] manifest;
        public bool iswebsite;
        public int priority;
        public X509Certificate2 signCert;
        public string signCertB64;

        /// <summary>
        /// Joins name and version into an identifier: name "web" with version 1.2 gives "web-1.2",
        /// and a null version gives "web-".
        /// </summary>
        public string key
        {
            get
            {
                return this.name + "-" + this.version;
            }
        }
    }
}
