/*
 * Compares offered versions with the running one and installs an update by swapping files.
 * DownloadAndStage fetches the file next to the executable. It rejects the file unless the size
 * (when given), the SHA-256 hash and an RSA signature over the bytes all match the offer. It then
 * renames the running executable to .old and moves the new file into its place. Cleanup deletes
 * that .old file on a later start.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace IxraNo
{
    /// <summary>An update offer from client.php with the server's signing key.</summary>
    public class UpdateInfo
    {
        public string Version, Notes, Sha256, Signature, KeyN, KeyE, Url;
        public long Size;
    }

    /// <summary>Downloads, verifies and stages updates of this program.</summary>
    public static class Updater
    {
        /// <summary>
        /// The loaded assembly's own file, so .old and .neu end up in the program's folder.
        /// </summary>
        static string Exe { get { return typeof(Updater).Assembly.Location; } }
        static string Old { get { return Exe + ".old"; } }

        public static bool IsNewer(string version)
        {
            Version v;
            // Both sides are parsed as System.Version, so 1.10 counts as newer than 1.9. A null or
            // unparsable offer is never newer.
            return version != null && System.Version.TryParse(version, out v) && v > new Version(Program.Version);
        }

        /// <summary>Returns the path of the new program; throws with a German message on any failure.</summary>
        public static string DownloadAndStage(string serverUrl, UpdateInfo info)
        {
            // A relative info.Url resolves against the server URL. The added slash keeps its last
            // segment, so a server path ending in /api plus dl/x.exe gives /api/dl/x.exe instead
            // of replacing api.
            string url = new Uri(new Uri(serverUrl.TrimEnd('/') + "/"), info.Url).ToString();
            string tmp = Exe + ".neu";
            try
            {
                try { Http.Download(url, tmp); }
                catch (Exception ex) { throw new Exception("Download fehlgeschlagen: " + ex.Message); }
                byte[] data = File.ReadAllBytes(tmp);
                if (info.Size > 0 && data.Length != info.Size) throw new Exception("Die Update-Datei hat die falsche Größe (" + data.Length + " statt " + info.Size + " Bytes).");
                string hash;
                // The hash becomes uppercase hex without dashes and is compared case-insensitively
                // with the offered hash.
                using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty);
                if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("Die Prüfsumme des Updates stimmt nicht.");
                bool signed = false;
                try
                {
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(info.KeyN), Exponent = Convert.FromBase64String(info.KeyE) });
                        // A PKCS#1 v1.5 signature over the SHA-256 of the whole file, checked with
                        // the modulus and exponent from info. Any Base64 or crypto error leaves
                        // signed false.
                        signed = rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(info.Signature));
                    }
                }
                catch { }
                if (!signed) throw new Exception("Die Unterschrift des Updates ist ungültig.");

                // the running file moves aside (allowed while it runs); the new one takes its place
                if (File.Exists(Old)) File.Delete(Old);
                // The running file must be renamed first so that the new file can take its name.
                File.Move(Exe, Old);
                File.Move(tmp, Exe);
                Log.Write("Update " + info.Version + " bereitgestellt");
                return Exe;
            }
            finally
            {
                // Runs on every path. After a successful move tmp no longer exists, so this only
                // removes a rejected or unfinished download.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>Removes what the previous version left behind (after --updated).</summary>
        public static void Cleanup()
        {
            try { if (File.Exists(Old)) File.Delete(Old); } catch (Exception ex) { Log.Write("Aufräumen nach Update: " + ex.Message); }
        }
    }
}
