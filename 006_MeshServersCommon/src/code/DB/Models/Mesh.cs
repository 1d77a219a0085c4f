using MeshInterface;
using System;
using System.Data;

/// <summary>
/// The DB model namespace.
/// </summary>
namespace MeshServersCommon.code.DB.Models
{
	/// <summary>
	/// Class Mesh.
	/// </summary>
	/// <seealso cref="IDbEntityMapper" />
	public class Mesh : IDbEntityMapper
	{
		/// <summary>
		/// The mesh name.
		/// </summary>
		public string Name;
		
		/// <summary>
		/// Gets or sets the user access rights.
		/// </summary>
		/// <value>The user access rights.</value>
		public int AccessRights { get; set; }

		/// <summary>
		/// The mesh id.
		/// </summary>
		public string Id;
		
		/// <summary>
		/// The allowed action.
		/// </summary>
		public int WebRole;
		
		/// <summary>
		/// The node count.
		/// </summary>
		public int DeviceCount;

		/// <summary>
		/// Slave data row to object mapping method.
		/// </summary>
		/// <param name="row">Source DataRow</param>
		/// <exception cref="DbEntityMappingException">
		/// </exception>
		public void PerformCustomMapping(DataRow row)
		{
			// Only the columns' presence is checked. A DBNull MeshId or Name throws
			// InvalidCastException, not DbEntityMappingException.
			if (row.Table.Columns.Contains("MeshId"))
				this.Id = MeshUtils.BytesToHex((byte[])row["MeshId"]);
			else
				throw new DbEntityMappingException("Missing or invalid MeshId value");

			if (row.Table.Columns.Contains("Name"))
				this.Name = (string)row["Name"];
			else
				throw new DbEntityMappingException("Missing or invalid Name value");

			// A DataRow cell is never null, because database nulls come back as DBNull. A DBNull
			// NodeCount turns into an empty string, so int.Parse throws FormatException.
			if (row.Table.Columns.Contains("NodeCount") && row["NodeCount"] != null)
				this.DeviceCount = int.Parse(row["NodeCount"].ToString());
			else
				throw new DbEntityMappingException("Missing or invalid NodeCount value");

			// AllowedAction is optional. When it is absent, WebRole stays 0.
			if (row.Table.Columns.Contains("AllowedAction") && row["AllowedAction"] != null)
				this.WebRole = int.Parse(row["AllowedAction"].ToString());

			//Old stored procedures does not have AccessRights column
			if (row.Table.Columns.Contains("AccessRights") && row["AccessRights"] != null)
				this.AccessRights = int.Parse(row["AccessRights"].ToString());
		}
	}

	/// <summary>
	/// Class MeshModel.
	/// </summary>
	/// <seealso cref="IDbEntityMapper" />
	public class MeshModel : IDbEntityMapper
	{
		/// <summary>
		/// Gets or sets the mesh unique id.
		/// </summary>
		/// <value>The mesh unique id.</value>
		public byte[] MeshId { get; set; }

		/// <summary>
		/// Gets or sets the mesh serial number.
		/// </summary>
		/// <value>The mesh serial number.</value>
		public int MeshSerial { get; set; }

		/// <summary>
		/// Gets or sets the last update time of the mesh entry.
		/// </summary>
		/// <value>The last update time of the mesh entry.</value>
		public DateTime? LastUpdate { get; set; }

		/// <summary>
		/// Gets or sets the mesh optional data bytes array.
		/// </summary>
		/// <value>The mesh optional data bytes array.</value>
		public byte[] MeshData { get; set; }

		/// <summary>
		/// Gets or sets the name of the mesh.
		/// </summary>
		/// <value>The name of the mesh.</value>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the mesh description.
		/// </summary>
		/// <value>The mesh description.</value>
		public string Description { get; set; }

		/// <summary>
		/// Gets or sets the mesh version.
		/// </summary>
		/// <value>The mesh version.</value>
		public int? Version { get; set; }

		/// <summary>
		/// Gets or sets the last update time.
		/// </summary>
		/// <value>The last update time.</value>
		public DateTime? UpdateTime { get; set; }

		/// <summary>
		/// Gets or sets the mesh identity.
		/// </summary>
		/// <value>The mesh identity.</value>
		public int MeshIdentity { get; set; }

		/// <summary>
		/// Gets or sets the tenant unique id.
		/// </summary>
		/// <value>The tenant unique id</value>
		public Guid? TenantId { get; set; }

