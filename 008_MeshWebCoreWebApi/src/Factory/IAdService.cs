/*
 * Declares asynchronous directory queries: whether a security group exists, a user's email, and a
 * user's security groups.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Graph.Models;

namespace MeshWebCore.WebApi.Factory
{
    public interface IAdService
    {
        Task<bool> SecurityGroupExists(string groupName);
        Task<string> GetDomainUserEmail(string userName);
        Task<List<string>> GetSecurityGroups(string userName, List<string> groupNames);
    }
}
