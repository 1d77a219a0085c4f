using System;

namespace MeshServersCommon.code.DB.Models
{
	/// <summary>
	/// Class EndpointConnectInfo.
	/// </summary>
	public class EndpointConnectInfo
	{
		/// <summary>
		/// Gets or sets the unique id of the endpoint.
		/// </summary>
		/// <value>The unique id of the endpoint.</value>
		public byte[] NodeId { get; set; }

		/// <summary>
		/// Gets or sets the endpoint domain realm name.
		/// </summary>
		/// <value>The endpoint domain realm name.</value>
		public string Realm { get; set; }

		/// <summary>
		/// Gets or sets the endpoint certificate hash string.
		/// </summary>
		/// <value>The endpoint certificate hash string.</value>
		public string CertHash { get; set; }

		/// <summary>
		/// Gets or sets the endpoint ROM CA hash bytes array.
		/// </summary>
		/// <value>The endpoint ROM CA hash bytes array.</value>
		public byte[] RomCaHash { get; set; }
	}

	/// <summary>
	/// Class EndpointIds.
	/// </summary>
	public class EndpointIds
	{
		/// <summary>
		/// Gets or sets the unique id of the endpoind.
		/// </summary>
		/// <value>The id of the endpoind.</value>
		public byte[] NodeId { get; set; }

		/// <summary>
		/// Gets or sets the endpoint unique hardware id.
		/// </summary>
		/// <value>The endpoint unique hardware id.</value>
		public Guid? Hwid { get; set; }

		/// <summary>
		/// Gets or sets last time this entry was updated.
		/// </summary>
		/// <value>Last time this entry was updated.</value>
		public DateTime LastUpdate { get; set; }
	}

	/// <summary>
	/// Class PreviouslyProvisionedEndpoint.
	/// </summary>
	public class PreviouslyProvisionedEndpoint
	{
		/// <summary>
		/// Gets or sets the endpoint unique id.
		/// </summary>
		/// <value>The endpoint unique id.</value>
		public byte[] EndpointId { get; set; }

		/// <summary>
		/// Gets or sets last time this endpoint was set up by MEBx.
		/// </summary>
		/// <value>Last time this endpoint was set up by MEBx.</value>
		public DateTime LastSetup { get; set; }
	}

	/// <summary>
	/// Class UsbrSession.
	/// </summary>
	public class UsbrSession
	{
		/// <summary>
		/// Gets or sets the USBR session id.
		/// </summary>
		/// <value>The USBR session id.</value>
		public Guid UsbrSessionId { get; set; }

		/// <summary>
		/// Gets or sets the STARTED timestamp of USBR session.
		/// </summary>
		/// <value>The STARTED timestamp of USBR session.</value>
		public DateTime? StartTime { get; set; }

		/// <summary>
		/// Gets or sets the last update timestamp of the USBR Session.
		/// </summary>
		/// <value>The last update timestamp of the USBR Session.</value>
		public DateTime LastUpdate { get; set; }

		/// <summary>
		/// Gets or sets the state of the session.
		/// </summary>
		/// <value>The state of the session.</value>
		public Globals.UsbrSessionState SessionState { get; set; }

		/// <summary>
		/// Gets or sets the last IMR result.
		/// </summary>
		/// <value>The last IMR result.</value>
		public string LastImrResult { get; set; }

		/// <summary>
		/// Gets or sets the endpoint unique id that uses this USBR session.
		/// </summary>
		/// <value>The endpoint unique id that uses this USBR session.</value>
		public byte[] EndpointId { get; set; }

		/// <summary>
		/// Gets or sets the audit user unique id.
		/// </summary>
		/// <value>The audit user unique id.</value>
		public Guid UserId { get; set; }

		/// <summary>
		/// Gets or sets the USB ISO-9660 image id.
		/// </summary>
		/// <value>The usb iso image id.</value>
		public int UsbrImageIdIso { get; set; }

		/// <summary>
		/// Gets or sets the USB image id.
		/// </summary>
		/// <value>The usb image id.</value>
		public int UsbrImageIdImg { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this USBR session is idle.
		/// </summary>
		/// <value><c>true</c> if this USBR session is idle; otherwise, <c>false</c>.</value>
		public bool IsIdle { get; set; }
	}
}
