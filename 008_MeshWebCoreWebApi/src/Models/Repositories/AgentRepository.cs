using System.Data.Entity;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Models.EntityData;
using System.Linq;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class AgentRepository : IAgentRepository
    {
        /// <summary>
        /// Type of agent
        /// </summary>
        public enum ArchitectureEnum
        {
            /// <summary>
            /// Compared against MeshAgent.Architecture. The lookup takes a plain int, so values
            /// outside this enum are not rejected.
            /// </summary>
            Win64Console = 2,
            Win64Service = 4
        }

        /// <summary>
        /// Get the newest active agent for an architecture as an array of bytes
        /// </summary>
        /// <param name="architectureId"></param>
        /// <returns></returns>
        public async Task<byte[]> GetFileByArchitectureId(int architectureId)
        {
            using (EmaEntityDataModel _dbcontext = new EmaEntityDataModel())
            {
                // Only active rows count and the highest Version wins. With no match the method
                // returns null.
                MeshAgent release = await _dbcontext.MeshAgents
                    .Where(g => g.Architecture == architectureId && g.Active == true)
                    .OrderByDescending(x => x.Version)
                    .FirstOrDefaultAsync();

                if (release != null)
                {
                    return release.AgentBinary;
                }
            }
            return null;
        }
    }
}
