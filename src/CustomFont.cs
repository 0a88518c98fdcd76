/*
 * Loads a TrueType file from the Data folder beside the executable into a private font collection
 * and hands out fonts from its first family. It either sets those fonts on a control tree or
 * returns one to the caller. Loading is lazy and is retried on every Apply or GetFont call until
 * it succeeds, because Initialized turns true only after a family was actually found.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Update
{
    public static class CustomFont
    {
        /// <summary>
        /// Set together with Initialized; stays null while the file is missing or unreadable.
        /// </summary>
        private static FontFamily _fontFamily;
        public static bool Initialized { get; private set; } = false;

        /// <summary>
        /// Returns early once loaded. A missing file or a load error leaves Initialized false
        /// without raising anything.
        /// </summary>
        public static void InitFont()
        {
            if (Initialized)
            {
                return;
            }

            string fontPath = GetFontPath();

            if (string.IsNullOrEmpty(fontPath))
            {
                return;
            }

            try
            {
                // Replaces the collection created by the field initializer, so each retry starts
                // from an empty collection.
                _fonts = new System.Drawing.Text.PrivateFontCollection();
                _fonts.AddFontFile(fontPath);

                if (_fonts.Families.Length > 0)
                {
                    _fontFamily = _fonts.Families[0];
                    Initialized = true;
                }
            }
            catch 
            {
            }
        }

        private static string GetFontPath()
        {
            string fontPath = Path.Combine(Application.StartupPath, "Data", "Font.ttf");
            if (!File.Exists(fontPath))
            {
                return null;
            }
            return fontPath;
        }

        /// <summary>
        /// Does nothing when the font cannot be loaded, leaving the controls' existing fonts in
        /// place.
        /// </summary>
        public static void Apply(Control control, float size = 9f, FontStyle style = FontStyle.Regular)
        {
            if (!Initialized)
            {
                InitFont();
            }

            if (!Initialized || _fontFamily == null)
            {
                return;
            }

            // A new Font object is created for every control visited, including each descendant.
            control.Font = new Font(_fontFamily, size, style);

            // Recursively apply to child controls
            foreach (Control child in control.Controls)
            {
                Apply(child, size, style);
            }
        }

        private static System.Drawing.Text.PrivateFontCollection _fonts = new System.Drawing.Text.PrivateFontCollection();

        public static Font GetFont(float size, FontStyle style = FontStyle.Regular)
        {
            if (!Initialized)
            {
                InitFont();
            }
            if (!Initialized || _fontFamily == null)
            {
                // This fallback still gives callers a system font of the requested size and style
                // when Data/Font.ttf is absent.
                return new System.Drawing.Font("Segoe UI", size, style);
            }
            return new Font(_fontFamily, size, style);
        }
    }
}
