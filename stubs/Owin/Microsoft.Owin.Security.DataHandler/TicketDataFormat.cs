// Stand-in for Microsoft.Owin.Security.DataHandler.TicketDataFormat (package Microsoft.Owin.Security).
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Security.DataHandler
{
    /// <summary>
    /// Writes a ticket (identity, claims, properties) to bytes, protects them and encodes them as
    /// base64url; reading checks the protection first and gives null for anything not intact.
    /// </summary>
    public class TicketDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        private const int FormatVersion = 1;
        private readonly IDataProtector _protector;

        public TicketDataFormat(IDataProtector protector)
        {
            if (protector == null) throw new ArgumentNullException("protector");
            _protector = protector;
        }

        public string Protect(AuthenticationTicket data)
        {
            return ToBase64Url(_protector.Protect(Serialize(data)));
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            try
            {
                if (string.IsNullOrEmpty(protectedText)) return null;
                byte[] userData = _protector.Unprotect(FromBase64Url(protectedText));
                return userData != null ? Deserialize(userData) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] Serialize(AuthenticationTicket ticket)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    ClaimsIdentity identity = ticket.Identity;
                    writer.Write(FormatVersion);
                    writer.Write(identity.AuthenticationType ?? string.Empty);
                    writer.Write(identity.NameClaimType);
                    writer.Write(identity.RoleClaimType);
                    writer.Write(identity.Claims.Count());
                    foreach (Claim claim in identity.Claims)
                    {
                        writer.Write(claim.Type);
                        writer.Write(claim.Value);
                        writer.Write(claim.ValueType);
                        writer.Write(claim.Issuer);
                        writer.Write(claim.OriginalIssuer);
                    }
                    writer.Write(ticket.Properties.Dictionary.Count);
                    foreach (var item in ticket.Properties.Dictionary)
                    {
                        writer.Write(item.Key);
                        writer.Write(item.Value);
                    }
                }
                return stream.ToArray();
            }
        }

        private static AuthenticationTicket Deserialize(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                if (reader.ReadInt32() != FormatVersion) return null;
                string authenticationType = reader.ReadString();
                var identity = new ClaimsIdentity(authenticationType.Length > 0 ? authenticationType : null, reader.ReadString(), reader.ReadString());
                int claimCount = reader.ReadInt32();
                for (int i = 0; i < claimCount; i++)
                {
                    identity.AddClaim(new Claim(reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString()));
                }
                var properties = new AuthenticationProperties();
                int propertyCount = reader.ReadInt32();
                for (int i = 0; i < propertyCount; i++)
                {
                    properties.Dictionary.Add(reader.ReadString(), reader.ReadString());
                }
                return new AuthenticationTicket(identity, properties);
            }
        }

        private static string ToBase64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
