/*
 * Checks asynchronously a domain-qualified user's AD group membership, returning an ErrorCode.
 */
using MeshServersCommon.code.Logging;
using System;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.Helpers
{
    public interface IAdGroupsAuthenticationHelper
    {
        Task<ErrorCode> CheckUserAndAdGroupMembership(string userNameWithDomain, HttpCallerInfo httpCallerInfo, DateTime execStartTime);
    }
}
