/*
 * Exception that SecretPolicyGetter throws when security settings cannot be loaded. It offers the
 * standard constructor set, including the protected serialization constructor that [Serializable]
 * needs.
 */
using System;
using System.Runtime.Serialization;

namespace MeshServersCommon.code.SecretPolicy
{
    [Serializable]
    public class SecretPolicyException : Exception
    {
        public SecretPolicyException()
        {
        }

        public SecretPolicyException(string message)
            : base(message)
        {
        }

        public SecretPolicyException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected SecretPolicyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
