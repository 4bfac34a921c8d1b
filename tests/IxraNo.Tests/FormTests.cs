/*
 * Drives the main window end to end under xUnit. Each test saves Settings pointing at Server.Url
 * and builds MainForm inside Ui.Run. It reads the form's controls and fields by name through
 * Ui.Get. FakeGame produces telemetry on each Tick, and Ui.Until polls until the form has caught
 * up. Parallel runs are disabled for the whole assembly: the tests share the saved settings, the
 * Documents folder, environment variables and one server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxraNo.Tests
{
    /// <summary>The jobs through the main window, as Program starts it, against the API stand-in.</summary>
    public class FormTests
    {
        /// <summary>
        /// Settings are saved before the form is built. The form is closed and disposed in finally,
        /// so a failed assertion does not leave it open.
        /// </summary>
        static void WithForm(Settings s, Action<MainForm> test)
        {
            s.ServerUrl = Server.Url;
            s.Save();
            Ui.Run(() =>
            {
                var form = new MainForm(false, false);
                form.Show();
                try { test(form); }
                finally { form.Close(); form.Dispose(); }
            });
        }

        [Fact]
        public void Start_ShowsSixTabsProfileNameAndNews_AndSavesCheckBox()
        {
            // The profile folder name is the hex of the name's UTF-8 bytes, so "Te" becomes 5465.
            // The name box is expected to show the readable name.
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Euro Truck Simulator 2", "profiles",
                BitConverter.ToString(Encoding.UTF8.GetBytes("Test Fahrerin")).Replace("-", string.Empty));
            Directory.CreateDirectory(profile);
            WithForm(new Settings(), form =>
            {
                var tabs = Ui.Get<Dictionary<string, Button>>(form, "tabButtons");
                // Equal compares the keys as an array, so the tabs must also appear in this order.
                Assert.Equal(new[] { "Konvoi", "Fahrtenbuch", "News & Termine", "Spedition", "Abzeichen", "Mods" }, tabs.Keys.ToArray());
                Assert.Contains("Test Fahrerin", Ui.Get<ComboBox>(form, "nameBox").Items.Cast<string>());

                // news and convoy dates come from client.php at start, even without a connection
                Assert.True(Ui.Until(() => Ui.Rows(form, "newsList").Count == 2 && Ui.Rows(form, "eventList").Count == 2));
                // One of the two news entries must carry the warning mark.
                Assert.Contains(Ui.Rows(form, "newsList"), r => r.Mark == "⚠");

                // Unchecking must save at once, which the reload confirms, and must switch the
                // hint text.
                Ui.Get<CheckBox>(form, "chkStore").Checked = false;
                Assert.False(Settings.Load().StoreTrips);
                Assert.Equal("Speichern ist ausgeschaltet", Ui.Get<Label>(form, "storeHint").Text);
            });
        }

        [Fact]
        public void Connect_SendsPositionAndTheDeliveryAndShowsItInTheLog()
        {
            // A random suffix lets this delivery be told apart from job-list entries left by
            // earlier runs.
            string cargo = "Testfracht " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The game reports driving over the limit during a job, so the speed turns red and the
            // assistant warns.
            var game = new FakeGame().Drive(100, 80).Job(cargo, "Hamburg");
            game.Tick();
            WithForm(new Settings { Name = "Fahrer Max", AutoConnect = false, DiscordStatus = false, AutoUpdate = false, IntervalSeconds = 1 }, form =>
            {
                var session = Ui.Get<TextBox>(form, "sessionBox");
                var button = Ui.Get<Button>(form, "connectBtn");
                // An empty session ID must be refused with a message before anything happens.
                session.Text = string.Empty;
                button.PerformClick();
                Assert.Equal("Bitte Namen und Sitzungs-ID eingeben.", Ui.Get<Label>(form, "formMsg").Text);

                // The ID arrives with a leading space and a trailing newline, so connecting
                // succeeds only if the form trims it.
                session.Text = " SLW-4711\n";
                button.PerformClick();
                // Passing game.Tick keeps telemetry flowing while the test waits.
                Assert.True(Ui.Until(() => Ui.Text(Ui.Get<object>(form, "rowMap")) == "Du bist auf der Karte sichtbar", 20, game.Tick));
                Assert.EndsWith("3 Spieler online", Ui.Text(Ui.Get<object>(form, "rowServer")));
                Assert.Equal("Trennen", button.Text);
                Assert.Equal(Theme.Red, Ui.Get<Label>(form, "speedLbl").ForeColor);
                Assert.Equal(cargo, Ui.Get<Label>(form, "jobTitle").Text);
                Assert.Equal("Konvoi aktiv – Leitung: Konvoi Leiter", Ui.Get<Label>(form, "convoyState").Text);
                Assert.StartsWith("Zu schnell", Ui.Get<Label>(form, "assistLbl").Text);

                // delivered: the tracker queues it, the queue sends it, the log shows it
                game.L(4208, 4350).F(1460, 291.5f).Flag(1, true).Flag(3, true);
                // The delivered job appears in the log with a title that starts with the cargo.
                Assert.True(Ui.Until(() => Ui.Rows(form, "jobList").Any(r => r.Title.StartsWith(cargo)), 30, game.Tick));
                // The tracker no longer holds a job and the queue is empty, which means the
                // delivery post has gone out.
                Assert.Null(Ui.Get<GameEventTracker>(form, "tracker").Job);
                Assert.Equal(0, Ui.Get<PostQueue>(form, "queue").Count);
                Assert.StartsWith("Rangliste", Ui.Get<Label>(form, "rankLbl").Text);
            });
        }

        [Fact]
        public void GameRows_FindTheConfiguredFolder_AndAPluginInTheWrongFolder()
        {
            // A temporary game folder with the executable in win_x64 and the telemetry plugin only
            // in win_x86, so the plugin row must report the wrong folder.
            string game = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(game, "bin", "win_x64"));
            File.WriteAllText(Path.Combine(game, "bin", "win_x64", "eurotrucks2.exe"), string.Empty);
            Directory.CreateDirectory(Path.Combine(game, "bin", "win_x86", "plugins"));
            File.WriteAllText(Path.Combine(game, "bin", "win_x86", "plugins", "scs-telemetry.dll"), string.Empty);
            WithForm(new Settings { GamePath = game, AutoUpdate = false }, form =>
            {
                // The game is not running, yet the configured folder is still used for the plugin
                // check.
                Assert.Equal("ETS2 ist nicht gestartet", Ui.Text(Ui.Get<object>(form, "rowGame")));
                var plugin = Ui.Get<object>(form, "rowPlugin");
                Assert.Equal("Falscher Ordner – „Installieren“ klicken", Ui.Text(plugin));
                Assert.Equal("Installieren", Ui.Get<Button>(plugin, "Action").Text);
            });
        }

        [Fact]
        public void Spedition_ShowsCompanyAndLinkCodeUntilLinked()
        {
            var game = new FakeGame();
            game.Tick();
            WithForm(new Settings { Name = "Fahrer Max", SessionId = "SLW-4711", DiscordStatus = false, AutoUpdate = false }, form =>
            {
                Ui.Get<Dictionary<string, Button>>(form, "tabButtons")["Spedition"].PerformClick();
                var state = Ui.Get<Label>(form, "vtcState");
                Assert.True(Ui.Until(() => state.Text == "Konto verknüpfen", 20, game.Tick));
                Ui.Get<Button>(form, "codeBtn").PerformClick();
                var code = Ui.Get<Label>(form, "codeLbl");
                // Any spaces in the shown code are removed before the code is posted.
                Assert.True(Ui.Until(() => code.Visible && code.Text.Length == 7));

                // the company web page links the account with the code
                var r = Http.Request("POST", Server.Url + "/api/account.php", new Dictionary<string, object> { { "action", "link" }, { "code", code.Text.Replace(" ", string.Empty) } }, null, 5000);
                Assert.Equal(200, r.Status);
                // The form picks up the link on its own; after that, the code label hides.
                Assert.True(Ui.Until(() => state.Text == "[SLW] SL-Wide Logistik", 30, game.Tick));
                Assert.True(Ui.Until(() => !code.Visible, 5));
                Assert.Contains("Fahrerkonto", Ui.Get<Label>(form, "vtcText").Text);
            });
        }

        [Fact]
        public void Discord_ShowsTheFormsStatus_AndClearsItWhenSwitchedOff()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Sets XDG_RUNTIME_DIR to a fresh folder for this process; the Python process started
            // next inherits it.
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", dir);
            var lines = new List<string>();
            // Its standard output is collected line by line under a lock, because the lines arrive
            // on another thread.
            var stand = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Server.Stubs, "discord.py") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            stand.OutputDataReceived += (s, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
            stand.BeginOutputReadLine();
            Func<string, bool> printed = text => { lock (lines) return lines.Any(l => l.Contains(text)); };
            try
            {
                var game = new FakeGame().Drive(50, 80);
                game.Tick();
                WithForm(new Settings { Name = "Fahrer Max", SessionId = "SLW-4711", AutoUpdate = false }, form =>
                {
                    // Waits first for the form's status text to be printed, then for the clear
                    // after the Discord checkbox is switched off.
                    Assert.True(Ui.Until(() => printed("details=Freie Fahrt state=50 km/h"), 40, game.Tick));
                    Ui.Get<CheckBox>(form, "chkDiscord").Checked = false;
                    Assert.True(Ui.Until(() => printed("Aktivität gelöscht"), 10, game.Tick));
                });
            }
            finally { stand.Kill(); }
        }
    }
}
