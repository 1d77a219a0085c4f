/*
 * Provides the query parsing and request checks shared by the relay handlers.
 * CheckRoutingCookieAndUser decrypts a routing cookie and verifies the user, the node id and
 * access rights; FindSwarmServerAndCheckPolicy then picks a swarm server with a route to that node
 * and checks its endpoint group policy. Each failing check logs an error, fails the HTTP context
 * with a status code and returns false, so callers only need to stop. When the WSMAN format is
 * requested, messages become small JSON objects carrying an InternalWsmanErrorCode.
 */
using System;
using System.Net;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.AccessRight.Model;
using MeshServersCommon.code.AccessRight.Repository;
using MeshServersCommon.code.DB.Repositories;
using static MeshServersCommon.SoftwareManager;

namespace MeshAjaxServer.code.ProcessContext {
    public class ProcessContextUtility : IProcessContextUtility {
        /// <summary>
        /// Node ids in routing cookies must be exactly 32 bytes long.
        /// </summary>
        private const int EndpointIdLength = 32;
        /// <summary>
        /// Codes are numbered from 1 and sent as the Code field of JSON errors, so reordering them
        /// changes what clients receive.
        /// </summary>
        public enum InternalWsmanErrorCode {
            RoutingCookieNotAvailable = 1,
            RoutingCookieInvalid,
            UserUnknown,
            EndpointIdInvalid,
            UserForbidden,
            RoutNotAvailable,
            CannotGetEndpointInfo,
            EndpointGroupPolicyForbidden
        };

        private readonly IEmaUtils _emaUtils;
        private readonly IEndpointRepository _endpointRepository;

        private readonly IEndpointGroupManager _endpointGroupManager;

        public ProcessContextUtility(IEmaUtils emaUtils, IEndpointRepository endpointRepository, IEndpointGroupManager endpointGroupManager = null) {
            _emaUtils = emaUtils;
            _endpointRepository = endpointRepository;
            // When no manager is injected, a default EndpointGroupManager is created.
            _endpointGroupManager = endpointGroupManager ?? new EndpointGroupManager();
        }

        public string GetUrlArgValue(string str, string arg) {
            var argIndex = str.IndexOf(arg, StringComparison.Ordinal);
            // Returns empty when the key is absent or nothing follows it. Example: in
            // "?UN=bob&RL=My%20Realm&NO=ab" the key "&RL=" is found at 7, the value starts at 11
            // and the next "&" is at 21, so "My%20Realm" is returned. With no later "&" the value
            // runs to the end. Matching is ordinal, and the value is not decoded.
            if (argIndex < 0 || argIndex + arg.Length + 1 > str.Length) return string.Empty;
            var argEnd = str.IndexOf("&", argIndex + arg.Length + 1, StringComparison.Ordinal);
            return argEnd >= 0 ? str.Substring(argIndex + arg.Length, argEnd - (argIndex + arg.Length)) : str.Substring(argIndex + arg.Length);
        }

        public Uri RemoveAuthArgumentsFromUri(Uri targetUrl, string targetArgument) {
            var url = targetUrl.ToString();
            var index = url.IndexOf("?" + targetArgument, StringComparison.Ordinal);
            if (index < 0) {
                index = url.IndexOf("&" + targetArgument, StringComparison.Ordinal);
            }
            if (index < 0) {
                return targetUrl;
            }
            return new Uri(url.Substring(0, index));
        }

        public bool CheckRoutingCookieAndUser(CentralAjaxServer centralAjaxServer, HttpListenerContext context, string encryptedRoutingCookie, bool isForWsman, out Guid userId, out RoutingCookie routingCookie) {
            // The out values start empty; after a later failure routingCookie and userId may
            // already hold decoded values, so callers should use them only when true is returned.
            userId = Guid.Empty;
            routingCookie = null;

            // Checks run in this order: missing cookie gives 400, undecodable cookie 401, unknown
            // user 401, node id not 32 bytes 400, no access 403.
            if (string.IsNullOrWhiteSpace(encryptedRoutingCookie)) {
                var errorMessage = CreateInternalWsmanErrorMessage("Encrypted routing cookie is not available.", isForWsman, InternalWsmanErrorCode.RoutingCookieNotAvailable);
                centralAjaxServer.Debug(EventSeverity.Error, errorMessage);
                centralAjaxServer.FailHttpContextTracking(context, 400, errorMessage, true);
                return false;
            }

            routingCookie = RoutingCookie.DecodeRoutingCookie(centralAjaxServer.ServerSettings.RoutingKey, encryptedRoutingCookie);
            if (routingCookie == null) {
                var errorMessage = CreateInternalWsmanErrorMessage("Failed to decode cookie: " + encryptedRoutingCookie, isForWsman, InternalWsmanErrorCode.RoutingCookieInvalid);
                centralAjaxServer.Debug(EventSeverity.Error, errorMessage);
                centralAjaxServer.FailHttpContextTracking(context, 401, errorMessage, true);
                return false;
            }
            if (!MeshDatabase.GetUserId(routingCookie.username, out userId)) {
                var errorMessage = CreateInternalWsmanErrorMessage("Unknown user " + routingCookie.username + ".", isForWsman, InternalWsmanErrorCode.UserUnknown);
                centralAjaxServer.Debug(EventSeverity.Error, errorMessage);
                centralAjaxServer.FailHttpContextTracking(context, 401, errorMessage, true);
                return false;
            }

            if (routingCookie.nodeid == null || routingCookie.nodeid.Length != EndpointIdLength) {
                var errorMessage = CreateInternalWsmanErrorMessage("The endpoint id format is not valid.", isForWsman, InternalWsmanErrorCode.EndpointIdInvalid);
                centralAjaxServer.Debug(EventSeverity.Error, errorMessage);
                centralAjaxServer.FailHttpContextTracking(context, 400, errorMessage, true);
                return false;
            }
            if (!IsRoutingCookieAllowed(userId, routingCookie.nodeid)) {
                var errorMessage = CreateInternalWsmanErrorMessage(routingCookie.username + " has no valid access.", isForWsman, InternalWsmanErrorCode.UserForbidden);
                centralAjaxServer.Debug(EventSeverity.Error, errorMessage);
                centralAjaxServer.FailHttpContextTracking(context, 403, errorMessage, true);
                // Access denials are also written to the server event log.
                MeshDatabase.LogServerEvent(MeshDatabase.LogEventSource.AjaxServer, userId, MeshDatabase.LogEventAction.AccessDenied, 0, null, errorMessage, null, userId.ToString(), routingCookie.username, MeshDatabase.LogResourceType.USER);
                return false;
            }
            return true;
        }

