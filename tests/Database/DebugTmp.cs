using System; using Xunit; using Xunit.Abstractions;
namespace Backend.Tests.Database {
[Collection(StandInDatabaseCollection.Name)]
public class DebugTmp { private readonly ITestOutputHelper o; public DebugTmp(ITestOutputHelper o) { this.o = o; }
 [Fact] public void Dbg() {
  try { o.WriteLine("unique " + new MeshWebCore.WebApi.Models.Repositories.TenantsRepository().CheckIfTenantNameIsUnique("X")); } catch (Exception e) { o.WriteLine(e.ToString()); }
  new global::MeshServersCommon.code.DB.Repositories.UserRepository().SetupUserForAzureRootAccount("root@example.com", "Root-Passw0rd!");
  var id = new global::MeshServersCommon.code.DB.Wrappers.MeshDatabaseWrapper().GetRootGlobalAdmin(); o.WriteLine("admin " + id);
  try { var ci = new MeshWebCore.WebApi.Helpers.CallerInfoHelper().GetCallerUserInfo((System.Security.Principal.IIdentity)new System.Security.Claims.ClaimsIdentity(new[] { new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.NameIdentifier, id.ToString()) }, "B")); o.WriteLine("caller " + ci?.userName + " " + ci?.role); } catch (Exception e) { o.WriteLine(e.ToString()); }
  try { var ident = new System.Security.Claims.ClaimsIdentity(new[] { new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.NameIdentifier, id.ToString()) }, "Bearer");
   var t = new MeshWebCore.WebApi.Models.Repositories.TenantsRepository().Post(new System.Net.Http.HttpRequestMessage(), new MeshWebCore.WebApi.Models.Tenant { Name = "Acme", Description = "d" }, ident); o.WriteLine("post " + t?.TenantId); } catch (Exception e) { o.WriteLine(e.ToString()); }
 } } }
