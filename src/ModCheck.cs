/*
 * Compares each required mod from the server with what is on disk. It looks first for the named
 * file in the user's mod folder. When a workshop ID is given and the game folder is known, it then
 * looks in the workshop download folder. The version read from the archive's manifest is compared
 * with the wanted one. Each entry yields one ModResult with a level and German status texts, in
 * the order the server listed them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxraNo
{
    public class ModResult
    {
        public string Name, Detail, Status;
        public int Level;   // 0 present and current, 1 other or unknown version, 2 missing
    }

    /// <summary>Checks the server's required mods against the user's mod folder and the Steam Workshop.</summary>
    public static class ModCheck
    {
        public static string ModFolder
        {
            // Personal is the user's Documents folder; the path is rebuilt on every read.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Euro Truck Simulator 2", "mod"); }
        }

        public static List<ModResult> Check(List<Dictionary<string, object>> required, string gameDir)
        {
            var results = new List<ModResult>();
            string folder = ModFolder;
            foreach (var m in required)
            {
                string file = Http.Str(m, "file") ?? string.Empty, want = Http.Str(m, "version"), ws = Http.Str(m, "workshopId");
                string path = Path.Combine(folder, file);
                // With an empty file name, Path.Combine would give the folder itself, so such an
                // entry is treated as not found.
                if (file.Length == 0 || !File.Exists(path)) path = null;
                if (path == null && !string.IsNullOrEmpty(ws) && gameDir != null)
                {
                    // workshop items lie in steamapps\workshop\content\227300\<id>, beside steamapps\common
                    string dir = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(gameDir.TrimEnd('\\', '/'))), "workshop", "content", "227300", ws);
                    // Two GetDirectoryName steps climb from gameDir past its parent, so
                    // steamapps\common\X becomes steamapps. A .scs whose name matches the wanted
                    // file sorts first, because false orders before true. If there is no .scs at
                    // all, the folder itself becomes the path, and ReadVersion then fails and
                    // returns null.
                    if (Directory.Exists(dir)) path = Directory.GetFiles(dir, "*.scs").OrderBy(f => Path.GetFileName(f) != file).FirstOrDefault() ?? dir;
                }
                var r = new ModResult { Name = Http.Str(m, "name") ?? file };
                string have = path == null ? null : ReadVersion(path);
                // Level 2 is used only when nothing was found. The hint points to the Workshop
                // when a workshop ID exists, and to the mod folder otherwise.
                if (path == null) { r.Level = 2; r.Status = "fehlt"; r.Detail = !string.IsNullOrEmpty(ws) ? "Im Steam Workshop abonnieren" : "„" + file + "“ in den Mod-Ordner legen"; }
                else if (string.IsNullOrEmpty(want) || have == want) { r.Status = "vorhanden"; r.Detail = have != null ? "Version " + have : "gefunden"; }
                else { r.Level = 1; r.Status = have == null ? "Version unbekannt" : "veraltet"; r.Detail = "Version " + (have ?? "unbekannt") + ", benötigt " + want; }
                results.Add(r);
            }
            return results;
        }

        // package_version from the manifest.sii inside the mod's .scs (zip) archive
        static string ReadVersion(string scs)
        {
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(scs))
                {
                    var e = zip.Entries.FirstOrDefault(x => string.Equals(x.FullName, "manifest.sii", StringComparison.OrdinalIgnoreCase));
                    if (e == null) return null;
                    using (var r = new StreamReader(e.Open()))
                    {
                        // Takes the first package_version entry in the manifest. For example,
                        // package_version: "2.1" yields 2.1; if the entry is missing, the version
                        // is unknown.
                        Match v = Regex.Match(r.ReadToEnd(), @"package_version\s*:\s*""([^""]*)""");
                        return v.Success ? v.Groups[1].Value : null;
                    }
                }
            }
            catch { return null; }
        }
    }
}
