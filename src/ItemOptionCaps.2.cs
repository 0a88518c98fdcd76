using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Update
{
    /// <summary>
    /// Per-item advanced-option "can this roll?" table, downloaded from the launcher API.
    /// When a code is absent the caller falls back to its own logic.
    /// </summary>
    internal static class ItemOptionCaps
    {
        private const string Url = "https://alnovio.com/api/launcher/item_caps.json";
        private static readonly object _lock = new object();

        internal sealed class Entry
        {
            // Exc[bit] = the exc-name string this item can roll, or null.
            public string[] Exc = new string[6];
            public bool Skill, Luck, Option, Vip;
            public bool HasExc { get { foreach (string e in Exc) if (e != null) return true; return false; } }
        }

        private static Dictionary<int, Entry> _map;
        private static Task _loading;

        /// <summary>Starts a background load unless already loaded or loading. Never blocks.</summary>
        public static void Preload()
        {
            lock (_lock)
            {
                // An existing map or a running load both suppress a new start.
                if (_map != null || _loading != null) return;
                _loading = Task.Run(() => Load());
            }
        }

        /// <summary>null when not loaded / on failure / item absent → caller keeps old behavior.</summary>
        public static Entry Get(int code)
        {
            Preload();
            Task t; lock (_lock) { t = _loading; }
            // Waits at most five seconds; after a timeout or a failed load the lookup below
            // returns null.
            if (_map == null && t != null) { try { t.Wait(5000); } catch { } }
            Entry e; return (_map != null && _map.TryGetValue(code, out e)) ? e : null;
        }

        /// <summary>Six exc dropdown labels for an item: allowed names + "-" for every
        /// blocked bit. The fallback when the item is not in the table.</summary>
        public static string[] ExcLabels(int code, string[] fallback)
        {
            Entry e = Get(code);
            if (e == null) return fallback;
            string[] o = new string[6];
            for (int b = 0; b < 6; b++) o[b] = e.Exc[b] ?? "-";
            return o;
        }

        public static bool ExcBitAllowed(int code, int bit)
        {
            Entry e = Get(code);
            // For a known item, bit must be in 0 to 5 or the array index throws.
            return e == null || e.Exc[bit] != null;   // unknown item → allow
        }

        private static void Load()
        {
            try
            {
                // The query value changes once per hour, so any cache between here and the service
                // can reuse a response for up to an hour.
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(Url + "?v=" + (DateTime.UtcNow.Ticks / (TimeSpan.TicksPerMinute * 60)));
                rq.Timeout = 15000;
                rq.UserAgent = "AlnoVioLauncher";
                string json; using (HttpWebResponse rs = (HttpWebResponse)rq.GetResponse())
                using (StreamReader sr = new StreamReader(rs.GetResponseStream(), Encoding.UTF8)) json = sr.ReadToEnd();
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> root = ser.Deserialize<Dictionary<string, object>>(json);
                Dictionary<string, object> items = root["items"] as Dictionary<string, object>;
                Dictionary<int, Entry> m = new Dictionary<int, Entry>();
                if (items != null)
                    foreach (KeyValuePair<string, object> kv in items)
                    {
                        string[] k = kv.Key.Split(',');
                        int type, ix;
                        // Keys not shaped as two integers joined by a comma are skipped.
                        if (k.Length != 2 || !int.TryParse(k[0], out type) || !int.TryParse(k[1], out ix)) continue;
                        Dictionary<string, object> o = kv.Value as Dictionary<string, object>;
                        if (o == null) continue;
                        Entry en = new Entry { Skill = Bool(o, "s"), Luck = Bool(o, "l"), Option = Bool(o, "o"), Vip = Bool(o, "vip") };
                        System.Collections.IList e = o.ContainsKey("e") ? o["e"] as System.Collections.IList : null;
                        // A shorter list leaves the remaining bits null, which means blocked, and
                        // non-string elements are also treated as blocked.
                        if (e != null) for (int b = 0; b < 6 && b < e.Count; b++) en.Exc[b] = e[b] as string;
                        // The key packs type and index as type * 512 + ix, so type 3, index 10
                        // gives 1546; keys stay distinct only while ix is below 512.
                        m[type * (1 << 9) + ix] = en;
                    }
                // The map is published only after it is fully built, so readers never see a
                // half-filled table.
                _map = m;
            }
            catch { /* degraded: Get() returns null, callers keep old behavior */ }
            finally { lock (_lock) { _loading = null; } }
        }

        /// <summary>
        /// Only a JSON true counts; a missing key or a value of any other type gives false.
        /// </summary>
        private static bool Bool(Dictionary<string, object> o, string k) { object v; return o.TryGetValue(k, out v) && v is bool && (bool)v; }
    }
}
