/*
 * Declares asynchronous creation of a ClaimsIdentity from the HTTP context and either a user name
 * or a user id, and a mapping from a user name to an id for a given AuthType.
 */
using MeshServersCommon.code.ServerSettings;
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IClaimsIdentityCreator
    {
        Task<ClaimsIdentity> Create(HttpContext context, string userName);
        Task<ClaimsIdentity> Create(HttpContext context, Guid userId);
        Guid GetUserId(string userName, AuthType authType);
    }
}
