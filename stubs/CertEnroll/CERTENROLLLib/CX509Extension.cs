// Stand-in for CERTENROLLLib.CX509Extension (Windows certificate enrolment COM).
using Org.BouncyCastle.Asn1;

namespace CERTENROLLLib
{
    /// <summary>A certificate extension: its identifier, whether it is critical, and its value.</summary>
    public class CX509Extension
    {
        internal DerObjectIdentifier ObjectId { get; set; }

        internal bool Critical { get; set; }

        internal Asn1Encodable Value { get; set; }
    }
}
