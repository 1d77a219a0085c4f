/*
 * Pairs an AMT user name with its password held as a SecureString, which Dispose releases.
 */
using MeshWebCore.Common;
using System;
using System.Security;

namespace MeshWebCore.WebApi.V12.Models
{
    public class AmtCredentialsSecuredPassword : IDisposable
    {
        public string UserName { get; set; }

        /// <summary>
        /// Secured String of the Amt password
        /// </summary>
        public SecureString Password { get; set; }

        /// <summary>
        /// The null-conditional call makes disposal a no-op when no password was set.
        /// </summary>
        public void Dispose()
        {
            Password?.Dispose();
        }
    }

}
