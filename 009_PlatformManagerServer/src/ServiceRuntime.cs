/*
 * Holds the mutable state of one installed service: its directory, version, run state, launch
 * settings, the Process it runs in, and lists of events. markedForRemoval and markedForRedeploy
 * record a pending removal, or a replacement package, against the running instance. The four
 * watchdog timestamps start at DateTime.MinValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace PlatformManagerServer
{
    public class ServiceRuntime
   {
        public string name;
        public DirectoryInfo path;
        public Version version;
        public int size;
        public string description;
        public object tag;
        public string[] manifest;
        public RunState state;
        public string entrypoint;
        public bool autolaunch;
        public bool effectiveautolaunch;
        public bool ioredirect;
        public bool website;
        public Process process;
        public bool markedForRemoval;
        /// <summary>
        /// Holds a whole package rather than a flag, and stays null until something assigns it.
        /// </summary>
        public ServicePackage markedForRedeploy;
        public string args;
        public string namedpipe;
        public SoftwareManager manager;
        public string account;
        public int ShutdownAttempt;
        public X509Certificate2 signCert;
        public string signCertB64;
        /// <summary>
        /// Both event lists and the tracking table are created with each instance, so they start
        /// out empty rather than null.
        /// </summary>
        public List<NetworkManager.ManagerEvent> events = new List<NetworkManager.ManagerEvent>();
        public List<NetworkManager.ManagerEvent> criticalevents = new List<NetworkManager.ManagerEvent>();
        public Hashtable tracking = new Hashtable();
        public DateTime watchdog0 = DateTime.MinValue;
        public DateTime watchdog1 = DateTime.MinValue;
        public DateTime watchdog2 = DateTime.MinValue;
        public DateTime watchdog3 = DateTime.MinValue;

        public enum RunState
        {
            Unknown,
            Static,
            Stopped,
            Running,
            Starting
        }
    }
}
