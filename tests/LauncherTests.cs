using Xunit;

public class LauncherTests
{
    [Fact]
    public void UnknownCommandLinesExitOne()
    {
        Assert.Equal(1, CairnAtomicLauncher.Main(new string[0]));
        Assert.Equal(1, CairnAtomicLauncher.Main(new[] { "guardian", "--protocol", "other-1", "--owner-pid", "1", "--run", "00000000-0000-0000-0000-000000000000" }));
    }
}
