/*
 * Lists two server kinds; by declaration order AjaxServer is 0 and RecoveryServer is 1.
 */
using System.Net.Http;

namespace MeshServersCommon.code.DoSMitigation
{
    public enum ServerTypeName
    {
        AjaxServer,
        RecoveryServer
    }
}