        public bool FindSwarmServerAndCheckPolicy(CentralAjaxServer centralAjaxServer, HttpListenerContext context, Guid userId, RoutingCookie routingCookie, out PolicyInfoBlock endpointGroupInfo, out ushort swarmServerId) {
            endpointGroupInfo = null;
            // Find a local swarmserver that has route for this nodeid
            swarmServerId = _endpointRepository.FindBestSwarmServer(userId, routingCookie.username, routingCookie.nodeid, ref routingCookie.oob, routingCookie.port);
            // An id of 0 means no route and fails with 500. The oob flag was passed by ref, so the
            // lookup may change the cookie's flag, which later becomes the session's UseOob.
            if (swarmServerId == 0) {
                // Only the first 8 hex characters of the node id go into this message; this method
                // always uses the JSON format, whatever the caller uses.
                var errorMessage = CreateInternalWsmanErrorMessage(string.Format("No rout for {0}:{1}:{2}:{3}.", routingCookie.oob, routingCookie.port, userId, _emaUtils.ByteArrayToHex(routingCookie.nodeid).Substring(0, 8)), true, InternalWsmanErrorCode.RoutNotAvailable);
                centralAjaxServer.Debug(EventSeverity.Error, errorMessage);
                centralAjaxServer.FailHttpContextTracking(context, 500, errorMessage, true);
                return false;
            }
            var pass = true;
            NodeInfoBlock nodeInfo;
            // The lookup counts as found only if it succeeds and returns both blocks, otherwise
            // 500; a found group must allow the Manage web service permission, otherwise 403 and
            // an access-denied log entry.
            if (_endpointRepository.GetEndpointInformation(routingCookie.nodeid, out endpointGroupInfo, out nodeInfo) && (nodeInfo != null && endpointGroupInfo != null)) {
                if (!endpointGroupInfo.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Manage)) {
                    pass = false;
                }
            }
            else {
                var errorMessage = CreateInternalWsmanErrorMessage("Failed to get endpoint information for endpoint " + _emaUtils.ByteArrayToHex(routingCookie.nodeid) + ".", true, InternalWsmanErrorCode.CannotGetEndpointInfo);
                centralAjaxServer.Debug(EventSeverity.Error, errorMessage);
                centralAjaxServer.FailHttpContextTracking(context, 500, errorMessage, true);
                return false;
            }

            if (!pass){
                var errorMessage = CreateInternalWsmanErrorMessage("WSMAN relay for " + _emaUtils.ByteArrayToHex(routingCookie.nodeid) + " is not allowed by policy.", true, InternalWsmanErrorCode.EndpointGroupPolicyForbidden);
                centralAjaxServer.Debug(EventSeverity.Error, errorMessage);
                centralAjaxServer.FailHttpContextTracking(context, 403, errorMessage, true);
                MeshDatabase.LogServerEvent(MeshDatabase.LogEventSource.AjaxServer, userId, MeshDatabase.LogEventAction.AccessDenied, 0, null, errorMessage, null, userId.ToString(), routingCookie.username, MeshDatabase.LogResourceType.USER);
                return false;
            }

            return true;
        }

        public  string CreateInternalWsmanErrorMessage(string message, bool isForWsman, InternalWsmanErrorCode code) {
            if (!isForWsman) return message;
            // Example: "Unknown user bob." with UserUnknown (3) gives { "Message":"Unknown user
            // bob.", "Code":3 }.
            return string.Format("{{ \"Message\":\"{0}\", \"Code\":{1} }}", message, (int)code);
        }

        public bool IsRoutingCookieAllowed(Guid userId, byte[] endpointId) {
            // Passes a rights object built with false and with only endpoint management set,
            // together with the user's rights on this endpoint from the group manager, to
            // AccessRights.HasAnyAccess.
            return AccessRights.HasAnyAccess(new AccessRights(false) {
                                                        HasEndpointManagementAccess = true
                                                    }, _endpointGroupManager.GetRightByUserIdAndEndpointId(userId, endpointId));
        }

    }
}
