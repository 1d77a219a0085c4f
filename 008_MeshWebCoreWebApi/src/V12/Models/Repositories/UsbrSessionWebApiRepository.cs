/*
 * Serializes USBR start and stop session data to bytes with the injected utility and sends them
 * through the global message manager, under the "UsbrStart" or "UsbrStop" name. Neither method
 * waits for a reply.
 */
using MeshServersCommon.code;
using MeshServersCommon.code.BlastMessage;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class UsbrSessionWebApiRepository : IUsbrSessionWebApiRepository
    {
        private readonly IEmaUtils _emaUtils;

        public UsbrSessionWebApiRepository(IEmaUtils emaUtils)
        {
            _emaUtils = emaUtils;
        }

        public void SendUsbrStartSessionSignal(UsbrStartData usbrStartSessionData)
        {
            byte[] bytesMessage = _emaUtils.CreateBinaryData(usbrStartSessionData);
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("UsbrStart", bytesMessage);
        }

        public void SendUsbrStopSessionSignal(UsbrStopData usbrStopSessionData)
        {
            byte[] bytesMessage = _emaUtils.CreateBinaryData(usbrStopSessionData);
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("UsbrStop", bytesMessage);
        }
    }
}
