/*
 * Request body that carries a single required role id.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    public class RoleIdInformation
    {
        [Required]
		public int roleId { get; set; }
    }
}
