/*
 * Declares asynchronous retrieval of a file's bytes by integer architecture id.
 */
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IAgentRepository
    {
        Task<byte[]> GetFileByArchitectureId(int architectureId);
    }
}
