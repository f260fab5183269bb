using LanveDex.Core.State;

namespace LanveDex.Tests;

public class RunLockTests
{
    [Fact]
    public void A_second_taker_is_refused_until_the_first_releases()
    {
        var dir = Directory.CreateTempSubdirectory("lanvedex-lock-").FullName;
        try
        {
            var first = RunLock.TryAcquire(dir, "sync");
            Assert.NotNull(first);
            Assert.Null(RunLock.TryAcquire(dir, "sync"));
            Assert.True(RunLock.IsAnotherRunActive(dir));

            first.Dispose();

            Assert.False(RunLock.IsAnotherRunActive(dir));
            using var second = RunLock.TryAcquire(dir, "sync");
            Assert.NotNull(second);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
