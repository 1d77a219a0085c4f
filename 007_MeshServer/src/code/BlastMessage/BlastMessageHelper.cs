/*
 * Extracts endpoint ids from agent start/stop state-change blast messages and formats them for
 * logging. The first method turns the raw message into at most ten hex ids. The second summarises
 * such a list and includes the ids only when there are ten or fewer. Both log exceptions and
 * return an empty result instead of throwing.
 */
namespace MeshServer.code.BlastMessage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MeshInterface;
    using MeshServersCommon;
    using MeshServersCommon.code;
    using static MeshServersCommon.SoftwareManager;

    public class BlastMessageHelper
    {
        private readonly IEmaUtils _emaUtils = new EmaUtils();

        /// <summary>
        /// Each endpoint id in the message occupies this many bytes.
        /// </summary>
        private const int EndpointIdSize = 32;

        public string[] GetEndpointListForServerStateTypeAndAgentStartStopState(MeshServerBlastType type, MeshServerState state, byte[] message)
        {
            try
            {
                // Because && binds tighter than ||, this returns early unless the type is
                // STATECHANGE, the state is STARTING or STOPPING, and message is non-null.
                if (type != MeshServerBlastType.STATECHANGE || (state != MeshServerState.STARTING && state != MeshServerState.STOPPING || message == null))
                {
                    return Array.Empty<string>();
                }

                // skip the 10 bytes agent start/stop blast message header
                var AgentStartStopMessageHeaderLength = 10;
                var processedBytes = AgentStartStopMessageHeaderLength;

                var endpointIdList = new List<byte[]>();

                // proceed with processing the byte array, restricted to the first 10 endpoint ids
                while (message.Length >= processedBytes + EndpointIdSize && endpointIdList.Count < 10)
                {
                    endpointIdList.Add(message.Skip(processedBytes).Take(EndpointIdSize).ToArray());
                    processedBytes += EndpointIdSize;
                }

                return endpointIdList.Select(endpoint => _emaUtils.ByteArrayToHex(endpoint)).ToArray();
            }
            catch (Exception ex)
            {
                MeshLogger.Trace(string.Format("{0} failed with {1}", nameof(GetEndpointListForServerStateTypeAndAgentStartStopState), ex), EventSeverity.Error, "", "", null, 1);
                return Array.Empty<string>();
            }
        }

        public string GetEndpointListInfoString(string[] endpoints)
        {
            try
            {
                if (endpoints == null || endpoints.Length == 0)
                {
                    return string.Empty;
                }

                var str = $"Endpoint count is {endpoints.Length}.";
                // Above ten ids only the count is reported, which keeps the log line short.
                if (endpoints.Length <= 10)
                {
                    str += $" Endpoint id list is {string.Join(",", endpoints)}.";
                }

                return str;
            }
            catch (Exception ex)
            {
                MeshLogger.Trace(string.Format("{0} failed with {1}", nameof(GetEndpointListInfoString), ex), EventSeverity.Error, "", "", null, 1);
                return string.Empty;
            }
        }
    }
}
