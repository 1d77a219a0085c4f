using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace MeshServersCommon.code.BlastMessage
{
	/// <summary>
	/// Class OcrStartData.
	/// </summary>
	[Serializable()]
	public class OcrStartData
	{
		/// <summary>
		/// Gets or sets the boot option.
		/// </summary>
		/// <value>The boot option.</value>
		public string BootOption { get; set; }

		/// <summary>
		/// Gets or sets the one-time password.
		/// </summary>
		/// <value>The one-time password.</value>
		public string Otp { get; set; }

		/// <summary>
		/// Gets or sets the timestamp.
		/// </summary>
		/// <value>The timestamp.</value>
		public DateTime Timestamp { get; set; }

		/// <summary>
		/// Gets or sets the tenant unique identifier.
		/// </summary>
		/// <value>The tenant unique identifier.</value>
		public Guid TenantId { get; set; }

		/// <summary>
		/// Handles the received start OCR message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <returns>OcrStartData.</returns>
		public static OcrStartData HandleReceivedStartOcrMessage(byte[] message)
		{
			// A null message gives a null result. An empty or malformed one makes Deserialize
			// throw.
			if (message == null)
				return null;

			using (var ms = new MemoryStream())
			{
				// The binder limits the stream to OcrStartData and the Guid and DateTime types of
				// its members.
				var bf = new BinaryFormatter { Binder = new BlastMessageBinder<OcrStartData>() };

				ms.Write(message, 0, message.Length);
				ms.Seek(0, SeekOrigin.Begin);

				// Throws InvalidCastException if the root object is not OcrStartData.
				return (OcrStartData)bf.Deserialize(ms);
			}
		}
	}
}
