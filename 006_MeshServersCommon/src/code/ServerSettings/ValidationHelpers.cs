/*
 * Custom DataAnnotations attributes check single settings values: IP lists and endpoints, routing
 * keys, folder paths, host names, storage type names and HTTP URLs. Every attribute accepts null,
 * leaving presence to Required, and turns any exception raised while checking into a failure
 * carrying that exception's message. The bool-returning IsValid overrides report their reason by
 * writing the attribute's ErrorMessage, while the ValidationResult overrides return it.
 * ValidSetting is a separate helper whose checks throw ArgumentException tagged with a parameter
 * name. Its IsValidSetting turns a messagePort exception into a Key and message pair.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.FileManagement;

namespace MeshServersCommon.code.ServerSettings
{
    /// <summary>
    /// Validation for list of ips:port with no duplications.
    /// </summary>
    public class ValidIpEndPoint : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            try
            {
                if (value == null)
                {
                    return true;
                }

                var serverIdList = new HashSet<int>();
                if (!(value is List<LoadBalanceSetting> serverIpEndPointList))
                {
                    return true;
                }

                foreach (var setting in serverIpEndPointList)
                {
                    // The ID check runs before the endpoint check, so a repeated ID is reported
                    // even when its endpoint is also bad.
                    if (serverIdList.Contains(setting.ServerID))
                    {
                        ErrorMessage = "Server ID can not be duplicate.";
                        return false;
                    }

                    serverIdList.Add(setting.ServerID);

                    if (setting.EndPoint == null)
                    {
                        ErrorMessage = "Endpoint does not exist.";
                        return false;
                    }

                    var ipAndPort = setting.EndPoint.Split(new[] { ':' });
                    // The endpoint object is built only for the checks its parsing and constructor
                    // perform, then discarded.
                    var unused = new IPEndPoint(IPAddress.Parse(ipAndPort[0]), int.Parse(ipAndPort[1]));
                }

                return true;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Validation for list of ips.
    /// </summary>
    public class ValidIpAddress : ValidationAttribute
    {
        /// <summary>
        /// For a string[], each entry is trimmed and parsed, so one bad entry fails the whole array
        /// and an empty array passes. Any other value is parsed from its trimmed ToString text.
        /// </summary>
        public override bool IsValid(object value)
        {
            try
            {
                if (value == null)
                {
                    return true;
                }

                if (value.GetType() == typeof(string[]) )
                {
                    if (value is string[] valueString)
                    {
                        foreach (var item in valueString)
                        {
                            IPAddress.Parse(item.Trim());
                        }
                    }
                }
                else
                { 
                    IPAddress.Parse(value.ToString().Trim());
                }

                return true;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Validation for RoutingKey.
    /// </summary>
    public class ValidRoutingKey : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            try
            {
                if (value == null)
                {
                    return true;
                }

                // Acceptance rests entirely on HexToByteArray. A non-null result passes, null
                // fails with the fixed hexadecimal message, and a throw fails with the exception
                // text.
                var valueBytes = ((IEmaUtils)new EmaUtils()).HexToByteArray(value.ToString());
                if (valueBytes != null)
                {
                    return true;
                }

                ErrorMessage = "The field RoutingKey must be a valid hexadecimal string.";
                return false;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Validation for the Path,
    /// 8 for .8.3name ends with ~1, ( and )
    /// 1 for escape char when .8.3name ends wtih ~1,
    /// 7 for .8.3name ends with ~1, 
    /// 1 for the first -
    /// total length is 2 + 8 + 1 + 1 + 12 = 24
    /// 260 - 24 = 236.
    /// 236 + 8 + 3(extension) + 1(the . between) = 248 - 1 = 247
    /// </summary>
    public class ValidPath : ValidationAttribute
    {
        private readonly IFileSystemUtils _fileSystemUtils;
        /// <summary>
        /// The default constructor uses FileSystemUtils, and the other takes any IFileSystemUtils,
        /// so the existence check can be replaced.
        /// </summary>
        public ValidPath()
        {
           _fileSystemUtils = new FileSystemUtils();
        }

        public ValidPath(IFileSystemUtils fileSystemUtils)
        {
            _fileSystemUtils = fileSystemUtils;
        }

        public override bool IsValid(object value)
        {
            try
            {
                if (value == null)
                {
                    return true;
                }

                // Length is checked before the disk lookup, so an over-long value fails without
                // touching the file system; exactly 247 characters still pass.
                if (value.ToString().Length > 247)
                {
                    ErrorMessage = "Maximum size supported for the path should be less or equal than 247.";
                    return false;
                }

                // The value must name a directory that exists as reported by the supplied
                // IFileSystemUtils.
                if (!_fileSystemUtils.DirectoryExists(value.ToString()))
                {
                    ErrorMessage = "File path is not an existing path.";
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Validation for strings that must not contain a carriage return.
    /// </summary>
    public class ValidString : ValidationAttribute
    {
        /// <summary>
        /// Any carriage return anywhere fails, while a lone line feed passes. A carriage return in
        /// a value such as RecoveryHost would split a CRLF-terminated key=value line like those
        /// RecoveryServerSettings.CreateSettings writes.
        /// </summary>
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            try
            {
                if (value == null)
                {
                    return ValidationResult.Success;
                }

                if (value.ToString().IndexOf("\r", StringComparison.Ordinal) >= 0)
                {
                    return new ValidationResult($"{value}{" cannot have backslash r in it."}");
                }

                return ValidationResult.Success;
            }
            catch (Exception e)
            {
                return new ValidationResult(e.Message);
            }
        }
    }

    /// <summary>
    /// Validation for hostname or fully qualified domain name.
    /// </summary>
    public class ValidHostname : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            try
            {
                if (value == null)
                {
                    return ValidationResult.Success;
                }

                var hostNameType =Uri.CheckHostName(value.ToString().Trim());
                if (hostNameType == UriHostNameType.Unknown || hostNameType == UriHostNameType.IPv4 ||
                    hostNameType == UriHostNameType.IPv6)
                {
                    return new ValidationResult($"{value}{" is not a valid hostname or FQDN."}");
                }

                return ValidationResult.Success;
            }
            catch (Exception e)
            {
                return new ValidationResult(e.Message);
            }
        }
    }
    /// <summary>
    /// Validation for hostname or fully qualified domain name or IP address.
    /// </summary>
    public class ValidHostnameOrIp : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            try
            {
                if (value == null)
                {
                    return ValidationResult.Success;
                }

                // Only Unknown is rejected, so unlike ValidHostname, DNS names and IPv4 or IPv6
                // addresses all pass.
                var hostNameType = Uri.CheckHostName(value.ToString().Trim());
                if (hostNameType == UriHostNameType.Unknown)
                {
                    return new ValidationResult($"{value}{" is not a valid hostname or FQDN or IP address."}");
                }

                return ValidationResult.Success;
            }
            catch (Exception e)
            {
                return new ValidationResult(e.Message);
            }
        }
    }

    /// <summary>
    /// Validation for hostname or fully qualified domain name or IP address.
    /// </summary>
    public class ValidHostnameOrIpListCommaDelimited : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            try
            {
                if (value == null)
                {
                    return ValidationResult.Success;
                }

                // Only the whole string is trimmed, so spaces next to a comma stay part of an item
                // when it is checked. An empty item from "a,,b" or from a trailing comma is
                // Unknown and fails. The first failing item is named in the message.
                var hostnameOrIps = value.ToString().Trim().Split(new[] { ',' });
                foreach (var item in hostnameOrIps)
                {
                    var hostNameType = Uri.CheckHostName(item);
                    if (hostNameType == UriHostNameType.Unknown)
                    {
                        return new ValidationResult(item + " is not a valid hostname or FQDN or IP address.");
                    }
                }

                return ValidationResult.Success;
            }
            catch (Exception e)
            {
                return new ValidationResult(e.Message);
            }
        }
    }

    /// <summary>
    /// Validation for Front End Storage Type.
    /// </summary>
    public class ValidFrontEndStorageType : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            try
            {
                if (value == null)
                {
                    return ValidationResult.Success;
                }

                // Plain string equality is ordinal and case-sensitive, so "LocalStorage" fails.
                if (value.ToString() == "localStorage" || value.ToString() == "sessionStorage")
                {
                    return ValidationResult.Success;
                }

                return new ValidationResult($"{value}{" is not localStorage or sessionStorage."}");
            }
            catch (Exception e)
            {
                return new ValidationResult(e.Message);
            }
        }
    }

    public class ValidSetting
    {
        /// <summary>
        /// Null when built with the parameterless constructor; IsValidMessagePortAsync then falls
        /// back to the ServerSettingManager singleton at call time.
        /// </summary>
        private readonly IServerSettingManager _serverSettingManager;
        public string Key { get; set; }
        /// <summary>
        /// Key and ErrorMessage are set only when IsValidSetting returns false.
        /// </summary>
        public string ErrorMessage { get; set; }

        public ValidSetting()
        {
            _serverSettingManager = null;
        }

        public ValidSetting(IServerSettingManager serverSettingManager)
        {
            _serverSettingManager = serverSettingManager;
        }

        /// <summary>
        /// Translates an ArgumentException into a field key and message. Null, and any exception
        /// whose ParamName is not in the map, returns true, meaning it is not a recognised setting
        /// error. For ParamName "messagePort", Key becomes "serverSettings.MessagePort" and only
        /// the text before the first line break of Message is kept, dropping a parameter-name
        /// suffix that the framework may add on a following line.
        /// </summary>
        public bool IsValidSetting(ArgumentException e)
        {
            if (e == null)
            {
                return true;
            }

            var argumentExceptions = new Dictionary<string, string>();
            argumentExceptions.Add("messagePort", "serverSettings.MessagePort");
            foreach (var item in argumentExceptions)
            {
                if (e.ParamName != item.Key)
                {
                    continue;
                }

                var message = e.Message.Replace("\r\n", "\r").Split(new[] { '\r' });
                Key = item.Value;
                ErrorMessage = message[0];
                return false;
            }

            return true;
        }

        /// <summary>
        /// Never returns false: both a missing port and a clash throw ArgumentException with
        /// ParamName "messagePort", which is the name IsValidSetting recognises.
        /// </summary>
        public async Task<bool> IsValidMessagePortAsync(int? port, string serverName)
        {
            if (!port.HasValue)
            {
                throw new ArgumentException("MessagePort is required.", "messagePort");
            }

            // get all server's message port using ServerSetting Manager
            var servers = new List<string> { "AjaxServer", "ManageabilityServer", "SwarmServer", "RecoveryServer" };
            var portsList = new List<int>();
            var serverSettingManager = _serverSettingManager ?? ServerSettingManager.Instance;
            // The server being configured is skipped, so its own current port does not count as a
            // clash. An empty stored value adds -1. A failed lookup or an unparsable number is
            // only traced, which leaves that server out of the comparison.
            foreach (var server in servers.Where(server => serverName != server))
            {
                try
                {
                    var serverPort = await serverSettingManager.GetSettingKeyValueAsync(server, "messagePort");
                    portsList.Add(!string.IsNullOrEmpty(serverPort) ? int.Parse(serverPort) : -1);
                }
                catch (Exception e)
                {
                    MeshLogger.Trace($"IsValidMessagePortAsync failed for server {server}. {e}");
                }
            }

            // For example, serverName "RecoveryServer" with port 8095 throws if AjaxServer,
            // ManageabilityServer or SwarmServer stores 8095.
            if (portsList.Contains(port.Value))
            {
                throw new ArgumentException("MessagePort cannot be duplicated.", "messagePort");
            }

            return true;
        }

        public void IsGuidWithDashFormat(string parameterName, string value)
        {
            // The length check enforces the 36-character dashed form first, because Guid.TryParse
            // also accepts other layouts such as 32 bare digits or a braced value. A braced GUID
            // of 38 characters is therefore refused here.
            if (value == null || value.Length != 36)
            {
                throw new ArgumentException(parameterName + " should have 36 characters.", parameterName);
            }
            if (!Guid.TryParse(value, out _))
            {
                throw new ArgumentException(parameterName + " is not a valid GUID format.", parameterName);
            }
        }

        public void IsAzureAdClientSecretValueFormat(string parameterName, string value)
        {
            // Null and lengths outside 8 to 128 inclusive throw; the content itself is not
            // checked.
            if (value == null || (value.Length < 8 || value.Length > 128))
            {
                throw new ArgumentException(parameterName + " length should be between 8 to 128 characters.", parameterName);
            }
        }

        /// <summary>
        /// With Azure auth the value is required and must be a dashed GUID. Without it, a null or
        /// empty value passes, but any non-empty value must still be a dashed GUID.
        /// </summary>
        public void IsAzureId(string parameterName, string value, bool isAzureAuth)
        {
            if (isAzureAuth)
            {
                IsGuidWithDashFormat(parameterName, value);
            }
            else
            {
                if (!string.IsNullOrEmpty(value))
                {
                    IsGuidWithDashFormat(parameterName, value);
                }
            }
        }

        /// <summary>
        /// Follows the same rule as IsAzureId for the client secret: required under Azure auth,
        /// otherwise checked only when non-empty, always under the fixed parameter name.
        /// </summary>
        public void IsAzureAdClientSecretValue(string value, bool isAzureAuth)
        {
            if (isAzureAuth)
            {
                IsAzureAdClientSecretValueFormat("AzureAdClientSecretValue", value);
            }
            else
            {
                if (!string.IsNullOrEmpty(value))
                {
                    IsAzureAdClientSecretValueFormat("AzureAdClientSecretValue", value);
                }
            }
        }
    }


    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class ValidHttpUrlAttribute : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            try
            {
                if (value == null)
                {
                    return ValidationResult.Success;
                }

                // Null, empty and whitespace-only values pass, so this attribute does not make a
                // URL required.
                var stringValue = value.ToString().Trim();
                if (string.IsNullOrEmpty(stringValue))
                {
                    return ValidationResult.Success;
                }

                if (Uri.TryCreate(stringValue, UriKind.Absolute, out var uriResult))
                {
                    if (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps)
                    {
                        return ValidationResult.Success;
                    }
                }

                return new ValidationResult($"{value}{" is not a valid URL."}");
            }
            catch (Exception ex)
            {
                return new ValidationResult(ex.Message);
            }
        }
    }
}
