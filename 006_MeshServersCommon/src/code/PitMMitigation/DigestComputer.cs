/*
 * Computes an HTTP Digest response as lowercase hex, using the injected IDigestHasher for every
 * hash. The first overload hashes username, realm and password into HA1 and passes it to the
 * second overload, which also accepts a precomputed HA1. The second overload hashes method and
 * URI, plus the body hash for auth-int, into HA2. It then hashes HA1, nonce, count, client nonce,
 * qop and HA2 together.
 */
using System;
using MeshInterface;
using System.Linq;

namespace MeshServersCommon.code.PitMMitigation
{
    public class DigestComputer
    {
        private IDigestHasher _hasher;

        public DigestComputer(IDigestHasher hasher)
        {
            _hasher = hasher;
        }

        public string ComputeDigest(DigestAccessAuthData data)
        {
            if (data == null)
            {
                return string.Empty;
            }
          var str1 = data.Username + ":" + data.Realm + ":" + data.Password;
          var bytes1 = _hasher.ComputeHash(str1);
          var str2 = MeshUtils.BytesToHex(bytes1).ToLower();
          return ComputeDigest(data, str2);
        }

        public string ComputeDigest(DigestAccessAuthData data, string hash1)
        {
            if (data == null)
            {
                return string.Empty;
            }

            var hash2Data = "";
            // Qop must be non-null. When its comma-separated options include auth-int, as in
            // "auth, auth-int", the body hash is appended to HA2. Qop is then narrowed to
            // "auth-int" in the caller's object, so the final hash uses that single value.
            if(data.Qop.Split(',').Any(q=> q.Trim() == "auth-int"))
            {
                // A null Body is hashed as the empty string.
                hash2Data = ":" + MeshUtils.BytesToHex(_hasher.ComputeHash(data.Body ?? "")).ToLower();
                data.Qop = "auth-int";
            }

            var str3 = data.Method + ":" + data.Uri + hash2Data;
            var bytes3 = _hasher.ComputeHash(str3);
            var str4 = MeshUtils.BytesToHex(bytes3).ToLower();
            var str5 = hash1 + ":" + data.Nonce + ":" + data.NonceCount + ":" + data.ClientNonce + ":" + data.Qop + ":" + str4;
            var bytes5 = _hasher.ComputeHash(str5);
            var str6 = MeshUtils.BytesToHex(bytes5).ToLower();
            return str6;
        }
    }
}
