/*
 * Builds the set of DoS mitigation services for one listening server from the shared security
 * settings, choosing which services exist by resource name. Ajax and Recovery get only an HTTP
 * rate limiter. PlatformManager and every other resource get pre- and post-authentication rate
 * limiters, a per-IP connection count checker and an idle timeout checker. Services not built for
 * a resource stay null, so callers must check the property they need. Every service receives the
 * same time provider, audit logger, event source, resource name and port, so their audit entries
 * and traces identify the same listener.
 */
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.ServerSettings;

namespace MeshServersCommon.code.DoSMitigation
{
    public class DoSMitigationServices
    {
        /// <summary>
        /// Built only for Ajax and Recovery, and null for every other resource.
        /// </summary>
        public IRateLimitingService RateLimitingHttpService { get; }
        /// <summary>
        /// This and the next three properties are built for PlatformManager and the default branch,
        /// and stay null for Ajax and Recovery.
        /// </summary>
        public IRateLimitingService RateLimitingPreAuthService { get; }
        public IRateLimitingService RateLimitingPostAuthService { get; }
        public IConnectionCountCheckingService ConnectionCountCheckingService { get; }
        public IIdleTimeoutCheckingService IdleTimeoutCheckingService { get; }

        /// <summary>
        /// targetPort defaults to 0 and is passed unchanged into every settings object built below.
        /// </summary>
        public DoSMitigationServices(ITimeProvider timeProvider, IEmaAuditLogger emaAuditLogger, SecuritySettings settings, 
            MeshDatabase.LogEventSource source, MeshDatabase.LogEventResourceName resourceName, ushort targetPort = 0)
        {
            // A null settings object is replaced by a default SecuritySettings, so the property
            // reads below never dereference null.
            if (settings == null)
            {
                settings = new SecuritySettings();
            }
            // Each branch sets only the services its resource uses. A missing window size, count
            // or timeout falls back to 0 through ?? 0.
            switch (resourceName)
            {
                case MeshDatabase.LogEventResourceName.Ajax:
                    // Ajax reads AjaxHttpRateLimiterMaxCount and uses the general
                    // EnableRateLimiter switch.
                    GetHttpRateLimiterMaxCountSettings(settings, ServerTypeName.AjaxServer, out int httpMaxCount);
                    RateLimitingHttpService = new RateLimitingService(timeProvider, emaAuditLogger, new RateLimitingSettings(
                                                settings.RateLimiterWinSizeInMilliSeconds ?? 0,
                                                httpMaxCount,
                                                settings.EnableRateLimiter,
                                                source,
                                                MeshDatabase.LogEventAction.DosRateLimitedHttp,
                                                resourceName,
                                                targetPort
                                                ));
                    break;
                case MeshDatabase.LogEventResourceName.PlatformManager:
                    // PlatformManager has its own counts and enable flags for before and after
                    // authentication, unlike the default branch, where both limiters share
                    // EnableRateLimiter.
                    RateLimitingPreAuthService = new RateLimitingService(timeProvider, emaAuditLogger, new RateLimitingSettings(
                                                    settings.RateLimiterWinSizeInMilliSeconds ?? 0,
                                                    settings.PlatformManagerBeforeAuthRateLimiter,
                                                    settings.EnablePlatformManagerBeforeAuthRateLimiter,
                                                    source,
                                                    MeshDatabase.LogEventAction.DosRateLimitedPreAuth,
                                                    resourceName,
                                                    targetPort
                                                    ));
                    RateLimitingPostAuthService = new RateLimitingService(timeProvider, emaAuditLogger, new RateLimitingSettings(
                                                    settings.RateLimiterWinSizeInMilliSeconds ?? 0,
                                                    settings.PlatformManagerAfterAuthRateLimiter,
                                                    settings.EnablePlatformManagerAfterAuthRateLimiter,
                                                    source,
                                                    MeshDatabase.LogEventAction.DosRateLimitedPostAuth,
                                                    resourceName,
                                                    targetPort
                                                    ));
                    // The connection limit comes straight from PlatformManagerConnCountChecker,
                    // while the on/off switch is the shared EnableConnectionCountChecker.
                    ConnectionCountCheckingService = new ConnectionCountCheckingService(emaAuditLogger, new ConnectionCountCheckingSettings(
                                                    settings.PlatformManagerConnCountChecker,
                                                    settings.EnableConnectionCountChecker,
                                                    source,
                                                    MeshDatabase.LogEventAction.DosConnectionCount,
                                                    resourceName,
                                                    targetPort
                                                    ));
                    // The idle timeout uses the unauthenticated TCP idle settings. A missing
                    // timeout becomes 0 ms, so with checking enabled the checker's > test closes
                    // each connection at its first five-second check.
                    IdleTimeoutCheckingService = new IdleTimeoutCheckingService(timeProvider, emaAuditLogger, new IdleTimeoutCheckingSettings(
                                                    settings.UnauthTcpConnectionIdleTimeoutInMilliSeconds ?? 0,
                                                    settings.EnableUnauthTcpConnectionIdleTimeout,
                                                    source,
                                                    MeshDatabase.LogEventAction.DosTcpIdle,
                                                    resourceName,
                                                    targetPort
                                                    ));
                    break;
                case MeshDatabase.LogEventResourceName.Recovery:
                    // Any server type other than AjaxServer reads the Recovery count, so passing
                    // RecoveryServer here selects RecoveryHttpRateLimiterMaxCount.
                    GetHttpRateLimiterMaxCountSettings(settings, ServerTypeName.RecoveryServer, out int recoveryHttpMaxCount);
                    RateLimitingHttpService = new RateLimitingService(timeProvider, emaAuditLogger, new RateLimitingSettings(
                                                settings.RateLimiterWinSizeInMilliSeconds ?? 0,
                                                recoveryHttpMaxCount,
                                                settings.EnableRateLimiter,
                                                source,
                                                MeshDatabase.LogEventAction.DosRateLimitedHttp,
                                                resourceName,
                                                targetPort
                                                ));
                    break;
                // Admin, Agent, Blast and any unlisted resource land here, and
                // ParseInputsToGetSettings picks the per-resource counts.
                default:
                    ParseInputsToGetSettings(settings, resourceName,
                                            out int preAuthMaxCount,
                                            out int postAuthMaxCount,
                                            out int connMaxCount);
                    // Both limiters here share EnableRateLimiter and differ only in their counts
                    // and audit actions.
                    RateLimitingPreAuthService = new RateLimitingService(timeProvider, emaAuditLogger, new RateLimitingSettings(
                                                    settings.RateLimiterWinSizeInMilliSeconds ?? 0,
                                                    preAuthMaxCount,
                                                    settings.EnableRateLimiter,
                                                    source,
                                                    MeshDatabase.LogEventAction.DosRateLimitedPreAuth,
                                                    resourceName,
                                                    targetPort
                                                    ));
                    RateLimitingPostAuthService = new RateLimitingService(timeProvider, emaAuditLogger, new RateLimitingSettings(
                                                    settings.RateLimiterWinSizeInMilliSeconds ?? 0,
                                                    postAuthMaxCount,
                                                    settings.EnableRateLimiter,
                                                    source,
                                                    MeshDatabase.LogEventAction.DosRateLimitedPostAuth,
                                                    resourceName,
                                                    targetPort
                                                    ));
                    // For a resource that ParseInputsToGetSettings does not know, connMaxCount is
                    // 0. With checking enabled, the checker then rejects every connection because
                    // 0 < 0 fails.
                    ConnectionCountCheckingService = new ConnectionCountCheckingService(emaAuditLogger, new ConnectionCountCheckingSettings(
                                                    connMaxCount,
                                                    settings.EnableConnectionCountChecker,
                                                    source,
                                                    MeshDatabase.LogEventAction.DosConnectionCount,
                                                    resourceName,
                                                    targetPort
                                                    ));
                    IdleTimeoutCheckingService = new IdleTimeoutCheckingService(timeProvider, emaAuditLogger, new IdleTimeoutCheckingSettings(
                                                    settings.UnauthTcpConnectionIdleTimeoutInMilliSeconds ?? 0,
                                                    settings.EnableUnauthTcpConnectionIdleTimeout,
                                                    source,
                                                    MeshDatabase.LogEventAction.DosTcpIdle,
                                                    resourceName,
                                                    targetPort
                                                    ));
                    break;
            }
        }

