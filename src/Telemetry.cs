/*
 * Gathers what the client needs from the local game. Telemetry.Read copies one fixed-layout block
 * of the telemetry plugin's shared memory into a TelemetrySnapshot. Game finds the install folder,
 * plugin DLLs and player profiles on disk and in the registry. PluginInstaller gets a plugin DLL,
 * either embedded or from the latest release, checks that it is 64-bit, and copies it into the
 * folder given by Game.PluginDir, the same folder PluginInstalled checks. Log writes timestamped
 * lines to a rotating file beside the settings file. The readers and checks catch their own
 * exceptions and return null or false, while the download and install steps throw with German
 * messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Compression;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using System.Linq;
using System.Collections;
using System.Collections.Concurrent;

namespace IxraNo
{
    /// <summary>Current snapshot of the scs-telemetry shared memory.</summary>
    public class TelemetrySnapshot
    {
        public bool Active, Paused;
        public ulong Time;
        public uint Revision, Game, GameMinute;
        public uint PlannedKm;
        public int RestStopMin, Xp;
        public double X, Y, Z, Heading;
        /// <summary>
        /// The speed fields are already in km/h, converted in Read; the other values are stored as
        /// read.
        /// </summary>
        public float SpeedKmh, SpeedLimitKmh, Fuel;
        public float FuelCapacity, FuelRangeKm, NavKm, NavMin;
        public float JobDamage, JobDistanceKm, RefuelLiters;
        public ulong JobIncome;
        public long CancelPenalty, Revenue, FineAmount, TollAmount, FerryAmount, TrainAmount;
        /// <summary>
        /// Ten booleans filled from consecutive flag bytes, in this order, starting at OFF_FLAGS.
        /// </summary>
        public bool OnJob, JobFinished, JobCancelled, JobDelivered, Fined, Tollgate, Ferry, Train, Refuel, RefuelPayed;
        public string Truck = "", Cargo = "", Destination = "", DestCompany = "", Source = "", SourceCompany = "", FineOffence = "", FerryFrom = "", FerryTo = "", TrainFrom = "", TrainTo = "";
    }

    /// <summary>Reads scs-telemetry.dll's shared-memory mapping (Local\SCSTelemetry).</summary>
    public static class Telemetry
    {
        /// <summary>
        /// Byte offsets into the mapped block. VIEW_SIZE must stay above the highest byte read,
        /// which is the last flag at OFF_FLAGS + 9 = 4309.
        /// </summary>
        const int OFF_SDK_ACTIVE = 0, OFF_PAUSED = 4, OFF_TIME = 8, OFF_REVISION = 40, OFF_GAME = 52, OFF_GAME_MINUTE = 64;
        const int OFF_PLANNED_KM = 100, OFF_REST_STOP = 500, OFF_XP = 640;
        const int OFF_FUEL_CAP = 704, OFF_SPEED = 948, OFF_FUEL = 1000, OFF_FUEL_RANGE = 1008;
        const int OFF_ROUTE_DIST = 1060, OFF_ROUTE_TIME = 1064, OFF_SPEED_LIMIT = 1068;
        const int OFF_JOB_DAMAGE = 1456, OFF_JOB_DIST = 1460, OFF_REFUEL = 1464;
        const int OFF_X = 2200, OFF_Y = 2208, OFF_Z = 2216, OFF_HEADING = 2224;
        const int OFF_TRUCK_BRAND = 2364, OFF_TRUCK_NAME = 2492, OFF_CARGO = 2620;
        const int OFF_CITY_DST = 2748, OFF_COMP_DST = 2876, OFF_CITY_SRC = 3004, OFF_COMP_SRC = 3132;
        const int OFF_FINE_OFFENCE = 3436, OFF_FERRY_SRC = 3468, OFF_FERRY_DST = 3532, OFF_TRAIN_SRC = 3724, OFF_TRAIN_DST = 3788;
        const int OFF_JOB_INCOME = 4000, OFF_CANCEL_PENALTY = 4200, OFF_REVENUE = 4208, OFF_FINE = 4216, OFF_TOLL = 4224, OFF_FERRY = 4232, OFF_TRAIN = 4240;
        const int OFF_FLAGS = 4300; const int VIEW_SIZE = 4400;

        /// <summary>Returns null when the game (no mapping) is not running.</summary>
        public static TelemetrySnapshot Read()
        {
            // Each call opens and disposes its own mapping and keeps nothing between calls. Every
            // snapshot value is copied out before the finally block runs.
            MemoryMappedFile map = null;
            try
            {
                // When IXRANO_FAKE_TELEMETRY holds a file path, that file is mapped read-only and
                // read with the same layout. Otherwise the named mapping must already exist; if it
                // does not, OpenExisting throws and the catch returns null.
                string fake = Environment.GetEnvironmentVariable("IXRANO_FAKE_TELEMETRY");
                map = string.IsNullOrEmpty(fake)
                    ? MemoryMappedFile.OpenExisting("Local\\SCSTelemetry", MemoryMappedFileRights.Read)
                    : MemoryMappedFile.CreateFromFile(fake, System.IO.FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
                using (MemoryMappedViewAccessor v = map.CreateViewAccessor(0, VIEW_SIZE, MemoryMappedFileAccess.Read))
                {
                    string brand = Str(v, OFF_TRUCK_BRAND), model = Str(v, OFF_TRUCK_NAME);
                    // Flag i is the byte at OFF_FLAGS + i, and any nonzero value counts as true.
                    // For example, f(4) reads byte 4304 into Fined.
                    Func<int, bool> f = (int i) => v.ReadByte(OFF_FLAGS + i) != 0;
                    // Unit conversions: a raw speed of 25 gives 25 × 3.6 = 90 km/h, with Math.Abs
                    // making reverse motion positive. A route distance of 12500 becomes 12.5 km
                    // and a route time of 900 becomes 15 min. Truck joins brand and model, and
                    // Trim drops the separating space when one of them is empty.
                    return new TelemetrySnapshot
                    {
                        Active = v.ReadByte(OFF_SDK_ACTIVE) != 0, Paused = v.ReadByte(OFF_PAUSED) != 0,
                        Time = v.ReadUInt64(OFF_TIME), Revision = v.ReadUInt32(OFF_REVISION),
                        Game = v.ReadUInt32(OFF_GAME), GameMinute = v.ReadUInt32(OFF_GAME_MINUTE),
                        PlannedKm = v.ReadUInt32(OFF_PLANNED_KM), RestStopMin = v.ReadInt32(OFF_REST_STOP), Xp = v.ReadInt32(OFF_XP),
                        X = v.ReadDouble(OFF_X), Y = v.ReadDouble(OFF_Y), Z = v.ReadDouble(OFF_Z), Heading = v.ReadDouble(OFF_HEADING),
                        SpeedKmh = Math.Abs(v.ReadSingle(OFF_SPEED)) * 3.6f, SpeedLimitKmh = v.ReadSingle(OFF_SPEED_LIMIT) * 3.6f,
                        Fuel = v.ReadSingle(OFF_FUEL), FuelCapacity = v.ReadSingle(OFF_FUEL_CAP), FuelRangeKm = v.ReadSingle(OFF_FUEL_RANGE),
                        NavKm = v.ReadSingle(OFF_ROUTE_DIST) / 1000f, NavMin = v.ReadSingle(OFF_ROUTE_TIME) / 60f,
                        JobDamage = v.ReadSingle(OFF_JOB_DAMAGE), JobDistanceKm = v.ReadSingle(OFF_JOB_DIST), RefuelLiters = v.ReadSingle(OFF_REFUEL),
                        Truck = (brand + " " + model).Trim(), Cargo = Str(v, OFF_CARGO),
                        Destination = Str(v, OFF_CITY_DST), DestCompany = Str(v, OFF_COMP_DST), Source = Str(v, OFF_CITY_SRC), SourceCompany = Str(v, OFF_COMP_SRC),
                        FineOffence = Str(v, OFF_FINE_OFFENCE, 32), FerryFrom = Str(v, OFF_FERRY_SRC), FerryTo = Str(v, OFF_FERRY_DST),
                        TrainFrom = Str(v, OFF_TRAIN_SRC), TrainTo = Str(v, OFF_TRAIN_DST),
                        JobIncome = v.ReadUInt64(OFF_JOB_INCOME), CancelPenalty = v.ReadInt64(OFF_CANCEL_PENALTY), Revenue = v.ReadInt64(OFF_REVENUE),
                        FineAmount = v.ReadInt64(OFF_FINE), TollAmount = v.ReadInt64(OFF_TOLL), FerryAmount = v.ReadInt64(OFF_FERRY), TrainAmount = v.ReadInt64(OFF_TRAIN),
                        OnJob = f(0), JobFinished = f(1), JobCancelled = f(2), JobDelivered = f(3),
                        Fined = f(4), Tollgate = f(5), Ferry = f(6), Train = f(7), Refuel = f(8), RefuelPayed = f(9)
                    };
                }
            }
            catch { return null; }
            finally { if (map != null) map.Dispose(); }
        }

        /// <summary>
        /// Reads a fixed-size field (64 bytes unless a size is given) and cuts it at the first zero
        /// byte. The bytes "Berlin" followed by zeros give "Berlin". With no zero byte, the whole
        /// buffer is decoded.
        /// </summary>
        private static string Str(MemoryMappedViewAccessor a, int off, int size = 64)
        {
            byte[] b = new byte[size];
            a.ReadArray(off, b, 0, size);
            int n = Array.IndexOf(b, (byte)0); if (n < 0) n = size;
            return Encoding.UTF8.GetString(b, 0, n).Trim();
        }
    }

    /// <summary>Game discovery (this is what auto-discovery means: finding ETS2 on the system).</summary>
    public static class Game
    {
        public static bool IsRunning()
        {
            // Matches only the process name; any failure to list processes is reported as not
            // running.
            try { return Process.GetProcessesByName("eurotrucks2").Length > 0; }
            catch { return false; }
        }

        /// <summary>Finds ETS2's install directory (steamapps\common\Euro Truck Simulator 2) from the registry and Steam library folders.</summary>
        public static string FindInstallPath(string configured)
        {
            // A valid configured folder wins outright, and the registry and library folders are
            // never searched.
            if (IsGameDir(configured)) return configured;
            List<string> cands = new List<string>();
            // Looks for the uninstall entry in both hives and in both the 64-bit and 32-bit
            // registry views: four lookups in total.
            foreach (RegistryKey hk in new[] { Registry.LocalMachine, Registry.CurrentUser })
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        using (RegistryKey k = RegistryKey.OpenBaseKey(hk == Registry.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, view))
                        using (RegistryKey sub = k.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 227300"))
                        {
                            // A continue inside the using blocks still disposes the opened keys.
                            if (sub == null) continue;
                            string p = sub.GetValue("InstallLocation") as string;
                            if (p != null) cands.Add(p);
                        }
                    }
                    catch { }
                }
            // For each client root, the default library path is tried first, then every library
            // path listed in libraryfolders.vdf.
            foreach (string root in SteamRoots())
            {
                cands.Add(Path.Combine(root, @"steamapps\common\Euro Truck Simulator 2"));
                string vdf = Path.Combine(root, @"steamapps\libraryfolders.vdf");
                try
                {
                    // The regex captures each quoted value after a "path" key. Doubled backslashes
                    // in the file are collapsed, so D:\\Games becomes D:\Games before the game
                    // subfolder is appended.
                    if (File.Exists(vdf))
                        foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""(.+?)"""))
                            cands.Add(Path.Combine(m.Groups[1].Value.Replace("\\\\", "\\"), @"steamapps\common\Euro Truck Simulator 2"));
                }
                catch { }
            }
            // Candidates are checked in the order they were added, and the first one containing
            // the game executable wins. Duplicates do no harm. Returns null when none qualifies.
            return cands.FirstOrDefault(IsGameDir);
        }

        /// <summary>
        /// Yields roots lazily from "key|value" strings split on '|'. Missing keys or values give
        /// null and are skipped. Forward slashes are turned into backslashes.
        /// </summary>
        private static IEnumerable<string> SteamRoots()
        {
            string[] keys = { @"HKEY_CURRENT_USER\Software\Valve\Steam|SteamPath", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam|InstallPath", @"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam|InstallPath" };
            foreach (string kv in keys)
            {
                string p = null;
                try
                {
                    string[] parts = kv.Split(new[] { '|' });
                    object v = Registry.GetValue(parts[0], parts[1], null); p = v as string;
                }
                catch { }
                if (!string.IsNullOrEmpty(p)) yield return p.Replace('/', '\\');
            }
        }

        public static bool IsGameDir(string dir)
        {
            // Null or empty input gives false. A folder counts as the game folder only if it
            // contains bin\win_x64\eurotrucks2.exe.
            try { return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, @"bin\win_x64\eurotrucks2.exe")); }
            catch { return false; }
        }

        public static string PluginDir(string gameDir) { return Path.Combine(gameDir, @"bin\win_x64\plugins"); }

        public static bool PluginInstalled(string gameDir)
        {
            try
            {
                string d = PluginDir(gameDir);
                // Any DLL whose name contains "telemetry", in any case, counts as installed. The
                // folder itself is not required to be writable.
                return Directory.Exists(d) && Directory.GetFiles(d, "*.dll").Any(x => Path.GetFileName(x).ToLowerInvariant().Contains("telemetry"));
            }
            catch { return false; }
        }

        /// <summary>A telemetry DLL sitting where the game does not load plugins from (wrong bit width or folder).</summary>
        public static string MisplacedPlugin(string gameDir)
        {
            // Searched in this order: the 32-bit plugins folder, the 64-bit bin folder itself,
            // bin, a top-level plugins folder, and the game root (empty string). Only names
            // containing "scs-telemetry" match, and the first hit is returned.
            string[] dirs = { @"bin\win_x86\plugins", @"bin\win_x64", @"bin", "plugins", "" };
            foreach (string rel in dirs)
            {
                try
                {
                    string d = Path.Combine(gameDir, rel);
                    if (!Directory.Exists(d)) continue;
                    string dll = Directory.GetFiles(d, "*.dll").FirstOrDefault(x => Path.GetFileName(x).ToLowerInvariant().Contains("scs-telemetry"));
                    if (dll != null) return dll;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Profile folder names in the user's documents, newest first, decoded to readable names.</summary>
        public static List<String> ProfileNames()
        {
            // Collects each decodable folder name with its last write time from both profile
            // subfolders. Folders whose names are not valid hex are skipped.
            List<KeyValuePair<DateTime, string>> found = new List<KeyValuePair<DateTime, string>>();
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            foreach (string sub in new[] { "profiles", "steam_profiles" })
            {
                string root = Path.Combine(docs, "Euro Truck Simulator 2", sub);
                if (!Directory.Exists(root)) continue;
                foreach (DirectoryInfo d in new DirectoryInfo(root).GetDirectories())
                {
                    string name = DecodeHex(d.Name);
                    if (name != null) found.Add(new KeyValuePair<DateTime, string>(d.LastWriteTime, name));
                }
            }
            // Sorting happens before Distinct, so a name found in both subfolders keeps its newest
            // position in the list.
            return found.OrderByDescending(p => p.Key).Select(p => p.Value).Distinct().ToList();
        }

        // the game writes the profile folder name as UTF-8 hex
        private static string DecodeHex(string hex)
        {
            // Rejects empty or odd-length names. For example, "4142" becomes the bytes 0x41 and
            // 0x42, and any non-hex pair returns null.
            if (hex.Length == 0 || hex.Length % 2 != 0) return null;
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
                if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out b[i])) return null;
            try
            {
                // The strict decoder throws on invalid UTF-8, which gives null. A name that is
                // only whitespace also gives null.
                string s = new UTF8Encoding(false, true).GetString(b).Trim();
                return s.Length > 0 ? s : null;
            }
            catch { return null; }
        }
    }

    public class HttpResult { public int Status; public Dictionary<string, object> Json; public string Error; public bool Retry; public string Raw; public string Host; }

    /// <summary>Plugin download/installation (the manual step most people get wrong).</summary>
    public static class PluginInstaller
    {
        public const string ReleasePage = "https://github.com/RenCloud/scs-sdk-plugin/releases";
        private const string ApiLatest = "https://api.github.com/repos/RenCloud/scs-sdk-plugin/releases/latest";

        /// <summary>The plugin DLL shipped inside this program; null if not embedded.</summary>
        public static string ExtractEmbedded(string tempDir)
        {
            // Writes to a fixed file name in tempDir, and File.Create replaces any earlier copy.
            // Returns null without writing a file when the assembly carries no resource named
            // scs-telemetry.dll.
            Directory.CreateDirectory(tempDir);
            string target = Path.Combine(tempDir, "scs-telemetry.dll");
            using (Stream s = typeof(PluginInstaller).Assembly.GetManifestResourceStream("scs-telemetry.dll"))
            {
                if (s == null) return null;
                using (FileStream f = File.Create(target)) { s.CopyTo(f); }
            }
            return target;
        }

        /// <summary>Downloads the newest release from GitHub and returns the path to the 64-bit DLL.</summary>
        public static string Download(string tempDir)
        {
            Directory.CreateDirectory(tempDir);
            // Reads the latest-release JSON and lists each asset's name and download URL. A
            // missing "assets" key or an unexpected shape throws a cast or key exception to the
            // caller.
            string json = Http.GetString(ApiLatest);
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            Dictionary<string, object> rel = (Dictionary<string, object>)ser.DeserializeObject(json);
            var assets = ((object[])rel["assets"]).Cast<Dictionary<string, object>>()
                .Select(a => new { Name = (string)a["name"], Url = (string)a["browser_download_url"] }).ToList();
            // A name containing "64" adds 2 and one containing "telemetry" adds 1. So
            // "scs-telemetry-x64.dll" scores 3, beats "scs-telemetry.dll" at 1, and ties are left
            // in their listed order.
            Func<string, int> score = n => (n.ToLowerInvariant().Contains("64") ? 2 : 0) + (n.ToLowerInvariant().Contains("telemetry") ? 1 : 0);
            var dll = assets.Where(a => a.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).OrderByDescending(a => score(a.Name)).FirstOrDefault();
            // A directly downloadable DLL is preferred. The zip path is used only when the release
            // has no .dll asset.
            if (dll != null) { string p = Path.Combine(tempDir, "scs-telemetry.dll"); Http.Download(dll.Url, p); return p; }
            var zip = assets.Where(a => a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)).OrderByDescending(a => score(a.Name)).FirstOrDefault();
            if (zip == null) throw new Exception("Im neuesten Release wurde keine Plugin-Datei gefunden.");
            string zipPath = Path.Combine(tempDir, "plugin.zip");
            Http.Download(zip.Url, zipPath);
            using (System.IO.Compression.ZipArchive za = System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
                // Inside the archive, only DLLs whose name contains "telemetry" qualify, and an
                // entry whose full path contains "64" is preferred. The chosen entry is extracted
                // over any existing file.
                var entry = za.Entries.Where(e => e.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && e.Name.ToLowerInvariant().Contains("telemetry"))
                    .OrderByDescending(e => e.FullName.Contains("64") ? 1 : 0).FirstOrDefault();
                if (entry == null) throw new Exception("Im Plugin-Archiv wurde keine scs-telemetry.dll gefunden.");
                string p = Path.Combine(tempDir, "scs-telemetry.dll");
                entry.ExtractToFile(p, true);
                return p;
            }
        }

        /// <summary>True if the PE file is a 64-bit DLL (the game only loads 64-bit plugins).</summary>
        public static bool IsX64Dll(string path)
        {
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                {
                    // Checks the PE layout: the DOS signature at the start, then the header offset
                    // stored at 0x3C, then the PE signature at that offset. The machine field that
                    // follows must be the x64 value. Any mismatch, or a read past the end of the
                    // file, gives false.
                    if (r.ReadUInt16() != 0x5A4D) return false;
                    r.BaseStream.Seek(0x3C, SeekOrigin.Begin);
                    int off = r.ReadInt32();
                    r.BaseStream.Seek(off, SeekOrigin.Begin);
                    if (r.ReadUInt32() != 0x00004550) return false;
                    return r.ReadUInt16() == 0x8664;
                }
            }
            catch { return false; }
        }

        /// <summary>Installs the DLL; falls back to elevated copy (UAC) if the folder is not writable.</summary>
        public static void Install(string dll, string gameDir)
        {
            string dir = Game.PluginDir(gameDir);
            string target = Path.Combine(dir, "scs-telemetry.dll");
            // A direct copy overwrites an existing plugin. Only an access-denied error leads to
            // the elevated copy; any other exception reaches the caller.
            try
            {
                Directory.CreateDirectory(dir);
                File.Copy(dll, target, true);
            }
            catch (UnauthorizedAccessException)
            {
                // Program Files is protected: ask for admin rights via a one-off copy.
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c mkdir \"" + dir + "\" 2>nul & copy /y \"" + dll + "\" \"" + target + "\"")
                { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
                // Waits at most 30 seconds for the elevated copy. Success is judged only by
                // whether the target file exists afterwards.
                Process p = Process.Start(psi);
                p.WaitForExit(30000);
                if (!File.Exists(target)) throw new Exception("Kopieren fehlgeschlagen (Administrator-Rechte abgelehnt?).");
            }
        }
    }

    /// <summary>Simple size-rotated file log (%AppData%\SL-Wide Telemetrie\log.txt), for support and own debugging.</summary>
    public static class Log
    {
        /// <summary>
        /// Serializes size checks, rotation and appends between threads in this process.
        /// </summary>
        private static readonly object gate = new object();

        public static string FilePath { get { return Path.Combine(Settings.Dir, "log.txt"); } }

        public static void Write(string text)
        {
            try
            {
                lock (gate)
                {
                    Directory.CreateDirectory(Settings.Dir);
                    FileInfo fi = new FileInfo(FilePath);
                    // Once the log passes 300000 bytes, it moves to log.txt.alt, replacing the
                    // previous backup. The delete comes first because File.Move fails when the
                    // target exists, so at most two files are kept.
                    if (fi.Exists && fi.Length > 300000)
                    {
                        string old = FilePath + ".alt";
                        File.Delete(old);
                        File.Move(FilePath, old);
                    }
                    // Each entry is one line: a local timestamp, two spaces, then the text. A
                    // failed write is dropped silently.
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + "\r\n", Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
