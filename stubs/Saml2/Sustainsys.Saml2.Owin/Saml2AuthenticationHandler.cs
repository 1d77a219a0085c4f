// Stand-in for Sustainsys.Saml2.Owin.Saml2AuthenticationHandler (package Sustainsys.Saml2.Owin).
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;

namespace Sustainsys.Saml2.Owin
{
    /// <summary>
    /// Answers a 401 that names "Saml2" with a redirect to the default identity provider's single
    /// sign-on address, carrying a SAML AuthnRequest (HTTP-Redirect binding, unsigned) and, as
    /// RelayState, the address the challenge asked to return to. The identity provider's answer
    /// is not read by this stand-in, so it signs nobody in.
    /// </summary>
    internal class Saml2AuthenticationHandler : AuthenticationHandler<Saml2AuthenticationOptions>
    {
        protected override Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            return Task.FromResult<AuthenticationTicket>(null);
        }

        protected override Task ApplyResponseChallengeAsync()
        {
            AuthenticationResponseChallenge challenge = LookupChallenge(Options.AuthenticationType, Options.AuthenticationMode);
            IdentityProvider idp = Options.IdentityProviders.Default;
            if (challenge == null || idp == null || idp.SingleSignOnServiceUrl == null)
            {
                return Task.FromResult(0);
            }
            string location = idp.SingleSignOnServiceUrl.AbsoluteUri;
            location += (location.Contains("?") ? "&" : "?") + "SAMLRequest=" + Uri.EscapeDataString(Deflate(BuildAuthnRequest(idp)));
            if (!string.IsNullOrEmpty(challenge.Properties.RedirectUri))
            {
                location += "&RelayState=" + Uri.EscapeDataString(challenge.Properties.RedirectUri);
            }
            Response.Redirect(location);
            return Task.FromResult(0);
        }

        private string BuildAuthnRequest(IdentityProvider idp)
        {
            var spOptions = Options.SPOptions;
            string acs = new Uri(spOptions.PublicOrigin, spOptions.ModulePath.TrimEnd('/') + "/Acs").AbsoluteUri;
            return string.Format(CultureInfo.InvariantCulture,
                "<saml2p:AuthnRequest xmlns:saml2p=\"urn:oasis:names:tc:SAML:2.0:protocol\" xmlns:saml2=\"urn:oasis:names:tc:SAML:2.0:assertion\""
                + " ID=\"id{0:N}\" Version=\"2.0\" IssueInstant=\"{1:yyyy-MM-ddTHH:mm:ssZ}\" Destination=\"{2}\" AssertionConsumerServiceURL=\"{3}\">"
                + "<saml2:Issuer>{4}</saml2:Issuer></saml2p:AuthnRequest>",
                Guid.NewGuid(), DateTime.UtcNow, SecurityElement.Escape(idp.SingleSignOnServiceUrl.AbsoluteUri),
                SecurityElement.Escape(acs), SecurityElement.Escape(spOptions.EntityId.Id));
        }

        private static string Deflate(string xml)
        {
            using (var output = new MemoryStream())
            {
                using (var deflate = new DeflateStream(output, CompressionMode.Compress))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(xml);
                    deflate.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }
    }
}
