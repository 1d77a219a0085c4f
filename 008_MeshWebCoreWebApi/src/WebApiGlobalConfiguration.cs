/*
 * Holds process-wide Web API settings in one lazily created instance reached through Singleton.
 * Every property has a public setter with no validation, so readers see the type defaults (null,
 * zero, false) until some caller assigns a value, and after that whatever was last assigned.
 * Cookie groups the cookie names, CSRF header names and cookie options carried by that instance.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace MeshWebCore.WebApi
{
    /// <summary>
    /// Web API configuration singleton class
    /// </summary>
    public sealed class WebApiGlobalConfiguration
    {
        /// <summary>
        /// A Lazy&lt;T&gt; created with only a factory uses the thread-safe ExecutionAndPublication
        /// mode. Concurrent first reads of Singleton therefore run the private constructor once,
        /// and every caller shares that instance.
        /// </summary>
        private static readonly Lazy<WebApiGlobalConfiguration> lazy = new Lazy<WebApiGlobalConfiguration>(() => new WebApiGlobalConfiguration());

        /// <summary>
        /// Singleton instance
        /// </summary>
        public static WebApiGlobalConfiguration Singleton
        {
            get { return lazy.Value; }
        }
        // Private constructor - https://csharpindepth.com/articles/singleton
        private WebApiGlobalConfiguration()
        {
        }
        /// <summary>
        /// Web API properties
        /// </summary>
        public Cookie Cookie { get; set; }
        public string WebServerName { get; set; }
        public int SchemaVersion { get; set; }
        /// <summary>
        /// DefaultValue only supplies metadata for designers and serializers and does not assign
        /// the property. The property starts false simply because that is the default for bool.
        /// </summary>
        [DefaultValue(false)]
        public bool AuditLogEnabled { get; set; }
        [DefaultValue(false)]
        public bool WebApiLogEnabled { get; set; }
        public string LogFilePath { get; set; }

        public int AccessTokenTimeToLive { get; set; }

        public int UserAccessFailedMaxCount { get; set; }
        /// <summary>
        /// Server's mac address which sends outbound requests
        /// </summary>
        public string MacAddress { get; set; }

        public long CertFileUploadMaxSizeBytes { get; set; }

        // Global Catalog communication port.
        public int GlobalCatalogPort { get; set; }

        public byte[] CRL { get; set; }

        public MeshServersCommon.code.TcpStack.MessageManager MessageManager { get; set; }
        public MeshServersCommon.code.ServerSettings.WebServerSettings WebServerSettings { get; set; }
    }

    public class Cookie
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Cookie()
        {
        }
        public string CookieName { get; set; }
        public string CSRFCookieName { get; set; }
        public string CookieAPITokenName { get; set; }
        public string CookieCSRFCookieTokenName { get; set; }
        public string HeaderCSRFFormTokenName { get; set; }
        public string HeaderSetSessionCookie { get; set; }
        public string CookieDomain { get; set; }
        public string CookiePath { get; set; }

        public bool EnableCSRFTokenValidation { get; set; }
    }
}
