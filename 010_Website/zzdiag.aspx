<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.AspNet.Identity" %>
<%@ Import Namespace="MeshServersCommon.UserRoleSystem.Managers" %>
<%@ Import Namespace="MeshServersCommon.UserRoleSystem.Repositories" %>
<script runat="server">
void Page_Load(object s, EventArgs e) {
  Response.ContentType = "text/plain";
  var u = HttpContext.Current.User;
  Response.Write("user=" + (u == null ? "null" : (u.GetType() + " auth=" + u.Identity.AuthenticationType + " name=" + u.Identity.Name + " isauth=" + u.Identity.IsAuthenticated)) + "\n");
  try {
    var id = u.Identity.GetUserId();
    Response.Write("userid=" + id + "\n");
    var g = Guid.Parse(id);
    Response.Write("inrole=" + UserManager.IsUserInRole(g, null, new [] { RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator }) + "\n");
    var usr = UserManager.GetUserById(g);
    Response.Write("user=" + (usr == null ? "null" : usr.Name + " valid=" + usr.Valid + " tenant=" + usr.TenantId) + "\n");
    var role = UserManager.GetTenantRolesForUser(g);
    Response.Write("role=" + (role == null ? "null" : role.Name + " sys=" + role.SysRoleId) + "\n");
  } catch (Exception ex) { Response.Write(ex.ToString()); }
}
</script>
