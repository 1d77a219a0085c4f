/*
 * Tells whether an NLog logger would record a given MeshLogger message kind or SoftwareManager
 * severity. Each kind or severity maps to one NLog level, and the method checks that level; a null
 * logger reports false.
 */
using static MeshServersCommon.MeshDatabase;
using NLog;
using System.Linq;
using static MeshServersCommon.MeshLogger;

namespace MeshServersCommon.code.Logging
{
    public static class MeshLoggerExtensions
    {
        /// <summary>
        /// Determines whether [is enabled] [the specified MESSAGE].
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="msg">The MESSAGE.</param>
        /// <returns><c>true</c> if [is enabled] [the specified MESSAGE]; otherwise, <c>false</c>.</returns>
        public static bool IsEnabled(this Logger logger, Message msg)
        {
            // Test maps to Debug, the five info kinds to Info, Warning and DbWarning to Warn, and
            // the four error kinds to Error; any kind not listed returns false whatever the
            // logger's levels. For example, Exception returns false when Error is disabled, even
            // if Info is on.
            var infoMessages = new[] { Message.ServerStart, Message.ServerStop, Message.Information, Message.LogCreation, Message.DbInfo };
            var errorMessages = new[] { Message.ServerFault, Message.Exception, Message.InvalidFile, Message.DbError };

            if (logger == null)
            {
                return false;
            }

            if (logger.IsDebugEnabled && msg == Message.Test)
            {
                return true;
            }

            if (logger.IsInfoEnabled && infoMessages.Contains(msg))
            {
                return true;
            }

            if (logger.IsWarnEnabled)
            {
                if (msg == Message.Warning || msg == Message.DbWarning)
                {
                    return true;
                }
            }

            if (logger.IsErrorEnabled && errorMessages.Contains(msg))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines whether the specified severity is enabled.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="severity">The severity.</param>
        /// <returns><c>true</c> if the specified severity is enabled; otherwise, <c>false</c>.</returns>
        public static bool IsEnabled(this Logger logger, SoftwareManager.EventSeverity severity)
        {
            if (logger == null)
            {
                return false;
            }

            // Console maps to Trace, Information to Info, Warning to Warn and Error to Error; any
            // other severity returns false.
            if (logger.IsTraceEnabled && severity == SoftwareManager.EventSeverity.Console)
            {
                return true;
            }
            if (logger.IsInfoEnabled && severity == SoftwareManager.EventSeverity.Information)
            {
                return true;
            }

            if (logger.IsWarnEnabled && severity == SoftwareManager.EventSeverity.Warning)
            {
                return true;
            }

            if (logger.IsErrorEnabled && severity == SoftwareManager.EventSeverity.Error)
            {
                return true;
            }

            return false;
        }
    }
}
