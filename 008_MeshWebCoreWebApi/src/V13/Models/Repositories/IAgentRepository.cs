/*
 * Declares one asynchronous call that returns a file's bytes for an architecture id.
 */
using MeshServersCommon.code;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IAgentRepository
    {
        System.Threading.Tasks.Task<byte[]> GetFileByArchitectureId(int architectureId);
    }
}
