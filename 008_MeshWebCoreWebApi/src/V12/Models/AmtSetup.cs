/*
 * Describes an AMT setup record. T is handed on to ProvisioningProfile<T>, and
 * EndpointAdoptionValidationResult uses it with SecureString. AmtSetupId may be at most
 * EmaUtils.EndpointIdSize characters and PID at most 8; null passes both limits.
 */
namespace MeshWebCore.WebApi.V12.Models {
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Security;
    using MeshInterface;
    using MeshServersCommon.Manageability.AMT.Provision;
    using MeshWebCore.WebApi.Models;
    using MeshServersCommon.code;

    public class AmtSetup<T> {
        [MaxLength(EmaUtils.EndpointIdSize)]
        public string AmtSetupId { get; set; }

        public SetupType Type { get; set; }

        [StringLength(8)]
        public string PID { get; set; }

        public DateTime Creation { get; set; }

        public bool SetsRandomMebxPassword { get; set; }

        public ProvisioningProfile<T> Profile { get; set; }

        /// <summary>
        /// Just State - phase of provisioning
        /// </summary>
        public AmtProvisioningKeyState? State { get; set; }

        /// <summary>
        /// Just State - string description
        /// </summary>
        public string StateString { get; set; }

        // amt only
        public ExtraAMTInfo ExtraAmtInfo { get; set; }

        // not saved to database
        public int? AmtProfileId { get; set; }
        public bool SetsRandomAdminPassword { get; set; }
    }
}
