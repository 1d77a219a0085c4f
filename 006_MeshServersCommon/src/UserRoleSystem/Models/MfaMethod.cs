/*
 * Second-factor options: None is 0 and therefore the default, Totp is 1.
 */
namespace MeshServersCommon.UserRoleSystem.Models
{
    public enum MfaMethod
    {
        None,
        Totp
    }
}
