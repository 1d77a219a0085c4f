/*
 * Declares how AMT credentials are obtained: GetAmtSetupRecord fetches a record by endpoint id
 * bytes, ParseAmtCredentials turns that record into credentials, and GetMebxPassword returns a
 * NetworkCredential.
 */
using MeshServersCommon.code;
using System.DirectoryServices;
using System.Net;
using System.Security;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IAmtCredentialsRepository
    {
        AmtCredentialsSecuredPassword ParseAmtCredentials(AmtSetup<SecureString> amtSetupRecord);
        
        NetworkCredential GetMebxPassword(byte[] endpointId);
        
        AmtSetup<SecureString> GetAmtSetupRecord(byte[] endpointId);
    }
}
