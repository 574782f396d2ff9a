using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torrimex.AppMonitor.Tests
{
    /// <summary>
    /// Builds and shows the form as Program.Main does, from the shipped settings, and reaches its
    /// private members by reflection. A restart ends at the signature check, on this unsigned
    /// assembly.
    /// </summary>
    public abstract class MonitorTest : IDisposable
    {
        protected static readonly string UnsignedAssemblyPath = typeof(frmAppMonitor).Assembly.Location;
        protected readonly frmAppMonitor Form = new frmAppMonitor();
        protected Process Child;

        protected MonitorTest()
        {
            File.Delete(LogFilePath);
            Form.Show();
            Set("_MonitoredAppPath", UnsignedAssemblyPath);
        }

        protected string LogFilePath
        {
            get { return (string)Get("_LogFilePath"); }
        }

        protected System.Windows.Forms.Timer PollTimer
        {
            get { return (System.Windows.Forms.Timer)Get("_PollTimer"); }
        }

        protected System.Windows.Forms.Timer StartupTimer
        {
            get { return (System.Windows.Forms.Timer)Get("_ApplicationStartupTimer"); }
        }

        protected ListBox OutputList
        {
            get { return (ListBox)Get("lstOutput"); }
        }

        protected object Get(string name)
        {
            return typeof(frmAppMonitor).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        protected void Set(string name, object value)
        {
            typeof(frmAppMonitor).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, value);
        }

        protected object Call(string name, params object[] args)
        {
            MethodInfo method = Array.Find(typeof(frmAppMonitor).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                                           m => m.Name == name && m.GetParameters().Length == args.Length);
            return method.Invoke(Form, args);
        }

        /// <summary>
        /// Hands the form a child process the way StartApp's lines after the signature check do.
        /// </summary>
        protected void HandChild(string path, string arguments)
        {
            Child = new Process();
            Child.StartInfo = new ProcessStartInfo(path, arguments);
            Set("_MonitoredAppProcess", Child);
            Set("_MonitoredApplicationStartupCompleted", false);
            Child.Exited += (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), Form, "_MonitoredApplication_Exited");
            Child.EnableRaisingEvents = true;
            StartupTimer.Start();
            Child.Start();
        }

        /// <summary>
        /// True once StartApp has run again and stopped at the signature check.
        /// </summary>
        protected bool Restarted()
        {
            Process process = (Process)Get("_MonitoredAppProcess");
            return process != Child && process.StartInfo.FileName == UnsignedAssemblyPath;
        }

        /// <summary>
        /// Pumps the form's messages, so timers and Invoke run, until the condition holds.
        /// </summary>
        protected static bool WaitFor(Func<bool> condition)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > 20000)
                {
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        protected static bool NotificationShown(params string[] lines)
        {
            string text = String.Join(Environment.NewLine, lines);
            foreach (Form form in Application.OpenForms)
            {
                if (!(form is frmAppMonitor) && form.Controls[0].Text == text)
                {
                    return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
            try
            {
                if (!Form.IsDisposed)
                {
                    Form.Close();
                }
            }
            catch (InvalidOperationException)
            {
                // KillApp asks HasExited of a process that stopped at the signature check.
            }
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Close();
            }
            // Closing the form kills the child without waiting, so its exit is awaited before a
            // second kill, which would fail on a process that is already gone.
            if (Child != null && !Child.WaitForExit(5000))
            {
                Child.Kill();
            }
        }
    }
}
