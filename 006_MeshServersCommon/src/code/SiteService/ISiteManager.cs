using System.Collections;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace MeshServersCommon.code.SiteService
{    
    /// <summary>
    /// Manages IIS sites through Microsoft.Web.Administration. Sites is filled in by Scan.
    /// </summary>
    public interface ISiteManager
    {       
        Hashtable Sites { get; set; }
        void Scan();

        /// <summary>
        /// Deletes an IIS website with the specified website name
        /// The caller is responsible for verifying that the site name to delete is the desired one
        /// before calling the function. It does not perform the task for all sites EMA found installed.
        /// </summary>
        /// <param name="siteName">Name of the site.</param>
        bool DeleteSite(string siteName);

        /// <summary>
        /// Gets the site path by name required because this type of information is required 
        /// and is different depending upon live or setup override server
        /// </summary>
        /// <param name="siteName">Name of the site.</param>
        string GetSitePathByName(string siteName);

        /// <summary>
        /// Reports whether the process is able to manage IIS.
        /// </summary>
        bool HasAccessRight();
        WebSite GetWebSiteByName(string siteName);
        void SetApplicationSettings(WebSite ws, Hashtable settings);
        void CheckAppPools(string siteName);
        bool UpdateSiteBindingForHttpRedirect(string siteName);
        /// <summary>
        /// Binds the site to the certificate; returns false on failure.
        /// </summary>
        bool SetSiteBindings(X509Certificate2 cert, string siteName, string siteFolderPath);
        void RestartSiteAppPool(string siteName);
        string GetSiteBindings(string siteName);
        /// <summary>
        /// Read and write machine keys in a config file, so the same keys can be carried over to
        /// another config.
        /// </summary>
        XmlNodeList GetMachineKeys(string configFilePath);
        void SetMachineKeys(string configFilePath, XmlNodeList machineKeys);
        void SetAppHostToUseWindowsAuth(string siteName);
        bool IsUrlRewriteInstalled();
    }
}
