/*
 * Body of a certificate-based provisioning request; every field except the CIRA suffix is
 * required.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
	public class PkiProvisioningRequest
	{
		[Required]
		public bool UsesTLS { get; set; }

		[Required]
		public bool UsesCIRA { get; set; }

		[Required]
		public bool UsesEmaAccount { get; set; }

		public string CiraIntranetSuffix { get; set; }

		/// <summary>
		/// The pattern accepts only passwords of at least eight characters that contain a digit, a
		/// lowercase letter, an uppercase letter and one of the listed symbols.
		/// </summary>
		[Required]
		[RegularExpression(@".*(?=.{8,32})(?=.*\d)(?=.*[a-z])(?=.*[A-Z])(?=.*[&""'(\-_)=~#{[|`\\^@\]}^$*¨£µ%,;:!?./§+]).*",
			ErrorMessage = "Invalid password format.")]
		public string AdminPassword { get; set; }

		[Required]
		[MinLength(1)]
		public string ProvisionCertificateHash { get; set; }

		[Required]
		public string ProvisioningDnsSuffix { get; set; }
	}
}
