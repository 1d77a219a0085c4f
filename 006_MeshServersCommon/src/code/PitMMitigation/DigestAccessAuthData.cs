/*
 * Carries the inputs of an HTTP Digest calculation for DigestComputer: user, realm, password,
 * nonces, count, method, qop, URI and body. DigestComputer reads these fields and may overwrite
 * Qop.
 */
using System;

namespace MeshServersCommon.code.PitMMitigation
{
    public class DigestAccessAuthData
    {
        public string Username { get; set; }
        public string Realm { get; set; }
        public string Password { get; set; }
        public string Nonce { get; set; }
        public string NonceCount { get; set; }
        public string ClientNonce { get; set; }
        public string Method { get; set; }
        public string Qop { get; set; }
        public string Uri { get; set; }
        public string Body { get; set; }

        public DigestAccessAuthData()
        {
        }
    }
}
