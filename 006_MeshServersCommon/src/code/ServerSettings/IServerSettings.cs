/*
 * Declares the authentication kinds, and a settings object that exposes a log path and
 * last-modified time. It can fetch settings and store new ones with a modification time, and both
 * calls asynchronously return an IServerSettings.
 */
using System;
using System.Threading.Tasks;

namespace MeshServersCommon.code.ServerSettings
{
    public enum AuthType
    {
        NormalAuthentication,
        WindowsAuthentication,
        AzureAdAuthentication,
        SamlAuthentication,
        /// <summary>
        /// Enum.ToString and parsing use this member's lower-case name, and its value is 4 by
        /// position.
        /// </summary>
        anonymous
    }

    public interface IServerSettings
    {
        string LogFilePath { get; set; }
        DateTime LastModified { get; set; }
        Task<IServerSettings> GetServerSettingsAsync();
        Task<IServerSettings> SetServerSettingsAsync(IServerSettings newServerSettings, DateTime lastModified);
    }
}
