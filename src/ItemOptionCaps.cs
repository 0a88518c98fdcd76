/*
 * Answers, for each item code, which extra mods it may carry, by fetching one capability list from
 * the game server. Preload starts a single background Load, and the _loading task acts as a latch
 * so that only one fetch runs at a time. Get waits a bounded time for that fetch and then reads
 * _map, and every public query is built on Get or _map. When the fetch fails or times out, each
 * query falls back to built-in defaults or to "no restriction". A finished Load swaps in a whole
 * new dictionary, so readers never see one that is only half built.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Update
{
    /// <summary>
    /// Server-supplied per-item mod limits: which mod slots an item supports. Fetched once in the
    /// background, each query waits at most a few seconds, and any failure falls back to no metadata.
    /// </summary>
    internal static class ItemOptionCaps
    {
        // The glyph block: codes in this range get per-level kind labels and names.
        private const int GlyphFirst = 7469;
        /// <summary>
        /// The glyph range is inclusive and holds 20 codes, so glyph index 1 is GlyphFirst and
        /// index 20 is GlyphLast.
        /// </summary>
        private const int GlyphLast  = 7488;
        private static readonly string Url = LauncherApi.BaseUrl + "item_caps.json";

        public static bool IsGlyph(int code) { return code >= GlyphFirst && code <= GlyphLast; }

        /// <summary>The kind label per level for a glyph code: the server's, else the built-in defaults.
        /// Null outside the glyph range.</summary>
        public static string[] LevelKinds(int code)
        {
            if (!IsGlyph(code)) return null;
            Entry e = Get(code);
            // An empty server list counts as not sent, so the eight built-in kinds are used
            // instead.
            return (e != null && e.LevelKinds != null && e.LevelKinds.Length > 0) ? e.LevelKinds : GlyphKindsDefault;
        }

        /// <summary>The label for <paramref name="level"/> ("4 - Aegis"), or "+4" when no kind is known
        /// for it.</summary>
        public static string LevelLabel(int code, int level)
        {
            string[] kinds = LevelKinds(code);
            // With the default kinds, level 5 gives "5 - Aegis". Level 9 is past the eight
            // defaults, so it gives "+9".
            return (kinds != null && level >= 0 && level < kinds.Length) ? level + " - " + kinds[level] : "+" + level;
        }

        /// <summary>The tooltip that names every level ("0 = …"), one per line, or null when none are known.</summary>
        public static string LevelKindsTip(int code)
        {
            string[] kinds = LevelKinds(code);
            if (kinds == null) return null;
            StringBuilder sb = new StringBuilder();
            // The newline goes only between entries, so three kinds give "0 = Fury\n1 = Arcana\n2
            // = Bulwark" with no trailing newline.
            for (int i = 0; i < kinds.Length; i++)
                sb.Append(i).Append(" = ").Append(kinds[i]).Append(i + 1 < kinds.Length ? "\n" : "");
            return sb.ToString();
        }

        /// <summary>The level's own name for a glyph, else the plain name with a " +level" suffix.</summary>
        public static string NameWithLevel(int code, string name, int level)
        {
            // LevelName is never null for a glyph code, so the numeral suffix only applies to
            // other items. For example, ("Sword", 3) gives "Sword +3" and level 0 gives just
            // "Sword".
            string n = LevelName(code, level);
            if (n == null)
            {
                // Numeral after the name: "Item +1".
                n = name + (level > 0 ? " +" + level : "");
            }
            return n;
        }

        /// <summary>The level's own name wherever the server carries one, else the default kind label
        /// followed by " Glyph Lv." and the glyph's index. Null outside glyph.</summary>
        public static string LevelName(int code, int level)
        {
            if (!IsGlyph(code)) return null;
            // This reads _map directly instead of calling Get, so it never waits for the fetch.
            // While the fetch is still loading, the built-in name is returned.
            Preload();
            Entry e = null;
            if (_map != null) _map.TryGetValue(code, out e);
            if (e != null && e.LevelNames != null && level >= 0 && level < e.LevelNames.Length
                    && !string.IsNullOrEmpty(e.LevelNames[level]))
                return e.LevelNames[level];
            // Without a server name, code 7470 at level 5 gives "Aegis Glyph Lv.2". Level 8 or
            // above gives "Glyph Glyph Lv.2".
            return (level >= 0 && level < GlyphKindsDefault.Length ? GlyphKindsDefault[level] : "Glyph")
                 + " Glyph Lv." + (code - GlyphFirst + 1);
        }

        /// <summary>Whether Harmony Option is allowed for this item: categories 0..11, except two codes.</summary>
        public static bool HarmonyAllowed(int code)
        {
            // The category is code / 512, matching the key built in Load. So 6143 (category 11)
            // passes, and 6144 (category 12) fails.
            return code >= 0 && code / 512 <= 11 && code != 2055 && code != 2063;
        }

        /// <summary>Server-supplied per-item set/custom labels. Null when missing for this item.</summary>
        public static string[] SetNames(int code)
        {
            Entry e = Get(code);
            return e == null ? null : e.Set;
        }

        /// <summary>Kick the background fetch unless it is already loaded or loading. Safe to call anytime.</summary>
        public static void Preload()
        {
            lock (_lock)
            {
                if (_map != null || _loading != null) return;
                // The fetch runs on the thread pool, so Preload returns at once. The check and the
                // assignment sit in one lock, so two callers cannot both start a Load.
                _loading = Task.Run(() => Load());
            }
        }

        internal sealed class Entry
        {
            /// <summary>
            /// Each flag is true only when the server sent a JSON true.
            /// </summary>
            public bool Skill, Luck, Option, Vip;
            /// <summary>
            /// This is 0 when the server sent no "st" value.
            /// </summary>
            public int MaxStack;
            public string[] Set;
            public string[] LevelKinds;          // kind label per level, null when not sent
            public string[] LevelNames;          // server name per level, null when not sent
            public string[] Exc = new string[6]; // server Exc labels, null = not offered
            public bool HasExc
            {
                // True when at least one of the six Exc slots has a server label.
                get { foreach (string s in Exc) if (s != null) return true; return false; }
            }
        }

        /// <summary>Built-in kind label per glyph level, used when the server sends none.</summary>
        private static readonly string[] GlyphKindsDefault = {
            "Fury", "Arcana", "Bulwark", "Vitality", "Spirit", "Aegis", "Vigor", "Hunter"
        };

        private static Dictionary<int, Entry> _map;
        private static Task _loading;
        private static readonly object _lock = new object();

        /// <summary>The server's six Exc labels ("-" where not offered), or <paramref name="fallback"/>
        /// when the item has no entry.</summary>
        public static string[] ExcLabels(int code, string[] fallback)
        {
            Entry e = Get(code);
            if (e == null) return fallback;
            // A fresh array is returned, so callers may change it without touching the cached
            // Entry.
            string[] o = new string[6];
            for (int i = 0; i < 6; i++)
                o[i] = e.Exc[i] ?? "-";
            return o;
        }

        /// <summary>False when the loaded entry does not offer this Exc bit; true when there is no entry.</summary>
        public static bool ExcBitAllowed(int code, int bit)
        {
            Entry e = Get(code);
            // With no entry, every bit is allowed, so a failed or slow fetch never blocks an Exc
            // choice.
            return e == null || e.Exc[bit] != null;
        }

        public static Entry Get(int code)
        {
            // Calling Preload here means the first lookup also starts the fetch.
            Preload();

            // Bound the wait: a timeout simply falls back to no metadata. The task is copied under the
            // lock so the wait itself happens outside the _lock scope.
            Task loading;
            lock (_lock) { loading = _loading; }
            // Once _map is set there is no wait at all. Before that, each lookup waits up to five
            // seconds.
            if (_map == null && loading != null)
            {
                // Exceptions from the wait are swallowed, so a lookup always falls through to the
                // _map check.
                try { loading.Wait(5000); } catch { }
            }
            Entry e;
            return (_map != null && _map.TryGetValue(code, out e)) ? e : null;
        }

        private static void Load()
        {
            try
            {
                // Cache-break that changes every hour.
                HttpWebRequest hr = (HttpWebRequest)WebRequest.Create(
                    Url + "?v=" + (DateTime.UtcNow.Ticks / TimeSpan.TicksPerHour));
                // The request itself may take up to 15 seconds, longer than a lookup waits. A slow
                // reply can still fill _map for later lookups.
                hr.Timeout = 15000; hr.UserAgent = "AlnoVioLauncher";
                string json;
                using (HttpWebResponse r = (HttpWebResponse)hr.GetResponse())
                using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                    json = sr.ReadToEnd();
                Dictionary<string, object> root =
                    new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(json);
                // If "items" is missing, the indexer throws and the catch keeps the previous map.
                // If "items" is not an object, an empty map is stored.
                Dictionary<string, object> items = root["items"] as Dictionary<string, object>;
                Dictionary<int, Entry> map = new Dictionary<int, Entry>();
                if (items != null)
                foreach (var kv in items)                      // "category,index" → capability entry
                {
                    // Keys must be exactly two integers; anything else is skipped without failing
                    // the whole load.
                    string[] k = kv.Key.Split(',');
                    int cat, item;
                    if (k.Length != 2 || !int.TryParse(k[0], out cat) || !int.TryParse(k[1], out item)) continue;
                    Dictionary<string, object> o2 = kv.Value as Dictionary<string, object>;
                    if (o2 == null) continue;
                    Entry e = new Entry { Skill = Bool(o2, "s"), Luck = Bool(o2, "l"), Option = Bool(o2, "o"),
                        Vip = Bool(o2, "vip"), MaxStack = o2.ContainsKey("st") && o2["st"] != null
                              ? Convert.ToInt32(o2["st"]) : 0 };
                    // Only the first six "e" entries are read. Missing or non-string slots stay
                    // null, which means not offered.
                    IList ex = o2.ContainsKey("e") ? o2["e"] as IList : null;
                    IList exb = o2.ContainsKey("eb") ? o2["eb"] as IList : null;
                    if (ex != null)
                        for (int i = 0; i < 6 && i < ex.Count; i++)
                        {
                            string s = ex[i] as string;
                            // A label with an "eb" companion goes through AdminText; otherwise the bare
                            // string is used.
                            string sBy = exb != null && i < exb.Count ? exb[i] as string : null;
                            // The bare label is kept whenever either string is empty.
                            e.Exc[i] = !string.IsNullOrEmpty(s) && !string.IsNullOrEmpty(sBy)
                                ? AdminText.T(s, sBy) : s;
                        }
                    IList sets = o2.ContainsKey("set") ? o2["set"] as IList : null;
                    // The list needs at least two entries and a string first one. A non-string
                    // second entry reuses the first, so ["A", 3] gives {"A", "A"}.
                    if (sets != null && sets.Count >= 2 && sets[0] is string)
                        e.Set = new[] { sets[0] as string, sets[1] as string ?? sets[0] as string };
                    e.LevelKinds = Strings(o2, "lk"); e.LevelNames = Strings(o2, "ln");
                    // Key "3,7" becomes 3 * 512 + 7 = 1543, the same numbering HarmonyAllowed
                    // divides by 512. A repeated key keeps the last entry.
                    map[cat * 512 + item] = e;
                }
                // The map is assigned only after it is fully built, so a failure partway leaves
                // the previous map in place.
                _map = map;
            }
            catch { }                       // keep whatever we had
            finally                         // clear the latch so a retry can happen
            {
                // Clearing _loading even after a failure lets the next Preload start a new fetch,
                // so a failed load is retried on a later lookup.
                lock (_lock) _loading = null;
            }
        }

        /// <summary>A string array out of an optional JSON list field: null when the field is missing or
        /// empty, else the entries, with non-strings as null.</summary>
        private static string[] Strings(Dictionary<string, object> o, string k)
        {
            object v;
            IList il = (o.TryGetValue(k, out v) ? v : null) as IList;
            // An empty list is reported as null, so callers treat "sent but empty" like "not
            // sent".
            if (il == null || il.Count == 0) return null;
            string[] a = new string[il.Count];
            for (int i = 0; i < il.Count; i++) a[i] = il[i] as string;
            return a;
        }

        private static bool Bool(Dictionary<string, object> o, string k)
        {
            object v;
            // Only a real JSON boolean true counts, so the string "true" or the number 1 reads as
            // false.
            return o.TryGetValue(k, out v) && v is bool && (bool)v;
        }
    }
}
