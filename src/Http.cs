/*
 * Wraps HttpWebRequest and WebClient for JSON calls and downloads, and adds lookup helpers for the
 * Dictionary trees that JavaScriptSerializer produces. Request turns transport errors into a
 * result with Status 0 and Retry set, and it still reads the bodies of error answers. GetString
 * and Download let their exceptions through. Str, Num, Bool, Obj and Arr all go through Get, so a
 * null dictionary or a missing key yields null or an empty list rather than an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace IxraNo
{
    /// <summary>JSON over HTTP for the live-map API, and safe readers for its answers.</summary>
    public static class Http
    {
        /// <summary>
        /// Sent as User-Agent by both Request and Client, so every call carries the running
        /// version.
        /// </summary>
        static string Agent { get { return "SL-Wide Telemetrie/" + Program.Version; } }

        /// <summary>Never throws: without an answer Status is 0 and Error says why.</summary>
        public static HttpResult Request(string method, string url, Dictionary<string, object> body, Dictionary<string, string> headers, int timeoutMs)
        {
            var res = new HttpResult();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                // Timeout limits getting the response and ReadWriteTimeout limits each stream read
                // or write; both get the same value.
                req.Method = method; req.Timeout = req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = Agent; req.Accept = "application/json";
                if (headers != null) foreach (var h in headers) req.Headers[h.Key] = h.Value;
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                    req.ContentType = "application/json; charset=utf-8";
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                HttpWebResponse resp;
                // A non-success status makes GetResponse throw a WebException. When that exception
                // carries a response, the response is read like a success, so its status and body
                // reach the caller.
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex) when (ex.Response is HttpWebResponse) { resp = (HttpWebResponse)ex.Response; }
                using (resp)
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    res.Status = (int)resp.StatusCode;
                    res.Host = resp.ResponseUri.Host;
                    res.Raw = r.ReadToEnd();
                }
                // error answers (403, 426 …) carry their reason as JSON too
                try { res.Json = new JavaScriptSerializer().DeserializeObject(res.Raw) as Dictionary<string, object>; } catch { }
                // A JSON "error" field wins over the generic text. For example, a 403 with
                // {"error":"x"} gives "x", a 500 with an HTML body gives "HTTP 500", and a 200
                // without the field gives null.
                res.Error = Str(res.Json, "error") ?? (res.Status == 200 ? null : "HTTP " + res.Status);
            }
            catch (Exception ex)
            {
                // Retry is set only here, where no answer arrived at all (a timeout, DNS failure
                // or refused connection); HTTP error answers are not marked for retry by this
                // method.
                res.Status = 0; res.Retry = true; res.Error = ex.Message;
            }
            return res;
        }

        /// <summary>Throws on any failure.</summary>
        public static string GetString(string url)
        {
            using (var wc = Client()) return wc.DownloadString(url);
        }

        /// <summary>Throws on any failure.</summary>
        public static void Download(string url, string path)
        {
            using (var wc = Client()) wc.DownloadFile(url, path);
        }

        static WebClient Client()
        {
            var wc = new WebClient { Encoding = Encoding.UTF8 };
            wc.Headers[HttpRequestHeader.UserAgent] = Agent;
            return wc;
        }

        static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object v = Get(d, key);
            // Non-string values are formatted with the invariant culture, so the JSON number 1.5
            // gives "1.5" even on a German system.
            return v == null ? null : v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static double? Num(Dictionary<string, object> d, string key)
        {
            object v = Get(d, key); double n;
            // Numbers sent as strings are parsed too: "12.5" gives 12.5, and "abc" gives null.
            if (v is string) return double.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out n) ? n : (double?)null;
            // A bool is IConvertible and would become 1 or 0, so it is excluded here. Nested
            // objects and arrays are not IConvertible, so they also give null.
            if (v == null || v is bool || !(v is IConvertible)) return null;
            return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        public static bool? Bool(Dictionary<string, object> d, string key)
        {
            object v = Get(d, key);
            return v is bool ? (bool)v : (bool?)null;
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            return Get(d, key) as Dictionary<string, object>;
        }

        /// <summary>The objects of a JSON array; empty when the key is missing.</summary>
        public static List<Dictionary<string, object>> Arr(Dictionary<string, object> d, string key)
        {
            var a = Get(d, key) as IEnumerable;
            // A string is an IEnumerable of chars, so it is ruled out explicitly. Elements that
            // are not objects, such as plain numbers, are dropped by OfType.
            return a == null || a is string ? new List<Dictionary<string, object>>() : a.OfType<Dictionary<string, object>>().ToList();
        }
    }
}
