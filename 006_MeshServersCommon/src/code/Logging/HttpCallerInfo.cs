namespace MeshServersCommon.code.Logging
{
    /// <summary>
    /// Information about the caller of an http request
    /// </summary>
    public class HttpCallerInfo
    {
        /// <summary>
        /// Gets or sets the uri.
        /// </summary>
        /// <value>The uri.</value>
        public string Uri { get; set; }

        /// <summary>
        /// Gets or sets the caller ip address.
        /// </summary>
        /// <value>The caller ip address.</value>
        public string CallerIPAddress { get; set; }

        /// <summary>
        /// Gets or sets the caller user agent.
        /// </summary>
        /// <value>The caller user agent.</value>
        public string CallerUserAgent { get; set; }
    }
}
