/*
 * Draws the custom-painted pieces of the chat panel: a name label with live effects, square
 * avatars with a status dot, letterboxed image thumbnails, file and video cards, a rounded panel
 * and the bar holding the user's own picture, name and settings gear. Each nested control paints
 * itself in OnPaint from state given at construction or through setters, and calls back into the
 * enclosing ChatPanel for cached images, avatar images, downloads, menus and the profile. The
 * shared helpers Round and Path and the theme colors give every card the same rounded corners and
 * border. Animated effects read Environment.TickCount on every paint, so they only move while the
 * control keeps being invalidated.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using System.Linq;

namespace Update
{
    internal sealed partial class ChatPanel : Panel
    {
        // نص الاسم بتأثير حي مستمر (تلوّن/توهّج/متحرك). رسم المحتوى بجودة عالية فوق الخلفية نفسها.
        private sealed partial class NameFxLabel : Control
        {
            // الدقائق الحية التي تطفو على الاسم.
            private static readonly System.Collections.Generic.HashSet<string> PARTS = new System.Collections.Generic.HashSet<string>{
                "ember","spark","snow","firefly","bubble","confetti","butterfly","stars","rain","petals","hearts",
                "smoke","lightning","coins","orbit","matrix","fireworks"
            };
            /// <summary>
            /// Exactly one effect is drawn per paint: particle names are checked first, then each
            /// named effect in turn, and the first match returns. An unknown animation name still
            /// gets the scrolling-free gradient branch when two or more colors exist, otherwise
            /// plain text.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // An empty color list falls back to _base, so cols[0] always exists; every branch
                // below indexes it without checking.
                List<Color> cols = _st.Colors.Count > 0 ? _st.Colors : new List<Color>{ _base };
                // Every layer of an effect is drawn from this same origin, so shadows, outlines
                // and the base text line up.
                float x = 2, y = 1 + _topPad;
                string an = _st.Anim;
                // Particles are drawn before the text so the name stays on top; the particle glow
                // falls back to the second color, then to the first.
                if (PARTS.Contains(an)) { DrawParticles(g, an, cols[0], _st.Glow ?? (cols.Count > 1 ? cols[1] : cols[0])); DrawBase(g, cols, x, y); return; }
                if (an == "glitch")
                {
                    long t = Environment.TickCount;
                    // The burst is on for 70 ms of every 420 ms: at t = 850, 850 % 420 = 10, so it
                    // bursts; at t = 1000 the remainder is 160, so it does not.
                    bool burst = (t % 420) < 70;
                    // During a burst the jitter flips sign every 30 ms; at t = 850, 850 / 30 = 28
                    // is even, so jitter is +1.6.
                    float jitter = burst ? ((t / 30) % 2 == 0 ? 1.6f : -1.6f) : 0f;
                    // The cyan and red copies sit 1.6 px either side; with jitter +1.6 both land
                    // on x, with −1.6 they spread to x − 3.2 and x + 3.2. The base color is drawn
                    // last, over both.
                    using (SolidBrush r = new SolidBrush(Color.FromArgb(200, 0, 240, 255))) g.DrawString(Text, _font, r, x - 1.6f + jitter, y + (burst ? 0.6f : 0f));
                    using (SolidBrush r2 = new SolidBrush(Color.FromArgb(200, 255, 40, 90))) g.DrawString(Text, _font, r2, x + 1.6f - jitter, y - (burst ? 0.6f : 0f));
                    using (SolidBrush b = new SolidBrush(cols[0])) g.DrawString(Text, _font, b, x, y);
                    return;
                }
                if (an == "outline")
                {
                    // Eight copies one pixel away in every direction, centre skipped, form the
                    // outline before the base text covers the middle.
                    using (SolidBrush o = new SolidBrush(_st.Glow ?? Color.Black))
                        for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) if (dx != 0 || dy != 0) g.DrawString(Text, _font, o, x + dx, y + dy);
                    DrawBase(g, cols, x, y);
                    return;
                }
                if (an == "extrude")
                {
                    Color dep = _st.Glow ?? Color.FromArgb(20, 20, 26);
                    // Layers go from offset 5 down to 1 so nearer layers cover farther ones,
                    // giving a solid depth edge down and right.
                    for (int i = 5; i >= 1; i--) using (SolidBrush b = new SolidBrush(Color.FromArgb(235, dep))) g.DrawString(Text, _font, b, x + i, y + i);
                    DrawBase(g, cols, x, y);
                    return;
                }
                if (an == "flame")
                {
                    // A ColorBlend needs at least two stops because positions divide by count − 1,
                    // so a single color is paired with a lighter copy of itself.
                    List<Color> fc = cols.Count >= 2 ? cols : new List<Color>{ cols[0], Lighten(cols[0]) };
                    // The 700 ms phase only drives the glow overlay below: its alpha is 60 × (0.5
                    // + 0.5 sin), so at phase 0.25 it peaks at 60 and at 0.75 it drops to 0.
                    double ph = ((Environment.TickCount % 700) / 700.0);
                    // Height is floored at 8 so the gradient rectangle is never empty before the
                    // control has been laid out.
                    int th = Math.Max(8, Height);
                    // A 1 px wide brush at 90 degrees runs the colors top to bottom; TileFlipXY
                    // mirrors it rather than restarting outside that band.
                    using (var lb = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, 1, th), Color.White, Color.White, 90f))
                    {
                        var blend = new System.Drawing.Drawing2D.ColorBlend(fc.Count);
                        // Stops are spread evenly from 0 to 1; three colors get positions 0, 0.5
                        // and 1.
                        for (int i = 0; i < fc.Count; i++) { blend.Colors[i] = fc[i]; blend.Positions[i] = (float)i / (fc.Count - 1); }
                        lb.InterpolationColors = blend; lb.WrapMode = System.Drawing.Drawing2D.WrapMode.TileFlipXY;
                        g.DrawString(Text, _font, lb, x, y);
                    }
                    // The warm overlay is drawn half a pixel higher than the gradient so it reads
                    // as a flicker on the top edge.
                    using (SolidBrush glow = new SolidBrush(Color.FromArgb((int)(60 * (0.5 + 0.5 * Math.Sin(ph * Math.PI * 2))), 255, 240, 190)))
                        g.DrawString(Text, _font, glow, x, y - 0.5f);
                    return;
                }
                if (an == "vgrad")
                {
                    // Same vertical gradient as flame, without any time-based overlay, so this
                    // effect is static.
                    List<Color> vc = cols.Count >= 2 ? cols : new List<Color>{ cols[0], Lighten(cols[0]) };
                    int th = Math.Max(8, Height);
                    using (var lb = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, 1, th), Color.White, Color.White, 90f))
                    {
                        var blend = new System.Drawing.Drawing2D.ColorBlend(vc.Count);
                        for (int i = 0; i < vc.Count; i++) { blend.Colors[i] = vc[i]; blend.Positions[i] = (float)i / (vc.Count - 1); }
                        lb.InterpolationColors = blend; lb.WrapMode = System.Drawing.Drawing2D.WrapMode.TileFlipXY;
                        g.DrawString(Text, _font, lb, x, y);
                    }
                    return;
                }
                if (an == "wave")
                {
                    // Each character is drawn on its own: the sine runs over 1200 ms and each next
                    // character lags by 0.6 radians, so the bob travels along the name with an
                    // amplitude of 2.5 px.
                    double ph = ((Environment.TickCount % 1200) / 1200.0);
                    // GenericTypographic measures without the default padding, so adding each
                    // measured width places the characters edge to edge.
                    StringFormat sf = StringFormat.GenericTypographic;
                    float cx = x;
                    for (int i = 0; i < Text.Length; i++)
                    {
                        string ch = Text[i].ToString();
                        float cw = g.MeasureString(ch, _font, PointF.Empty, sf).Width;
                        float off = (float)(Math.Sin(ph * Math.PI * 2 + i * 0.6) * 2.5);
                        // With several colors each character takes the Lerp value at its fraction
                        // i / (length − 1); a one-character name uses fraction 0 to avoid dividing
                        // by zero.
                        Color c0 = cols.Count >= 2 ? Lerp(cols, Text.Length > 1 ? (float)i / (Text.Length - 1) : 0f) : cols[0];
                        using (SolidBrush b = new SolidBrush(c0)) g.DrawString(ch, _font, b, cx, y + off, sf);
                        cx += cw;
                    }
                    return;
                }
                if (an == "glow" || an == "neon")
                {
                    // The halo color defaults to the first text color when no glow color is set.
                    Color glow = _st.Glow ?? cols[0];
                    bool flicker = false;
                    if (an == "neon")
                    {
                        // رمشة النيون
                        int period = 3000; double ph = ((Environment.TickCount % period) / (double)period);
                        // Over a 3000 ms period the flicker falls in two windows of 0.03 each, 90
                        // ms apiece, where the halo dims.
                        flicker = (ph > 0.160 && ph < 0.190) || (ph > 0.490 && ph < 0.520);
                    }
                    // Neon keeps a steady strength of 1.0; glow breathes between 0.55 and 1.0 over
                    // 1600 ms.
                    double pulse = an == "neon" ? 1.0 : 0.55 + 0.45 * (0.5 + 0.5 * Math.Sin(((Environment.TickCount % 1600) / 1600.0) * Math.PI * 2));
                    // ga is the inner halo alpha and gb the outer; at glow's weakest pulse 0.55
                    // they become 66 and 30, and during a neon flicker they drop to 55 and 22.
                    int ga = (int)((flicker ? 55 : 120) * pulse), gb = (int)((flicker ? 22 : 55) * pulse);
                    // The diagonals use 0.7 so every offset is about one unit long and the halo
                    // stays round.
                    float[][] dirs = new[] { new[] { 1f, 0f }, new[] { -1f, 0f }, new[] { 0f, 1f }, new[] { 0f, -1f }, new[] { .7f, .7f }, new[] { -.7f, .7f }, new[] { .7f, -.7f }, new[] { -.7f, -.7f } };
                    // The wide faint ring at 3 px is drawn first, then the brighter ring at 1.4
                    // px, then the text; alpha is held at 1 or more.
                    using (SolidBrush hi = new SolidBrush(Color.FromArgb(Math.Max(1, gb), glow)))
                        foreach (var d in dirs) g.DrawString(Text, _font, hi, x + d[0] * 3f, y + d[1] * 3f);
                    using (SolidBrush lo = new SolidBrush(Color.FromArgb(Math.Max(1, ga), glow)))
                        foreach (var d in dirs) g.DrawString(Text, _font, lo, x + d[0] * 1.4f, y + d[1] * 1.4f);
                    using (SolidBrush b = new SolidBrush(cols[0])) g.DrawString(Text, _font, b, x, y);
                    return;
                }
                if (an == "shimmer" || an == "rainbow" || (an != "pulse" && cols.Count >= 2))
                {
                    // The first color is appended again so the tile ends where it starts and
                    // repeats without a seam; [A, B] becomes [A, B, A] at 0, 0.5 and 1, and one
                    // color A becomes [A, A, A].
                    List<Color> seq = new List<Color>(cols); if (seq.Count == 1) seq.Add(cols[0]); seq.Add(seq[0]);
                    int w = Math.Max(8, Width);
                    using (var lb = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, w, 1), Color.White, Color.White, 0f))
                    {
                        var blend = new System.Drawing.Drawing2D.ColorBlend(seq.Count);
                        for (int i = 0; i < seq.Count; i++) { blend.Colors[i] = seq[i]; blend.Positions[i] = (float)i / (seq.Count - 1); }
                        lb.InterpolationColors = blend;
                        lb.WrapMode = System.Drawing.Drawing2D.WrapMode.Tile;
                        if (an == "shimmer" || an == "rainbow")
                        {
                            double ph = ((Environment.TickCount % 2600) / 2600.0);
                            // The brush shifts by one full width every 2600 ms; because the tile
                            // is seamless, the wrap back to zero is not visible.
                            lb.TranslateTransform((float)(ph * w), 0);
                        }
                        g.DrawString(Text, _font, lb, x, y);
                    }
                    return;
                }
                if (an == "pulse")
                {
                    double ph = ((Environment.TickCount % 1700) / 1700.0);
                    // Text alpha swings between 130 and 255 over 1700 ms; Math.Min guards the top.
                    int a = (int)(130 + 125 * (0.5 + 0.5 * Math.Sin(ph * Math.PI * 2)));
                    // The optional glow is 24 copies over a 5 × 5 block, centre skipped, at a
                    // fixed alpha of 70.
                    if (_st.Glow.HasValue)
                        using (SolidBrush hi = new SolidBrush(Color.FromArgb(70, _st.Glow.Value)))
                            for (int dx = -2; dx <= 2; dx++) for (int dy = -2; dy <= 2; dy++) if (dx != 0 || dy != 0) g.DrawString(Text, _font, hi, x + dx, y + dy);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(Math.Min(255, a), cols[0]))) g.DrawString(Text, _font, b, x, y);
                    return;
                }
                using (SolidBrush b = new SolidBrush(cols[0])) g.DrawString(Text, _font, b, x, y);
            }
        }

        // صورة العضو داخل الفقاعات — مربّع مدوّر أنيق
        private sealed class AvatarBox : Control
        {
            private readonly ChatPanel _p;
            /// <summary>
            /// _kind, _val and _name are passed unchanged to ChatPanel.AvatarImage whenever no
            /// direct image is set.
            /// </summary>
            private int _kind;
            private Image _direct;        // للبروفايل: صورة مباشرة
            private int _status = -1;     // نقطة الحالة (-1 = لا تظهر)
            private string _val = "", _name = "";
            public AvatarBox(ChatPanel p) { _p = p; DoubleBuffered = true; Cursor = Cursors.Hand; }
            /// <summary>
            /// Clearing _direct here means a later Set always switches back to the generated
            /// avatar, even after SetImage.
            /// </summary>
            public void Set(int kind, string val, string name, int status = -1) { _direct = null; _kind = kind; _val = val; _name = name; _status = status; Invalidate(); }
            public void SetImage(Image img) { _direct = img; Invalidate(); }
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The avatar is drawn as a square of the smaller side from the top-left corner.
                int s = Math.Min(Width, Height);
                Image img = _direct != null ? _p.CircleClip(_direct, s) : _p.AvatarImage(_kind, _val, _name, s);
                if (img != null) e.Graphics.DrawImage(img, 0, 0, s, s);
                if (_status >= 0)       // نقطة حالة بحلقة العضو
                {
                    // The dot is a third of the avatar but at least 8 px; a 34 px avatar gives 11.
                    // It is placed from Width and Height, so in a non-square box it sits at the
                    // control's corner.
                    int d = Math.Max(8, s / 3);
                    Rectangle r = new Rectangle(Width - d - 1, Height - d - 1, d, d);
                    // A ring 2 px wider in Rail color is painted first so the dot stands apart
                    // from the picture under it.
                    using (SolidBrush ring = new SolidBrush(Rail)) e.Graphics.FillEllipse(ring, r.X - 2, r.Y - 2, d + 4, d + 4);
                    // Status 1, 2 and 3 map to Good, Afk and Accent; any other value of 0 or more
                    // shows Faint.
                    using (SolidBrush fill = new SolidBrush(_status == 1 ? Good : _status == 2 ? Afk : _status == 3 ? Accent : Faint))
                        e.Graphics.FillEllipse(fill, r);
                }
            }
        }

        // لوحة تمنع أي «قفزة» تلقائية عند تركيز عنصر بداخلها (مثل إرفاق ملف أثناء الكتابة).
        private sealed class NoJumpPanel : Panel
        {
            /// <summary>
            /// Returning the current position stops Windows Forms from scrolling a newly focused
            /// child into view, so the scroll position only changes when the user scrolls.
            /// </summary>
            protected override System.Drawing.Point ScrollToControl(Control activeControl)
                { return this.AutoScrollPosition; } // إبقاء موضع التمرير كما هو
        }

        // صورة مرفق مصغّرة داخل الفقاعة - غير مقصوصة (letterbox) بأبعادها الحقيقية
        private sealed class ImageThumb : Control
        {
            private readonly ChatPanel _p;
            public readonly string Url;
            private readonly int _w, _h;
            /// <summary>
            /// 240 × 140 is only a starting size; the owner is expected to size the control from
            /// Fit.
            /// </summary>
            public ImageThumb(ChatPanel p, string url, int w, int h) { _p = p; Url = url; _w = w; _h = h; Cursor = Cursors.Hand; DoubleBuffered = true; Size = new Size(240, 140); }
            /// <summary>
            /// Without known dimensions the size is a width between 120 and 240 by 180 tall.
            /// Otherwise the image only shrinks, never grows, to fit maxW wide and 300 tall: 1200 ×
            /// 800 with maxW 400 gives r = min(1, 0.333, 0.375), so 400 × 266. Each side is floored
            /// at 48 px, which can distort very thin images.
            /// </summary>
            public Size Fit(int maxW)
            {
                int w = _w, h = _h;
                if (w <= 0 || h <= 0) return new Size(Math.Max(120, Math.Min(maxW, 240)), 180);
                double r = Math.Min(1.0, Math.Min((double)maxW / w, 300.0 / h));
                return new Size(Math.Max(48, (int)(w * r)), Math.Max(48, (int)(h * r)));
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Until CachedRemote returns an image, the camera placeholder below is painted
                // instead.
                Image im = _p.CachedRemote(Url);
                Rectangle box = new Rectangle(0, 0, Width - 1, Height - 1);
                if (im != null)
                {
                    int cw = Width, ch = Height;
                    // Letterboxing uses the smaller ratio so the whole image fits: an 800 × 600
                    // image in 240 × 140 scales by 0.233 to 186 × 140, centred with dx = 27 and dy
                    // = 0; the Card fill shows in the side bars.
                    double s = Math.Min((double)cw / im.Width, (double)ch / im.Height);
                    int dw = Math.Max(1, (int)(im.Width * s)), dh = Math.Max(1, (int)(im.Height * s));
                    int dx = (cw - dw) / 2, dy = (ch - dh) / 2;
                    using (var gp = Path(box, 10))
                    {
                        // The clip keeps the image inside the rounded corners; it is reset before
                        // the border so the outline is not clipped.
                        e.Graphics.SetClip(gp);  // الصورة داخل الزوايا الدائرية — لا تبرز من الإطار
                        using (SolidBrush bg = new SolidBrush(Card)) e.Graphics.FillPath(bg, gp);
                        e.Graphics.DrawImage(im, dx, dy, dw, dh);
                        e.Graphics.ResetClip();
                        using (Pen pn = new Pen(Line)) e.Graphics.DrawPath(pn, gp);
                    }
                }
                else
                {
                    Round(e.Graphics, box, 10, Card, Line);
                    TextRenderer.DrawText(e.Graphics, "📷 …", Reg(9f), ClientRectangle, Soft, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
        }

        // البطاقة الملوّنة لملفات rar/txt/exe — الزر يحمّل الملف
        private sealed class FileTile : Control
        {
            private readonly ChatPanel _p;
            private readonly ChatMessage _m;
            public FileTile(ChatPanel p, ChatMessage m)
            {
                _p = p; _m = m; DoubleBuffered = true;
                Size = new Size(300, 50);
                // Both the cursor and the click read FileLeft; the click checks it again when
                // clicked, so an expired file is never downloaded even if the cursor was set
                // earlier.
                Cursor = m.FileLeft > 0 ? Cursors.Hand : Cursors.Default;
                Click += delegate { if (_m.FileLeft > 0) _p.DownloadFile(_m); };
            }
            /// <summary>
            /// Width follows maxW but stays between 180 and 340; the height is fixed at 50.
            /// </summary>
            public Size Fit(int maxW) { return new Size(Math.Max(180, Math.Min(maxW, 340)), 50); }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                bool ok = _m.FileLeft > 0;
                Round(g, new Rectangle(0, 0, Width - 1, Height - 1), 9, InputBg, Line);
                string ic = _m.FileKind == "rar" ? "📦" : _m.FileKind == "txt" ? "📄" : _m.FileKind == "exe" ? "⚙" : "📎";
                using (Font ef = new Font("Segoe UI Emoji", 15f)) TextRenderer.DrawText(g, ic, ef, new Rectangle(8, 0, 34, Height), Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // When the file has expired the button takes no space, so the name and meta lines
                // use the full width.
                int btnW = ok ? 92 : 0;
                TextRenderer.DrawText(g, string.IsNullOrEmpty(_m.FileName) ? "file" : _m.FileName, Bold(9.5f), new Rectangle(46, 7, Width - 46 - btnW - 8, 18), Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                // Sizes of 1048576 bytes or more show as MB with one decimal; smaller ones show
                // whole KB, at least 1. FileLeft is divided by 3600 and rounded up, at least 1:
                // 5400 gives (5400 + 3599) / 3600 = 2.
                string meta = (ok ? (_m.FileSize >= 1048576 ? (_m.FileSize / 1048576.0).ToString("0.0") + " MB" : Math.Max(1L, _m.FileSize / 1024L).ToString() + " KB") + " · " + Tr("chat.vid.left", Math.Max(1, (_m.FileLeft + 3599) / 3600)) : Tr("chat.file.expired"));
                TextRenderer.DrawText(g, meta, Reg(8f), new Rectangle(46, 26, Width - 46 - btnW - 8, 16), Faint, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                if (ok)
                {
                    Rectangle b = new Rectangle(Width - btnW - 8, 10, btnW, Height - 20);
                    Round(g, b, 7, Accent, Accent);
                    TextRenderer.DrawText(g, "⬇ " + Tr("chat.file.dl"), Bold(8.5f), b, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
        }

        // بطاقة الفيديو المصغّرة في الفقاعة مع زر التشغيل
        private sealed class VideoTile : Control
        {
            private readonly ChatPanel _p;
            private readonly ChatMessage _m;
            private readonly string _thumb;
            public VideoTile(ChatPanel p, ChatMessage m)
            {
                _p = p; _m = m; DoubleBuffered = true;
                // The thumbnail address is built once, only when the video is available, has a
                // thumbnail and Api exists; otherwise the tile paints no picture.
                _thumb = (m.VidOk && m.VidThumb && p.Api != null) ? p.Api.ChatVideoUrl(m.Att, true) : "";
                Cursor = m.VidOk ? Cursors.Hand : Cursors.Default;
                Size = new Size(300, 170);
            }
            public Size Fit(int maxW)
            {
                // An expired video gets a short 40 px strip between 120 and 220 wide.
                if (!_m.VidOk) return new Size(Math.Max(120, Math.Min(maxW, 220)), 40);
                // Missing attachment dimensions fall back to a 16:9 shape.
                int rw = _m.AttW > 0 ? _m.AttW : 16, rh = _m.AttH > 0 ? _m.AttH : 9;
                int w = Math.Max(160, Math.Min(maxW, 320));
                // Height follows the aspect ratio; a 1080 × 1920 video at maxW 400 gives w = 320
                // and h = 568, which is capped to 240, and w becomes 135. Height never goes below
                // 90.
                int h = (int)(w * (double)rh / rw);
                if (h > 240) { h = 240; w = Math.Max(120, (int)(h * (double)rw / rh)); }
                return new Size(w, Math.Max(90, h));
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Rectangle box = new Rectangle(0, 0, Width - 1, Height - 1);
                if (!_m.VidOk)
                {
                    Round(g, box, 10, Card, Line);
                    TextRenderer.DrawText(g, "🎬  " + Tr("chat.vid.expired"), Reg(9f), ClientRectangle, Faint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    return;
                }
                using (var gp = Path(box, 10))
                {
                    g.SetClip(gp);
                    using (SolidBrush bg = new SolidBrush(Color.FromArgb(11, 13, 18))) g.FillPath(bg, gp);
                    Image im = string.IsNullOrEmpty(_thumb) ? null : _p.CachedRemote(_thumb);
                    if (im != null)
                    {
                        // Unlike the image thumbnail, this uses the larger ratio so the picture
                        // covers the whole tile and the clip crops the rest: 640 × 480 in 300 ×
                        // 170 scales by 0.469 to 300 × 225, starting 27 px above the top.
                        double s = Math.Max((double)Width / im.Width, (double)Height / im.Height);
                        int dw = (int)(im.Width * s), dh = (int)(im.Height * s);
                        g.DrawImage(im, (Width - dw) / 2, (Height - dh) / 2, dw, dh);
                    }
                    int barH = 24;
                    using (SolidBrush bb = new SolidBrush(Color.FromArgb(170, 0, 0, 0))) g.FillRectangle(bb, 0, Height - barH, Width, barH);
                    // Negative time left is treated as 0.
                    int left = Math.Max(0, _m.VidLeft);
                    // An hour or more rounds to the nearest hour, 5400 → 2; less than that shows
                    // whole minutes, floored and at least 1, so 90 → 1.
                    string ttl = left >= 3600 ? Tr("chat.vid.left", (left + 1800) / 3600) : Tr("chat.vid.leftm", Math.Max(1, left / 60));
                    string info = MinSec(_m.VidDur) + "  ·  " + (_m.VidSize / 1048576.0).ToString("0.0") + " MB  ·  " + ttl;
                    TextRenderer.DrawText(g, info, Reg(8.5f), new Rectangle(8, Height - barH, Width - 16, barH), Color.FromArgb(232, 234, 238), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    // The clip is reset before the border is drawn so the outline is not cut off.
                    g.ResetClip();
                    using (Pen pn = new Pen(Line)) g.DrawPath(pn, gp);
                }
                // The 24 in cy matches barH, centring the play button in the area above the info
                // bar, 2 px lower; its radius is 26.
                int cr = 26, cx = Width / 2, cy = (Height - 24) / 2 + 2;
                using (SolidBrush f = new SolidBrush(Color.FromArgb(190, 0, 0, 0))) g.FillEllipse(f, cx - cr, cy - cr, cr * 2, cr * 2);
                using (Pen rg = new Pen(Color.FromArgb(220, 255, 255, 255), 2f)) g.DrawEllipse(rg, cx - cr, cy - cr, cr * 2, cr * 2);
                var tri = new Point[] { new Point(cx - 8, cy - 12), new Point(cx - 8, cy + 12), new Point(cx + 13, cy) };
                using (SolidBrush wh = new SolidBrush(Color.White)) g.FillPolygon(wh, tri);
            }
        }

        // لوحة ذات زوايا دائرية بخلفية محدّدة
        private sealed class RoundBox : Panel
        {
            private readonly Color _bg;
            private readonly int _r;
            /// <summary>
            /// A transparent background lets the parent show outside the rounded corners.
            /// </summary>
            public RoundBox(Color bg, int r) { _bg = bg; _r = r; DoubleBuffered = true; BackColor = Color.Transparent; }
            protected override void OnPaint(PaintEventArgs e)
            {
                Round(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), _r, _bg, Line);
            }
            /// <summary>
            /// Painting depends on the size, so a resize repaints the whole box.
            /// </summary>
            protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }
        }

        // شريط البطاقة: صورتي + اسمي + ترس الإعدادات
        private sealed partial class MineBar : Panel
        {
            private readonly ChatPanel _p;
            private readonly AvatarBox _av;
            private readonly Label _name, _sub;
            private readonly Button _gear;
            private Control _fav;
            private Control _nameFx; // الاسم داخل «صف الاسم»
            /// <summary>
            /// 54 matches the left edge of the name and sub labels.
            /// </summary>
            private int _nameX = 54;
            public MineBar(ChatPanel p)
            {
                _p = p; DoubleBuffered = true;
                BackColor = Card;
                // The 34 px avatar at x = 12 ends at 46, leaving an 8 px gap before the labels at
                // 54.
                _av = new AvatarBox(p) { Size = new Size(34, 34), Location = new Point(12, 11) };
                _name = new Label { ForeColor = Ink, Font = Bold(9.5f), AutoSize = false, Location = new Point(54, 10), AutoEllipsis = true };
                _sub = new Label { ForeColor = Soft, Font = Reg(8f), AutoSize = false, Location = new Point(54, 28), AutoEllipsis = true };
                _gear = new Button { Text = "⚙", Size = new Size(30, 30), FlatStyle = FlatStyle.Flat, BackColor = Card, ForeColor = Soft, Font = Reg(11f), Cursor = Cursors.Hand };
                _gear.FlatAppearance.BorderSize = 0; _gear.FlatAppearance.MouseOverBackColor = Hover;
                // The gear opens the user's own menu, while both the picture and the name open the
                // user's own profile.
                _gear.Click += delegate { _p.ShowMyMenu(); };
                _av.Cursor = Cursors.Hand;
                _av.Click += delegate { _p.OpenMyProfile(); };       // صورتي
                _name.Cursor = Cursors.Hand;
                _name.Click += delegate { _p.OpenMyProfile(); };     // اسمي
                Controls.AddRange(new Control[] { _av, _name, _sub, _gear });
                Paint += delegate(object s, PaintEventArgs e)
                {
                    // Draws a one-pixel divider along the top edge that separates the bar from the
                    // content above.
                    using (Pen pn = new Pen(Line)) e.Graphics.DrawLine(pn, 0, 0, Width, 0);
                };
            }
        }

    }
}
