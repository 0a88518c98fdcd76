/*
 * Out of the build (src/Unbuilt is not compiled: the project's *.cs is not recursive).
 * The copy of LauncherSkin that stood in ChatPanel.Media.cs, moved here verbatim. The built
 * LauncherSkin is LauncherSkin.cs, which behaves the same.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace Update
{

    /// <summary>
    /// "Skins" — the launcher's background + accent + wordmark, switchable per season. A skin is a
    /// folder under Launcher\skins holding hero.jpg (or hero.png), optional logo.png and an optional
    /// skin.ini, so releasing a new one is just dropping a folder — no launcher update needed:
    ///
    ///     Launcher\skins\seasonal-6-3\
    ///         hero.jpg     the backdrop
    ///         logo.png     the wordmark, optional
    ///         skin.ini     name / season / title / accent / dark, all optional
    ///
    /// Classic reads the original Launcher\hero.jpg and logo.png.
    /// </summary>
    internal sealed class LauncherSkin
    {
        public string Folder = "";                       // "" = classic, else the folder under skins\
        public string Name = "Classic";
        public Color Accent = Color.FromArgb(214, 31, 44);
        public string Season = "SEASON 6.3";
        public string Title = "ALNOVIO ONLINE";
        public string HeroPath = "";                     // resolved path to the backdrop
        public string LogoPath = "";                     // resolved path to the wordmark
        public bool DarkText = false;

        /// <summary>
        /// All skin paths hang off the Launcher folder beside the executable.
        /// </summary>
        static string Root => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher");

        /// Every skin that can be applied. Classic is always present.
        public static List<LauncherSkin> All()
        {
            // Classic joins the list only if Launcher\hero.jpg exists, and its logo path is set
            // even if logo.png is absent.
            var list = new List<LauncherSkin>();
            string classicHero = Path.Combine(Root, "hero.jpg");
            if (File.Exists(classicHero))
                list.Add(new LauncherSkin
                {
                    Folder = "", Name = "Classic", HeroPath = classicHero,
                    LogoPath = Path.Combine(Root, "logo.png"),
                });

            // An error while listing the skins folder drops only the folder skins; Classic is
            // already in the list.
            try
            {
                string dir = Path.Combine(Root, "skins");
                if (Directory.Exists(dir))
                    foreach (string d in Directory.GetDirectories(dir))
                    {
                        LauncherSkin s = Load(d);
                        if (s != null) list.Add(s);
                    }
            }
            catch { }

            // When nothing was found, a bare Classic with empty image paths is added, so callers
            // can always take element 0.
            if (list.Count == 0) list.Add(new LauncherSkin { Folder = "", Name = "Classic" });

            // Default-season first, the rest alphabetical — so the first tile on a fresh install IS
            // the default skin, not whichever folder happens to sort first.
            list.Sort(delegate(LauncherSkin a, LauncherSkin b)
            {
                // Default skins sort before the rest, and names compare case-insensitively within
                // each group.
                bool da = IsDefault(a), db = IsDefault(b);
                if (da != db) return da ? -1 : 1;
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        static bool IsDefault(LauncherSkin s)
        {
            if (s == null) return false;
            // A skin counts as default when its name contains "default", or its folder contains
            // "defoult" or "default", ignoring case.
            return s.Name.IndexOf("default", StringComparison.OrdinalIgnoreCase) >= 0
                || s.Folder.IndexOf("defoult", StringComparison.OrdinalIgnoreCase) >= 0
                || s.Folder.IndexOf("default", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static LauncherSkin Load(string dir)
        {
            // Any error reading the folder or its ini skips just that skin.
            try
            {
                // A folder without one of these four backdrops is not a skin.
                string hero = FirstThatExists(dir, "hero.jpg", "hero.png", "background.jpg", "background.png");
                if (hero == null) return null;

                // Folder and Name both start as the folder's own name. skin.ini may change Name
                // but never Folder, which is the key Remember stores and Current matches.
                var s = new LauncherSkin
                {
                    Folder = Path.GetFileName(dir),
                    Name = Path.GetFileName(dir),
                    HeroPath = hero,
                    LogoPath = FirstThatExists(dir, "logo.png", "logo.jpg") ?? "",
                };

                string ini = Path.Combine(dir, "skin.ini");
                if (File.Exists(ini)) ReadIni(ini, s);
                return s;
            }
            catch { return null; }
        }

        static string FirstThatExists(string dir, params string[] names)
        {
            foreach (string n in names)
            {
                string p = Path.Combine(dir, n);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        static void ReadIni(string path, LauncherSkin s)
        {
            // Lines are read as UTF-8. Blank lines, lines starting with ; or #, and [section]
            // headers are skipped, so sections have no effect.
            foreach (string raw in File.ReadAllLines(path, System.Text.Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("[")) continue;
                int eq = line.IndexOf('=');
                // eq <= 0 drops lines with no '=' as well as lines with an empty key.
                if (eq <= 0) continue;
                // Keys match case-insensitively, unknown keys are ignored, and a later line
                // repeating a key wins.
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();
                // An empty value leaves the built-in default in place.
                if (val.Length == 0) continue;
                switch (key)
                {
                    case "name": s.Name = val; break;
                    case "season": s.Season = val; break;
                    case "title": s.Title = val; break;
                    // Only the exact value 1 turns dark text on.
                    case "dark": s.DarkText = (val == "1"); break;
                    case "accent":
                        Color c;
                        if (TryColour(val, out c)) s.Accent = c;
                        break;
                }
            }
        }

        /// <summary>
        /// Accepts six hex digits after any leading '#', so "#D61F2C" gives (214, 31, 44). Other
        /// lengths and bad digits return false, leaving the accent unchanged.
        /// </summary>
        static bool TryColour(string v, out Color c)
        {
            c = Color.Empty;
            try
            {
                v = v.TrimStart('#');
                if (v.Length != 6) return false;
                c = Color.FromArgb(Convert.ToInt32(v.Substring(0, 2), 16),
                                   Convert.ToInt32(v.Substring(2, 2), 16),
                                   Convert.ToInt32(v.Substring(4, 2), 16));
                return true;
            }
            catch { return false; }
        }

        /// Whatever skin is remembered, falling back to the first one available.
        public static LauncherSkin Current()
        {
            // The stored folder name is compared case-insensitively. An empty value or one no
            // longer in the list falls to all[0], the first skin after sorting, and Classic is
            // stored as an empty folder name.
            var all = All();
            string remembered = "";
            try { remembered = CRegistry.GetValueString("Skin"); } catch { }
            if (!string.IsNullOrEmpty(remembered))
                foreach (LauncherSkin s in all)
                    if (string.Equals(s.Folder, remembered, StringComparison.OrdinalIgnoreCase))
                        return s;
            return all[0];
        }

        public static void Remember(LauncherSkin s)
        {
            if (s == null) return;
            // A null Folder is stored as an empty string.
            try { CRegistry.UpdateString("Skin", s.Folder ?? ""); } catch { }
        }

        /// <summary>Read an image without holding the file open (Image.FromFile locks it for the
        /// whole life of the Image, which stops the skin folder being updated).</summary>
        public static Image LoadImage(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                // Copying into a new Bitmap detaches the image from the stream, so both are closed
                // before returning; a missing file or an undecodable image gives null.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (Image img = Image.FromStream(fs))
                    return new Bitmap(img);
            }
            catch { return null; }
        }
    }
}
