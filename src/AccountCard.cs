/*
 * Builds a white side panel whose labels are created and positioned once in the constructor, then
 * filled by Apply from an AccountState and filled again by Retranslate after a language change.
 * The host pushes staff counters through SetTickets, SetStreamers and SetDmUnread. These toggle
 * three coloured badges, run one shared blink timer and may flash the window in the taskbar.
 * Clicks on badges and links are only forwarded as events. Currency rows remember their last
 * value, so a change starts a short fading highlight that a 66 ms timer repaints through OnPaint,
 * while LayoutLinks keeps the bottom links pinned to the lower edge after every resize and Apply.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Update
{
    // Carte du compte sur fond blanc. Sur deux lignes séparées, pour respirer
    // (PDF F11) : solde Battle Pass d'abord, puis le pass.
    internal sealed class AccountCard : Panel
    {
        private readonly Label _hello = new Label();
        /// <summary>
        /// Its preferred width, measured in Apply, decides where the VIP icon and the badges that
        /// follow it are placed.
        /// </summary>
        private readonly Label _account = new Label();
        private readonly Label _status = new Label();
        private readonly Label _bpValue = new Label();
        private readonly Label _bpLabel = new Label();
        private readonly Label _bpPass = new Label();
        private readonly Label _vip = new Label();
        /// <summary>
        /// Shown only to admins with a positive ticket count; clicking it raises Investigate, the
        /// same event the NaTuMnO CP link raises.
        /// </summary>
        private readonly Label _tkBadge = new Label();
        /// <summary>
        /// One timer drives the blinking of all three badges, not just the ticket one; BlinkOnOff
        /// starts it while any badge is visible and stops it otherwise.
        /// </summary>
        private readonly Timer _tkBlink = new Timer { Interval = 550 };
        /// <summary>
        /// Blink phase, flipped on each tick to choose the bright or dark shade.
        /// </summary>
        private bool _tkOn;
        /// <summary>
        /// Ticket count seen by the previous SetTickets call that got past its early return; a
        /// higher new count triggers the taskbar flash.
        /// </summary>
        private int _tkLast;
        private readonly Label _stBadge = new Label();
        private readonly Label _dmBadge = new Label();
        private readonly ToolTip _dmTip = new ToolTip();
        /// <summary>
        /// Partner from the latest SetDmUnread, handed to DmClicked listeners; it is never null
        /// because null is turned into an empty string.
        /// </summary>
        private string _dmPartner = "";
        /// <summary>
        /// Streamer count from the previous SetStreamers call, compared against the new one to
        /// detect a rise.
        /// </summary>
        private int _stLast;
        public event System.EventHandler StreamersClicked;
        public event System.EventHandler<string> DmClicked;
        public event System.EventHandler SignOut;
        public event System.EventHandler Purchases;
        public event System.EventHandler RewardCp;
        public event System.EventHandler Investigate;
        private readonly LinkLabel _signOut = new LinkLabel();
        private readonly LinkLabel _delAcc = new LinkLabel();
        private readonly Label _mail = new Label();
        /// <summary>
        /// Name labels for up to five characters, paired by index with _charMailN and spaced 15 px
        /// apart; slots beyond the account's character count stay hidden.
        /// </summary>
        private readonly Label[] _charMail = new Label[5];
        private readonly Label[] _charMailN = new Label[5];
        private readonly LinkLabel _purch = new LinkLabel();
        private readonly LinkLabel _rewardCp = new LinkLabel();
        private readonly LinkLabel _invCp = new LinkLabel();
        /// <summary>
        /// One row per currency, in the same order as the names array here and the values array
        /// read in Apply.
        /// </summary>
        private readonly Row[] _rows;

        /// <summary>
        /// Win32 call used to flash the taskbar button when a new ticket or streamer arrives while
        /// the form is not focused.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        /// <summary>
        /// Mirrors the native structure field by field; sequential layout keeps the order the API
        /// reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        /// <summary>
        /// Shared palette: Ink for main text, InkSoft for secondary text and inactive states, Line
        /// for the separator drawn in OnPaint, and Gold for premium, VIP and admin links.
        /// </summary>
        private static readonly Color Ink = Color.FromArgb(27, 27, 31);
        private static readonly Color InkSoft = Color.FromArgb(107, 107, 118);
        private static readonly Color Line = Color.FromArgb(228, 228, 234);
        private static readonly Color Accent = Color.FromArgb(214, 31, 44);
        private static readonly Color Gold = Color.FromArgb(200, 138, 30);
        private static readonly Color Good = Color.FromArgb(30, 158, 84);

        public AccountCard()
        {
            // Double buffering avoids flicker from the repeated Invalidate calls while a currency
            // row fades.
            DoubleBuffered = true;
            BackColor = Color.White;

            _hello.Text = LauncherText.T("card.signedin");
            _hello.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            _hello.ForeColor = InkSoft;
            _hello.AutoSize = true;
            _hello.Location = new Point(10, 4);
            Controls.Add(_hello);

            _account.Font = new Font("Segoe UI", 15, FontStyle.Bold);
            _account.ForeColor = Ink;
            _account.AutoSize = true;
            _account.Location = new Point(8, 20);
            Controls.Add(_account);

            _status.Font = new Font("Segoe UI", 8.5f);
            _status.ForeColor = InkSoft;
            _status.AutoSize = true;
            _status.Location = new Point(10, 50);
            Controls.Add(_status);

            // Premier rang : le solde Battle Pass.
            _bpLabel.Text = LauncherText.T("card.points");
            _bpLabel.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            _bpLabel.ForeColor = InkSoft;
            _bpLabel.AutoSize = true;
            _bpLabel.Location = new Point(10, 88);
            Controls.Add(_bpLabel);

            _bpValue.Font = new Font("Segoe UI", 26, FontStyle.Bold);
            _bpValue.ForeColor = Accent;
            _bpValue.AutoSize = true;
            _bpValue.Location = new Point(8, 102);
            Controls.Add(_bpValue);

            // Second rang : le Battle Pass, sur SA ligne. La ligne du haut n'a
            // plus que le solde.
            _bpPass.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _bpPass.AutoSize = true;
            _bpPass.Location = new Point(10, 152);
            Controls.Add(_bpPass);

            // Icône VIP : replacée à droite du nom du compte dans Apply.
            _vip.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _vip.AutoSize = false;
            _vip.Size = new Size(46, 36);
            _vip.ImageAlign = ContentAlignment.MiddleLeft;
            _vip.BackColor = System.Drawing.Color.Transparent;
            _vip.Location = new Point(8, 170);
            Controls.Add(_vip);

            // Message Ticket non lu : rouge clignotant, cliquable (page Ticket
            // admin). Invisible pour les joueurs normaux.
            _tkBadge.AutoSize = true;
            _tkBadge.Visible = false;
            _tkBadge.Cursor = Cursors.Hand;
            _tkBadge.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _tkBadge.Padding = new Padding(5, 2, 5, 2);
            _tkBadge.ForeColor = System.Drawing.Color.White;
            _tkBadge.BackColor = System.Drawing.Color.FromArgb(208, 48, 48);
            _tkBadge.Click += delegate
            {
                var h = Investigate;
                if (h != null) h(this, EventArgs.Empty);
            };
            Controls.Add(_tkBadge);
            // Each tick swaps all three badges between a bright and a dark shade at the same
            // moment, so visible badges blink in step.
            _tkBlink.Tick += delegate
            {
                _tkOn = !_tkOn;
                _tkBadge.BackColor = _tkOn ? System.Drawing.Color.FromArgb(255, 64, 64)
                                           : System.Drawing.Color.FromArgb(128, 24, 24);
                _stBadge.BackColor = _tkOn ? System.Drawing.Color.FromArgb(160, 80, 255)
                                           : System.Drawing.Color.FromArgb(64, 24, 112);
                _dmBadge.BackColor = _tkOn ? System.Drawing.Color.FromArgb(255, 140, 26)
                                           : System.Drawing.Color.FromArgb(128, 64, 8);
            };

            // DM non lu : orange clignotant, cliquable.
            _dmBadge.AutoSize = true;
            _dmBadge.Visible = false;
            _dmBadge.Cursor = Cursors.Hand;
            _dmBadge.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _dmBadge.Padding = new Padding(5, 2, 5, 2);
            _dmBadge.ForeColor = System.Drawing.Color.White;
            _dmBadge.BackColor = System.Drawing.Color.FromArgb(255, 140, 26);
            // Passes the partner stored by the latest SetDmUnread as the event argument, or an
            // empty string if none was given.
            _dmBadge.Click += delegate
            {
                var h = DmClicked;
                if (h != null) h(this, _dmPartner);
            };
            Controls.Add(_dmBadge);

            // Streamers en ligne : violet clignotant, cliquable.
            _stBadge.AutoSize = true;
            _stBadge.Visible = false;
            _stBadge.Cursor = Cursors.Hand;
            _stBadge.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _stBadge.Padding = new Padding(5, 2, 5, 2);
            _stBadge.ForeColor = System.Drawing.Color.White;
            _stBadge.BackColor = System.Drawing.Color.FromArgb(144, 64, 240);
            _stBadge.Click += delegate
            {
                var h = StreamersClicked;
                if (h != null) h(this, System.EventArgs.Empty);
            };
            Controls.Add(_stBadge);

            // Autres monnaies : liste d'un seul tenant, icônes dessinées au
            // canvas (PDF F11).
            string[] names = { "WCoinC", "WCoinP", "Goblin Points", "Ruud", "Coin ATM" };
            Color[] dots =
            {
                Color.FromArgb(224, 168, 46),  // or
                Color.FromArgb(142, 142, 152), // argent
                Color.FromArgb(76, 175, 80),   // vert
                Color.FromArgb(126, 87, 194),  // violet
                Color.FromArgb(66, 165, 245),  // bleu
            };
            _rows = new Row[names.Length];
            // Rows start at 200, just under the separator drawn at y 192, and step 20 px; with
            // five names the loop leaves y at 300.
            int y = 200;
            for (int i = 0; i < names.Length; i++)
            {
                var r = new Row { Dot = dots[i] };
                // The dot is not a control: OnPaint fills this 9 px circle itself, and the flash
                // band is drawn relative to the name label's top.
                r.DotRect = new Rectangle(10, y + 4, 9, 9);
                r.Name.Text = names[i];
                r.Name.Font = new Font("Segoe UI", 9.5f);
                r.Name.ForeColor = Ink;
                r.Name.AutoSize = true;
                r.Name.Location = new Point(26, y);
                Controls.Add(r.Name);
                r.Value.Font = new Font("Segoe UI", 10, FontStyle.Bold);
                r.Value.ForeColor = Ink;
                // Valeur collée à droite du volet.
                r.Value.AutoSize = false;
                r.Value.TextAlign = ContentAlignment.MiddleRight;
                // A fixed 130 px box, right-aligned from x 120, keeps numbers of any width flush
                // against x 250.
                r.Value.Bounds = new Rectangle(120, y - 2, 130, 20);
                Controls.Add(r.Value);
                _rows[i] = r;
                y += 20;
            }

            _mail.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            _mail.ForeColor = InkSoft;
            _mail.AutoSize = true;
            _mail.Location = new Point(10, y + 6);
            Controls.Add(_mail);

            // Character mail rows begin here (320 with five currencies); LayoutLinks uses this to
            // work out where the data ends.
            _mailY = y + 20;
            for (int i = 0; i < _charMail.Length; i++)
            {
                var lbl = new Label
                {
                    Font = new Font("Segoe UI", 8.5f),
                    ForeColor = Ink,
                    AutoSize = false,
                    Bounds = new Rectangle(14, _mailY + i * 15, 150, 14),
                    Visible = false,
                };
                _charMail[i] = lbl;
                Controls.Add(lbl);
                var cnt = new Label
                {
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    ForeColor = Ink,
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleRight,
                    Bounds = new Rectangle(170, _mailY + i * 15 - 1, 80, 15),
                    Visible = false,
                };
                _charMailN[i] = cnt;
                Controls.Add(cnt);
            }
            // Bas du panneau : Historique des achats juste au-dessus de
            // Déconnexion.
            _purch.Text = LauncherText.T("card.purchases");
            _purch.Font = new Font("Segoe UI", 9);
            _purch.LinkColor = InkSoft;
            _purch.ActiveLinkColor = Accent;
            _purch.LinkBehavior = LinkBehavior.HoverUnderline;
            _purch.AutoSize = true;
            // Provisional position only; LayoutLinks recomputes the Purchases and Sign out
            // positions on the first resize or Apply.
            _purch.Location = new Point(10, _mailY + _charMail.Length * 15 + 8);
            _purch.Click += delegate
            {
                var h = Purchases;
                if (h != null) h(this, EventArgs.Empty);
            };
            Controls.Add(_purch);

            // Admin : Reward CP juste au-dessus de l'Historique des achats,
            // cliquable. Invisible pour les joueurs normaux.
            _rewardCp.Text = "Reward CP";
            _rewardCp.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _rewardCp.LinkColor = Gold;
            _rewardCp.ActiveLinkColor = Accent;
            _rewardCp.LinkBehavior = LinkBehavior.HoverUnderline;
            _rewardCp.AutoSize = true;
            _rewardCp.Visible = false;
            _rewardCp.Click += delegate
            {
                // The event is raised only when AdminGate.Ensure returns true; otherwise the click
                // is dropped silently.
                if (!AdminGate.Ensure(this)) return;
                var h = RewardCp;
                if (h != null) h(this, EventArgs.Empty);
            };
            Controls.Add(_rewardCp);

            // Admin : NaTuMnO CP sur la même ligne que Reward CP.
            // Invisible pour les joueurs normaux.
            _invCp.Text = "NaTuMnO CP";
            _invCp.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _invCp.LinkColor = Gold;
            _invCp.ActiveLinkColor = Accent;
            _invCp.LinkBehavior = LinkBehavior.HoverUnderline;
            _invCp.AutoSize = true;
            _invCp.Visible = false;
            _invCp.Click += delegate
            {
                // Same gate as Reward CP; passing it raises Investigate, which the ticket badge
                // raises without any check.
                if (!AdminGate.Ensure(this)) return;
                var h = Investigate;
                if (h != null) h(this, System.EventArgs.Empty);
            };
            Controls.Add(_invCp);

            _signOut.Text = LauncherText.T("card.signout");
            _signOut.Font = new Font("Segoe UI", 9);
            _signOut.LinkColor = InkSoft;
            _signOut.ActiveLinkColor = Accent;
            _signOut.LinkBehavior = LinkBehavior.HoverUnderline;
            _signOut.AutoSize = true;
            _signOut.Location = new Point(10, _mailY + _charMail.Length * 15 + 28);
            _signOut.Click += delegate
            {
                var h = SignOut;
                if (h != null) h(this, EventArgs.Empty);
            };
            Controls.Add(_signOut);

            // Même ligne que Déconnexion, en rouge clair, à 24 px.
            _delAcc.Text = LauncherText.T("card.delete");
            _delAcc.Font = new Font("Segoe UI", 9);
            _delAcc.LinkColor = System.Drawing.Color.FromArgb(200, 106, 106);
            _delAcc.ActiveLinkColor = Accent;
            _delAcc.LinkBehavior = LinkBehavior.HoverUnderline;
            _delAcc.AutoSize = true;
            // No position is set here; LayoutLinks places it 24 px right of the sign-out link once
            // that link has its size.
            _delAcc.Click += delegate
            {
                // Opens a page for the current language in the default browser; any launch failure
                // is swallowed, so the click never throws into the UI.
                try
                {
                    System.Diagnostics.Process.Start(LauncherApi.SiteRoot(StartProblems.Portal) + "lang/" + LauncherText.CurrentIso + "?r=" + Uri.EscapeDataString("/delete-account?from=launcher"));
                }
                catch
                {
                }
            };
            Controls.Add(_delAcc);

            // Runs for the panel's lifetime at about 15 ticks per second, but repaints only while
            // some row's FlashUntil is still ahead, so when idle it only loops over five rows.
            var tick = new Timer { Interval = 66 };
            tick.Tick += delegate
            {
                bool flashing = false;
                foreach (var r in _rows) if (r.FlashUntil > DateTime.UtcNow) flashing = true;
                if (flashing) Invalidate();
            };
            tick.Start();
            Disposed += delegate { tick.Stop(); tick.Dispose(); };
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The bottom links depend on Height, so every resize moves them.
            LayoutLinks();
        }

        private void LayoutLinks()
        {
            if (_signOut == null || _purch == null || _rewardCp == null || _invCp == null) return;
            // Data ends after the visible character rows plus 6 px; with three characters that is
            // 320 + 45 + 6 = 371.
            int dataBottom = _mailY + _shownChars * 15 + 6;
            bool admin = _isAdmin;
            int rows = admin ? 3 : 2;
            // Links hug the bottom edge at 22 px per line unless the data reaches lower. For
            // example, with Height 500 and no admin, top = max(371, 456) = 456, so Purchases sits
            // at 456 and Sign out at 478; as admin, top becomes 434 and the CP links take that
            // extra line.
            int top = Math.Max(dataBottom, Height - rows * 22);
            if (admin)
            {
                _rewardCp.Location = new Point(10, top);
                _invCp.Location = new Point(_rewardCp.Right + 24, top); // MÊME ligne, écart 24
                top += 22;
            }
            _purch.Location = new Point(10, top);
            _signOut.Location = new Point(10, top + 22);
            // Delete account shares the sign-out line, 24 px after its right edge, so it shifts
            // with the width of the translated sign-out text.
            _delAcc.Location = new Point(_signOut.Right + 24, top + 22);
        }

        /// <summary>
        /// Groups digits with the invariant culture whatever the user's locale, for example 1234567
        /// becomes 1,234,567.
        /// </summary>
        private static string N(int v)
        {
            return v.ToString("N0", CultureInfo.InvariantCulture);
        }

        private int _mailY;
        private int _shownChars;
        /// <summary>
        /// Set only by Apply; until the first Apply, every admin-only badge stays hidden and
        /// LayoutLinks reserves two lines.
        /// </summary>
        private bool _isAdmin;
        public bool IsAdmin { get { return _isAdmin; } }

        public void SetTickets(int n)
        {
            // Counts above 99 are capped in the text, so 150 shows as NaTuMnO CP (99+).
            string text = n > 0 ? "NaTuMnO CP (" + (n > 99 ? "99+" : n.ToString()) + ")" : "NaTuMnO CP";
            // When the text would not change, the method returns here, so badge visibility,
            // blinking, the flash check and _tkLast update only when the displayed text changes.
            if (_invCp.Text == text) return;
            _invCp.Text = text;
            _invCp.LinkColor = n > 0 ? Color.FromArgb(255, 85, 85) : Gold;
            _tkBadge.Text = n > 0 ? "✉ " + (n > 99 ? "99+" : n.ToString()) + " " + AdminText.T("ticket(s)", "тикет(а)") : "";
            // Non-admins never see the ticket badge, even with a positive count; the link text
            // still changes, but Apply keeps the link hidden.
            _tkBadge.Visible = n > 0 && _isAdmin;
            if (_tkBadge.Visible) PlaceTicketBadge();
            BlinkOnOff();
            // Nouveau ticket : la fenêtre clignote dans la barre des tâches
            if (n > _tkLast && _isAdmin)
            {
                try
                {
                    var f = FindForm();
                    // The flash is requested only when the window does not already have focus.
                    if (f != null && !f.ContainsFocus)
                    {
                        var fi = new FLASHWINFO { hwnd = f.Handle, dwFlags = 0x0E /*ALL|TIMERNOFG*/, uCount = 0, dwTimeout = 0 };
                        // FlashWindowEx reads cbSize to recognise the structure, so it is filled
                        // from Marshal.SizeOf once the other fields are set.
                        fi.cbSize = (uint)Marshal.SizeOf(fi);
                        FlashWindowEx(ref fi);
                    }
                }
                catch { }
            }
            // Stored after the check, so the next call compares against this count; a drop
            // followed by a rise flashes again.
            _tkLast = n;
        }

        public void SetDmUnread(int n, string lastAt, string partner)
        {
            // A null partner becomes empty so DmClicked always receives a string.
            _dmPartner = partner ?? "";
            _dmBadge.Text = n > 0 ? "✉ " + (n > 99 ? "99+" : n.ToString()) : "";
            // Unlike the ticket and streamer badges, the DM badge is shown to any user with unread
            // messages, admin or not.
            _dmBadge.Visible = n > 0;
            // Any exception while building the tooltip, whether from the localized pattern or the
            // time text, is swallowed so the badge is still placed and blinking still updates.
            try { _dmTip.SetToolTip(_dmBadge, n > 0 ? string.Format(LauncherText.T("card.newpm"), n, ChatPanel.WhenText(lastAt)) : ""); } catch { }
            PlaceBadges();
            BlinkOnOff();
        }

        private void PlaceTicketBadge() { PlaceBadges(); }

        // Badges à droite de l'icône VIP, centrés dans sa hauteur ; si la
        // carte est trop étroite, renvoi à la ligne sous le nom du compte.
        private void PlaceBadges()
        {
            // Badges start just right of the VIP icon and are centred on its height: a 19 px badge
            // beside the 36 px icon sits 8 px below the icon's top.
            int sx = _vip.Right + 8, sy = _vip.Top, sh = _vip.Height;
            bool wrapped = false;
            // Fixed order DM, ticket, streamer; hidden badges are skipped and take no space.
            foreach (var k in new[] { _dmBadge, _tkBadge, _stBadge })
            {
                if (!k.Visible) continue;
                var ps = k.PreferredSize;
                // Only the first badge that would cross the right edge (6 px margin) moves the run
                // under the account name; later badges continue on that second line without
                // another wrap check.
                if (!wrapped && sx + ps.Width > Width - 6)
                {
                    wrapped = true;
                    sx = _account.Left;
                    sy = _account.Bottom + 2;
                    sh = ps.Height;
                }
                k.Location = new Point(sx, sy + (sh - ps.Height) / 2);
                // Keeps each badge above any sibling control it overlaps.
                k.BringToFront();
                sx += ps.Width + 6;
            }
        }

        private void BlinkOnOff()
        {
            // When all badges are hidden the timer stops and the badges keep whatever shade the
            // last tick gave them.
            if (_tkBadge.Visible || _stBadge.Visible || _dmBadge.Visible) _tkBlink.Start();
            else _tkBlink.Stop();
        }

        public void SetStreamers(int n)
        {
            _stBadge.Text = n > 0 ? "▶ " + (n > 99 ? "99+" : n.ToString()) + " " + AdminText.T("streamer(s)", "стриймър(и)") : "";
            // As with tickets, only admins see this badge; the count is still recorded for
            // everyone.
            _stBadge.Visible = n > 0 && _isAdmin;
            if (_stBadge.Visible) PlaceStreamBadge();
            BlinkOnOff();
            // Nouveau streamer : la fenêtre clignote dans la barre des tâches
            if (n > _stLast && _isAdmin)
            {
                try
                {
                    var f = FindForm();
                    if (f != null && !f.ContainsFocus)
                    {
                        var fi = new FLASHWINFO { hwnd = f.Handle, dwFlags = 0x0E /*ALL|TIMERNOFG*/, uCount = 0, dwTimeout = 0 };
                        fi.cbSize = (uint)Marshal.SizeOf(fi);
                        FlashWindowEx(ref fi);
                    }
                }
                catch { }
            }
            _stLast = n;
        }

        private void PlaceStreamBadge() { PlaceBadges(); }

        private AccountState _last;

        public void Apply(AccountState s)
        {
            // A null state is ignored and the previous display stays.
            if (s == null) return;
            // Kept so Retranslate can rebuild every translated text from it.
            _last = s;
            _rewardCp.Visible = s.IsAdmin;
            _invCp.Visible = s.IsAdmin;
            _isAdmin = s.IsAdmin;
            _tkBadge.Visible = _tkLast > 0 && _isAdmin;
            BlinkOnOff();
            // At most five characters are shown; extra ones are ignored by both the mail rows and
            // LayoutLinks.
            _shownChars = s.Characters == null ? 0 : Math.Min(s.Characters.Count, _charMail.Length);
            _account.Text = s.Account;
            // Online players see the in-game text in place of their reset counts.
            _status.Text = s.Online
                ? LauncherText.T("card.ingame")
                : LauncherText.T("card.resets") + ": " + N(s.ResetsTotal) + "  ·  " + LauncherText.T("card.today") + ": " + N(s.ResetsToday);
            _bpValue.Text = N(s.BattlePoints);
            // Le Battle Pass sur sa ligne ; le VIP est l'icône à côté du nom
            // du compte.
            if (s.Premium)
            {
                _bpPass.Text = LauncherText.T("card.premium");
                _bpPass.ForeColor = Gold;
            }
            else
            {
                _bpPass.Text = LauncherText.T("card.free");
                _bpPass.ForeColor = InkSoft;
            }
            // Non-positive levels are passed as 0, which VipBadge maps to its no-VIP cell; a 36 px
            // height gives a 45 px wide image that fits the 46 px label.
            Image badge = VipBadge.Get(s.VipLevel <= 0 ? 0 : s.VipLevel, 36);
            _vip.Image = badge;
            // Forces the name label to measure its new text first, so PreferredSize is current
            // when the VIP icon is placed 8 px to its right and centred on its height.
            _account.PerformLayout();
            _vip.Location = new Point(_account.Left + _account.PreferredSize.Width + 8,
                                      _account.Top + (_account.PreferredSize.Height - _vip.Height) / 2 + 1);
            _vip.BringToFront();
            // Both helpers call PlaceBadges, so the badges are re-anchored to the VIP icon's new
            // spot either way.
            if (_tkBadge.Visible) PlaceTicketBadge(); else PlaceStreamBadge();
            // When no image comes back, because the atlas is missing or the cell lies outside it,
            // the label falls back to text.
            if (badge != null)
            {
                _vip.Text = "";
            }
            else if (s.VipLevel <= 0)
            {
                _vip.Text = "No VIP";
                _vip.ForeColor = InkSoft;
            }
            else
            {
                _vip.Text = "VIP " + s.VipLevel.ToString(CultureInfo.InvariantCulture);
                _vip.ForeColor = Gold;
            }
            // The order must match the names array in the constructor.
            int[] vals = { s.WCoinC, s.WCoinP, s.Goblin, s.Ruud, s.CoinAtm };
            for (int i = 0; i < _rows.Length; i++)
            {
                var r = _rows[i];
                // Only changed values are written. The int.MinValue sentinel in a fresh Row lets
                // the first Apply set the text without a flash, while later changes flash for 1.4
                // s. Retranslate re-applies the same values, so it never flashes.
                if (r.Last != vals[i])
                {
                    if (r.Last != int.MinValue) r.FlashUntil = DateTime.UtcNow.AddMilliseconds(1400);
                    r.Last = vals[i];
                    r.Value.Text = N(vals[i]);
                }
            }
            _mail.Text = s.MailWaiting > 0
                ? LauncherText.T("card.mail.hdr", s.MailWaiting)
                : LauncherText.T("card.mail.none");
            for (int i = 0; i < _charMail.Length; i++)
            {
                if (s.Characters != null && i < s.Characters.Count)
                {
                    var ci = s.Characters[i];
                    _charMail[i].Text = ci.Name;
                    _charMail[i].ForeColor = ci.Mail > 0 ? Good : InkSoft;
                    _charMail[i].Visible = true;
                    _charMailN[i].Text = "✉ " + N(ci.Mail);
                    _charMailN[i].ForeColor = ci.Mail > 0 ? Good : InkSoft;
                    _charMailN[i].Visible = true;
                }
                else
                {
                    _charMail[i].Visible = false;
                    _charMailN[i].Visible = false;
                }
            }
            // Run last because _isAdmin and _shownChars, just updated, decide how many link lines
            // are needed and where the data ends.
            LayoutLinks();
            Invalidate();
        }

        public void Retranslate()
        {
            // Texts set only in the constructor are refreshed here; everything else comes from
            // re-running Apply on the last state.
            _hello.Text = LauncherText.T("card.signedin");
            _bpLabel.Text = LauncherText.T("card.points");
            _signOut.Text = LauncherText.T("card.signout");
            _delAcc.Text = LauncherText.T("card.delete");
            _purch.Text = LauncherText.T("card.purchases");
            if (_last != null) Apply(_last);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // séparateurs légers
            using (var pen = new Pen(Line))
            {
                // Separator between the pass block and the currency list, just above the first row
                // at y 200.
                g.DrawLine(pen, 10, 192, Width - 14, 192);
            }
            foreach (var r in _rows)
            {
                // Remaining flash time in ms. Alpha fades linearly from 60 to 0, so 700 ms left
                // gives alpha 30, painted as a band of the row's dot colour behind its labels.
                double k = (r.FlashUntil - DateTime.UtcNow).TotalMilliseconds;
                if (k > 0)
                {
                    using (var brush = new SolidBrush(Color.FromArgb((int)(60 * Math.Min(1, k / 1400)), r.Dot)))
                    {
                        g.FillRectangle(brush, 6, r.Name.Top - 4, Width - 16, 26);
                    }
                }
                using (var brush = new SolidBrush(r.Dot))
                {
                    g.FillEllipse(brush, r.DotRect);
                }
            }
        }

        /// <summary>
        /// Per-currency state: its two labels, dot colour and rectangle, the last value shown and
        /// the moment its highlight ends.
        /// </summary>
        private sealed class Row
        {
            public Label Name = new Label();
            public Label Value = new Label();
            public Color Dot;
            public Rectangle DotRect;
            public int Last = int.MinValue;
            public DateTime FlashUntil = DateTime.MinValue;
        }
    }
}
