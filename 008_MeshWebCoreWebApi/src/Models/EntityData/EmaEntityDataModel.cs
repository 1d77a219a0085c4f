/*
 * Entity Framework 6 context over the EMA database. The parameterless constructor takes its
 * connection string from DBCore.GetDbConnectionString(), and each DbSet exposes one entity table.
 * OnModelCreating adjusts column mappings that the attributes on the entity classes do not
 * express. Entities loaded through one instance are tracked only by that instance.
 */
using MeshServersCommon;
using System.Data.Entity;

namespace MeshWebCore.WebApi.Models.EntityData
{
    public partial class EmaEntityDataModel : DbContext
    {
        public EmaEntityDataModel() : base(DBCore.GetDbConnectionString())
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
        /// The suppression covers the literal false passed to WillCascadeOnDelete below.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S1125:Boolean literals should not be redundant",
             Justification = "Required by EF Framework")]
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // IsUnicode(false) maps the string to a non-Unicode column, so characters outside the
            // database code page are not kept; ArgExtra and the IntelAmtSetup text columns below
            // are mapped the same way.
            modelBuilder.Entity<MeshAgent>()
                .Property(e => e.Key)
                .IsUnicode(false);

            // IsFixedLength makes the column fixed-width. A byte array capped at 32 becomes
            // binary(32), and a string such as ComputerName with length 128 becomes a fixed char
            // column, so shorter values are padded to the declared length.
            modelBuilder.Entity<Mesh>()
                .Property(e => e.MeshID)
                .IsFixedLength();

            modelBuilder.Entity<Node>()
                .Property(e => e.NodeID)
                .IsFixedLength();

            modelBuilder.Entity<Node>()
                .Property(e => e.MeshID)
                .IsFixedLength();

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

            modelBuilder.Entity<ServerEvent>()
                .Property(e => e.ArgExtra)
                .IsUnicode(false);

            // Each Group needs exactly one Role, and cascade delete is off, so the foreign key
            // refuses to delete a Role that still has Groups instead of removing those Groups.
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
