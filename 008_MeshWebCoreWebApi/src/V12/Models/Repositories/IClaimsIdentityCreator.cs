/*
 * Declares asynchronous ClaimsIdentity creation for a request from either a user name or a user
 * Guid, plus name-to-Guid resolution per AuthType.
 */
using MeshServersCommon.code;
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IClaimsIdentityCreator
    {
        Task<ClaimsIdentity> Create(HttpContext context, string userName);
        Task<ClaimsIdentity> Create(HttpContext context, Guid userId);
        Guid GetUserId(string userName, MeshServersCommon.code.ServerSettings.AuthType authType);
    }
}
