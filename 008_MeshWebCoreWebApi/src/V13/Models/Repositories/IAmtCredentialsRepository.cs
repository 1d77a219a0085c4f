/*
 * Declares lookups keyed by endpoint id bytes for the AMT setup record and the MEBx password, plus
 * parsing a record's credentials.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using System.Net;
using System.Security;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IAmtCredentialsRepository
    {
        AmtCredentialsSecuredPassword ParseAmtCredentials(AmtSetup<SecureString> amtSetupRecord);
        NetworkCredential GetMebxPassword(byte[] endpointId);
        AmtSetup<SecureString> GetAmtSetupRecord(byte[] endpointId);
    }
}
