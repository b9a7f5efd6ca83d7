using Xunit;

namespace BackEnd.Tests
{
    // Test classes that use the databases run one after the other.
    [CollectionDefinition("Database", DisableParallelization = true)]
    public class DatabaseCollection { }
}
