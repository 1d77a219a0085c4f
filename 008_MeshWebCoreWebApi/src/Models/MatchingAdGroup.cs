/*
 * Links an AD group to a role and an optional system role, with an index, name and optional
 * tenant.
 */
using System;

namespace MeshWebCore.WebApi.Models
{
    public class MatchingAdGroup
    {
        public int Index { get; set; }
        public Guid AdGroupId { get; set; }
        public string? Name { get; set; }
        public Guid? TenantId { get; set; }
        public int RoleId { get; set; }
        public int? SysRoleId { get; set; }
    }
}
