/*
 * Static helpers and deployment flags shared by several server configurations, for building and
 * repairing plain key=value settings text whose lines end in CRLF. Insert methods append lines to
 * a StringBuilder while a new configuration is built. Fix methods take existing text and return a
 * new string with missing keys added, values adjusted or keys removed; FixLineReturns is meant to
 * run first, because the others search for and append CRLF-terminated lines. The Trim methods and
 * GetSwarmServer serve the JSON settings classes, cleaning input and resolving a server ID to an
 * endpoint. Callers fill the instance properties as input flags before passing the object to
 * builders such as AjaxServerSettings.CreateSettings.
 */
using MeshServersCommon.code.DB.Repositories;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace MeshServersCommon.code.ServerSettings
{
    /// <summary>
    /// These are settings that are used in more than one product installation.
    /// </summary>
    public class MultipleUsageSettings
    {
        #region KeyValueConstants
        // PROPERTY KEYS
        public const string SwarmServerListKey = "swarmserver";
        /// <summary>
        /// Numbered key for the first swarm server entry; InsertSwarmListSettings writes only this
        /// one.
        /// </summary>
        public const string SwarmServer1Key = "swarmserver1";
        // Properties VALUES
        public const string SwarmServerAdminPortValue = "8089";
        // A couple of values we can use in various settings
        public const string Localhost = "127.0.0.1";
        public const string LocalhostAlt = "localhost";

        public const string LogFilePathKey = "logfilepath";

        public const string ServerIPsKey = "serverIps";

        public const string BlastMessagePortKey = "messagePort";

        public const string SwarmCertHashKey = "certhash";
        public const string SwarmCertHashValue = "MeshSwarmServerCert";

        public const string PortKey = "port";

        // Miscellaneous
        public const string DisabledValue = "0";
        public const string EnabledValue = "1";
        public const string TrueValue = "true";


        #region maxdbconnections key and value
        public const string MaxDbConnectionsKey = "maxdbconnections";
        /// <summary>
        /// Default that FixMaxDbConnections appends; it equals the lower bound of the
        /// MaxDbConnections range on the settings classes.
        /// </summary>
        public const string MaxDbConnectionsValue = "4";
        #endregion
        #region cachingenabled key and value
        public const string IsCachingEnabledKey = "cachingenabled";
        #endregion
        #endregion

        #region Properties
        public bool IsInTls { get; set; }
        public bool IsAjaxWebDeployed { get; set; }
        public bool IsSwarmDeployed { get; set; }
        public bool IsManageabilityDeployed { get; set; }
        public bool IsRecoveryDeployed { get; set; }
        public bool IsThisDistributedInstall { get; set; }
        public bool IsThisDistributedInitialMachine { get; set; }
        /// <summary>
        /// Decides whether FixServerIpList appends this machine's IP to an existing serverIps line.
        /// </summary>
        public bool IsThisDistributedSubsequentMachines { get; set; }
        /// <summary>
        /// IP written into swarmserver1 and serverIps; null or empty sends both builders to their
        /// localhost branch, and for the swarm list so does 127.0.0.1.
        /// </summary>
        public string EmaServerIp { get; set; }
        public string LogFileFullName { get; set; }
        public string Hostname { get; set; }
        public IPAddress Address { get; set; }
        public string SwarmServerLbHostname { get; set; }
        public IPAddress SwarmServerLbIpAddress { get; set; }
        public string AjaxServerLbHostname { get; set; }
        public IPAddress AjaxServerLbIpAddress { get; set; }
        public string RecoveryServerLbHostname { get; set; }
        public IPAddress RecoveryServerLbIpAddress { get; set; }

        #region fields used to determine post load balance deployment cleanup for server certificate and service paths
        public bool IsHostnameModeIpFirst { get; set; }
        public bool IsHostnameModeHostnameOnly { get; set; }
        public AuthType EmaAuthType { get; set; }
        public bool IsUpdateInstall { get; set; }
        public SharedServerSettings.EnumInstallMode SingleOrDistributedInstallModeInUpdateFlow { get; set; }
        #endregion fields used to determine post load balance deployment cleanup for server certificate and service paths

        #endregion Properties

        #region methods
        /// <summary>
        /// Trims each entry in place, so the caller's array is changed and that same array is
        /// returned.
        /// </summary>
        public static string[] TrimServerIps(string[] serverIps)
        {
            for (var i = 0; i < serverIps.Length; i++)
            {
                serverIps[i] = serverIps[i].Trim();
            }
            return serverIps;
        }

        /// <summary>
        /// Builds new LoadBalanceSetting objects that carry only the trimmed EndPoint and the
        /// ServerID, leaving the input list untouched.
        /// </summary>
        public static List<LoadBalanceSetting> TrimSwarmServer(List<LoadBalanceSetting> swarmServers)
        {
            return swarmServers.Select(swarmServer => new LoadBalanceSetting
            {
                EndPoint = swarmServer.EndPoint.Trim(),
                ServerID = swarmServer.ServerID
            }).ToList();
        }

        public static IPEndPoint GetSwarmServer(int serverId, List<LoadBalanceSetting> swarmList)
        {
            return swarmList.Where(swarm => swarm.ServerID == serverId)
                .Select(swarm => swarm.EndPoint.Split(':'))
                .Select(swarmIpPort =>
                {
                    return swarmIpPort.Length == 2 ? new IPEndPoint(IPAddress.Parse(swarmIpPort[0]), int.Parse(swarmIpPort[1])) : null;
                }).FirstOrDefault();
        }

        public static void InsertSwarmListSettings(StringBuilder strBuilder, string emaServerIp, bool isUsedBySwarmServer, bool isDeployingSwarm, bool isThisDistributedInitialMachine)
        {
            // One swarm server line is wanted unless this is the initial machine of a distributed
            // install that is not deploying swarm.
            bool includeOneServer = isDeployingSwarm || !isThisDistributedInitialMachine;

            // A remote IP; only this branch honours includeOneServer.
            if (!string.IsNullOrEmpty(emaServerIp) && emaServerIp != Localhost)
            {
                if (includeOneServer)
                {
                    strBuilder.Append(SwarmServer1Key + "=" + emaServerIp + ":" + SwarmServerAdminPortValue + "\r\n");
                }
                // adminportlocal is written only when the caller is the swarm server: 0 with a
                // remote IP, 1 in the localhost branch.
                if (isUsedBySwarmServer) strBuilder.Append("adminportlocal=0\r\n");
            }
            else
            {
                // With no usable IP, this line is written whatever the deployment flags say.
                strBuilder.Append(SwarmServer1Key + "=" + Localhost + ":" + SwarmServerAdminPortValue + "\r\n");
                if (isUsedBySwarmServer) strBuilder.Append("adminportlocal=1\r\n");
            }
        }

        public static void InsertLogFileSettings(StringBuilder strBuilder, string logFileFullName)
        {
            strBuilder.Append(LogFilePathKey + "=" + logFileFullName + "\r\n");
        }

        public static void InsertServerIpListSetting(StringBuilder strBuilder, string emaServerIp, bool isDeployingTargetServer, bool isThisDistributedInstall)
        {
            if (!string.IsNullOrEmpty(emaServerIp))
            {
                if (isThisDistributedInstall && isDeployingTargetServer)
                {
                    strBuilder.Append(ServerIPsKey + "=" + emaServerIp + "\r\n");
                }
                else
                {
                    strBuilder.Append(ServerIPsKey + "=" + "\r\n");
                }
            }
            else
            {
                strBuilder.Append(ServerIPsKey + "=" + Localhost + "\r\n");
            }
        }

        public static void InsertSwarmPortSettings(StringBuilder strBuilder)
        {
            strBuilder.Append(PortKey + "=" + "8080" + "\r\n");
        }

        public static void InsertSwarmCertHashSettings(StringBuilder strBuilder)
        {
            strBuilder.Append(SwarmCertHashKey + "=" + SwarmCertHashValue + "\r\n");
        }

        public static string FixLineReturns(string originalText)
        {
            var fixedText = originalText;
            // CRLF is first collapsed to CR so it is not doubled, then lone LF becomes CR and
            // finally every CR becomes CRLF; "a\nb\r\nc" ends up as "a\r\nb\r\nc\r\n" after the
            // trailing check below.
            fixedText = fixedText.Replace("\r\n", "\r").Replace("\n", "\r").Replace("\r", "\r\n");
            // Guarantees a final line break so lines appended by later Fix methods start on their
            // own line.
            if (!fixedText.EndsWith("\r\n"))
            {
                fixedText = fixedText + "\r\n";
            }

            return fixedText;
        }

        public static string FixCertHash(string originalText)
        {
            // Concatenating an empty string turns a null input into an empty string.
            string fixedText = originalText + "";
            // Looks for the exact line certhash=MeshSwarmServerCert; a certhash line with any
            // other value is left in place and a second line is added.
            if (fixedText.IndexOf(SwarmCertHashKey + "=" + SwarmCertHashValue + "\r\n", System.StringComparison.Ordinal) < 0)
            {
                fixedText = fixedText + SwarmCertHashKey + "=" + SwarmCertHashValue + "\r\n";
                // Also adds a blank line after the appended certhash line.
                fixedText = fixedText + "\r\n";
            }

            return fixedText;
        }

        public static string FixMaxDbConnections(string originalText)
        {
            var fixedText = originalText;
            // Adds the default only when the key is missing; an existing value is kept.
            if (fixedText.IndexOf(MaxDbConnectionsKey + "=", System.StringComparison.Ordinal) < 0)
            {
                fixedText += MaxDbConnectionsKey + "=" + MaxDbConnectionsValue + "\r\n";
            }

            return fixedText;
        }

        /// <summary>
        /// Key missing: appends serverIps=127.0.0.1. Key present: for a subsequent machine of a
        /// distributed install that deploys this server, appends emaServerIp to the existing list;
        /// otherwise the text is returned unchanged.
        /// </summary>
        public static string FixServerIpList(string originalText, string emaServerIp, bool isDeployingTargetServer, bool isThisDistributedSubsequentMachines)
        {
            var fixedText = originalText;

            // Fix it if doesn't even contain Key:
            if (fixedText.IndexOf(ServerIPsKey + "=", System.StringComparison.Ordinal) < 0)
            {
                fixedText = fixedText + ServerIPsKey + "=" + Localhost + "\r\n";
            }

            // Fix with an IP addition if:
            //   1. IsThisDistributedSubsequentMachines is true so it was AP2 or later, and
            //   2. isDeployingTargetServer is true so this machine was running the Ajax Server that is being deployed.
            else if (isThisDistributedSubsequentMachines && isDeployingTargetServer)
            {
                // Will be empty if we didn't find the key
                string newSettings = AddServerIpToSettingsString(emaServerIp, ServerIPsKey + "=", fixedText);

                // If we got back anything back, it was a good change we need to make
                if (!string.IsNullOrEmpty(newSettings))
                {
                    fixedText = newSettings;
                }
            }

            return fixedText;
        }

        public static string FixBlastMessagePort(string originalText, string blastMessagePort)
        {
            var fixedText = originalText;

            // Fix it if doesn't even contain Key:
            if (fixedText.IndexOf(BlastMessagePortKey + "=", System.StringComparison.Ordinal) < 0)
            {
                // An existing messagePort value is never replaced, whatever it holds.
                fixedText = fixedText + BlastMessagePortKey + "=" + blastMessagePort + "\r\n";
            }

            return fixedText;
        }

        /// <summary>
        /// Will only add to a comma-delimited list if the passed in IP address currently is not in the list. Otherwise it returns the same settings.
        /// </summary>
        /// <param name="ip">This is a single IP address (notice it is not "serverIpList" which sounds like a string</param>
        /// <param name="key">like serverIps</param>
        /// <param name="settings"></param>
        public static string AddServerIpToSettingsString(string ip, string key, string settings)
        {
            // Returning an empty string rather than null signals no input or no match;
            // FixServerIpList relies on that to keep its own text.
            if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(settings)) return string.Empty;

            // Break setting into lines
            string[] lines = settings.Replace('\r', '\n').Split('\n');

            // Search for the setting
            string foundLine = string.Empty;
            if (lines.Length >= 1) foundLine = lines.FirstOrDefault(x => x.StartsWith(key));

            // Nothing found
            if (string.IsNullOrEmpty(foundLine))
            {
                return string.Empty;
            }

            // Already in the list
            if (foundLine.Split('=')[1].Split(';').Any(x => x.Trim().Equals(ip.Trim())))
            {
                return settings;
            }

            // Found it and not already there. So _Insert it now!
            return settings.Replace(foundLine, foundLine + (foundLine.TrimEnd().EndsWith("=") ? "" : ";") + ip);
        }

        /// <summary>
        /// Removes the cachingenabled line; blank or whitespace-only input returns an empty string.
        /// As in FixTaskAndMetadataSettings, the line is removed only when its value is an optional
        /// minus plus letters, digits or underscores, followed by CRLF.
        /// </summary>
        public static string FixIsCachingEnabled(string originalText)
        {
            if (string.IsNullOrWhiteSpace(originalText))
            {
                return string.Empty;
            }

            // exists, so remove it since we don't want it anymore
            if (originalText.IndexOf(IsCachingEnabledKey + "=", System.StringComparison.Ordinal) >= 0)
            {
                return System.Text.RegularExpressions.Regex.Replace(originalText,
                    IsCachingEnabledKey + @"=\-?\w*\r\n", string.Empty);
            }

            return originalText;
        }

        /// <summary>
        /// Null input stays null. A missing key is appended with 10000, an occurrence of the exact
        /// text =5000 becomes =10000, and any other existing value is left.
        /// </summary>
        public static string FixUnAuthTcpConnectionTimeOutValue(string originalText)
        {

            if (originalText == null)
            {
                return null;
            }

            var fixedText = originalText;

            const string key = "unauthTcpConnectionIdleTimeoutInMilliSeconds=5000";
            const string newKey = "unauthTcpConnectionIdleTimeoutInMilliSeconds=10000";

            if (fixedText.IndexOf("unauthTcpConnectionIdleTimeoutInMilliSeconds=", System.StringComparison.Ordinal) < 0)
            {
                fixedText += newKey + "\r\n";
            }
            else
            {
                fixedText = fixedText.Replace(key, newKey);
            }

            return fixedText;
        }
        #endregion methods
    }
}
