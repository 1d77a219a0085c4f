using System;
using System.Runtime.Serialization;

namespace MeshServersCommon.code.BlastMessage
{
	/// <summary>
	/// Restricts deserialization of a blast message, or of a message-bus signal, to the expected type and its member types.
	/// </summary>
	/// <typeparam name="T">The expected message type.</typeparam>
	internal sealed class BlastMessageBinder<T> : SerializationBinder
	{
		/// <summary>
		/// Only T, Guid and DateTime can be bound. Any other type named in the stream, nested ones
		/// included, throws SerializationException before an object of it is created.
		/// </summary>
		public override Type BindToType(string assemblyName, string typeName)
		{
			if (typeName == typeof(T).FullName)
				return typeof(T);
			if (typeName == typeof(Guid).FullName)
				return typeof(Guid);
			if (typeName == typeof(DateTime).FullName)
				return typeof(DateTime);

			throw new SerializationException("Unexpected type in message: " + typeName);
		}
	}
}
