using MeshServersCommon.code.BlastMessage;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IUsbrSessionWebApiRepository
    {
        /// <summary>
        /// Sends the signal to the blast client to start a USB redirection session.
        /// </summary>
        /// <param name="usbrStartSessionData">Contains information required to start USB redirection session for a client.</param>
        void SendUsbrStartSessionSignal(UsbrStartData usbrStartSessionData);

        /// <summary>
        /// Counterpart of SendUsbrStartSessionSignal. Both return void, so there is no result to
        /// check.
        /// </summary>
        void SendUsbrStopSessionSignal(UsbrStopData usbrStopSessionData);
    }
}
