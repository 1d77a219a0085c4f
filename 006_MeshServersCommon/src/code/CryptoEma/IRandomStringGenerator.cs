/*
 * Random strings of a given size, alphanumeric only when asked (default false), plus an AMT
 * password.
 */
namespace MeshServersCommon.code.CryptoEma
{
    public interface IRandomStringGenerator
    {
        string GenerateRandomString(int stringSize, bool usesAlphaNumeric = false);
        string GenerateAmtRandomPassword();
    }
}
