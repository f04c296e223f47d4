/*
 * Checks that the launcher's Main returns exit code 1 for command lines it rejects. It also checks
 * that the watchdog form reports a bad timing window by writing an error receipt into its root
 * directory.
 */
using System;
using System.IO;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void UnknownCommandLinesExitOne()
    {
        Assert.Equal(1, CairnAtomicLauncher.Main(new string[0]));
        // Both the guardian and the supervisor forms are rejected when the protocol value is
        // other-1.
        Assert.Equal(1, CairnAtomicLauncher.Main(new[] { "guardian", "--protocol", "other-1", "--owner-pid", "1", "--run", "00000000-0000-0000-0000-000000000000" }));
        Assert.Equal(1, CairnAtomicLauncher.Main(new[] { "supervisor", "--protocol", "other-1", "--guardian-pid", "1", "--guardian-birth", "1", "--run", "00000000-0000-0000-0000-000000000000" }));
    }

    [Fact]
    public void WatchdogRefusesAnInvalidWindowWithAnErrorReceipt()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(root);
        try
        {
            // Each window breaks one rule: an end equal to the start, a span of 180001, a zero
            // third value, or a third value of 10001.
            foreach (string[] window in new[] { new[] { "100", "100", "5" }, new[] { "100", "180101", "5" }, new[] { "100", "200", "0" }, new[] { "100", "200", "10001" } })
            {
                // Deleting the receipt first ensures each assertion reads text written in the same
                // iteration; File.Delete does not throw when the file is absent.
                File.Delete(Path.Combine(root, "guardian-error"));
                Assert.Equal(1, CairnAtomicLauncher.Main(new[] { root, "1", "0", window[0], window[1], window[2] }));
                Assert.Equal("invalid guardian window", File.ReadAllText(Path.Combine(root, "guardian-error")));
            }
            // Five arguments, one short of the window form, also exit with 1.
            Assert.Equal(1, CairnAtomicLauncher.Main(new[] { root, "1", "0", "100", "200" }));
        }
        finally { Directory.Delete(root, true); }
    }
}
