/*
 * Loads the embedded badge atlas on the first request, cuts the cell for a level out of it, and
 * caches both raw cells and height-scaled copies in static dictionaries. The load is attempted
 * only once; if the resource is missing or fails to decode, every later call returns null without
 * retrying. Callers get the cached instances themselves, shared between all callers, so disposing
 * a returned image would break later lookups.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace Update
{
    // Badges VIP : une grille de vignettes de 10 colonnes (100 px de large,
    // 80 de haut), embarquée en ressource. Niveau donné, on renvoie la
    // vignette correspondante, null si l'atlas ne charge pas.
    internal static class VipBadge
    {
        private const int CellW = 100;
        private const int CellH = 80;
        private const int Cols = 10;
        private const int MaxLevel = 100;

        private static System.Drawing.Bitmap _atlas;
        private static bool _tried;
        private static readonly System.Collections.Generic.Dictionary<int, System.Drawing.Bitmap> _cells =
            new System.Collections.Generic.Dictionary<int, System.Drawing.Bitmap>();
        private static readonly System.Collections.Generic.Dictionary<long, System.Drawing.Bitmap> _scaled =
            new System.Collections.Generic.Dictionary<long, System.Drawing.Bitmap>();

        public static Image Get(int level)
        {
            // Levels are clamped to 0..100 before lookup, so 150 uses the level-100 cell and -3
            // the level-0 cell.
            if (level < 0) level = 0;
            if (level > MaxLevel) level = MaxLevel;
            System.Drawing.Bitmap cell;
            if (_cells.TryGetValue(level, out cell)) return cell;

            if (!_tried)
            {
                _tried = true;
                try
                {
                    using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("Update.vip_badges.png"))
                    {
                        if (s != null) _atlas = new System.Drawing.Bitmap(s);
                    }
                }
                catch { _atlas = null; }
            }
            if (_atlas == null) return null;

            // Level 0 uses cell index 100, the first cell of an eleventh row. Level 23 uses index
            // 22: column 2, row 2, rectangle (200, 160, 100, 80).
            int idx = level == 0 ? 100 : level - 1;
            var r = new System.Drawing.Rectangle((idx % Cols) * CellW, (idx / Cols) * CellH, CellW, CellH);
            // A cell outside the atlas yields null and is not cached, so it is recomputed on each
            // call.
            if (r.Bottom > _atlas.Height || r.Right > _atlas.Width) return null;
            cell = _atlas.Clone(r, _atlas.PixelFormat);
            _cells[level] = cell;
            return cell;
        }

        // Vignette mise à la hauteur demandée, proportions du cadre gardées :
        // l'écusson VIP ressortait trop gros.
        public static Image Get(int level, int height)
        {
            var src = Get(level) as System.Drawing.Bitmap;
            if (src == null || height <= 0) return src;
            // The level goes in the upper bits and the height in the low 16 bits; level 5 at
            // height 36 gives 5 × 65536 + 36 = 327716.
            long key = ((long)level << 16) | (uint)height;
            System.Drawing.Bitmap scaled;
            if (_scaled.TryGetValue(key, out scaled)) return scaled;
            // Width keeps the 100:80 cell ratio, so a height of 36 gives 36 × 100 / 80 = 45 px.
            scaled = new System.Drawing.Bitmap(height * CellW / CellH, height);
            using (var gr = System.Drawing.Graphics.FromImage(scaled))
            {
                gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                gr.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                gr.DrawImage(src, new System.Drawing.Rectangle(0, 0, scaled.Width, scaled.Height));
            }
            _scaled[key] = scaled;
            return scaled;
        }
    }
}
