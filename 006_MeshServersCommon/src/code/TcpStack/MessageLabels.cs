/*
 * Defines string label constants whose type matches the label parameter of
 * IMessageManager.SendMessage. Because they are const, the values are compiled into every
 * referencing assembly, so changing one requires rebuilding those assemblies as well.
 */
using System.Net.Http;

namespace MeshServersCommon.code.TcpStack
{
    public static class MessageLabels
    {
        public const string ManageabilityServerSignal = "ManageabilityServerSignal";
        /// <summary>
        /// The value drops the Group suffix of the constant name, so code that compares raw strings
        /// must use SwarmAlertBlast.
        /// </summary>
        public const string SwarmAlertBlastGroup = "SwarmAlertBlast";
        public const string SwarmGroup = "SwarmGroup";
        public const string SwarmServer = "SwarmServer";
        public const string SwarmServerSignal = "SwarmServerSignal";
        public const string CCAT = "CCAT";
        public const string ServerStats = "ServerStats";
        public const string AjaxServerSignal = "AjaxServerSignal";
        public const string WebServerSettingsSyncSignal = "WebServerSettingsSyncSignal";
        public const string RecoveryServerSignal = "RecoveryServerSignal";
        public const string CRLSyncSignal = "CRLSyncSignal";
        public const string UsbrStart = "UsbrStart";
        public const string UsbrStop = "UsbrStop";
        public const string OcrStart = "OcrStart";
    }
}
