/*
 * Keeps the client's user settings as public fields and stores them as UTF-8 JSON in settings.json
 * under Dir. Load rebuilds an instance from that file and Save writes the current one back. Any
 * read or write failure is swallowed, so callers always get a usable object and never see an
 * error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace IxraNo
{
    public class Settings
    {
        public string Name = "";
        public string SessionId = "";
        public string ServerUrl = "https://ets2.telemetry-server.example/public";
        public string GamePath = "";
        public bool AutoConnect = true;
        public bool MinimizeToTray = true;
        public bool AutoUpdate = true;
        public bool DiscordStatus = true;
        public bool StoreTrips = true;
        public string PinnedUpdateKey = "";
        public List<string> SeenAnnouncements = new List<string>();
        public List<string> RemindedEvents = new List<string>();
        public List<string> SeenNotices = new List<string>();
        public string ClientToken = "";
        public int IntervalSeconds = 2;

        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SL-Wide Telemetrie"); }
        }

        private static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }

        /// <summary>
        /// Falls back to a fresh default instance when the file is missing, cannot be parsed, or
        /// deserializes to null. Keys missing from the file keep their field initializer values.
        /// </summary>
        public static Settings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    Settings s = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FilePath, Encoding.UTF8));
                    if (s != null)
                    {
                        // A blank ServerUrl is replaced with the default from a new instance, so
                        // the client always has an address to connect to.
                        if (string.IsNullOrWhiteSpace(s.ServerUrl)) { s.ServerUrl = new Settings().ServerUrl; }
                        return s;
                    }
                }
            }
            catch { }
            return new Settings();
        }

        public void Save()
        {
            try
            {
                // WriteAllText needs the folder to exist, so it is created first. A failed save
                // leaves the previous file untouched and is not reported.
                Directory.CreateDirectory(Dir);
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
            }
            catch { }
        }
    }
}
