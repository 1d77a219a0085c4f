/*
 * Returns the binary of the active agent with the highest Version for an architecture code, or
 * null when none matches. Each call opens and disposes its own entity context.
 */
using MeshServersCommon.code.DB.Repositories;
using MeshWebCore.WebApi.V12.Models.EntityData;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class AgentRepository : IAgentRepository
    {
        /// <summary>
        /// Known architecture codes; GetFileByArchitectureId takes a plain int and does not
        /// restrict it to these.
        /// </summary>
        public enum ArchitectureEnum
        {
            Win64Console = 2,
            Win64Service = 4
        }
        public async Task<byte[]> GetFileByArchitectureId(int architectureId)
        {
            using (EmaEntityDataModel _dbcontext = new EmaEntityDataModel())
            {
                MeshAgent meshAgent = await _dbcontext.MeshAgents.Where(g => g.Architecture == architectureId && g.Active == true).OrderByDescending(x => x.Version).FirstOrDefaultAsync();
                return (meshAgent != null ? meshAgent.AgentBinary : null);
            }
        }
    }
}
