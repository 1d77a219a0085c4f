// Stand-in for CERTENROLLLib.IX509CertificateRequest (Windows certificate enrolment COM).
namespace CERTENROLLLib
{
    /// <summary>Any certificate request; a PKCS#10 request is one.</summary>
    public interface IX509CertificateRequest
    {
    }
}
