using System;
using System.Net;
using System.Runtime.Serialization;

namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// A WS-Management request that failed: the service returned a fault (WSManFault), or the
    /// HTTP exchange failed (InnerException).
    /// </summary>
    [Serializable]
    public class WSManException : Exception
    {
        public WSManException(Fault fault)
            : base(GetMessage(fault))
        {
            WSManFault = fault;
        }

        public WSManException(WebException exception)
            : base(exception == null ? "WS-Management request failed" : exception.Message, exception)
        {
        }

        protected WSManException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// The fault the service returned; null when the request failed before a reply.
        /// </summary>
        public Fault WSManFault { get; private set; }

        private static string GetMessage(Fault fault)
        {
            if (fault == null)
            {
                return "WS-Management fault";
            }
            string code = fault.Code != null && fault.Code.Subcode != null ? fault.Code.Subcode.Value : null;
            string reason = fault.Reason != null ? fault.Reason.Text : null;
            return "WS-Management fault " + code + ": " + reason;
        }
    }
}
