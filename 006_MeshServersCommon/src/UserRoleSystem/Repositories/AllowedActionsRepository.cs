/*
 * Numbers allowable actions: None is 0, then Read, Create, Update and Delete are 1 to 4.
 */
namespace MeshServersCommon.UserRoleSystem.Repositories
{
    public class AllowedActionsRepository
    {
         public enum AllowedActionsEnum
         {
             None = 0,
             Read = 1,
             Create = 2,
             Update = 3,
             Delete = 4
         }
    }
}
