/*
 * Declares a message sender that sends bytes under a label, with start, stop and status, plus
 * conversions between objects and byte arrays.
 */
using System;
using System.Net.Http;

namespace MeshServersCommon.code.TcpStack
{
    public interface IMessageManager
    {
        void Start();
        void SendMessage(string label, byte[] message);
        void Stop();
        byte[] ConvertToByteArray(Object obj);
        Object ConvertToObject(byte[] byteArray);
        MessageManager.StatusCodes GetStatus();
    }
}
