/*
 * Holds a site's name, a caller-defined tag, a sync flag and a Hashtable of packages.
 */
using System.Collections;

namespace PlatformManagerServer
{
    public class WebSite
    {
        public string name;
        public object tag;
        public bool PerformSync = false;
        public Hashtable packages = new Hashtable();
        public WebSite(string name) { this.name = name; }
    }
}
