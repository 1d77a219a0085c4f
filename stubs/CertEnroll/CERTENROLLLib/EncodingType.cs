// Stand-in for CERTENROLLLib.EncodingType (Windows certificate enrolment COM).
namespace CERTENROLLLib
{
    /// <summary>How encoded data is given and returned as a string.</summary>
    public enum EncodingType
    {
        /// <summary>Base64 of the DER bytes, without header lines.</summary>
        XCN_CRYPT_STRING_BASE64 = 1,
    }
}
