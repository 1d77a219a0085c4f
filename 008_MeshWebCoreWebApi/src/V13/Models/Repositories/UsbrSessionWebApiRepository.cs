/*
 * Serializes USB-redirection start or stop data through _emaUtils.CreateBinaryData and sends the
 * bytes through the global MessageManager under the message name "UsbrStart" or "UsbrStop".
 */
namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class UsbrSessionWebApiRepository : IUsbrSessionWebApiRepository
    {

        private readonly MeshServersCommon.code.IEmaUtils _emaUtils;

        public UsbrSessionWebApiRepository(MeshServersCommon.code.IEmaUtils emaUtils)
        {
            _emaUtils = emaUtils;
        }

        /// <summary>
        /// Send USB-Redirection start Session MIP signal
        /// </summary>
        /// <param name="usbrStartSessionData"></param>
        public void SendUsbrStartSessionSignal(MeshServersCommon.code.BlastMessage.UsbrStartData usbrStartSessionData)
        {
            var dataBytes = _emaUtils.CreateBinaryData(usbrStartSessionData);
            // The message name string is what tells the two signals apart; both use the same send
            // path.
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("UsbrStart", dataBytes);
        }

        /// <summary>
        /// Send USB-Redirection Stop session MIP signal
        /// </summary>
        /// <param name="usbrStopSessionData"></param>
        public void SendUsbrStopSessionSignal(MeshServersCommon.code.BlastMessage.UsbrStopData usbrStopSessionData)
        {
            var dataBytes = _emaUtils.CreateBinaryData(usbrStopSessionData);
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("UsbrStop", dataBytes);
        }
    }

}
