/*
 * A disposable worker whose processing begins with StartProcessing.
 */
using System;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    public interface IIeee8021XPreviouslyProvisionedEndpoints : IDisposable
    {
        void StartProcessing();
    }
}
