/*
 * Exception type with the standard constructors, including the protected serialization constructor
 * that lets the Serializable type be rebuilt from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace ManageabilityStack.WSMAN.Framework
{
    [Serializable()]
    public class AmtTlsCertValidationException : System.Exception
    {
        public AmtTlsCertValidationException() : base() { }
        public AmtTlsCertValidationException(string message) : base(message) { }

        protected AmtTlsCertValidationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
