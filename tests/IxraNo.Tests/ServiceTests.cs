/*
 * Tests for the HTTP helper, log rotation, the updater and the mod check, all run against a local
 * Python stub server started by the support code. HttpAndLogTests checks that a request nobody
 * answers reports status 0 with an error, while the string and download calls throw. It checks
 * that error answers from the stub carry their JSON error text, and that the log file rotates once
 * it grows past its size limit. UpdateAndModTests starts a second stub whose offered update is a
 * copy of the test assembly, so spoiled offers must be rejected and a good one can be staged and
 * cleaned up without changing the file. The mod check test writes zipped mods with a manifest into
 * the mod folder and into a temporary Steam workshop tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace IxraNo.Tests
{
    public class HttpAndLogTests
    {
        [Fact]
        public void Request_WithoutAnswer_GivesStatusZeroAndError_AndTheThrowingCallsThrow()
        {
            // Port 1 on loopback normally has no listener, so the connection fails; Request
            // reports this through Status 0 and Error rather than throwing.
            var r = Http.Request("GET", "http://127.0.0.1:1/api/status.php", null, null, 3000);
            Assert.Equal(0, r.Status);
            Assert.Null(r.Json);
            Assert.False(string.IsNullOrEmpty(r.Error));
            Assert.ThrowsAny<Exception>(() => Http.GetString("http://127.0.0.1:1/"));
            // The stub is expected not to serve this file, so Download must throw instead of
            // leaving an empty result behind.
            Assert.ThrowsAny<Exception>(() => Http.Download(Server.Url + "/updates/fehlt.exe", Path.GetTempFileName()));
        }

        [Fact]
        public void Request_ErrorAnswers_CarryTheirJsonError()
        {
            // The test expects 403 for an unknown session id, and 426 once the id is accepted but
            // the version is too old.
            var body = new Dictionary<string, object> { { "name", "Fahrer Max" }, { "sessionId", "falsch" }, { "version", "2.3.2" } };
            var r = Http.Request("POST", Server.Url + "/api/telemetry.php", body, null, 5000);
            Assert.Equal(403, r.Status);
            Assert.NotNull(r.Json);
            // Error carries the "error" string from the JSON body, and Host is the host part of
            // the request URL.
            Assert.Equal(Http.Str(r.Json, "error"), r.Error);
            Assert.Equal("127.0.0.1", r.Host);

            body["sessionId"] = "SLW-4711"; body["version"] = "1.0";
            Assert.Equal(426, Http.Request("POST", Server.Url + "/api/telemetry.php", body, null, 5000).Status);
            // Arr on a null object gives an empty list, and Num on a string field gives null, so
            // missing or wrongly typed values do not throw.
            Assert.Empty(Http.Arr(null, "x"));
            Assert.Null(Http.Num(r.Json, "error"));
        }

        [Fact]
        public void Log_RotatesPastItsSize()
        {
            Log.Write("erste Zeile");
            // Appending 300001 bytes pushes the file past the rotation size, so the next Write
            // moves the old content to ".alt" and starts a fresh file that stays under 1000 bytes.
            File.AppendAllText(Log.FilePath, new string('x', 300001));
            Log.Write("nach dem Wechsel");
            Assert.True(File.Exists(Log.FilePath + ".alt"));
            Assert.Contains("nach dem Wechsel", File.ReadAllText(Log.FilePath));
            Assert.True(new FileInfo(Log.FilePath).Length < 1000);
        }
    }

    public class UpdateAndModTests
    {
        /// <summary>
        /// The assembly holding Updater is the file that gets staged over, so the offered update is
        /// an identical copy of it.
        /// </summary>
        static string exe = typeof(Updater).Assembly.Location;

        /// <summary>The stand-in offers this very build, so staging it changes nothing.</summary>
        static UpdateInfo Offer(out string server)
        {
            string copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(exe, copy);
            string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            // The stub data is rewritten so the update URL points at the copy, with backslashes
            // turned into forward slashes, and a separate stub is started on that data.
            File.WriteAllText(data, File.ReadAllText(Path.Combine(Server.Stubs, "liveserver.json")).Replace("update/IxraNo.exe", copy.Replace("\\", "/")));
            server = Server.Start(data);
            // The client answer's "update" and "updateKey" objects supply every field of the
            // UpdateInfo.
            var sync = Http.Request("GET", server + "/api/client.php", null, null, 20000).Json;
            var u = Http.Obj(sync, "update"); var k = Http.Obj(sync, "updateKey");
            return new UpdateInfo { Version = Http.Str(u, "version"), Size = (long)Http.Num(u, "size"), Sha256 = Http.Str(u, "sha256"), Signature = Http.Str(u, "signature"), KeyN = Http.Str(k, "n"), KeyE = Http.Str(k, "e"), Url = Http.Str(u, "url") };
        }

        [Fact]
        public void Update_IsDownloadedVerifiedAndStaged_AndCleanupRemovesTheOldFile()
        {
            string server;
            var info = Offer(out server);
            Assert.True(Updater.IsNewer(info.Version));
            byte[] before = File.ReadAllBytes(exe);

            // Each spoiler breaks one check: the hash, the size, or the signature, which becomes
            // 256 zero bytes. Every case must throw and leave no ".old" file, so a failed check
            // never moves the running file aside.
            foreach (Action<UpdateInfo> spoil in new Action<UpdateInfo>[] { i => i.Sha256 = new string('0', 64), i => i.Size += 1, i => i.Signature = Convert.ToBase64String(new byte[256]) })
            {
                // A fresh copy for each case means each spoiler changes exactly one field.
                var bad = new UpdateInfo { Version = info.Version, Size = info.Size, Sha256 = info.Sha256, Signature = info.Signature, KeyN = info.KeyN, KeyE = info.KeyE, Url = info.Url };
                spoil(bad);
                Assert.ThrowsAny<Exception>(() => Updater.DownloadAndStage(server, bad));
                Assert.False(File.Exists(exe + ".old"));
            }

            // A trailing slash on the server URL must also work. Staging renames the exe to ".old"
            // and writes the download in its place, and the bytes match because the copy is the
            // same build.
            Assert.Equal(exe, Updater.DownloadAndStage(server + "/", info));
            Assert.True(File.Exists(exe + ".old"));
            Assert.Equal(before, File.ReadAllBytes(exe));
            Updater.Cleanup();
            Assert.False(File.Exists(exe + ".old"));
        }

        /// <summary>
        /// With these cases the current version sits at 2.3.2 or lower, and parts compare as
        /// numbers: 2.10.0 is newer because 10 &gt; 3, while a text comparison would rank it below.
        /// Unparseable text and null count as not newer.
        /// </summary>
        [Theory]
        [InlineData("2.10.0", true)]
        [InlineData("2.3.2", false)]
        [InlineData("2.3.1", false)]
        [InlineData("zwei", false)]
        [InlineData(null, false)]
        public void IsNewer_ComparesVersionNumbers(string version, bool newer)
        {
            Assert.Equal(newer, Updater.IsNewer(version));
        }

        /// <summary>
        /// A mod is a zip holding only manifest.sii with the given package_version; any earlier
        /// file at the path is deleted first.
        /// </summary>
        static void Mod(string path, string version)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (File.Exists(path)) File.Delete(path);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("manifest.sii").Open(), Encoding.UTF8))
                w.Write("SiiNunit\n{\nmod_package : .package_name\n{\n package_version: \"" + version + "\"\n}\n}\n");
        }

        [Fact]
        public void ModCheck_FindsCurrentOutdatedWorkshopAndMissingMods()
        {
            // A temporary Steam library is built, and the workshop mod is placed under
            // steamapps/workshop/content of that same library, beside the game folder passed to
            // Check.
            string steam = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "steamapps");
            string game = Path.Combine(steam, "common", "Euro Truck Simulator 2");
            Mod(Path.Combine(ModCheck.ModFolder, "test_map.scs"), "1.4");
            Mod(Path.Combine(ModCheck.ModFolder, "test_traffic.scs"), "1.9");
            Mod(Path.Combine(steam, "workshop", "content", "227300", "777", "paint.scs"), "1.0");
            Func<string, string, string, Dictionary<string, object>> req = (file, version, ws) =>
                new Dictionary<string, object> { { "name", file }, { "file", file }, { "version", version }, { "workshopId", ws } };

            var res = ModCheck.Check(new List<Dictionary<string, object>>
            {
                req("test_map.scs", "1.4", null), req("test_traffic.scs", "2.0", null), req("paint.scs", "1.0", "777"), req("fehlt.scs", null, null)
            }, game);

            // Expected levels: 0 for the matching map, 1 for traffic at 1.9 when 2.0 is required,
            // 0 for the workshop mod found by its id, and 2 for the file that does not exist.
            Assert.Equal(new[] { 0, 1, 0, 2 }, res.ConvertAll(m => m.Level).ToArray());
            Assert.Equal("Version 1.9, benötigt 2.0", res[1].Detail);
        }
    }
}
