/*
 * Checks what happens when the child fails before startup completes. An early exit with no
 * recovery program leads straight to a restart. A missing startup signal lets the startup timer
 * fire, which kills the child, runs the recovery program and then restarts.
 */
using System.Diagnostics;
using Xunit;

namespace Torrimex.AppMonitor.Tests
{
    public class StartupTests : MonitorTest
    {
        [Fact]
        public void ExitBeforeStartupWithNoRecoveryProgramStartsTheProgramAgainWithPolling()
        {
            Set("_RecoveryAppPath", "");
            HandChild("/bin/sh", "-c \"exit 3\"");

            Assert.True(WaitFor(Restarted));
            Assert.True(PollTimer.Enabled);
        }

        [Fact]
        public void NoStartupSignalKillsTheProgramAndRunsRecoveryThenStartsAgain()
        {
            Set("_RecoveryAppPath", "/bin/sleep");
            Set("_RecoveryAppArguments", "1");
            // A 200 ms interval makes the startup timer fire long before the 30-second child would
            // end.
            StartupTimer.Interval = 200;
            HandChild("/bin/sleep", "30");

            Assert.True(WaitFor(() => Get("_RecoveryAppProcess") != null));
            Assert.Equal("/bin/sleep", ((Process)Get("_RecoveryAppProcess")).StartInfo.FileName);
            Assert.True(Child.HasExited);
            Assert.True(WaitFor(Restarted));
            Assert.True(PollTimer.Enabled);
        }
    }
}
