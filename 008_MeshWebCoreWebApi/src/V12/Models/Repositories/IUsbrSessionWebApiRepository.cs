/*
 * Declares two signals that start or stop a Usbr session from UsbrStartData or UsbrStopData. Both
 * return void.
 */
using MeshServersCommon.code.BlastMessage;
namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IUsbrSessionWebApiRepository
    {
        void SendUsbrStartSessionSignal(UsbrStartData usbrStartSessionData);
        void SendUsbrStopSessionSignal(UsbrStopData usbrStopSessionData);
    }
}
