using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace Update
{
    /// <summary>
    /// One installable look for the launcher: a hero image, a logo, and optionally a name, an accent
    /// colour and the title texts.
    ///
    /// Structure:
    ///
    ///   Launcher\hero.jpg, Launcher\logo.png           the built-in look, named Classic
    ///   Launcher\skins\&lt;folder&gt;\hero.jpg / .png        an installed look
    ///                                \logo.png             optional
    ///                                \skin.ini             optional: name, colours, text
    ///
    /// Installing one later is dropping its folder in under skins\: no launcher change, no rebuild.
    /// </summary>
    internal sealed class LauncherSkin
    {
        /// <summary>
        /// The empty folder is also what Remember stores for the built-in look, so Current can
        /// match it again.
        /// </summary>
        public string Folder = "";        // "" for the built-in look, which lives at Launcher\ itself
        public string Name = "Classic";
        public Color Accent = Color.FromArgb(214, 31, 44);
        public string Season = "SEASON 6.3";
        public string Title = "ALNOVIO ONLINE";
        public string HeroPath = "";
        public string LogoPath = "";
        public bool DarkText;             // a light hero wants dark text; the defaults are for a dark one

        static string Root { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher"); } }

        public static List<LauncherSkin> All()
        {
            List<LauncherSkin> list = new List<LauncherSkin>();

            // the built-in look is listed too, even with skins\ next to it
            string hero = Path.Combine(Root, "hero.jpg");
            // The built-in look is listed only when Launcher\hero.jpg exists; its logo path is set
            // without checking that logo.png is there.
            if (File.Exists(hero))
                list.Add(new LauncherSkin
                {
                    Folder = "",
                    Name = "Classic",
                    HeroPath = hero,
                    LogoPath = Path.Combine(Root, "logo.png")
                });

            // A skins folder that cannot be read is skipped, leaving only whatever was already
            // found.
            try
            {
                string skins = Path.Combine(Root, "skins");
                if (Directory.Exists(skins))
                    foreach (string dir in Directory.GetDirectories(skins))
                    {
                        LauncherSkin s = Load(dir);
                        if (s != null) list.Add(s);
                    }
            }
            catch { }

            // Guarantees at least one entry, so Current can always return all[0]; this fallback
            // has no hero or logo path.
            if (list.Count == 0)
                list.Add(new LauncherSkin { Folder = "", Name = "Classic" });
            // Ties between two defaults, and all other skins, fall back to a case-insensitive name
            // order.
            list.Sort(delegate(LauncherSkin a, LauncherSkin b)
            {
                // the default, whatever it is called or wherever it lives, is always first
                bool ad = IsDefault(a), bd = IsDefault(b);
                if (ad != bd) return ad ? -1 : 1;
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        static bool IsDefault(LauncherSkin s)
        {
            // Name and folder are both checked, so a skin renamed in skin.ini still counts as
            // default by its folder name.
            return s != null && (s.Name.IndexOf("default", StringComparison.OrdinalIgnoreCase) >= 0
                || s.Folder.IndexOf("defoult", StringComparison.OrdinalIgnoreCase) >= 0
                || s.Folder.IndexOf("default", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        static LauncherSkin Load(string dir)
        {
            try
            {
                // Files are tried in this order; the first existing one wins, so hero.jpg beats
                // background.png.
                string hero = FirstThatExists(dir, "hero.jpg", "hero.png", "background.jpg", "background.png");
                if (hero == null) return null; // a skin without a hero is nothing to show
                LauncherSkin s = new LauncherSkin
                {
                    Folder = Path.GetFileName(dir),
                    Name = Path.GetFileName(dir),
                    HeroPath = hero,
                    LogoPath = FirstThatExists(dir, "logo.png", "logo.jpg") ?? ""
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

        // name = ..., accent = #rrggbb, dark = 0/1, title = ..., season = ...   (# or ; starts a comment)
        static void ReadIni(string path, LauncherSkin s)
        {
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                // Section headers are skipped, so keys from every section are read as one flat
                // list.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("[")) continue;
                int eq = line.IndexOf('=');
                // A line with no "=" or starting with "=" has no key and is ignored.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();
                // An empty value keeps the default instead of clearing it.
                if (val.Length == 0) continue;
                switch (key)
                {
                    case "name": s.Name = val; break;
                    case "season": s.Season = val; break;
                    case "title": s.Title = val; break;
                    // Only exactly "1" turns dark text on; "true" or "yes" leave it off.
                    case "dark": s.DarkText = val == "1"; break;
                    case "accent":
                        { Color c; if (TryColour(val, out c)) s.Accent = c; break; }
                }
            }
        }

        static bool TryColour(string v, out Color c)
        {
            c = Color.Empty;
            try
            {
                v = v.TrimStart('#');
                // Only six hex digits after an optional "#" are accepted; short or alpha forms are
                // rejected, and non-hex digits throw and return false.
                if (v.Length != 6) return false;
                c = Color.FromArgb(Convert.ToInt32(v.Substring(0, 2), 16),
                                   Convert.ToInt32(v.Substring(2, 2), 16),
                                   Convert.ToInt32(v.Substring(4, 2), 16));
                return true;
            }
            catch { return false; }
        }

        /// <summary>The look the launcher is showing right now; a fresh install falls back to the first
        /// skin in the list.</summary>
        public static LauncherSkin Current()
        {
            List<LauncherSkin> all = All();
            string want = "";
            // A registry read that fails is treated like no stored choice.
            try { want = CRegistry.GetValueString("Skin"); } catch { }
            if (!string.IsNullOrEmpty(want))
                foreach (LauncherSkin s in all)
                    if (string.Equals(s.Folder, want, StringComparison.OrdinalIgnoreCase)) return s;
            // An unknown or removed folder also lands here, on the first entry after sorting,
            // which is the default when there is one.
            return all[0];
        }

        public static void Remember(LauncherSkin s)
        {
            if (s == null) return;
            try { CRegistry.UpdateString("Skin", s.Folder ?? ""); } catch { }
        }

        /// <summary>FromFile keeps the file locked; a skin has to be swappable at runtime, so it is
        /// copied out instead.</summary>
        public static Image LoadImage(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (Image src = Image.FromStream(fs))
                    return new Bitmap(src);
            }
            catch { return null; }
        }
    }
}
