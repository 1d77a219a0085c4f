using System; using System.Linq; using System.Collections.Generic; using Xunit; using Xunit.Abstractions;
using MeshServersCommon.UserRoleSystem.Repositories; using Role = MeshServersCommon.UserRoleSystem.Models.Role;
namespace Backend.Tests.Database {
[Collection(StandInDatabaseCollection.Name)]
public class TmpTinyint { private readonly ITestOutputHelper o; public TmpTinyint(ITestOutputHelper o) { this.o = o; }
 [Fact] public void T() {
  var tenant = SecurityTests.AddTenant("Tenant T");
  var repository = new RolesRepository();
  Assert.True(repository.AddRoles(new List<Role> { new Role { Name = "R", Description = "", CreatedOn = DateTime.UtcNow, Valid = true, TenantId = tenant.TenantId, SysRoleId = 3 } }).Success);
  var roles = (List<Role>)repository.GetTenantRoles(tenant.TenantId).Result;
  o.WriteLine("repo " + roles.Count + " " + roles.Single().SysRoleId);
  using (var m = new MeshWebCore.WebApi.Models.EntityData.EmaEntityDataModel()) { m.Database.Log = x => o.WriteLine(x); o.WriteLine("all " + m.Roles.ToList().Count); var r = m.Roles.Where(x => x.TenantId == tenant.TenantId).ToList(); o.WriteLine("ef " + r.Count + " " + r.Single().Sys_role_id); }
 } } }