        /// <summary>
        /// Maps Admin, Agent and Blast to their own before-auth, after-auth and connection count
        /// settings, turning missing values into 0. Any other resource logs a warning and yields 0
        /// for all three; PlatformManager passed here, for example, would get zeros, since the
        /// constructor handles it in its own branch.
        /// </summary>
        public void ParseInputsToGetSettings(SecuritySettings settings, MeshDatabase.LogEventResourceName resourceName, 
                                            out int preAuthMaxCount, out int postAuthMaxCount, out int connMaxCount)
        {
            switch (resourceName)
            {
                case MeshDatabase.LogEventResourceName.Admin:
                    preAuthMaxCount = settings.AdminPortBeforeAuthRateLimiterMaxCount ?? 0;
                    postAuthMaxCount = settings.AdminPortAfterAuthRateLimiterMaxCount ?? 0;
                    connMaxCount = settings.SwarmAdminPortConnCountChecker ?? 0;
                    break;
                case MeshDatabase.LogEventResourceName.Agent:
                    preAuthMaxCount = settings.AgentPortBeforeAuthRateLimiterMaxCount ?? 0;
                    postAuthMaxCount = settings.AgentPortAfterAuthRateLimiterMaxCount ?? 0;
                    connMaxCount = settings.SwarmAgentPortConnCountChecker ?? 0;
                    break;
                case MeshDatabase.LogEventResourceName.Blast:
                    preAuthMaxCount = settings.BlastMessageBeforeAuthRateLimiterMaxCount ?? 0;
                    postAuthMaxCount = settings.BlastMessageAfterAuthRateLimiterMaxCount ?? 0;
                    connMaxCount = settings.BlastMessageConnCountChecker ?? 0;
                    break;
                default:
                    MeshLogger.Trace(
                        string.Format("Ths ResourceName {0} given for DoS mitigation is not expected.", resourceName),
                        SoftwareManager.EventSeverity.Warning);
                    preAuthMaxCount = 0;
                    postAuthMaxCount = 0;
                    connMaxCount = 0;
                    break;
            }
        }
        /// <summary>
        /// Picks the HTTP rate limit count for AjaxServer, or the Recovery count for any other
        /// server type. Null settings or a missing value give 0.
        /// </summary>
        public void GetHttpRateLimiterMaxCountSettings(SecuritySettings settings, ServerTypeName resourceTypeName, out int httpMaxCount)
        {
            httpMaxCount = 0;
            if (settings != null)
            {
                httpMaxCount = resourceTypeName == ServerTypeName.AjaxServer
                            ? settings.AjaxHttpRateLimiterMaxCount ?? 0
                            : settings.RecoveryHttpRateLimiterMaxCount ?? 0;
            }
        }
    }
}
