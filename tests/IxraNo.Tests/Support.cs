/*
 * Shared test helpers. Server starts the Python stub of the live-map API on a free loopback port
 * and waits until its status endpoint answers. Ui runs form tests on one shared STA thread, pumps
 * its message loop until a condition holds, and reads private fields by reflection. FakeGame fills
 * a byte buffer at fixed offsets and writes it to a temp file whose path is put in
 * IXRANO_FAKE_TELEMETRY; each Tick advances the clock a second and rewrites the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace IxraNo.Tests
{
    /// <summary>The live-map API stand-in (stubs/liveserver.py) on a free loopback port, one per test run.</summary>
    static class Server
    {
        /// <summary>
        /// The default stub, with no data file, starts once on the first read of Url and is reused
        /// by every later test.
        /// </summary>
        static readonly Lazy<string> url = new Lazy<string>(() => Start(null));
        public static string Url { get { return url.Value; } }

        public static string Stubs
        {
            get
            {
                // Walks up the parent folders from the test binaries until one contains a "stubs"
                // folder.
                var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
                return Path.Combine(d.FullName, "stubs");
            }
        }

        public static string Start(string dataFile)
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped again so
            // the Python stub can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "liveserver.py") + "\" " + port + (dataFile != null ? " \"" + dataFile + "\"" : string.Empty))
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Standard output is redirected and read asynchronously with an empty handler, which
            // drains the pipe so the stub cannot block on a full buffer.
            p.OutputDataReceived += delegate { };
            p.BeginOutputReadLine();
            // The stub is killed when the test domain unloads or the process exits; an exception
            // from an already ended process is swallowed.
            AppDomain.CurrentDomain.DomainUnload += delegate { try { p.Kill(); } catch { } };
            AppDomain.CurrentDomain.ProcessExit += delegate { try { p.Kill(); } catch { } };
            string u = "http://127.0.0.1:" + port;
            // Polls the status endpoint up to 100 times, each with a 1 s timeout and a 100 ms
            // pause, then returns the URL whether or not it answered.
            for (int i = 0; i < 100 && Http.Request("GET", u + "/api/status.php", null, null, 1000).Status != 200; i++) Thread.Sleep(100);
            return u;
        }
    }

    static class Ui
    {
        /// <summary>
        /// Queue of test bodies consumed in order by the single STA thread.
        /// </summary>
        static readonly System.Collections.Concurrent.BlockingCollection<Action> work = new System.Collections.Concurrent.BlockingCollection<Action>();

        /// <summary>Runs a form test on the one STA thread that all form tests share, as the program's Main thread.</summary>
        public static void Run(Action test)
        {
            // The lock makes sure only the first caller creates the thread.
            lock (work)
                if (thread == null)
                {
                    // A background thread does not keep the process alive, and
                    // GetConsumingEnumerable blocks it waiting for the next test.
                    thread = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                // The finally always releases the caller, even when the test throws; the exception
                // is stored and rethrown on the calling thread.
                work.Add(() => { try { test(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) throw new Exception(error.Message, error);
        }
        static Thread thread;

        /// <summary>Lets the form's timer and callbacks run until the condition holds.</summary>
        public static bool Until(Func<bool> done, int seconds = 20, Action each = null)
        {
            var sw = Stopwatch.StartNew();
            // DoEvents runs pending messages, so timers and callbacks of forms on this thread
            // fire. The condition is checked every 20 ms, and the last check is returned, so false
            // means the time ran out.
            while (!done() && sw.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); if (each != null) each(); Thread.Sleep(20); }
            return done();
        }

        public static T Get<T>(object o, string field)
        {
            // Reads an instance field by name, private ones included, so tests can look inside
            // forms.
            return (T)o.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// A status row keeps its text in a Label field named "text".
        /// </summary>
        public static string Text(object statusRow) { return Get<Label>(statusRow, "text").Text; }

        /// <summary>
        /// Reads the "rows" list of the list control stored in the form field named by list.
        /// </summary>
        public static System.Collections.Generic.List<Row> Rows(object form, string list) { return Get<System.Collections.Generic.List<Row>>(Get<object>(form, list), "rows"); }
    }

    /// <summary>Writes a telemetry file in the plugin's layout, read through IXRANO_FAKE_TELEMETRY.</summary>
    class FakeGame
    {
        /// <summary>
        /// The whole telemetry file is this one buffer, written out at fixed offsets.
        /// </summary>
        readonly byte[] b = new byte[4400];
        public readonly string Path = System.IO.Path.GetTempFileName();
        ulong time;

        public FakeGame()
        {
            b[0] = 1; b[52] = 1;                  // SDK active, game 1 (ETS2)
            // The program reads the file named in this variable instead of live game data.
            Environment.SetEnvironmentVariable("IXRANO_FAKE_TELEMETRY", Path);
            // A new fake starts by driving at 80 in an 80 limit.
            Drive(80, 80);
        }

        /// <summary>
        /// Speeds are stored in metres per second: 80 km/h is written as 80 / 3.6 ≈ 22.2.
        /// </summary>
        public FakeGame Drive(float kmh, float limit) { F(948, kmh / 3.6f); F(1068, limit / 3.6f); return this; }
        /// <summary>
        /// Sets cargo, destination and a source city, then raises flag 0.
        /// </summary>
        public FakeGame Job(string cargo, string to) { S(2620, cargo); S(2748, to); S(3004, "Berlin"); Flag(0, true); return this; }
        public FakeGame Flag(int i, bool on) { b[4300 + i] = (byte)(on ? 1 : 0); return this; }
        public FakeGame F(int off, float v) { BitConverter.GetBytes(v).CopyTo(b, off); return this; }
        public FakeGame L(int off, long v) { BitConverter.GetBytes(v).CopyTo(b, off); return this; }
        /// <summary>
        /// The 64-byte field is cleared first, so a shorter string leaves no tail of an older,
        /// longer one.
        /// </summary>
        public FakeGame S(int off, string s) { Array.Clear(b, off, 64); Encoding.UTF8.GetBytes(s).CopyTo(b, off); return this; }

        /// <summary>Advances the game clock by a second and writes the file.</summary>
        public void Tick()
        {
            // One second is 1,000,000 clock units, written as 8 bytes at offset 8.
            time += 1000000;
            BitConverter.GetBytes(time).CopyTo(b, 8);
            File.WriteAllBytes(Path, b);
        }
    }
}
