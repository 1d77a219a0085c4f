using MeshServersCommon.code;
using MeshServersCommon.code.BlastMessage;

namespace MeshWebCore.WebApi.Models.Repositories
{
    /// <summary>
    /// Class for managing usbr sessions.
    /// </summary>
    public class UsbrSessionWebApiRepository : IUsbrSessionWebApiRepository
    {
        /// <summary>
        /// Serializes the payload through IEmaUtils and sends it on the shared MessageManager.
        /// Start and stop differ only in the message name and the data type.
        /// </summary>
        private readonly IEmaUtils _emaUtils;

        public UsbrSessionWebApiRepository(IEmaUtils emaUtils)
        {
            _emaUtils = emaUtils;
        }

        /// <summary>
        /// Sends the start usbr session signal to MgmtCtrl.
        /// </summary>
        /// <param name="usbrStartSessionData">Usbr Start data.</param>
        public void SendUsbrStartSessionSignal(UsbrStartData usbrStartSessionData)
        {
            // The message name passed below decides which action the payload drives, so it must
            // stay "UsbrStart" here and "UsbrStop" in the stop method.
            byte[] usbrStartData = _emaUtils.CreateBinaryData(usbrStartSessionData);
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("UsbrStart", usbrStartData);
        }

        /// <summary>
        /// Sends the stop usbr session signal to MgmtCtrl.
        /// </summary>
        /// <param name="usbrStopSessionData">Usbr Stop data.</param>
        public void SendUsbrStopSessionSignal(UsbrStopData usbrStopSessionData)
        {
            byte[] usbrStopData = _emaUtils.CreateBinaryData(usbrStopSessionData);
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("UsbrStop", usbrStopData);
        }
    }
}
