/*
 * Maps the mesh, node, agent, event, setup and security tables onto an Entity Framework DbContext.
 * Each instance reads its connection string from MeshServersCommon.DBCore when it is constructed.
 * Entity classes set key, length and column-type facets through attributes, and OnModelCreating
 * adds the facets that those attributes leave out. Callers query and save through the nine DbSet
 * properties.
 */
namespace MeshWebCore.WebApi.V12.Models.EntityData
{
    using System;
    using System.Data.Entity;

    public class EmaEntityDataModel : DbContext
    {
        /// <summary>
        /// A new connection string is fetched each time a context is built, so a changed setting
        /// takes effect on the next context.
        /// </summary>
        public EmaEntityDataModel()
            : base(MeshServersCommon.DBCore.GetDbConnectionString())
        {
        }

        public virtual DbSet<MeshAgent> MeshAgents { get; set; }
        public virtual DbSet<Mesh> Meshs { get; set; }
        public virtual DbSet<Node> Nodes { get; set; }
        public virtual DbSet<ServerEvent> ServerEvents { get; set; }
        public virtual DbSet<Group> Groups { get; set; }
        public virtual DbSet<Role> Roles { get; set; }
        public virtual DbSet<Tenant> Tenants { get; set; }
        public virtual DbSet<User> Users { get; set; }
        public virtual DbSet<IntelAmtSetup> IntelAmtSetups { get; set; }

        /// <summary>
        /// These fluent calls add to the attribute lengths on the entities. IsFixedLength on a
        /// byte[] with MaxLength(32) gives binary(32) instead of varbinary. On a string with
        /// StringLength it gives nchar(n). IsUnicode(false) turns a string column into varchar.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<MeshAgent>()
                .Property(e => e.Key)
                .IsUnicode(false);

            // Mesh.MeshID, Node.NodeID, Node.MeshID, ServerEvent.ArgumentId and
            // IntelAmtSetup.NodeID all become binary(32), so values of the same width can be
            // compared across tables.
            modelBuilder.Entity<Mesh>()
                .Property(e => e.MeshID)
                .IsFixedLength();

            modelBuilder.Entity<Node>()
                .Property(e => e.NodeID)
                .IsFixedLength();

            modelBuilder.Entity<Node>()
                .Property(e => e.MeshID)
                .IsFixedLength();

            // With StringLength(128) this becomes nchar(128). SQL Server pads shorter values with
            // trailing spaces, so "PC1" is read back as "PC1" followed by 125 spaces.
            modelBuilder.Entity<Node>()
                .Property(e => e.ComputerName)
                .IsFixedLength();

            modelBuilder.Entity<Node>()
                .Property(e => e.ComputerDescription)
                .IsFixedLength();

            modelBuilder.Entity<Node>()
                .Property(e => e.Proxy)
                .IsFixedLength();

            modelBuilder.Entity<Node>()
                .Property(e => e.Hostname)
                .IsFixedLength();

            modelBuilder.Entity<Node>()
                .Property(e => e.TimeZone)
                .IsFixedLength();

            modelBuilder.Entity<ServerEvent>()
                .Property(e => e.ArgumentId)
                .IsFixedLength();

            // ArgExtra has no length, so it becomes varchar(max).
            modelBuilder.Entity<ServerEvent>()
                .Property(e => e.ArgExtra)
                .IsUnicode(false);

            // A Group needs a non-null Role, and deleting a Role does not delete its Groups.
            // Deleting a Role that still has Groups fails in the database unless those Groups are
            // removed or moved first.
            modelBuilder.Entity<Role>()
                .HasMany(e => e.Groups)
                .WithRequired(e => e.Role)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<IntelAmtSetup>()
                .Property(e => e.NodeID)
                .IsFixedLength();

            modelBuilder.Entity<IntelAmtSetup>()
                .Property(e => e.PID)
                .IsFixedLength();

            modelBuilder.Entity<IntelAmtSetup>()
                .Property(e => e.Profile)
                .IsUnicode(false);

            modelBuilder.Entity<IntelAmtSetup>()
                .Property(e => e.LastHelloAddress)
                .IsUnicode(false);

            modelBuilder.Entity<IntelAmtSetup>()
                .Property(e => e.Extra)
                .IsUnicode(false);
        }
    }
}
