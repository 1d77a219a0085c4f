// Stand-in for CERTENROLLLib.CX509PublicKey (Windows certificate enrolment COM).
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace CERTENROLLLib
{
    /// <summary>A public key, kept as its subject public key info.</summary>
    public class CX509PublicKey : IX509PublicKey
    {
        internal SubjectPublicKeyInfo Info { get; private set; }

        /// <summary>Takes a whole DER subject public key info.</summary>
        public void InitializeFromEncodedPublicKeyInfo(string strEncodedPublicKeyInfo, EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64)
        {
            Info = SubjectPublicKeyInfo.GetInstance(Asn1Object.FromByteArray(Convert.FromBase64String(strEncodedPublicKeyInfo)));
        }

        /// <summary>Takes the key bytes of the algorithm, such as a DER RSA public key for RSA.</summary>
        public void Initialize(CObjectId pObjectId, string strEncodedKey, string strEncodedParameters, EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64)
        {
            Asn1Encodable parameters = string.IsNullOrEmpty(strEncodedParameters)
                ? (Asn1Encodable)DerNull.Instance
                : Asn1Object.FromByteArray(Convert.FromBase64String(strEncodedParameters));
            var algorithm = new AlgorithmIdentifier(new DerObjectIdentifier(pObjectId.Value), parameters);
            Info = new SubjectPublicKeyInfo(algorithm, Convert.FromBase64String(strEncodedKey));
        }
    }
}
