using StorageHealthMonitor;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void Levels_are_ordered_by_severity()
    {
        Assert.True(Level.Critical > Level.Warning);
    }
}
