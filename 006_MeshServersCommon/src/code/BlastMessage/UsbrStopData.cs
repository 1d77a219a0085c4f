using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace MeshServersCommon.code.BlastMessage
{
	/// <summary>
	/// Class UsbrStopData.
	/// </summary>
	[Serializable()]
	public class UsbrStopData
	{
		/// <summary>
		/// Gets or sets the USBR session unique id.
		/// </summary>
		/// <value>The session unique id.</value>
		public Guid UsbrSessionId { get; set; }

		/// <summary>
		/// Gets or sets the user unique id.
		/// </summary>
		/// <value>The user unique id.</value>
		public Guid UserId { get; set; }

		/// <summary>
		/// Handles the received stop USBR message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <returns>UsbrStopData.</returns>
		public static UsbrStopData HandleReceivedStopUsbrMessage(byte[] message)
    {
        // A null message throws here, because only the start OCR handler checks for null.
        using (var ms = new MemoryStream()) 
		{
            // The binder allows only UsbrStopData and its Guid fields, plus DateTime.
            var bf = new BinaryFormatter { Binder = new BlastMessageBinder<UsbrStopData>() };

            ms.Write(message, 0, message.Length);
            ms.Seek(0, SeekOrigin.Begin);

            return (UsbrStopData)bf.Deserialize(ms);
        }
    }
	}
}
