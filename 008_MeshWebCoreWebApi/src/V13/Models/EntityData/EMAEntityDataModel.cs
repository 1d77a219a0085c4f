/*
 * An Entity Framework 6 context over the mesh database that exposes one DbSet per table and, in
 * OnModelCreating, sets column facets and one relationship that the default conventions would map
 * differently. Every query through these sets uses this mapping, so the facets set here have to
 * agree with the real schema.
 */
namespace MeshWebCore.WebApi.V13.Models.EntityData
{
    using MeshServersCommon;
    using System;
    using System.Data.Entity;
    using System.Data.Entity.ModelConfiguration.Conventions;
    
    public class EmaEntityDataModel : DbContext
    {
    	/// <summary>
    	/// Passing a connection string to the DbContext base makes EF build and own the connection
    	/// for the lifetime of this instance.
    	/// </summary>
    	public EmaEntityDataModel()
            : base(DBCore.GetDbConnectionString())
        {
        }
    
        /// <summary>
        /// The sets are virtual, so a derived context or a mock can override them.
        /// </summary>
        public virtual DbSet<MeshAgent> MeshAgents { get; set; }
        public virtual DbSet<Mesh> Meshs { get; set; }
        public virtual DbSet<Node> Nodes { get; set; }
        public virtual DbSet<ServerEvent> ServerEvents { get; set; }
        public virtual DbSet<Group> Groups { get; set; }
        public virtual DbSet<Role> Roles { get; set; }
        public virtual DbSet<Tenant> Tenants { get; set; }
        public virtual DbSet<User> Users { get; set; }
        public virtual DbSet<IntelAmtSetup> IntelAmtSetups { get; set; }
    
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // IsUnicode(false) maps the string to a non-Unicode column (varchar rather than
            // nvarchar in SQL Server), and EF also types query parameters for the column that way.
            modelBuilder.Entity<MeshAgent>()
                .Property(e => e.Key)
                .IsUnicode(false);
    
            // IsFixedLength marks a fixed-width column (char or nchar), so values read back can
            // carry trailing padding up to the column length.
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
    
            // Each Group requires a Role, but deleting a Role does not cascade to its Groups, so
            // the database refuses to delete a role that groups still reference until those groups
            // are moved or removed.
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
