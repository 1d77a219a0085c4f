/*
 * Declares building a ClaimsIdentity for a request's HttpContext from either a user name or a user
 * Guid. It also declares resolving a name plus an AuthType to that Guid.
 */
using MeshServersCommon.code.ServerSettings;
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IClaimsIdentityCreator
    {
        Task<ClaimsIdentity> Create(HttpContext context, string userName);
        Task<ClaimsIdentity> Create(HttpContext context, Guid userId);
        Guid GetUserId(string userName, AuthType authType);
    }
}
