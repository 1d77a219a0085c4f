// Stand-in for CERTENROLLLib.CObjectId (Windows certificate enrolment COM).
using System;
using Org.BouncyCastle.Asn1.Pkcs;

namespace CERTENROLLLib
{
    /// <summary>An object identifier, found from an algorithm name.</summary>
    public class CObjectId
    {
        public string Value { get; private set; }

        /// <summary>Knows the public key algorithm "RSA"; any other name throws ArgumentException.</summary>
        public void InitializeFromAlgorithmName(ObjectIdGroupId GroupId, ObjectIdPublicKeyFlags KeyFlags, AlgorithmFlags AlgFlags, string strAlgorithmName)
        {
            if (GroupId == ObjectIdGroupId.XCN_CRYPT_PUBKEY_ALG_OID_GROUP_ID && string.Equals(strAlgorithmName, "RSA", StringComparison.OrdinalIgnoreCase))
            {
                Value = PkcsObjectIdentifiers.RsaEncryption.Id;
                return;
            }
            throw new ArgumentException("Unknown algorithm name: " + strAlgorithmName, nameof(strAlgorithmName));
        }
    }
}
