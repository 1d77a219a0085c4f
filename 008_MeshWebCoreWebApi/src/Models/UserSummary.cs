/*
 * Summary of one user for listing and editing, with tenant, role, multifactor method and an
 * optional directory group.
 */
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    public class UserSummary
    {
        [Required]
        public string UserId { get; set; }

        [Required]
        public string Username { get; set; }

        [Required]
        public Boolean Enabled { get; set; }

        /// <summary>
        /// Because the Guid is nullable and also required, validation rejects a null tenant.
        /// </summary>
        [Required]
        public Guid? TenantId { get; set; }

        [Required]
        public string Description { get; set; }

        [Required]
        public int RoleId { get; set; }

        public RolesRepository.RoleEnum SysRole { get; set; }

        /// <summary>
        /// Json.NET writes this as the enum member's name rather than its number; SysRole has no
        /// such converter.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public MfaMethod MfaMethod { get; set; }

        public Guid? AdGroupId { get; set; }

        public string AdGroupName { get; set; }
    }
}
