/*
 * Windows sign-in credential: an email-shaped UPN of 3 to 256 characters and a password of 1 to
 * 127 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
	public class WindowsCredential
	{
		[Required]
		[MinLength(3)]
		[MaxLength(256)]
		[EmailAddress]
		public string Upn { get; set; }

		[Required]
		[MinLength(1)]
		[MaxLength(127)]
		public string Password { get; set; }
	}
}
