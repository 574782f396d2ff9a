/*
 * Checks the two shutdown paths. Closing the form kills the child, ends the restart event thread
 * and stops both timers. A WM_QUERYENDSESSION message kills the child and closes the form.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Torrimex.AppMonitor.Tests
{
    public class ShutdownTests : MonitorTest
    {
        [Fact]
        public void ClosingTheFormKillsTheProgramAndStopsTheEventThreadAndBothTimers()
        {
            HandChild("/bin/sleep", "30");
            PollTimer.Start();
            // The thread and timers are read before Close so that they can still be inspected
            // after the form is disposed.
            Thread eventThread = (Thread)Get("_RestartEventHandlerThread");
            System.Windows.Forms.Timer pollTimer = PollTimer;
            System.Windows.Forms.Timer startupTimer = StartupTimer;

            Form.Close();

            Assert.True(Child.WaitForExit(5000));
            Assert.False(eventThread.IsAlive);
            Assert.False(pollTimer.Enabled);
            Assert.False(startupTimer.Enabled);
        }

        [Fact]
        public void QueryEndSessionKillsTheProgramAndClosesTheForm()
        {
            HandChild("/bin/sleep", "30");

            // 0x0011 is WM_QUERYENDSESSION, the message Windows sends when the session is ending.
            Call("WndProc", Message.Create(Form.Handle, 0x0011, IntPtr.Zero, IntPtr.Zero));

            Assert.True(Child.HasExited);
            Assert.True(Form.IsDisposed);
        }
    }
}
