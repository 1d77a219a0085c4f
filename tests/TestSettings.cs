using Xunit;

// The parts under test keep process-wide state (DBCore's connection, ServicePointManager's
// certificate check), so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
