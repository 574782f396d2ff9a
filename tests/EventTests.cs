/*
 * Checks how the form reacts to named wait-handle events that are signalled from outside the
 * process. Each test hands the form a running child and signals the event named in the app
 * settings. It then pumps messages through WaitFor until the form's fields show that the event was
 * handled: the startup flag is set and the timer stopped, or the child is restarted.
 */
using System.Configuration;
using System.Threading;
using Xunit;

namespace Torrimex.AppMonitor.Tests
{
    public class EventTests : MonitorTest
    {
        /// <summary>
        /// Opening a handle with the same name reaches the form's event. Set releases one waiting
        /// thread, and the auto-reset event then clears itself.
        /// </summary>
        private static void SetEvent(string settingName)
        {
            using (EventWaitHandle namedEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ConfigurationManager.AppSettings[settingName]))
            {
                namedEvent.Set();
            }
        }

        [Fact]
        public void StartupCompletedEventMarksTheStartupCompleteAndStopsTheStartupTimer()
        {
            // The 30-second sleep keeps the child alive while the event is handled.
            HandChild("/bin/sleep", "30");

            SetEvent("StartupCompletedEventName");

            // Both conditions must hold. The flag alone would pass even if the startup timer kept
            // running.
            Assert.True(WaitFor(() => (bool)Get("_MonitoredApplicationStartupCompleted") && !StartupTimer.Enabled));
        }

        [Fact]
        public void RestartEventRunsTheActionWithThePollTimerStoppedDuringIt()
        {
            // The child ignores SIGTERM, so KillApp waits out the graceful shutdown time.
            Set("_TimeToWaitForGracefulApplicationShutdown", 1000);
            HandChild("/bin/sh", "-c \"trap '' TERM; exec sleep 30\"");
            PollTimer.Start();
            bool pollTimerStoppedDuringAction = false;
            // The observer samples every 10 ms until the child exits and ORs in any disabled
            // reading. A brief stop is therefore recorded even though the timer is running again
            // by the end.
            Thread observer = new Thread(() =>
            {
                while (!Child.HasExited)
                {
                    pollTimerStoppedDuringAction |= !PollTimer.Enabled;
                    Thread.Sleep(10);
                }
            });
            observer.Start();

            SetEvent("RestartApplicationEventName");

            Assert.True(WaitFor(Restarted));
            // The child has exited once Restarted holds, so the observer's loop has ended and Join
            // returns.
            observer.Join();
            Assert.True(pollTimerStoppedDuringAction);
            Assert.True(PollTimer.Enabled);
            Assert.True(NotificationShown("Application Requested Restart", "Restarting Application..."));
        }

        [Fact]
        public void RestartEventIsHandledWhenTheStartupCompletedEventCouldNotBeCreated()
        {
            // The constructor leaves the field null when the event cannot be created.
            Call("StopRestartEventHandlerThread");
            Set("_StartupCompletedEvent", null);
            // Restarting the thread after the field is nulled means the new thread starts without
            // a startup event.
            Call("StartRestartEventHandlerThread");
            HandChild("/bin/sleep", "30");

            SetEvent("RestartApplicationEventName");

            Assert.True(WaitFor(Restarted));
        }
    }
}
