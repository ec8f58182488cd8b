/*
 * Starts the application: it wires unhandled exceptions from the app domain, the WPF dispatcher
 * and unobserved tasks to one crash reporter, takes a named mutex to learn whether another
 * instance already holds it, merges a language dictionary for the UI culture, and then either
 * shows the main window with the command-line arguments or brings another process of the same name
 * forward and shuts down. The exception handlers report through SendReport, which clears the
 * reporter's Silent flag; SendReportSilently is the entry that sets it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DesktopBridge;
using FENSAVEX.Core;
using FENSAVEX.GUI;
using Helpers = DesktopBridge.Helpers;

namespace FENSAVEX
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        private static void HandleException(object sender, DispatcherUnhandledExceptionEventArgs t)
        {
            var bugReportWindow = new BugReportWindow();
            bugReportWindow.InitBugReport(t.Exception);
            bugReportWindow.ShowDialog();
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var bugReportWindow = new BugReportWindow();
            bugReportWindow.InitBugReport((Exception) e.ExceptionObject);
            bugReportWindow.ShowDialog();
        }

        /// <summary>
        /// One shared reporter. SendReport and SendReportSilently set its Silent flag before each
        /// send, under a lock on the reporter so a send from another thread can't change it
        /// between; the flag keeps whatever the last call set.
        /// </summary>
        private static CrashReporterDotNET.ReportCrash _reportCrash;
        /// <summary>
        /// Kept in a static field for the life of the process, so the mutex created at startup, and
        /// the initial ownership taken with it, stays referenced while this instance runs.
        /// </summary>
        private static Mutex _instanceMutex;
        /// <summary>
        /// Matched by exact, case-sensitive comparison with CurrentUICulture.Name; a culture such
        /// as en-GB is not in the list, so Globalization loads the en-US dictionary for it.
        /// </summary>
        string[] SupportedCultures = { "zh-CN", "en-US", "ja-JP" };

        /// <summary>
        /// Startup handler. The mutex is taken before the language dictionary is merged and before
        /// any window is built, so a second instance never constructs a MainWindow.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Helpers _helper = new Helpers();

            bool bFristInstance = true;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            Current.DispatcherUnhandledException += DispatcherOnUnhandledException;
            // Task
            TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;

            _reportCrash = new CrashReporterDotNET.ReportCrash("crash-reports@diskspace.example")
            {
                Silent = true,
                IncludeScreenshot = true,
                AnalyzeWithDoctorDump = true,
                DoctorDumpSettings = new CrashReporterDotNET.DoctorDumpSettings
                {
                    ApplicationID = new Guid("00000000-0000-0000-0000-000000000000"),
                    OpenReportInBrowser = true,
                }
            };


            // The out value is true only when this call created the named mutex, replacing the
            // initial true set above; a second launch gets false and takes the else branch.
            _instanceMutex = new Mutex(true, "DISKSPACEFAN", out bFristInstance);
            Globalization();

            if (bFristInstance)
            {
                var mWindow = new MainWindow(e.Args);
                Current.MainWindow = mWindow;
                mWindow.Show();
            }
            else
            {
                // Looks for other processes with this process's name, brings the first one whose
                // Id differs to the foreground by its main window handle, and shuts down whether
                // or not one was found.
                var curProc = Process.GetCurrentProcess();
                foreach (var proc in Process.GetProcessesByName(curProc.ProcessName))
                    if (proc.Id != curProc.Id)
                    {
                        Win32.SetForegroundWindow(proc.MainWindowHandle);
                        break;
                    }
                Current.Shutdown();
            }
        }

        /// <summary>
        /// Returns true only when the current UI culture name equals one of SupportedCultures; a
        /// null culture gives false.
        /// </summary>
        private bool IsSupportedCulcture()
        {
            var supported = false;

            var ci = CultureInfo.CurrentUICulture;
            if (ci == null)
                supported = false;
            else
                foreach (var culture in SupportedCultures)
                    if (culture == ci.Name)
                    {
                        supported = true;
                        break;
                    }

            return supported;
        }

        /// <summary>
        /// For a supported culture it loads Language\&lt;name&gt;.xaml, falling back to en-US.xaml
        /// if loading throws, and replaces an existing dictionary whose Source starts with
        /// /Language; for an unsupported culture, or a load that yields no ResourceDictionary, it
        /// adds en-US.xaml without removing anything.
        /// </summary>
        private void Globalization()
        {
            var ci = CultureInfo.CurrentUICulture;
            ResourceDictionary dic = null;
            if (IsSupportedCulcture())
            {
                try
                {
                    dic =
                        LoadComponent(new Uri("Language\\" + ci.Name + ".xaml", UriKind.Relative)) as
                            ResourceDictionary;
                }
                catch (Exception)
                {
                    dic = LoadComponent(new Uri("Language\\en-US.xaml", UriKind.Relative)) as
                        ResourceDictionary;
                }

                if (dic != null)
                {
                    if (Resources.MergedDictionaries.Count > 0)
                        foreach (var item in Resources.MergedDictionaries)
                            if (item.Source.ToString().StartsWith("/Language"))
                            {
                                Resources.MergedDictionaries.Remove(item);
                                // Leaving the loop right after Remove is needed, because
                                // continuing to enumerate MergedDictionaries after changing it
                                // would throw.
                                break;
                            }
                    Resources.MergedDictionaries.Add(dic);
                }
                else
                {
                    dic = LoadComponent(new Uri("Language\\en-US.xaml", UriKind.Relative)) as
                        ResourceDictionary;
                    Resources.MergedDictionaries.Add(dic);
                }
            }
            else
            {
                dic = LoadComponent(new Uri("Language\\en-US.xaml", UriKind.Relative)) as
                    ResourceDictionary;
                Resources.MergedDictionaries.Add(dic);
            }
        }

        /// <summary>
        /// Each of the three registered handlers forwards its exception to SendReport with an empty
        /// developer message.
        /// </summary>
        private void TaskSchedulerOnUnobservedTaskException(object sender,
            UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
        {
            SendReport(unobservedTaskExceptionEventArgs.Exception, "");
        }

        private void DispatcherOnUnhandledException(object sender,
            DispatcherUnhandledExceptionEventArgs dispatcherUnhandledExceptionEventArgs)
        {
            SendReport(dispatcherUnhandledExceptionEventArgs.Exception, "");
        }

        private static void CurrentDomainOnUnhandledException(object sender,
            UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            SendReport((Exception) unhandledExceptionEventArgs.ExceptionObject, "");
        }

        /// <summary>
        /// Reports with Silent cleared, the mode every registered exception handler uses.
        /// </summary>
        public static void SendReport(Exception exception, string developerMessage = "")
        {
            lock (_reportCrash)
            {
                _reportCrash.Silent = false;
                _reportCrash.Send(exception);
            }
        }

        /// <summary>
        /// None of this class's handlers call it; it is the public entry for a report with Silent
        /// set.
        /// </summary>
        public static void SendReportSilently(Exception exception, string developerMessage = "")
        {
            lock (_reportCrash)
            {
                _reportCrash.Silent = true;
                _reportCrash.Send(exception);
            }
        }
    }
}
