using System;

namespace MeshWebCore.WebApi.Frameworks.MicrosoftIdentity.Model
{
    /// <summary>
    /// The PKCE code verifier of one authorization code request, valid until ExpiresUtc.
    /// </summary>
    public class CodeVerifier
    {
        public string Value { get; set; }
        public DateTime ExpiresUtc { get; set; }

        public bool IsExpired => DateTime.UtcNow >= ExpiresUtc;
    }
}
