/*
 * Supplies the chat panel's shared drawing helpers, its layout pass and its cosmetic avatar and
 * name rendering. Rounded shapes all come from the same four-arc path, which either clips a label
 * through its Region or is filled and outlined during custom paint. DoLayout places the left rail,
 * the centre header, the message host, the input bar and the optional right column from the client
 * size on each resize. Retranslate rebuilds the text-dependent lists after a language change.
 * Server cosmetic configs are parsed into ShopStyle, which FramedAvatar and NameFxLabel read to
 * size and paint themselves; animated ones join a single shared repaint timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Update
{
    // Module de chat + DM, integre dans le launcher.
    // Couleurs de pseudo, presence & statut du joueur (en ligne / AFK / absent).
    internal sealed partial class ChatPanel : Panel
    {
        // Coins ROUNDS : on applique une Region interieure a la taille du controle
        // (recalculee au redimensionnement, pas de valeurs en dur).
        private static void RoundLabel(Label l, int r)
        {
            // The region is applied now so the label is clipped at once. The Resize handler
            // rebuilds it because the path is built from the current width and height, and an old
            // region would keep corners at stale positions.
            l.Region = RoundRegion(l.Width, l.Height, r);
            l.Resize += delegate { l.Region = RoundRegion(l.Width, l.Height, r); };
        }
        private static Region RoundRegion(int w, int h, int r)
        {
            using (GraphicsPath p = new GraphicsPath())
            {
                // Each arc's box is r by r, so r is the corner diameter and the visible radius is
                // r/2. The arcs run clockwise: top-left at 180°, top-right at 270°, bottom-right
                // at 0°, bottom-left at 90°. CloseFigure adds the straight edges. With w=100 and
                // r=10, the top-right arc box spans x 90..100.
                p.AddArc(0, 0, r, r, 180, 90);
                p.AddArc(w - r, 0, r, r, 270, 90);
                p.AddArc(w - r, h - r, r, r, 0, 90);
                p.AddArc(0, h - r, r, r, 90, 90);
                p.CloseFigure();
                return new Region(p);
            }
        }

        // Dessin de formes arrondies (bouton, pastille, bulle, carte, saisie) :
        // fond + bordure en GraphicsPath anti-alias.
        private static void Round(Graphics g, Rectangle rc, int r, Color fill, Color border)
        {
            // The anti-alias mode is set on the caller's Graphics and stays set after this
            // returns.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath gp = Path(rc, r))
            {
                // The fill is painted before the border so the outline is not covered by it.
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, gp);
                using (Pen p = new Pen(border)) g.DrawPath(p, gp);
            }
        }
        private static void FillRound(Graphics g, Rectangle rc, int r, Brush b)
        {
            // Only fills, with no border. The brush belongs to the caller and is not disposed
            // here, so a gradient or shared brush can be passed.
            using (GraphicsPath gp = Path(rc, r)) g.FillPath(b, gp);
        }
        private static GraphicsPath Path(Rectangle rc, int r)
        {
            // Same corner geometry as RoundRegion, but offset to rc's position. The path is
            // returned undisposed, so callers own it, which is why Round and FillRound wrap it in
            // using.
            GraphicsPath p = new GraphicsPath();
            p.AddArc(rc.X, rc.Y, r, r, 180, 90);
            p.AddArc(rc.Right - r, rc.Y, r, r, 270, 90);
            p.AddArc(rc.Right - r, rc.Bottom - r, r, r, 0, 90);
            p.AddArc(rc.X, rc.Bottom - r, r, r, 90, 90);
            p.CloseFigure();
            return p;
        }

        /// <summary>
        /// Passes the key straight to LauncherText.T with no arguments.
        /// </summary>
        private static string Tr(string k) { return LauncherText.T(k); }

        // Noms de roles stockes comme identifiants (role.*) -> libelle traduit a
        // l'affichage seulement ; les noms personnalises restent tels quels.
        private static string Rn(string n)
        {
            // Null or empty names are returned unchanged, without a lookup.
            if (string.IsNullOrEmpty(n)) return n;
            string ck = "role." + n;
            string v = LauncherText.T(ck);
            // When T hands back the key itself, the stored name is shown as typed; any other
            // result is used as the translation. For example, "admin" looks up "role.admin", and
            // if that returns "role.admin" the label stays "admin".
            return v != ck ? v : n;
        }

        // Retraduit les libelles dynamiques (membres, bouton Envoyer, colonnes)
        // AVEC la langue courante.
        private static string Fmt(string k, object a) { return LauncherText.T(k, new object[] { a }); }

        public void Retranslate()
        {
            // The send button shows a fixed arrow glyph, so it needs no translated text.
            _send.Text = "➤";
            _memHdr.Text = Tr("chat.members").ToUpperInvariant();
            // The typed text is saved before the rebuilds, because they may change _input.Text. It
            // is written back only if it actually changed.
            string typed = _input.Text;
            // The lists are rebuilt only once state and its channel list exist; before that, only
            // the two header texts above are refreshed.
            if (_state != null && _state.Channels != null)
            {
                RebuildLeft();
                RebuildMembers();
                UpdateInputBar();
            }
            if (_input.Text != typed) _input.Text = typed;
        }

        /// <summary>
        /// Layout runs after the base handler so ClientSize already holds the new size.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); DoLayout(); }

        private void DoLayout()
        {
            int w = ClientSize.Width, h = ClientSize.Height;
            // Side columns scale with the width but are clamped: left is w/5 within 220..300,
            // right is w/6 within 190..280. At w=1200 this gives 240 and 200; at w=900, 180 is
            // raised to 220 and 150 is raised to 190.
            LeftW = Math.Max(220, Math.Min(300, w / 5));
            RightW = Math.Max(190, Math.Min(280, w / 6));
            // A hidden right column counts as zero width, so the centre area takes its space.
            int rw = _right.Visible ? RightW : 0;

            _left.Bounds = new Rectangle(0, 0, LeftW, h);
            _brand.Bounds = new Rectangle(0, 0, LeftW, HeadH);
            // The left list fills the height between the brand header and the bottom block.
            _leftList.Bounds = new Rectangle(0, HeadH, LeftW, h - HeadH - MineH);
            _mine.Bounds = new Rectangle(0, h - MineH, LeftW, MineH);
            _right.Bounds = new Rectangle(w - rw, 0, rw, h);

            // Centre controls start after the left column; their width is whatever the two side
            // columns leave.
            int cx = LeftW, cw = w - LeftW - rw;
            _header.Bounds = new Rectangle(cx, 0, cw, HeadH);
            // Title and topic leave 214 px on the right for the header buttons, but never shrink
            // below 60 px.
            _headTitle.Size = new Size(Math.Max(60, cw - 214), 20);
            _headTopic.Size = new Size(Math.Max(60, cw - 214), 16);
            // The header buttons sit 44 px apart from the right edge: close at cw-48, admin at
            // cw-92, delete at cw-136.
            _close.Location = new Point(cw - 48, 10);
            _admin.Location = new Point(cw - 92, 10);
            _dmDelete.Location = new Point(cw - 136, 10);
            // BringToFront keeps the buttons above any sibling that overlaps them in z-order.
            _dmDelete.BringToFront();
            _admin.BringToFront(); _close.BringToFront();
            // The admin view, when present, covers the whole panel rather than only the centre.
            if (_adminView != null) _adminView.Bounds = new Rectangle(0, 0, w, h);

            int ih = _inputH;
            _msgHost.Bounds = new Rectangle(cx, HeadH, cw, h - HeadH - ih);
            _inputWrap.Bounds = new Rectangle(cx, h - ih, cw, ih);
            // The 34 px buttons are centred vertically in the bar; with ih=64, by=(64-34)/2=15.
            int bs = 34, by = (ih - bs) / 2;
            _send.Bounds = new Rectangle(cw - InputH, by, 48, bs);
            _emoji.Bounds = new Rectangle(cw - InputH - 40, by, 34, bs);
            _attach.Bounds = new Rectangle(cw - InputH - 80, by, 34, bs);
            // The input box ends 8 px before the attach button.
            int boxW = cw - InputH - 80 - 8;
            // The box is inset 14 px from the left and 12 px top and bottom, with a minimum width
            // of 80.
            _inputBox.Bounds = new Rectangle(14, 12, Math.Max(80, boxW - 14), ih - 24);
            // The text field is sized from the box: 20 px narrower and 16 px shorter than the
            // box's inner height, with a minimum width of 40.
            _input.Bounds = new Rectangle(12, 8, Math.Max(40, _inputBox.Width - 20), ih - 24 - 16);
            _emoji.BringToFront(); _attach.BringToFront(); _send.BringToFront();
            // The note takes the same vertical band as the input box but spans the full width
            // minus 14 px margins.
            _note.Bounds = new Rectangle(14, 12, cw - 28, ih - 24);

            if (_setup != null) _setup.Bounds = new Rectangle(0, 0, w, h);
            // A popup that would cross the right edge is moved left to keep an 8 px margin, and
            // never past x=8.
            if (_pop != null && _pop.Location.X + _pop.Width > w) _pop.Location = new Point(Math.Max(8, w - _pop.Width - 8), _pop.Location.Y);
            // Messages are relaid last, once the message host has its final width.
            RelayoutMessages();
        }

        private Image FrameImage(string file)
        {
            // Returns null when there is no Api or no file name; otherwise the frame URL goes
            // through CachedRemote.
            if (Api == null || string.IsNullOrEmpty(file)) return null;
            return CachedRemote(Api.FrameUrl(file));
        }

        // Anneau autour de l'avatar : halo optionnel (pulsation douce), arcs
        // multicolores (rotation si "spin") ou cercle simple.
        private void DrawRing(Graphics g, int cx, int cy, int avSize, ShopStyle st)
        {
            // The pen width is at least 1, even if the config gives 0 or a negative value.
            int pw = Math.Max(1, st.Width);
            // The ring radius is half the avatar, plus half the stroke, plus 1 px, so the stroke
            // sits just outside the avatar. For avSize 40 and width 2: 20+1+1=22, giving a 44×44
            // box.
            float rad = avSize / 2f + pw / 2f + 1f;
            RectangleF rc = new RectangleF(cx - rad, cy - rad, rad * 2f, rad * 2f);
            if (st.Glow.HasValue)
            {
                // t cycles from 0 up to but not including 1 every 1.7 s of tick count.
                double t = Environment.TickCount % 1700 / 1700d;
                // With "pulse", alpha swings sinusoidally between 40 and 110; any other animation
                // uses a fixed 70.
                int alpha = st.Anim == "pulse" ? (int)(40d + 70d * (0.5 + 0.5 * Math.Sin(t * 2d * Math.PI))) : 70;
                // Three wider strokes are drawn under the ring. The widest (i=3, pw+6) is the
                // faintest at alpha/3, and no alpha drops below 8.
                for (int i = 3; i >= 1; i--)
                    using (Pen glow = new Pen(Color.FromArgb(Math.Max(8, alpha / i), st.Glow.Value), pw + i * 2f))
                        g.DrawEllipse(glow, rc);
            }
            // Two or more colours split the circle into equal arcs, and the method returns before
            // the plain ring is drawn.
            if (st.Colors.Count >= 2)
            {
                int n = st.Colors.Count;
                float sweep = 360f / n;
                // "spin" turns the arcs a full rotation every 4 s; otherwise the first arc starts
                // at the top (-90°).
                float start = st.Anim == "spin" ? Environment.TickCount % 4000 / 4000f * 360f : -90f;
                // Each arc is drawn 1.5° longer than its share so adjacent arcs overlap with no
                // visible seam.
                for (int i = 0; i < n; i++)
                    using (Pen arc = new Pen(st.Colors[i], pw) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawArc(arc, rc, start + i * sweep, sweep + 1.5f);
                return;
            }
            // One colour is used as given; an empty list falls back to Gold.
            using (Pen ring = new Pen(st.Colors.Count == 1 ? st.Colors[0] : Gold, pw))
                g.DrawEllipse(ring, rc);
        }

        // Un seul timer partage repeint les controles animes ; il s'arrete quand
        // il n'en reste plus.
        public void RegisterAnim(Control c)
        {
            _animCtls.Add(c);
            if (_frmTimer == null)
            {
                // An interval of 66 ms gives about fifteen repaints a second for all registered
                // controls together.
                _frmTimer = new Timer { Interval = 66 };
                _frmTimer.Tick += delegate
                {
                    // The loop runs backwards so RemoveAt does not skip the next entry.
                    for (int i = _animCtls.Count - 1; i >= 0; i--)
                    {
                        Control ctl = _animCtls[i];
                        // Disposed or null controls are dropped. Hidden ones, or those with no
                        // handle yet, stay in the list but are not invalidated.
                        if (ctl == null || ctl.IsDisposed) _animCtls.RemoveAt(i);
                        else if (ctl.Visible && ctl.IsHandleCreated) ctl.Invalidate();
                    }
                    // The timer stops once the list is empty; the check below restarts it on the
                    // next registration.
                    if (_animCtls.Count == 0) _frmTimer.Stop();
                };
            }
            if (!_frmTimer.Enabled) _frmTimer.Start();
        }

        // Palette (theme sombre, inspire Discord)
        static readonly Color Bg = Color.FromArgb(15, 17, 21);
        static readonly Color Rail = Color.FromArgb(21, 24, 31);
        static readonly Color Head = Color.FromArgb(18, 20, 26);
        static readonly Color Card = Color.FromArgb(28, 32, 41);
        static readonly Color Hover = Color.FromArgb(35, 40, 51);
        static readonly Color SelBg = Color.FromArgb(43, 49, 64);
        static readonly Color Line = Color.FromArgb(42, 47, 59);
        static readonly Color Ink = Color.FromArgb(232, 234, 240);
        static readonly Color Soft = Color.FromArgb(154, 163, 180);
        static readonly Color Faint = Color.FromArgb(107, 114, 128);
        /// <summary>
        /// Accent also marks the selected row's side bar and status value 3.
        /// </summary>
        static readonly Color Accent = Color.FromArgb(224, 52, 63);
        static readonly Color Good = Color.FromArgb(67, 197, 104);
        static readonly Color Afk = Color.FromArgb(240, 180, 41);
        static readonly Color Gold = Color.FromArgb(245, 196, 81);
        static readonly Color Blue = Color.FromArgb(91, 141, 239);
        static readonly Color InputBg = Color.FromArgb(36, 41, 51);

        // Cache des avatars (URL -> image).
        private static readonly Dictionary<string, Image> _avCache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _avLock = new object();
        private static readonly string[] ReactEmojis = new string[] { "👍", "❤️", "😂", "😮", "😢", "🔥", "🎉", "👎" };

        // Detecte les URL dans le texte.
        private static readonly System.Text.RegularExpressions.Regex UrlRx = new System.Text.RegularExpressions.Regex(@"https?://[^\s<>""']+", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        static readonly string[] Emojis = new string[] {
            "😀","😁","😂","🤣","😊","😍","😘","😉","😎","🤩","🥳","😇","🙂","😅","😜","🤔","😢","😭","😡","😱","😴","🤗","🙄","😬","😏","🤝","👍","👎","👏","🙏","💪","🔥","❤️","💛","💚","💙","💜","🖤","💯","⭐","✨","🎉","🎁","👑","⚔️","🛡️","🐉","💀","😈","👀","💬","✅","❌","⚡","💰","🎮","🏆","🌟","☠️","🤡","👋","🤙","🥰","😤"
        };

        static readonly Color Gm = Color.FromArgb(26, 188, 156);

        private static readonly string[] ShopCurCodes = new string[] { "WC", "WP", "WG", "RD", "AT" };

        // Roles : droits explicites par role, avec les cles de libelle correspondantes.
        static readonly string[] RoleCaps = new string[] { "CanDelete", "CanEdit", "CanMute", "CanBan", "CanLockName", "CanRemoveName", "CanChannels", "CanRoles", "CanReports" };
        /// <summary>
        /// This array is index-aligned with RoleCaps: entry i here is the label key for capability
        /// i, so both arrays must keep the same order and length.
        /// </summary>
        static readonly string[] RoleCapKeys = new string[] { "chat.cap.delete", "chat.cap.edit", "chat.cap.mute", "chat.cap.ban", "chat.cap.lockname", "chat.cap.removename", "chat.cap.channels", "chat.cap.roles", "chat.cap.reports" };

        /// <summary>
        /// A clickable row whose background tracks the pointer; selected rows keep SelBg and show
        /// an accent bar.
        /// </summary>
        private sealed class HoverRowPanel : Panel
        {
            private readonly bool _sel;
            public HoverRowPanel(bool sel)
            {
                // SetBg(false) at construction gives the row its resting colour before any mouse
                // event.
                _sel = sel; DoubleBuffered = true; Cursor = Cursors.Hand; SetBg(false);
                MouseEnter += delegate { SetBg(true); };
                MouseLeave += delegate { SetBg(false); };
            }
            private void SetBg(bool hover)
            {
                // Selection wins over hover, so a selected row never changes colour.
                BackColor = _sel ? SelBg : hover ? Hover : Rail;
                Invalidate(); // on repeint le fond
            }
            // Propage le hover aux enfants (labels/pastilles) pour que le gris
            // couvre TOUTE la ligne sans trou au passage du pointeur.
            protected override void OnControlAdded(ControlEventArgs e)
            {
                base.OnControlAdded(e);
                e.Control.MouseEnter += delegate { SetBg(true); };
                e.Control.MouseLeave += delegate
                {
                    // A child's MouseLeave also fires when the pointer moves back onto the row
                    // itself. The background resets only if the cursor, in client coordinates, is
                    // really outside the row.
                    Point p = PointToClient(Cursor.Position);
                    if (!ClientRectangle.Contains(p)) SetBg(false);
                };
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // The selection bar is 3 px wide, inset 4 px from the top and bottom.
                if (_sel)
                    using (SolidBrush br = new SolidBrush(Accent))
                        e.Graphics.FillRectangle(br, 0, 4, 3, Height - 8);
            }
        }

        // Cadre cosmetique : parse la config serveur (ring / image / text) et sert
        // une taille reservee aux lignes pour le cadre.
        private sealed class ShopStyle
        {
            public string Type = "";
            public readonly List<Color> Colors = new List<Color>();
            public string Anim = "none";
            public int Width = 2;
            public string Image = "";
            public double Scale = 1.5;
            public double AvScale = 1d;
            public Color? Glow;
            public double Ox;
            public double Oy;
            public bool Ok;

            /// <summary>
            /// A style with Ok false and default fields is returned when the config is empty, there
            /// is no Api, or parsing yields null.
            /// </summary>
            public static ShopStyle Parse(ChatPanel p, string cfgJson)
            {
                ShopStyle st = new ShopStyle();
                if (string.IsNullOrEmpty(cfgJson) || p.Api == null) return st;
                Dictionary<string, object> cfg = p.Api.ParseObj(cfgJson);
                if (cfg == null) return st;

                object v;
                if (cfg.TryGetValue("type", out v) && v != null) st.Type = v.ToString();
                if (cfg.TryGetValue("anim", out v) && v != null) st.Anim = v.ToString();
                if (cfg.TryGetValue("image", out v) && v != null) st.Image = v.ToString();
                // Colours are read only when the value is enumerable; each entry goes through
                // HexColor with Gray as the fallback.
                if (cfg.TryGetValue("colors", out v) && v is IEnumerable)
                    foreach (object o in (IEnumerable)v)
                        if (o != null) st.Colors.Add(HexColor(o.ToString(), Color.Gray));
                // Numbers that fail to convert are ignored, so the field keeps its default.
                if (cfg.TryGetValue("width", out v) && v != null) { try { st.Width = Convert.ToInt32(v); } catch { } }
                if (cfg.TryGetValue("scale", out v) && v != null) { try { st.Scale = Convert.ToDouble(v); } catch { } }
                if (cfg.TryGetValue("avscale", out v) && v != null) { try { st.AvScale = Convert.ToDouble(v); } catch { } }
                if (cfg.TryGetValue("ox", out v) && v != null) { try { st.Ox = Convert.ToDouble(v); } catch { } }
                if (cfg.TryGetValue("oy", out v) && v != null) { try { st.Oy = Convert.ToDouble(v); } catch { } }

                string glow = "";
                if (cfg.TryGetValue("glow", out v) && v != null) glow = v.ToString();
                // A glow is set only when the string is non-empty, with White as the fallback
                // colour.
                if (!string.IsNullOrEmpty(glow)) st.Glow = HexColor(glow, Color.White);

                // Only the types ring, image and text mark the style as valid.
                st.Ok = st.Type == "ring" || st.Type == "image" || st.Type == "text";
                return st;
            }

            public int Reserve(int baseSize)
            {
                // An image frame reserves base×scale but never less than base; a non-positive
                // scale means 1.5. For base 32 and scale 1.5, the result is 48.
                if (Type == "image") return Math.Max(baseSize, (int)Math.Round(baseSize * (Scale <= 0d ? 1.5 : Scale)));
                // A ring reserves base plus twice its width plus 4; for base 32 and width 3, that
                // is 42. Other types reserve the base size.
                if (Type == "ring") return baseSize + Math.Max(1, Width) * 2 + 4;
                return baseSize;
            }
        }

        // Avatar + cadre dessine par-dessus, avec pastille de statut optionnelle.
        private sealed class FramedAvatar : Control
        {
            private readonly ChatPanel _p;
            private readonly int _base;
            private readonly ShopStyle _st;
            private readonly int _kind;
            private readonly int _status;
            private readonly string _val;
            private readonly string _name;

            public FramedAvatar(ChatPanel p, int baseSize, ShopStyle st, int kind, string val, string name, int status)
            {
                _p = p; _base = baseSize; _st = st; _kind = kind; _val = val; _name = name; _status = status;
                DoubleBuffered = true;
                Cursor = Cursors.Hand;
                // The control is a square of the reserved size. Only "spin" and "pulse" register
                // it for animation, whatever the style type.
                int sz = st.Reserve(baseSize);
                Size = new Size(sz, sz);
                if (st.Anim == "spin" || st.Anim == "pulse") p.RegisterAnim(this);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int cx = Width / 2, cy = Height / 2;
                // AvScale applies only to image frames; non-positive values count as 1.
                double avScale = _st.Type == "image" ? (_st.AvScale <= 0d ? 1d : _st.AvScale) : 1d;
                int av = Math.Max(8, (int)Math.Round(_base * avScale));
                Image img = _p.AvatarImage(_kind, _val, _name, av);
                // Frame size uses the same scale rule as Reserve, so an image frame fills the
                // reserved square.
                int frame = (int)Math.Round(_base * (_st.Scale <= 0d ? 1.5 : _st.Scale));
                // For image frames, Ox and Oy are fractions of the frame size. They shift the
                // avatar and the status dot, but not the frame, which stays centred.
                int ox = _st.Type == "image" ? (int)Math.Round(_st.Ox * frame) : 0;
                int oy = _st.Type == "image" ? (int)Math.Round(_st.Oy * frame) : 0;

                if (_st.Type == "ring")
                {
                    // The ring is painted before the avatar, so the picture covers the inner edge
                    // of the glow.
                    _p.DrawRing(g, cx, cy, av, _st);
                    if (img != null) g.DrawImage(img, cx - av / 2, cy - av / 2, av, av);
                }
                else if (_st.Type == "image")
                {
                    if (img != null) g.DrawImage(img, cx - av / 2 + ox, cy - av / 2 + oy, av, av);
                    Image fr = _p.FrameImage(_st.Image);
                    // The frame is drawn after the avatar so it overlays it.
                    if (fr != null) g.DrawImage(fr, cx - frame / 2, cy - frame / 2, frame, frame);
                }
                else if (img != null)
                {
                    g.DrawImage(img, cx - av / 2, cy - av / 2, av, av);
                }

                // A negative status hides the dot.
                if (_status >= 0)
                {
                    // The dot is a third of the avatar, at least 8 px, placed at the avatar's
                    // bottom-right inside its box. A 2 px rim in Rail colour is painted under it.
                    int dot = Math.Max(8, av / 3);
                    int dx = cx + av / 2 - dot + ox;
                    int dy = cy + av / 2 - dot + oy;
                    using (SolidBrush rim = new SolidBrush(Rail))
                        g.FillEllipse(rim, dx - 2, dy - 2, dot + 4, dot + 4);
                    // Status 1 is Good, 2 is Afk, 3 is Accent; any other non-negative value is
                    // Faint.
                    using (SolidBrush fill = new SolidBrush(_status == 1 ? Good : _status == 2 ? Afk : _status == 3 ? Accent : Faint))
                        g.FillEllipse(fill, dx, dy, dot, dot);
                }
            }
        }

        // Pseudo stylise (degrade, animations) dessine a la main.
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
                DoubleBuffered = true;
                Cursor = Cursors.Hand;
                Text = text;
                Size sz = TextRenderer.MeasureText(text, font);
                // Size is the measured text plus 6 px wide, and plus 2 px and topPad tall.
                Size = new Size(sz.Width + 6, sz.Height + 2 + topPad);
                string anim = st.Anim;
                // These animation names, or any name in PARTS, register the label with the shared
                // timer.
                if (anim == "shimmer" || anim == "rainbow" || anim == "glow" || anim == "neon" || anim == "pulse" || anim == "glitch" || anim == "flame" || anim == "wave" || PARTS.Contains(anim))
                    p.RegisterAnim(this);
            }

            /// <summary>
            /// Returns the fractional part, also for negatives: Frac(-0.25) is 0.75.
            /// </summary>
            private static double Frac(double v) { return v - Math.Floor(v); }

            private static Color Lighten(Color c)
            {
                // Adds 90 to each channel, capped at 255, and keeps alpha.
                return Color.FromArgb(c.A, Math.Min(255, c.R + 90), Math.Min(255, c.G + 90), Math.Min(255, c.B + 90));
            }

            private static Color Lerp(List<Color> cols, float t)
            {
                // A single colour, or t outside the open range 0..1, returns an end colour
                // unchanged. Otherwise the two neighbours are mixed at full alpha: with three
                // colours and t=0.75, pos is 1.5, giving the midpoint of cols[1] and cols[2].
                if (cols.Count == 1) return cols[0];
                if (t <= 0f) return cols[0];
                if (t >= 1f) return cols[cols.Count - 1];
                float pos = t * (cols.Count - 1);
                int i = (int)pos;
                float f = pos - i;
                Color a = cols[i];
                Color b = cols[Math.Min(i + 1, cols.Count - 1)];
                return Color.FromArgb(255, (int)(a.R + (b.R - a.R) * f), (int)(a.G + (b.G - a.G) * f), (int)(a.B + (b.B - a.B) * f));
            }

            private static void DrawHeart(Graphics g, float cx, float cy, float sz, Color c)
            {
                // The heart is built from two circles side by side over a downward triangle, all
                // scaled from r = 0.55·sz.
                float r = sz * 0.55f;
                using (SolidBrush b = new SolidBrush(c))
                {
                    g.FillEllipse(b, cx - r, cy - r * 0.2f, r, r);
                    g.FillEllipse(b, cx, cy - r * 0.2f, r, r);
                    g.FillPolygon(b, new PointF[] {
                        new PointF(cx - r * 0.95f, cy + r * 0.35f),
                        new PointF(cx + r * 0.95f, cy + r * 0.35f),
                        new PointF(cx + r * 0.05f, cy + r * 1.35f)
                    });
                }
            }

            private void DrawBase(Graphics g, List<Color> cols, float tx, float ty)
            {
                if (cols.Count >= 2)
                {
                    // The first colour is appended again so the tiled gradient ends where it
                    // begins, leaving no hard edge between repeats.
                    List<Color> loop = new List<Color>(cols);
                    loop.Add(loop[0]);
                    // The gradient runs horizontally across the control width (at least 8 px);
                    // Tile repeats it past the edges.
                    using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(8, Width), 1), Color.White, Color.White, 0f))
                    {
                        ColorBlend blend = new ColorBlend(loop.Count);
                        for (int i = 0; i < loop.Count; i++)
                        {
                            blend.Colors[i] = loop[i];
                            // Stops are spread evenly from 0 to 1; with three loop colours they
                            // fall at 0, 0.5 and 1.
                            blend.Positions[i] = (float)i / (loop.Count - 1);
                        }
                        br.InterpolationColors = blend;
                        br.WrapMode = WrapMode.Tile;
                        g.DrawString(Text, _font, br, tx, ty);
                    }
                }
                else
                {
                    // A single colour paints solid; this branch needs at least one entry in cols.
                    using (SolidBrush br = new SolidBrush(cols[0]))
                        g.DrawString(Text, _font, br, tx, ty);
                }
            }
        }
    }
}
