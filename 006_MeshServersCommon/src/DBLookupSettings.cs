/*
 * Plain holder for a lookup name and one key name/value pair, kept as public fields with no
 * checks.
 */
using System.Web;

namespace MeshServersCommon
{
    public class DBLookupSettings
    {
        public string LookupSPName;
        public string KeyName;
        public object KeyValue;

        /// <summary>
        /// Constructor
        /// </summary>
        public DBLookupSettings() { }
    }
}
