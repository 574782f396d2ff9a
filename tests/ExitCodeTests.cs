/*
 * Checks what happens when the child exits after startup has completed, for each exit code. Exit
 * code 1 leads to Alternate Program 1 and then a restart with "/alt_1" as the arguments. Exit code
 * 2 has no alternate program and leads straight to a restart. Exit code 0 shows "Application
 * Exited" and restarts. In every case polling is running afterwards.
 */
using System.Diagnostics;
using Xunit;

namespace Torrimex.AppMonitor.Tests
{
    public class ExitCodeTests : MonitorTest
    {
        [Fact]
        public void ExitCodeNRunsAlternateProgramNThenStartsTheProgramWithAltNAndPolling()
        {
            HandChild("/bin/sh", "-c \"exit 1\"");
            // Marking startup complete sends the exit down the post-startup path, not the recovery
            // path that StartupTests covers.
            Set("_MonitoredApplicationStartupCompleted", true);

            Assert.True(WaitFor(() => NotificationShown("Application Exited", "Starting:", "Alternate Program 1")));
            Assert.True(WaitFor(Restarted));
            Assert.True(NotificationShown("Alternate Program 1 Exited", "Restarting Application..."));
            // The restarted process receives the alternate program's argument, "/alt_1".
            Assert.Equal("/alt_1", ((Process)Get("_MonitoredAppProcess")).StartInfo.Arguments);
            Assert.True(PollTimer.Enabled);
        }

        [Fact]
        public void ExitCodeWithNoAlternateProgramStartsTheProgramAgainWithPolling()
        {
            HandChild("/bin/sh", "-c \"exit 2\"");
            Set("_MonitoredApplicationStartupCompleted", true);

            Assert.True(WaitFor(Restarted));
            Assert.True(PollTimer.Enabled);
        }

        [Fact]
        public void ExitCodeZeroStartsTheProgramAgainWithPolling()
        {
            HandChild("/bin/sh", "-c \"exit 0\"");
            Set("_MonitoredApplicationStartupCompleted", true);

            Assert.True(WaitFor(Restarted));
            Assert.True(NotificationShown("Application Exited", "Restarting Application..."));
            Assert.True(PollTimer.Enabled);
        }
    }
}
