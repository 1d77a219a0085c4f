 /*
  * Holds one AMT provisioning record's fields as plain settable properties; the nullable ones can
  * be left unset, with null distinct from zero or false.
  */
 using MeshServersCommon.Manageability.AMT.Provision;
 using System;

namespace MeshServersCommon.code.Manageability.AMT.Model
{
    public class AmtProvisioningRecord
    {
        public string Pid { get; set; }
        public AmtProvisioningKeyState State { get; set; }
        public string Profile { get; set; }
        public Guid UserId { get; set; }
        public string HelloAddress { get; set; }
        public int? ProfileId { get; set; }
        public short? MebxPasswordState { get; set; }
        public bool? HasToSetRandomAdminPassword { get; set; }
    }
}
