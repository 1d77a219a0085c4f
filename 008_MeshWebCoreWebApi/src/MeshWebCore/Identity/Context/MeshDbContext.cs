/*
 * Entity Framework context for ASP.NET Identity tables keyed by Guid, using the project's own
 * user, role, login, user-role and claim entities; Create is a factory that just calls the
 * constructor.
 */
using System;
using System.Data.Entity;
using MeshWebCore.Identity.Models;
using Microsoft.AspNet.Identity.EntityFramework;

namespace MeshWebCore.Identity.Context
{
    public class MeshDbContext : IdentityDbContext<MeshIdentityUser ,
               MeshIdentityRole ,Guid,
               MeshIdentityUserLogin, MeshIdentityUserRole,
               MeshIdentityUserClaim>
    {
        public MeshDbContext(string databaseConnection)
                : base(databaseConnection)
        {

        }
        public static MeshDbContext Create(string databaseConnection)
        {
            return new MeshDbContext(databaseConnection);
        }
    }
}
