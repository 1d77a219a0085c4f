/*
 * Declares sending Usbr start and stop session signals, each carrying its own data object.
 */
using MeshServersCommon.code.BlastMessage;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IUsbrSessionWebApiRepository
    {
        void SendUsbrStartSessionSignal(UsbrStartData usbrStartSessionData);

        void SendUsbrStopSessionSignal(UsbrStopData usbrStopSessionData);
    }
}
