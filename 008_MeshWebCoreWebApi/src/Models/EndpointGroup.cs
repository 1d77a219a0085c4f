/*
 * Plain data shapes for the web API's endpoint-group and Intel AMT provisioning calls; they hold
 * no logic, and their DataAnnotations attributes are what model validation checks incoming bodies
 * against. EndpointGroup is the full record, with its permission flags held in
 * EndpointGroupPermissions. EndpointGroupUpdate carries only the editable description plus the id,
 * and EndpointGroupSummary adds a count for listings. ProvisioningProfile and ProvisioningRequest
 * describe the TLS, CIRA and admin-password settings.
 */
using MeshInterface;
using System;
using System.ComponentModel.DataAnnotations;
using AdminCredential = MeshWebCore.WebApi.V12.Models.AdminCredential;

namespace MeshWebCore.WebApi.Models
{
	public class EndpointGroup
	{
		[Required]
		public string Name { get; set; }

		[Required]
		public string Description { get; set; }

		/// <summary>
		/// Min and max length are both 64, so the id must be exactly 64 characters;
		/// EndpointGroupUpdate applies the same rule.
		/// </summary>
		[Required]
		[MinLength(64)]
		[MaxLength(64)]
		public string EndpointGroupId { get; set; }

		public string TenantId { get; set; }

		public DateTime? LastUpdated { get; set; }

		/// <summary>
		/// Being a ushort, this value is limited to 0 through 65535.
		/// </summary>
		public ushort UserConsentKVM_Timeout { get; set; }

		public EndpointGroupPermissions Permissions { get; set; }
	}

	public class EndpointGroupUpdate
	{
		/// <summary>
		/// The description must be 1 to 1024 characters, and an update cannot change the name.
		/// </summary>
		[Required]
		[MinLength(1)]
		[MaxLength(1024)]
		public string Description { get; set; }

		[Required]
		[MinLength(64)]
		[MaxLength(64)]
		public string EndpointGroupId { get; set; }
	}

	public class EndpointGroupPermissions
	{
		public bool AllowWakeup { get; set; }

		public bool AllowSleep { get; set; }

		public bool AllowReset { get; set; }

		public bool AllowTcpCommunication { get; set; }

		public bool AllowAlert { get; set; }

		public bool AllowConsole { get; set; }

		public bool AllowKvm { get; set; }

		public bool AllowFileAccess { get; set; }

		public bool AllowWmi { get; set; }

		public bool AllowLocation { get; set; }

		public bool AllowP2P { get; set; }

		public bool AllowUserConsentKVM { get; set; }
	}

	public class EndpointGroupSummary
	{
		public string EndpointGroupId { get; set; }

		public string Name { get; set; }

		public int EndpointCount { get; set; }
	}

	/// <summary>
	/// T is the type of AdminPassword only. MebxPasswordState stays doNotSetMebxPassword until it is set.
	/// </summary>
	public class ProvisioningProfile<T>
	{
		[Required]
		public bool UsesTLS { get; set; }

		[Required]
		public bool UsesCIRA { get; set; }

		[Required]
		public bool UsesEmaAccount { get; set; }

		public string CiraIntranetSuffix { get; set; }

		public T AdminPassword { get; set; }

		public string ProvisionCertificateHash { get; set; }

		public string ProvisioningDnsSuffix { get; set; }

		public MeshServersCommon.code.EmaUtils.MebxPasswordState MebxPasswordState { get; set; } = MeshServersCommon.code.EmaUtils.MebxPasswordState.doNotSetMebxPassword;

		public string PPS { get; set; }
	}

	public class ProvisioningRequest
	{
		[Required]
		public bool UsesTLS { get; set; }

		[Required]
		public bool UsesCIRA { get; set; }

		[Required]
		public bool UsesEmaAccount { get; set; }

		public string CiraIntranetSuffix { get; set; }

		/// <summary>
		/// The credential type comes from the V12 models through the alias at the top of the file,
		/// not from this namespace.
		/// </summary>
		[Required]
		public AdminCredential AdminCredential { get; set; }
	}
}
