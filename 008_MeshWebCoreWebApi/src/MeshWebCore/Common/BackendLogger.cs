/*
 * Reads the logfilepath entry from the WebServer secure setting and, when it names an existing
 * directory, points mesh file logging there and logs a startup message. A missing setting, entry
 * or directory just leaves file logging off, without an error.
 */
using MeshInterface;
using MeshServersCommon;
using System;
using System.IO;
using System.Linq;


namespace MeshWebCore.Common
{
    public static class BackendLogger
    {
        public static string GetLogFilePath()
        {
            ServerSettings.GetSecureSetting("WebServer", (int)SettingType.ServerSetting, out string settingsValue, out int _);
            
            if (string.IsNullOrWhiteSpace(settingsValue))
            {
                return string.Empty;
            }
            
            // The setting text is line based; the first line containing logfilepath wins, and the
            // text after its first '=' is returned, e.g. "logfilepath=D:\x" gives "D:\x".
            string logFileSettingValue = settingsValue.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).FirstOrDefault(l => l.Contains("logfilepath"));
            if (string.IsNullOrWhiteSpace(logFileSettingValue)) 
            {
                return string.Empty;
            }

            return logFileSettingValue.Split('=')[1];
        }

        public static void SetupBackendLogger()
        {
            string logFileSettingValue = GetLogFilePath();

            if (string.IsNullOrWhiteSpace(logFileSettingValue))
            {
                return;
            }

            if (!Directory.Exists(logFileSettingValue))
            {
                return;
            }

            // The path must be assigned before InstallLog so the log is installed in that
            // directory.
            MeshUtils.LogFilePath = logFileSettingValue;

            MeshLogger.InstallLog("Web Server", false, bWebServer: true);
            MeshLogger.FileLogActive = true;
            MeshLogger.Log(MeshLogger.Message.ServerStart, "Web API server is starting up");
        }
    }
}
