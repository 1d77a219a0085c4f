/*
 * Asynchronously fetches an agent file's bytes for an architecture id.
 */
using MeshWebCore.WebApi.Helpers;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IAgentRepository
    {
        Task<byte[]> GetFileByArchitectureId(int architectureId);
    }
}
