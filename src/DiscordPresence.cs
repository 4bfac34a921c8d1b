using System;
using System.Text;
using System.Threading;
using DiscordRPC;

namespace IxraNo
{
    /// <summary>Discord status (Rich Presence) over the local Discord IPC; quiet when Discord is not running.</summary>
    public sealed class DiscordPresence : IDisposable
    {
        readonly object gate = new object();
        DiscordRpcClient client;
        string clientId;
        bool shown;
        DateTime clearedAt = DateTime.MinValue;

        /// <summary>Shows details, state, the start time (Unix seconds) and a "Live-Karte" button.</summary>
        public void Set(string id, string details, string state, long sinceUnix, string mapUrl)
        {
            lock (gate)
            {
                try
                {
                    // A new client ID needs a new connection. The library connects (and reconnects)
                    // in its own thread, so this returns at once even without Discord.
                    if (client == null || clientId != id)
                    {
                        End();
                        client = new DiscordRpcClient(id);
                        clientId = id;
                        client.Initialize();
                    }
                    RichPresence p = new RichPresence { Details = Cut(details), State = Cut(state) };
                    if (sinceUnix > 0) p.Timestamps = new Timestamps(DateTimeOffset.FromUnixTimeSeconds(sinceUnix).UtcDateTime);
                    if (!string.IsNullOrEmpty(mapUrl)) p.Buttons = new[] { new Button { Label = "Live-Karte", Url = mapUrl } };
                    client.SetPresence(p);
                    shown = true;
                }
                catch { }
            }
        }

        /// <summary>Removes the status; nothing happens before the first Set.</summary>
        public void Clear()
        {
            lock (gate)
            {
                try
                {
                    if (client == null || !shown) return;
                    client.ClearPresence();
                    shown = false;
                    clearedAt = DateTime.UtcNow;
                }
                catch { }
            }
        }

        public void Dispose()
        {
            lock (gate) End();
        }

        // Disposing drops commands not sent yet, and the library sends only on its 1 s poll; so
        // while Discord is connected (a user is known), a clear gets that long to go out first.
        void End()
        {
            Clear();
            try
            {
                int left = 1200 - (int)Math.Min(1200, (DateTime.UtcNow - clearedAt).TotalMilliseconds);
                if (client != null && client.CurrentUser != null && left > 0) Thread.Sleep(left);
                if (client != null) client.Dispose();
            }
            catch { }
            client = null;
            clientId = null;
            shown = false;
        }

        // Discord takes at most 128 UTF-8 bytes per text; the library throws above that.
        static string Cut(string s)
        {
            while (s != null && Encoding.UTF8.GetByteCount(s) > 128) s = s.Substring(0, s.Length - 1);
            return s;
        }
    }
}
