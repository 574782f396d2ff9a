/*
 * Starts the monitor form on a message loop with a handler that writes unhandled GUI-thread
 * exceptions to the console. ShowNotification builds a small window that nothing else keeps a
 * reference to, and a one-shot Windows Forms timer closes it from the same message loop.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Torrimex.AppMonitor
{
    public static class Program
    {
        [STAThread]
        static void Main()
        {
            // The handler has to be attached before Application.Run, so that exceptions raised on
            // the GUI thread while the form runs reach the console.
            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
            Application.Run(new frmAppMonitor());
        }

        public static void DeregisterThreadExceptionHandler()
        {
            // This removes the earlier handler because delegates to the same static method compare
            // equal.
            Application.ThreadException -= new ThreadExceptionEventHandler(Application_ThreadException);
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Console.WriteLine(e.Exception.ToString());
        }

        public static void ShowNotification(string[] notifications)
        {
            // The default keeps the window up for 5000 ms, which is five seconds.
            ShowNotification(notifications, 5000);
        }

        /// <summary>
        /// Shows the lines in a small top-most window that closes itself after timeout
        /// milliseconds. Called on the GUI thread.
        /// </summary>
        public static void ShowNotification(string[] notifications, int timeout)
        {
            Form notificationForm = new Form();
            notificationForm.Text = "Application Monitor";
            notificationForm.TopMost = true;
            notificationForm.ShowInTaskbar = false;
            notificationForm.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            notificationForm.AutoSize = true;
            notificationForm.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            Label lblNotifications = new Label();
            lblNotifications.AutoSize = true;
            lblNotifications.Padding = new Padding(10);
            // Each array element becomes one line, so {"Application Exited", "Restarting
            // Application..."} shows two lines; the tests match on this exact join.
            lblNotifications.Text = String.Join(Environment.NewLine, notifications);
            notificationForm.Controls.Add(lblNotifications);

            System.Windows.Forms.Timer closeTimer = new System.Windows.Forms.Timer();
            closeTimer.Interval = timeout;
            // The timer disposes itself in its first Tick, so it fires only once. Because it is a
            // Windows Forms timer, the Tick runs on the GUI thread that owns the form.
            closeTimer.Tick += delegate
            {
                closeTimer.Dispose();
                notificationForm.Close();
            };
            closeTimer.Start();
            // Show returns at once, unlike ShowDialog, so the caller carries on while the window
            // stays open.
            notificationForm.Show();
        }
    }
}
