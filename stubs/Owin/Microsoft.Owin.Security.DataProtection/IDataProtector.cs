// Stand-in for Microsoft.Owin.Security.DataProtection.IDataProtector (package Microsoft.Owin.Security).
namespace Microsoft.Owin.Security.DataProtection
{
    /// <summary>Encrypts and signs data, and checks and decrypts it.</summary>
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);

        byte[] Unprotect(byte[] protectedData);
    }
}
