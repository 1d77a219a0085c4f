/*
 * AMT user name with its password held in a SecureString; disposing this object disposes the
 * password, and a null password is skipped.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Security;

namespace MeshWebCore.WebApi.Models
{
    public class AmtCredentialsSecuredPassword: IDisposable
    {
        public string UserName { get; set; }

        public SecureString Password { get; set; }
        public void Dispose() {
            Password?.Dispose();
        }
    }
}
