// Stand-in for CERTENROLLLib.CX509ExtensionAlternativeNames (Windows certificate enrolment COM).
using System.Linq;
using Org.BouncyCastle.Asn1.X509;

namespace CERTENROLLLib
{
    /// <summary>The subject alternative name extension.</summary>
    public class CX509ExtensionAlternativeNames : CX509Extension
    {
        public void InitializeEncode(CAlternativeNames pValue)
        {
            ObjectId = X509Extensions.SubjectAlternativeName;
            Critical = false;
            Value = new GeneralNames(pValue.Names.Select(n => n.Name).ToArray());
        }
    }
}
