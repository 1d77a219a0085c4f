using System;

namespace MeshWebCore.WebApi
{
    /// <summary>
    /// An ISO image that the database lists but that is not in the USB redirection directory.
    /// </summary>
    [Serializable]
    public class IsoNotFoundOnFileSystemException : Exception
    {
        public IsoNotFoundOnFileSystemException(string message) : base(message)
        {
        }

        protected IsoNotFoundOnFileSystemException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
