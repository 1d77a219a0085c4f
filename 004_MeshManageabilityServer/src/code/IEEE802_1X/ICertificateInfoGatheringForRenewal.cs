/*
 * Handles one endpoint id per ProcessEndpoint call and is IDisposable, so callers own its
 * disposal.
 */
using System;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    public interface ICertificateInfoGatheringForRenewal : IDisposable
    {
        void ProcessEndpoint(byte[] endpointId);
    }
}
