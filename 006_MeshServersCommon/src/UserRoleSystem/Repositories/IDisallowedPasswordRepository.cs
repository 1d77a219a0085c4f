/*
 * Checks a candidate password against a disallowed list and returns an OperationResult.
 */
using MeshServersCommon.code;

namespace MeshServersCommon.UserRoleSystem.Repositories
{
    public interface IDisallowedPasswordRepository
    {
        OperationResult GetDisallowedPassword(string password);
    }
}
