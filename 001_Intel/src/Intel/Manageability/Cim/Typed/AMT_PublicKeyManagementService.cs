using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of AMT_PublicKeyManagementService, the service that adds certificates and keys to the
    /// firmware certificate store and generates key pairs and certificate requests.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicKeyManagementService")]
    [XmlRootAttribute("AMT_PublicKeyManagementService", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicKeyManagementService", IsNullable = false)]
    public class AMT_PublicKeyManagementService : CIM_CredentialManagementService
    {
        public AMT_PublicKeyManagementService()
        {
        }

        public AMT_PublicKeyManagementService(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public AMT_PublicKeyManagementService(IWSManClient client)
            : base(client)
        {
        }

        public virtual uint AddTrustedRootCertificate(byte[] inCertificateBlob, out CimReference outCreatedCertificate)
        {
            AddTrustedRootCertificate_INPUT input = new AddTrustedRootCertificate_INPUT(XmlNamespace);
            if (inCertificateBlob != null)
            {
                input.CertificateBlob = inCertificateBlob;
            }
            AddTrustedRootCertificate_OUTPUT output;
            uint returnValue = Invoke("AddTrustedRootCertificate", input, out output);
            outCreatedCertificate = output.ContainsField("CreatedCertificate") ? output.CreatedCertificate : default(CimReference);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicKeyManagementService", IsNullable = false)]
        private class AddTrustedRootCertificate_INPUT : CimParams
        {
            public AddTrustedRootCertificate_INPUT(string ns)
                : base(ns)
            {
            }

            [CimField(false, true)]
            public virtual byte[] CertificateBlob
            {
                set
                {
                    SetOrAddField("CertificateBlob", Convert.ToBase64String(value));
                }
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicKeyManagementService", IsNullable = false)]
        private class AddTrustedRootCertificate_OUTPUT : CimParams
        {
            public AddTrustedRootCertificate_OUTPUT()
                : base("")
            {
            }

            [CimField(false, false)]
            public virtual CimReference CreatedCertificate
            {
                get
                {
                    return new CimReference("CreatedCertificate", XmlNamespace, GetField("CreatedCertificate")[0]);
                }
            }
        }

        public virtual uint AddCertificate(byte[] inCertificateBlob, out CimReference outCreatedCertificate)
        {
            AddCertificate_INPUT input = new AddCertificate_INPUT(XmlNamespace);
            if (inCertificateBlob != null)
            {
                input.CertificateBlob = inCertificateBlob;
            }
            AddCertificate_OUTPUT output;
            uint returnValue = Invoke("AddCertificate", input, out output);
            outCreatedCertificate = output.ContainsField("CreatedCertificate") ? output.CreatedCertificate : default(CimReference);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicKeyManagementService", IsNullable = false)]
        private class AddCertificate_INPUT : CimParams
        {
            public AddCertificate_INPUT(string ns)
                : base(ns)
            {
            }

            [CimField(false, true)]
            public virtual byte[] CertificateBlob
            {
                set
                {
                    SetOrAddField("CertificateBlob", Convert.ToBase64String(value));
                }
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicKeyManagementService", IsNullable = false)]
        private class AddCertificate_OUTPUT : CimParams
        {
            public AddCertificate_OUTPUT()
                : base("")
            {
            }

            [CimField(false, false)]
            public virtual CimReference CreatedCertificate
            {
                get
                {
                    return new CimReference("CreatedCertificate", XmlNamespace, GetField("CreatedCertificate")[0]);
                }
            }
        }

        public virtual uint AddKey(byte[] inKeyBlob, out CimReference outCreatedKey)
        {
            AddKey_INPUT input = new AddKey_INPUT(XmlNamespace);
            if (inKeyBlob != null)
            {
                input.KeyBlob = inKeyBlob;
            }
            AddKey_OUTPUT output;
            uint returnValue = Invoke("AddKey", input, out output);
            outCreatedKey = output.ContainsField("CreatedKey") ? output.CreatedKey : default(CimReference);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicKeyManagementService", IsNullable = false)]
        private class AddKey_INPUT : CimParams
        {
            public AddKey_INPUT(string ns)
                : base(ns)
            {
            }

            [CimField(false, true)]
            public virtual byte[] KeyBlob
            {
                set
                {
                    SetOrAddField("KeyBlob", Convert.ToBase64String(value));
                }
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicKeyManagementService", IsNullable = false)]
        private class AddKey_OUTPUT : CimParams
        {
            public AddKey_OUTPUT()
                : base("")
            {
            }

            [CimField(false, false)]
            public virtual CimReference CreatedKey
            {
                get
                {
                    return new CimReference("CreatedKey", XmlNamespace, GetField("CreatedKey")[0]);
                }
            }
        }

        public virtual uint GenerateKeyPair(ushort? inKeyAlgorithm, uint? inKeyLength, out CimReference outKeyPair)
        {
            GenerateKeyPair_INPUT input = new GenerateKeyPair_INPUT(XmlNamespace);
            if (inKeyAlgorithm.HasValue)
            {
                input.KeyAlgorithm = inKeyAlgorithm.Value;
            }
            if (inKeyLength.HasValue)
            {
                input.KeyLength = inKeyLength.Value;
            }
            GenerateKeyPair_OUTPUT output;
            uint returnValue = Invoke("GenerateKeyPair", input, out output);
            outKeyPair = output.ContainsField("KeyPair") ? output.KeyPair : default(CimReference);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicKeyManagementService", IsNullable = false)]
        private class GenerateKeyPair_INPUT : CimParams
        {
            public GenerateKeyPair_INPUT(string ns)
                : base(ns)
            {
            }

            [CimField(false, true)]
            public virtual ushort KeyAlgorithm
            {
                set
                {
                    SetOrAddField("KeyAlgorithm", value.ToString(CultureInfo.InvariantCulture));
                }
            }

            [CimField(false, true)]
            public virtual uint KeyLength
            {
                set
                {
                    SetOrAddField("KeyLength", value.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicKeyManagementService", IsNullable = false)]
        private class GenerateKeyPair_OUTPUT : CimParams
        {
            public GenerateKeyPair_OUTPUT()
                : base("")
            {
            }

            [CimField(false, false)]
            public virtual CimReference KeyPair
            {
                get
                {
                    return new CimReference("KeyPair", XmlNamespace, GetField("KeyPair")[0]);
                }
            }
        }

        public virtual uint GeneratePKCS10RequestEx(CimReference inKeyPair, string inNullSignedCertificateRequest, ushort? inSigningAlgorithm, out string outSignedCertificateRequest)
        {
            GeneratePKCS10RequestEx_INPUT input = new GeneratePKCS10RequestEx_INPUT(XmlNamespace);
            if (inKeyPair != null)
            {
                input.KeyPair = inKeyPair;
            }
            if (inNullSignedCertificateRequest != null)
            {
                input.NullSignedCertificateRequest = inNullSignedCertificateRequest;
            }
            if (inSigningAlgorithm.HasValue)
            {
                input.SigningAlgorithm = inSigningAlgorithm.Value;
            }
            GeneratePKCS10RequestEx_OUTPUT output;
            uint returnValue = Invoke("GeneratePKCS10RequestEx", input, out output);
            outSignedCertificateRequest = output.ContainsField("SignedCertificateRequest") ? output.SignedCertificateRequest : default(string);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicKeyManagementService", IsNullable = false)]
        private class GeneratePKCS10RequestEx_INPUT : CimParams
        {
            public GeneratePKCS10RequestEx_INPUT(string ns)
                : base(ns)
            {
            }

            [CimField(false, true)]
            public virtual CimReference KeyPair
            {
                set
                {
                    SetOrAddField("KeyPair", value.Serialize(false));
                }
            }

            [CimField(false, true)]
            public virtual string NullSignedCertificateRequest
            {
                set
                {
                    SetOrAddField("NullSignedCertificateRequest", value);
                }
            }

            [CimField(false, true)]
            public virtual ushort SigningAlgorithm
            {
                set
                {
                    SetOrAddField("SigningAlgorithm", value.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicKeyManagementService", IsNullable = false)]
        private class GeneratePKCS10RequestEx_OUTPUT : CimParams
        {
            public GeneratePKCS10RequestEx_OUTPUT()
                : base("")
            {
            }

            [CimField(false, false)]
            public virtual string SignedCertificateRequest
            {
                get
                {
                    return GetField("SignedCertificateRequest")[0];
                }
            }
        }

        public static Collection<AMT_PublicKeyManagementService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_PublicKeyManagementService>(CimBase.Enumerate<AMT_PublicKeyManagementService>(client, cimKeys));
        }

        public static Collection<AMT_PublicKeyManagementService> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_PublicKeyManagementService>(CimBase.Enumerate<AMT_PublicKeyManagementService>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<AMT_PublicKeyManagementService>(client);
        }


        /// <summary>
        /// Keys that pick AMT_PublicKeyManagementService instances.
        /// </summary>
        public new class CimKeys : CIM_CredentialManagementService.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
