/*
 * Returns LoggerWrapper instances for the NLog logger named by WebApiLoggerName, first storing a
 * tenant name and a log file path in NLog's logical context so they follow the current async flow.
 * When Web API logging is disabled, the global NLog configuration is set to null and no context
 * values are stored.
 */
using System;
using MeshServersCommon.UserRoleSystem.Managers;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace MeshWebCore.WebApi.Loggers
{
    public static class WebApiLogger
    {
        public static readonly string WebApiLoggerName = WebApiLoggerName = "WebApiLogger";

        public static LoggerWrapper GetNLogger(Guid userId)
        {
            if (!WebApiGlobalConfiguration.Singleton.WebApiLogEnabled)
            {
                // This clears the configuration for the whole process, not just for this call.
                LogManager.Configuration = null;
                return new LoggerWrapper(LogManager.GetLogger(WebApiLoggerName));
            }

            string tenantName = null;

            // The name falls back to "Ema-Global" when the user is not found, has no TenantId, the
            // tenant is not found, or its name is blank.
            var user = UserManager.GetUserById(userId);
            if (user != null)
            {
                if(user.TenantId.HasValue)
                {
                    var tenant = TenantManager.GetTenantById(user.TenantId.Value);
                    if (tenant != null)
                    {
                        tenantName = tenant.Name;
                    }
                }
            }

            if(String.IsNullOrWhiteSpace(tenantName))
            {
                //Set NLog configuration values to distinguish between global logger and a tenant logger.
                tenantName = "Ema-Global";
            }

            // These values stay in the logical context and are used by later log calls in the same
            // flow until they are set again.
            MappedDiagnosticsLogicalContext.Set("tenantName", tenantName);

            MappedDiagnosticsLogicalContext.Set("logFilePath", WebApiGlobalConfiguration.Singleton.LogFilePath);

            return new LoggerWrapper(LogManager.GetLogger(WebApiLoggerName));
        }

        public static LoggerWrapper GetNLogger()
        {
            if (!WebApiGlobalConfiguration.Singleton.WebApiLogEnabled)
            {
                LogManager.Configuration = null;
                return new LoggerWrapper(LogManager.GetLogger(WebApiLoggerName));
            }

            //Set NLog configuration values to distinguish between global logger and a tenant logger.
            string tenantName = "Ema-Global";

            MappedDiagnosticsLogicalContext.Set("tenantName", tenantName);

            MappedDiagnosticsLogicalContext.Set("logFilePath", WebApiGlobalConfiguration.Singleton.LogFilePath);

            return new LoggerWrapper(LogManager.GetLogger(WebApiLoggerName));
        }
    }
}
