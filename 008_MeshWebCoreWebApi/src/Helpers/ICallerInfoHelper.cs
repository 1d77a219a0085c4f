/*
 * Builds a CallerUserInfo from either a request identity or a user id.
 */
using System;
using System.Security.Principal;

namespace MeshWebCore.WebApi.Helpers
{
    public interface ICallerInfoHelper
    {
        CallerUserInfo GetCallerUserInfo(IIdentity callerIdentity);
        CallerUserInfo GetCallerUserInfo(Guid userId);
    }
}
