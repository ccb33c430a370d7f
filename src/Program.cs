/*
 * Starts the launcher window after parsing options and allowing one instance per install root
 * through a named mutex. A second start without --updated only brings the existing window forward.
 * Exceptions from the UI thread and other threads go to Crash. Crash appends to launcher.log under
 * the install folder, shows a message unless --auto was given, and exits with code 3.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace FreightTrain.Launcher
{
    static class Program
    {
        public const string WindowTitle = "Freight Train Launcher";

        [STAThread]
        static void Main(string[] args)
        {
            try { Native.SetProcessDPIAware(); } catch { }
            Options opt = Options.Parse(args);
            bool first;
            // The mutex name depends on the root, so launchers for different --root folders can
            // run side by side.
            Mutex once = new Mutex(true, @"FreightTrain.Launcher." + (opt.Root ?? "default").GetHashCode(), out first);
            try
            {
                // A run passed --updated continues even while another process holds the mutex.
                if (!first && !opt.Updated)
                {
                    // already open: bring it forward instead of starting a second one
                    IntPtr h = Native.FindWindow(null, WindowTitle);
                    // Show code 9 restores a minimized window before it is brought to the front.
                    if (h != IntPtr.Zero) { Native.ShowWindow(h, 9); Native.SetForegroundWindow(h); }
                    return;
                }
                // The fallback keeps TLS 1.2 when setting TLS 1.3 throws.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
                catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } // older .NET has no TLS 1.3
                ServicePointManager.DefaultConnectionLimit = 8;

                // CatchException sends UI-thread exceptions to ThreadException, while exceptions
                // on other threads reach UnhandledException.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => Crash(opt, e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash(opt, e.ExceptionObject as Exception);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new LauncherForm(opt));
            }
            finally { if (once != null) once.Dispose(); }
        }

        /// <summary>The install folder.</summary>
        public static string Home(Options opt) { return opt.Root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FreightTrain"); }

        static void Crash(Options opt, Exception e)
        {
            string root = Home(opt);
            // Logging failures are swallowed so that the message and exit below still happen.
            try { Directory.CreateDirectory(root); File.AppendAllText(Path.Combine(root, "launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  CRASH " + e + Environment.NewLine); } catch { }
            // With --auto set no dialog appears, so an unattended run is not blocked.
            if (opt.Auto == null) MessageBox.Show("The launcher ran into a problem and has to close.\n\n" + (e != null ? e.Message : "") + "\n\nDetails: " + Path.Combine(root, "launcher.log"), WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Ends the whole process with code 3 even if the window is still open.
            Environment.Exit(3);
        }
    }
}
