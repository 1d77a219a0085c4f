/*
 * Rights and endpoint group ids attached to a group. The list starts empty, so an omitted list is
 * empty unless it is set to null.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V13.Models
{
    public class GroupConfiguration
    {
        [Required]
        public AccessRights AccessRights { get; set; }

        [Required]
        public List<string> EndpointGroups { get; set; } = new List<string>();
    }
}
