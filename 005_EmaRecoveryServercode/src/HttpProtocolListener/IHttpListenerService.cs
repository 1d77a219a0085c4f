/*
 * Contract for the recovery HTTP listener: start it with recovery and security settings and an
 * audit logger, stop it, and forward OCR messages.
 */
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.ServerSettings;
#pragma warning disable 1591

namespace EmaRecoveryServer.code.HttpProtocolListener
{

    public interface IHttpListenerService
    {
        void Start(RecoveryServerSettings serverSettings, SecuritySettings securitySettings, IEmaAuditLogger emaAuditLogger);
        void Stop();
        void ReceiveOcrBlastMessage(OcrStartData ocrData);
    }
}
