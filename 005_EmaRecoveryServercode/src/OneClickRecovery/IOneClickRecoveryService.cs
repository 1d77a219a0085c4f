/*
 * Contract for one-click recovery: start, stop, store incoming OCR data, and answer .iso HTTP
 * requests with a status code.
 */
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.HttpWrapper;
using System.Net;

#pragma warning disable 1591
namespace EmaRecoveryServer.code.OneClickRecovery
{

    public interface IOneClickRecoveryService
    {
        void Start();
        void Stop();
        void SetOcrDataOnTable(OcrStartData ocrData);
        HttpStatusCode ProcessHttpMethod(IHttpListenerContextWrapper contextWrapper);
    }
}
