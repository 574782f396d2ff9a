/*
 * Drives the poll timer's tick, which lists readings in the GUI list box and acts when a threshold
 * is exceeded. The actions tested are Kill, ShowNotification, AttachDebugger and a disabled
 * action. The last test checks the log size cap. The constructor turns on GUI output and hands the
 * form a live child, so each poll reads a running process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Torrimex.AppMonitor.Tests
{
    public class PollTests : MonitorTest
    {
        public PollTests()
        {
            ((CheckBox)Get("chkLogOutputToGui")).Checked = true;
            // The 30-second sleep keeps the child alive through every poll in a test.
            HandChild("/bin/sleep", "30");
        }

        private void Poll()
        {
            // Invoking the handler by reflection runs one poll synchronously, so assertions can
            // follow without WaitFor.
            Call("_PollTimer_Tick", null, EventArgs.Empty);
        }

        [Fact]
        public void HealthyPollListsTheReadingKeepsTheNewestLinesAndLogsNothing()
        {
            Set("_MaxOutputLinesInGui", 12);
            PollTimer.Interval = 100;
            PollTimer.Start();

            // A healthy reading is nine lines, so the second one drops the six oldest lines.
            Assert.True(WaitFor(() => OutputList.Items.Count == 12));
            // After the trim, 18 lines become 12 and the first survivor is the seventh line of the
            // first reading. That line starts with "Threads:".
            Assert.StartsWith("Threads:", (string)OutputList.Items[0]);
            Assert.Contains("Process ID: " + Child.Id, OutputList.Items.Cast<string>());
            // The constructor deleted the log, so a healthy poll must not create it.
            Assert.False(File.Exists(LogFilePath));
        }

        [Fact]
        public void MisbehavingPollIsListedAndLoggedAndKillStartsTheProgramAgain()
        {
            // A threshold of 0 makes any live process exceed the thread limit.
            Set("_MaxThreads", 0);
            Poll();

            Assert.Contains("Application thread count exceeded 0", OutputList.Items.Cast<string>());
            string log = File.ReadAllText(LogFilePath);
            Assert.Contains("Application thread count exceeded 0", log);
            Assert.Contains("Process ID: " + Child.Id, log);
            Assert.Contains("Total Processor Time:", log);
            // The default action kills the child, and the restart then stops at the signature
            // check.
            Assert.True(Child.HasExited);
            Assert.True(Restarted());
        }

        [Fact]
        public void ShowNotificationLeavesTheProgramRunningAndADisabledActionOnlyLogs()
        {
            Set("_MaxThreads", 0);
            Set("_ActionWhenProcessMisbehaving", AppMonitorAction.ShowNotification);
            Poll();

            // The text still ends with "Restarting Application...", yet the child keeps running
            // under this action.
            Assert.True(NotificationShown("Application thread count exceeded 0", "Restarting Application..."));
            Assert.False(Child.HasExited);

            Set("_ActionWhenProcessMisbehaving", AppMonitorAction.Kill);
            ((CheckBox)Get("chkDisableActionWhenProblemDetected")).Checked = true;
            // The log is deleted so that the next assertion sees only the second poll's write.
            File.Delete(LogFilePath);
            Poll();

            Assert.Contains("Application thread count exceeded 0", File.ReadAllText(LogFilePath));
            Assert.False(Child.HasExited);
        }

        [Fact]
        public void AttachDebuggerStartsItWithTheProcessIdAndSkipsPollsOrRestartsWithoutOne()
        {
            Set("_MaxThreads", 0);
            Set("_ActionWhenProcessMisbehaving", AppMonitorAction.AttachDebugger);
            Set("_DebuggerAppPath", "/bin/sleep");
            // The {PID} placeholder is replaced by the child's process id, as the next assertions
            // show.
            Set("_DebuggerAppArguments", "{PID}");
            Poll();

            Process debugger = (Process)Get("_DebuggerAppProcess");
            Assert.Equal(Child.Id.ToString(), debugger.StartInfo.Arguments);
            int lines = OutputList.Items.Count;
            // While a debugger process is recorded, a poll adds nothing to the list.
            Poll();
            Assert.Equal(lines, OutputList.Items.Count);
            Assert.False(Child.HasExited);

            debugger.Kill();
            // The field is cleared only after the debugger's exit is handled, which needs messages
            // to be pumped.
            Assert.True(WaitFor(() => Get("_DebuggerAppProcess") == null));
            // With no debugger path, AttachDebugger falls back to killing and restarting.
            Set("_DebuggerAppPath", "");
            Poll();

            Assert.True(Child.HasExited);
            Assert.True(Restarted());
        }

        [Fact]
        public void LogOverFiftyMegabytesIsDeletedBeforeTheNextAppend()
        {
            using (FileStream log = File.Create(LogFilePath))
            {
                // 52428801 is 50 × 1024 × 1024 + 1, which is one byte over 50 MiB.
                log.SetLength(52428801);
            }

            Call("AppendToLog", "reading");

            // Exact equality shows that the old file was deleted and that nothing else was written
            // with the text.
            Assert.Equal("reading", File.ReadAllText(LogFilePath));
        }
    }
}
