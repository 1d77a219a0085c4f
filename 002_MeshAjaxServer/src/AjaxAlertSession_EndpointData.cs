/*
 * Plain data holder pairing an endpoint id with its info blocks and current access rights.
 */
using MeshInterface;

using MeshServersCommon.code.AccessRight.Model;

namespace MeshAjaxServer
{
    public class AjaxAlertSession_EndpointData
    {
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string endpointId = string.Empty;
        public PolicyInfoBlock mi;
        public NodeInfoBlock ni;

        public AccessRights CurrentAccessRights { get; set; }
    }
}
