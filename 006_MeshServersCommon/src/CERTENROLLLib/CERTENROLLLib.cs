namespace CERTENROLLLib {
    using System.Runtime.InteropServices;

    /// <summary>
    /// /// Enum AlgorithmFlags /// /// Represents the [AlgorithmFlags] enumeration.
    /// </summary>
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.AlgorithmFlags")]
    public enum AlgorithmFlags {
        /// <summary>
        /// [AlgorithmFlagsNone] constant from the [AlgorithmFlags] enumeration. The default
        /// value.
        /// </summary>
        AlgorithmFlagsNone = 0,

        /// <summary>
        /// [AlgorithmFlagsWrap] constant from the [AlgorithmFlags] enumeration.
        /// </summary>
        AlgorithmFlagsWrap = 1,
    
    }

    /// <summary>
    /// Enum AlternativeNameType /// /// Represents the [AlternativeNameType]
    /// enumeration.
    /// </summary>
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.AlternativeNameType")]
    public enum AlternativeNameType {
        /// <summary>
        /// [XCN_CERT_ALT_NAME_UNKNOWN] constant from the [AlternativeNameType]
        /// enumeration. The default value.
        /// </summary>
        XCN_CERT_ALT_NAME_UNKNOWN = 0,

        /// <summary>
        /// [XCN_CERT_ALT_NAME_OTHER_NAME] constant from the [AlternativeNameType]
        /// enumeration.
        /// </summary>
        XCN_CERT_ALT_NAME_OTHER_NAME = 1,

        /// <summary>
        /// [XCN_CERT_ALT_NAME_RFC822_NAME] constant from the [AlternativeNameType]
        /// enumeration.
        /// </summary>
        XCN_CERT_ALT_NAME_RFC822_NAME = 2,

        /// <summary>
        /// [XCN_CERT_ALT_NAME_DNS_NAME] constant from the [AlternativeNameType] enumeration.
        /// </summary>
        XCN_CERT_ALT_NAME_DNS_NAME = 3,

        /// <summary>
        /// [XCN_CERT_ALT_NAME_X400_ADDRESS] constant from the [AlternativeNameType]
        /// enumeration.
        /// </summary>
        XCN_CERT_ALT_NAME_X400_ADDRESS = 4,

        /// <summary>
        /// [XCN_CERT_ALT_NAME_DIRECTORY_NAME] constant from the [AlternativeNameType]
        /// enumeration.
        /// </summary>
        XCN_CERT_ALT_NAME_DIRECTORY_NAME = 5,

        /// <summary>
        /// [XCN_CERT_ALT_NAME_EDI_PARTY_NAME] constant from the [AlternativeNameType]
        /// enumeration.
        /// </summary>
        XCN_CERT_ALT_NAME_EDI_PARTY_NAME = 6,

        /// <summary>
        /// [XCN_CERT_ALT_NAME_URL] constant from the [AlternativeNameType] enumeration.
        /// </summary>
        XCN_CERT_ALT_NAME_URL = 7,

        /// <summary>
        /// [XCN_CERT_ALT_NAME_IP_ADDRESS] constant from the [AlternativeNameType]
        /// enumeration.
        /// </summary>
        XCN_CERT_ALT_NAME_IP_ADDRESS = 8,

        /// <summary>
        /// [XCN_CERT_ALT_NAME_REGISTERED_ID] constant from the [AlternativeNameType]
        /// enumeration.
        /// </summary>
        XCN_CERT_ALT_NAME_REGISTERED_ID = 9,

        /// <summary>
        /// [XCN_CERT_ALT_NAME_GUID] constant from the [AlternativeNameType] enumeration.
        /// </summary>
        XCN_CERT_ALT_NAME_GUID = 10,

        /// <summary>
        /// [XCN_CERT_ALT_NAME_USER_PRINCIPLE_NAME] constant from the
        /// [AlternativeNameType] enumeration.
        /// </summary>
        XCN_CERT_ALT_NAME_USER_PRINCIPLE_NAME = 11,
    }

    /// <summary>
    /// Interface IX500DistinguishedName /// /// Represents the
    /// [CERTENROLLLib.IX500DistinguishedName] interface.
    /// </summary>
    [ComImport()]
    [Guid("728AB303-217D-11DA-B2A4-000E7BBB2B09")]
    [TypeIdentifier()]
    public interface IX500DistinguishedName {

        /// <summary>
        /// Method Encode (PROC: 1)
        /// </summary>
        /// <param name="strName">
        /// Input Parameter.
        /// </param>
        /// <param name="NameFlags">
        /// Input Parameter.
        /// </param>
        [DispId(1610743809)]
        void Encode([In()] [MarshalAs(UnmanagedType.BStr)] string strName, [In()] CERTENROLLLib.X500NameFlags NameFlags = CERTENROLLLib.X500NameFlags.XCN_CERT_NAME_STR_NONE);
    }

    /// <summary>
    /// Interface IX509CertificateRequestPkcs10 /// /// Represents the
    /// [CERTENROLLLib.IX509CertificateRequestPkcs10] interface.
    /// </summary>
    [ComImport()]
    [Guid("728AB342-217D-11DA-B2A4-000E7BBB2B09")]
    [TypeIdentifier()]
    public interface IX509CertificateRequestPkcs10 : CERTENROLLLib.IX509CertificateRequest {

        /// <summary>
        /// Method Encode (PROC: 1)
        /// </summary>
        [DispId(1610743809)]
        void Encode();

        /// <summary>
        /// Method GetInnerRequest (PROC: 3)
        /// </summary>
        /// <param name="Level">
        /// Input Parameter.
        /// </param>
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1610743811)]
        CERTENROLLLib.IX509CertificateRequest GetInnerRequest([In()] CERTENROLLLib.InnerRequestLevel Level);

        /// <summary>
        /// Get property RawData (PROPGET: 24, PROP: 0)
        /// </summary>
        /// <param name="Encoding">
        /// Input Parameter.
        /// </param>
        [System.Runtime.CompilerServices.IndexerName("RawData")]
        [DispId(1610743832)]
        string this[[In()] CERTENROLLLib.EncodingType Encoding = CERTENROLLLib.EncodingType.XCN_CRYPT_STRING_BASE64] {
            // The getter repeats the property's DispId and marshals the result as a BSTR.
            // IndexerName exposes this indexer as RawData. With no argument, Encoding is
            // XCN_CRYPT_STRING_BASE64.
            [DispId(1610743832)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Method InitializeFromTemplateName (PROC: 11)
        /// </summary>
        /// <param name="Context">
        /// Input Parameter.
        /// </param>
        /// <param name="strTemplateName">
        /// Input Parameter.
        /// </param>
        [DispId(1610809344)]
        void InitializeFromTemplateName([In()] CERTENROLLLib.X509CertificateEnrollmentContext Context, [In()] [MarshalAs(UnmanagedType.BStr)] string strTemplateName);

        /// <summary>
        /// Method InitializeFromPublicKey (PROC: 13)
        /// </summary>
        /// <param name="Context">
        /// Input Parameter.
        /// </param>
        /// <param name="pPublicKey">
        /// Input Parameter.
        /// </param>
        /// <param name="strTemplateName">
        /// Input Parameter.
        /// </param>
        [DispId(1610809346)]
        void InitializeFromPublicKey([In()] CERTENROLLLib.X509CertificateEnrollmentContext Context, [In()] [MarshalAs(UnmanagedType.Interface)] CERTENROLLLib.CX509PublicKey pPublicKey, [In()] [MarshalAs(UnmanagedType.BStr)] string strTemplateName);

        /// <summary>
        /// Get/Set property Subject (PROPPUT: 23, PROP: 0)
        /// </summary>
        [DispId(1610809357)]
        CERTENROLLLib.CX500DistinguishedName Subject {

            // The getter and setter share DispId 1610809357, as a COM property get/put pair does;
            // the distinguished-name object crosses as an interface pointer in both directions.
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(1610809357)]
            get;
            
            // The setter takes the CX500DistinguishedName as an input interface pointer, matching
            // the getter's marshalling.
            [DispId(1610809357)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        /// <summary>
        /// Get property X509Extensions (PROPGET: 33, PROP: 0)
        /// </summary>
        [DispId(1610809366)]
        CERTENROLLLib.CX509Extensions X509Extensions {

            // X509Extensions has only a getter, so extensions go into the returned collection
            // rather than replacing it.
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(1610809366)]
            get;
        }
    }

    /// <summary>
    /// Interface IX509PublicKey /// /// Represents the [CERTENROLLLib.IX509PublicKey]
    /// interface.
    /// </summary>
    [ComImport()]
    [Guid("728AB30B-217D-11DA-B2A4-000E7BBB2B09")]
    [TypeIdentifier()]
    public interface IX509PublicKey {

        /// <summary>
        /// Method Initialize (PROC: 1)
        /// </summary>
        /// <param name="pObjectId">
        /// Input Parameter.
        /// </param>
        /// <param name="strEncodedKey">
        /// Input Parameter.
        /// </param>
        /// <param name="strEncodedParameters">
        /// Input Parameter.
        /// </param>
        /// <param name="Encoding">
        /// Input Parameter.
        /// </param>
        [DispId(1610743808)]
        void Initialize([In()] [MarshalAs(UnmanagedType.Interface)] CERTENROLLLib.CObjectId pObjectId, [In()] [MarshalAs(UnmanagedType.BStr)] string strEncodedKey, [In()] [MarshalAs(UnmanagedType.BStr)] string strEncodedParameters, [In()] CERTENROLLLib.EncodingType Encoding = CERTENROLLLib.EncodingType.XCN_CRYPT_STRING_BASE64);

        /// <summary>
        /// Method InitializeFromEncodedPublicKeyInfo (PROC: 3)
        /// </summary>
        /// <param name="strEncodedPublicKeyInfo">
        /// Input Parameter.
        /// </param>
        /// <param name="Encoding">
        /// Input Parameter.
        /// </param>
        [DispId(1610743809)]
        void InitializeFromEncodedPublicKeyInfo([In()] [MarshalAs(UnmanagedType.BStr)] string strEncodedPublicKeyInfo, [In()] CERTENROLLLib.EncodingType Encoding = CERTENROLLLib.EncodingType.XCN_CRYPT_STRING_BASE64);
    }

    /// <summary>
    /// Enum InnerRequestLevel /// /// Represents the [InnerRequestLevel] enumeration.
    /// </summary>
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.InnerRequestLevel")]
    public enum InnerRequestLevel {
        /// <summary>
        /// [LevelInnermost] constant from the [InnerRequestLevel] enumeration. The default
        /// value.
        /// </summary>
        LevelInnermost = 0,

        /// <summary>
        /// [LevelNext] constant from the [InnerRequestLevel] enumeration.
        /// </summary>
        LevelNext = 1,
    
    }

    /// <summary>
    /// Enum ObjectIdGroupId /// /// Represents the [ObjectIdGroupId] enumeration.
    /// </summary>
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.ObjectIdGroupId")]
    public enum ObjectIdGroupId {
        /// <summary>
        /// [XCN_CRYPT_ANY_GROUP_ID] constant from the [ObjectIdGroupId] enumeration. The
        /// default value.
        /// </summary>
        XCN_CRYPT_ANY_GROUP_ID = 0,

        /// <summary>
        /// [XCN_CRYPT_HASH_ALG_OID_GROUP_ID] constant from the [ObjectIdGroupId]
        /// enumeration.
        /// </summary>
        XCN_CRYPT_HASH_ALG_OID_GROUP_ID = 1,

        /// <summary>
        /// [XCN_CRYPT_ENCRYPT_ALG_OID_GROUP_ID] constant from the [ObjectIdGroupId]
        /// enumeration.
        /// </summary>
        XCN_CRYPT_ENCRYPT_ALG_OID_GROUP_ID = 2,

        /// <summary>
        /// [XCN_CRYPT_PUBKEY_ALG_OID_GROUP_ID] constant from the [ObjectIdGroupId]
        /// enumeration.
        /// </summary>
        XCN_CRYPT_PUBKEY_ALG_OID_GROUP_ID = 3,

        /// <summary>
        /// [XCN_CRYPT_SIGN_ALG_OID_GROUP_ID] constant from the [ObjectIdGroupId]
        /// enumeration.
        /// </summary>
        XCN_CRYPT_SIGN_ALG_OID_GROUP_ID = 4,

        /// <summary>
        /// [XCN_CRYPT_RDN_ATTR_OID_GROUP_ID] constant from the [ObjectIdGroupId]
        /// enumeration.
        /// </summary>
        XCN_CRYPT_RDN_ATTR_OID_GROUP_ID = 5,

        /// <summary>
        /// [XCN_CRYPT_EXT_OR_ATTR_OID_GROUP_ID] constant from the [ObjectIdGroupId]
        /// enumeration.
        /// </summary>
        XCN_CRYPT_EXT_OR_ATTR_OID_GROUP_ID = 6,

        /// <summary>
        /// [XCN_CRYPT_ENHKEY_USAGE_OID_GROUP_ID] constant from the [ObjectIdGroupId]
        /// enumeration.
        /// </summary>
        XCN_CRYPT_ENHKEY_USAGE_OID_GROUP_ID = 7,

        /// <summary>
        /// [XCN_CRYPT_POLICY_OID_GROUP_ID] constant from the [ObjectIdGroupId] enumeration.
        /// </summary>
        XCN_CRYPT_POLICY_OID_GROUP_ID = 8,

        /// <summary>
        /// [XCN_CRYPT_TEMPLATE_OID_GROUP_ID] constant from the [ObjectIdGroupId]
        /// enumeration.
        /// </summary>
        XCN_CRYPT_TEMPLATE_OID_GROUP_ID = 9,

        /// <summary>
        /// [XCN_CRYPT_KDF_OID_GROUP_ID] constant from the [ObjectIdGroupId] enumeration.
        /// </summary>
        XCN_CRYPT_KDF_OID_GROUP_ID = 10,

        /// <summary>
        /// [XCN_CRYPT_LAST_OID_GROUP_ID] constant from the [ObjectIdGroupId] enumeration.
        /// </summary>
        XCN_CRYPT_LAST_OID_GROUP_ID = 10,

        /// <summary>
        /// [XCN_CRYPT_FIRST_ALG_OID_GROUP_ID] constant from the [ObjectIdGroupId]
        /// enumeration.
        /// </summary>
        XCN_CRYPT_FIRST_ALG_OID_GROUP_ID = 1,

        /// <summary>
        /// [XCN_CRYPT_LAST_ALG_OID_GROUP_ID] constant from the [ObjectIdGroupId]
        /// enumeration.
        /// </summary>
        XCN_CRYPT_LAST_ALG_OID_GROUP_ID = 4,

        /// <summary>
        /// [XCN_CRYPT_GROUP_ID_MASK] constant from the [ObjectIdGroupId] enumeration.
        /// </summary>
        XCN_CRYPT_GROUP_ID_MASK = 65535,

        /// <summary>
        /// [XCN_CRYPT_OID_PREFER_CNG_ALGID_FLAG] constant from the [ObjectIdGroupId]
        /// enumeration.
        /// </summary>
        XCN_CRYPT_OID_PREFER_CNG_ALGID_FLAG = 1073741824,

        /// <summary>
        /// [XCN_CRYPT_OID_DISABLE_SEARCH_DS_FLAG] constant from the [ObjectIdGroupId]
        /// enumeration.
        /// </summary>
        XCN_CRYPT_OID_DISABLE_SEARCH_DS_FLAG = -2147483648,

        /// <summary>
        /// [XCN_CRYPT_OID_INFO_OID_GROUP_BIT_LEN_MASK] constant from the [ObjectIdGroupId]
        /// enumeration.
        /// </summary>
        // /C++OGLE field:  XCN_CRYPT_OID_INFO_OID_GROUP_BIT_LEN_MASK
        // /C++OGLE expression: 0xFFF0000
        XCN_CRYPT_OID_INFO_OID_GROUP_BIT_LEN_MASK = 268369920,

        /// <summary>
        /// [XCN_CRYPT_OID_INFO_OID_GROUP_BIT_LEN_SHIFT] constant from the [ObjectIdGroupId]
        /// enumeration.
        /// </summary>
        XCN_CRYPT_OID_INFO_OID_GROUP_BIT_LEN_SHIFT = 16,

        /// <summary>
        /// [XCN_CRYPT_KEY_LENGTH_MASK] constant from the [ObjectIdGroupId] enumeration.
        /// </summary>
        // /C++OGLE field:  XCN_CRYPT_KEY_LENGTH_MASK
        // /C++OGLE expression: 268369920
        XCN_CRYPT_KEY_LENGTH_MASK = 268369920,
    }

    /// <summary>
    /// Enum ObjectIdPublicKeyFlags /// /// Represents the [ObjectIdPublicKeyFlags]
    /// enumeration.
    /// </summary>
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.ObjectIdPublicKeyFlags")]
    public enum ObjectIdPublicKeyFlags {
        /// <summary>
        /// [XCN_CRYPT_OID_INFO_PUBKEY_ANY] constant from the [ObjectIdPublicKeyFlags]
        /// enumeration. The default value.
        /// </summary>
        XCN_CRYPT_OID_INFO_PUBKEY_ANY = 0,

        /// <summary>
        /// [XCN_CRYPT_OID_INFO_PUBKEY_SIGN_KEY_FLAG] constant from the
        /// [ObjectIdPublicKeyFlags] enumeration.
        /// </summary>
        XCN_CRYPT_OID_INFO_PUBKEY_SIGN_KEY_FLAG = -2147483648,

        /// <summary>
        /// [XCN_CRYPT_OID_INFO_PUBKEY_ENCRYPT_KEY_FLAG] constant from the
        /// [ObjectIdPublicKeyFlags] enumeration.
        /// </summary>
        XCN_CRYPT_OID_INFO_PUBKEY_ENCRYPT_KEY_FLAG = 1073741824,
    }

    /// <summary>
    /// Enum X500NameFlags /// /// Represents the [X500NameFlags] enumeration.
    /// </summary>
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X500NameFlags")]
    public enum X500NameFlags {
        /// <summary>
        /// [XCN_CERT_NAME_STR_NONE] constant from the [X500NameFlags] enumeration. The
        /// default value.
        /// </summary>
        XCN_CERT_NAME_STR_NONE = 0,

        /// <summary>
        /// [XCN_CERT_SIMPLE_NAME_STR] constant from the [X500NameFlags] enumeration.
        /// </summary>
        XCN_CERT_SIMPLE_NAME_STR = 1,

        /// <summary>
        /// [XCN_CERT_OID_NAME_STR] constant from the [X500NameFlags] enumeration.
        /// </summary>
        XCN_CERT_OID_NAME_STR = 2,

        /// <summary>
        /// [XCN_CERT_X500_NAME_STR] constant from the [X500NameFlags] enumeration.
        /// </summary>
        XCN_CERT_X500_NAME_STR = 3,

        /// <summary>
        /// [XCN_CERT_XML_NAME_STR] constant from the [X500NameFlags] enumeration.
        /// </summary>
        XCN_CERT_XML_NAME_STR = 4,

        /// <summary>
        /// [XCN_CERT_NAME_STR_SEMICOLON_FLAG] constant from the [X500NameFlags] enumeration.
        /// </summary>
        XCN_CERT_NAME_STR_SEMICOLON_FLAG = 1073741824,

        /// <summary>
        /// [XCN_CERT_NAME_STR_NO_PLUS_FLAG] constant from the [X500NameFlags] enumeration.
        /// </summary>
        XCN_CERT_NAME_STR_NO_PLUS_FLAG = 536870912,

        /// <summary>
        /// [XCN_CERT_NAME_STR_NO_QUOTING_FLAG] constant from the [X500NameFlags]
        /// enumeration.
        /// </summary>
        XCN_CERT_NAME_STR_NO_QUOTING_FLAG = 268435456,

        /// <summary>
        /// [XCN_CERT_NAME_STR_CRLF_FLAG] constant from the [X500NameFlags] enumeration.
        /// </summary>
        XCN_CERT_NAME_STR_CRLF_FLAG = 134217728,

        /// <summary>
        /// [XCN_CERT_NAME_STR_COMMA_FLAG] constant from the [X500NameFlags] enumeration.
        /// </summary>
        XCN_CERT_NAME_STR_COMMA_FLAG = 67108864,

        /// <summary>
        /// [XCN_CERT_NAME_STR_REVERSE_FLAG] constant from the [X500NameFlags] enumeration.
        /// </summary>
        XCN_CERT_NAME_STR_REVERSE_FLAG = 33554432,

        /// <summary>
        /// [XCN_CERT_NAME_STR_FORWARD_FLAG] constant from the [X500NameFlags] enumeration.
        /// </summary>
        XCN_CERT_NAME_STR_FORWARD_FLAG = 16777216,

        /// <summary>
        /// [XCN_CERT_NAME_STR_AMBIGUOUS_SEPARATOR_FLAGS] constant from the [X500NameFlags]
        /// enumeration.
        /// </summary>
        XCN_CERT_NAME_STR_AMBIGUOUS_SEPARATOR_FLAGS = 1275068416,

        /// <summary>
        /// [XCN_CERT_NAME_STR_DISABLE_IE4_UTF8_FLAG] constant from the [X500NameFlags]
        /// enumeration.
        /// </summary>
        XCN_CERT_NAME_STR_DISABLE_IE4_UTF8_FLAG = 65536,

        /// <summary>
        /// [XCN_CERT_NAME_STR_ENABLE_T61_UNICODE_FLAG] constant from the [X500NameFlags]
        /// enumeration.
        /// </summary>
        XCN_CERT_NAME_STR_ENABLE_T61_UNICODE_FLAG = 131072,

        /// <summary>
        /// [XCN_CERT_NAME_STR_ENABLE_UTF8_UNICODE_FLAG] constant from the [X500NameFlags]
        /// enumeration.
        /// </summary>
        XCN_CERT_NAME_STR_ENABLE_UTF8_UNICODE_FLAG = 262144,

        /// <summary>
        /// [XCN_CERT_NAME_STR_FORCE_UTF8_DIR_STR_FLAG] constant from the [X500NameFlags]
        /// enumeration.
        /// </summary>
        XCN_CERT_NAME_STR_FORCE_UTF8_DIR_STR_FLAG = 524288,

        /// <summary>
        /// [XCN_CERT_NAME_STR_DISABLE_UTF8_DIR_STR_FLAG] constant from the [X500NameFlags]
        /// enumeration.
        /// </summary>
        XCN_CERT_NAME_STR_DISABLE_UTF8_DIR_STR_FLAG = 1048576,

        /// <summary>
        /// [XCN_CERT_NAME_STR_ENABLE_PUNYCODE_FLAG] constant from the [X500NameFlags]
        /// enumeration.
        /// </summary>
        XCN_CERT_NAME_STR_ENABLE_PUNYCODE_FLAG = 2097152,

        /// <summary>
        /// [XCN_CERT_NAME_STR_DS_ESCAPED] constant from the [X500NameFlags] enumeration.
        /// </summary>
        XCN_CERT_NAME_STR_DS_ESCAPED = 8388608,
    }

    /// <summary>
    /// Enum X509CertificateEnrollmentContext /// /// Represents the
    /// [X509CertificateEnrollmentContext] enumeration.
    /// </summary>
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X509CertificateEnrollmentContext")]
    public enum X509CertificateEnrollmentContext {
        /// <summary>
        /// [ContextNone] constant from the [X509CertificateEnrollmentContext]
        /// enumeration. The default value.
        /// </summary>
        ContextNone = 0,

        /// <summary>
        /// [ContextUser] constant from the [X509CertificateEnrollmentContext] enumeration.
        /// </summary>
        ContextUser = 1,

        /// <summary>
        /// [ContextMachine] constant from the [X509CertificateEnrollmentContext]
        /// enumeration.
        /// </summary>
        ContextMachine = 2,

        /// <summary>
        /// [ContextAdministratorForceMachine] constant from the
        /// [X509CertificateEnrollmentContext] enumeration.
        /// </summary>
        ContextAdministratorForceMachine = 3,
    }
}
