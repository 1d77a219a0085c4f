/*
 * Returns the binary of the highest-version active agent for the given architecture code, reading
 * it from the entity data model in a short-lived context, or null when no active agent matches.
 */
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using MeshWebCore.WebApi.V13.Models.EntityData;

namespace MeshWebCore.WebApi.V13.Models.Repositories {
    public class AgentRepository : IAgentRepository {
        public enum ArchitectureEnum {
            Win64Console = 2,
            Win64Service = 4,
        };

        public async Task<byte[]> GetFileByArchitectureId(int architectureId) {

            using (var _dbcontext = new EmaEntityDataModel()) {

                // Versions are sorted descending and only the first match is loaded, so with
                // several active versions the newest one wins.
                MeshAgent agent =
                    await _dbcontext.MeshAgents
                    .Where(odata => odata.Architecture == architectureId && odata.Active == true)
                    .OrderByDescending(x => x.Version)
                    .FirstOrDefaultAsync();

                if (agent != null)
                    return agent.AgentBinary;
                else
                    return null;
            }
        }
    }
}
