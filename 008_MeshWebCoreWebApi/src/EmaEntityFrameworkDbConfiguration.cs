/*
 * Registers an Entity Framework configuration that retries SQL Server commands through
 * SqlAzureExecutionStrategy, up to five times, with each wait between tries capped at 2.5 seconds.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.SqlServer;

namespace MeshWebCore.WebApi
{
    public class EmaEntityFrameworkDbConfiguration : DbConfiguration
    {
        private readonly int maxRetryCount = 5;
        private readonly TimeSpan maxDelay = TimeSpan.FromMilliseconds(2500);

        public EmaEntityFrameworkDbConfiguration()
        {
            SetExecutionStrategy("System.Data.SqlClient", () => new SqlAzureExecutionStrategy(maxRetryCount, maxDelay));
        }
    }
}
