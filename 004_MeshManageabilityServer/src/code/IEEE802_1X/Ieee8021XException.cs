/*
 * Exception raised by the 802.1X manager when a firmware call returns a failing status or a
 * required result is missing. The protected constructor supports serialization.
 */
using System;
using System.Runtime.Serialization;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    [Serializable]
    public class Ieee8021XException : Exception
    {
        public Ieee8021XException()
        {
        }

        public Ieee8021XException(string message) : base(message)
        {
        }

        public Ieee8021XException(string message, Exception inner) : base(message, inner)
        {
        }

        protected Ieee8021XException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
