/*
 * Credential pair that holds the password as a SecureString. Disposing the object disposes that
 * string, and a null password is skipped.
 */
using System;
using System.Security;
using System.Security.Cryptography;

namespace MeshWebCore.WebApi.V13.Models
{
    public class AmtCredentialsSecuredPassword : IDisposable
    {
        public string UserName { get; set; }
        public SecureString Password { get; set; }

        public void Dispose()
        {
            Password?.Dispose();
        }
    }
}
