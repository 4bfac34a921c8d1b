/*
 * Starts the app with one running instance enforced by a named system mutex, logs errors from the
 * UI thread, the app domain and background tasks, then runs MainForm until it closes. With
 * --updated it waits up to 15 seconds for the previous instance to exit and calls Updater.Cleanup
 * before the form opens.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxraNo
{
    enum Light { Off, Ok, Warn, Bad }

    static class Program
    {
        public const string Version = "2.3.2";
        public const string Website = "https://www.telemetry-app.example";

        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args)
        {
            // The call is made only on Windows major version 6 or later, and any failure is
            // ignored so startup goes on.
            try { if (Environment.OSVersion.Version.Major >= 6) SetProcessDPIAware(); } catch { }

            bool updated = args.Contains("--updated");

            bool single; Mutex mutex = new Mutex(false, "IxraNoTelemetrie_SingleInstance");
            try
            {
                // An abandoned mutex still passes ownership to this thread, so a crashed earlier
                // instance does not block a restart.
                try { single = mutex.WaitOne(updated ? 15000 : 0); } catch (AbandonedMutexException) { single = true; }
                if (!single) { MessageBox.Show("SL-Wide Telemetrie läuft bereits – schau im Infobereich unten rechts neben der Uhr.", "SL-Wide Telemetrie", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

                if (updated) Updater.Cleanup();

                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => Log.Write("Fehler: " + e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Write("Schwerer Fehler: " + e.ExceptionObject);
                // SetObserved stops unobserved task exceptions from escalating after they are
                // logged.
                TaskScheduler.UnobservedTaskException += (s, e) => { Log.Write("Fehler im Hintergrund: " + e.Exception); e.SetObserved(); };

                Log.Write("Start · Version " + Version + " · " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " x64" : " x86") + " · .NET " + Environment.Version);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(args.Contains("--minimized"), updated));

                // This line runs only while this thread owns the mutex, so releasing it here is
                // valid.
                mutex.ReleaseMutex();
            }
            finally
            {
                mutex.Dispose();
            }
        }
    }
}
