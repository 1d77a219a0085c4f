/*
 * Access rights and endpoint group ids for a user group. EndpointGroups starts as an empty list,
 * so when it is omitted from input it stays empty and fails the 1 to 50 count check in
 * ADGroupRequest.Validate.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Models
{
    public class GroupConfiguration
    {
        [Required]
        public AccessRights AccessRights { get; set; }
        [Required]
        public List<string> EndpointGroups { get; set; } = new List<string>();
    }
}
