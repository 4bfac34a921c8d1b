/*
 * Reads and writes one value under the current user's Run registry key. That value starts this
 * executable with --minimized at sign-in. The getter reports any read failure as off, and the
 * setter logs failures instead of throwing.
 */
using System;
using Microsoft.Win32;

namespace IxraNo
{
    /// <summary>Start with Windows: this program with --minimized in the user's Run key.</summary>
    public static class Autostart
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", Entry = "SL-Wide Telemetrie";

        public static bool Enabled
        {
            get
            {
                try { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue(Entry) != null; }
                catch { return false; }
            }
            set
            {
                try
                {
                    using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                    {
                        // The path is quoted so that a folder containing spaces still parses as a
                        // single program.
                        if (value) k.SetValue(Entry, "\"" + System.Windows.Forms.Application.ExecutablePath + "\" --minimized");
                        else k.DeleteValue(Entry, false);
                    }
                }
                catch (Exception ex) { Log.Write("Autostart nicht geändert: " + ex.Message); }
            }
        }
    }
}
