/*
 * Paints two chat-panel controls by hand with GDI+. FramedAvatar centres an avatar image in its
 * client area, puts a ring or frame image around it according to the style's Type, and then lays a
 * status dot on top. NameFxLabel sizes itself to its text and registers with the owning ChatPanel
 * when its style names an animation. It provides helpers that fill the text with a tiled cyclic
 * gradient or a solid colour, and that draw particles driven by the clock. Particle positions come
 * only from Environment.TickCount and the particle index, so each repaint recomputes the whole
 * frame without stored per-particle state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Update
{
    internal sealed partial class ChatPanel : Panel
    {
        private sealed partial class FramedAvatar : Control
        {
            /// <summary>
            /// Draws the avatar first, then the ring or frame chosen by the style Type, then the
            /// status dot; this order decides which layer covers which.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int cx = Width / 2, cy = Height / 2;
                // Only "image" styles shrink the avatar inside its frame, and a non-positive
                // AvScale falls back to 1.0. Example: _base 40 with AvScale 0.8 gives avSize 32,
                // and the Math.Max keeps it at least 8 pixels.
                double inner = (_st.Type == "image") ? (_st.AvScale <= 0 ? 1.0 : _st.AvScale) : 1.0;
                int avSize = Math.Max(8, (int)Math.Round(_base * inner));
                Image avImg = _p.AvatarImage(_kind, _val, _name, avSize);
                // fa is the frame's side length, which defaults to 1.5 times _base when Scale is
                // not positive, so a base of 40 gives 60. Ox and Oy are fractions of fa: Ox 0.1
                // with fa 60 moves the avatar 6 pixels right.
                int fa = (int)Math.Round(_base * (_st.Scale <= 0 ? 1.5 : _st.Scale));
                int ox = (_st.Type == "image") ? (int)Math.Round(_st.Ox * fa) : 0, oy = (_st.Type == "image") ? (int)Math.Round(_st.Oy * fa) : 0;
                if (_st.Type == "ring")
                {
                    // The ring is drawn before the avatar so the avatar image covers its inner
                    // part.
                    _p.DrawRing(g, cx, cy, avSize, _st);
                    if (avImg != null) g.DrawImage(avImg, cx - avSize / 2, cy - avSize / 2, avSize, avSize);
                }
                else if (_st.Type == "image")
                {
                    // The avatar is drawn first and the frame after it, so the frame artwork
                    // overlaps the shifted avatar.
                    if (avImg != null) g.DrawImage(avImg, cx - avSize / 2 + ox, cy - avSize / 2 + oy, avSize, avSize);
                    Image frm = _p.FrameImage(_st.Image);
                    if (frm != null) g.DrawImage(frm, cx - fa / 2, cy - fa / 2, fa, fa);
                }
                else
                {
                    // Any other Type draws the bare avatar with no decoration.
                    if (avImg != null) g.DrawImage(avImg, cx - avSize / 2, cy - avSize / 2, avSize, avSize);
                }
                // A negative status hides the dot entirely.
                if (_status >= 0)
                {
                    // The dot is a third of the avatar and at least 8 pixels, so avSize 32 gives
                    // 10. It is anchored to the avatar's bottom-right corner and shifted by the
                    // same ox/oy, which keeps it on the moved avatar.
                    int dot = Math.Max(8, avSize / 3);
                    int dx = cx + avSize / 2 - dot + ox, dy = cy + avSize / 2 - dot + oy;
                    // A larger ellipse in Rail is filled first, leaving a 2-pixel rim that
                    // separates the dot from the avatar underneath.
                    using (SolidBrush sep = new SolidBrush(Rail)) g.FillEllipse(sep, dx - 2, dy - 2, dot + 4, dot + 4);
                    // Status 1, 2 and 3 map to Good, Afk and Accent, and every other non-negative
                    // value falls back to Faint.
                    using (SolidBrush db = new SolidBrush(_status == 1 ? Good : _status == 2 ? Afk : _status == 3 ? Accent : Faint))
                        g.FillEllipse(db, dx, dy, dot, dot);
                }
            }
        }

        // 做成皮肤的昵称字：彩虹/闪烁/发光/挂件持续动
        private sealed partial class NameFxLabel : Control
        {
            private readonly ChatPanel _p;
            private readonly ShopStyle _st;
            private readonly Font _font;
            private readonly Color _base;
            private readonly int _topPad;
            public NameFxLabel(ChatPanel p, ShopStyle st, string text, Font font, Color baseColor, int topPad = 0)
            {
                _p = p; _st = st; _font = font; _base = baseColor; _topPad = topPad;
                DoubleBuffered = true; Cursor = Cursors.Hand;
                Text = text;
                // The control is sized once from the measured text, with 6 extra pixels of width,
                // 2 of height and topPad added above.
                Size sz = TextRenderer.MeasureText(text, font);
                Size = new Size(sz.Width + 6, sz.Height + 2 + topPad);
                string a = st.Anim;
                // The label is registered with the panel only for the listed animation names or
                // names contained in PARTS; any other Anim value leaves it unregistered.
                if (a == "shimmer" || a == "rainbow" || a == "glow" || a == "neon" || a == "pulse" || a == "glitch" || a == "flame" || a == "wave" || PARTS.Contains(a)) p.RegisterAnim(this);
            }
            /// <summary>
            /// Returns the fractional part, which stays in [0,1) even for negative input: -0.25
            /// gives 0.75.
            /// </summary>
            private static double Frac(double v) { return v - Math.Floor(v); }
            /// <summary>
            /// Adds 90 to each channel, caps it at 255 and keeps alpha, so (200,100,50) becomes
            /// (255,190,140).
            /// </summary>
            private static Color Lighten(Color c) { return Color.FromArgb(c.A, Math.Min(255, c.R + 90), Math.Min(255, c.G + 90), Math.Min(255, c.B + 90)); }
            /// <summary>
            /// Picks the colour at position t along the list, which must not be empty. With three
            /// colours and t 0.75: f is 1.5, i is 1 and r is 0.5, giving the midpoint of cols[1]
            /// and cols[2]. Alpha is always forced to 255.
            /// </summary>
            private static Color Lerp(List<Color> cols, float t)
            {
                if (cols.Count == 1) return cols[0];
                if (t <= 0f) return cols[0];
                if (t >= 1f) return cols[cols.Count - 1];
                float f = t * (cols.Count - 1); int i = (int)f; float r = f - i;
                Color a = cols[i], b = cols[Math.Min(i + 1, cols.Count - 1)];
                return Color.FromArgb(255, (int)(a.R + (b.R - a.R) * r), (int)(a.G + (b.G - a.G) * r), (int)(a.B + (b.B - a.B) * r));
            }
            /// <summary>
            /// Two circles side by side make the lobes and a triangle below them makes the point.
            /// cx is the horizontal centre, cy sits near the top, and r is 0.55 of sz.
            /// </summary>
            private static void DrawHeart(Graphics g, float cx, float cy, float sz, Color c)
            {
                float r = sz * 0.55f;
                using (SolidBrush b = new SolidBrush(c))
                {
                    g.FillEllipse(b, cx - r, cy - r * 0.2f, r, r);
                    g.FillEllipse(b, cx, cy - r * 0.2f, r, r);
                    g.FillPolygon(b, new[] { new PointF(cx - r * 0.95f, cy + r * 0.35f), new PointF(cx + r * 0.95f, cy + r * 0.35f), new PointF(cx + r * 0.05f, cy + r * 1.35f) });
                }
            }
            /// <summary>
            /// Two or more colours produce a moving-free horizontal gradient across the text; a
            /// single colour uses a solid brush, and an empty list fails on cols[0].
            /// </summary>
            private void DrawBase(Graphics g, List<Color> cols, float tx, float ty)
            {
                if (cols.Count >= 2)
                {
                    // The first colour is appended again so the last stop blends back into the
                    // first. Red and blue become red, blue, red at positions 0, 0.5 and 1, so the
                    // tiled repeat has no hard seam.
                    List<Color> cyc = new List<Color>(cols); cyc.Add(cyc[0]);
                    // The gradient spans the control width, at least 8 pixels, at angle 0. The two
                    // White end colours are overridden by InterpolationColors below.
                    using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(8, Width), 1), Color.White, Color.White, 0f))
                    {
                        ColorBlend cb = new ColorBlend(cyc.Count);
                        for (int i = 0; i < cyc.Count; i++) { cb.Colors[i] = cyc[i]; cb.Positions[i] = (float)i / (cyc.Count - 1); }
                        br.InterpolationColors = cb; br.WrapMode = WrapMode.Tile;
                        g.DrawString(Text, _font, br, tx, ty);
                    }
                }
                else using (SolidBrush b = new SolidBrush(cols[0])) g.DrawString(Text, _font, b, tx, ty);
            }
            /// <summary>
            /// Every particle is computed from its index and the clock. Even indices take c1 and
            /// odd indices take c2, and an unrecognised type draws nothing.
            /// </summary>
            private void DrawParticles(Graphics g, string type, Color c1, Color c2)
            {
                int w = Width, h = Height;
                int count = (type == "confetti" || type == "snow" || type == "spark") ? 7 : 6;
                long now = (uint)Environment.TickCount;
                for (int i = 0; i < count; i++)
                {
                    // Multiples of the golden ratio spread the particles across the width with a
                    // 3-pixel margin. With w 100, index 0 lands near 61.1 and index 1 near 25.2.
                    double x = 3 + Frac((i + 1) * 0.61803) * (Math.Max(10, w) - 6);
                    // Each particle gets its own period, so index 0 uses 1500 ms, index 1 uses
                    // 1771 ms and index 2 uses 2042 ms. Together with the i*337 offset this keeps
                    // the particles out of step; ph is the position within that period.
                    int per = 1500 + (i * 271) % 1400;
                    double ph = (double)((now + i * 337L) % per) / per;
                    float sz = 2f + (i % 3);
                    Color c = (i % 2 == 0) ? c1 : c2;
                    if (type == "ember" || type == "bubble" || type == "butterfly")
                    {
                        // Rising types move from h+2 at ph 0 to -4 at ph 1, so with h 20 they go
                        // from 22 to -4, entering below and leaving above.
                        float y = (float)(h - ph * (h + 6)) + 2;
                        // The sine fades each particle in and out, with a peak of 230 halfway
                        // through its cycle.
                        int a = (int)(230 * Math.Sin(ph * Math.PI)); if (a < 0) a = 0;
                        float sx = (float)(Math.Sin(ph * 6.28 + i) * 4);
                        if (type == "bubble")
                            using (Pen p = new Pen(Color.FromArgb(a, c), 1.2f)) g.DrawEllipse(p, (float)x + sx, y, sz + 1, sz + 1);
                        else if (type == "butterfly")
                        {
                            // The wing width swings between 40% and 100% of sz to suggest
                            // flapping.
                            float fs = (float)(sz * (0.4 + 0.6 * Math.Abs(Math.Sin(ph * 12))));
                            using (SolidBrush b = new SolidBrush(Color.FromArgb(a, c))) g.FillEllipse(b, (float)x + sx - fs, y, fs * 2, sz + 1);
                        }
                        else
                        {
                            // An ember is a faint halo at a third of the alpha with a brighter
                            // core drawn over it.
                            using (SolidBrush b = new SolidBrush(Color.FromArgb(a / 3, c))) g.FillEllipse(b, (float)x + sx - 1.5f, y - 1.5f, sz + 3, sz + 3);
                            using (SolidBrush b = new SolidBrush(Color.FromArgb(a, c))) g.FillEllipse(b, (float)x + sx, y, sz, sz);
                        }
                    }
                    else if (type == "snow" || type == "confetti")
                    {
                        // Falling types move from -3 down to h+3 as the phase advances.
                        float y = (float)(ph * (h + 6)) - 3;
                        int a = (int)(220 * Math.Sin(ph * Math.PI)); if (a < 0) a = 0;
                        float sx = (float)(Math.Sin(ph * 6.28 + i) * 5);
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(a, c)))
                        {
                            if (type == "confetti")
                            {
                                // Save and Restore bracket the rotation so it does not carry over
                                // into later particles or the text.
                                GraphicsState gs = g.Save();
                                g.TranslateTransform((float)x + sx, y);
                                g.RotateTransform((float)(ph * 360 + i * 40));
                                g.FillRectangle(b, -sz / 2, -sz / 2, sz, sz * 0.7f);
                                g.Restore(gs);
                            }
                            else g.FillEllipse(b, (float)x + sx, y, sz, sz);
                        }
                    }
                    else if (type == "spark")
                    {
                        // Sparks keep a fixed height per index and only pulse: size and alpha both
                        // follow a, which runs from 0 to 1.
                        float y = (float)(Frac((i + 1) * 0.371) * h);
                        double a = 0.5 + 0.5 * Math.Sin(ph * 6.28);
                        int al = (int)(235 * a); float sz2 = (float)(sz * a) + 0.5f;
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(al / 3, c2))) g.FillEllipse(b, (float)x - 1, y - 1, sz2 + 2, sz2 + 2);
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(al, c))) g.FillEllipse(b, (float)x, y, sz2, sz2);
                    }
                    else if (type == "firefly")
                    {
                        // Fireflies circle around the vertical middle, and brightness pulses twice
                        // per cycle between 80 and 200.
                        float yc = (float)(h * 0.5 + Math.Sin(ph * 6.28 + i) * h * 0.35);
                        float xx = (float)(x + Math.Cos(ph * 6.28 + i) * 6);
                        int b2 = (int)(200 * (0.4 + 0.6 * (0.5 + 0.5 * Math.Sin(ph * 6.28 * 2))));
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(b2 / 2, c))) g.FillEllipse(b, xx - 2, yc - 2, sz + 4, sz + 4);
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(b2, c))) g.FillEllipse(b, xx, yc, sz, sz);
                    }
                    else if (type == "stars")
                    {
                        float y = (float)(Frac((i + 1) * 0.371) * h);
                        double a = 0.5 + 0.5 * Math.Sin(ph * 6.28);
                        int al = (int)(245 * a); float s = (float)(sz * a) + 1;
                        GraphicsState gs = g.Save();
                        g.TranslateTransform((float)x, y);
                        g.RotateTransform(45f + (float)(ph * 90));
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(al / 3, c2))) g.FillRectangle(b, -s, -s, s * 2, s * 2);
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(al, c))) g.FillRectangle(b, -s / 2, -s / 2, s, s);
                        g.Restore(gs);
                    }
                    else if (type == "rain")
                    {
                        float y = (float)(ph * (h + 8)) - 4;
                        int a = (int)(200 * Math.Sin(ph * Math.PI)); if (a < 0) a = 0;
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(a, c))) g.FillRectangle(b, (float)x, y, 1, sz + 2);
                    }
                    else if (type == "petals")
                    {
                        float y = (float)(ph * (h + 6)) - 3;
                        int a = (int)(210 * Math.Sin(ph * Math.PI)); if (a < 0) a = 0;
                        float sx = (float)(Math.Sin(ph * 6.28 + i) * 6);
                        GraphicsState gs = g.Save();
                        g.TranslateTransform((float)x + sx, y);
                        g.RotateTransform((float)(ph * 300 + i * 50));
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(a, c))) g.FillEllipse(b, -sz / 2, -sz, sz, sz * 2);
                        g.Restore(gs);
                    }
                    else if (type == "hearts")
                    {
                        float y = (float)(h - ph * (h + 6)) + 2;
                        int a = (int)(225 * Math.Sin(ph * Math.PI)); if (a < 0) a = 0;
                        float sx = (float)(Math.Sin(ph * 6.28 + i) * 4);
                        DrawHeart(g, (float)x + sx, y, sz + 2, Color.FromArgb(a, c));
                    }
                    else if (type == "smoke")
                    {
                        float y = (float)(h - ph * (h + 8)) + 2;
                        int a = (int)(85 * Math.Sin(ph * Math.PI)); if (a < 0) a = 0;
                        float s = sz + (float)(ph * 6);
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(a, c))) g.FillEllipse(b, (float)x - s / 2, y, s, s);
                    }
                    else if (type == "lightning")
                    {
                        // A bolt shows for 150 ms out of every 1200 ms, offset by 190 ms per
                        // index; it ignores ph.
                        if ((now + i * 190) % 1200 < 150)
                        {
                            float xx = (float)x;
                            float y0 = (float)(Frac((i + 1) * 0.31) * h * 0.25);
                            float y1 = y0 + h * 0.6f;
                            float ym = (y0 + y1) / 2f;
                            float dx = (i % 2 == 0) ? 3 : -3;
                            // A wide, faint stroke behind a thin zigzag gives the bolt a glow.
                            using (Pen p = new Pen(Color.FromArgb(70, c2), 3f)) g.DrawLine(p, xx, y0, xx, y1);
                            using (Pen p = new Pen(Color.FromArgb(235, c), 1.4f)) g.DrawLines(p, new[] { new PointF(xx, y0), new PointF(xx + dx, ym), new PointF(xx, y1) });
                        }
                    }
                    else if (type == "coins")
                    {
                        float y = (float)(ph * (h + 6)) - 3;
                        int a = (int)(220 * Math.Sin(ph * Math.PI)); if (a < 0) a = 0;
                        // The width follows the absolute cosine to mimic a spinning coin seen
                        // edge-on.
                        float cw = (float)(Math.Abs(Math.Cos(ph * 10)) * (sz + 1)) + 1;
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(a / 2, c2))) g.FillEllipse(b, (float)x - cw / 2 - 1, y - 1, cw + 2, sz + 3);
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(a, c))) g.FillEllipse(b, (float)x - cw / 2, y, cw, sz + 1);
                    }
                    else if (type == "orbit")
                    {
                        // All orbit particles share one 3000 ms cycle and are spaced evenly, so
                        // six particles sit 60 degrees apart on an ellipse spanning 42% of the
                        // width and 40% of the height.
                        double ang = (Environment.TickCount % 3000) / 3000.0 * 2 * Math.PI + i * (2 * Math.PI / Math.Max(1, count));
                        float cx = w / 2f, cy2 = h / 2f; float rx = w * 0.42f, ry = h * 0.4f;
                        float px = cx + (float)(Math.Cos(ang) * rx), py = cy2 + (float)(Math.Sin(ang) * ry);
                        // Alpha ranges from 60 to 240 and is brighter on the lower half, where the
                        // sine is positive.
                        int al = 150 + (int)(90 * Math.Sin(ang));
                        Color cc = (i % 2 == 0) ? c1 : c2;
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(al / 3, cc))) g.FillEllipse(b, px - 2, py - 2, sz + 4, sz + 4);
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(al, cc))) g.FillEllipse(b, px, py, sz, sz);
                    }
                    else if (type == "matrix")
                    {
                        float y = (float)(ph * (h + 10)) - 5;
                        int a = (int)(230 * Math.Sin(ph * Math.PI)); if (a < 0) a = 0;
                        float tail = h * 0.7f;
                        // The trail fades from transparent to alpha a over 70% of the height. The
                        // 0.1 margins keep the brush's two points apart even when the tail is
                        // zero.
                        using (LinearGradientBrush br = new LinearGradientBrush(new PointF((float)x, y - tail - 0.1f), new PointF((float)x, y + 0.1f), Color.FromArgb(0, c), Color.FromArgb(a, c)))
                        using (Pen p = new Pen(br, 1.6f)) g.DrawLine(p, (float)x, y - tail, (float)x, y);
                        // The head uses a fixed pale green with slightly more alpha, capped at
                        // 255.
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(Math.Min(255, a + 30), 220, 255, 220))) g.FillEllipse(b, (float)x - 1, y - 1, 2.4f, 2.4f);
                    }
                    else if (type == "fireworks")
                    {
                        // All sparks share one 1500 ms burst. The radius grows to 0.6 of the
                        // smaller side, stretched 1.3 times horizontally, while alpha falls from
                        // 235 to 0. With w 100 and h 20, that reaches 12 pixels vertically and
                        // 15.6 horizontally.
                        double bp = (now % 1500) / 1500.0;
                        float cx = w / 2f, cy2 = h / 2f;
                        double ang = i * (2 * Math.PI / Math.Max(1, count));
                        float sx = (float)(bp * Math.Min(w, h) * 0.6); float px = cx + (float)(Math.Cos(ang) * sx * 1.3), py = cy2 + (float)(Math.Sin(ang) * sx);
                        int a = (int)(235 * (1 - bp)); if (a < 0) a = 0;
                        // Colours cycle through c, c2 and a lightened c.
                        Color cc = (i % 3 == 0) ? c : (i % 3 == 1) ? c2 : Lighten(c);
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(a / 3, cc))) g.FillEllipse(b, px - 1.5f, py - 1.5f, sz + 3, sz + 3);
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(a, cc))) g.FillEllipse(b, px, py, sz, sz);
                    }
                }
            }
        }
    }
}
