using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MeshWebCore.WebApi.Models.EntityData
{
	/// <summary>
	/// Entity For the Node object in the local database
	/// </summary>
	public class Node
	{
		/// <summary>
		/// AMT UUID of the machine running Intel Management Engine
		/// </summary>
		[MaxLength(32)]
		public byte[] NodeID { get; set; }

		/// <summary>
		/// Unique ID of the NodeDataModel object in the local database
		/// </summary>
		public int NodeSerial { get; set; }

		/// <summary>
		/// Mesh ID, Usually same as NodeID for user machines
		/// </summary>
		[MaxLength(32)]
		public byte[] MeshID { get; set; }

		/// <summary>
		/// Used to identify if the Mesh ID has changed to the Linked Mesh Database
		/// This will contain the Serial number of the device it is linked to
		/// </summary>
		public int MeshSerial { get; set; }

		/// <summary>
		/// Never Used
		/// </summary>
		public DateTime? LastUpdate { get; set; }

		/// <summary>
		/// Never Used (NULL)
		/// </summary>
		public byte[] NodeData { get; set; }

		/// <summary>
		/// ComputerName
		/// </summary>
		[StringLength(128)]
		public string ComputerName { get; set; }

		/// <summary>
		/// ComputerDescription
		/// </summary>
		[StringLength(256)]
		public string ComputerDescription { get; set; }

		/// <summary>
		/// Device platform (1-Windows, 2-Linux, 3-Undefined)
		/// </summary>
		public short? PlatformType { get; set; }

		/// <summary>
		/// Time that the local endpoint's Node Object was updated
		/// </summary>
		public DateTime? UpdateTime { get; set; }

		/// <summary>
		/// Version number of the Mesh Agent
		/// </summary>
		public int? AgentVersion { get; set; }

		/// <summary>
		/// 0-Windows standalone core
		/// 1-Windows service core
		/// 2-Linux console core
		/// 3-Linux Daemon core
		/// 4-Android stacked core
		/// 4 to 10000 Reserved for Mesh Agent core
		/// 10000 to 20000 - Intel Meshcore
		/// 20001 - Android Mesh Agent
		/// </summary>
		public int? AgentIdentifier { get; set; }

		/// <summary>
		/// Never Used (NULL)
		/// </summary>
		public byte[] PullData { get; set; }

		/// <summary>
		/// Never Used (NULL)
		/// </summary>
		public int? PullDataSerial { get; set; }

		/// <summary>
		/// Never Used (NULL)
		/// </summary>
		public DateTime? PullUpdateTime { get; set; }

		/// <summary>
		/// Unlike the other byte arrays in this entity, this one has no length attribute, so the
		/// mapping puts no size limit on it.
		/// </summary>
		public byte[] ManagementData { get; set; }

		/// <summary>
		/// Agent Status (-1 Offline, 1 Online, 2, Online & ?Control?)
		/// </summary>
		public int? PowerState { get; set; }

		/// <summary>
		/// Time when PowerState increased in value. (Goal was to know when they were last online, but in cases where it goes from 2=>1, time is not updated, and vice-versa)
		/// </summary>
		public DateTime? PowerStateUpdate { get; set; }

		/// <summary>
		/// A char in an integer incrememnted. On the server, this was going to be used to ensure the node data was accurate since it had a datetime count from 0,
		/// </summary>
		[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
		public int NodeIdentity { get; set; }

		/// <summary>
		/// Address of the Proxy Server that the Machine Uses
		/// </summary>
		[StringLength(256)]
		public string Proxy { get; set; }

		/// <summary>
		/// Hostname
		/// </summary>
		[StringLength(128)]
		public string Hostname { get; set; }

		/// <summary>
		/// Timezone of the Node
		/// </summary>
		[StringLength(20)]
		public string TimeZone { get; set; }
	}
}
