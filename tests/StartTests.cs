/*
 * Checks that the constructor takes its limits from the shipped settings and that showing the form
 * starts the restart event thread. It also checks that StartApp reports the missing monitored
 * program and stops before starting an unsigned assembly.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace Torrimex.AppMonitor.Tests
{
    public class StartTests : MonitorTest
    {
        [Fact]
        public void FormIsBuiltFromTheShippedSettingsAndShowingItRunsLoad()
        {
            Assert.Equal(1500000000L, Get("_MaxVirtualMemorySize"));
            Assert.Equal(10000, Get("_MaxHandles"));
            Assert.Equal(10000, Get("_TimeToWaitForGracefulApplicationShutdown"));
            Assert.Equal(5000, PollTimer.Interval);
            Assert.NotNull(Get("_RestartEventHandlerThread"));
        }

        [Fact]
        public void StartAppReportsAMissingProgramAndRefusesAnUnsignedAssembly()
        {
            // Showing the form in the base constructor has already run Load, which raised this
            // notification.
            Assert.True(NotificationShown("MonitoredApp.exe  not found"));

            Call("StartApp");

            Process process = (Process)Get("_MonitoredAppProcess");
            Assert.Equal(UnsignedAssemblyPath, process.StartInfo.FileName);
            // The process object exists but was never started, so reading Id throws.
            Assert.Throws<InvalidOperationException>(() => process.Id);
            // StartApp returns before it starts the startup timer.
            Assert.False(StartupTimer.Enabled);
        }
    }
}
