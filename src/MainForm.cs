/*
 * Runs the main window of a telemetry client for a truck game. It builds a header, a left column
 * with the connection form, status rows and live readings, and a right column of six tabs, then
 * drives everything from a one-second timer. Each tick reads the local telemetry snapshot,
 * refreshes the game and plugin rows and feeds the event tracker. While connected, it also polls
 * the status, positions, profile and account endpoints on their own intervals and posts the
 * player's position. Network calls run on Task.Run, and their continuations are marshalled back
 * through the UI synchronization context. Per-request busy flags and last-run timestamps keep each
 * poll from overlapping itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace IxraNo
{
    /// <summary>
    /// The form loads the settings once and calls Save right after changing them. The tray icon
    /// keeps the program reachable while the window is hidden. Closing the form removes the tray
    /// icon and clears the presence status.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Loaded when the form is constructed, before Build runs, so the checkboxes in BuildLeft
        /// can take their initial state from it. Handlers that change a field call Save
        /// immediately, so the stored file follows the UI.
        /// </summary>
        readonly Settings cfg = Settings.Load();
        /// <summary>
        /// Holds tracker events waiting to be posted. SendQueued sends only the head item and
        /// removes it only after the server gave a final answer, so items survive network failures
        /// and stay in order.
        /// </summary>
        readonly PostQueue queue = new PostQueue();
        /// <summary>
        /// Turns consecutive live snapshots into job events and the current Job. It is fed on every
        /// live tick, but its events are queued only while connected with trip storage switched on.
        /// </summary>
        readonly GameEventTracker tracker = new GameEventTracker();
        readonly Assistant assistant = new Assistant();
        readonly DiscordPresence discord = new DiscordPresence();
        /// <summary>
        /// Colour of the 4-pixel strip painted at the left edge of the assistant panel.
        /// SetAssistColor updates it and repaints only when the value actually differs.
        /// </summary>
        Color assistColor = Theme.Muted;
        readonly Dictionary<string, Panel> tabs = new Dictionary<string, Panel>();
        readonly Dictionary<string, Button> tabButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Last account reply that carried JSON. A failed refresh keeps the previous value. The
        /// website button and the link-code countdown read it, and ShowAccount renders it.
        /// </summary>
        Dictionary<string, object> account;        // /api/account.php
        bool accountBusy;
        /// <summary>
        /// Setting this to DateTime.MinValue makes the next tick refresh the account.
        /// RequestLinkCode sets it 45 seconds into the past, so the 60-second interval fires about
        /// 15 seconds later.
        /// </summary>
        DateTime lastAccount = DateTime.MinValue;
        DateTime codeUntil = DateTime.MinValue;
        /// <summary>
        /// A WinForms timer, so OnTick runs on the UI thread once per second. It is hooked in the
        /// constructor but started only at the end of OnLoad.
        /// </summary>
        Timer tick = new Timer { Interval = 1000 };
        /// <summary>
        /// Throttle time and cached result of the extra scan for a plugin in the wrong folder.
        /// Connect resets the time so that the next tick scans again.
        /// </summary>
        DateTime misplacedCheck = DateTime.MinValue;
        string misplaced;

        /// <summary>
        /// busy is true while Connect waits for the status reply and blocks a second Connect.
        /// connected gates all polling, queue sending and position posts in OnTick.
        /// </summary>
        bool connected; bool busy;
        bool startMinimized;
        bool justUpdated;
        /// <summary>
        /// driving is recomputed each tick and holds off automatic updates. updating blocks a
        /// second StartUpdate and keeps ApplyUpdate from hiding the banner during a download.
        /// </summary>
        bool sending; bool trayHintShown; bool driving; bool updating;
        bool positionsBusy; bool syncBusy; bool discordBusy;
        string gameDir;
        string serverName = string.Empty;
        /// <summary>
        /// Game time of the previous snapshot. Telemetry counts as live only if this value changed
        /// within the last 10 seconds, so a frozen game stops being reported.
        /// </summary>
        ulong lastTime;
        DateTime lastSend = DateTime.MinValue;
        DateTime lastStatus = DateTime.MinValue;
        DateTime lastTelemetryChange = DateTime.MinValue;
        DateTime lastSync = DateTime.MinValue;
        DateTime lastPositions = DateTime.MinValue;
        DateTime lastProfile = DateTime.MinValue;
        DateTime lastDiscord = DateTime.MinValue;
        DateTime lastModCheck = DateTime.MinValue;
        /// <summary>
        /// Drivers returned by positions.php. The list is replaced only when a fetch succeeds, so a
        /// failed fetch keeps showing the previous list.
        /// </summary>
        List<Dictionary<string, object>> positions = new List<Dictionary<string, object>>();
        TelemetrySnapshot last;
        /// <summary>
        /// Last client.php reply. The news, schedule, required mods, update offer, achievements
        /// catalogue and presence client id are all read from it.
        /// </summary>
        Dictionary<string, object> sync;
        /// <summary>
        /// The convoy object from the last successful position post. Null means no active convoy.
        /// Disconnect clears it, and the tracker is told whether it is set.
        /// </summary>
        Dictionary<string, object> convoyInfo;
        UpdateInfo pendingUpdate;
        bool convoyWarned;
        /// <summary>
        /// Ids of achievements the driver already holds. While it is empty and connected, Sync
        /// forces a profile reload so the catalogue count can be shown.
        /// </summary>
        HashSet<string> earned = new HashSet<string>();
        /// <summary>
        /// Unix seconds at the moment of connecting. It is passed to the presence status as its
        /// start time.
        /// </summary>
        long connectedSince;
        DateTime connectStart;

        Image logo;
        Panel banner;
        Label bannerText;
        Button bannerBtn;
        ComboBox nameBox;
        TextBox sessionBox;
        Button connectBtn;
        Label formMsg;
        StatusRow rowServer, rowGame, rowPlugin, rowMap;
        Label speedLbl, limitLbl, truckLbl, cargoLbl, destLbl, navLbl, assistLbl;
        Panel assistPanel;
        CheckBox chkAuto, chkWindows, chkTray, chkUpdate, chkDiscord, chkStore;
        NotifyIcon tray;
        Label convoyState, convoyBig, convoySub;
        ListPanel convoyList;
        Label jobTitle, jobRoute, jobInfo, jobClean, rankLbl;
        ListPanel jobList;
        Label storeHint;
        ListPanel newsList, eventList;
        ListPanel achList;
        ListPanel modList;
        ListPanel vtcList;
        Label modHint;
        Label achHead;
        Label vtcState, vtcText, codeLbl, codeHint, vtcListHead;
        Button codeBtn, webBtn;
        Panel rightCol, tabBar, bodyPanel;
        Pin pin;

        /// <summary>
        /// The logo is read before Build because the header picture box uses it. The tick handler
        /// is attached here, but the timer only starts in OnLoad.
        /// </summary>
        public MainForm(bool minimized, bool updated)
        {
            startMinimized = minimized;
            justUpdated = updated;
            using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("logo.png"))
                logo = Image.FromStream(s);
            using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("app.ico"))
                Icon = new Icon(s);
            Build();
            tick.Tick += delegate { OnTick(); };
        }

        /// <summary>
        /// Lays out the whole window at a fixed design size of 1000 by 790 pixels. The pin helper
        /// is told each docked panel's design size, finished once all controls exist, and
        /// re-applied whenever the window is shown or resized.
        /// </summary>
        void Build()
        {
            // Layout is suspended while the controls are added. ResumeLayout(false) at the end
            // skips an immediate pass, and the Shown handler positions everything once the window
            // has its real size.
            SuspendLayout();
            // A 96-DPI baseline with Dpi scaling lets WinForms scale all the design-time pixel
            // values below by the screen's DPI.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "SL-Wide Telemetrie";
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.F(9.75f);
            FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1000, 790);

            // The explicit sizes give the panels their design dimensions before docking resizes
            // them. The same numbers go to Watch below.
            var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Size = new Size(1000, 706) };
            // Hidden until ShowBanner is called. Showing it also grows the window by its 44-pixel
            // height.
            banner = new Panel { Dock = DockStyle.Top, Height = 44, Width = 1000, BackColor = Color.FromArgb(24, 52, 34), Visible = false };
            var head = new Panel { Dock = DockStyle.Top, Height = 84, Width = 1000, BackColor = Theme.Panel };

            // Position und Ausrichtung aus dem Designer – damit ist der Fensteraufbau
            // unabhängig von der Windows-Skalierung.
            pin = new Pin(this);
            pin.Watch(body, 1000, 706);
            pin.Watch(banner, 1000, 44);
            pin.Watch(head, 1000, 84);

            // WinForms docks the last-added control first. Adding body, then banner, then head
            // therefore puts head at the very top, the banner under it, and lets body fill the
            // rest.
            Controls.Add(body); Controls.Add(banner); Controls.Add(head);
            bodyPanel = body;
            head.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(18, 12), Size = new Size(60, 60), BackColor = Color.Transparent });
            head.Controls.Add(new Label { Text = "SL-Wide Telemetrie", Font = Theme.F(16, FontStyle.Bold), ForeColor = Theme.Text, Location = new Point(88, 14), AutoSize = true });
            head.Controls.Add(new Label { Text = "Live-Karte · Konvoi · Spedition", Font = Theme.F(9), ForeColor = Theme.Muted, Location = new Point(90, 47), AutoSize = true });

            // Fahrerassistent in der Kopfzeile – Tempo, Pausen, Navi, Sicherheit.
            assistPanel = new Panel
            {
                Location = new Point(330, 12), Size = new Size(400, 60),
                BackColor = Theme.Panel2, Anchor = AnchorStyles.Top
            };
            assistPanel.Controls.Add(new Label
            { Text = "FAHRERASSISTENT", Font = Theme.F(7.5f, FontStyle.Bold), ForeColor = Theme.Muted, Location = new Point(12, 6), AutoSize = true });
            assistLbl = new Label
            {
                Location = new Point(10, 22), Size = new Size(380, 34), UseMnemonic = false,
                ForeColor = Theme.Muted, Font = Theme.F(11.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft, Text = "Wartet auf Spieldaten", AutoEllipsis = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            assistPanel.Controls.Add(assistLbl);
            // Paints a 4-pixel strip in assistColor down the panel's left edge. The colour only
            // changes on screen after SetAssistColor invalidates the panel.
            assistPanel.Paint += delegate(object s, PaintEventArgs e)
            { using (var b = new SolidBrush(assistColor)) e.Graphics.FillRectangle(b, 0, 0, 4, assistPanel.Height); };
            head.Controls.Add(assistPanel);

            var web = new LinkLabel
            {
                Text = "www.sl-wide.de", Font = Theme.F(12, FontStyle.Bold),
                LinkColor = Theme.Green, ActiveLinkColor = Theme.Text, LinkBehavior = LinkBehavior.HoverUnderline,
                AutoSize = true, Location = new Point(840, 20), Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            web.LinkClicked += delegate { Open("https://www.sl-wide.de"); };
            head.Controls.Add(web);
            head.Controls.Add(new Label { Text = "Version 2.3.2", Font = Theme.F(8.5f), ForeColor = Theme.Muted, Location = new Point(844, 48), AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right });
            // Draws a one-pixel separator along the header's bottom edge.
            head.Paint += delegate(object s, PaintEventArgs e) { using (var p = new Pen(Theme.Line)) e.Graphics.DrawLine(p, 0, head.Height - 1, head.Width, head.Height - 1); };

            bannerText = new Label { Location = new Point(20, 0), Size = new Size(800, 44), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Text, Font = Theme.F(9.5f), AutoEllipsis = true };
            bannerBtn = new Button { Text = "Jetzt aktualisieren", Location = new Point(830, 7), Size = new Size(150, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            UI.StyleButton(bannerBtn, true);
            bannerBtn.Font = Theme.F(9.5f, FontStyle.Bold);
            // Called as an interactive update, so it asks for confirmation while driving and shows
            // a message box if the download fails.
            bannerBtn.Click += delegate { StartUpdate(true); };
            banner.Controls.Add(bannerText); banner.Controls.Add(bannerBtn);

            BuildLeft(body);
            BuildRight(body);

            // Tray menu entries. Exit hides the tray icon before Application.Exit so that no stale
            // icon remains in the notification area.
            var menu = new ContextMenuStrip();
            menu.Items.Add("Öffnen", null, delegate { ShowFromTray(); });
            menu.Items.Add("Live-Karte öffnen", null, delegate { Open(MapUrl); });
            menu.Items.Add("www.sl-wide.de", null, delegate { Open("https://www.sl-wide.de"); });
            menu.Items.Add("Protokoll für die Fehlersuche", null, delegate { OpenLog(); });
            menu.Items.Add(new ToolStripSeparator());
            // Hiding the icon before exiting matters because this path skips nothing else;
            // OnFormClosing will dispose the tray as the form closes.
            menu.Items.Add("Beenden", null, delegate { tray.Visible = false; Application.Exit(); });
            tray = new NotifyIcon
            {
                Icon = Icon,
                Text = "SL-Wide Telemetrie",
                ContextMenuStrip = menu,
                Visible = true
            };
            // Double-clicking the icon or clicking a balloon restores the window. This is the way
            // back after minimizing to the tray.
            tray.DoubleClick += delegate { ShowFromTray(); };
            tray.BalloonTipClicked += delegate { ShowFromTray(); };
            pin.Finish();
            // Re-applies the pinned layout once the window has been shown with its real size, then
            // lays out the tab buttons and logs the resulting geometry.
            Shown += delegate
            {
                pin.ApplyTree(this);
                LayoutTabs();
                LogLayout("Start");
            };
            // A minimized window has no usable client area, so layout is applied only in the other
            // window states.
            Resize += delegate
            {
                if (WindowState != FormWindowState.Minimized) { pin.ApplyTree(this); LayoutTabs(); }
            };
            ResizeEnd += delegate { LogLayout("nach Größenänderung"); };
            // Layout is resumed without an immediate pass; the Shown handler does the first real
            // layout.
            ResumeLayout(false);
        }

        /// <summary>
        /// Stacks the left column at x = 20 with a width of 430 pixels, advancing y after each
        /// control. Moving or resizing one element means adjusting the y increments below it. For
        /// example, the four status rows take 46 pixels each, 184 in total.
        /// </summary>
        void BuildLeft(Panel b)
        {
            int x = 20, w = 430, y = 16;
            b.Controls.Add(new Label { Text = "Dein Name – genau wie im Konvoi, sonst klappt die Übertragung nicht", Font = Theme.F(9, FontStyle.Bold), ForeColor = Theme.Amber, Location = new Point(x, y), Size = new Size(w, 18), UseMnemonic = false });
            y += 20;
            // A DropDown combo, so the user may type a name that is not among the profile names
            // filled in by OnLoad.
            nameBox = new ComboBox { Location = new Point(x, y), Width = w, DropDownStyle = ComboBoxStyle.DropDown, FlatStyle = FlatStyle.Flat, BackColor = Theme.Panel2, ForeColor = Theme.Text, Font = Theme.F(10.5f) };
            b.Controls.Add(nameBox);
            y += 38;
            b.Controls.Add(UI.Caption("Sitzungs-ID des Servers", x, y));
            y += 20;
            sessionBox = new TextBox { Location = new Point(x, y), Width = w, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Panel2, ForeColor = Theme.Text, Font = new Font("Consolas", 11f) };
            b.Controls.Add(sessionBox);
            y += 30;
            b.Controls.Add(new Label { Text = "Steht auf der Live-Karte links unter „Session-ID“ – ein Klick kopiert sie.", Font = Theme.F(8.5f), ForeColor = Theme.Muted, Location = new Point(x, y), AutoSize = true });
            y += 24;
            connectBtn = new Button { Text = "Verbinden", Location = new Point(x, y), Size = new Size(w, 42) };
            UI.StyleButton(connectBtn, true);
            // The same button connects and disconnects, depending on the connected flag.
            connectBtn.Click += delegate { if (connected) Disconnect("Getrennt."); else Connect(true); };
            b.Controls.Add(connectBtn);
            y += 46;
            formMsg = new Label { Location = new Point(x, y), Size = new Size(w, 34), ForeColor = Theme.Red, Font = Theme.F(9), Cursor = Cursors.Hand };
            // Clicking the message opens the log only while a message is shown.
            formMsg.Click += delegate { if (formMsg.Text.Length > 0) OpenLog(); };
            new ToolTip().SetToolTip(formMsg, "Klick öffnet das Protokoll für die Fehlersuche");
            b.Controls.Add(formMsg);
            y += 36;

            rowServer = new StatusRow("Server"); rowGame = new StatusRow("Spiel"); rowPlugin = new StatusRow("Telemetrie-Plugin"); rowMap = new StatusRow("Live-Karte");
            // Each row is placed at the current y with the column width, then y advances by 46
            // pixels.
            foreach (var r in new[] { rowServer, rowGame, rowPlugin, rowMap }) { r.Location = new Point(x, y); r.Width = w; b.Controls.Add(r); y += 46; }
            // The plugin and game rows expose an action button. OnTick decides when it is visible
            // and what caption it shows.
            rowPlugin.Action.Click += delegate { InstallPlugin(); };
            rowGame.Action.Click += delegate { ChooseGameDir(); };
            y += 4;

            // The live card shows the speed block on the left (speed, unit, limit) and four
            // InfoLine rows on the right, 27 pixels apart, at y = 6, 33, 60 and 87.
            var tele = new Panel { Location = new Point(x, y), Size = new Size(w, 118), BackColor = Theme.Panel };
            speedLbl = new Label { Text = "–", Font = Theme.F(26, FontStyle.Bold), ForeColor = Theme.Text, Location = new Point(8, 14), Size = new Size(110, 48), TextAlign = ContentAlignment.MiddleCenter };
            tele.Controls.Add(speedLbl);
            var kmh = new Label { Text = "km/h", Font = Theme.F(8.5f), ForeColor = Theme.Muted, Location = new Point(8, 62), Size = new Size(110, 16), TextAlign = ContentAlignment.MiddleCenter };
            tele.Controls.Add(kmh);
            limitLbl = new Label { Text = string.Empty, Font = Theme.F(8.5f, FontStyle.Bold), ForeColor = Theme.Muted, Location = new Point(8, 84), Size = new Size(110, 18), TextAlign = ContentAlignment.MiddleCenter };
            tele.Controls.Add(limitLbl);
            truckLbl = InfoLine(tele, "Truck", 6);
            cargoLbl = InfoLine(tele, "Fracht", 33);
            destLbl = InfoLine(tele, "Ziel", 60);
            navLbl = InfoLine(tele, "Restweg", 87);
            b.Controls.Add(tele);
            y += 122;

            y += 8;
            // Options form two columns at x and x + 215, with 25 pixels between rows.
            chkAuto = Check(b, "Automatisch verbinden", x, y, cfg.AutoConnect);
            chkUpdate = Check(b, "Updates automatisch installieren", x + 215, y, cfg.AutoUpdate);
            y += 25;
            // The autostart box reads and writes the Autostart setting directly instead of cfg, so
            // its handler does not call Save.
            chkWindows = Check(b, "Mit Windows starten", x, y, Autostart.Enabled);
            chkDiscord = Check(b, "Status in Discord zeigen", x + 215, y, cfg.DiscordStatus);
            y += 25;
            chkTray = Check(b, "In den Infobereich minimieren", x, y, cfg.MinimizeToTray);
            chkStore = Check(b, "Fahrten & Statistik speichern", x + 215, y, cfg.StoreTrips);
            y += 30;

            // Handlers are attached only after the boxes were created with their saved values.
            // Setting Checked at creation therefore does not trigger a save.
            chkAuto.CheckedChanged += delegate { cfg.AutoConnect = chkAuto.Checked; cfg.Save(); };
            chkWindows.CheckedChanged += delegate { Autostart.Enabled = chkWindows.Checked; };
            chkTray.CheckedChanged += delegate { cfg.MinimizeToTray = chkTray.Checked; cfg.Save(); };
            chkUpdate.CheckedChanged += delegate { cfg.AutoUpdate = chkUpdate.Checked; cfg.Save(); };
            chkDiscord.CheckedChanged += delegate
            {
                cfg.DiscordStatus = chkDiscord.Checked; cfg.Save();
                // Switching the presence off clears it on a worker thread so that the UI does not
                // wait for it.
                if (!cfg.DiscordStatus) Task.Run(() => discord.Clear());
            };
            // The store hint under the delivery list is refreshed immediately when trip storage is
            // toggled.
            chkStore.CheckedChanged += delegate { cfg.StoreTrips = chkStore.Checked; cfg.Save(); UpdateStoreHint(); };
            Link(b, "Live-Karte öffnen", x, y, delegate { Open(MapUrl); });
            Link(b, "Server-Adresse …", x + 140, y, delegate { EditServerUrl(); });
            Link(b, "Datenschutz", x + 280, y, delegate { ShowPrivacy(); });
        }

        /// <summary>
        /// Builds the right column at x = 470: a tab bar and six equally sized panels stacked at
        /// the same spot, of which SelectTab shows one. Panels and buttons are keyed by the
        /// internal names in the array, not by the captions. For example, "News &amp; Termine" is
        /// captioned "News", so later lookups must use the internal name.
        /// </summary>
        void BuildRight(Panel b)
        {
            int rw = 510;  // alle rechten Reiter haben dieselbe Breite
            rightCol = new Panel { Location = new Point(470, 0), Size = new Size(510, 706), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BackColor = Theme.Bg };
            b.Controls.Add(rightCol);
            {
            int tabY = 56;
            // Tab height is 706 − 56 − 14 = 636 pixels. Lists at the bottom of a tab use h minus
            // their own top, e.g. the convoy list gets 636 − 162 = 474.
            int h = 706 - tabY - 14;
            // Breite wird in LayoutTabs() passend zum Fenster verteilt.
            tabBar = new Panel { Location = new Point(0, 16), Size = new Size(rw, 36), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = Theme.Bg };
            rightCol.Controls.Add(tabBar);
            string[] names = { "Konvoi", "Fahrtenbuch", "News & Termine", "Spedition", "Abzeichen", "Mods" };
            foreach (string n in names)
            {
                string label = n == "News & Termine" ? "News" : n == "Mods" ? "Benötigte Mods" : n;
                // The starting width rw / 6 = 85 pixels is only provisional; LayoutTabs sets the
                // real bounds.
                var btn = new Button { Text = label, UseMnemonic = false, AutoEllipsis = true, Size = new Size(rw / names.Length, 34), FlatStyle = FlatStyle.Flat, Font = Theme.F(9.5f, FontStyle.Bold), Cursor = Cursors.Hand, BackColor = Theme.Bg, ForeColor = Theme.Muted, UseVisualStyleBackColor = false };
                btn.FlatAppearance.BorderSize = 0;
                btn.FlatAppearance.MouseOverBackColor = Theme.Panel;
                // Each click handler captures its own copy of the tab name.
                string name = n;
                btn.Click += delegate { SelectTab(name); };
                // Linie unter dem aktiven Reiter
                btn.Paint += delegate(object s, PaintEventArgs e)
                {
                    // SelectTab sets Tag to "on" on the active button. The paint handler then
                    // draws a 3-pixel green line, inset 6 pixels on each side.
                    if (btn.Tag as string == "on")
                    {
                        using (var br = new SolidBrush(Theme.Green))
                            e.Graphics.FillRectangle(br, 6, btn.Height - 3, btn.Width - 12, 3);
                    }
                };
                tabBar.Controls.Add(btn);
                tabButtons[n] = btn;

                var panel = new Panel { Location = new Point(0, tabY), Size = new Size(rw, h), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BackColor = Theme.Bg, Visible = false };
                rightCol.Controls.Add(panel);
                tabs[n] = panel;
            }
            // Whenever the bar is resized, the buttons are reflowed to its new width.
            tabBar.Resize += delegate { LayoutTabs(); };

            // ---- Konvoi ----
            var k = tabs["Konvoi"];
            var kcard = Card(k, 0, 0, rw, 124);
            kcard.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            convoyState = UI.Heading("Kein Konvoi aktiv", 14, 12);
            kcard.Controls.Add(convoyState);
            convoyBig = new Label { Text = "–", Font = Theme.F(22, FontStyle.Bold), ForeColor = Theme.Text, Location = new Point(12, 38), Size = new Size(rw - 24, 46), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true };
            convoySub = new Label { Text = "Sobald ein Admin einen Konvoi startet, siehst du hier deinen Abstand zum Leiter.", Font = Theme.F(9), ForeColor = Theme.Muted, Location = new Point(14, 86), Size = new Size(rw - 28, 34), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            kcard.Controls.Add(convoyBig); kcard.Controls.Add(convoySub);
            k.Controls.Add(UI.Heading("Fahrer auf der Karte", 0, 136));
            convoyList = new ListPanel { Location = new Point(0, 162), Size = new Size(rw, h - 162), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, EmptyText = "Gerade ist niemand mit der Telemetrie unterwegs." };
            k.Controls.Add(convoyList);

            // ---- Fahrtenbuch ----
            var j = tabs["Fahrtenbuch"];
            var jcard = Card(j, 0, 0, rw, 132);
            jcard.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            jcard.Controls.Add(new Label { Text = "AKTUELLER AUFTRAG", Font = Theme.F(8, FontStyle.Bold), ForeColor = Theme.Muted, Location = new Point(14, 10), AutoSize = true });
            jobTitle = new Label { Text = "Kein Auftrag", Font = Theme.F(13, FontStyle.Bold), ForeColor = Theme.Text, Location = new Point(12, 28), Size = new Size(rw - 24, 26), AutoEllipsis = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, UseMnemonic = false };
            jobRoute = new Label { Text = string.Empty, Font = Theme.F(9.75f), ForeColor = Theme.Text, Location = new Point(14, 56), Size = new Size(rw - 28, 20), AutoEllipsis = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, UseMnemonic = false };
            jobInfo = new Label { Text = string.Empty, Font = Theme.F(9), ForeColor = Theme.Muted, Location = new Point(14, 80), Size = new Size(rw - 28, 20), AutoEllipsis = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, UseMnemonic = false };
            jobClean = new Label { Text = string.Empty, Font = Theme.F(9, FontStyle.Bold), ForeColor = Theme.Green, Location = new Point(14, 104), Size = new Size(rw - 28, 20), AutoEllipsis = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            jcard.Controls.AddRange(new Control[] { jobTitle, jobRoute, jobInfo, jobClean });
            var rcard = Card(j, 0, 140, rw, 44);
            rcard.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            rankLbl = new Label { Text = "Rangliste: –", Font = Theme.F(10, FontStyle.Bold), ForeColor = Theme.Text, Location = new Point(14, 12), Size = new Size(rw - 28, 22), AutoEllipsis = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            rcard.Controls.Add(rankLbl);
            j.Controls.Add(UI.Heading("Letzte Lieferungen", 0, 196));
            // Placed in the same row as the "Letzte Lieferungen" heading and right-aligned.
            // UpdateStoreHint fills it only while trip storage is off.
            storeHint = new Label { Text = string.Empty, Font = Theme.F(8.5f), ForeColor = Theme.Amber, Location = new Point(170, 199), Size = new Size(rw - 170, 18), TextAlign = ContentAlignment.TopRight, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            j.Controls.Add(storeHint);
            jobList = new ListPanel { Location = new Point(0, 222), Size = new Size(rw, h - 222), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, EmptyText = "Noch keine Lieferung auf SL-Wide. Lieferungen zählen, solange du verbunden bist." };
            j.Controls.Add(jobList);

            // ---- News & Termine ----
            var ntab = tabs["News & Termine"];
            ntab.Controls.Add(UI.Heading("Ankündigungen", 0, 0));
            newsList = new ListPanel { Location = new Point(0, 26), Size = new Size(rw, 230), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, EmptyText = "Keine aktuellen Ankündigungen." };
            ntab.Controls.Add(newsList);
            ntab.Controls.Add(UI.Heading("Nächste Konvoi-Termine", 0, 270));
            eventList = new ListPanel { Location = new Point(0, 296), Size = new Size(rw, h - 296), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, EmptyText = "Keine Termine geplant." };
            ntab.Controls.Add(eventList);

            // ---- Abzeichen ----
            var atab = tabs["Abzeichen"];
            achHead = new Label { Text = "Abzeichen gibt es für Lieferungen, Kilometer, Fahrweise und Konvois auf SL-Wide.", Font = Theme.F(9), ForeColor = Theme.Muted, Location = new Point(0, 2), Size = new Size(rw, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true };
            atab.Controls.Add(achHead);
            achList = new ListPanel { Location = new Point(0, 26), Size = new Size(rw, h - 26), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, EmptyText = "Verbinde dich, um deine Abzeichen zu sehen." };
            atab.Controls.Add(achList);

            // ---- benötigte Mods ----
            var mtab = tabs["Mods"];
            modHint = new Label { Text = "Benötigte Mods in der Reihenfolge für den Mod-Manager. Nummer 1 steht ganz oben.", Font = Theme.F(9), ForeColor = Theme.Muted, Location = new Point(0, 2), Size = new Size(rw, 36), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            mtab.Controls.Add(modHint);
            var modBtn1 = new Button { Text = "Erneut prüfen", Location = new Point(0, 40), Size = new Size(130, 30) };
            // Resetting lastModCheck bypasses CheckMods' 10-minute throttle. CheckMods still does
            // nothing until a sync reply has arrived.
            UI.StyleButton(modBtn1, false); modBtn1.Click += delegate { lastModCheck = DateTime.MinValue; CheckMods(); };
            var modBtn2 = new Button { Text = "Mod-Ordner öffnen", Location = new Point(138, 40), Size = new Size(150, 30) };
            // The mod folder is created first so that the explorer always has a folder to open.
            // Any failure is ignored.
            UI.StyleButton(modBtn2, false); modBtn2.Click += delegate { try { Directory.CreateDirectory(ModCheck.ModFolder); Process.Start("explorer.exe", "\"" + ModCheck.ModFolder + "\""); } catch { } };
            var modBtn3 = new Button { Text = "Downloads auf der Webseite", Location = new Point(296, 40), Size = new Size(200, 30) };
            UI.StyleButton(modBtn3, false); modBtn3.Click += delegate { try { Process.Start(cfg.ServerUrl.TrimEnd('/') + "/../#mods"); } catch { } };
            mtab.Controls.Add(modBtn1); mtab.Controls.Add(modBtn2); mtab.Controls.Add(modBtn3);
            modList = new ListPanel { Location = new Point(0, 80), Size = new Size(rw, h - 80), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, EmptyText = "Die Liste der Mods kommt, sobald das Programm die Webseite erreicht." };
            mtab.Controls.Add(modList);

            // ---- Spedition ----
            var tabC = tabs["Spedition"];
            var card = Card(tabC, 0, 0, rw, 150);
            card.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            vtcState = new Label { Text = "Spedition", Font = Theme.F(13, FontStyle.Bold), ForeColor = Theme.Text, Location = new Point(12, 10), Size = new Size(rw - 24, 26), AutoEllipsis = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, UseMnemonic = false };
            vtcText = new Label { Text = "Verbinde dich, um deine Spedition zu sehen.", Font = Theme.F(9.25f), ForeColor = Theme.Muted, Location = new Point(14, 40), Size = new Size(rw - 28, 56), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, UseMnemonic = false };
            codeBtn = new Button { Text = "Verknüpfungscode anzeigen", Location = new Point(14, 104), Size = new Size(210, 32) };
            UI.StyleButton(codeBtn, true); codeBtn.Font = Theme.F(9.5f, FontStyle.Bold);
            codeBtn.Click += delegate { RequestLinkCode(); };
            webBtn = new Button { Text = "Speditions-Webseite", Location = new Point(232, 104), Size = new Size(170, 32) };
            UI.StyleButton(webBtn, false);
            // The page fragment depends on whether the last account reply contained a vtc object.
            webBtn.Click += delegate { Open(cfg.ServerUrl.TrimEnd('/') + "/vtc.html#/" + ((account != null && Http.Obj(account, "vtc") != null) ? "meine" : "konto")); };
            card.Controls.AddRange(new Control[] { vtcState, vtcText, codeBtn, webBtn });

            // The code and its hint occupy the same area as the list heading and list below.
            // RequestLinkCode shows the code and hides the list, and UpdateCodeCountdown swaps
            // them back.
            codeLbl = new Label { Text = string.Empty, Font = new Font("Consolas", 26, FontStyle.Bold), ForeColor = Theme.Amber, Location = new Point(0, 158), Size = new Size(rw, 50), TextAlign = ContentAlignment.MiddleCenter, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Visible = false, BackColor = Theme.Panel };
            codeHint = new Label { Text = string.Empty, Font = Theme.F(9), ForeColor = Theme.Muted, Location = new Point(0, 208), Size = new Size(rw, 36), TextAlign = ContentAlignment.TopCenter, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Visible = false, BackColor = Theme.Panel };
            tabC.Controls.Add(codeLbl); tabC.Controls.Add(codeHint);

            tabC.Controls.Add(vtcListHead = UI.Heading("Termine, Touren & Mitteilungen", 0, 160));
            vtcList = new ListPanel { Location = new Point(0, 186), Size = new Size(rw, h - 186), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, EmptyText = "Noch nichts. Gründe eine Spedition oder bewirb dich auf der Webseite." };
            tabC.Controls.Add(vtcList);
            }

            // Starts on the convoy tab and lays out the buttons once, before the window is shown.
            SelectTab("Konvoi");
            LayoutTabs();
        }

        // Protokolliert die geometrischen Eigenschaften der wichtigsten Steuerelemente,
        // damit eine Fehlmeldung eine Einordnung ohne Fernzugriff erlaubt.
        void LogLayout(string when)
        {
            // Every exception is swallowed, so logging cannot break startup or resizing.
            try
            {
                Log.Write("Layout " + when +
                    ": Fenster " + ClientSize.Width + "x" + ClientSize.Height +
                    ", Inhalt " + bodyPanel.ClientSize.Width + "x" + bodyPanel.ClientSize.Height +
                    ", rechte Seite " + rightCol.Bounds +
                    ", Reiterleiste " + tabBar.Bounds +
                    ", Mod-Liste " + modList.Bounds +
                    ", Skalierung " + CurrentAutoScaleDimensions.Width);
            }
            catch { }
        }

        // Die Reiterleiste passt sich dem Fenster an; passt der Text nicht, wird die
        // Schrift schrittweise kleiner.
        void LayoutTabs()
        {
            // Resize events can arrive before BuildRight has created the bar and buttons, so the
            // method returns early until they exist.
            if (tabBar == null || tabButtons.Count == 0) return;
            int available = tabBar.ClientSize.Width;
            float size = 9.5f;
            List<int> widths;
            // Each pass sets every button to the trial size and measures its caption plus 24
            // pixels of padding. It stops when the total fits or the size has reached 7 pt: 9.5,
            // 9, 8.5, 8, 7.5, 7, so at most six passes.
            while (true)
            {
                foreach (Button b in tabButtons.Values)
                    if (Math.Abs(b.Font.SizeInPoints - size) > 0.01f)
                        b.Font = Theme.F(size, FontStyle.Bold);
                widths = tabButtons.Values.Select(b =>
                    TextRenderer.MeasureText(b.Text, b.Font, Size.Empty, TextFormatFlags.NoPrefix).Width + 24).ToList();
                if (widths.Sum() <= available || size <= 7f) break;
                size -= 0.5f;
            }
            // Übriger Platz wird gleichmäßig verteilt, zu breite Reiter werden anteilig gestaucht
            int slack = Math.Max(0, available - widths.Sum()) / widths.Count;
            double scale = widths.Sum() > available ? (double)available / widths.Sum() : 1.0;
            int x = 0, i = 0;
            foreach (Button b in tabButtons.Values)
            {
                int w = (int)(widths[i] * scale) + slack;
                // Truncating the scaled widths and the integer division of the slack can leave a
                // few pixels over. The last tab takes whatever remains, so the row always ends
                // exactly at the bar's edge.
                if (i == widths.Count - 1) w = available - x;   // letzter Reiter schließt bündig ab
                // Two pixels are left below the buttons inside the bar.
                b.SetBounds(x, 0, w, tabBar.ClientSize.Height - 2);
                x += w; i++;
            }
        }

        // ---------- UI helpers ----------
        Panel Card(Panel parent, int x, int y, int w, int h)
        { var p = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = Theme.Panel }; parent.Controls.Add(p); return p; }

        /// <summary>
        /// Adds a grey caption at x = 130 and returns the value label at x = 194, which truncates
        /// long text with an ellipsis. Callers keep the value label to update it each tick.
        /// </summary>
        Label InfoLine(Panel p, string caption, int y)
        {
            p.Controls.Add(new Label { Text = caption, Font = Theme.F(8.5f), ForeColor = Theme.Muted, Location = new Point(130, y + 4), Size = new Size(62, 18) });
            var lbl = new Label { Text = "–", Font = Theme.F(9.75f), ForeColor = Theme.Text, Location = new Point(194, y + 2), Size = new Size(228, 22), AutoEllipsis = true };
            p.Controls.Add(lbl);
            return lbl;
        }

        /// <summary>
        /// Creates a flat checkbox with the given initial state and adds it to the panel. Callers
        /// attach their change handlers afterwards.
        /// </summary>
        CheckBox Check(Panel b, string text, int x, int y, bool value)
        {
            var c = new CheckBox { Text = text, UseMnemonic = false, Checked = value, Location = new Point(x, y), AutoSize = true, ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat, Font = Theme.F(9) };
            c.FlatAppearance.BorderColor = Theme.Line;
            c.FlatAppearance.CheckedBackColor = Theme.Green;
            b.Controls.Add(c);
            return c;
        }

        void Link(Panel b, string text, int x, int y, LinkLabelLinkClickedEventHandler click)
        {
            var l = new LinkLabel { Text = text, Location = new Point(x, y), AutoSize = true, LinkColor = Theme.Green, ActiveLinkColor = Theme.Text, Font = Theme.F(9), LinkBehavior = LinkBehavior.HoverUnderline };
            l.LinkClicked += click;
            b.Controls.Add(l);
        }

        /// <summary>
        /// Opening the company tab while connected forces a prompt account refresh, unless the last
        /// one is under 5 seconds old. For example, a refresh 30 seconds ago means the next tick
        /// reloads, while one 3 seconds ago waits for the normal 60-second interval.
        /// </summary>
        void SelectTab(string name)
        {
            if (name == "Spedition" && connected)
            {
                if ((DateTime.Now - lastAccount).TotalSeconds > 5) lastAccount = DateTime.MinValue;
            }
            foreach (var kv in tabs) kv.Value.Visible = kv.Key == name;
            // aktiver Reiter hebt sich farblich und mit einer Linie ab
            foreach (var kv in tabButtons)
            {
                // The Tag marks the active button for its paint handler. Invalidate makes the
                // underline appear or disappear immediately.
                kv.Value.Tag = (kv.Key == name) ? "on" : null;
                kv.Value.ForeColor = (kv.Key == name) ? Theme.Text : Theme.Muted;
                kv.Value.Invalidate();
            }
        }

        /// <summary>
        /// Both helpers trim trailing slashes first, so a configured base with or without a final
        /// slash yields the same form, e.g. base + "/api/status.php".
        /// </summary>
        string MapUrl { get { return cfg.ServerUrl.TrimEnd('/') + "/"; } }
        string Api(string file) { return cfg.ServerUrl.TrimEnd('/') + "/api/" + file; }

        /// <summary>
        /// Opens the URL through the shell with its default handler. Launch errors are ignored.
        /// </summary>
        static void Open(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// Shows a tray balloon for 6 seconds. Errors are ignored, so notifications can be called
        /// from any UI path without guarding.
        /// </summary>
        void Notify(string title, string text, ToolTipIcon icon = ToolTipIcon.Info)
        {
            try { tray.ShowBalloonTip(6000, title, text, icon); } catch { }
        }

        // Auf breitere Inhaltsbereiche anpassen: Ist der Bildschirm für den Inhalt
        // nicht hoch genug, erscheint rechts ein Rollbalken statt abgeschnittener Reiter.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var scr = Screen.FromControl(this).WorkingArea;

            // content is the lowest bottom edge of the left-side controls plus 12 pixels. The
            // right column is excluded because it stretches with the body, so including it would
            // make the scroll minimum follow the window itself.
            int content = bodyPanel.Controls.Cast<Control>().Where(c => c != rightCol).Select(c => c.Bottom).DefaultIfEmpty(0).Max() + 12;
            bodyPanel.AutoScroll = true;
            // Horizontal scrolling starts only once less than 300 pixels of the right column would
            // remain visible.
            bodyPanel.AutoScrollMinSize = new Size(rightCol.Left + 300, content);

            // The window is first clamped to the screen's working area. MinimumSize then becomes
            // that clamped size, so the window cannot be shrunk below its design size unless the
            // screen is smaller.
            if (Width > scr.Width) { Width = scr.Width; Left = scr.Left; }
            if (Height > scr.Height) { Height = scr.Height; Top = scr.Top; }
            MinimumSize = new Size(Math.Min(Width, scr.Width), Math.Min(Height, scr.Height));

            // The pin helper is started once the final window size is settled, followed by a fresh
            // tab layout.
            pin.Start();
            LayoutTabs();

            // The client token is generated only once: 24 random bytes written as 48 lowercase hex
            // characters, saved and then sent by Auth with every authenticated request.
            if (string.IsNullOrEmpty(cfg.ClientToken))
            {
                var bytes = new byte[24];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                cfg.ClientToken = BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
                cfg.Save();
            }
            var names = Game.ProfileNames();
            nameBox.Items.AddRange(names.ToArray());
            // A saved name wins. Otherwise the first local profile name is used, or an empty field
            // when there are none.
            nameBox.Text = !string.IsNullOrWhiteSpace(cfg.Name) ? cfg.Name : (names.FirstOrDefault() ?? string.Empty);
            sessionBox.Text = cfg.SessionId;
            // This may return null. OnTick then retries the lookup every 15 seconds and offers
            // manual selection in the game row.
            gameDir = Game.FindInstallPath(cfg.GamePath);
            rowServer.Set(Light.Off, "Nicht verbunden");
            UpdateStoreHint();
            // One immediate tick fills the status rows before the timer's first interval elapses.
            OnTick();
            tick.Start();
            // Hide is deferred with BeginInvoke because the form is made visible after Load
            // returns; an immediate Hide would be undone.
            if (startMinimized && cfg.MinimizeToTray) BeginInvoke(new Action(() => Hide()));
            if (justUpdated) Notify("SL-Wide Telemetrie", "Aktualisiert auf Version 2.3.2.");
            // The sync runs whether or not the player connects, so news, schedule, mods and
            // updates appear even while disconnected.
            Sync();
            // Automatic connection is non-interactive, so missing input or failures do not show a
            // prompt, and it requires both a saved name and a saved session ID.
            if (cfg.AutoConnect && !string.IsNullOrWhiteSpace(cfg.Name) && !string.IsNullOrWhiteSpace(cfg.SessionId))
                Connect(false);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Minimizing with the tray option hides the window entirely. The explanatory balloon
            // is shown only on the first such minimize per run.
            if (WindowState == FormWindowState.Minimized && cfg.MinimizeToTray)
            {
                Hide();
                if (!trayHintShown)
                {
                    trayHintShown = true;
                    Notify("SL-Wide Telemetrie", "Läuft im Infobereich weiter. Doppelklick zum Öffnen.");
                }
            }
        }

        void ShowFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Closing is never cancelled, so the close button ends the program; only minimizing goes
        /// to the tray. The presence is cleared synchronously here, and its errors are ignored.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            tray.Visible = false;
            tray.Dispose();
            try { discord.Clear(); discord.Dispose(); } catch { }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Replaces the banner text, button visibility and colour each time. The window grows only
        /// when the banner goes from hidden to visible in the Normal state. MinimumSize is cleared
        /// around the resize and then raised by the banner height, e.g. a minimum height of H
        /// becomes H + 44.
        /// </summary>
        void ShowBanner(string text, bool button, Color? bg = null)
        {
            bool wasHidden = !banner.Visible;
            bannerText.Text = text;
            bannerBtn.Visible = button;
            // Without an explicit colour the banner uses the default green background. Error
            // callers pass a dark red.
            banner.BackColor = bg ?? Color.FromArgb(24, 52, 34);
            if (wasHidden)
            {
                banner.Visible = true;
                // Fenster um die Höhe des Hinweises vergrößern, damit der Inhalt nicht gekürzt wird.
                if (WindowState == FormWindowState.Normal) { var min = MinimumSize; MinimumSize = Size.Empty; ClientSize = new Size(ClientSize.Width, ClientSize.Height + banner.Height); MinimumSize = new Size(min.Width, min.Height + banner.Height); }
            }
        }

        /// <summary>
        /// Mirrors ShowBanner: it shrinks the client area and the minimum height by the banner
        /// height, but only when the window is in the Normal state.
        /// </summary>
        void HideBanner()
        {
            if (banner.Visible)
            {
                banner.Visible = false;
                if (WindowState == FormWindowState.Normal) { var min = MinimumSize; MinimumSize = Size.Empty; ClientSize = new Size(ClientSize.Width, ClientSize.Height - banner.Height); MinimumSize = new Size(min.Width, min.Height - banner.Height); }
            }
        }

        /// <summary>
        /// Removes all whitespace, including line breaks from pasted text, so "ab 12" and "ab12"
        /// become the same ID. Null becomes an empty string.
        /// </summary>
        static string CleanSession(string s) { return Regex.Replace(s ?? string.Empty, @"\s+", string.Empty); }

        // ---------- verbinden ----------
        async void Connect(bool interactive)
        {
            // The busy flag keeps a button click and a scheduled retry from connecting at the same
            // time.
            if (busy) return;
            var name = (nameBox.Text ?? string.Empty).Trim();
            var sid = CleanSession(sessionBox.Text);
            // Only interactive calls explain missing input. Automatic connects and retries return
            // silently.
            if (name.Length == 0 || sid.Length == 0) { if (interactive) formMsg.Text = "Bitte Namen und Sitzungs-ID eingeben."; return; }
            busy = true; connectStart = DateTime.Now;
            formMsg.ForeColor = Theme.Muted; formMsg.Text = "Verbinde …";
            rowServer.Set(Light.Warn, "Verbinde …");

            string url = Api("status.php");
            // A second attempt happens only when the first returned neither JSON nor a status
            // within 12 seconds. For example, a failure after 2 seconds is retried, while a
            // 25-second timeout is not. This caps the wait at roughly 12 + 25 = 37 seconds.
            var r = await Task.Run(() =>
            {
                // zweiter Versuch nur, wenn der erste schnell ohne Antwort scheiterte
                var sw = Stopwatch.StartNew();
                var res = Http.Request("GET", url, null, null, 25000);
                if (res.Json == null && res.Status == 0 && sw.ElapsedMilliseconds < 12000)
                    res = Http.Request("GET", url, null, null, 25000);
                return res;
            });
            busy = false;
            double sec = (DateTime.Now - connectStart).TotalSeconds;
            // The extra explanation is appended only when the attempt took more than 5 seconds.
            string waited = sec > 5 ? " Die Gegenstelle hat " + (int)sec + " Sekunden nicht geantwortet – weiter unten steht der Grund. Im Browser öffnet sich die Seite meist nach einer Minute." : string.Empty;

            // A 403 means the server rejected the session ID. Like an unreachable server, it
            // schedules another attempt in 30 seconds.
            if (r.Status == 403) { formMsg.ForeColor = Theme.Red; formMsg.Text = "Sitzungs-ID nicht akzeptiert – bitte live.sl-wide.de neu öffnen.\n" + (r.Error ?? string.Empty); rowServer.Set(Light.Bad, "Sitzungs-ID abgelehnt"); ScheduleRetry(); return; }
            if (r.Json == null) { formMsg.ForeColor = Theme.Red; formMsg.Text = "Server nicht erreicht – wird automatisch erneut versucht." + waited + "\n" + (r.Error ?? string.Empty); rowServer.Set(Light.Bad, "Server nicht erreicht"); ScheduleRetry(); return; }

            // The display name falls back from the reply's serverName to the responding host, and
            // then to the configured address.
            serverName = Http.Str(r.Json, "serverName") ?? r.Host ?? ServerAddress();
            // Name and session inputs are locked while connected, because Auth sends the saved
            // values with every request.
            nameBox.Enabled = sessionBox.Enabled = false;
            connected = true;
            // Seconds since the Unix epoch in UTC, used as the presence start time.
            connectedSince = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            connectBtn.Text = "Trennen"; UI.StyleButton(connectBtn, false);
            formMsg.ForeColor = Theme.Muted; formMsg.Text = "Verbunden" + (waited.Length > 0 ? " – hat " + (int)sec + " Sekunden gedauert" : " – Daten werden gesendet.");
            // Namen und Sitzungs-ID merken
            cfg.Name = name; cfg.SessionId = sid; cfg.Save();

            // The server row is filled from the status embedded in the reply. Every poll then runs
            // at once instead of waiting for its interval.
            var status = Http.Obj(r.Json, "status");
            if (status != null) UpdateServerRow(status);
            RefreshStatus();
            RefreshPositions();
            RefreshProfile();
            RefreshAccount();
            // Forces a fresh scan for a misplaced plugin on the next tick.
            misplacedCheck = DateTime.MinValue;

            if (interactive) SelectTab("Konvoi");
        }

        string ServerAddress() { return cfg.ServerUrl; }

        /// <summary>
        /// Stops all polling, because OnTick returns early while disconnected, and unlocks the
        /// inputs. Queued events stay in the queue and are sent after the next connect. The
        /// presence is cleared on a worker thread.
        /// </summary>
        void Disconnect(string reason)
        {
            connected = false;
            nameBox.Enabled = sessionBox.Enabled = true;
            connectBtn.Text = "Verbinden"; UI.StyleButton(connectBtn, true);
            rowServer.Set(Light.Off, reason ?? "Nicht verbunden");
            rowMap.Set(Light.Off, "Nicht verbunden");
            convoyInfo = null;
            Task.Run(() => discord.Clear());
        }

        /// <summary>
        /// Writes a line with the OS and server address to the log, then opens the log in Notepad.
        /// If Notepad cannot start, it opens the settings folder instead.
        /// </summary>
        void OpenLog()
        {
            Log.Write("Protokoll geöffnet · Version 2.3.2 · " + Environment.OSVersion + " · Server " + cfg.ServerUrl);
            try { Process.Start("notepad.exe", "\"" + Log.FilePath + "\""); }
            catch { Open(Settings.Dir); }
        }

        // Nach 30 Sekunden erneut verbinden, solange noch keine Verbindung besteht.
        void ScheduleRetry()
        {
            var t = new Timer { Interval = 30000 };
            t.Tick += delegate { t.Stop(); t.Dispose(); if (!connected) Connect(false); };
            t.Start();
        }

        /// <summary>
        /// The player count is the length of the connectedPlayers array, or 0 if it is absent. A
        /// missing serverRunning flag counts as running.
        /// </summary>
        void UpdateServerRow(Dictionary<string, object> status)
        {
            object p; int players = 0;
            if (status.TryGetValue("connectedPlayers", out p) && p is object[]) players = ((object[])p).Length;
            bool server = Http.Bool(status, "serverRunning") ?? true;
            rowServer.Set(server ? Light.Ok : Light.Bad, serverName + " · " + (server ? players + " Spieler online" : "Server offline"));
        }

        // ---------- every second ----------
        void OnTick()
        {
            // Without a known folder, the lookup is retried only when the clock's second is a
            // multiple of 15, at most four times a minute.
            if (gameDir == null) { if (DateTime.Now.Second % 15 == 0) gameDir = Game.FindInstallPath(cfg.GamePath); }
            bool gameRunning = Game.IsRunning();
            if (gameDir == null) { rowGame.Set(Light.Warn, "ETS2-Ordner nicht gefunden"); rowGame.ShowAction("Auswählen", true); }
            else { rowGame.Set(gameRunning ? Light.Ok : Light.Off, gameRunning ? "Euro Truck Simulator 2 läuft" : "ETS2 ist nicht gestartet"); rowGame.ShowAction(string.Empty, false); }

            bool pluginOk = gameDir != null && Game.PluginInstalled(gameDir);
            if (gameDir == null) { rowPlugin.Set(Light.Off, "Unbekannt (Spielordner fehlt)"); rowPlugin.ShowAction(string.Empty, false); }
            else if (pluginOk) { rowPlugin.Set(Light.Ok, "Installiert"); rowPlugin.ShowAction(string.Empty, false); }
            else
            {
                // extra Verzeichnislauf nur alle paar Sekunden
                if (misplacedCheck < DateTime.Now) { misplaced = Game.MisplacedPlugin(gameDir); misplacedCheck = DateTime.Now.AddSeconds(10); }
                rowPlugin.Set(Light.Bad, misplaced != null ? "Falscher Ordner – „Installieren“ klicken" : "Fehlt – ein Klick auf „Installieren“ genügt");
                rowPlugin.ShowAction("Installieren", true);
            }

            var t = Telemetry.Read();
            bool live = false;
            if (t != null && t.Game == 1 && t.Active)
            {
                // Live means the game time moved within the last 10 seconds. For example, a game
                // sitting in a menu keeps Time fixed; after 10 seconds last becomes null and the
                // display resets.
                if (t.Time != lastTime) { lastTime = t.Time; lastTelemetryChange = DateTime.Now; }
                live = (DateTime.Now - lastTelemetryChange).TotalSeconds < 10;
            }
            last = live ? t : null;
            // Counts as driving only above 1 km/h and not paused. This holds off automatic
            // updates.
            driving = live && !t.Paused && t.SpeedKmh > 1f;
            ShowLive(last);

            if (live)
            {
                // Ereignisse werden nur gespeichert, wenn verbunden und das Speichern an ist.
                bool inConvoy = convoyInfo != null;
                // The tracker is fed on every live tick so the job state stays current. Its events
                // are queued only when connected with storage on, and are otherwise discarded.
                foreach (var p in tracker.Update(t, inConvoy))
                    if (connected && cfg.StoreTrips) queue.Add(p);
            }
            ShowJob();

            // The sync runs every 60 seconds regardless of the connection; its own busy flag
            // prevents overlaps.
            if ((DateTime.Now - lastSync).TotalSeconds >= 60) Sync();

            if (busy)
            {
                int wait = (int)(DateTime.Now - connectStart).TotalSeconds;
                // den Grund der Wartezeit direkt im Statusfeld nennen
                if (wait >= 4) rowServer.Set(Light.Warn, "Warte auf Antwort der Webseite … " + wait + " s");
            }

            if (!connected)
            {
                if (!busy) rowMap.Set(Light.Off, "Nicht verbunden");
                UpdateTray();
                return;
            }
            // Poll intervals: status every 15 seconds, positions every 5 seconds, profile every 5
            // minutes, account every 60 seconds, presence every 15 seconds.
            if ((DateTime.Now - lastStatus).TotalSeconds >= 15) RefreshStatus();
            if ((DateTime.Now - lastPositions).TotalSeconds >= 5) RefreshPositions();
            if ((DateTime.Now - lastProfile).TotalMinutes >= 5) RefreshProfile();
            if ((DateTime.Now - lastAccount).TotalSeconds >= 60) RefreshAccount();
            UpdateCodeCountdown();
            if ((DateTime.Now - lastDiscord).TotalSeconds >= 15) UpdateDiscord();
            // Called every tick, but SendQueued sends at most one queued event at a time.
            SendQueued();

            // Without live data, the map row explains why. With live data, a position is posted
            // once the previous post finished and the interval has passed. Math.Max makes an
            // interval of 0 or less mean once per second.
            if (!live) rowMap.Set(Light.Warn, t == null ? (gameRunning ? "Warte auf Telemetrie (Plugin geladen?)" : "Starte ETS2 zum Senden") : "Warte, bis du im Truck sitzt …");
            else if (!sending && (DateTime.Now - lastSend).TotalSeconds >= Math.Max(1, cfg.IntervalSeconds)) SendPosition(t);
            UpdateTray();
        }

        /// <summary>
        /// A null snapshot resets every field to a dash and greys the assistant. A live one fills
        /// the speed block, the four info lines and the assistant verdict.
        /// </summary>
        void ShowLive(TelemetrySnapshot t)
        {
            if (t == null) { speedLbl.Text = "–"; limitLbl.Text = string.Empty; truckLbl.Text = cargoLbl.Text = destLbl.Text = navLbl.Text = "–"; assistLbl.Text = "Wartet auf Spieldaten"; SetAssistColor(Theme.Muted); return; }
            speedLbl.Text = t.Paused ? "II" : Math.Round(t.SpeedKmh).ToString();
            // Overspeed needs a known limit above 1 km/h and a speed more than 5 km/h above it.
            // With a limit of 80, a speed of 85 is normal and 86 turns red.
            bool over = t.SpeedLimitKmh > 1 && t.SpeedKmh > t.SpeedLimitKmh + 5;
            speedLbl.ForeColor = over ? Theme.Red : Theme.Text;
            limitLbl.Text = t.SpeedLimitKmh > 1 ? "Limit " + Math.Round(t.SpeedLimitKmh) : string.Empty;
            limitLbl.ForeColor = over ? Theme.Red : Theme.Muted;
            truckLbl.Text = Or(t.Truck, "–");
            cargoLbl.Text = Or(t.Cargo, "keine");
            destLbl.Text = Or(t.Destination, "–");
            // The remaining route appears only above 50 metres, and the time part only when the
            // game reports one.
            navLbl.Text = t.NavKm > 0.05 ? UI.Km(t.NavKm) + (t.NavMin > 0 ? " · ca. " + UI.Dur(t.NavMin) : string.Empty) : "–";

            var a = assistant.Update(t);
            assistLbl.Text = a.Text;
            // Level 2 is red and level 1 amber; any other level is green. A balloon appears only
            // when the assistant returns a notification text.
            SetAssistColor(a.Level == 2 ? Theme.Red : a.Level == 1 ? Theme.Amber : Theme.Green);
            if (a.Notify != null) Notify("Fahrerassistenz", a.Notify, ToolTipIcon.Warning);
        }

        void SetAssistColor(Color c)
        {
            assistLbl.ForeColor = c;
            if (assistColor != c) { assistColor = c; assistPanel.Invalidate(); }
        }

        // Auftrag und sauber gefahrener Anteil – im Fahrtenbuch-Reiter
        void ShowJob()
        {
            // Shows cargo, route with optional company names, income, planned distance and the
            // distance still to go from the latest snapshot. A negative clean percentage means it
            // has not been measured yet. Otherwise 90 or more is green, 70 to 89 amber and below
            // that red, e.g. 85 % shows amber.
            var j = tracker.Job;
            if (j == null)
            {
                jobTitle.Text = "Kein Auftrag"; jobRoute.Text = "Nimm einen Auftrag an – nach der Ablieferung landet er im Fahrtenbuch.";
                jobInfo.Text = string.Empty; jobClean.Text = string.Empty;
                return;
            }
            jobTitle.Text = Or(j.Cargo, "Fracht");
            jobRoute.Text = Or(j.From, "–") + (j.FromCompany.Length > 0 ? " (" + j.FromCompany + ")" : string.Empty) + "  →  " + Or(j.To, "–") + (j.ToCompany.Length > 0 ? " (" + j.ToCompany + ")" : string.Empty);
            jobInfo.Text = UI.Eur(j.Income) + (j.PlannedKm > 0 ? " · geplant " + UI.Km(j.PlannedKm) : string.Empty) + (last != null && last.NavKm > 0.05 ? " · noch " + UI.Km(last.NavKm) : string.Empty);
            int clean = j.CleanPercent;
            jobClean.Text = clean < 0 ? "Sauber gefahren: wird gemessen …" : "Sauber gefahren: " + clean + " % der Zeit im Tempolimit";
            jobClean.ForeColor = clean < 0 ? Theme.Muted : clean >= 90 ? Theme.Green : clean >= 70 ? Theme.Amber : Theme.Red;
        }

        /// <summary>
        /// Returns the fallback for null, empty or whitespace-only text.
        /// </summary>
        static string Or(string s, string fallback = "–") { return string.IsNullOrWhiteSpace(s) ? fallback : s; }

        // ---------- senden ----------
        Dictionary<string, object> Auth(Dictionary<string, object> body)
        {
            body["name"] = cfg.Name; body["sessionId"] = cfg.SessionId; body["version"] = "2.3.2"; body["clientToken"] = cfg.ClientToken;
            return body;
        }

        /// <summary>
        /// lastSend is set when the post starts, so the interval counts from the start of each
        /// request. Values the game does not report (limit, route distance, route time) are sent as
        /// null. The sending flag holds off the next post until the reply has been shown.
        /// </summary>
        void SendPosition(TelemetrySnapshot t)
        {
            sending = true; lastSend = DateTime.Now;
            var body = Auth(new Dictionary<string, object>
            {
                { "x", Math.Round(t.X, 2) }, { "z", Math.Round(t.Z, 2) },
                { "heading", Math.Round(t.Heading, 4) },
                { "speed", Math.Round(t.SpeedKmh) },
                { "speedLimit", t.SpeedLimitKmh > 1 ? (object)Math.Round(t.SpeedLimitKmh) : null },
                { "truck", t.Truck }, { "cargo", t.Cargo }, { "destination", t.Destination },
                { "navKm", t.NavKm > 0.05 ? (object)Math.Round(t.NavKm, 1) : null },
                { "navMin", t.NavMin > 0 ? (object)Math.Round(t.NavMin) : null },
                { "store", cfg.StoreTrips }
            });
            Task.Run(() => Http.Request("POST", Api("telemetry.php"), body, null, 10000)).ContinueWith(r =>
            {
                sending = false;
                ShowSendResult(r.Result, t);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        void ShowSendResult(HttpResult r, TelemetrySnapshot t)
        {
            // A 200 with JSON distinguishes three cases: the server status could not be checked,
            // the player is not on the server under this name, or the player is visible. It also
            // updates the convoy state from the reply.
            if (r.Status == 200 && r.Json != null)
            {
                if (Http.Bool(r.Json, "statusApi") == false) rowMap.Set(Light.Warn, "Server-Status gerade nicht abrufbar");
                else if (Http.Bool(r.Json, "onServer") == false) rowMap.Set(Light.Warn, "Nicht als „" + cfg.Name + "“ auf dem Server – unsichtbar");
                else rowMap.Set(Light.Ok, "Du bist auf der Karte sichtbar");
                convoyInfo = Http.Obj(r.Json, "convoy");
                ShowConvoy(t);
            }
            else if (r.Status == 426) { rowMap.Set(Light.Bad, "Programm veraltet – bitte aktualisieren"); ShowBanner(Http.Str(r.Json, "error") ?? "Bitte aktualisieren.", pendingUpdate != null); Sync(); }
            else if (r.Status == 403) rowMap.Set(Light.Bad, Http.Str(r.Json, "error") ?? "Sitzungs-ID abgelehnt");
            else if (r.Status > 0) { var err = Http.Str(r.Json, "error"); rowMap.Set(Light.Bad, "Fehler " + r.Status + (err != null ? ": " + err : string.Empty)); }
            else rowMap.Set(Light.Bad, "Senden fehlgeschlagen: " + (r.Error ?? "unbekannt"));
        }

        bool queueBusy;
        /// <summary>
        /// Statuses 0, 503 and 426 leave the item at the head of the queue to retry on later ticks.
        /// Any other answer, errors included, removes it so that one rejected event cannot block
        /// the rest.
        /// </summary>
        void SendQueued()
        {
            if (queueBusy) return;
            var p = queue.Peek();
            if (p == null) return;                       // nichts mehr im Stapel

            queueBusy = true;
            var body = Auth(new Dictionary<string, object>(p.Body));
            Task.Run(() => Http.Request("POST", Api(p.Endpoint), body, null, 10000)).ContinueWith(prev =>
            {
                queueBusy = false;
                var r = prev.Result;
                // Netzfehler: beim nächsten Mal erneut versuchen
                if (r.Status == 0 || r.Status == 503 || r.Status == 426) return;

                queue.Remove(p);
                // Only accepted job events produce feedback: a balloon per new achievement and,
                // for deliveries, a summary. They also force a profile refresh, and deliveries
                // additionally force an account refresh.
                if (r.Status == 200 && p.Endpoint == "jobs.php")
                {
                    foreach (var a in Http.Arr(r.Json, "achievements"))
                        Notify("Neues Abzeichen: " + Http.Str(a, "title"), Http.Str(a, "desc") ?? string.Empty);
                    if (Http.Str(p.Body, "type") == "delivered")
                    {
                        double? wallet = Http.Num(r.Json, "wallet");
                        double? fee = Http.Num(r.Json, "vtcFee");
                        // The wallet part appears only when the server reported one. The company
                        // share is added only when it is above zero.
                        Notify("Lieferung gespeichert",
                               Or(Http.Str(p.Body, "cargo"), "Fracht") + " nach " + Or(Http.Str(p.Body, "to"), "–") + " ist im Fahrtenbuch." +
                               (wallet.HasValue ? "\n+" + UI.Eur(wallet.Value) + " Fahrerkonto" + (fee != null && fee.Value > 0 ? " · " + UI.Eur(fee.Value) + " an die Spedition" : string.Empty) : string.Empty));
                        lastAccount = DateTime.MinValue;
                    }
                    lastProfile = DateTime.MinValue;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// A session ID in the reply that differs from the saved one marks the row red. This is how
        /// a server restart with a new session shows up while connected.
        /// </summary>
        void RefreshStatus()
        {
            lastStatus = DateTime.Now;
            Task.Run(() => Http.Request("GET", Api("status.php"), null, null, 10000)).ContinueWith(r =>
            {
                var s = r.Result.Json;
                if (s == null) rowServer.Set(Light.Warn, serverName + " · Status nicht abrufbar");
                else if (Http.Str(s, "sessionID") != cfg.SessionId) rowServer.Set(Light.Bad, "Sitzungs-ID passt nicht mehr (Server neu gestartet?)");
                else UpdateServerRow(s);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// A reply that is not a JSON array becomes an empty list. An exception returns null and
        /// keeps the previous list. The convoy view is redrawn after every attempt using the latest
        /// snapshot.
        /// </summary>
        void RefreshPositions()
        {
            if (positionsBusy) return;
            positionsBusy = true;
            lastPositions = DateTime.Now;
            Task.Run(() =>
            {
                try
                {
                    string body = Http.GetString(Api("positions.php"));
                    return new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(body) as object[] ?? new object[0];
                }
                catch { return null; }
            }).ContinueWith(r =>
            {
                positionsBusy = false;
                if (r.Result != null) positions = r.Result.OfType<Dictionary<string, object>>().ToList();
                ShowConvoy(last);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // Abstand zum Konvoi-Leiter und Liste aller gerade fahrenden Spieler
        void ShowConvoy(TelemetrySnapshot t)
        {
            string leader = convoyInfo != null ? Http.Str(convoyInfo, "leader") : null;
            // When the convoy object has no warnKm, 3 km is used.
            double warnKm = convoyInfo != null ? (Http.Num(convoyInfo, "warnKm") ?? 3) : 3;
            if (convoyInfo == null)
            {
                convoyState.Text = "Kein Konvoi aktiv"; convoyState.ForeColor = Theme.Text;
                convoyBig.Text = "–"; convoyBig.ForeColor = Theme.Text;
                convoySub.Text = "Sobald ein Admin einen Konvoi startet, siehst du hier deinen Abstand zum Leiter.";
                convoyWarned = false;
            }
            else if (Http.Bool(convoyInfo, "isLeader") == true)
            {
                convoyState.Text = "Konvoi aktiv – du führst"; convoyState.ForeColor = Theme.Green;
                // The leader view counts the other drivers farther away than the warning distance;
                // without a live snapshot the count is 0.
                int far = t == null ? 0 : positions.Count(p => Http.Str(p, "name") != cfg.Name && Dist(t, p) / 1000.0 > warnKm);
                convoyBig.Text = far == 0 ? "Alle dran" : far + (far == 1 ? " Fahrer zu weit weg" : " Fahrer zu weit weg");
                convoyBig.ForeColor = far == 0 ? Theme.Green : Theme.Amber;
                convoySub.Text = "Warnabstand " + UI.Km(warnKm) + ". Die Liste unten zeigt, wie weit die anderen hinter dir sind.";
            }
            else
            {
                convoyState.Text = "Konvoi aktiv – Leitung: " + leader; convoyState.ForeColor = Theme.Green;
                double? lx = Http.Num(convoyInfo, "x"), lz = Http.Num(convoyInfo, "z");
                if (t == null || lx == null) { convoyBig.Text = "–"; convoyBig.ForeColor = Theme.Text; convoySub.Text = leader + " ist gerade nicht auf der Karte."; }
                else
                {
                    double km = Math.Sqrt(Math.Pow(t.X - lx.Value, 2) + Math.Pow(t.Z - lz.Value, 2)) / 1000.0;
                    bool far = km > warnKm;
                    convoyBig.Text = UI.Km(km) + " bis " + leader;
                    convoyBig.ForeColor = far ? Theme.Amber : Theme.Green;
                    convoySub.Text = far ? "Zu weit weg – Warnabstand ist " + UI.Km(warnKm) + "." : "Gut dran. Warnabstand: " + UI.Km(warnKm) + ".";
                    // The follower is warned once per time spent out of range. The flag resets as
                    // soon as the distance is back within the limit, so the next time out of range
                    // warns again.
                    if (far && !convoyWarned) { convoyWarned = true; Notify("Konvoi", "Du bist " + UI.Km(km) + " von " + leader + " entfernt.", ToolTipIcon.Warning); }
                    if (!far) convoyWarned = false;
                }
            }
            // Alle Fahrer nach Entfernung, du selbst zuerst
            var rows = positions.Select(p =>
            {
                string name = Http.Str(p, "name") ?? "?";
                bool me = string.Equals(name, cfg.Name, StringComparison.OrdinalIgnoreCase);
                bool ld = leader != null && string.Equals(name, leader, StringComparison.OrdinalIgnoreCase);
                double? km = t != null && !me ? (double?)(Dist(t, p) / 1000.0) : null;
                var bits = new List<string>();
                double? sp = Http.Num(p, "speed"); if (sp != null) bits.Add(Math.Round(sp.Value) + " km/h");
                string cargo = Http.Str(p, "cargo"); if (!string.IsNullOrEmpty(cargo)) bits.Add(cargo);
                string dest = Http.Str(p, "destination"); if (!string.IsNullOrEmpty(dest)) bits.Add("→ " + dest);
                double sortKey = me ? -1 : (km == null ? 1e9 : km.Value);
                return new { d = sortKey, row = new Row { Mark = ld ? "♛" : (me ? "●" : "▲"), MarkColor = ld ? Theme.Amber : (me ? Theme.Green : Theme.Muted), Title = name + (me ? " (du)" : string.Empty) + (ld ? " · Leitung" : string.Empty), Sub = string.Join(" · ", bits), Right = me ? string.Empty : (km != null ? UI.Km(km.Value) : string.Empty), RightColor = convoyInfo != null && km != null && km > warnKm ? Theme.Amber : Theme.Text } };
            }).OrderBy(x => x.d).Select(x => x.row).ToList();
            convoyList.SetRows(rows);
        }

        /// <summary>
        /// A missing x or z in the position entry counts as 0.
        /// </summary>
        static double Dist(TelemetrySnapshot t, Dictionary<string, object> p)
        {
            double x = Http.Num(p, "x") ?? 0, z = Http.Num(p, "z") ?? 0;
            return Math.Sqrt(Math.Pow(t.X - x, 2) + Math.Pow(t.Z - z, 2));
        }

        /// <summary>
        /// The three requests run one after another on a single worker. The continuation builds the
        /// achievement list from the sync catalogue, the recent deliveries and the monthly rank.
        /// lastProfile is set up front, so the next reload waits 5 minutes unless it is forced
        /// earlier.
        /// </summary>
        void RefreshProfile()
        {
            lastProfile = DateTime.Now;
            string name = Uri.EscapeDataString(cfg.Name);
            Task.Run(() => new[]
            {
                Http.Request("GET", Api("drivers.php?name=" + name), null, null, 10000),
                Http.Request("GET", Api("jobs.php?limit=15&name=" + name), null, null, 10000),
                Http.Request("GET", Api("drivers.php?ranking=1"), null, null, 10000)
            }).ContinueWith(r =>
            {
                var driver = r.Result[0].Json; var jobs = r.Result[1].Json; var rank = r.Result[2].Json;
                earned = new HashSet<string>(Http.Arr(driver, "achievements").Select(a => Http.Str(a, "id")));
                // Anzahl der verfügbaren Abzeichen kommt aus der gecachten Serverliste
                int total = Http.Arr(sync, "achievements").Count;
                if (total > 0) achHead.Text = earned.Count + " von " + total + " Abzeichen erhalten – für Lieferungen, Kilometer, Fahrweise und Konvois.";
                var earnedTime = Http.Arr(driver, "achievements").ToDictionary(a => Http.Str(a, "id"), a => Http.Num(a, "time") ?? 0);
                achList.SetRows(Http.Arr(sync, "achievements").Select(a =>
                {
                    string idA = Http.Str(a, "id"); bool got = earned.Contains(idA);
                    return new Row { Mark = got ? "🏅" : "🔒", MarkColor = got ? Theme.Amber : Theme.Muted, Title = Http.Str(a, "title"), Sub = Http.Str(a, "desc") ?? string.Empty, Right = got ? UI.FromUnix(earnedTime[idA]).ToString("dd.MM.yyyy") : string.Empty, RightColor = Theme.Green };
                }).OrderBy(x => x.Mark == "🔒").ToList());
                jobList.SetRows(Http.Arr(jobs, "jobs").Select(j => new Row
                {
                    Mark = "📦", MarkColor = Theme.Green,
                    Title = Or(Http.Str(j, "cargo"), "Fracht") + "  ·  " + Or(Http.Str(j, "from"), "–") + " → " + Or(Http.Str(j, "to"), "–"),
                    Sub = UI.FromUnix(Http.Num(j, "time") ?? 0).ToString("dd.MM. HH:mm") + " · " + UI.Km(Http.Num(j, "km") ?? 0) + ((Http.Num(j, "damage") ?? 0) >= 0.01 ? " · " + Math.Round((Http.Num(j, "damage") ?? 0) * 100) + " % Schaden" : " · ohne Schaden") + (Http.Num(j, "cleanPercent") != null ? " · " + Http.Num(j, "cleanPercent") + " % sauber" : string.Empty),
                    Right = UI.Eur(Http.Num(j, "revenue") ?? 0)
                }).ToList());

                var ranking = Http.Arr(rank, "ranking");
                // Rank is the case-insensitive position of the player's name in the ranking plus
                // one. Not found means no delivery this month, and the month name is formatted in
                // German.
                int idx = ranking.FindIndex(x => string.Equals(Http.Str(x, "name"), cfg.Name, StringComparison.OrdinalIgnoreCase));
                rankLbl.Text = idx < 0
                    ? "Rangliste " + DateTime.Now.ToString("MMMM", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + ": noch keine Lieferung diesen Monat"
                    : "Rangliste " + DateTime.Now.ToString("MMMM", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + ": Platz " + (idx + 1) + " von " + ranking.Count + " · " + UI.Km(Http.Num(ranking[idx], "km") ?? 0) + " · " + Http.Num(ranking[idx], "jobs") + " Lieferungen";
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // Hinweis unter „Letzte Lieferungen“, falls das Speichern abgeschaltet ist
        void UpdateStoreHint()
        {
            if (storeHint != null) storeHint.Text = cfg.StoreTrips ? string.Empty : "Speichern ist ausgeschaltet";
        }

        // ---------- Spedition ----------
        void RefreshAccount()
        {
            // Runs only while connected and never twice at once. A reply without JSON keeps the
            // previous account data.
            if (accountBusy || !connected) return;
            accountBusy = true; lastAccount = DateTime.Now;
            var body = Auth(new Dictionary<string, object> { { "action", "status" } });
            Task.Run(() => Http.Request("POST", Api("account.php"), body, null, 10000)).ContinueWith(r =>
            {
                accountBusy = false;
                if (r.Result.Json == null) return;
                account = r.Result.Json;
                ShowAccount();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Shows one of four states: no account, account not linked (verified means it was linked
        /// elsewhere before), linked without a company, or linked with a company summary. It then
        /// rebuilds the company event and notice list.
        /// </summary>
        void ShowAccount()
        {
            var acc = Http.Obj(account, "account");
            bool exists = Http.Bool(acc, "exists") == true;
            bool verified = Http.Bool(acc, "verified") == true;
            bool linked = Http.Bool(acc, "linked") == true;
            var vtc = Http.Obj(account, "vtc");

            codeBtn.Visible = !linked;
            // With the code button hidden, the web button moves to the code button's x = 14.
            // Otherwise it sits 8 pixels to the right of the code button.
            webBtn.Left = linked ? codeBtn.Left : codeBtn.Right + 8;

            if (!exists)
            {
                vtcState.Text = "Noch kein Konto";
                vtcState.ForeColor = Theme.Text;
                vtcText.Text = "Lege auf der Speditions-Webseite ein Konto mit deinem Fahrernamen an. Danach hier „Verknüpfungscode anzeigen“ und den Code auf der Webseite eingeben.";
            }
            else if (!linked)
            {
                vtcState.Text = verified ? "Neu verknüpfen" : "Konto verknüpfen";
                vtcState.ForeColor = Theme.Amber;
                vtcText.Text = verified
                    ? "Dein Konto ist mit einem anderen PC oder einer älteren Installation verknüpft. Zeig einen neuen Code an und gib ihn auf der Webseite unter „Konto“ ein."
                    : "Fast fertig: Klicke auf „Verknüpfungscode anzeigen“ und gib den Code auf der Webseite unter „Konto“ ein.";
            }
            else if (vtc == null)
            {
                vtcState.Text = "Fahrerkonto: " + UI.Eur(Http.Num(account, "wallet") ?? 0);
                vtcState.ForeColor = Theme.Green;
                vtcText.Text = "Du bist in keiner Spedition. Auf der Webseite kannst du dich bewerben oder ab 5 Lieferungen eine eigene gründen.";
            }
            else
            {
                vtcState.Text = "[" + Http.Str(vtc, "tag") + "] " + Http.Str(vtc, "name");
                vtcState.ForeColor = Theme.Text;
                var lines = new List<string>();
                lines.Add(Http.Str(vtc, "role") + " · " + Http.Str(vtc, "rank") + " · " + Http.Num(vtc, "myJobs") + " Lieferungen für die Spedition");
                lines.Add("Fahrerkonto " + UI.Eur(Http.Num(account, "wallet") ?? 0) + " · Abgabe " + Http.Num(vtc, "fee") + " % · " + Http.Num(vtc, "members") + "/" + Http.Num(vtc, "memberLimit") + " Fahrer" + (Http.Num(vtc, "balance") != null ? " · Speditionskonto " + UI.Eur(Http.Num(vtc, "balance") ?? 0) : string.Empty));
                if (Http.Str(vtc, "truck") != null) lines.Add("Dein Firmen-Truck: " + Http.Str(vtc, "truck"));
                double pending = Http.Num(vtc, "pendingApplications") ?? 0;
                if (pending > 0) lines.Add(pending + " offene Bewerbung(en) – auf der Webseite prüfen");
                vtcText.Text = string.Join("\n", lines);
            }

            // Termine, Touren und Mitteilungen
            var ev = new List<Row>();
            var now = DateTime.Now;
            bool changed = false;
            // Events are shown in start order. Each one gets a single reminder between 15 minutes
            // before its start and the start itself; the key is prefixed with "vtc:" so it cannot
            // collide with server schedule ids.
            foreach (var e in Http.Arr(vtc, "events").OrderBy(x => Http.Num(x, "start")))
            {
                string key = "vtc:" + Http.Str(e, "id");
                DateTime start = UI.FromUnix(Http.Num(e, "start") ?? 0);
                double min = (start - now).TotalMinutes;
                bool tour = Http.Str(e, "type") == "convoy";
                if (min <= 15 && min > 0 && !cfg.RemindedEvents.Contains("pre:" + key))
                {
                    cfg.RemindedEvents.Add("pre:" + key);
                    changed = true;
                    Notify((tour ? "Konvoi-Tour" : "Termin") + " in " + Math.Ceiling(min) + " Minuten", Http.Str(e, "title") + ((Http.Str(e, "meet") is string m && m.Length > 0) ? "\nTreffpunkt: " + m : string.Empty));
                }
                // Time labels: 0 minutes or less shows as running, under 60 minutes rounds up
                // (14.2 becomes 15 Min), under a day rounds to hours (100 minutes becomes 2 Std),
                // otherwise to days.
                ev.Add(new Row { Mark = tour ? "🚛" : "📅", MarkColor = Theme.Blue, Title = Http.Str(e, "title"), Sub = start.ToString("ddd dd.MM. HH:mm", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + ((Http.Str(e, "meet") is string m2 && m2.Length > 0) ? " · Treffpunkt " + m2 : string.Empty) + ((Http.Str(e, "route") is string rt && rt.Length > 0) ? " · " + rt : string.Empty), Right = min <= 0 ? "läuft" : min < 60 ? "in " + Math.Ceiling(min) + " Min" : min < 1440 ? "in " + Math.Round(min / 60) + " Std" : "in " + Math.Round(min / 1440) + " Tagen", RightColor = min <= 15 ? Theme.Green : Theme.Text });
            }
            foreach (var n in Http.Arr(account, "notices"))
            {
                string id = Http.Str(n, "id");
                // Each notice id triggers a balloon only the first time it is seen. After that the
                // id is remembered in the settings.
                if (id != null && !cfg.SeenNotices.Contains(id)) { cfg.SeenNotices.Add(id); changed = true; Notify("Spedition", Http.Str(n, "text")); }
                ev.Add(new Row { Mark = "✉", MarkColor = Theme.Muted, Title = Http.Str(n, "text"), Sub = UI.FromUnix(Http.Num(n, "time") ?? 0).ToString("dd.MM. HH:mm") });
            }
            if (changed)
            {
                // Ids are appended in order, so removing from the front keeps the newest 100.
                if (cfg.SeenNotices.Count > 100) cfg.SeenNotices.RemoveRange(0, cfg.SeenNotices.Count - 100);
                cfg.Save();
            }
            vtcList.SetRows(ev);
            // The company tag is appended to the tab caption only when linked and in a company;
            // the bar is then relaid out for the new text length.
            tabButtons["Spedition"].Text = (linked && vtc != null) ? "Spedition [" + Http.Str(vtc, "tag") + "]" : "Spedition";
            LayoutTabs();
            LayoutTabs();  // ein zweiter Lauf misst die frisch gerechneten Breiten
        }

        // Verknüpfungscode für das Konto auf der Webseite anfordern
        void RequestLinkCode()
        {
            // The request needs a connection, because Auth supplies the name, session and client
            // token the server checks.
            if (!connected) { MessageBox.Show(this, "Verbinde dich zuerst mit dem Server. Du musst dabei als dein Fahrer auf dem Konvoi-Server eingeloggt sein.", "Verknüpfen", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The button is disabled until the reply arrives, so repeated clicks cannot request
            // several codes.
            codeBtn.Enabled = false;
            var body = Auth(new Dictionary<string, object> { { "action", "linkcode" } });
            Task.Run(() => Http.Request("POST", Api("account.php"), body, null, 10000)).ContinueWith(r =>
            {
                codeBtn.Enabled = true;
                var res = r.Result;
                if (res.Status == 200 && Http.Str(res.Json, "code") != null)
                {
                    string c = Http.Str(res.Json, "code");
                    // The code is split after its third character for readability, e.g. "ABC123"
                    // becomes "ABC 123".
                    codeLbl.Text = c.Substring(0, 3) + " " + c.Substring(3);
                    // Without expiresIn, the code is assumed valid for 900 seconds, which is 15
                    // minutes.
                    codeUntil = DateTime.Now.AddSeconds(Http.Num(res.Json, "expiresIn") ?? 900);
                    codeLbl.Visible = codeHint.Visible = true;
                    vtcListHead.Visible = vtcList.Visible = false;
                    UpdateCodeCountdown();
                    lastAccount = DateTime.Now.AddSeconds(-45);   // Konto kurz danach prüfen
                }
                else
                {
                    MessageBox.Show(this, Http.Str(res.Json, "error") ?? res.Error ?? ("Fehler " + res.Status), "Verknüpfen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Called every connected tick and does nothing while no code is shown. It hides the code
        /// and restores the list once the account is linked or the code has expired; the success
        /// balloon therefore appears once per shown code. The countdown shows minutes and seconds,
        /// e.g. 125 seconds as 2:05.
        /// </summary>
        void UpdateCodeCountdown()
        {
            if (codeLbl == null || !codeLbl.Visible) return;
            bool isLinked = Http.Bool(Http.Obj(account, "account"), "linked") == true;
            TimeSpan left = codeUntil - DateTime.Now;
            if (isLinked || left.TotalSeconds <= 0)
            {
                codeLbl.Visible = codeHint.Visible = false;
                vtcListHead.Visible = vtcList.Visible = true;
                if (isLinked) Notify("Spedition", "Konto verknüpft! Lieferungen bringen jetzt Geld aufs Fahrerkonto.");
                return;
            }
            codeHint.Text = "Auf der Speditions-Webseite unter „Konto“ eingeben · noch " + (int)left.TotalMinutes + ":" + left.Seconds.ToString("00") + " Min gültig";
            // While a code is shown, the account is polled on every tenth second, so linking is
            // noticed quickly.
            if (DateTime.Now.Second % 10 == 0 && !accountBusy) RefreshAccount();
        }

        // ---------- Termine & Neuigkeiten ----------
        void Sync()
        {
            if (syncBusy) return;
            syncBusy = true; lastSync = DateTime.Now;
            Task.Run(() => Http.Request("GET", Api("client.php"), null, null, 10000)).ContinueWith(r =>
            {
                syncBusy = false;
                if (r.Result.Json == null) return;
                sync = r.Result.Json;
                ApplyNews();
                ApplySchedule();
                CheckMods();
                ApplyUpdate();
                if (connected && achList != null && earned.Count == 0) lastProfile = DateTime.MinValue;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        void ApplyNews()
        {
            // Sorted newest first, both for the list and for the order of the balloons.
            var items = Http.Arr(sync, "announcements").OrderByDescending(a => Http.Num(a, "time") ?? 0).ToList();
            foreach (var a in items)
            {
                string id = Http.Str(a, "id"); if (id == null || cfg.SeenAnnouncements.Contains(id)) continue;
                cfg.SeenAnnouncements.Add(id);
                Notify(Http.Str(a, "level") == "warn" ? "Wichtig von SL-Wide" : "Neuigkeit von SL-Wide", Http.Str(a, "text"), Http.Str(a, "level") == "warn" ? ToolTipIcon.Warning : ToolTipIcon.Info);
            }
            // The seen list keeps the newest 100 ids. The settings are saved after every sync,
            // even when nothing changed.
            if (cfg.SeenAnnouncements.Count > 100) cfg.SeenAnnouncements.RemoveRange(0, cfg.SeenAnnouncements.Count - 100);
            cfg.Save();
            newsList.SetRows(items.Select(a => new Row { Mark = Http.Str(a, "level") == "warn" ? "⚠" : "📢", MarkColor = Http.Str(a, "level") == "warn" ? Theme.Amber : Theme.Blue, Title = Http.Str(a, "text"), Sub = UI.FromUnix(Http.Num(a, "time") ?? 0).ToString("dd.MM. HH:mm") + (Http.Str(a, "by") != null ? " · " + Http.Str(a, "by") : string.Empty) }).ToList());
        }

        /// <summary>
        /// Each scheduled convoy can trigger two reminders: one within 15 minutes before its start
        /// and one within the first 10 minutes after it. Separate "pre:" and "start:" keys mean
        /// each fires at most once.
        /// </summary>
        void ApplySchedule()
        {
            DateTime now = DateTime.Now;
            bool changed = false;
            var list = Http.Arr(sync, "schedule");
            foreach (var e in list)
            {
                string id = Http.Str(e, "id"); DateTime start = UI.FromUnix(Http.Num(e, "start") ?? 0);
                double minutes = (start - now).TotalMinutes;
                if (minutes <= 15 && minutes > 0 && !cfg.RemindedEvents.Contains("pre:" + id))
                {
                    cfg.RemindedEvents.Add("pre:" + id); changed = true;
                    Notify("Konvoi in " + Math.Ceiling(minutes) + " Minuten", Http.Str(e, "title") + ((Http.Str(e, "meet") is string m && m.Length > 0) ? "\nTreffpunkt: " + m : string.Empty));
                }
                if (minutes <= 0 && minutes > -10 && !cfg.RemindedEvents.Contains("start:" + id))
                {
                    cfg.RemindedEvents.Add("start:" + id); changed = true;
                    Notify("Konvoi startet jetzt", Http.Str(e, "title"));
                }
            }
            // The reminder list, which is shared with company events, is trimmed to the newest 60
            // entries, but only when something was added.
            if (changed) { if (cfg.RemindedEvents.Count > 60) cfg.RemindedEvents.RemoveRange(0, cfg.RemindedEvents.Count - 60); cfg.Save(); }
            eventList.SetRows(list.Select(e =>
            {
                DateTime start = UI.FromUnix(Http.Num(e, "start") ?? 0);
                double minutes = (start - now).TotalMinutes;
                var bits = new List<string>();
                if (Http.Str(e, "meet") is string m && m.Length > 0) bits.Add("Treffpunkt: " + m);
                if (Http.Str(e, "route") is string rt && rt.Length > 0) bits.Add(rt);
                return new Row { Mark = "📅", MarkColor = Theme.Blue, Title = Http.Str(e, "title"), Sub = start.ToString("ddd dd.MM. HH:mm", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + (bits.Count > 0 ? " · " + string.Join(" · ", bits) : string.Empty), Right = minutes <= 0 ? "läuft" : (minutes < 60 ? "in " + Math.Ceiling(minutes) + " Min" : (minutes < 1440 ? "in " + Math.Round(minutes / 60) + " Std" : "in " + Math.Round(minutes / 1440) + " Tagen")), RightColor = minutes <= 15 ? Theme.Green : Theme.Text };
            }).ToList());
        }

        // Pflicht-Mods: Vorhandensein, Version und Reihenfolge
        void CheckMods()
        {
            if (sync == null || (DateTime.Now - lastModCheck).TotalMinutes < 10) return;
            lastModCheck = DateTime.Now;
            var required = Http.Arr(sync, "mods");
            string dir = gameDir;
            Task.Run(() => ModCheck.Check(required, dir)).ContinueWith(r =>
            {
                var results = r.Result;
                // Level 0 is present and current, level 1 is a warning, and anything higher is
                // missing.
                var rows = results.Select(m => new Row { Mark = m.Level == 0 ? "✔" : (m.Level == 1 ? "!" : "✖"), MarkColor = m.Level == 0 ? Theme.Green : (m.Level == 1 ? Theme.Amber : Theme.Red), Title = m.Name, Sub = m.Detail, Right = m.Status, RightColor = m.Level == 0 ? Theme.Green : (m.Level == 1 ? Theme.Amber : Theme.Red) }).ToList();

                var order = Http.Arr(sync, "modOrder");
                // A header row separates the check results from the load-order list, but only when
                // both exist.
                if (rows.Count > 0 && order.Count > 0) rows.Add(new Row { Mark = "▼", MarkColor = Theme.Muted, Title = "Reihenfolge im Mod-Manager", Sub = "Nummer 1 steht ganz oben" });
                int n = 0;
                foreach (var o in order)
                {
                    n++;
                    string src = Http.Str(o, "source");
                    // Numbers are zero-padded to two digits, e.g. 01, to match the load order
                    // shown in the hint.
                    rows.Add(new Row { Mark = n.ToString("00"), MarkColor = Theme.Amber, Title = Http.Str(o, "name"), Sub = "Version " + Http.Str(o, "version"), Right = src, RightColor = src == "Steam Workshop" ? Theme.Text : Theme.Muted });
                }
                modList.SetRows(rows);

                int bad = results.Count(m => m.Level > 0);
                // Hint priority: missing or outdated mods, then the order list, then "no required
                // mods", then "all present". The tab caption shows the number of problems.
                modHint.Text = bad > 0 ? bad + " Mod(s) fehlen oder sind veraltet – ohne passende Mods kommst du nicht auf den Server."
                             : order.Count > 0 ? order.Count + " benötigte Mods in der Reihenfolge für den Mod-Manager. Nummer 1 steht ganz oben."
                             : required.Count == 0 ? "Der Server hat keine Pflicht-Mods hinterlegt."
                             : "Alle Karten-Mods des Servers sind vorhanden. Gute Fahrt!";
                modHint.ForeColor = bad == 0 ? Theme.Muted : Theme.Amber;
                tabButtons["Mods"].Text = bad > 0 ? "Benötigte Mods (" + bad + ")" : "Benötigte Mods";
                LayoutTabs();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // ---------- Updates ----------
        void ApplyUpdate()
        {
            var u = Http.Obj(sync, "update");
            var k = Http.Obj(sync, "updateKey");
            // Without a usable offer the pending update is cleared and the banner is hidden,
            // unless a download is in progress.
            if (u == null || k == null || !Updater.IsNewer(Http.Str(u, "version"))) { pendingUpdate = null; if (!updating) HideBanner(); return; }
            string fp = Http.Str(k, "n") + "." + Http.Str(k, "e");
            if (cfg.PinnedUpdateKey.Length == 0) { cfg.PinnedUpdateKey = fp; cfg.Save(); }
            if (cfg.PinnedUpdateKey != fp)
            {
                pendingUpdate = null;
                ShowBanner("Der Update-Schlüssel des Servers hat sich geändert – automatische Updates sind gesperrt. Bitte die neue Version von www.sl-wide.de laden.", false, Color.FromArgb(70, 30, 30));
                return;
            }
            pendingUpdate = new UpdateInfo
            {
                Version = Http.Str(u, "version"),
                Notes = Http.Str(u, "notes") ?? string.Empty,
                Size = (long)(Http.Num(u, "size") ?? 0),
                Sha256 = Http.Str(u, "sha256"),
                Signature = Http.Str(u, "signature"),
                KeyN = Http.Str(k, "n"), KeyE = Http.Str(k, "e"),
                Url = Http.Str(u, "url")
            };
            if (!updating) ShowBanner("Version " + pendingUpdate.Version + " ist da" + (pendingUpdate.Notes.Length > 0 ? ": " + pendingUpdate.Notes : "."), true);
            // Automatic install is skipped while driving. Because ApplyUpdate runs on every sync,
            // it is tried again about a minute later.
            if (cfg.AutoUpdate && !driving) StartUpdate(false);
        }

        /// <summary>
        /// Downloads and stages the pending update on a worker, using a captured copy of the offer.
        /// On failure it restores the button and shows a red banner. On success it starts the
        /// staged program, marked as updated and also minimized if the window is hidden, then
        /// exits; the program exits even if that start failed, after a message.
        /// </summary>
        async void StartUpdate(bool interactive)
        {
            if (updating || pendingUpdate == null) return;
            // Interactive updates while driving need an explicit Yes. Automatic ones never reach
            // this point while driving.
            if (driving && interactive && MessageBox.Show(this, "Du fährst gerade. Trotzdem jetzt aktualisieren? Das Programm startet dafür kurz neu.", "Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            updating = true; bannerBtn.Enabled = false;
            ShowBanner("Lade Version " + pendingUpdate.Version + " und prüfe die Unterschrift …", true);
            var info = pendingUpdate;
            string staged = null; string error = null;
            try { staged = await Task.Run(() => Updater.DownloadAndStage(cfg.ServerUrl, info)); } catch (Exception ex) { error = ex.Message; }
            if (staged == null) { updating = false; bannerBtn.Enabled = true; ShowBanner("Update fehlgeschlagen: " + error, true, Color.FromArgb(70, 30, 30)); if (interactive) MessageBox.Show(this, error, "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try { Process.Start(new ProcessStartInfo(staged, "--updated" + (Visible ? string.Empty : " --minimized")) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, "Neustart fehlgeschlagen: " + ex.Message + "\nBitte das Programm selbst neu starten.", "Update"); }
            tray.Visible = false;
            Application.Exit();
        }

        // ---------- Discord-Status ----------
        void UpdateDiscord()
        {
            lastDiscord = DateTime.Now;
            string id = Http.Str(sync, "discordClientId");
            if (!cfg.DiscordStatus || string.IsNullOrEmpty(id) || discordBusy) return;

            JobInfo j = tracker.Job;
            string details, state;
            // Without live telemetry the status names only the server. With it, the status names
            // the job or the truck, and the speed or pause state.
            if (last == null) { details = "Auf " + serverName + " unterwegs"; state = "Gerade nicht im Truck"; }
            else
            {
                details = j != null ? Or(j.Cargo, "Fracht") + " → " + Or(j.To, "–") : "Freie Fahrt" + (last.Truck.Length > 0 ? " im " + last.Truck : string.Empty);
                state = last.Paused ? "Pause · " + serverName
                                    : Math.Round(last.SpeedKmh) + " km/h" + (convoyInfo != null ? " · im Konvoi" : string.Empty) + " · " + serverName;
            }
            discordBusy = true;
            // The map URL and start time are copied to locals before the worker starts, so the
            // background call does not read form fields.
            string map = MapUrl;
            long since = connectedSince;
            Task.Run(() => { try { discord.Set(id, details, state, since, map); } finally { discordBusy = false; } });
        }

        // Tooltip des Tray-Symbols (höchstens 63 Zeichen)
        void UpdateTray()
        {
            string speed = !connected ? "nicht verbunden" : (last != null ? Math.Round(last.SpeedKmh) + " km/h" : "verbunden");
            // For example, "SL-Wide Telemetrie – 82 km/h (3 wartend)". Anything beyond 63
            // characters is cut off.
            string text = "SL-Wide Telemetrie – " + speed + (queue.Count > 0 ? " (" + queue.Count + " wartend)" : string.Empty);
            tray.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        // ---------- Plugin-Installation ----------
        async void InstallPlugin()
        {
            if (gameDir == null) return;
            if (Game.IsRunning())
            {
                MessageBox.Show(this, "Bitte ETS2 zuerst beenden. Das Plugin wird beim Spielstart geladen.", "Plugin installieren", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            rowPlugin.Action.Enabled = false; rowPlugin.Set(Light.Warn, "Installiere …");
            // A unique temporary folder per attempt keeps repeated installs from clashing.
            string temp = Path.Combine(Path.GetTempPath(), "ixrano-plugin-" + Guid.NewGuid().ToString("N"));
            string source = null; string error = null;
            try { source = PluginInstaller.ExtractEmbedded(temp); }
            catch (Exception ex) { error = ex.Message; }
            if (source == null)
            {
                try { source = await Task.Run(() => PluginInstaller.Download(temp)); }
                catch (Exception ex) { error = ex.Message; }
            }

            if (source == null)
            {
                var choice = MessageBox.Show(this, "Das Plugin konnte nicht bereitgestellt werden:\n" + error +
                    "\n\nDu kannst „scs-telemetry.dll“ (64 Bit) selbst herunterladen und hier auswählen.\nDownload-Seite jetzt öffnen?",
                    "Plugin installieren", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                if (choice == DialogResult.Yes) Open("https://github.com/RenCloud/scs-sdk-plugin/releases");
                // Yes opens the download page and then the file picker, No opens only the picker,
                // and Cancel ends without a file.
                if (choice != DialogResult.Cancel)
                {
                    using (var dlg = new OpenFileDialog { Title = "scs-telemetry.dll auswählen", Filter = "Plugin (*.dll)|*.dll" })
                        if (dlg.ShowDialog(this) == DialogResult.OK) source = dlg.FileName;
                }
            }

            if (source != null)
            {
                string target = Path.Combine(Game.PluginDir(gameDir), "scs-telemetry.dll");
                if (!PluginInstaller.IsX64Dll(source))
                {
                    MessageBox.Show(this, "Diese Datei ist kein 64-Bit-Plugin und würde von ETS2 nicht geladen.", "Plugin installieren", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    try
                    {
                        PluginInstaller.Install(source, gameDir);
                        // A copy that reports success but leaves no file is treated as a failure.
                        if (!File.Exists(target)) throw new Exception("Die Datei ist nach dem Kopieren nicht im Plugin-Ordner – blockiert ein Virenscanner?");
                        MessageBox.Show(this, "Plugin installiert nach:\n" + target +
                            "\n\nJetzt ETS2 starten. Beim Start erscheint ein Hinweis zum „Advanced SDK“ bzw. zu Telemetrie-Plugins – einfach mit OK bestätigen.",
                            "Plugin installieren", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        // Windows- oder Virenschutz blockt
                        var fix = MessageBox.Show(this, "Installation fehlgeschlagen:\n" + ex.Message +
                            "\n\nAlternative: Die Datei selbst in diesen Ordner kopieren:\n" + Game.PluginDir(gameDir) +
                            "\n\nSoll ich den Plugin-Ordner und die Datei im Explorer öffnen?",
                            "Plugin installieren", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                        if (fix == DialogResult.Yes) ShowManualInstall(source);
                        source = null;   // nicht als „erledigt“ zählen
                    }
                }
            }

            // After a failed install source is null, so the temporary folder is kept;
            // ShowManualInstall has just pointed the explorer at the file inside it.
            try { if (source != null && Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
            rowPlugin.Action.Enabled = true;
            OnTick();
        }

        /// <summary>
        /// Creates the plugin folder if possible and opens it, or the game's bin folder when
        /// creation failed. A second explorer window selects the DLL, so the user can copy it
        /// across.
        /// </summary>
        void ShowManualInstall(string dll)
        {
            try { Directory.CreateDirectory(Game.PluginDir(gameDir)); } catch { }
            try { Process.Start("explorer.exe", "\"" + (Directory.Exists(Game.PluginDir(gameDir)) ? Game.PluginDir(gameDir) : Path.Combine(gameDir, "bin", "win_x64")) + "\""); } catch { }
            try { Process.Start("explorer.exe", "/select,\"" + dll + "\""); } catch { }
        }

        /// <summary>
        /// The folder is accepted only if it contains the game's executable. It is saved, the mod
        /// check is forced to run again, and a tick refreshes the rows.
        /// </summary>
        void ChooseGameDir()
        {
            using (var dlg = new FolderBrowserDialog { Description = "Ordner von Euro Truck Simulator 2 auswählen (enthält „bin“)" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (!Game.IsGameDir(dlg.SelectedPath))
                {
                    MessageBox.Show(this, "In diesem Ordner wurde ETS2 nicht gefunden (bin\\win_x64\\eurotrucks2.exe fehlt).", "ETS2-Ordner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                cfg.GamePath = dlg.SelectedPath; cfg.Save();
                gameDir = dlg.SelectedPath;
                lastModCheck = DateTime.MinValue;   // Mods einmal neu prüfen
                OnTick();
            }
        }

        /// <summary>
        /// Only an absolute, well-formed address is saved; any other input is ignored without a
        /// message. A change disconnects an active session, because its session belongs to the old
        /// server, and then re-syncs.
        /// </summary>
        void EditServerUrl()
        {
            var dlg = new Form { Text = "Server-Adresse", ClientSize = new Size(420, 130), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, BackColor = Theme.Bg, ForeColor = Theme.Text, Font = Theme.F(9.75f), AutoScaleMode = AutoScaleMode.Dpi, AutoScaleDimensions = new SizeF(96, 96) };
            dlg.Controls.Add(UI.Caption("Adresse der Live-Karte (nur ändern, wenn der Admin es sagt)", 14, 12));
            var tb = new TextBox { Text = cfg.ServerUrl, Location = new Point(14, 36), Width = 392, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Panel2, ForeColor = Theme.Text };
            var ok = new Button { Text = "Speichern", Location = new Point(206, 80), Size = new Size(96, 32), DialogResult = DialogResult.OK };
            var def = new Button { Text = "Standard", Location = new Point(310, 80), Size = new Size(96, 32) };
            UI.StyleButton(ok, true); ok.Font = Theme.F(9.5f, FontStyle.Bold); UI.StyleButton(def, false);
            // The default address is taken from a new Settings instance.
            def.Click += delegate { tb.Text = new Settings().ServerUrl; };
            dlg.Controls.AddRange(new Control[] { tb, ok, def });
            dlg.AcceptButton = ok;
            // The dialog is disposed once it has closed, whatever the result.
            using (dlg)
            if (dlg.ShowDialog(this) == DialogResult.OK && Uri.IsWellFormedUriString(tb.Text.Trim(), UriKind.Absolute))
            {
                cfg.ServerUrl = tb.Text.Trim();
                cfg.Save();
                if (connected) Disconnect("Adresse geändert – bitte neu verbinden.");
                Sync();
            }
        }

        /// <summary>
        /// Static description of what is sent. It should be kept in line with the fields posted by
        /// SendPosition and by queued tracker events.
        /// </summary>
        void ShowPrivacy()
        {
            MessageBox.Show(this,
                "Solange du verbunden bist, sendet das Programm an die SL-Wide Live-Karte:\n\n" +
                "• deinen Namen, Position, Fahrtrichtung, Tempo und Tempolimit\n" +
                "• Truck, Fracht, Ziel und Navi-Restweg\n\n" +
                "Mit „Fahrten & Statistik speichern“ zusätzlich:\n" +
                "• abgelieferte und abgebrochene Aufträge (Fahrtenbuch, Rangliste, Abzeichen)\n" +
                "• Strafen, Maut, Fähren, Züge und Tankstopps (Ereignis-Feed)\n" +
                "• deine Spur der letzten 30 Minuten und anonyme Werte für die Heatmap\n\n" +
                "Schaltest du das Speichern aus, erscheinst du nur live auf der Karte.\n" +
                "Auf der Karte bist du nur sichtbar, solange du auf dem Server eingeloggt bist.\n\n" +
                "Fragen oder Löschwunsch: an die Admins von www.sl-wide.de.",
                "Datenschutz", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
