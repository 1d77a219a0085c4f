using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace MeshServersCommon.code.BlastMessage
{
	/// <summary>
	/// Class UsbrStartData.
	/// </summary>
	[Serializable()]
	public class UsbrStartData
	{
		/// <summary>
		/// Gets or sets the USBR session unique id.
		/// </summary>
		/// <value>The session unique id.</value>
		public Guid UsbrSessionId { get; set; }

		/// <summary>
		/// Gets or sets the endpoint unique id.
		/// </summary>
		/// <value>The endpoint unique id.</value>
		public byte[] EndpointId { get; set; }

		/// <summary>
		/// Gets or sets the user unique id.
		/// </summary>
		/// <value>The user unique id.</value>
		public Guid UserId { get; set; }

		/// <summary>
		/// Gets or sets the USBR-iso image id.
		/// </summary>
		/// <value>The USBR-iso image id.</value>
		public int UsbrImageIsoId { get; set; }

		/// <summary>
		/// Gets or sets the USBR-img image id.
		/// </summary>
		/// <value>The USBR-img image id.</value>
		public int UsbrImageImgId { get; set; }

		/// <summary>
		/// Gets or sets the start mode.
		/// </summary>
		/// <value>The start mode.</value>
		public short StartMode { get; set; }

		/// <summary>
		/// Handles the received start USBR message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <returns>UsbrStartData.</returns>
		public static UsbrStartData HandleReceivedStartUsbrMessage(byte[] message)
		{
			// There is no null check here, unlike the start OCR handler. A null message throws at
			// message.Length.
			using (var ms = new MemoryStream())
			{
				// The binder allows UsbrStartData, Guid and DateTime. The byte[] EndpointId field
				// is written inline as a primitive array, so it is never passed to the binder.
				var bf = new BinaryFormatter { Binder = new BlastMessageBinder<UsbrStartData>() };

				ms.Write(message, 0, message.Length);
				ms.Seek(0, SeekOrigin.Begin);

				// A malformed or truncated stream throws SerializationException. The caller has to
				// handle it.
				return (UsbrStartData)bf.Deserialize(ms);
			}
		}
	}
}
