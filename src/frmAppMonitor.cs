/*
 * Runs a hidden window that starts one configured executable, watches it, and restarts or replaces
 * it. The constructor reads settings that drive everything. On load the program is started, a
 * background thread waits on two named system events, and a poll timer samples the process's
 * responsiveness, memory, thread and handle counts. The startup-completed event must stop a
 * startup timer before it fires; otherwise the startup is treated as failed and a recovery program
 * runs or the program restarts. After a confirmed startup, the exit code picks the next step.
 * Process and timer changes are marshalled onto the GUI thread, and polls are shown in a list box
 * and logged when limits are broken.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Specialized;

namespace Torrimex.AppMonitor
{
    /// <summary>
    /// Form that owns the monitored process, its timers and the event-waiting thread. Its opacity
    /// is zero and it has no taskbar entry, so it works unseen while its message loop still runs
    /// the timers and Invoke calls.
    /// </summary>
    public class frmAppMonitor : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer _PollTimer;
        private ListBox lstOutput;
        private CheckBox chkLockToBottom;
        private CheckBox chkLogOutputToGui;
        private CheckBox chkDisableActionWhenProblemDetected;
        private System.Windows.Forms.Timer _ApplicationStartupTimer;
        private int _TimeToWaitForGracefulApplicationShutdown; //In milliseconds
        /// <summary>
        /// Reset to false by each StartApp and set true when the startup-completed event arrives;
        /// the exit handler uses it to decide between restart logic and startup-failure handling.
        /// </summary>
        private bool _MonitoredApplicationStartupCompleted;
        private long _MaxVirtualMemorySize; //In bytes
        private long _MaxPrivateMemorySize; //In bytes
        private int _MaxThreads; //ProcessThread object count
        private int _MaxOutputLinesInGui;
        private int _MaxHandles;
        private string _LogFilePath;
        /// <summary>
        /// Background thread created in StartRestartEventHandlerThread; its loop runs while
        /// _RunRestartEventHandlerThread stays true.
        /// </summary>
        private Thread _RestartEventHandlerThread;
        private bool _RunRestartEventHandlerThread;
        private bool _MustBeResponding;
        /// <summary>
        /// Parsed from settings by enum member name; chooses what HandleProcessMisbehaving does and
        /// the action line written in a poll report.
        /// </summary>
        private AppMonitorAction _ActionWhenProcessMisbehaving;
        /// <summary>
        /// Set from the last positive exit code and appended to setting keys such as
        /// "AltExecutablePath_" + id, so each alternate program needs its own numbered settings.
        /// </summary>
        private int _AltId;
        /// <summary>
        /// Alternate program started by StartAltApp; cleared when it exits.
        /// </summary>
        private Process _AltProcess;
        private Process _MonitoredAppProcess;
        /// <summary>
        /// Non-null while a debugger started by AttachDebugger is alive; polling skips all checks
        /// during that time.
        /// </summary>
        private Process _DebuggerAppProcess;
        private Process _RecoveryAppProcess;
        //Event to restart the application.
        private EventWaitHandle _RestartAppEvent;
        //Event to signal the monitored application's startup was successful.
        private EventWaitHandle _StartupCompletedEvent;
        private string _DebuggerAppPath;
        private string _DebuggerAppStartDirectory;
        private string _DebuggerAppArguments;
        private string _MonitoredAppStartDirectory;
        private string _MonitoredAppPath;
        private string _MonitoredAppArguments;
        private string _RecoveryAppStartDirectory;
        private string _RecoveryAppPath;
        private string _RecoveryAppArguments;
        /// <summary>
        /// Snapshot of the application's appSettings section, read once in the constructor and
        /// reused for the numbered alternate-program keys later.
        /// </summary>
        private NameValueCollection _AppSettings;

        /// <summary>
        /// Disposes the designer container, which also disposes both timers because they were
        /// created with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._PollTimer = new System.Windows.Forms.Timer(this.components);
            this.lstOutput = new System.Windows.Forms.ListBox();
            this.chkLockToBottom = new System.Windows.Forms.CheckBox();
            this.chkLogOutputToGui = new System.Windows.Forms.CheckBox();
            this.chkDisableActionWhenProblemDetected = new System.Windows.Forms.CheckBox();
            this._ApplicationStartupTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // lstOutput
            // 
            this.lstOutput.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstOutput.FormattingEnabled = true;
            this.lstOutput.Location = new System.Drawing.Point(5, 51);
            this.lstOutput.Margin = new System.Windows.Forms.Padding(0);
            this.lstOutput.Name = "lstOutput";
            this.lstOutput.Size = new System.Drawing.Size(390, 316);
            this.lstOutput.TabIndex = 0;
            // 
            // chkLockToBottom
            // 
            this.chkLockToBottom.AutoSize = true;
            this.chkLockToBottom.Checked = true;
            this.chkLockToBottom.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkLockToBottom.Dock = System.Windows.Forms.DockStyle.Top;
            this.chkLockToBottom.Location = new System.Drawing.Point(5, 28);
            this.chkLockToBottom.Name = "chkLockToBottom";
            this.chkLockToBottom.Padding = new System.Windows.Forms.Padding(3);
            this.chkLockToBottom.Size = new System.Drawing.Size(390, 23);
            this.chkLockToBottom.TabIndex = 1;
            this.chkLockToBottom.Text = "Lock To Bottom";
            this.chkLockToBottom.UseVisualStyleBackColor = true;
            this.chkLockToBottom.Visible = false;
            // 
            // chkLogOutputToGui
            // 
            this.chkLogOutputToGui.AutoSize = true;
            this.chkLogOutputToGui.Dock = System.Windows.Forms.DockStyle.Top;
            this.chkLogOutputToGui.Location = new System.Drawing.Point(5, 5);
            this.chkLogOutputToGui.Name = "chkLogOutputToGui";
            this.chkLogOutputToGui.Padding = new System.Windows.Forms.Padding(3);
            this.chkLogOutputToGui.Size = new System.Drawing.Size(390, 23);
            this.chkLogOutputToGui.TabIndex = 2;
            this.chkLogOutputToGui.Text = "Log Output To GUI";
            this.chkLogOutputToGui.UseVisualStyleBackColor = true;
            // 
            // chkDisableActionWhenProblemDetected
            // 
            this.chkDisableActionWhenProblemDetected.AutoSize = true;
            this.chkDisableActionWhenProblemDetected.Location = new System.Drawing.Point(161, 8);
            this.chkDisableActionWhenProblemDetected.Name = "chkDisableActionWhenProblemDetected";
            this.chkDisableActionWhenProblemDetected.Size = new System.Drawing.Size(214, 17);
            this.chkDisableActionWhenProblemDetected.TabIndex = 3;
            this.chkDisableActionWhenProblemDetected.Text = "Disable Action When Problem Detected";
            this.chkDisableActionWhenProblemDetected.UseVisualStyleBackColor = true;
            // 
            // _PollTimer
            // 
            this._PollTimer.Tick += new System.EventHandler(this._PollTimer_Tick);
            // 
            // _ApplicationStartupTimer
            // 
            this._ApplicationStartupTimer.Tick += new System.EventHandler(this._ApplicationStartupTimer_Tick);
            // 
            // frmAppMonitor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 373);
            this.Controls.Add(this.chkDisableActionWhenProblemDetected);
            this.Controls.Add(this.lstOutput);
            this.Controls.Add(this.chkLockToBottom);
            this.Controls.Add(this.chkLogOutputToGui);
            this.Name = "frmAppMonitor";
            this.Opacity = 0D;
            this.Padding = new System.Windows.Forms.Padding(5);
            this.ShowInTaskbar = false;
            this.Text = "Application Monitor";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmNavsuiteMonitor_FormClosed);
            this.Load += new System.EventHandler(this.frmNavsuiteMonitor_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Reads every limit and path from appSettings. A missing numeric or boolean key makes
        /// Parse or Replace throw here, so the form cannot be built without them.
        /// </summary>
        public frmAppMonitor()
        {
            InitializeComponent();

            _AppSettings = ConfigurationManager.AppSettings;

            // Commas are removed before parsing so values can be written with digit grouping, e.g.
            // "2,147,483,648" parses as 2147483648 bytes.
            _MaxVirtualMemorySize = long.Parse(_AppSettings["MaxVirtualMemorySize"].Replace(",", ""));
            _MaxPrivateMemorySize = long.Parse(_AppSettings["MaxPrivateMemorySize"].Replace(",", ""));
            _MaxThreads = int.Parse(_AppSettings["MaxThreads"].Replace(",", ""));
            _MaxHandles = int.Parse(_AppSettings["MaxHandles"].Replace(",", ""));
            _MaxOutputLinesInGui = int.Parse(_AppSettings["MaxOutputLinesInGui"].Replace(",", ""));
            // Both timer intervals come straight from settings and are used by the Forms timers as
            // milliseconds.
            _PollTimer.Interval = int.Parse(_AppSettings["PollPeriod"].Replace(",", ""));
            _ApplicationStartupTimer.Interval = int.Parse(_AppSettings["MaxStartupTime"].Replace(",", ""));
            _MustBeResponding = bool.Parse(_AppSettings["MustBeResponding"]);
            // Enum.Parse needs an exact member name such as Kill or AttachDebugger; any other text
            // throws and stops construction.
            _ActionWhenProcessMisbehaving = (AppMonitorAction)Enum.Parse(typeof(AppMonitorAction), _AppSettings["ActionWhenProcessMisbehaving"]);
            _TimeToWaitForGracefulApplicationShutdown = int.Parse(_AppSettings["TimeToWaitForGracefulApplicationShutdown"].Replace(",", ""));
            _DebuggerAppPath = _AppSettings["DebuggerExecutablePath"];
            _DebuggerAppStartDirectory = _AppSettings["DebuggerExecutableStartupDirector"];
            _DebuggerAppArguments = _AppSettings["DebuggerExecutableArguments"];

            _MonitoredAppStartDirectory = _AppSettings["MonitoredExecutableStartDirectory"];
            _MonitoredAppPath = _AppSettings["MonitoredExecutablePath"];
            _MonitoredAppArguments = _AppSettings["MonitoredExecutableArguments"];

            _RecoveryAppStartDirectory = _AppSettings["RecoveryExecutableStartDirectory"];
            _RecoveryAppPath = _AppSettings["RecoveryExecutablePath"];
            _RecoveryAppArguments = _AppSettings["RecoveryExecutableArguments"];

            try
            {
                // Opens or creates a system-wide named event so another process can signal it by
                // name. AutoReset means each signal wakes one wait and is then consumed. If this
                // fails, the field stays null and the load handler never starts the waiting
                // thread.
                _RestartAppEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ConfigurationManager.AppSettings["RestartApplicationEventName"]);
            }
            catch
            {
            }

            try
            {
                // A failure here leaves this null, and the restart thread then waits on the restart
                // event alone.
                _StartupCompletedEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ConfigurationManager.AppSettings["StartupCompletedEventName"]);
            }
            catch
            {
            }

            // The log file sits next to the monitor's own entry executable, not in the monitored
            // program's directory, which StartApp makes the current directory.
            string startupPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            _LogFilePath = Path.Combine(startupPath, "AppMonitorLog.txt");

            // Trims an oversized log before the first write.
            DeleteLogFileIfHuge();
        }

        /// <summary>
        /// Deletes the whole log rather than truncating it once it passes 52428800 bytes (50 × 1024
        /// × 1024). Any I/O error is swallowed so logging can never stop monitoring.
        /// </summary>
        private void DeleteLogFileIfHuge()
        {
            try
            {
                FileInfo fileInfo = new FileInfo(_LogFilePath);
                //Clear the log file if it gets too large over 50MB.

                if (fileInfo.Exists &&
                    (fileInfo.Length > 52428800))
                {
                    fileInfo.Delete();
                }

                fileInfo = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks the size before every append, so the log restarts empty on the write after it
        /// crosses the limit. Write failures are ignored.
        /// </summary>
        private void AppendToLog(string contentToAppend)
        {
            DeleteLogFileIfHuge();
            try
            {
                File.AppendAllText(_LogFilePath, contentToAppend);
            }
            catch
            {
            }
        }

        #region Monitoring Code

        /// <summary>
        /// Runs on the GUI thread every PollPeriod. It measures the process, builds a report and,
        /// when any limit is broken, logs the report and hands the reasons to
        /// HandleProcessMisbehaving. Exceptions, such as a process exiting mid-read, are only
        /// written to the log.
        /// </summary>
        private void _PollTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Nothing to measure before a process exists or after it has exited; the exit
                // handler takes over in that case.
                if (_MonitoredAppProcess == null ||
                    _MonitoredAppProcess.HasExited)
                {
                    return;
                }

                // While a debugger launched by AttachDebugger is running, the process is neither
                // measured nor acted on again.
                if (_DebuggerAppProcess != null &&
                    (!_DebuggerAppProcess.HasExited))
                {
                    return;
                }


                // Process caches its property values after the first read, so Refresh is needed
                // for each poll to see fresh counters.
                _MonitoredAppProcess.Refresh();
                bool isResponding = _MonitoredAppProcess.Responding;
                long virtualMemorySize = _MonitoredAppProcess.VirtualMemorySize64;
                long privateMemorySize = _MonitoredAppProcess.PrivateMemorySize64;
                int threads = _MonitoredAppProcess.Threads.Count;
                int handles = _MonitoredAppProcess.HandleCount;
                // A process counts as misbehaving if any single limit is exceeded;
                // unresponsiveness counts only when MustBeResponding is true. Each comparison is
                // strictly greater-than, so a value equal to its maximum passes.
                bool appIsMisbehaving = ((_MustBeResponding && (!isResponding)) ||
                                         (virtualMemorySize > _MaxVirtualMemorySize) ||
                                         (privateMemorySize > _MaxPrivateMemorySize) ||
                                         (threads > _MaxThreads) ||
                                         (handles > _MaxHandles));
                DateTime currentDateTime = DateTime.Now;
                string header = String.Format("======================== {0} {1} ========================",
                                              currentDateTime.ToShortDateString(),
                                              currentDateTime.ToLongTimeString());
                string processId = String.Format("Process ID: {0}", _MonitoredAppProcess.Id);
                string processStartTime = String.Format("Process Start Time: {0} {1}",
                                                        _MonitoredAppProcess.StartTime.ToShortDateString(),
                                                        _MonitoredAppProcess.StartTime.ToLongTimeString());
                string responding = String.Format("Responding:{0}", isResponding);
                string virtualMemorySizeStats = String.Format("Virtual Memory Size:{0} (Max:{1})",
                                                              FormatSizeInBytes(virtualMemorySize),
                                                              FormatSizeInBytes(_MaxVirtualMemorySize));
                string privateMemorySizeStats = String.Format("Private Memory Size:{0} (Max:{1})",
                                                              FormatSizeInBytes(privateMemorySize),
                                                              FormatSizeInBytes(_MaxPrivateMemorySize));
                string threadsStats = String.Format("Threads:{0} (Max:{1})", threads, _MaxThreads);
                string handlesStats = String.Format("Handles:{0} (Max:{1})", handles, _MaxHandles);

                // The detailed report, with peak, paged and processor-time figures, is built only
                // for a failing poll, and only that report is written to the log file.
                if (appIsMisbehaving)
                {
                    string workingSet = String.Format("Working Set: {0}", FormatSizeInBytes(_MonitoredAppProcess.WorkingSet64));
                    string peakWorkingSet = String.Format("Peak Working Set: {0}", FormatSizeInBytes(_MonitoredAppProcess.PeakWorkingSet64));
                    string peakVirtualMemory = String.Format("Peak Virtual Memory: {0}", FormatSizeInBytes(_MonitoredAppProcess.PeakVirtualMemorySize64));
                    string pagedMemorySize = String.Format("Paged Memory Size: {0}", FormatSizeInBytes(_MonitoredAppProcess.PagedMemorySize64));
                    string peakPagedMemorySize = String.Format("Peak Paged Memory Size: {0}", FormatSizeInBytes(_MonitoredAppProcess.PeakPagedMemorySize64));
                    string pagedSystemMemorySize = String.Format("Paged System Memory Size: {0}", FormatSizeInBytes(_MonitoredAppProcess.PagedSystemMemorySize64));
                    string nonpagedSystemMemorySize = String.Format("Nonpaged System Memory Size: {0}",
                                                                    FormatSizeInBytes(
                                                                        _MonitoredAppProcess.NonpagedSystemMemorySize64));
                    string userProcessorTime = String.Format("User Processor Time: {0}",
                                                             FormatTimeSpan(_MonitoredAppProcess.UserProcessorTime));
                    string privilegedProcessorTime = String.Format("Privileged Processor Time: {0}",
                                                                   FormatTimeSpan(
                                                                       _MonitoredAppProcess.PrivilegedProcessorTime));
                    string totalProcessorTime = String.Format("Total Processor Time: {0}",
                                                              FormatTimeSpan(_MonitoredAppProcess.TotalProcessorTime));

                    // Collects one reason line per broken limit, so several reasons can appear
                    // together in one notification.
                    List<string> notificationStrings = new List<string>();

                    if (_MustBeResponding && (!isResponding))
                    {
                        notificationStrings.Add("Application stopped responding");
                    }

                    if (virtualMemorySize > _MaxVirtualMemorySize)
                    {
                        string notificationString = String.Format("Application virtual memory size exceeded {0}",
                                                                  _MaxVirtualMemorySize);
                        notificationStrings.Add(notificationString);
                    }

                    if (privateMemorySize > _MaxPrivateMemorySize)
                    {
                        string notificationString = String.Format("Application private memory size exceeded {0}",
                                                                  _MaxPrivateMemorySize);
                        notificationStrings.Add(notificationString);
                    }

                    if (threads > _MaxThreads)
                    {
                        string notificationString = String.Format("Application thread count exceeded {0}",
                                                                  _MaxThreads);
                        notificationStrings.Add(notificationString);
                    }

                    if (handles > _MaxHandles)
                    {
                        string notificationString = String.Format("Application handle count exceeded {0}",
                                                                  _MaxHandles);
                        notificationStrings.Add(notificationString);
                    }

                    string notification = string.Join(Environment.NewLine, notificationStrings.ToArray());

                    string monitorActionString = "";
                    // This text only labels the report. ShowNotification has no case here, so for
                    // that action the line stays empty.
                    switch (_ActionWhenProcessMisbehaving)
                    {
                        case AppMonitorAction.Kill:
                            monitorActionString = "Restarting Application...";
                            break;
                        case AppMonitorAction.AttachDebugger:
                            monitorActionString = "Attaching Debugger...";
                            break;
                        case AppMonitorAction.DoNothing:
                            monitorActionString = "Ignoring problem...";
                            break;
                    }

                    string[] poll = new String[]
				    {
					    header,
					    notification,
					    monitorActionString,
					    "",
					    processId,
					    processStartTime,
					    responding,
					    threadsStats,
					    handlesStats,
					    virtualMemorySizeStats,
					    peakVirtualMemory,
					    workingSet,
					    peakWorkingSet,
					    pagedMemorySize,
					    peakPagedMemorySize,
					    privateMemorySizeStats,
					    pagedSystemMemorySize,
					    nonpagedSystemMemorySize,
					    userProcessorTime,
					    privilegedProcessorTime,
					    totalProcessorTime,
					    ""
				    };

                    // Output goes to the GUI first, then to the log, and only then is action
                    // taken, so the report is recorded even if the action kills the process.
                    AddOutputLines(poll);


                    string pollLog = string.Join(Environment.NewLine, poll);
                    AppendToLog(pollLog);

                    HandleProcessMisbehaving(notification);
                }
                else
                {
                    // A healthy poll produces a shorter report shown only in the list box.
                    string[] poll = new String[]
				    {
					    header,
					    processId,
					    processStartTime,
					    responding,
					    virtualMemorySizeStats,
					    privateMemorySizeStats,
					    threadsStats,
					    handlesStats,
					    "",
				    };

                    AddOutputLines(poll);

                    GC.Collect();

                }

            }
            catch (Exception ex)
            {
                string message = String.Format("{0} Exception thrown:\r\n{1}\r\n",
                                               ex.Message, ex.StackTrace);

                AppendToLog(message);
            }
        }

        /// <summary>
        /// Wraps one line for AddOutputLines, so it is likewise shown only when GUI logging is
        /// ticked.
        /// </summary>
        private void AddOutputLine(string message)
        {
            string[] arr = new string[1];
            arr[0] = message;
            AddOutputLines(arr);
        }

        /// <summary>
        /// Appends lines to the list box and then drops the oldest so at most MaxOutputLinesInGui
        /// remain. For example, with a maximum of 500, 495 items and 9 new lines, the count reaches
        /// 504 and 4 are removed from the top.
        /// </summary>
        private void AddOutputLines(string[] messages)
        {
            // With GUI logging unticked nothing is shown; log-file writes happen elsewhere and do
            // not depend on this box.
            if (!chkLogOutputToGui.Checked)
            {
                return;
            }


            foreach (string message in messages)
            {
                lstOutput.Items.Add(message);
            }
            int linesToRemove = lstOutput.Items.Count - _MaxOutputLinesInGui;
            if (linesToRemove > 0)
            {
                for (int i = 0; i < linesToRemove; i++)
                {
                    lstOutput.Items.RemoveAt(0);
                }
            }
            // Selecting the last item scrolls the list to it, and clearing the selection right
            // after leaves no highlight, which keeps the view at the bottom.
            if (chkLockToBottom.Checked)
            {
                lstOutput.SelectedIndex = lstOutput.Items.Count - 1;
                lstOutput.SelectedIndex = -1;
            }

        }

        /// <summary>
        /// Divides by 1024 until the value is 1024 or less and labels it with the unit reached.
        /// Integer division drops fractions: 1610612736 bytes becomes 1572864, then 1536, then 1,
        /// giving "1GB".
        /// </summary>
        private string FormatSizeInBytes(long size)
        {
            string[] labels = new String[]
			{
				"B",
				"KB",
				"MB",
				"GB",
				"TB",
				"PB",
			};

            long sizeInt = size;
            for (int i = 0; i < labels.Length; i++)
            {
                if (sizeInt > 1024)
                {
                    sizeInt /= 1024;
                }
                else
                {
                    return sizeInt.ToString() + labels[i];
                }
            }

            return sizeInt.ToString() + labels[0];
        }

        /// <summary>
        /// Shows only whole days, hours, minutes and seconds; milliseconds are dropped.
        /// </summary>
        private string FormatTimeSpan(TimeSpan timeSpan)
        {
            return String.Format("{0} days, {1} hours, {2} minutes, {3} seconds",
                                 timeSpan.Days,
                                 timeSpan.Hours,
                                 timeSpan.Minutes,
                                 timeSpan.Seconds);
        }

        /// <summary>
        /// Starts the numbered alternate program picked by _AltId, using its own path and
        /// start-directory settings, and watches for its exit.
        /// </summary>
        private void StartAltApp()
        {
            _AltProcess = new Process();
            // EnableRaisingEvents must be set or the Exited handler never fires.
            _AltProcess.EnableRaisingEvents = true;
            string path = _AppSettings["AltExecutablePath_" + _AltId];

            _AltProcess.StartInfo = new ProcessStartInfo(path);
            _AltProcess.Exited += new EventHandler(_AltApplication_Exited);

            try
            {
                // The started process inherits the monitor's current directory, so changing it
                // here sets the alternate program's working directory.
                Directory.SetCurrentDirectory(_AppSettings["AltExecutableStartDirectory_" + _AltId]);
                _AltProcess.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());

                // The alternate did not start, so no exit will restart the program. It starts now.
                StartApp();
                _PollTimer.Start();
            }

        }

        /// <summary>
        /// Exited arrives on a worker thread. The handler is removed and the field cleared before
        /// control moves to the GUI thread, where the restart touches timers and controls.
        /// </summary>
        private void _AltApplication_Exited(object sender, EventArgs e)
        {
            _AltProcess.Exited -= new EventHandler(_AltApplication_Exited);
            _AltProcess = null;
            Invoke(new EventHandler(_AltApplication_Exited_OnGui), sender, e);
        }

        /// <summary>
        /// When the alternate program ends, the monitored program is started with "/alt_" plus the
        /// id in place of its configured arguments, and polling resumes.
        /// </summary>
        private void _AltApplication_Exited_OnGui(object sender, EventArgs e)
        {

            string[] notifications = new string[2];
            notifications[0] = _AppSettings["AltExecutableName_" + _AltId] + " Exited";
            notifications[1] = "Restarting Application...";

            Program.ShowNotification(notifications);

            StartApp("/alt_" + _AltId);
            _PollTimer.Start();
        }

        /// <summary>
        /// Starts with the configured arguments.
        /// </summary>
        private void StartApp()
        {
            StartApp(null);
        }

        /// <summary>
        /// Starts the monitored program if its directory and file exist. A non-null arg replaces
        /// the configured arguments entirely.
        /// </summary>
        private void StartApp(string arg)
        {
            // A timer still running from an earlier start must not count against this one.
            _ApplicationStartupTimer.Stop();
            if (Directory.Exists(_MonitoredAppStartDirectory) &&
                File.Exists(_MonitoredAppPath))
            {
                // Sets the current directory so the started process and the relative-path checks
                // below use the monitored program's directory.
                Directory.SetCurrentDirectory(_MonitoredAppStartDirectory);
                _MonitoredAppProcess = new Process();
                _MonitoredAppProcess.StartInfo = new ProcessStartInfo(_MonitoredAppPath, arg ?? _MonitoredAppArguments);
                try
                {
                    //Only start the process if we sign the assembly with our public key. Don't start the 
                    //process if the assembly isn't signed (public key == null) or if the AssemblyKeyFileAttribute
                    //was used to sign the assembly (public key not equal to null but a publickeytoken isn't specified 
                    //in the assemblyname)
                    Assembly assembly = Assembly.LoadFile(_MonitoredAppPath);
                    // The program is started only when the loaded assembly's full name ends with
                    // this exact public key token. Otherwise, or if LoadFile throws, the method
                    // returns without starting anything, with the startup timer already stopped.
                    if (!assembly.FullName.EndsWith("PublicKeyToken=00230723dd05a9d0"))
                    {
                        return;
                    }
                }
                catch
                {
                    return;
                }

                // Startup is unconfirmed until the background thread sees the startup-completed
                // event.
                _MonitoredApplicationStartupCompleted = false;
                // The handler is attached before Start so an immediate exit is still reported.
                _MonitoredAppProcess.Exited += new EventHandler(_MonitoredApplication_Exited);
                _MonitoredAppProcess.EnableRaisingEvents = true;

                //To report when a process is not running we need to do two things.
                //1: Listen for the monitored app exit event
                //2: Start a timer to see if the application starts up in the desired timeframe.

                _ApplicationStartupTimer.Start();
                _MonitoredAppProcess.Start();
            }
            else
            {

                // Missing directory or executable leaves _MonitoredAppProcess unchanged, and no
                // timer is started for this attempt.
                string[] notifications = new string[1];
                notifications[0] = _MonitoredAppPath + "  not found";

                Program.ShowNotification(notifications, 10000);
            }
        }

        /// <summary>
        /// Exited is raised off the GUI thread, and Invoke blocks it until the GUI-thread handler
        /// finishes.
        /// </summary>
        private void _MonitoredApplication_Exited(object sender, EventArgs e)
        {
            Invoke(new EventHandler(_MonitoredApplication_Exited_OnGui), sender, e);
        }

        /// <summary>
        /// Stops both timers first so no poll or startup timeout runs against the dead process
        /// while the next step is chosen.
        /// </summary>
        private void _MonitoredApplication_Exited_OnGui(object sender, EventArgs e)
        {
            _PollTimer.Stop();
            _ApplicationStartupTimer.Stop();

            // An exit before startup was confirmed is always handled as a startup failure,
            // whatever the exit code.
            if (_MonitoredApplicationStartupCompleted)
            {
                //This allows us to specify whether we should automatically restart the monitored application when
                //it closes.  This feature allows us to restart with an alternative ID.
                int exitCode = _MonitoredAppProcess.ExitCode;
                //only alt ids are greater than 0
                if (exitCode > 0)
                {
                    _AltId = exitCode;
                    string[] notifications = new string[3];
                    notifications[0] = "Application Exited";
                    notifications[1] = "Starting:";
                    notifications[2] = _AppSettings["AltExecutableName_" + _AltId];

                    Program.ShowNotification(notifications);

                    // The poll timer stays stopped while the alternate program runs. It restarts
                    // with StartApp after the alternate exits, or at once if it cannot start.
                    StartAltApp();
                }
                //Our appmonitor process is being closed and it should start the AltEXE or canonical EXE
                else if (exitCode == 0)
                {
                    string[] notifications = new string[2];
                    notifications[0] = "Application Exited";
                    notifications[1] = "Restarting Application...";

                    Program.ShowNotification(notifications);
                    StartApp();
                    _PollTimer.Start();
                }
                else
                {
                    HandleProcessStartupFailed();
                }
            }
            else
            {
                HandleProcessStartupFailed();
            }
        }

        /// <summary>
        /// Stops the monitored process. attemptToCloseMainForm tries a graceful close first, and
        /// waitForExit blocks the caller until the process is gone. The Exited handler is removed
        /// first, so a deliberate stop never triggers the restart or recovery logic in the exit
        /// handler.
        /// </summary>
        private void KillApp(bool attemptToCloseMainForm, bool waitForExit)
        {
            if (_MonitoredAppProcess != null &&
                (!_MonitoredAppProcess.HasExited))
            {
                _MonitoredAppProcess.Exited -= new EventHandler(_MonitoredApplication_Exited);

                if (attemptToCloseMainForm)
                {
                    // CloseMainWindow returns false when no main window could receive the close
                    // message, and then the process is killed at once.
                    if (_MonitoredAppProcess.CloseMainWindow())
                    {
                        // When closing succeeded but the caller does not wait, the process is left
                        // to exit by itself and is not killed.
                        if (waitForExit)
                        {
                            //Kill the monitored application if it does not exit in a reasonable
                            //time frame.
                            if (!_MonitoredAppProcess.WaitForExit(_TimeToWaitForGracefulApplicationShutdown))
                            {
                                _MonitoredAppProcess.Kill();
                                _MonitoredAppProcess.WaitForExit();
                            }
                        }
                    }
                    else
                    {
                        _MonitoredAppProcess.Kill();
                        if (waitForExit)
                        {
                            _MonitoredAppProcess.WaitForExit();
                        }
                    }
                }
                else
                {
                    _MonitoredAppProcess.Kill();
                    if (waitForExit)
                    {
                        _MonitoredAppProcess.WaitForExit();
                    }
                }
            }
        }

        /// <summary>
        /// Carries out the configured action for a detected problem or a restart request, unless
        /// the GUI box to disable actions is ticked. DoNothing falls to the default case and does
        /// nothing.
        /// </summary>
        private void HandleProcessMisbehaving(string message)
        {
            if (chkDisableActionWhenProblemDetected.Checked)
            {
                return;
            }

            string[] notifications = new string[2];
            notifications[0] = message;
            notifications[1] = "Restarting Application...";

            switch (_ActionWhenProcessMisbehaving)
            {
                case AppMonitorAction.Kill:
                    // The startup timer is stopped before the kill. StartApp then starts it again
                    // for the new process while polling keeps running.
                    _ApplicationStartupTimer.Stop();
                    Program.ShowNotification(notifications);
                    KillApp(true, true);
                    StartApp();
                    break;
                case AppMonitorAction.AttachDebugger:
                    _ApplicationStartupTimer.Stop();

                    // When the debugger cannot be started, the process is restarted instead, as
                    // for Kill.
                    if (!AttachDebugger())
                    {
                        //Could not attach the debugger so we will restart the app instead.
                        Program.ShowNotification(notifications);
                        KillApp(true, true);
                        StartApp();
                    }
                    break;
                // Only notifies; the process keeps running and polling continues.
                case AppMonitorAction.ShowNotification:
                    Program.ShowNotification(notifications);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Launches the configured debugger with every "{PID}" in its arguments replaced by the
        /// monitored process id. Returns false without starting anything when the debugger's
        /// directory or executable is missing.
        /// </summary>
        private bool AttachDebugger()
        {
            if (Directory.Exists(_DebuggerAppStartDirectory) &&
                File.Exists(_DebuggerAppPath))
            {
                Directory.SetCurrentDirectory(_DebuggerAppStartDirectory);
                string arguments = _DebuggerAppArguments.Replace("{PID}", _MonitoredAppProcess.Id.ToString());
                _DebuggerAppProcess = Process.Start(new ProcessStartInfo(_DebuggerAppPath, arguments));
                _DebuggerAppProcess.EnableRaisingEvents = true;
                _DebuggerAppProcess.Exited += new EventHandler(_DebuggerProcess_Exited);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clearing the field lets the next poll measure the process again.
        /// </summary>
        private void _DebuggerProcess_Exited(object sender, EventArgs e)
        {
            _DebuggerAppProcess = null;
        }

        /// <summary>
        /// Stops the waiting thread, events and timers before killing the process, so nothing
        /// restarts it afterwards. The kill does not wait, so closing the form is not held up.
        /// </summary>
        private void frmNavsuiteMonitor_FormClosed(object sender, FormClosedEventArgs e)
        {
            Shutdown();
            KillApp(false, false);
        }

        /// <summary>
        /// Tears down the event thread first, then closes the events it was waiting on, then
        /// disposes both timers and sets them to null. The status lines appear only when GUI
        /// logging is ticked.
        /// </summary>
        private void Shutdown()
        {
            // Put the thread exception handler registration throughout the shutdown 
            // code block. We can get some stray exceptions when the _AltApplication gets 
            // removed (from the event handlers below)           
            Program.DeregisterThreadExceptionHandler();

            AddOutputLine("Stopping RestartEventHandlerThread.");
            // The thread must be stopped before the events are closed because it waits on them.
            StopRestartEventHandlerThread();

            if (_RestartAppEvent != null)
            {
                try
                {
                    AddOutputLine("Closing _RestartAppEvent.");
                    _RestartAppEvent.Close();
                }
                catch
                {
                }
                _RestartAppEvent = null;
            }



            if (_StartupCompletedEvent != null)
            {
                try
                {
                    AddOutputLine("Closing _StartupCompletedEvent.");
                    _StartupCompletedEvent.Close();
                }
                catch
                {
                }
                _StartupCompletedEvent = null;
            }

            if (_PollTimer != null)
            {
                try
                {
                    AddOutputLine("Stopping _PollTimer.");
                    _PollTimer.Stop();
                    _PollTimer.Dispose();
                }
                catch
                {
                }
                _PollTimer = null;
            }

            if (_ApplicationStartupTimer != null)
            {
                try
                {
                    AddOutputLine("Stopping _ApplicationStartupTimer.");
                    _ApplicationStartupTimer.Stop();
                    _ApplicationStartupTimer.Dispose();
                }
                catch
                {
                }
                _ApplicationStartupTimer = null;
            }

            try
            {
                AddOutputLine("Shutdown complete.");
            }
            catch
            {
            }
        }
        #endregion

        #region Restart Event Handler Thread
        /// <summary>
        /// The run flag must be true before Start, or the loop ends at once. As a background thread
        /// it cannot keep the process alive on exit.
        /// </summary>
        private void StartRestartEventHandlerThread()
        {
            _RunRestartEventHandlerThread = true;
            _RestartEventHandlerThread = new Thread(RestartEventHandlerThread);
            _RestartEventHandlerThread.IsBackground = true;
            _RestartEventHandlerThread.Name = "RestartEventHandlerThread";
            _RestartEventHandlerThread.Start();
        }

        /// <summary>
        /// Clears the run flag and interrupts the thread so a blocked WaitAny throws
        /// ThreadInterruptedException. Join then waits for the loop to end. Does nothing if the
        /// thread never started.
        /// </summary>
        private void StopRestartEventHandlerThread()
        {
            if (_RestartEventHandlerThread != null)
            {
                _RunRestartEventHandlerThread = false;
                _RestartEventHandlerThread.Interrupt();
                _RestartEventHandlerThread.Join();
                _RestartEventHandlerThread = null;
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Starts the program, starts the event thread only when the restart event exists, and
        /// starts polling only once a process object exists. Any exception is logged, and the form
        /// keeps running.
        /// </summary>
        private void frmNavsuiteMonitor_Load(object sender, EventArgs e)
        {
            try
            {
                StartApp();

                if (_RestartAppEvent != null)
                {
                    StartRestartEventHandlerThread();
                }

                if (_MonitoredAppProcess != null)
                {
                    _PollTimer.Start();
                }

            }
            catch (Exception ex)
            {
                string message = String.Format("{0} Exception thrown:\r\n{1}\r\n",
                                               ex.Message, ex.StackTrace);
                AppendToLog(message);
            }

        }

        /// <summary>
        /// Loops on WaitAny over the events that exist and handles each signal on the GUI thread
        /// through Invoke, which blocks this thread until the handler has run.
        /// </summary>
        private void RestartEventHandlerThread()
        {

            ThreadStart handleRestart = null;
            ThreadStart handleStartupComplete = null;
            // The startup event comes first; when both are signalled, WaitAny returns the lowest
            // index, so startup completion is handled before a restart request.
            WaitHandle[] waitHandles = new WaitHandle[] { _StartupCompletedEvent,
                                                          _RestartAppEvent,
                                                          };
            // An event that could not be created is left out, since WaitAny rejects null entries.
            waitHandles = Array.FindAll(waitHandles, handle => handle != null);
            while (_RunRestartEventHandlerThread)
            {
                try
                {
                    int waitResult = WaitHandle.WaitAny(waitHandles);
                    if (waitHandles[waitResult] == _RestartAppEvent)
                    {
                        if (handleRestart == null)
                        {
                            // The delegates are built once and reused on later signals.
                            handleRestart = () =>
                            {
                                // Polling is paused while the action runs so a poll cannot act on
                                // the process at the same time, then resumed.
                                _PollTimer.Stop();
                                HandleProcessMisbehaving("Application Requested Restart");
                                _PollTimer.Start();
                            };
                        }
                        Invoke(handleRestart);
                    }
                    else if (waitHandles[waitResult] == _StartupCompletedEvent)
                    {
                        // Set before invoking the GUI handler, so an exit handled after this point
                        // counts as a confirmed startup.
                        _MonitoredApplicationStartupCompleted = true;

                        if (handleStartupComplete == null)
                        {
                            handleStartupComplete = () =>
                            {
                                _ApplicationStartupTimer.Stop();
                            };
                        }
                        Invoke(handleStartupComplete);
                    }
                }
                catch (ThreadAbortException)
                {
                    _RunRestartEventHandlerThread = false;
                    break;
                }
                catch (ThreadInterruptedException)
                {
                    _RunRestartEventHandlerThread = false;
                    break;
                }
                catch (Exception e)
                {
                    string message = String.Format("{0} Exception thrown:\r\n{1}\r\n",
                                                   e.Message, e.StackTrace);

                    AppendToLog(message);
                }


            }
        }

        /// <summary>
        /// Fires when the startup event has not stopped the timer within MaxStartupTime.
        /// </summary>
        private void _ApplicationStartupTimer_Tick(object sender, EventArgs e)
        {
            HandleProcessStartupFailed();
        }

        /// <summary>
        /// Stops and kills the program, waiting for it to end, then runs the recovery program if it
        /// is present. Its exit starts the monitored program again.
        /// </summary>
        private void HandleProcessStartupFailed()
        {
            _ApplicationStartupTimer.Stop();
            KillApp(false, true);

            //A this point we simply create and start the recovery process regardlesss of 
            //whether the process can be created or not. The most important thing is to 
            //recover 
            if (Directory.Exists(_RecoveryAppStartDirectory) &&
                   File.Exists(_RecoveryAppPath))
            {
                Directory.SetCurrentDirectory(_RecoveryAppStartDirectory);
                // The recovery program inherits the current directory set on the previous line.
                _RecoveryAppProcess = Process.Start(new ProcessStartInfo(_RecoveryAppPath,
                                                                                _RecoveryAppArguments));
                _RecoveryAppProcess.EnableRaisingEvents = true;
                _RecoveryAppProcess.Exited += new EventHandler(_RecoveryAppProcess_Exited);
            }
            else
            {
                // With no recovery program configured, this blocks the GUI thread for five seconds
                // and then starts the program again.
                Thread.Sleep(5000);
                StartApp();
                _PollTimer.Start();
            }
        }

        /// <summary>
        /// Runs on a worker thread when the recovery program ends and moves the restart onto the
        /// GUI thread.
        /// </summary>
        private void _RecoveryAppProcess_Exited(object sender, EventArgs e)
        {

            this.Invoke(new ThreadStart(delegate
            {
                _RecoveryAppProcess = null;
                StartApp();
                _PollTimer.Start();
            }
            ));
        }
        #endregion

        /// <summary>
        /// On a shutdown query from Windows, the monitored program is closed, gracefully if
        /// possible, and monitoring is torn down before the form closes.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            //Close this application from the system
            const int WM_QUERYENDSESSION = 0x0011;

            switch (m.Msg)
            {
                case WM_QUERYENDSESSION:
                    AddOutputLine("QUERYENDSESSION received");
                    KillApp(true, true);
                    AddOutputLine("Killed monitored application. Now comitting suicide.");
                    Shutdown();
                    // Removing the FormClosed handler keeps Close from running Shutdown and
                    // KillApp a second time.
                    this.FormClosed -= new FormClosedEventHandler(this.frmNavsuiteMonitor_FormClosed);
                    Close();
                    break;

            }

            // The message still goes to the base handler after the local handling.
            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// Chosen by the ActionWhenProcessMisbehaving setting and parsed by member name. DoNothing and
    /// ShowNotification leave the process running; Kill and AttachDebugger stop the startup timer
    /// and act on it.
    /// </summary>
    [System.Reflection.Obfuscation(Feature = "renaming")]
    public enum AppMonitorAction
    {
        DoNothing,
        ShowNotification,
        Kill,
        AttachDebugger
    }
}
