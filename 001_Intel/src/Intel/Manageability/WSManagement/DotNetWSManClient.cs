/*
 * Implements a WS-Management client that wraps SOAP envelopes, posts them over HTTP or HTTPS to
 * one device endpoint and returns the elements of the reply body. The constructor first loads the
 * endpoint's stored realm, TLS certificate hash and TLS-only flag from the database. Init then
 * prepares client certificates and a CredentialCache for Digest or Negotiate authentication. Each
 * public operation fills a Header and passes it to WSManSendReceive, which serializes the envelope
 * and calls HttpSendReceive. That call may first probe the endpoint once to compare its Digest
 * realm with the stored one, while OnCertificateValidation decides whether the server certificate
 * is accepted. Fault replies surface as WSManException.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Net.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security;
using Intel.Manageability.Cim;
using ManageabilityStack.WSMAN.Framework;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.code.DataCast;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DB.Wrappers;

namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// One instance holds per-connection state: credentials, the client certificate collection, the
    /// realm check flags and the stored hashes. All of it is rebuilt by Init or by the Connection
    /// setter, and every request reads it.
    /// </summary>
    public class DotNetWSManClient : IWSManClient
    {
        /// <summary>
        /// Serializes the lazy load of the static root certificate, which every instance shares.
        /// </summary>
        private static readonly object EmaRootCertLock = new object();
        /// <summary>
        /// Anonymous ReplyTo address and a 60 second operation timeout in xs:duration form, written
        /// into every header except Identify.
        /// </summary>
        private const string DEFAULT_REPLY_TO = "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous";
        private const string DEFAULT_OPERATION_TIMEOUT = "PT60.000S";
        private const string DEFAULT_WSMAN_SERVICE = "/wsman";
        /// <summary>
        /// Matched as a suffix of the reply's Action text to tell a fault reply from a normal one.
        /// </summary>
        private const string WSMAN_FAULT = "fault";
        private const string ENUMERATE = "http://schemas.xmlsoap.org/ws/2004/09/enumeration/Enumerate";
        private const string PULL = "http://schemas.xmlsoap.org/ws/2004/09/enumeration/Pull";
        private const string GET = "http://schemas.xmlsoap.org/ws/2004/09/transfer/Get";
        private const string PUT = "http://schemas.xmlsoap.org/ws/2004/09/transfer/Put";
        private const string DELETE = "http://schemas.xmlsoap.org/ws/2004/09/transfer/Delete";
        private const string CREATE = "http://schemas.xmlsoap.org/ws/2004/09/transfer/Create";
        private const string RELEASE = "http://schemas.xmlsoap.org/ws/2004/09/enumeration/Release";
        /// <summary>
        /// Used only as a marker: WSManSendReceive clears the Action when it sees this value, so
        /// Identify is sent without addressing fields.
        /// </summary>
        private const string IDENTITY = "http://schemas.xmlsoap.org/ws/2005/05/identity";
        private const string SUBSCRIBE = "http://schemas.xmlsoap.org/ws/2004/08/eventing/Subscribe";
        private const string UNSUBSCRIBE = "http://schemas.xmlsoap.org/ws/2004/08/eventing/Unsubscribe";
        /// <summary>
        /// Namespace and prefix given to the SelectorSet and Selector elements that AddSelectors
        /// builds.
        /// </summary>
        private const string WSMAN_NAMESPACE_URI = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd";
        private const string WSMAN = "wsman";
        private const string WSMAN_URI_FIELD = "ResourceURI";
        private const string WSMAN_SELECTOR_SET_FIELD = "SelectorSet";
        private const string WSMAN_SELECTOR_FIELD = "Selector";
        private const string WSMAN_SELECTOR_NAME = "Name";
        private const string WSMAN_ACTION = "Action";
        private const string WSMAN_BODY = "Body";
        private const string WSMAN_ENUMERATE = "Enumerate";
        private const string WSMAN_ENUMERATE_PREFIX = "wsen";
        private const string WSMAN_ENUMERATE_NAMESPACE_URI = "http://schemas.xmlsoap.org/ws/2004/09/enumeration";
        /// <summary>
        /// Local name of the element read from the Enumerate response to start the Pull sequence.
        /// </summary>
        private const string WSMAN_ENUM_CONTEXT = "EnumerationContext";
        private const string WSMAN_ENUM_MODE = "EnumerationMode";
        /// <summary>
        /// EnumerationMode values sent for reference-only and object-plus-reference enumeration;
        /// object mode sends no mode at all.
        /// </summary>
        private const string WSMAN_ENUM_EPR = "EnumerateEPR";
        private const string WSMAN_ENUM_OBJ_N_EPR = "EnumerateObjectAndEPR";
        /// <summary>
        /// Runs GetEmaRootCertificate while the static field still holds null, so the certificate
        /// is loaded from settings once per process and then reused by every instance.
        /// </summary>
        static X509Certificate2 _mtlsRootCertificate = GetEmaRootCertificate();

        private ConnectionInfo _Connection;
        private readonly IEmaUtils _EmaUtils = new EmaUtils();
        /// <summary>
        /// Realm stored for the endpoint; when it is non-empty, HttpSendReceive checks it against
        /// the realm the endpoint reports.
        /// </summary>
        private string _CurrentRealm;
        /// <summary>
        /// Hex hash of the endpoint's known TLS certificate; a presented certificate with this hash
        /// is accepted without further checks.
        /// </summary>
        private string _CurrentAMTTLSCertHash;
        private string _RootCertSubjectKeyId;
        /// <summary>
        /// Together these make the realm probe happen at most once after a successful check, and
        /// block all requests once a mismatch is seen.
        /// </summary>
        private bool _RealmChecked;
        /// <summary>
        /// Hex form of the stored ROM CA hash, passed to the TLS-only validator.
        /// </summary>
        private string _romCaHash;
        private bool _IsTlsOnly = false;
        private bool _RealmOK = true;
        private readonly byte[] _endpointId;
        private readonly IEndpointAmtSetupRepository _endpointAmtSetupRepository;
        /// <summary>
        /// Client certificates for mutual TLS; it is created only when SecureMTLS is set and stays
        /// null otherwise.
        /// </summary>
        private X509CertificateCollection _X509CertificateCollection;
        private CredentialCache _credentials = null;
        /// <summary>
        /// Enhanced key usage OIDs that a store certificate must list to be chosen by
        /// getCertFromStore.
        /// </summary>
        private const string OID_LOCAL = "2.16.840.1.113741.1.2.2";
        private const string OID_REMOTE = "2.16.840.1.113741.1.2.1";
        /// <summary>
        /// CRL bytes from the database, checked together with the root certificate in
        /// OnCertificateValidation.
        /// </summary>
        private byte[] _crl;
        private readonly AmtTlsCertValidator _amtTlsCertValidator;
        /// <summary>
        /// Number of characters cut from the WWW-Authenticate header, starting at "Digest:", to
        /// form the realm compared with _CurrentRealm.
        /// </summary>
        const short DigestLength = 39;
        
        public ConnectionInfo Connection
        {
            get
            {
                return _Connection;
            }
            // Rebuilds credentials and client certificates for the new connection and throws
            // ArgumentException when either cannot be set up. Unlike Init, it leaves the realm
            // flags and the process-wide security protocol unchanged.
            set
            {
                _Connection = value;
                _credentials = null;
                _X509CertificateCollection = null;
                InitCertDependencies();
                // The SecureMTLS test comes first, so the count is read only after
                // InitCertDependencies has created the collection.
                if (_Connection.SecureMTLS && _X509CertificateCollection.Count == 0)
                    throw new ArgumentException("Can not find appropriate certificate in certificate store");
                if (setConnectionInfo() == false) throw new ArgumentException("Problem with credentials");
            }
        }

        /// <summary>
        /// Returns the cached certificate when one is present; otherwise reads it from settings
        /// under the lock, so concurrent callers load it once.
        /// </summary>
        private static X509Certificate2 GetEmaRootCertificate()
        {
            IEmaSettings _emaSettings = new MeshSettings();
            lock (EmaRootCertLock)
            {
                if (_mtlsRootCertificate == null)
                {
                    _mtlsRootCertificate = _emaSettings.GetEmaRootCert();
                }
                return _mtlsRootCertificate;
            }
        }
        
        /// <summary>
        /// The kerberos flag picks Negotiate over Digest. The order matters: stored endpoint data
        /// and root certificate information are read before Init, which can throw ArgumentException
        /// when certificates or credentials are missing.
        /// </summary>
        public DotNetWSManClient(string target, int port, int amtPort,  string username, string password, bool secure, bool kerberos, string clientCert, X509Certificate2 clientCert2, IWebProxy HttpProxy, byte[] endpointId=null)
        {

            _Connection = new ConnectionInfo(target,  port, amtPort, username,  password,  secure, clientCert, clientCert2, kerberos ? ConnectionInfo.AuthMethod.Kerberos : ConnectionInfo.AuthMethod.Digest, HttpProxy, null);
            _amtTlsCertValidator = new AmtTlsCertValidator();
            _endpointAmtSetupRepository = new EndpointAmtSetupRepository();
            _endpointId = endpointId;
            // With no endpointId nothing is loaded, so the realm probe is skipped and only the
            // root certificate check can accept the server certificate.
            SetConnectionInfoFromDb(endpointId);
            GetRootCertInfoFromDB();
            Init();
        }
        /// <summary>
        /// Do all init related to certificates and credentials
        /// </summary>
        private void Init()
        {
            // Resetting these makes the next request probe the realm again and clears any earlier
            // mismatch.
            _RealmChecked = false;
            _RealmOK = true;
            InitCertDependencies();
            if (_Connection.SecureMTLS && _X509CertificateCollection.Count == 0)
                throw new ArgumentException("Can not find appropriate certificate in certificate store");
            if (setConnectionInfo() == false) throw new ArgumentException("Problem with credentials");
            // ServicePointManager.SecurityProtocol is process-wide, so this setting affects every
            // HttpWebRequest in the process, not just this client.
            ServicePointManager.SecurityProtocol = CommonUtils.GetSupportedSecurityProtocolType(false);
        }
        /// <summary>
        /// Any database failure clears the realm and both hashes. _IsTlsOnly is assigned last, so
        /// after a failure it keeps its earlier value.
        /// </summary>
        private void SetConnectionInfoFromDb(byte[] endpointId)
        {
            if (endpointId==null) return;
            
            try
            {
                AmtDataRepository repository = new AmtDataRepository();
                
                EndpointConnectInfo connectInfo = repository.GetEndpointConnectInfo(endpointId);
                if (connectInfo != null)
                {
                    _CurrentRealm = connectInfo.Realm;
                    _CurrentAMTTLSCertHash = connectInfo.CertHash;
                    // The ROM CA hash is stored as bytes and turned into a hex string; when it is
                    // absent, _romCaHash stays null.
                    if (connectInfo.RomCaHash != null)
                        _romCaHash = _EmaUtils.ByteArrayToHex(connectInfo.RomCaHash);
                }
                _IsTlsOnly = repository.IsTlsOnly(endpointId);

            }
            catch (Exception)
            {
                _CurrentRealm = null;
                _CurrentAMTTLSCertHash = null;
                _romCaHash = null;
            }
        }
        /// <summary>
        /// Reads the root certificate from secure settings and keeps only its subject key
        /// identifier. The certificate object is disposed at once, and any failure leaves the
        /// identifier null.
        /// </summary>
        private void GetRootCertInfoFromDB()
        {
            _RootCertSubjectKeyId = null;
            try
            {
                string cert;
                int flags;
                if (MeshSettings.GetSecureSetting("MeshRootCert", 3, out cert, out flags,null))
                {
                    var rootcert = MeshSettings.StrToCert(cert);
                    if (rootcert != null)
                    {
                        _RootCertSubjectKeyId = CertificateOperations.GetSubjectKeyIdentifierFromCert(rootcert);
                        rootcert.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                _RootCertSubjectKeyId = null;
            }
        }
        
        /// <summary>
        /// Collects certificates from the personal store of the current user and then of the local
        /// machine. A certificate qualifies when its Subject contains clientCert as a
        /// case-sensitive substring and it has an enhanced key usage extension listing either OID.
        /// It is added once per matching OID, and a certificate found in both stores appears twice.
        /// With no matches the collection is empty, which the callers turn into an
        /// ArgumentException.
        /// </summary>
        private X509CertificateCollection getCertFromStore(string clientCert)
        {
            X509CertificateCollection certColl = new X509CertificateCollection();
            // The stores are opened read-only and closed after the scan.
            X509Store xStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            xStore.Open(OpenFlags.ReadOnly);
            IEnumerator enumerator = xStore.Certificates.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Certificate2 cert = (X509Certificate2)enumerator.Current;
                if (cert.Subject.Contains(clientCert))
                {
                    X509ExtensionEnumerator enhancedUsages = cert.Extensions.GetEnumerator();
                    while (enhancedUsages.MoveNext())
                    {
                        X509Extension ext = enhancedUsages.Current;
                        if (ext is X509EnhancedKeyUsageExtension)
                        {
                            X509EnhancedKeyUsageExtension ex1 = (X509EnhancedKeyUsageExtension)ext;
                            OidEnumerator oidEnum = ex1.EnhancedKeyUsages.GetEnumerator();
                            while (oidEnum.MoveNext())
                            {
                                Oid oid = oidEnum.Current;
                                if (oid.Value == OID_REMOTE || oid.Value == OID_LOCAL)
                                {
                                    certColl.Add(cert);
                                }
                            }
                        }
                    }
                }
            }
            xStore.Close();

            X509Store xStoreLocalMachine = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            xStoreLocalMachine.Open(OpenFlags.ReadOnly);
            enumerator = xStoreLocalMachine.Certificates.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Certificate2 cert = (X509Certificate2)enumerator.Current;
                if (cert.Subject.Contains(clientCert))
                {
                    X509ExtensionEnumerator enhancedUsages = cert.Extensions.GetEnumerator();
                    while (enhancedUsages.MoveNext())
                    {
                        X509Extension ext = enhancedUsages.Current;
                        if (ext is X509EnhancedKeyUsageExtension)
                        {
                            X509EnhancedKeyUsageExtension ex1 = (X509EnhancedKeyUsageExtension)ext;
                            OidEnumerator oidEnum = ex1.EnhancedKeyUsages.GetEnumerator();
                            while (oidEnum.MoveNext())
                            {
                                Oid oid = oidEnum.Current;
                                if (oid.Value == OID_REMOTE || oid.Value == OID_LOCAL)
                                {
                                    certColl.Add(cert);
                                }
                            }
                        }
                    }
                }
            }
            xStoreLocalMachine.Close();

            return certColl;
        }
        
        /// <summary>
        /// Returns true once _credentials holds a CredentialCache keyed by the host URI, and false
        /// when Digest lacks a user name or password. The callers turn that false into
        /// ArgumentException. Negotiate throws directly when exactly one of user name and password
        /// is empty.
        /// </summary>
        private bool setConnectionInfo()
        {
            if (_Connection.Auth == ConnectionInfo.AuthMethod.Kerberos)
            {
                SetupAuthManager();
                CredentialCache credsCache = new CredentialCache();
                // With both user name and password empty, Negotiate uses the process's default
                // network credentials.
                if (_Connection.Password == null || _Connection.Password.Length == 0)
                {
                    if (_Connection.UserName == null || _Connection.UserName.Length == 0)
                    {
                        credsCache.Add(this._Connection.HostUri, "Negotiate", CredentialCache.DefaultNetworkCredentials);
                    }
                    else
                    {
                        throw new ArgumentException("Missing argument for user credentials: password. ");
                    }
                }
                else
                {
                    if (_Connection.UserName == null || _Connection.UserName.Length == 0)
                    {
                        throw new ArgumentException("Missing argument for user credentials: userName. ");
                    }
                    else
                    {

                        int index = _Connection.UserName.IndexOf("\\");
                        if (index > 0)
                        {
                            string user = _Connection.UserName.Substring(index + 1);
                            string domain = _Connection.UserName.Substring(0, index);
                            credsCache.Add(this._Connection.HostUri, "Negotiate", new NetworkCredential(user, _Connection.Password, domain));
                        }
                        else
                        {
                            credsCache.Add(this._Connection.HostUri, "Negotiate", new NetworkCredential(_Connection.UserName, _Connection.Password));
                        }
                    }
                }
                _credentials = credsCache;
                return true;
            }
            if (_Connection.UserName != null && _Connection.UserName.Length > 0 &&
                _Connection.Password != null && _Connection.Password.Length > 0)
            {

                CredentialCache credsCache = new CredentialCache();
                credsCache.Add(this._Connection.HostUri, "Digest", new System.Net.NetworkCredential(_Connection.UserName, _Connection.Password));
                _credentials = credsCache;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Registers a service principal name of the form HTTP/host:port for the endpoint URI in
        /// the process-wide CustomTargetNameDictionary, once per absolute URI. An IP address is
        /// first turned into a host name by reverse DNS, and a lookup failure propagates to the
        /// caller. Both http and https URIs get the same HTTP/ prefix.
        /// </summary>
        private void SetupAuthManager()
        {
            string Domain = null;
            IPAddress ip;
            if (IPAddress.TryParse(_Connection.HostUri.Host, out ip)) //only if ip provided 
            {
                Domain = Dns.GetHostEntry(ip).HostName;
            }
            else
            {
                Domain = _Connection.Host;
            }

            if (!AuthenticationManager.CustomTargetNameDictionary.ContainsKey(_Connection.HostUri.AbsoluteUri))
            {
                string t = "HTTP/" + Domain + ":" + _Connection.Port.ToString();
                if (_Connection.HostUri.AbsoluteUri.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    t = "HTTP/" + Domain + ":" + _Connection.Port.ToString();
                }
                AuthenticationManager.CustomTargetNameDictionary.Add(_Connection.HostUri.AbsoluteUri, t);
            }
        }
        
        /// <summary>
        /// Acts only for mutual TLS: it loads the CRL and fills the client certificate collection,
        /// then forces Secure on. A certificate subject string takes priority over a supplied
        /// certificate object, which is used only when no subject string is given. The catch
        /// rethrows unchanged.
        /// </summary>
        private void InitCertDependencies()
        {
            try
            {
                if (_Connection.SecureMTLS)
                {
                    _X509CertificateCollection = new X509CertificateCollection();
                    _crl = MeshDatabase.GetCrl();
                    if (_Connection.ClientCertificate != null && string.IsNullOrEmpty(_Connection.Certificate))
                    {
                        _X509CertificateCollection.Add(_Connection.ClientCertificate);
                    }
                    else if (!string.IsNullOrEmpty(_Connection.Certificate))
                    {
                        _X509CertificateCollection = getCertFromStore(_Connection.Certificate);
                    }
                    _Connection.Secure = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Callback function to validate device certificate at connection establishment
        /// </summary>
        private bool OnCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            var cert = new X509Certificate2(certificate);


            try
            {
                // Shortcut: the stored hash and the presented certificate's hash are both
                // lower-cased hex, so "AB12" and "ab12" compare equal ordinally and the
                // certificate is accepted at once.
                if (!String.IsNullOrEmpty(_CurrentAMTTLSCertHash))
                {
                    // Validating Device certificate for TLS 
                    string storedCertHash = _CurrentAMTTLSCertHash.ToLowerInvariant();
                    string presentedAMTCertificateHash = _EmaUtils.ByteArrayToHex(certificate.GetCertHash()).ToLowerInvariant();
                    if (string.Compare(storedCertHash,presentedAMTCertificateHash,StringComparison.Ordinal)==0)
                    {
                        return true;
                    }
                }
                // The presented certificate is checked against the shared EMA root certificate and
                // the CRL loaded in InitCertDependencies. NoCRL (issued by the root, but no CRL
                // to check revocation against) is accepted the same as NoError, and so is
                // NoPrivateKey, as a remote certificate never carries its private key.
                var status = new CertificateOperations().GetCertificateStatusWithCRL(cert, _mtlsRootCertificate, _crl);
                if (status.code == CertificateOperations.ValidationStatus.EnumCertificateStatus.NoError
                    || status.code == CertificateOperations.ValidationStatus.EnumCertificateStatus.NoCRL
                    || status.code == CertificateOperations.ValidationStatus.EnumCertificateStatus.NoPrivateKey)
                    return true;
                else if (_IsTlsOnly)
                {
                    _amtTlsCertValidator.ValidateAmtTlsCert(certificate, chain, _romCaHash);
                    return true;
                }


            }
            catch (AmtTlsCertValidationException)
            {
                throw;
            }
            catch (Exception)
            {
                // Any other exception during validation rejects the certificate.
                return false;
            }
            // Reached when the hash does not match, the root and CRL check fails, and the endpoint
            // is not TLS-only.
            return false;
        }
        
        /// <summary>
        /// Turns a header and body into one request and fills bodyOut with the reply body's child
        /// elements. It modifies the header in place, but MessageID and the addressing fields are
        /// rewritten on each call, so a Header can be reused, as Enumerate does. A reply whose
        /// Action ends in "fault" becomes WSManException carrying the deserialized Fault. A
        /// WebException is wrapped in WSManException, and other exceptions pass through unchanged.
        /// </summary>
        private void WSManSendReceive(Header header, XmlElement[] bodyIn, ref XmlElement[] bodyOut)
        {
            WSManCall wmsanCall = new WSManCall();

            if (header.Action == IDENTITY)
            {
                header.Action = null; 
            }
            else
            {
                // Put and Create must carry a body; other actions may send none.
                if (header.Action == PUT || header.Action == CREATE)
                {
                    if (bodyIn == null || bodyIn.Equals(""))
                        throw new System.ArgumentException("The required body for the WSMan call is missing.");
                }

                header.ReplyTo = new ReplyTo();
                // A fresh GUID per call gives each message its own MessageID.
                header.MessageID = System.Guid.NewGuid().ToString();
                header.ReplyTo.Address = DEFAULT_REPLY_TO;
                header.OperationTimeout = DEFAULT_OPERATION_TIMEOUT;
                header.To = _Connection.HostUri.AbsoluteUri;
            }

            
            wmsanCall.Header = header;

            if (bodyIn != null)
            {
                wmsanCall.Body.Any = bodyIn;
            }

            XmlSerializer wsManSer = new XmlSerializer(wmsanCall.GetType());

            // The envelope is written as UTF-8 without a byte order mark, matching the charset
            // declared in the Content-Type.
            Encoding UTF8noBOM = new UTF8Encoding(false);
            using (MemoryStream msCall = new MemoryStream())
            {

                XmlTextWriter xtw = new XmlTextWriter(msCall, UTF8noBOM);
                wsManSer.Serialize(xtw, wmsanCall);
                XmlDocument resp = new XmlDocument();
                try
                {
                    HttpSendReceive(msCall, ref resp);
                    // Takes the first element named Body in any namespace. Each child node is cast
                    // to XmlElement, so the reply body is expected to hold only elements.
                    XmlNodeList el = resp.GetElementsByTagName(WSMAN_BODY, "*");
                    XmlElement element = (XmlElement)el.Item(0);
                    bodyOut = new XmlElement[element.ChildNodes.Count];
                    int i = 0;
                    foreach (XmlNode xe in element)
                    {
                        bodyOut[i] = (XmlElement)xe;
                        i += 1;
                    }
                    el = resp.GetElementsByTagName(WSMAN_ACTION, "*");
                    // The fault check runs after bodyOut is filled, because the Fault is read from
                    // the first body element.
                    if (el.Count > 0 && el[0].InnerText.EndsWith(WSMAN_FAULT))
                    {
                        throw new WSManException(DeserializeWSManFault(bodyOut[0]));
                    }
                }
                catch (WSManException)
                {
                    throw;
                }
                catch (WebException wex)
                {
                    throw new WSManException(wex);
                }
            }
        }
        
        /// <summary>
        /// Posts the serialized envelope and loads the reply into resp. Before the first post it
        /// may probe the endpoint's realm. An error response whose body is XML, such as a SOAP
        /// fault sent with an HTTP error status, is loaded like a success so the caller can read
        /// the fault. A non-XML error rethrows the original WebException.
        /// </summary>
        private void HttpSendReceive(MemoryStream postData, ref XmlDocument resp)
        {
            if (postData == null)
            {
                throw new System.ArgumentException("Invalid post data");
            }
            IEmaUtils emaUtils = new EmaUtils();
            
            HttpWebRequest tempHttpWebReq;
            HttpWebRequest httpReq;
            
            try
            {

                // The probe sends a plain request without credentials. A successful response marks
                // the realm as checked without any comparison. A 401 reply leads to a comparison
                // of realms. Any other failure leaves _RealmChecked false, so the probe runs again
                // on the next call.
                if (!_RealmChecked && !string.IsNullOrEmpty(_CurrentRealm))
                {
                    string newRealm = string.Empty;
                    
                    try
                    {
                        tempHttpWebReq = (HttpWebRequest)WebRequest.Create(_Connection.HostUri);

                        tempHttpWebReq.ServerCertificateValidationCallback += OnCertificateValidation;
                        tempHttpWebReq.Timeout = 15000;
                        tempHttpWebReq.Proxy = _Connection.Proxy;

                        if (_X509CertificateCollection != null)
                            tempHttpWebReq.ClientCertificates = _X509CertificateCollection;

                        HttpWebResponse testHttpResponse = (HttpWebResponse)tempHttpWebReq.GetResponse();
                        testHttpResponse.Close();
                        _RealmChecked = true;
                    }
                    catch (Exception testHttpWebExp)
                    {
                        if (testHttpWebExp is WebException)
                        {
                            WebException webEx = (WebException)testHttpWebExp;
                            if (webEx.Response != null)
                            {
                                HttpWebResponse testHttpResponse = (HttpWebResponse)webEx.Response;
                                if (testHttpResponse.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    for (int index = 0; index < testHttpResponse.Headers.Count; index++)
                                    {
                                        if (testHttpResponse.Headers.Keys[index].ToString().ToLowerInvariant() == "www-authenticate")
                                        {
                                            string realm = testHttpResponse.Headers[index];
                                            // With a header such as Digest realm="Digest:…", the
                                            // scheme name is followed by a space and does not
                                            // match, so the slice starts inside the realm value
                                            // and takes DigestLength characters. If "Digest:" is
                                            // missing or the text is too short, Substring throws
                                            // and the exception leaves this method.
                                            newRealm = realm.Substring(realm.IndexOf("Digest:"), DigestLength); //take the most significant part of realm
                                            _RealmChecked = true;
                                            if (newRealm != _CurrentRealm)
                                            {
                                                _RealmOK = false;
                                            }
                                            else
                                            {
                                                _RealmOK = true;
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // A mismatch seen once blocks this call and every later call until Init resets the
                // flag.
                if (_RealmOK == false)
                {
                    throw new System.Security.VerificationException("Different realm reported by Endpoint, operation cancelled");
                }

                httpReq = (HttpWebRequest)WebRequest.Create(_Connection.HostUri);
                httpReq.ServerCertificateValidationCallback += OnCertificateValidation;
                httpReq.PreAuthenticate = true;
                httpReq.Pipelined = true;
                // The group name is a SHA-384 hex digest of host, user name and password. Requests
                // with different credentials therefore do not share pooled connections, and the
                // raw password is not used as the group name.
                httpReq.ConnectionGroupName = emaUtils.StrToHexSHA384(Connection.HostUri.Host + ":" + _Connection.UserName + ":" + _Connection.Password);
                httpReq.Timeout = 15000;
                httpReq.Credentials = _credentials;
                httpReq.Proxy = _Connection.Proxy;
                if (_X509CertificateCollection != null)
                    httpReq.ClientCertificates = _X509CertificateCollection;

                httpReq.Method = "POST";
                httpReq.ContentType = "application/soap+xml;charset=UTF-8";
                // ContentLength must equal the bytes written below, both taken from the same
                // stream.
                httpReq.ContentLength = postData.Length;
                httpReq.Referer = "";

                Stream stOut = httpReq.GetRequestStream();
                stOut.Write(postData.ToArray(), 0, (int)postData.Length);
                stOut.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            HttpWebResponse webResp = null;
            try
            {
                webResp = (HttpWebResponse)httpReq.GetResponse();
                if (webResp == null)
                    throw new System.Net.WebException("Invalid HttpResponse");
            }
            catch (WebException web)
            {
                // Only an error that carries a response body is examined; timeouts and connection
                // failures are rethrown as they are.
                if (web.Response != null)
                {
                    try
                    {
                        resp.Load(web.Response.GetResponseStream());
                        return;
                    }
                    catch (XmlException)
                    {
                        throw web;
                    }
                    finally
                    {
                        web.Response.Close();
                    }
                }
                throw web;
            }

            try
            {
                resp.Load(webResp.GetResponseStream());
            }
            catch (XmlException ex)
            {

                // An unparsable success body is reported as WebException, which WSManSendReceive
                // converts into WSManException.
                throw new WebException("XmlException occurred", ex);
            }
            finally
            {
                webResp.Close();
            }


        }

        #region IWSManClient implementation
        
        /// <summary>
        /// Sends the resource as the body of a Create. The first reply element is wrapped in a
        /// CimReference named "ResourceCreated", using that element's namespace and inner XML.
        /// </summary>
        public CimReference Create(Uri resourceUri, XmlElement resource)
        {
            if (resourceUri == null)
            {
                throw new System.ArgumentNullException("resourceUri");
            }
            if (resource == null)
            {
                throw new System.ArgumentNullException("resource");
            }

            Header header = new Header();
            header.Action = CREATE;
            header.ResourceURI = resourceUri.AbsoluteUri;
            XmlElement[] input = new XmlElement[] { resource };
            XmlElement[] output = null;
            try
            {
                WSManSendReceive(header, input, ref output);
            }
            catch (WSManException)
            {
                throw;
            }

            return new CimReference("ResourceCreated", output[0].NamespaceURI, output[0].InnerXml);
            
        }
        
        /// <summary>
        /// With null or empty selectors, AddSelectors returns null and the request targets the
        /// resource URI alone.
        /// </summary>
        public void Delete(Uri resourceUri, IEnumerable<Key> selectors)
        {
            if (resourceUri == null)
            {
                throw new System.ArgumentNullException("resourceUri");
            }

            Header header = new Header();
            header.Action = DELETE;
            header.ResourceURI = resourceUri.AbsoluteUri;
            header.Any = AddSelectors(selectors);

            XmlElement[] input = null;
            XmlElement[] output = null;

            try
            {
                WSManSendReceive(header, input, ref output);
            }
            catch (WSManException)
            {
                throw;
            }
        }
        
        /// <summary>
        /// Delegates to the URI-and-keys overload using the resource URI and keys carried by the
        /// reference.
        /// </summary>
        public void Delete(CimReference reference)
        {
            if (reference == null)
            {
                throw new System.ArgumentNullException("reference");
            }
            Delete(reference.GetResourceUri(), reference.GetKeys());
        }
        
        /// <summary>
        /// Returns only the first element of the reply body.
        /// </summary>
        public XmlElement Get(Uri resourceUri, IEnumerable<Key> selectors)
        {
            if (resourceUri == null)
            {
                throw new System.ArgumentNullException("resourceUri");
            }

            Header header = new Header();
            header.Action = GET;
            header.ResourceURI = resourceUri.AbsoluteUri;
            header.Any = AddSelectors(selectors);

            XmlElement[] input = null;
            XmlElement[] output = null;

            try
            {
                WSManSendReceive(header, input, ref output);
            }
            catch (WSManException)
            {
                throw;
            }

            return output[0];
        }
        
        public XmlElement Get(CimReference resource)
        {
            if (resource == null)
            {
                throw new System.ArgumentNullException("resource");
            }

            return Get(resource.GetResourceUri(), resource.GetKeys());
        }
        
        /// <summary>
        /// The content goes in a one-element body array, which satisfies the body check that
        /// WSManSendReceive makes for Put.
        /// </summary>
        public void Put(Uri resourceUri, XmlElement content, IEnumerable<Key> selectors)
        {
            if (resourceUri == null)
            {
                throw new System.ArgumentNullException("resourceUri");
            }

            Header header = new Header();
            header.Action = PUT;
            header.ResourceURI = resourceUri.AbsoluteUri;
            header.Any = AddSelectors(selectors);

            XmlElement[] input = new XmlElement[] { content };
            XmlElement[] output = null;
            try
            {
                WSManSendReceive(header, input, ref output);
            }
            catch (WSManException)
            {
                throw;
            }
        }
        
        /// <summary>
        /// Sends a fixed Identify element in the identity namespace. Because the Action is
        /// IDENTITY, WSManSendReceive strips the header down to no addressing fields, and the first
        /// reply element is returned.
        /// </summary>
        public XmlElement Identify()
        {

            Header header = new Header();
            header.Action = IDENTITY;

            XmlDocument doc1 = new XmlDocument();
            string xmlString = "<Identify xmlns = \"http://schemas.dmtf.org/wbem/wsman/identity/1/wsmanidentity.xsd\"/>";
            doc1.LoadXml(xmlString);
            XmlElement identifyElement = doc1.DocumentElement;
            XmlElement[] input = new XmlElement[] { identifyElement };
            XmlElement[] output = null;

            try
            {
                WSManSendReceive(header, input, ref output);
            }
            catch (WSManException)
            {
                throw;
            }

            return output[0];
            
        }
        
        /// <summary>
        /// Builds the Enumerate body. Selectors become a SelectorFilter in the selector filter
        /// dialect, and an options.Filter, when present, replaces that filter.
        /// ENUMERATION_BY_OBJECT and null options both leave EnumerationMode null. Each filter is
        /// serialized to text and parsed back, so it can be carried as an XmlElement.
        /// </summary>
        private EnumerateRequest getEnumerateRequest(EnumerationOptions options, IEnumerable<Key> selectors)
        {

            XmlElement enhancedFilter = null;
            EnumerateRequest enumerateRequest = new EnumerateRequest();
            enumerateRequest.EnumerationMode = null;
            enumerateRequest.filter = null;

            if (selectors != null)
            {
                SelectorFilter filter = new SelectorFilter();
                filter.Any = AddSelectors(selectors);
                filter.Dialect = "http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter";

                XmlDocument doc1 = new XmlDocument();

                XmlSerializer filterSer = new XmlSerializer(typeof(SelectorFilter));
                StringWriter filterStr = new StringWriter();
                filterSer.Serialize(filterStr, filter);
                doc1.LoadXml(filterStr.ToString());
                enhancedFilter = doc1.DocumentElement;
            }
            if (options != null)
            {
                if (options.EnumMode == EnumerationOptions.EnumerationMode.ENUMERATION_BY_OBJECT)
                {
                    enumerateRequest.EnumerationMode = null;
                }
                else if (options.EnumMode == EnumerationOptions.EnumerationMode.ENUMERATION_REFERENCE)
                {
                    enumerateRequest.EnumerationMode = WSMAN_ENUM_EPR;
                }
                else if (options.EnumMode == EnumerationOptions.EnumerationMode.ENUMERATION_OBJ_AND_REFERENCE)
                {
                    enumerateRequest.EnumerationMode = WSMAN_ENUM_OBJ_N_EPR;
                }
                if (options.Filter != null)
                {
                    XmlDocument doc1 = new XmlDocument();
                    XmlSerializer filterSer = new XmlSerializer(options.Filter.GetType());
                    StringWriter filterStr = new StringWriter();
                    filterSer.Serialize(filterStr, options.Filter);
                    doc1.LoadXml(filterStr.ToString());
                    enhancedFilter = doc1.DocumentElement;
                }
            }
            enumerateRequest.filter = enhancedFilter;
            return enumerateRequest;
        }
        
        /// <summary>
        /// Runs the enumeration protocol. An Enumerate call returns a context; Pull requests are
        /// then repeated until a response carries no EnumerationContext. From every returned item,
        /// each child node with non-empty text is collected, and nodes with empty text are dropped.
        /// The results are returned in arrival order as one array.
        /// </summary>
        public XmlElement[] Enumerate(Uri resourceUri, IEnumerable<Key> selectors, EnumerationOptions options)
        {
            if (resourceUri == null)
            {
                throw new System.ArgumentNullException("resourceUri");
            }
            PullResponse enumerateResponse = new PullResponse();
            ArrayList al = new ArrayList();
            Header header = new Header();
            header.Action = ENUMERATE;
            header.ResourceURI = resourceUri.AbsoluteUri;

            XmlDocument doc = new XmlDocument();

            EnumerateRequest enumerateRequest = getEnumerateRequest(options, selectors);
            XmlSerializer enumerateSer = new XmlSerializer(enumerateRequest.GetType());
            StringWriter enumerateWriter = new StringWriter();
            enumerateSer.Serialize(enumerateWriter, enumerateRequest);
            doc.LoadXml(enumerateWriter.ToString());
            XmlElement[] input = new XmlElement[] { doc.DocumentElement };
            XmlElement[] output = null;
            try
            {
                WSManSendReceive(header, input, ref output);


                header.Action = PULL;

                Pull pull = new Pull();
                // The context is read from the first EnumerationContext element of the Enumerate
                // reply, in any namespace; every Pull reuses the element built from it.
                pull.EnumerationContext = output[0].GetElementsByTagName(WSMAN_ENUM_CONTEXT, "*")[0].InnerText;
                XmlSerializer pullSer = new XmlSerializer(pull.GetType());
                StringWriter pullWrit = new StringWriter();
                pullSer.Serialize(pullWrit, pull);
                doc.LoadXml(pullWrit.ToString());

                input[0] = doc.DocumentElement;
                output = null;
                XmlSerializer pullResSer = new XmlSerializer(enumerateResponse.GetType());
                do
                {
                    WSManSendReceive(header, input, ref output);
                    enumerateResponse = (PullResponse)pullResSer.Deserialize(new StringReader(output[0].OuterXml));
                    foreach (XmlElement item in enumerateResponse.Items)
                    {
                        foreach (XmlNode node in item.ChildNodes)
                        {
                            if (node.InnerText != "")
                            {
                                al.Add(node);
                            }
                        }
                    }

                }

                while (enumerateResponse.EnumerationContext != null);

            }
            catch (WSManException)
            {
                throw;
            }
            finally
            {
                // A context still held here means the loop was left by an exception, so a Release
                // is sent for it. A normal finish ends with a null context and sends nothing. An
                // exception thrown by the Release call replaces the one in flight.
                if (enumerateResponse.EnumerationContext != null)
                {
                    header.Action = RELEASE;
                    Release release = new Release();
                    release.EnumerationContext = enumerateResponse.EnumerationContext;
                    XmlSerializer releaseSer = new XmlSerializer(release.GetType());
                    StringWriter releaseStr = new StringWriter();
                    releaseSer.Serialize(releaseStr, release);
                    doc.LoadXml(releaseStr.ToString());
                    input[0] = doc.DocumentElement;

                    try
                    {
                        WSManSendReceive(header, input, ref output);
                    }
                    catch (WSManException)
                    {
                        throw;
                    }

                }

            }
            return (XmlElement[])al.ToArray(typeof(XmlElement));

        }
        
        /// <summary>
        /// Same as the three-argument Enumerate with null options, so the default object
        /// enumeration mode is used.
        /// </summary>
        public XmlElement[] Enumerate(Uri resourceUri, IEnumerable<Key> selectors)
        {
            return Enumerate(resourceUri, selectors, null);
        }
        
        /// <summary>
        /// The action URI goes into the header unchanged, and the request element is sent as the
        /// whole body. The first reply element is returned.
        /// </summary>
        public XmlElement Invoke(Uri resourceUri, Uri actionUri, XmlElement request, IEnumerable<Key> selectors)
        {
            if (resourceUri == null)
            {
                throw new System.ArgumentNullException("resourceUri");
            }
            if (actionUri == null)
            {
                throw new System.ArgumentNullException("actionUri");
            }
            if (request == null)
            {
                throw new System.ArgumentNullException("request");
            }

            Header header = new Header();
            header.Action = actionUri.AbsoluteUri;
            header.ResourceURI = resourceUri.AbsoluteUri;
            header.Any = AddSelectors(selectors);

            XmlElement[] input = new XmlElement[] { request };
            XmlElement[] output = null;
            try
            {
                WSManSendReceive(header, input, ref output);
            }
            catch (WSManException)
            {
                throw;
            }

            return output[0];
        }
        
        /// <summary>
        /// The whole SubscribeInfo is serialized as the body, and its Keys also become the header's
        /// selectors.
        /// </summary>
        public XmlElement Subscribe(Uri resourceUri, SubscribeInfo info)
        {
            if (resourceUri == null)
            {
                throw new ArgumentNullException("resourceUri");
            }
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            Header header = new Header();
            header.Action = SUBSCRIBE;
            header.ResourceURI = resourceUri.AbsoluteUri;
            header.Any = AddSelectors(info.Keys);

            XmlDocument doc1 = new XmlDocument();

            XmlSerializer filterSer = new XmlSerializer(typeof(SubscribeInfo));
            StringWriter filterStr = new StringWriter();
            filterSer.Serialize(filterStr, info);
            doc1.LoadXml(filterStr.ToString());
            XmlElement[] input = new XmlElement[] { doc1.DocumentElement };
            XmlElement[] output = null;
            try
            {
                WSManSendReceive(header, input, ref output);
            }
            catch (WSManException)
            {
                throw;
            }

            return output[0];
        }
        
        /// <summary>
        /// Sends an Unsubscribe with selectors but no body.
        /// </summary>
        public void Unsubscribe(Uri resourceUri, IEnumerable<Key> selectors)
        {
            if (resourceUri == null)
            {
                throw new ArgumentNullException("resourceUri");
            }

            Header header = new Header();
            header.Action = UNSUBSCRIBE;
            header.ResourceURI = resourceUri.AbsoluteUri;
            header.Any = AddSelectors(selectors);

            XmlElement[] input = null;
            XmlElement[] output = null;

            try
            {
                WSManSendReceive(header, input, ref output);
            }
            catch (WSManException)
            {
                throw;
            }

        }
        
        /// <summary>
        /// Returns the Namespace of the type's own XmlRootAttribute; inherited attributes and
        /// subclasses of that attribute are not matched. Without such an attribute it returns an
        /// empty string.
        /// </summary>
        public static string GetResourceUri(Type type)
        {
            if (type == null)
            {
                throw new System.ArgumentNullException("type");
            }
            object[] customAttributes = type.GetCustomAttributes(false);
            foreach (object customVal in customAttributes)
            {
                if (customVal.GetType() == typeof(XmlRootAttribute))
                {
                    return (((System.Xml.Serialization.XmlRootAttribute)(customVal)).Namespace);
                }
            }

            return "";
        }

        /// <summary>
        /// Returns null for null or empty selectors. Otherwise it returns a two-element array whose
        /// slot 0 stays null and whose slot 1 holds a SelectorSet with one Selector per key,
        /// carrying the key's Name attribute.
        /// </summary>
        protected XmlElement[] AddSelectors(IEnumerable<Key> selectors)
        {
            XmlElement[] elements = null;
            if (selectors != null)
            {
                XmlDocument doc = null;

                bool isEmpty = true;
                IEnumerator<Key> it = selectors.GetEnumerator();
                while (it.MoveNext())
                {
                    if (isEmpty)
                    {
                        elements = new XmlElement[2];
                        doc = new XmlDocument();
                        elements[1] = doc.CreateElement(WSMAN, WSMAN_SELECTOR_SET_FIELD, WSMAN_NAMESPACE_URI);
                        isEmpty = false;
                    }
                    Key k = it.Current;

                    XmlElement e = doc.CreateElement(WSMAN, WSMAN_SELECTOR_FIELD, WSMAN_NAMESPACE_URI);
                    e.SetAttribute(WSMAN_SELECTOR_NAME, k.Name);
                    if (k.cimReference != null)
                    {
                        // A reference key puts the reference's string form inside the selector as
                        // XML.
                        e.InnerXml = k.cimReference.ToString();
                    }
                    else if (k.Value != null)
                    {
                        if (k.Value.GetType().FullName == "System.Byte[]")
                        {
                            var byteArray = (Object)k.Value;
                            // A byte array value becomes Base64 text; for example, bytes 1, 2, 3
                            // are written as "AQID".
                            e.InnerText = System.Convert.ToBase64String((byte[])byteArray);
                        }
                        else
                        {
                            // Any other value is assigned as InnerXml, so it must be a well-formed
                            // XML fragment. A key with neither a reference nor a value yields a
                            // Selector with only its Name.
                            e.InnerXml = k.Value;
                        }
                    }
                    elements[1].AppendChild(e);
                }
            }
            return elements;

        }
        
        /// <summary>
        /// Maps a resource's root element to a type. It first tries the local name alone. It then
        /// tries a nested type named after the last segment of the namespace: a namespace ending in
        /// "/CIM_Foo" with local name "CIM_Foo" gives "MOF_CLASSES.CIM_FooType+CIM_Foo". Finally it
        /// tries "MOF_CLASSES.CIM_FooType", which throws TypeLoadException if not found. Without
        /// assembly-qualified names, Type.GetType searches only the calling assembly and the core
        /// library.
        /// </summary>
        public static Type GetType(String resource)
        {
            XmlDocument doc1 = new XmlDocument();
            doc1.LoadXml(resource);
            Type type = Type.GetType(doc1.DocumentElement.LocalName);
            if (type == null)
            {
                string ns = doc1.DocumentElement.NamespaceURI;
                int startIndex = ns.LastIndexOf("/");
                ns = ns.Substring(startIndex + 1) + "Type+";
                type = Type.GetType("MOF_CLASSES." + ns + doc1.DocumentElement.LocalName);
                if (type == null)
                {
                    type = Type.GetType("MOF_CLASSES." + doc1.DocumentElement.LocalName + "Type", true);
                }
            }
            return type;
        }


         /// <summary>
         /// Reads the fault element into a Fault object through XmlSerializer, using its outer XML.
         /// </summary>
         private static Fault DeserializeWSManFault(XmlElement XmlFault)
        {

            Fault FaultObj = new Fault();
            XmlSerializer serializer = new XmlSerializer(FaultObj.GetType());
            FaultObj = (Fault)serializer.Deserialize(new System.IO.StringReader(XmlFault.OuterXml));
            return FaultObj;
        }
        #endregion
    }
}
