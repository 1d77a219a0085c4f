using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace EMAInterface.helpers.Interface
{
    /// <summary>
    /// Certificate and request work done with BouncyCastle: self-signed roots, certificates issued
    /// by a root, requests made and signed. Certificates start a day back, to bear clock skew; a CA
    /// certificate is valid for 20 years and any other for 5.
    /// </summary>
    public static class CertificateGeneratorBC
    {
        public enum SignatureAlgorithm
        {
            SHA384WithRSA = 0,
            SHA512WithRSA = 1,
            SHA256WithRSA = 2,
        }

        private const int CaValidityYears = 20;
        private const int LeafValidityYears = 5;
        private const string RequestSignatureAlgorithm = "SHA256WithRSA";
        private const string CsrSignatureAlgorithmForSigning = "SHA384WithRSA";

        /// <summary>
        /// With existingCert, the new certificate keeps that certificate's key pair, so what the old
        /// one signed still chains to it; otherwise a new key of keySize bits is made. A CA may sign
        /// certificates, and the server's own root (bEMARoot) also its revocation lists.
        /// </summary>
        public static X509Certificate2 GenerateSelfSignedCert(string commonName, string orgName, string orgUnitName, string countryCode, SignatureAlgorithm sigAlg,
            X509KeyStorageFlags keyStorageFlags, bool isCA, int keySize, bool bEMARoot, X509Certificate2 existingCert)
        {
            AsymmetricCipherKeyPair keyPair = existingCert != null ? DotNetUtilities.GetRsaKeyPair((RSA)existingCert.PrivateKey) : GenerateKeyPair(keySize);
            X509Name subject = BuildName(commonName, orgName, orgUnitName, countryCode);

            int usage = KeyUsage.DigitalSignature;
            usage |= isCA ? KeyUsage.KeyCertSign : KeyUsage.KeyEncipherment;
            if (bEMARoot) usage |= KeyUsage.CrlSign;

            X509V3CertificateGenerator generator = NewGenerator(subject, subject, keyPair.Public, isCA);
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(usage));
            generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(keyPair.Public));

            var certificate = generator.Generate(new Asn1SignatureFactory(SignatureAlgorithmName(sigAlg), keyPair.Private));
            return ToX509Certificate2(certificate, keyPair.Private, keyStorageFlags);
        }

        /// <summary>
        /// Issues a certificate with a new key of keySize bits, signed by rootCertificate, which
        /// must hold its private key. The extended key usages are the given purposes and extra
        /// object identifiers; with none, the certificate has no extended key usage limit.
        /// </summary>
        public static X509Certificate2 IssueCertificate(X509Certificate2 rootCertificate, string commonName, string orgName, string orgUnitName, string countryCode,
            string[] dnsNames, SignatureAlgorithm sigAlg, X509KeyStorageFlags keyStorageFlags, KeyPurposeID[] eku, KeyUsage ku, string[] extraEkuOids, bool isCA, int keySize)
        {
            var root = DotNetUtilities.FromX509Certificate(rootCertificate);
            AsymmetricKeyParameter rootKey = DotNetUtilities.GetRsaKeyPair((RSA)rootCertificate.PrivateKey).Private;
            AsymmetricCipherKeyPair keyPair = GenerateKeyPair(keySize);

            X509V3CertificateGenerator generator = NewGenerator(root.SubjectDN, BuildName(commonName, orgName, orgUnitName, countryCode), keyPair.Public, isCA);
            generator.AddExtension(X509Extensions.KeyUsage, true, ku);
            generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(root));

            var purposes = new List<DerObjectIdentifier>();
            if (eku != null) purposes.AddRange(eku);
            if (extraEkuOids != null) purposes.AddRange(extraEkuOids.Select(oid => new DerObjectIdentifier(oid)));
            if (purposes.Count > 0)
            {
                generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(purposes));
            }

            if (dnsNames != null && dnsNames.Length > 0)
            {
                var names = dnsNames.Select(n => (Asn1Encodable)new GeneralName(GeneralName.DnsName, n)).ToArray();
                generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new DerSequence(names));
            }

            var certificate = generator.Generate(new Asn1SignatureFactory(SignatureAlgorithmName(sigAlg), rootKey));
            return ToX509Certificate2(certificate, keyPair.Private, keyStorageFlags);
        }

        /// <summary>
        /// A request is taken when it is signed by the key it carries and names its subject by a
        /// common name.
        /// </summary>
        public static bool IsValidSettingsCsr(Pkcs10CertificationRequest req)
        {
            if (req == null) return false;
            try
            {
                if (!req.Verify()) return false;
            }
            catch (Exception)
            {
                return false;
            }
            return req.GetCertificationRequestInfo().Subject.GetValueList(X509Name.CN).Count > 0;
        }

        /// <summary>
        /// Issues a leaf certificate, signed by rootCert, for the subject and key of a request whose
        /// signature holds, with the extensions the request asks for; returns null for any other
        /// request.
        /// </summary>
        public static X509Certificate2 SignCertificateFromCsr(X509Certificate2 rootCert, Pkcs10CertificationRequest req)
        {
            if (rootCert == null || req == null || !req.Verify()) return null;

            var root = DotNetUtilities.FromX509Certificate(rootCert);
            AsymmetricKeyParameter rootKey = DotNetUtilities.GetRsaKeyPair((RSA)rootCert.PrivateKey).Private;
            CertificationRequestInfo info = req.GetCertificationRequestInfo();

            X509V3CertificateGenerator generator = NewGenerator(root.SubjectDN, info.Subject, req.GetPublicKey(), false);
            generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(root));

            X509Extensions requested = RequestedExtensions(info);
            if (requested != null)
            {
                foreach (DerObjectIdentifier oid in requested.ExtensionOids)
                {
                    // The issuer decides these, not the requester.
                    if (oid.Equals(X509Extensions.BasicConstraints) || oid.Equals(X509Extensions.AuthorityKeyIdentifier) || oid.Equals(X509Extensions.SubjectKeyIdentifier)) continue;
                    Org.BouncyCastle.Asn1.X509.X509Extension extension = requested.GetExtension(oid);
                    generator.AddExtension(oid, extension.IsCritical, extension.GetParsedValue());
                }
            }

            var certificate = generator.Generate(new Asn1SignatureFactory(CsrSignatureAlgorithmForSigning, rootKey));
            return new X509Certificate2(certificate.GetEncoded());
        }

        /// <summary>
        /// Makes a request signed by a new key of keySize bits, returned in keyPair. Empty name
        /// parts are left out; SANs become DNS names and extKeyUsages the requested extended key
        /// usages.
        /// </summary>
        public static Pkcs10CertificationRequest GenerateCSR(string domainName, string companyName, string division, string city, string state, string countryIso2Characters,
            string email, string[] SANs, int keySize, string[] extKeyUsages, out AsymmetricKeyParameter keyPair)
        {
            AsymmetricCipherKeyPair pair = GenerateKeyPair(keySize);

            var oids = new List<DerObjectIdentifier>();
            var values = new List<string>();
            AddNamePart(oids, values, X509Name.CN, domainName);
            AddNamePart(oids, values, X509Name.O, companyName);
            AddNamePart(oids, values, X509Name.OU, division);
            AddNamePart(oids, values, X509Name.L, city);
            AddNamePart(oids, values, X509Name.ST, state);
            AddNamePart(oids, values, X509Name.C, countryIso2Characters);
            AddNamePart(oids, values, X509Name.EmailAddress, email);

            var extensions = new X509ExtensionsGenerator();
            if (SANs != null && SANs.Length > 0)
            {
                extensions.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(SANs.Select(n => new GeneralName(GeneralName.DnsName, n)).ToArray()));
            }
            if (extKeyUsages != null && extKeyUsages.Length > 0)
            {
                extensions.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(extKeyUsages.Select(oid => new DerObjectIdentifier(oid)).ToList()));
            }

            DerSet attributes = null;
            if (!extensions.IsEmpty)
            {
                attributes = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(extensions.Generate())));
            }

            keyPair = pair.Private;
            return new Pkcs10CertificationRequest(new Asn1SignatureFactory(RequestSignatureAlgorithm, pair.Private), new X509Name(oids, values), pair.Public, attributes);
        }

        /// <summary>True when the certificate carries the public key of the request.</summary>
        public static bool CertMatchCSR(X509Certificate2 certificate, Pkcs10CertificationRequest req)
        {
            if (certificate == null || req == null) return false;
            var certificateKey = DotNetUtilities.FromX509Certificate(certificate).GetPublicKey();
            return certificateKey.Equals(req.GetPublicKey());
        }

        /// <summary>
        /// The certificate's RSA private key in PKCS#1 PEM form, encrypted with the password when
        /// one is given. Without the header lines only the Base64 body is returned, which cannot
        /// carry an encryption, so a password then throws ArgumentException.
        /// </summary>
        public static string ConvertPrivateKeyToPem(X509Certificate2 certificate, string password, bool withHeaderLines)
        {
            bool encrypt = !string.IsNullOrEmpty(password);
            if (encrypt && !withHeaderLines) throw new ArgumentException("An encrypted key needs its PEM header lines.", nameof(password));

            AsymmetricKeyParameter privateKey = DotNetUtilities.GetRsaKeyPair((RSA)certificate.PrivateKey).Private;
            using (var writer = new StringWriter())
            {
                var pemWriter = new PemWriter(writer);
                if (encrypt) pemWriter.WriteObject(privateKey, "AES-256-CBC", password.ToCharArray(), new SecureRandom());
                else pemWriter.WriteObject(privateKey);
                pemWriter.Writer.Flush();

                string pem = writer.ToString();
                if (withHeaderLines) return pem;
                var body = pem.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(line => !line.StartsWith("-----"));
                return string.Concat(body);
            }
        }

        private static AsymmetricCipherKeyPair GenerateKeyPair(int keySize)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), keySize));
            return generator.GenerateKeyPair();
        }

        private static X509V3CertificateGenerator NewGenerator(X509Name issuer, X509Name subject, AsymmetricKeyParameter publicKey, bool isCA)
        {
            var generator = new X509V3CertificateGenerator();
            // A random positive 128-bit serial number.
            generator.SetSerialNumber(new BigInteger(128, new SecureRandom()).Add(BigInteger.One));
            generator.SetIssuerDN(issuer);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(isCA ? CaValidityYears : LeafValidityYears));
            generator.SetPublicKey(publicKey);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(isCA));
            generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(publicKey));
            return generator;
        }

        private static X509Name BuildName(string commonName, string orgName, string orgUnitName, string countryCode)
        {
            var oids = new List<DerObjectIdentifier>();
            var values = new List<string>();
            AddNamePart(oids, values, X509Name.CN, commonName);
            AddNamePart(oids, values, X509Name.O, orgName);
            AddNamePart(oids, values, X509Name.OU, orgUnitName);
            AddNamePart(oids, values, X509Name.C, countryCode);
            return new X509Name(oids, values);
        }

        private static void AddNamePart(List<DerObjectIdentifier> oids, List<string> values, DerObjectIdentifier oid, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            oids.Add(oid);
            values.Add(value);
        }

        private static string SignatureAlgorithmName(SignatureAlgorithm sigAlg)
        {
            return sigAlg.ToString();
        }

        private static X509Extensions RequestedExtensions(CertificationRequestInfo info)
        {
            if (info.Attributes == null) return null;
            foreach (Asn1Encodable item in info.Attributes)
            {
                AttributePkcs attribute = AttributePkcs.GetInstance(item);
                if (attribute.AttrType.Equals(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest))
                {
                    return X509Extensions.GetInstance(attribute.AttrValues[0]);
                }
            }
            return null;
        }

        /// <summary>
        /// Joins the certificate and its private key through a PKCS#12 blob, so that the key is
        /// kept as keyStorageFlags ask.
        /// </summary>
        private static X509Certificate2 ToX509Certificate2(Org.BouncyCastle.X509.X509Certificate certificate, AsymmetricKeyParameter privateKey, X509KeyStorageFlags keyStorageFlags)
        {
            var store = new Pkcs12StoreBuilder().Build();
            var entry = new X509CertificateEntry(certificate);
            const string alias = "certificate";
            store.SetCertificateEntry(alias, entry);
            store.SetKeyEntry(alias, new AsymmetricKeyEntry(privateKey), new[] { entry });

            // The password only protects the blob on its way into the X509Certificate2.
            string password = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            using (var stream = new MemoryStream())
            {
                store.Save(stream, password.ToCharArray(), new SecureRandom());
                return new X509Certificate2(stream.ToArray(), password, keyStorageFlags | X509KeyStorageFlags.Exportable);
            }
        }
    }
}
