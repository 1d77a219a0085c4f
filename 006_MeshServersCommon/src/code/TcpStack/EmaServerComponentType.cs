/*
 * Lists five server component kinds with two lookups keyed by them: a name and a certificate name
 * ending in a hyphen. Both dictionaries hold an entry for every Type member, so indexing either
 * with any member succeeds.
 */
using System.Collections.Generic;

namespace MeshServersCommon.code.TcpStack
{
    public class EmaServerComponentType
    {
        public enum Type
        {
            Ajax,
            Manageability,
            Swarm,
            Web,
            Recovery
        }
        public EmaServerComponentType()
        {
        }


        public static readonly Dictionary<Type, string> Name = new Dictionary<Type, string>(){
           {Type.Ajax, "AjaxServer" },
           {Type.Manageability, "ManageabilityServer" },
           {Type.Swarm , "SwarmServer" },
           {Type.Web , "WebServer" },
           {Type.Recovery , "RecoveryServer" }
        };

        public static readonly Dictionary<Type, string> CertificateName = new Dictionary<Type, string>(){
            {Type.Ajax, "EmaMtlsAjax-" },
            {Type.Manageability, "EmaMtlsManageability-" },
            {Type.Swarm , "EmaMtlsSwarm-" },
            {Type.Web , "EmaMtlsWeb-" },
            {Type.Recovery , "EmaMtlsRecovery-" }
        };
    }
}
