/*
 * Paints the chat panel's custom controls: animated name labels, avatars with a status dot, remote
 * image thumbnails, rounded boxes, and a panel that keeps its scroll position when a child gains
 * focus. NameFxLabel.OnPaint chooses an effect from _st.Anim. Names in PARTS draw particles behind
 * the text and then call DrawBase. Every other effect draws the text itself with offset copies,
 * gradients or per-character passes. Each animation is computed from Environment.TickCount during
 * the paint, so no frame state is kept and motion advances only when the control repaints.
 * AvatarBox and ImageThumb get their bitmaps from the owning ChatPanel (CircleClip, AvatarImage,
 * CachedRemote) and only handle layout and drawing.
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
        private sealed partial class NameFxLabel : Control
        {
            /// <summary>
            /// Membership here is what sends OnPaint to DrawParticles. A name listed here without a
            /// matching branch in DrawParticles draws no particles but still gets DrawBase. The set
            /// uses the default string comparer, so lookups are case-sensitive.
            /// </summary>
            private static readonly System.Collections.Generic.HashSet<string> PARTS =
                new System.Collections.Generic.HashSet<string>
                {
                    "ember", "spark", "snow", "firefly", "bubble", "confetti",
                    "butterfly", "stars", "rain", "petals", "hearts", "smoke",
                    "lightning", "coins", "orbit", "matrix", "fireworks"
                };

            /// <summary>
            /// Draws n particles, each with a horizontal slot that never changes and a phase u in
            /// [0,1) taken from the clock. The phase uses a per-particle period and offset, so
            /// particles move out of step with each other. Each type branch turns u into position,
            /// size and alpha. Most branches fade in and out with sin(u*PI) so a particle is
            /// invisible where its cycle wraps.
            /// </summary>
            private void DrawParticles(System.Drawing.Graphics g, string type,
                                       System.Drawing.Color c1, System.Drawing.Color c2)
            {
                int W = Width, H = Height;
                // density per type
                int n = (type == "confetti" || type == "snow" || type == "spark") ? 7 : 6;
                // Masking off the sign bit keeps the tick non-negative after Environment.TickCount
                // wraps, so every remainder below stays in [0, period).
                long tick = Environment.TickCount & int.MaxValue;

                for (int i = 0; i < n; i++)
                {
                    // The 3 offset and the -6 leave a margin of about 3 px at each side.
                    // Math.Max(10, W) keeps the span at least 4 px on a very narrow control.
                    double x = 3 + (Frac((i + 1) * 0.61803) * (Math.Max(10, W) - 6));
                    // The multiplication happens before the modulo, so i=0 gives 1500, i=1 gives
                    // 1771, i=2 gives 2042 and i=6 gives 1500+226=1726 ms.
                    int period = 1500 + i * 271 % 1400;
                    // Example: with tick 5000 and i=1, (5000+337) % 1771 = 24, so u is about 0.014
                    // and that particle has just started its cycle.
                    double u = (double)((tick + i * 337L) % period) / period; // 0..1 lifecycle
                    // Sizes cycle 2, 3, 4 px by index, and colours alternate between c1 for even
                    // indexes and c2 for odd ones.
                    float size = 2f + (i % 3);
                    System.Drawing.Color col = (i % 2 == 0) ? c1 : c2;

                    // The rising types move y from H+2 at u=0 to -4 at u=1, starting just below
                    // the bottom edge and leaving just above the top.
                    if (type == "ember" || type == "bubble" || type == "butterfly")
                    {
                        // rise from bottom to top while fading at both ends
                        float y = (float)(H - u * (H + 6)) + 2;
                        // Alpha is 0 at both ends of the cycle and 230 at u=0.5. The clamp keeps
                        // Color.FromArgb from throwing on a negative value.
                        int alpha = (int)(230 * Math.Sin(u * Math.PI));
                        if (alpha < 0) alpha = 0;
                        // Horizontal sway of up to ±4 px, one full swing per cycle, with the phase
                        // shifted by the index so neighbours don't sway together.
                        float wob = (float)(Math.Sin(u * 6.28 + i) * 4);
                        if (type == "bubble")
                        {
                            // A bubble is drawn only as an outline ring, one pixel larger than the
                            // base size.
                            using (System.Drawing.Pen p = new System.Drawing.Pen(
                                System.Drawing.Color.FromArgb(alpha, col), 1.2f))
                                g.DrawEllipse(p, (float)x + wob, y, size + 1, size + 1);
                        }
                        else if (type == "butterfly")
                        {
                            // The width swings between 0.4×size and size. |sin(u*12)| peaks about
                            // four times per cycle, which gives the wing flaps. The ellipse is
                            // centred on x+wob.
                            float flap = (float)(size * (0.4 + 0.6 * Math.Abs(Math.Sin(u * 12))));
                            using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                                System.Drawing.Color.FromArgb(alpha, col)))
                                g.FillEllipse(b, (float)x + wob - flap, y, flap * 2, size + 1);
                        }
                        else
                        {
                            // An ember is a halo at one-third alpha, 3 px wider than the core and
                            // shifted by 1.5 px. This puts the centres of halo and core at the
                            // same point.
                            using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                                System.Drawing.Color.FromArgb(alpha / 3, col)))
                                g.FillEllipse(b, (float)x + wob - 1.5f, y - 1.5f, size + 3, size + 3);
                            using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                                System.Drawing.Color.FromArgb(alpha, col)))
                                g.FillEllipse(b, (float)x + wob, y, size, size);
                        }
                    }
                    else if (type == "snow" || type == "confetti")
                    {
                        // Falling types go the other way, from y=-3 at u=0 to H+3 at u=1.
                        float y = (float)(u * (H + 6)) - 3;
                        int alpha = (int)(220 * Math.Sin(u * Math.PI));
                        if (alpha < 0) alpha = 0;
                        float wob = (float)(Math.Sin(u * 6.28 + i) * 5);
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(alpha, col)))
                        {
                            if (type == "confetti")
                            {
                                // Save/Restore bracket the translate and rotate, so the rotation
                                // does not carry over to later particles or to the text that
                                // DrawBase paints.
                                System.Drawing.Drawing2D.GraphicsState st = g.Save();
                                g.TranslateTransform((float)x + wob, y);
                                // One full turn per cycle, plus a 40° start offset per particle.
                                // The rectangle is drawn around the origin, so it spins about its
                                // own centre.
                                g.RotateTransform((float)(u * 360 + i * 40));
                                g.FillRectangle(b, -size / 2, -size / 2, size, size * 0.7f);
                                g.Restore(st);
                            }
                            else
                            {
                                g.FillEllipse(b, (float)x + wob, y, size, size);
                            }
                        }
                    }
                    else if (type == "spark")
                    {
                        // pop in place, then fade (twinkle)
                        float sx = (float)x;
                        // A spark stays at a fixed point. The second fraction gives it a y inside
                        // the control, and only its size and alpha pulse.
                        float sy = (float)(Frac((i + 1) * 0.371) * H);
                        // tw runs 0..1 once per cycle. At u=0.75 it is 0, so alpha is 0 and the
                        // dot shrinks to 0.5 px. At u=0.25 it reaches full size and an alpha of
                        // 235.
                        double tw = 0.5 + 0.5 * Math.Sin(u * 6.28);
                        int alpha = (int)(235 * tw);
                        float s = (float)(size * tw) + 0.5f;
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(alpha / 3, c2)))
                            g.FillEllipse(b, sx - 1, sy - 1, s + 2, s + 2);
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(alpha, col)))
                            g.FillEllipse(b, sx, sy, s, s);
                    }
                    else if (type == "firefly")
                    {
                        // A firefly circles its x slot: ±6 px across and ±35% of the height around
                        // the vertical centre, one loop per cycle.
                        float fy = (float)(H * 0.5 + Math.Sin(u * 6.28 + i) * (H * 0.35));
                        float fx = (float)(x + Math.Cos(u * 6.28 + i) * 6);
                        // Brightness pulses twice per loop, from 80 up to 200. The halo uses half
                        // of that alpha.
                        int a = (int)(200 * (0.4 + 0.6 * (0.5 + 0.5 * Math.Sin(u * 6.28 * 2))));
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(a / 2, col)))
                            g.FillEllipse(b, fx - 2, fy - 2, size + 4, size + 4);
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(a, col)))
                            g.FillEllipse(b, fx, fy, size, size);
                    }
                    else if (type == "stars")
                    {
                        // Stars use the same fixed positions as sparks. They twinkle by the same
                        // tw curve but are drawn as rotated squares.
                        float sx = (float)x;
                        float sy = (float)(Frac((i + 1) * 0.371) * H);
                        double tw = 0.5 + 0.5 * Math.Sin(u * 6.28);
                        int alpha = (int)(245 * tw);
                        float s = (float)(size * tw) + 1;
                        // diamond / plus-star
                        System.Drawing.Drawing2D.GraphicsState st = g.Save();
                        g.TranslateTransform(sx, sy);
                        // The 45° base turns each square into a diamond, and the added rotation
                        // turns it a further quarter turn over each cycle.
                        g.RotateTransform(45 + (float)(u * 90));
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(alpha / 3, c2)))
                            g.FillRectangle(b, -s, -s, s * 2, s * 2);
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(alpha, col)))
                            g.FillRectangle(b, -s / 2, -s / 2, s, s);
                        g.Restore(st);
                    }
                    else if (type == "rain")
                    {
                        // A raindrop is a 1 px wide vertical streak, size+2 tall. It falls from -4
                        // to H+4 with no sway.
                        float y = (float)(u * (H + 8)) - 4;
                        int a = (int)(200 * Math.Sin(u * Math.PI));
                        if (a < 0) a = 0;
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(a, col)))
                            g.FillRectangle(b, (float)x, y, 1f, size + 2);
                    }
                    else if (type == "petals")
                    {
                        // A petal is an ellipse twice as tall as it is wide, centred on the
                        // origin. It spins 300° while it falls and sways ±6 px.
                        float y = (float)(u * (H + 6)) - 3;
                        int a = (int)(210 * Math.Sin(u * Math.PI));
                        if (a < 0) a = 0;
                        float wob = (float)(Math.Sin(u * 6.28 + i) * 6);
                        System.Drawing.Drawing2D.GraphicsState st = g.Save();
                        g.TranslateTransform((float)x + wob, y);
                        g.RotateTransform((float)(u * 300 + i * 50));
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(a, col)))
                            g.FillEllipse(b, -size / 2, -size, size, size * 2);
                        g.Restore(st);
                    }
                    else if (type == "hearts")
                    {
                        // Hearts rise and fade like embers. DrawHeart gets a size 2 px larger and
                        // the faded colour.
                        float y = (float)(H - u * (H + 6)) + 2;
                        int a = (int)(225 * Math.Sin(u * Math.PI));
                        if (a < 0) a = 0;
                        float wob = (float)(Math.Sin(u * 6.28 + i) * 4);
                        DrawHeart(g, (float)x + wob, y, size + 2,
                            System.Drawing.Color.FromArgb(a, col));
                    }
                    else if (type == "smoke")
                    {
                        // Smoke rises from H+2 to -6, grows from size to size+6 px over the cycle,
                        // and peaks at only 85 alpha so it stays faint.
                        float y = (float)(H - u * (H + 8)) + 2;
                        int a = (int)(85 * Math.Sin(u * Math.PI));
                        if (a < 0) a = 0;
                        // Subtracting s2/2 keeps each puff centred on x while it grows.
                        float s2 = size + (float)(u * 6);
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(a, col)))
                            g.FillEllipse(b, (float)x - s2 / 2, y, s2, s2);
                    }
                    else if (type == "lightning")
                    {
                        // Lightning ignores u and uses its own 1200 ms cycle, offset by 190 ms per
                        // index. A bolt is visible only while the remainder is below 150, which is
                        // one-eighth of the time. For example, particle 2 flashes whenever
                        // (tick+380) % 1200 < 150.
                        long tk = ((long)(Environment.TickCount & int.MaxValue) + i * 190) % 1200;
                        if (tk < 150)
                        {
                            float lx = (float)x;
                            // The bolt starts in the top quarter of the control and runs 60% of
                            // the height downward. It kinks by ±3 px at its midpoint, and the
                            // direction alternates with the index.
                            float y1 = (float)(Frac((i + 1) * 0.31) * H * 0.25);
                            float y2 = y1 + H * 0.6f;
                            float my = (y1 + y2) / 2;
                            float dx = (i % 2 == 0) ? 3 : -3;
                            // glow
                            using (System.Drawing.Pen p = new System.Drawing.Pen(
                                System.Drawing.Color.FromArgb(70, c2), 3f))
                                g.DrawLine(p, lx, y1, lx, y2);
                            // A straight, wide, faint stroke in c2 is drawn first as the glow. The
                            // bright bent core is drawn over it.
                            using (System.Drawing.Pen p = new System.Drawing.Pen(
                                System.Drawing.Color.FromArgb(235, col), 1.4f))
                                g.DrawLines(p, new System.Drawing.PointF[] {
                                    new System.Drawing.PointF(lx, y1),
                                    new System.Drawing.PointF(lx + dx, my),
                                    new System.Drawing.PointF(lx, y2) });
                        }
                    }
                    else if (type == "coins")
                    {
                        // Coins fall like snow. They are centred on x rather than starting at x,
                        // so the spin narrows them symmetrically.
                        float y = (float)(u * (H + 6)) - 3;
                        int a = (int)(220 * Math.Sin(u * Math.PI));
                        if (a < 0) a = 0;
                        // The width follows |cos(u*10)|, so a coin turns edge-on (1 px wide) three
                        // times per fall.
                        float wd = (float)(Math.Abs(Math.Cos(u * 10)) * (size + 1)) + 1; // spin
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(a / 2, c2)))
                            g.FillEllipse(b, (float)x - wd / 2 - 1, y - 1, wd + 2, size + 3);
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(a, col)))
                            g.FillEllipse(b, (float)x - wd / 2, y, wd, size + 1);
                    }
                    else if (type == "orbit")
                    {
                        // Orbit uses its own 3000 ms cycle and spaces the n particles evenly
                        // around the ellipse. A negative remainder after TickCount wraps only
                        // shifts the angle.
                        double ang = (Environment.TickCount % 3000) / 3000.0 * Math.PI * 2
                                     + i * (Math.PI * 2 / Math.Max(1, n));
                        float ecx = W / 2f, ecy = H / 2f;
                        // The ellipse radii are 42% of the width and 40% of the height, centred in
                        // the control.
                        float rx = W * 0.42f, ry = H * 0.40f;
                        float px = (float)(ecx + Math.Cos(ang) * rx);
                        float py = (float)(ecy + Math.Sin(ang) * ry);
                        // Alpha ranges from 60 to 240. It is highest where sin(ang) is positive,
                        // which is the lower half on screen, so the near side of the orbit looks
                        // brighter.
                        int a = 150 + (int)(90 * Math.Sin(ang));
                        System.Drawing.Color oc = (i % 2 == 0) ? col : c2;
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(a / 3, oc)))
                            g.FillEllipse(b, px - 2, py - 2, size + 4, size + 4);
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(a, oc)))
                            g.FillEllipse(b, px, py, size, size);
                    }
                    else if (type == "matrix")
                    {
                        // Digital rain streak
                        float y = (float)(u * (H + 10)) - 5;
                        // The matrix streak's head moves from -5 to H+5. The streak trails 70% of
                        // the height above it and fades to transparent at its tail.
                        int a = (int)(230 * Math.Sin(u * Math.PI));
                        if (a < 0) a = 0;
                        // The extra 0.1 px at each gradient end keeps the two brush points apart
                        // even when the height is zero.
                        float streakLen = H * 0.7f;
                        using (System.Drawing.Drawing2D.LinearGradientBrush lb =
                            new System.Drawing.Drawing2D.LinearGradientBrush(
                                new System.Drawing.PointF((float)x, y - streakLen - 0.1f),
                                new System.Drawing.PointF((float)x, y + 0.1f),
                                System.Drawing.Color.FromArgb(0, col),
                                System.Drawing.Color.FromArgb(a, col)))
                        using (System.Drawing.Pen pen = new System.Drawing.Pen(lb, 1.6f))
                            g.DrawLine(pen, (float)x, y - streakLen, (float)x, y);
                        // The head dot has a fixed pale green colour, whatever the palette. Its
                        // alpha is 30 higher than the streak's and capped at 255.
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(Math.Min(255, a + 30), 220, 255, 220)))
                            g.FillEllipse(b, (float)x - 1, y - 1, 2.4f, 2.4f);
                    }
                    else if (type == "fireworks")
                    {
                        // Radial burst from control center, restarts every 1.5s
                        double cyc = ((Environment.TickCount & int.MaxValue) % 1500) / 1500.0;
                        // Every fireworks particle starts from the control centre, and all of them
                        // share one 1500 ms burst.
                        float cx = W / 2f, cy = H / 2f;
                        // Directions are evenly spread, so with n=6 the particles fly out 60°
                        // apart.
                        double dir = i * (Math.PI * 2 / Math.Max(1, n));
                        // The reach grows linearly to 60% of the smaller side. The 1.3 factor on x
                        // stretches the burst sideways to suit a wide label.
                        float reach = (float)(cyc * Math.Min(W, H) * 0.6);
                        float ex = cx + (float)(Math.Cos(dir) * reach * 1.3);
                        float ey = cy + (float)(Math.Sin(dir) * reach);
                        // Particles fade from 235 to 0 as they reach the edge of the burst, so the
                        // restart at cyc=0 is not visible.
                        int a = (int)(235 * (1 - cyc));
                        if (a < 0) a = 0;
                        // The colour rotates through col, c2 and a lightened col by index mod 3.
                        System.Drawing.Color bc2 = (i % 3 == 0) ? col : (i % 3 == 1 ? c2 : Lighten(col));
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(a / 3, bc2)))
                            g.FillEllipse(b, ex - 1.5f, ey - 1.5f, size + 3, size + 3);
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(a, bc2)))
                            g.FillEllipse(b, ex, ey, size, size);
                    }
                }
            }

            /// <summary>
            /// The branches are checked in a fixed order, and the first match wins. Particles come
            /// first, then the text effects, then glow/neon. After that, any palette with two or
            /// more colours takes the gradient branch, so a multi-colour "pulse" style is drawn as
            /// a static gradient.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                System.Drawing.Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Falling back to _base when no colours are set means cols[0] always exists in
                // every branch below.
                List<System.Drawing.Color> cols = (_st.Colors.Count > 0) ? _st.Colors
                    : new List<System.Drawing.Color> { _base };
                // All effects draw from the same text origin: 2 px in from the left, and _topPad
                // plus 1 px down.
                float x = 2, y = 1 + _topPad;
                string an = _st.Anim;

                // ---- Particle effects (AnimFx type) ----
                if (PARTS.Contains(an))
                {
                    // The second particle colour is the glow colour if one is set, otherwise the
                    // second palette colour, otherwise the first.
                    DrawParticles(g, an, cols[0],
                        _st.Glow ?? (cols.Count > 1 ? cols[1] : cols[0]));
                    // DrawBase runs after the particles, so whatever it paints lands on top of
                    // them.
                    DrawBase(g, cols, x, y);
                    return;
                }
                // ---- Glitch: RGB channel split, faint flicker ----
                if (an == "glitch")
                {
                    // Glitch draws cyan and red copies on either side of the text. The flicker is
                    // active for 70 of every 420 ms.
                    long t = Environment.TickCount & int.MaxValue;
                    bool flick = (t % 420) < 70;
                    // During a flicker, off switches sign every 30 ms. Example: at t=845 the
                    // flicker is active, 845/30=28 is even, so off=1.6. Both channel copies then
                    // land exactly on x, and with -1.6 they spread to ±3.2 px. Outside a flicker
                    // they sit at ±1.6 px.
                    float off = flick ? ((t / 30) % 2 == 0 ? 1.6f : -1.6f) : 0f;
                    using (System.Drawing.SolidBrush r = new System.Drawing.SolidBrush(
                        System.Drawing.Color.FromArgb(200, 0, 240, 255)))
                        g.DrawString(Text, _font, r, x - 1.6f + off, y + (flick ? 0.6f : 0f));
                    using (System.Drawing.SolidBrush r = new System.Drawing.SolidBrush(
                        System.Drawing.Color.FromArgb(200, 255, 40, 90)))
                        g.DrawString(Text, _font, r, x + 1.6f - off, y - (flick ? 0.6f : 0f));
                    // The plain text in the first colour is drawn last, so it covers the middle of
                    // both channel copies.
                    using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(cols[0]))
                        g.DrawString(Text, _font, b, x, y);
                    return;
                }
                // ---- Outline: dark stroke around glyphs ----
                if (an == "outline")
                {
                    // The outline ink is black unless a glow colour is set.
                    System.Drawing.Color ink = _st.Glow ?? System.Drawing.Color.Black;
                    using (System.Drawing.SolidBrush ob = new System.Drawing.SolidBrush(ink))
                    {
                        // This draws eight copies, one at each 1 px neighbour. The centre offset
                        // is skipped so the face is left to DrawBase.
                        for (int ox = -1; ox <= 1; ox++)
                            for (int oy = -1; oy <= 1; oy++)
                                if (ox != 0 || oy != 0)
                                    g.DrawString(Text, _font, ob, x + ox, y + oy);
                    }
                    DrawBase(g, cols, x, y);
                    return;
                }
                // ---- Extrude (3D): offset block shadow + face ----
                if (an == "extrude")
                {
                    // The default extrusion ink is a near-black blue-grey unless a glow colour is
                    // set.
                    System.Drawing.Color ink = _st.Glow ?? System.Drawing.Color.FromArgb(20, 20, 26);
                    // Depths are drawn from 5 down to 1 px, so copies nearer the face overwrite
                    // the deeper ones and form a solid block shadow.
                    for (int d = 5; d >= 1; d--)
                    {
                        using (System.Drawing.SolidBrush db = new System.Drawing.SolidBrush(
                            System.Drawing.Color.FromArgb(235, ink)))
                            g.DrawString(Text, _font, db, x + d, y + d);
                    }
                    DrawBase(g, cols, x, y);
                    return;
                }
                // ---- Flame: vertical gradient with warm flicker ----
                if (an == "flame")
                {
                    // A gradient needs at least two stops, so a single colour is paired with a
                    // lightened copy of itself.
                    List<System.Drawing.Color> fc = cols.Count >= 2 ? cols
                        : new List<System.Drawing.Color> { cols[0], Lighten(cols[0]) };
                    double t = (Environment.TickCount % 700) / 700.0;
                    // Height is clamped to at least 8 px so the gradient rectangle is never empty.
                    int h = Math.Max(8, Height);
                    // A 1×h rectangle at 90° makes the gradient run from top to bottom. The two
                    // white colours are placeholders that the InterpolationColors assignment
                    // replaces.
                    using (System.Drawing.Drawing2D.LinearGradientBrush fb =
                        new System.Drawing.Drawing2D.LinearGradientBrush(
                            new System.Drawing.Rectangle(0, 0, 1, h),
                            System.Drawing.Color.White, System.Drawing.Color.White, 90f))
                    {
                        List<System.Drawing.Color> rev = new List<System.Drawing.Color>(fc);
                        System.Drawing.Drawing2D.ColorBlend fbn =
                            new System.Drawing.Drawing2D.ColorBlend(rev.Count);
                        for (int i = 0; i < rev.Count; i++)
                        {
                            fbn.Colors[i] = rev[i];
                            // Stops are spaced evenly, so three colours sit at 0, 0.5 and 1. The
                            // list always has at least two entries, so the division never divides
                            // by zero.
                            fbn.Positions[i] = (float)i / (rev.Count - 1);
                        }
                        fb.InterpolationColors = fbn;
                        // Mirrored tiling repeats the gradient back and forth for glyph pixels
                        // outside the rectangle, instead of leaving them unpainted.
                        fb.WrapMode = System.Drawing.Drawing2D.WrapMode.TileFlipXY;
                        g.DrawString(Text, _font, fb, x, y);
                    }
                    // ember flicker overlay
                    int fa = (int)(60 * (0.5 + 0.5 * Math.Sin(t * Math.PI * 2)));
                    // A warm overlay, 0.5 px higher, pulses from 0 to 60 alpha over a 700 ms cycle
                    // and tints the flame's tips.
                    using (System.Drawing.SolidBrush sb = new System.Drawing.SolidBrush(
                        System.Drawing.Color.FromArgb(fa, 255, 240, 190)))
                        g.DrawString(Text, _font, sb, x, y - 0.5f);
                    return;
                }
                // ---- Vertical 2-colour gradient (top -> bottom) ----
                if (an == "vgrad")
                {
                    // Vgrad builds the same top-to-bottom gradient as flame, but with no flicker
                    // overlay.
                    List<System.Drawing.Color> vc = cols.Count >= 2 ? cols
                        : new List<System.Drawing.Color> { cols[0], Lighten(cols[0]) };
                    using (System.Drawing.Drawing2D.LinearGradientBrush vb =
                        new System.Drawing.Drawing2D.LinearGradientBrush(
                            new System.Drawing.Rectangle(0, 0, 1, Math.Max(8, Height)),
                            System.Drawing.Color.White, System.Drawing.Color.White, 90f))
                    {
                        List<System.Drawing.Color> rv = new List<System.Drawing.Color>(vc);
                        System.Drawing.Drawing2D.ColorBlend vbn =
                            new System.Drawing.Drawing2D.ColorBlend(rv.Count);
                        for (int i = 0; i < rv.Count; i++)
                        {
                            vbn.Colors[i] = rv[i];
                            vbn.Positions[i] = (float)i / (rv.Count - 1);
                        }
                        vb.InterpolationColors = vbn;
                        vb.WrapMode = System.Drawing.Drawing2D.WrapMode.TileFlipXY;
                        g.DrawString(Text, _font, vb, x, y);
                    }
                    return;
                }
                // ---- Wave: per-character vertical ripple ----
                if (an == "wave")
                {
                    // Wave draws one character at a time. It advances the pen by each character's
                    // measured width and lifts each one by its own sine phase.
                    double t = (Environment.TickCount % 1200) / 1200.0;
                    // The typographic format leaves out the padding GDI+ adds around measured
                    // strings, so the characters placed one after another don't drift apart.
                    System.Drawing.StringFormat sf2 = System.Drawing.StringFormat.GenericTypographic;
                    float cx2 = x;
                    int cnt2 = Text.Length;
                    for (int i = 0; i < cnt2; i++)
                    {
                        string ch = Text[i].ToString();
                        float cw = g.MeasureString(ch, _font,
                            System.Drawing.PointF.Empty, sf2).Width;
                        // Each character is lifted by up to ±2.5 px, with its phase 0.6 rad behind
                        // its neighbour's, so the ripple travels across the name once every 1200
                        // ms.
                        float lift = (float)(Math.Sin(t * Math.PI * 2 + i * 0.6) * 2.5);
                        // With two or more colours, Lerp gets 0 for the first character and 1 for
                        // the last. A single character gets 0.
                        using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                            cols.Count >= 2 ? Lerp(cols, cnt2 > 1 ? (float)i / (cnt2 - 1) : 0f) : cols[0]))
                            g.DrawString(ch, _font, b, cx2, y + lift, sf2);
                        cx2 += cw;
                    }
                    sf2.Dispose();
                    return;
                }
                // ---- Glow / Neon: blurred colour halo under the text ----
                if (an == "glow" || an == "neon")
                {
                    // The halo uses the glow colour if one is set, otherwise the first palette
                    // colour. Neon repeats every 3000 ms and glow every 1600 ms.
                    System.Drawing.Color gc = _st.Glow ?? cols[0];
                    double t = (Environment.TickCount % (an == "neon" ? 3000 : 1600))
                                / (double)(an == "neon" ? 3000 : 1600);
                    // Neon dims during two short windows, roughly 90 ms each per 3000 ms cycle,
                    // which gives a tube-like flicker.
                    bool flickerDip = an == "neon" &&
                        ((t > 0.16 && t < 0.19) || (t > 0.49 && t < 0.52));
                    // soft double-ring halo, flickers slightly in neon
                    double pulse = (an == "neon") ? 1.0
                        : 0.55 + 0.45 * (0.5 + 0.5 * Math.Sin(t * Math.PI * 2));
                    // Glow breathes with pulse between 0.55 and 1. At t=0.25, a1=120 and a2=55. At
                    // t=0.75 they drop to 66 and 30. Neon keeps pulse at 1 and dims only during
                    // the flicker windows.
                    int a1 = (int)((flickerDip ? 55 : 120) * pulse);
                    int a2 = (int)((flickerDip ? 22 : 55) * pulse);
                    // These are eight unit-length directions. The 0.7 diagonals make the ring
                    // roughly circular rather than square.
                    float[][] offs = new float[][] {
                        new float[]{1,0}, new float[]{-1,0}, new float[]{0,1}, new float[]{0,-1},
                        new float[]{0.7f,0.7f}, new float[]{-0.7f,0.7f}, new float[]{0.7f,-0.7f}, new float[]{-0.7f,-0.7f}
                    };
                    // The outer ring at 3 px uses the fainter alpha, and the inner ring at 1.4 px
                    // uses the stronger one. Math.Max keeps each alpha at least 1.
                    using (System.Drawing.SolidBrush gb = new System.Drawing.SolidBrush(
                        System.Drawing.Color.FromArgb(Math.Max(1, a2), gc)))
                    {
                        foreach (float[] o in offs)
                            g.DrawString(Text, _font, gb, x + o[0] * 3f, y + o[1] * 3f);
                    }
                    using (System.Drawing.SolidBrush gb = new System.Drawing.SolidBrush(
                        System.Drawing.Color.FromArgb(Math.Max(1, a1), gc)))
                    {
                        foreach (float[] o in offs)
                            g.DrawString(Text, _font, gb, x + o[0] * 1.4f, y + o[1] * 1.4f);
                    }
                    using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(cols[0]))
                        g.DrawString(Text, _font, b, x, y);
                }
                else if (an == "shimmer" || an == "rainbow" || cols.Count >= 2)
                {
                    // shimmer sweep (also drawn for rainbow)
                    List<System.Drawing.Color> pal = new List<System.Drawing.Color>(cols);
                    // A single colour is duplicated so the blend has at least two distinct stops.
                    if (pal.Count == 1) pal.Add(cols[0]);
                    // Repeating the first colour at the end makes the tiled gradient wrap
                    // seamlessly. For example, [red, blue] becomes [red, blue, red] at positions
                    // 0, 0.5 and 1.
                    pal.Add(pal[0]); // loop for smooth wrap
                    // The gradient spans the control width, at least 8 px, so one tile covers the
                    // whole label.
                    int w = Math.Max(8, Width);
                    using (System.Drawing.Drawing2D.LinearGradientBrush lb =
                        new System.Drawing.Drawing2D.LinearGradientBrush(
                            new System.Drawing.Rectangle(0, 0, w, 1),
                            System.Drawing.Color.White, System.Drawing.Color.White, 0f))
                    {
                        System.Drawing.Drawing2D.ColorBlend blend =
                            new System.Drawing.Drawing2D.ColorBlend(pal.Count);
                        for (int i = 0; i < pal.Count; i++)
                        {
                            blend.Colors[i] = pal[i];
                            blend.Positions[i] = (float)i / (pal.Count - 1);
                        }
                        lb.InterpolationColors = blend;
                        // Tiling repeats the pattern every w pixels, so text beyond the first
                        // tile, or after the shift below, is still coloured.
                        lb.WrapMode = System.Drawing.Drawing2D.WrapMode.Tile;
                        // Only shimmer and rainbow animate here. Other multi-colour palettes get a
                        // static horizontal gradient.
                        if (an == "shimmer" || an == "rainbow")
                        {
                            double t = (Environment.TickCount % 2600) / 2600.0;
                            // The shift moves one full tile width per 2600 ms. The pattern repeats
                            // every w, so the jump from t≈1 back to 0 is not visible.
                            lb.TranslateTransform((float)(t * w), 0f);
                        }
                        g.DrawString(Text, _font, lb, x, y);
                    }
                }
                else if (an == "pulse")
                {
                    // Text alpha pulses between 130 and 255 over 1700 ms. Math.Min guards the top
                    // of the range.
                    double t = (Environment.TickCount % 1700) / 1700.0;
                    int a = (int)(130 + 125 * (0.5 + 0.5 * Math.Sin(t * Math.PI * 2)));
                    // If a glow colour is set, 24 faint copies on a 5×5 grid (centre excluded)
                    // form a fixed halo behind the pulsing text.
                    if (_st.Glow != null)
                    {
                        using (System.Drawing.SolidBrush gb =
                            new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(70, _st.Glow.Value)))
                            for (int ox = -2; ox <= 2; ox++)
                                for (int oy = -2; oy <= 2; oy++)
                                    if (ox != 0 || oy != 0)
                                        g.DrawString(Text, _font, gb, x + ox, y + oy);
                    }
                    using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(
                        System.Drawing.Color.FromArgb(Math.Min(255, a), cols[0])))
                        g.DrawString(Text, _font, b, x, y);
                }
                else
                {
                    // Any other style name falls through to plain single-colour text.
                    using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(cols[0]))
                        g.DrawString(Text, _font, b, x, y);
                }
            }
        }

        /// <summary>
        /// Draws an avatar as a square whose side is the smaller control dimension, anchored at the
        /// top-left, with an optional status dot in the bottom-right corner.
        /// </summary>
        private sealed class AvatarBox : Control
        {
            private readonly ChatPanel _p;
            private int _kind;
            private Image _direct;        // directly supplied bitmap
            /// <summary>
            /// -1 means no status dot. Any value of 0 or more draws one.
            /// </summary>
            private int _status = -1;
            private string _val = "";
            private string _name = "";
            /// <summary>
            /// Double buffering avoids flicker while the image and the dot are drawn one after the
            /// other.
            /// </summary>
            public AvatarBox(ChatPanel p) { _p = p; DoubleBuffered = true; Cursor = Cursors.Hand; }
            /// <summary>
            /// Set clears any bitmap that was supplied directly, so a later Set takes over from an
            /// earlier SetImage. SetImage leaves kind, value, name and status as they were.
            /// </summary>
            public void Set(int kind, string val, string name, int status)
            { _direct = null; _kind = kind; _val = val; _name = name; _status = status; Invalidate(); }
            public void SetImage(Image img) { _direct = img; Invalidate(); }
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Every paint asks the owner for an image of side s, either clipping the supplied
                // bitmap to a circle or building one from kind, value and name.
                int s = Math.Min(Width, Height);
                Image img = (_direct != null) ? _p.CircleClip(_direct, s)
                                              : _p.AvatarImage(_kind, _val, _name, s);
                if (img != null) e.Graphics.DrawImage(img, 0, 0, s, s);
                if (_status >= 0)
                {
                    // The dot is a third of the avatar size but at least 8 px. For example, s=36
                    // gives a 12 px dot.
                    int d = Math.Max(8, s / 3);
                    // The dot is inset 1 px from the bottom-right corner of the whole control. A
                    // ring 2 px wider in the rail colour is drawn under it to separate it from the
                    // avatar.
                    Rectangle dr = new Rectangle(Width - d - 1, Height - d - 1, d, d);
                    using (SolidBrush ring = new SolidBrush(ChatPanel.Rail))
                        e.Graphics.FillEllipse(ring, dr.X - 2, dr.Y - 2, d + 4, d + 4);
                    // Status 1 is Good, 2 is Afk, 3 is Accent, and any other non-negative value is
                    // Faint.
                    System.Drawing.Color c = _status == 1 ? ChatPanel.Good
                        : _status == 2 ? ChatPanel.Afk
                        : _status == 3 ? ChatPanel.Accent : ChatPanel.Faint;
                    using (SolidBrush b = new SolidBrush(c)) e.Graphics.FillEllipse(b, dr);
                }
            }
        }

        /// <summary>
        /// ScrollableControl calls ScrollToControl when a child becomes active and scrolls to the
        /// point it returns.
        /// </summary>
        private sealed class NoJumpPanel : Panel
        {
            /// <summary>
            /// Returning the current position means the panel stays where it is.
            /// </summary>
            protected override System.Drawing.Point ScrollToControl(Control activeControl)
            {
                return this.AutoScrollPosition; // do not auto-jump when a control gains focus
            }
        }

        /// <summary>
        /// A clickable thumbnail for a remote image. Url stays public for the owner to read, and _w
        /// and _h hold the image's reported pixel size, which is used only for sizing.
        /// </summary>
        private sealed class ImageThumb : Control
        {
            private readonly ChatPanel _p;
            public readonly string Url;
            private readonly int _w, _h;
            public ImageThumb(ChatPanel p, string url, int w, int h)
            {
                _p = p; Url = url; _w = w; _h = h;
                Cursor = Cursors.Hand; DoubleBuffered = true;
                // Starts at 240×140. The owner resizes it with Fit.
                Size = new System.Drawing.Size(240, 140);
            }
            // fit to max width keeping aspect
            public System.Drawing.Size Fit(int maxW)
            {
                // If the size is unknown, the width is maxW clamped to 120..240 and the height is
                // 180. Otherwise the scale never exceeds 1 and is limited by maxW and a 300 px
                // height. Example: 800×600 with maxW 400 gives 0.5, so 400×300. 1000×200 with maxW
                // 300 gives 0.3, so 300×60.
                int w = _w, h = _h;
                if (w <= 0 || h <= 0) return new System.Drawing.Size(Math.Max(120, Math.Min(maxW, 240)), 180);
                double scale = Math.Min(1.0, Math.Min(maxW / (double)w, 300.0 / h));
                // Each side is at least 48 px, so a 20×20 image comes out 48×48.
                return new System.Drawing.Size(Math.Max(48, (int)(w * scale)), Math.Max(48, (int)(h * scale)));
            }
            /// <summary>
            /// Draws the cached image letterboxed inside a rounded card, or a placeholder card
            /// while CachedRemote returns null.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Image img = _p.CachedRemote(Url);
                // The rectangle is one pixel smaller than the client area so the right and bottom
                // border strokes stay visible.
                Rectangle b = new Rectangle(0, 0, Width - 1, Height - 1);
                if (img != null)
                {
                    int cw = Width, ch = Height;
                    // Scales the image to fit inside the control and centres it. Example: a
                    // 400×400 image in a 240×140 control scales by 0.35 to 140×140 with dx=50 and
                    // dy=0.
                    double scale = Math.Min(cw / (double)img.Width, ch / (double)img.Height);
                    int dw = Math.Max(1, (int)(img.Width * scale));
                    int dh = Math.Max(1, (int)(img.Height * scale));
                    int dx = (cw - dw) / 2, dy = (ch - dh) / 2;
                    using (GraphicsPath path = ChatPanel.Path(b, 10))
                    {
                        // Clipping to the rounded path trims the image corners. Filling the card
                        // colour first makes the letterbox bars match the card.
                        e.Graphics.SetClip(path);
                        using (SolidBrush bg = new SolidBrush(Card))
                            e.Graphics.FillPath(bg, path);
                        e.Graphics.DrawImage(img, dx, dy, dw, dh);
                        e.Graphics.ResetClip();
                        // The border is drawn after ResetClip so the stroke is not cut in half by
                        // the clip.
                        using (Pen pen = new Pen(Line))
                            e.Graphics.DrawPath(pen, path);
                    }
                    return;
                }
                // With no image yet, a card with the same 10 px corner radius shows a centred
                // camera and ellipsis placeholder.
                Round(e.Graphics, b, 10, Card, Line);
                TextRenderer.DrawText(e.Graphics, "📷 …", Reg(9f), ClientRectangle,
                    Soft, System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            }
        }

        private sealed partial class RoundBox : Panel
        {
            /// <summary>
            /// The fill colour and corner radius are fixed at construction. The border always uses
            /// Line.
            /// </summary>
            private readonly System.Drawing.Color _bg;
            private readonly int _r;
            /// <summary>
            /// The transparent back colour lets the parent show through outside the rounded
            /// corners.
            /// </summary>
            public RoundBox(System.Drawing.Color bg, int r) { _bg = bg; _r = r; DoubleBuffered = true; BackColor = System.Drawing.Color.Transparent; }
            protected override void OnPaint(PaintEventArgs e)
            { Round(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), _r, _bg, Line); }
        }
    }
}
