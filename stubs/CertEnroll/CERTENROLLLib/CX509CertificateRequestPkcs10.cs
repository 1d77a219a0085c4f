// Stand-in for CERTENROLLLib.CX509CertificateRequestPkcs10 (Windows certificate enrolment COM).
// There is no Windows key store: a key made from a template stays in this object.
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CERTENROLLLib
{
    /// <summary>
    /// A PKCS#10 request. Made from a template it has its own new RSA key and is signed with it;
    /// made from a public key alone it cannot be signed, so Encode leaves the signature empty (a
    /// null-signed request, for the key's owner to sign).
    /// </summary>
    public class CX509CertificateRequestPkcs10 : IX509CertificateRequestPkcs10
    {
        private const int TemplateKeySize = 2048;
        /// <summary>Object identifier of the extension that names the certificate template.</summary>
        private const string TemplateNameOid = "1.3.6.1.4.1.311.20.2";

        private SubjectPublicKeyInfo _publicKey;
        private AsymmetricKeyParameter _privateKey;
        private string _templateName;
        private byte[] _rawData;

        public CX500DistinguishedName Subject { get; set; }

        public CX509Extensions X509Extensions { get; } = new CX509Extensions();

        public void InitializeFromTemplateName(X509CertificateEnrollmentContext Context, string strTemplateName)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), TemplateKeySize));
            AsymmetricCipherKeyPair keyPair = generator.GenerateKeyPair();
            _publicKey = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keyPair.Public);
            _privateKey = keyPair.Private;
            _templateName = strTemplateName;
        }

        public void InitializeFromPublicKey(X509CertificateEnrollmentContext Context, CX509PublicKey pPublicKey, string strTemplateName)
        {
            _publicKey = pPublicKey.Info;
            _privateKey = null;
            _templateName = strTemplateName;
        }

        /// <summary>This request has no outer request around it, so every level is itself.</summary>
        public IX509CertificateRequest GetInnerRequest(InnerRequestLevel Level)
        {
            return this;
        }

        public void Encode()
        {
            if (_publicKey == null) throw new InvalidOperationException("The request is not initialized.");

            var extensions = new List<CX509Extension>();
            if (!string.IsNullOrEmpty(_templateName))
            {
                extensions.Add(new CX509Extension { ObjectId = new DerObjectIdentifier(TemplateNameOid), Critical = false, Value = new DerBmpString(_templateName) });
            }
            extensions.AddRange(X509Extensions.Items);

            var attributes = new Asn1EncodableVector();
            if (extensions.Count > 0)
            {
                var generator = new X509ExtensionsGenerator();
                foreach (CX509Extension extension in extensions) generator.AddExtension(extension.ObjectId, extension.Critical, extension.Value);
                attributes.Add(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(generator.Generate())));
            }

            X509Name subject = Subject?.Name ?? new X509Name(new List<DerObjectIdentifier>(), new List<string>());
            var info = new CertificationRequestInfo(subject, _publicKey, new DerSet(attributes));
            var algorithm = new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance);

            byte[] signature = new byte[0];
            if (_privateKey != null)
            {
                ISigner signer = SignerUtilities.GetSigner(PkcsObjectIdentifiers.Sha256WithRsaEncryption);
                signer.Init(true, _privateKey);
                byte[] toSign = info.GetDerEncoded();
                signer.BlockUpdate(toSign, 0, toSign.Length);
                signature = signer.GenerateSignature();
            }
            _rawData = new DerSequence(info, algorithm, new DerBitString(signature)).GetDerEncoded();
        }

        /// <summary>The encoded request, as Base64; empty until Encode is called.</summary>
        public string this[EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64]
        {
            get { return _rawData == null ? string.Empty : Convert.ToBase64String(_rawData); }
        }
    }
}
