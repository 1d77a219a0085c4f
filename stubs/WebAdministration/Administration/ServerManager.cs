// Stand-in for Microsoft.Web.Administration.ServerManager (IIS). IIS itself is not run: the sites,
// bindings and pools live in an applicationHost.config-like XML file, by default under the common
// application data folder, or at the path in the WEBADMINISTRATION_CONFIG environment variable.
using System;
using System.IO;
using System.Xml;

namespace Microsoft.Web.Administration
{
    /// <summary>Reads the configuration when created; CommitChanges writes it back.</summary>
    public class ServerManager : IDisposable
    {
        private readonly string _path;
        private readonly XmlDocument _document;

        public ServerManager()
        {
            _path = ConfigurationPath();
            _document = Load(_path);
            XmlElement host = ChildElement(_document.DocumentElement, "system.applicationHost");
            Sites = new SiteCollection(this, ChildElement(host, "sites"));
            ApplicationPools = new ApplicationPoolCollection(ChildElement(host, "applicationPools"));
        }

        public SiteCollection Sites { get; }

        public ApplicationPoolCollection ApplicationPools { get; }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(_document.DocumentElement);
        }

        public void CommitChanges()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            _document.Save(_path);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A site starts and stops at once in IIS, whatever is still to be committed, so only its
        /// state is written to the stored file.
        /// </summary>
        internal void SaveSiteState(string siteName, ObjectState state)
        {
            XmlDocument stored = Load(_path);
            XmlElement sites = ChildElement(ChildElement(stored.DocumentElement, "system.applicationHost"), "sites");
            foreach (XmlElement site in sites.GetElementsByTagName("site"))
            {
                if (site.GetAttribute("name") == siteName) site.SetAttribute("state", state.ToString());
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            stored.Save(_path);
        }

        internal static XmlElement ChildElement(XmlElement parent, string name)
        {
            XmlElement child = parent[name];
            if (child == null)
            {
                child = parent.OwnerDocument.CreateElement(name);
                parent.AppendChild(child);
            }
            return child;
        }

        private static string ConfigurationPath()
        {
            string path = Environment.GetEnvironmentVariable("WEBADMINISTRATION_CONFIG");
            if (!string.IsNullOrEmpty(path)) return path;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WebAdministration", "applicationHost.config");
        }

        private static XmlDocument Load(string path)
        {
            var document = new XmlDocument();
            if (File.Exists(path))
            {
                document.Load(path);
            }
            else
            {
                document.LoadXml("<configuration><system.applicationHost><applicationPools><add name=\"DefaultAppPool\" managedRuntimeVersion=\"v4.0\" /></applicationPools><sites /></system.applicationHost></configuration>");
            }
            return document;
        }
    }
}
