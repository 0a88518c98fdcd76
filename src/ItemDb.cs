using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Update
{
    // Resolves an item-set/item NAME (e.g. "Dario Set") to its "GroupType-ItemId"
    // code (e.g. "13-11").
    // Parses Data/Map/muitm.dat once and caches the Name -> "cat-id" map.
    //
    // Record format:
    //   header line: "<catalog>"            (a single number = catalog/group)
    //   item line   : "<Id> <flags> .. "Name" .."
    //   empty lines and lines starting with "//" are skipped.
    internal static class ItemDb
    {
        /// <summary>
        /// Double-checked lock: the map is built once under the lock and published last, so readers
        /// never see a partly filled dictionary.
        /// </summary>
        private static readonly object _lock = new object();
        private static Dictionary<string, string> _byName; // name -> "cat-id"

        private static string DbPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Map", "muitm.dat");
        }

        private static void EnsureLoaded()
        {
            if (_byName != null) return;
            lock (_lock)
            {
                if (_byName != null) return;
                // Case-insensitive names, so "dario set" and "Dario Set" give the same code.
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    string p = DbPath();
                    if (File.Exists(p))
                    {
                        var headerRe = new Regex(@"^(\d+)\s*$");
                        var itemRe = new Regex("^(\\d+)\\s+.*?\"([^\"]*)\"");
                        int curCat = -1;
                        // Any IO or parse failure leaves whatever was read so far; a missing or
                        // unreadable file gives an empty map that is cached for the process
                        // lifetime, with no retry.
                        foreach (string raw in File.ReadAllLines(p))
                        {
                            string line = raw.Trim();
                            if (line.Length == 0 || line.StartsWith("//")) continue;
                            Match hm = headerRe.Match(line);
                            // A header line holding only digits switches the catalog for every
                            // item line after it, e.g. "13" then "11 ... \"Dario Set\"" gives
                            // "13-11".
                            if (hm.Success) { curCat = int.Parse(hm.Groups[1].Value); continue; }
                            // Item lines before the first header have no catalog and are ignored.
                            if (curCat < 0) continue;
                            Match im = itemRe.Match(line);
                            if (!im.Success) continue;
                            int id = int.Parse(im.Groups[1].Value);
                            string name = im.Groups[2].Value.Trim();
                            if (name.Length == 0) continue;
                            // First occurrence wins; later duplicates of a name in any catalog are
                            // ignored.
                            if (!map.ContainsKey(name)) map[name] = curCat + "-" + id;
                        }
                    }
                }
                catch { }
                // Assigned even after a failure, so EnsureLoaded never runs the parse twice.
                _byName = map;
            }
        }

        // Returns "cat-id" code for an item name, or null if unknown.
        public static string CodeFor(string itemName)
        {
            if (string.IsNullOrEmpty(itemName)) return null;
            EnsureLoaded();
            string code;
            // Lookup name is trimmed like stored names, so surrounding spaces do not matter.
            return _byName.TryGetValue(itemName.Trim(), out code) ? code : null;
        }
    }
}
