/*
 * Captures the name and authentication type of the user behind the current ASP.NET request into a
 * simple data object.
 */
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Repositories;
using MeshWebCore.Identity;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models.Repositories;

using MeshWebCore.WebApi.PermissionsValidators;
using MeshWebCore.WebApi.UserRoleWrappers;
using System.Data.Entity;
using System.Security.Cryptography.X509Certificates;
using System.Web;

namespace MeshWebCore.WebApi.V13
{
    public class CurrentIdentityInfo : ICurrentIdentityHelper
    {
        public string authMode;
        public string name;

        /// <summary>
        /// Builds a fresh instance rather than filling this one. It reads HttpContext.Current, so
        /// it must run while a request is being handled.
        /// </summary>
        public CurrentIdentityInfo GetCurrentIdentityInfo()
        {
            return new CurrentIdentityInfo
            {
                name = HttpContext.Current.User.Identity.Name,
                authMode = HttpContext.Current.User.Identity.AuthenticationType
            };
        }

    }
}
