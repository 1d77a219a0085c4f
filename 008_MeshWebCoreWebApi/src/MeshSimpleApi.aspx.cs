/*
 * Declares an ASMX web service class conforming to WS-I Basic Profile 1.1, holding one nested
 * struct.
 */
using MeshServersCommon;
using System;
using System.Security.Policy;
using System.Web;
using System.Web.Services;
using static System.Net.Mime.MediaTypeNames;

[WebService(Namespace = "http://webservice.example/simple_api")]
[WebServiceBindingAttribute(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class MeshSimpleApi : System.Web.Services.WebService
{
    /// <summary>
    /// Public fields, so instances copy by value and default to null, zero and DateTime.MinValue.
    /// </summary>
    public struct Node
    {
        public string Name;
        public string Id;
        public int AgentVersion;
        public int AgentId;
        public int PowerState;
        public DateTime PowerUpdate;
    }
}
