/*
 * Builds an HTTP Digest Authorization header value from digest parameters carried in a query,
 * given either as a raw query string or as a parsed collection. Either parse method fills the
 * private fields, creates a fresh client nonce and a process-wide nonce count, can replace a "*"
 * HA value with an MD5 of user, realm and password, and then computes the response.
 * CreateAuthHeader only formats those fields, so it gives useful output only after one of the
 * parse methods has run.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.PitMMitigation;
using DigestComputer = MeshServersCommon.code.PitMMitigation.DigestComputer;

namespace MeshAjaxServer.code.ProcessContext {

    public class DigestAuthInfo {
        private readonly IProcessContextUtility _processContextUtility;
        private readonly IRandomStringGenerator _randomStringGenerator;
        /// <summary>
        /// One instance holds the values of one request; each parse call overwrites all of them.
        /// </summary>
        private string _username, _realm, _nonce, _uri, _qop, _nonceCount, _cNonce, _response, _ha, _opaque;

        private const string QueryKeyForRealm = "RL";
        private const string QueryKeyForNonce = "NO";
        private const string QueryKeyForQop = "QO";
        private const string QueryKeyForHa = "HA";
        private const string QueryKeyForOpaque = "OP";
        public const string QueryKeyForUserName = "UN";
        public const string DigestFlag = "D";
        public const int CNonceLength = 32;
        /// <summary>
        /// The nonce count is written as eight uppercase hex digits, so counter 26 becomes
        /// "0000001A".
        /// </summary>
        private const string NonceCountToStringFormat = "X08";
        public const string WildCard = "*";
        private const string SpaceAsciiCoding = "%20";
        public DigestAuthInfo(IProcessContextUtility processContextUtility, IRandomStringGenerator randomStringGenerator) {
            _processContextUtility = processContextUtility;
            _randomStringGenerator = randomStringGenerator;
        }

        public void ParseRequestQueryInString(string queryString, string uri, string httpMethod, string userName, string password, bool isCheckingAuthSwap, bool isUserNameFirstQuery) {
            // With isUserNameFirstQuery the user name must directly follow "?"; otherwise the
            // first "UN=" anywhere in the string matches, while every other key must follow "&".
            var queryKey = isUserNameFirstQuery ? "?" + QueryKeyForUserName + "=" : QueryKeyForUserName + "=";
            _username = _processContextUtility.GetUrlArgValue(queryString, queryKey);
            // Only %20 is turned back into a space here; any other escape in the realm stays
            // encoded.
            _realm = _processContextUtility.GetUrlArgValue(queryString, "&" + QueryKeyForRealm + "=").Replace(SpaceAsciiCoding, " ");
            _nonce = _processContextUtility.GetUrlArgValue(queryString, "&" + QueryKeyForNonce + "=");
            _uri = uri;
            _qop = _processContextUtility.GetUrlArgValue(queryString, "&" + QueryKeyForQop + "=");
            _cNonce = _randomStringGenerator.GenerateRandomString(CNonceLength, true);
            _ha = _processContextUtility.GetUrlArgValue(queryString, "&" + QueryKeyForHa + "=");
            _opaque = _processContextUtility.GetUrlArgValue(queryString, "&" + QueryKeyForOpaque + "=");
            _nonceCount = GetNewNonceCounter().ToString(NonceCountToStringFormat);
            // The qop value is fully URL-decoded, so "auth%2Cauth-int" becomes "auth,auth-int"
            // before ComputeResponse splits it on commas.
            _qop = HttpUtility.UrlDecode(_qop);
            // HA is replaced only when swap checking is on, HA is the literal "*" and both
            // credentials are given; it becomes the MD5 of "user:realm:password", and the supplied
            // user name then replaces the one from the query.
            if (isCheckingAuthSwap && string.CompareOrdinal(_ha, "*") == 0 && userName != null && password != null) {
                _ha = GetMd5HexHash(userName + ":" + _realm + ":" + password);
                _username = userName;
            }
            ComputeResponse(httpMethod);
        }

        public void ParseRequestQueryInNameValueCollection(System.Collections.Specialized.NameValueCollection queryString, string uri, string httpMethod, string userName, string password) {
            if (queryString == null) return;
            // In the collection form the user name is read under DigestFlag plus "UN" ("DUN"), and
            // the "*" swap needs no extra flag.
            _username = queryString[DigestFlag + QueryKeyForUserName];
            _realm = queryString[QueryKeyForRealm].Replace(SpaceAsciiCoding, " ");
            _nonce = queryString[QueryKeyForNonce];
            _uri = uri;
            _qop = queryString[QueryKeyForQop];
            _cNonce = _randomStringGenerator.GenerateRandomString(CNonceLength, true);
            _ha = queryString[QueryKeyForHa];
            _opaque = queryString[QueryKeyForOpaque];
            _nonceCount = GetNewNonceCounter().ToString(NonceCountToStringFormat);
            if (string.CompareOrdinal(_ha, "*") == 0 && (userName != null && password != null)) {
                _ha = GetMd5HexHash(userName + ":" + _realm + ":" + password);
                _username = userName;
            }
            ComputeResponse(httpMethod);
        }

        private void ComputeResponse(string httpMethod) {
            // A qop list that offers both auth and auth-int is reduced to "auth"; auth-int alone
            // throws NotSupportedException to the caller; any other value is used unchanged.
            if (_qop.Split(',').Any(q => q.Trim() == "auth-int")) {
                if (_qop.Split(',').Any(q => q.Trim() == "auth")) {
                    _qop = "auth";
                }
                else {
                    throw new NotSupportedException("auth-int only not supported in this flow");
                }
            }
            // DigestComputer with an MD5 hasher computes the response from this request's nonce,
            // count, client nonce, qop, method and URI, with the HA value passed in as the
            // precomputed hash.
            _response = new DigestComputer(new DigestHasherMD5()).ComputeDigest(new DigestAccessAuthData {
                Nonce = _nonce,
                NonceCount = _nonceCount,
                ClientNonce = _cNonce,
                Qop = _qop,
                Method = httpMethod,
                Uri = _uri
            }, _ha);
        }

        public string CreateAuthHeader() {
            StringBuilder authHeader = new StringBuilder();
            authHeader.AppendFormat("Digest username=\"{0}\"", _username);
            authHeader.AppendFormat(", realm=\"{0}\"", _realm);
            authHeader.AppendFormat(", nonce=\"{0}\"", _nonce);
            authHeader.AppendFormat(", uri=\"{0}\"", _uri);
            authHeader.AppendFormat(", qop=\"{0}\"", _qop);
            authHeader.AppendFormat(", nc=\"{0}\"", _nonceCount);
            authHeader.AppendFormat(", cnonce=\"{0}\"", _cNonce);
            authHeader.AppendFormat(", response=\"{0}\"", _response);
            // Opaque is added only when the query carried a non-empty value.
            if (!string.IsNullOrEmpty(_opaque)) {
                authHeader.AppendFormat(", opaque=\"{0}\"", _opaque);
            }
            return authHeader.ToString();
        }

        /// <summary>
        /// One counter is shared by all instances; the lock makes each increment-and-read atomic,
        /// so concurrent requests get distinct counts starting at 1.
        /// </summary>
        private static object _lockNonceCounter = new Object();
        private static uint _nonceCounter;

        private static uint GetNewNonceCounter() {
            lock (_lockNonceCounter) return ++_nonceCounter;
        }

        private static string GetMd5HexHash(string input) {
            // Returns the lowercase hex MD5 of the input, encoded with Encoding.Default.
            return MeshUtils.BytesToHex(System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.Default.GetBytes(input))).ToLower();
        }
    }
}
