/*
 * Declares parsing of AMT setup records and retrieval of MEBx credentials or setup records by
 * endpoint byte-array id.
 */
using System.Net;
using System.Security;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IAmtCredentialsRepository
    {
        AmtCredentialsSecuredPassword ParseAmtCredentials(AmtSetup<SecureString> amtSetupRecord);
        NetworkCredential GetMebxPassword(byte[] endpointId);
        AmtSetup<SecureString> GetAmtSetupRecord(byte[] endpointId);
    }
}
