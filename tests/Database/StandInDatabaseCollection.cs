using Xunit;

namespace Backend.Tests.Database
{
    /// <summary>The database tests share one stand-in database.</summary>
    [CollectionDefinition(Name)]
    public class StandInDatabaseCollection : ICollectionFixture<StandInDatabase>
    {
        public const string Name = "Database";
    }
}
