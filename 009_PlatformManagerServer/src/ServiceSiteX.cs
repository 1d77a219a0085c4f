/*
 * Holds a site's name, directory, size, description and manifest, with an integer version and a
 * RunState that has no Starting value.
 */
using System.IO;

namespace PlatformManagerServer
{
    public class ServiceSiteX
   {
        public string name;
        public DirectoryInfo path;
        public int version;
        public int size;
        public string description;
        public object tag;
        public string[] manifest;

        public enum RunState
        {
            Unknown,
            Static,
            Stopped,
            Running
        }
    }
}