		/// <summary>
		/// Slave data row to object mapping method.
		/// </summary>
		/// <param name="row">Source DataRow.</param>
		/// <exception cref="DbEntityMappingException">
		/// </exception>
		public void PerformCustomMapping(DataRow row)
		{
			// Every column is required. A missing one throws DbEntityMappingException, even for
			// the nullable ones.
			if (row.Table.Columns.Contains("MeshID"))
				this.MeshId = (byte[])row["MeshID"];
			else
				throw new DbEntityMappingException("Missing or invalid MeshID value");

			// MeshSerial and MeshIdentity are cast directly, so a DBNull value throws
			// InvalidCastException.
			if (row.Table.Columns.Contains("MeshSerial"))
				this.MeshSerial = (int)row["MeshSerial"];
			else
				throw new DbEntityMappingException("Missing or invalid MeshSerial value");

			// The nullable columns map DBNull to null instead of throwing.
			if (row.Table.Columns.Contains("LastUpdate"))
				this.LastUpdate = row.IsNull("LastUpdate") ? default(DateTime?) : (DateTime?)row["LastUpdate"];
			else
				throw new DbEntityMappingException("Missing or invalid LastUpdate value");

			if (row.Table.Columns.Contains("MeshData"))
				this.MeshData = row.IsNull("MeshData") ? null : (byte[])row["MeshData"];
			else
				throw new DbEntityMappingException("Missing or invalid MeshData value");

			if (row.Table.Columns.Contains("Name"))
				this.Name = row.IsNull("Name") ? null : (string)row["Name"];
			else
				throw new DbEntityMappingException("Missing or invalid Name value");

			if (row.Table.Columns.Contains("Description"))
				this.Description = row.IsNull("Description") ? null : (string)row["Description"];
			else
				throw new DbEntityMappingException("Missing or invalid Description value");

			if (row.Table.Columns.Contains("Version"))
				this.Version = row.IsNull("Version") ? default(int?) : (int?)row["Version"];
			else
				throw new DbEntityMappingException("Missing or invalid Version value");

			if (row.Table.Columns.Contains("UpdateTime"))
				this.UpdateTime = row.IsNull("UpdateTime") ? default(DateTime?) : (DateTime?)row["UpdateTime"];
			else
				throw new DbEntityMappingException("Missing or invalid UpdateTime value");

			if (row.Table.Columns.Contains("MeshIdentity"))
				this.MeshIdentity = (int)row["MeshIdentity"];
			else
				throw new DbEntityMappingException("Missing or invalid MeshIdentity value");

			if (row.Table.Columns.Contains("TenantId"))
				this.TenantId = row.IsNull("TenantId") ? default(Guid?) : (Guid?)row["TenantId"];
			else
				throw new DbEntityMappingException("Missing or invalid TenantId value");
		}
	}

	/// <summary>
	/// Class MeshRights.
	/// </summary>
	public class MeshRights
	{
		/// <summary>
		/// Gets or sets the group id.
		/// </summary>
		/// <value>The group id.</value>
		public int GroupId { get; set; }

		/// <summary>
		/// Gets or sets the mesh id.
		/// </summary>
		/// <value>The mesh id.</value>
		public byte[] MeshId { get; set; }

		/// <summary>
		/// Gets or sets the created on timestamp.
		/// </summary>
		/// <value>The created on timestamp.</value>
		public DateTime CreatedOn { get; set; }

		/// <summary>
		/// Gets or sets the created by.
		/// </summary>
		/// <value>The created by.</value>
		public Guid CreatedBy { get; set; }

		/// <summary>
		/// Gets or sets the modified timestamp.
		/// </summary>
		/// <value>The modified timestamp.</value>
		public DateTime? Modified { get; set; }

		/// <summary>
		/// Gets or sets the modified by.
		/// </summary>
		/// <value>The modified by.</value>
		public Guid? ModifiedBy { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="MeshRights"/> is valid.
		/// </summary>
		/// <value><c>true</c> if valid; otherwise, <c>false</c>.</value>
		public bool Valid { get; set; }
	}

	/// <summary>
	/// Class UserMesh.
	/// </summary>
	/// <seealso cref="IDbEntityMapper" />
	public class UserMesh : IDbEntityMapper
	{
		/// <summary>
		/// The mesh id.
		/// </summary>
		public byte[] MeshId;
		
		/// <summary>
		/// The mesh name.
		/// </summary>
		public string Name;
		
		/// <summary>
		/// The mesh node count.
		/// </summary>
		public long NodeCount;
		
		/// <summary>
		/// The allowed action name.
		/// </summary>
		public int AllowedAction;

		/// <summary>
		/// Slave data row to object mapping method.
		/// </summary>
		/// <param name="row">Source DataRow.</param>
		/// <exception cref="DbEntityMappingException">
		/// </exception>
		public void PerformCustomMapping(DataRow row)
		{
			// Unlike Mesh, this class keeps MeshId as raw bytes and requires AllowedAction.
			if (row.Table.Columns.Contains("MeshId"))
				this.MeshId = (byte[])row["MeshId"];
			else
				throw new DbEntityMappingException("Missing or invalid MeshId value");

			if (row.Table.Columns.Contains("Name"))
				this.Name = (string)row["Name"];
			else
				throw new DbEntityMappingException("Missing or invalid Name value");

			// The cell is never null, so a DBNull NodeCount reaches long.Parse as an empty string
			// and throws FormatException.
			if (row.Table.Columns.Contains("NodeCount") && row["NodeCount"] != null)
				this.NodeCount = long.Parse(row["NodeCount"].ToString());
			else
				throw new DbEntityMappingException("Missing or invalid NodeCount value");

			if (row.Table.Columns.Contains("AllowedAction") && row["AllowedAction"] != null)
				this.AllowedAction = int.Parse(row["AllowedAction"].ToString());
			else
				throw new DbEntityMappingException("Missing or invalid AllowedAction value");
		}
	}
}
