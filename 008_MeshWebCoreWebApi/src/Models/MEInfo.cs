using MeshInterface;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// The Intel ME / AMT information of an endpoint. MEVersion is VersionString followed by the
    /// firmware build number; Version is the packed version that the agent reports.
    /// </summary>
    public class MEInfo
    {
        public bool CiraEnabled { get; set; }
        public bool IsEHBC { get; set; }
        public int MEFWBuildNumber { get; set; }
        public IntelAmtProvisioningMode AmtProvisioningMode { get; set; }
        public IntelAmtProvisioningState AmtProvisioningState { get; set; }
        public IntelAmtControlMode AmtControlMode { get; set; }
        public string VersionString { get; set; }
        public bool IsAmtEnabled { get; set; }
        public string MEVersion { get; set; }
        public bool IsAmtVersionValid { get; set; }
        public uint Version { get; set; }
        public HwSku HardwareManagementCompatibility { get; set; }
    }
}
