/*
 * A login panel that builds its header, form and footer once in the constructor, then switches
 * among three views on the same surface: the sign-in form, the signed-in AccountCard, and the
 * AccountCodePanel overlay. Typing a name and password and pressing SIGN IN or Enter runs Submit.
 * Submit checks the inputs, stores the stay-signed-in choice through CRegistry and raises
 * SignInRequested. The host then drives the panel with SetBusy, ShowError, ShowSignedIn and
 * ShowSignedOut. The card's buttons and the language picker are relayed out as the panel's own
 * events. FlatButton is the owner-drawn control used for SIGN IN.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Update
{
    /// <summary>The launch login door: Username + Password + Stay-signed-in + SIGN IN on a paper panel,
    /// Register + Forgot-password links, owner line, and a rail.</summary>
    sealed class SignInPanel : Panel
    {
        /// <summary>
        /// Event payload for SignInRequested. It holds the trimmed username, the password exactly
        /// as typed, and the checkbox state at the moment of submit.
        /// </summary>
        public sealed class SignInRequest : EventArgs
        {
            public string User;
            public string Password;
            public bool Remember;
        }

        /// <summary>
        /// Each event is raised through a local copy of the delegate, which is null-checked first,
        /// so a panel with no subscribers raises nothing.
        /// </summary>
        public event EventHandler<SignInRequest> SignInRequested;
        public event EventHandler SignOutRequested;
        public event EventHandler PurchasesRequested;
        public event EventHandler RewardCpRequested;
        public event EventHandler InvestigateRequested;
        public event EventHandler RegisterClicked;
        public event EventHandler<string> LanguageChanged;

        /// <summary>
        /// Palette shared by the panel and public to other code. FlatButton's default Normal and
        /// Hover repeat the Accent and AccentHi values.
        /// </summary>
        public static readonly Color Ink     = Color.FromArgb(27, 27, 31);
        public static readonly Color InkSoft = Color.FromArgb(107, 107, 118);
        public static readonly Color Line    = Color.FromArgb(216, 216, 222);
        public static readonly Color Accent  = Color.FromArgb(214, 31, 44);
        public static readonly Color AccentHi= Color.FromArgb(232, 51, 64);
        public static readonly Color Paper   = Color.White;

        private readonly PictureBox _logo = new PictureBox();
        private readonly Label _brand = new Label();
        private readonly Label _sub = new Label();
        private readonly ComboBox _lang = new ComboBox();
        private readonly Label _title = new Label();
        /// <summary>
        /// These three are created by Caption inside BuildForm and BuildFooter, not by field
        /// initializers. They stay null until the constructor has run, and Retranslate depends on
        /// them.
        /// </summary>
        private Label _lblUser, _lblPass, _regCaption;
        private readonly TextBox _user = new TextBox();
        private readonly TextBox _pass = new TextBox();
        private readonly CheckBox _stay = new CheckBox();
        private readonly FlatButton _signIn = new FlatButton();
        private readonly Label _error = new Label();
        private readonly LinkLabel _register = new LinkLabel();
        private readonly LinkLabel _forgot = new LinkLabel();
        private readonly LinkLabel _pend = new LinkLabel();
        private readonly Label _version = new Label();

        /// <summary>
        /// Both overlays are added after the form controls and start hidden. Only one of the form,
        /// the card or the account-code screen is shown at a time.
        /// </summary>
        private readonly AccountCodePanel _acc = new AccountCodePanel();
        private readonly AccountCard _card = new AccountCard();
        private readonly Label _owner = new Label();

        /// <summary>
        /// The build order is header, form, footer, then the overlays, so the overlays sit later in
        /// Controls than everything the hide loops walk over.
        /// </summary>
        public SignInPanel()
        {
            DoubleBuffered = true;
            BackColor = Paper;
            Padding = new Padding(30, 26, 30, 22);
            BuildHeader();
            BuildForm();
            BuildFooter();
            Controls.Add(_card);
            _card.Visible = false;
            Controls.Add(_acc);
            _acc.Visible = false;
            // ShowSignedOut runs first because it clears _error and the password. A notice set
            // before it would be wiped immediately.
            _acc.Done += delegate(object s, AccountCodePanel.DoneArgs e)
            {
                ShowSignedOut();
                if (!string.IsNullOrEmpty(e.Account)) _user.Text = e.Account;
                if (!string.IsNullOrEmpty(e.Notice)) ShowNotice(e.Notice);
                Focus1st();
            };
            // The card's four button events are forwarded unchanged, with this panel as the
            // sender.
            _card.SignOut     += delegate { var h = SignOutRequested;    if (h != null) h(this, EventArgs.Empty); };
            _card.Purchases   += delegate { var h = PurchasesRequested;  if (h != null) h(this, EventArgs.Empty); };
            _card.RewardCp    += delegate { var h = RewardCpRequested;   if (h != null) h(this, EventArgs.Empty); };
            _card.Investigate += delegate { var h = InvestigateRequested; if (h != null) h(this, EventArgs.Empty); };
        }

        /// <summary>Logo · brand · the language picker on one row.</summary>
        private void BuildHeader()
        {
            _logo.SizeMode = PictureBoxSizeMode.Zoom;
            _logo.Bounds = new Rectangle(28, 28, 60, 52);
            _logo.BackColor = Color.Transparent;
            // Image.FromStream needs its stream to stay open for the image's lifetime. Copying
            // into a new Bitmap lets both the stream and the temporary image be disposed. If the
            // file is missing, the embedded icon is used; any failure leaves the logo empty.
            try
            {
                string logo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher\\logo.png");
                if (File.Exists(logo))
                {
                    using (FileStream fs = new FileStream(logo, FileMode.Open, FileAccess.Read))
                    using (Image img = Image.FromStream(fs)) _logo.Image = new Bitmap(img);
                }
                else _logo.Image = Properties.Resources.MainIcon64.ToBitmap();
            }
            catch { }
            Controls.Add(_logo);
            _brand.Text = "MuExp";
            _brand.Font = new Font("Segoe UI", 12.5F, FontStyle.Bold);
            _brand.ForeColor = Ink; _brand.AutoSize = true;
            _brand.Location = new Point(96, 36);
            Controls.Add(_brand);
            _sub.Text = "ONLINE LAUNCHER";
            _sub.Font = new Font("Segoe UI", 7.5F, FontStyle.Regular);
            _sub.ForeColor = InkSoft; _sub.AutoSize = true;
            _sub.Location = new Point(97, 58);
            Controls.Add(_sub);

            _lang.DropDownStyle = ComboBoxStyle.DropDownList;
            _lang.Font = new Font("Segoe UI", 9F);
            _lang.Bounds = new Rectangle(160, 30, 140, 26);
            _lang.DropDownWidth = 150;
            // Item positions are treated as indexes into LauncherText.Codes. The handler ignores a
            // cleared selection (-1) and any index past the end of Codes.
            _lang.Items.AddRange(LauncherText.Names);
            LangFlags.Attach(_lang);
            _lang.SelectedIndexChanged += delegate
            {
                int i = _lang.SelectedIndex;
                if (i < 0 || i >= LauncherText.Codes.Length) return;
                var h = LanguageChanged;
                if (h != null) h(this, LauncherText.Codes[i]);
            };
            Controls.Add(_lang);
        }

        /// <summary>Reflect a persisted language in the picker.</summary>
        public void SetLanguage(string code) { _lang.SelectedIndex = LauncherText.IndexOf(code); }

        /// <summary>Push the current language into the static labels.</summary>
        public void Retranslate()
        {
            // The button text is only replaced while enabled, so a running sign-in keeps its busy
            // caption; SetBusy(false) writes the normal caption later. This must not run before
            // construction, because _lblUser and the other captions would still be null.
            _title.Text = LauncherText.T("signin.title");
            _lblUser.Text = LauncherText.T("signin.username");
            _lblPass.Text = LauncherText.T("signin.password");
            _stay.Text = LauncherText.T("signin.stay");
            if (_signIn.Enabled) _signIn.Text = LauncherText.T("signin.button");
            _regCaption.Text = LauncherText.T("signin.register");
            _register.Text = LauncherText.T("signin.register.link");
            _forgot.Text = AccountText.T("link.forgot");
            // Rebuilds the pending-signup link in the new language. It only does so when that link
            // is currently shown.
            RefreshPending();
            _acc.Retranslate();
            _card.Retranslate();
            Invalidate();
        }

        /// <summary>
        /// Small bold grey caption label at a fixed position; each call creates a new Font.
        /// </summary>
        private static Label Caption(string text, int x, int y)
        {
            return new Label { Text = text, Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                ForeColor = InkSoft, AutoSize = true, Location = new Point(x, y) };
        }

        private void BuildForm()
        {
            // English defaults shown until Retranslate replaces them.
            _title.Text = "Sign in with your\r\nMU Account";
            _title.Font = new Font("Segoe UI", 17F, FontStyle.Bold);
            _title.ForeColor = Ink; _title.AutoSize = true;
            _title.Location = new Point(30, 150);
            Controls.Add(_title);

            _lblUser = Caption("USERNAME", 32, 236);
            Controls.Add(_lblUser);
            StyleBox(_user);
            _user.Bounds = new Rectangle(30, 254, 250, 32);
            // MaxLength limits what the user types, 10 characters for the name and 20 for the
            // password. Text assigned in code, such as from PrefillUser, is not cut to this
            // length.
            _user.MaxLength = 10;
            Controls.Add(_user);

            _lblPass = Caption("PASSWORD", 32, 312);
            Controls.Add(_lblPass);
            StyleBox(_pass);
            _pass.Bounds = new Rectangle(30, 330, 250, 32);
            _pass.UseSystemPasswordChar = true;
            _pass.MaxLength = 20;
            Controls.Add(_pass);

            _stay.Text = "Stay signed in";
            _stay.Font = new Font("Segoe UI", 9F);
            _stay.ForeColor = Ink; _stay.AutoSize = true;
            _stay.Location = new Point(30, 376);
            // Any nonzero stored value counts as checked.
            _stay.Checked = CRegistry.GetValueInt("StaySignedIn") != 0;
            Controls.Add(_stay);

            _signIn.Text = "SIGN IN";
            _signIn.Bounds = new Rectangle(30, 412, 128, 42);
            _signIn.Normal = Accent; _signIn.Hover = AccentHi;
            _signIn.ForeColor = Color.White;
            _signIn.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            // The button and the Enter key both end in Submit, so the validation lives in one
            // place.
            _signIn.Click += delegate { Submit(); };
            Controls.Add(_signIn);

            _error.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular);
            _error.ForeColor = Accent;
            _error.Bounds = new Rectangle(30, 460, 250, 34);
            _error.Text = "";
            Controls.Add(_error);

            // SuppressKeyPress keeps the Return key from reaching the TextBox, which would
            // otherwise ding on a single-line box.
            KeyEventHandler keys = delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Submit(); }
            };
            _user.KeyDown += keys; _pass.KeyDown += keys;
        }

        private void StyleBox(TextBox box)
        {
            // The boxes have no border of their own; the panel's OnPaint draws the frame. Enter
            // and Leave repaint the panel so the frame switches between the focus colour and the
            // rest colour.
            box.BorderStyle = BorderStyle.None;
            box.Font = new Font("Segoe UI", 10.5F);
            box.ForeColor = Ink; box.BackColor = Paper;
            box.Enter += delegate { Invalidate(); };
            box.Leave += delegate { Invalidate(); };
        }

        private void BuildFooter()
        {
            _regCaption = Caption("REGISTER", 32, 516);
            Controls.Add(_regCaption);
            _register.Text = "Create a free account";
            _register.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _register.LinkColor = Ink; _register.ActiveLinkColor = Accent;
            _register.LinkBehavior = LinkBehavior.HoverUnderline;
            _register.AutoSize = true;
            _register.Location = new Point(30, 534);
            // Kind 1 is sent to the account-code screen for the register link and kind 2 for
            // forgot-password. What each kind does is decided inside AccountCodePanel.
            _register.Click += delegate { OpenAccountCode(1); };
            Controls.Add(_register);
            _forgot.Text = "Forgot password?";
            _forgot.Font = new Font("Segoe UI", 8.5F);
            _forgot.LinkColor = InkSoft; _forgot.ActiveLinkColor = Accent;
            _forgot.LinkBehavior = LinkBehavior.HoverUnderline;
            _forgot.AutoSize = true;
            _forgot.Location = new Point(30, 494);
            _forgot.Click += delegate { OpenAccountCode(2); };
            Controls.Add(_forgot);

            // While a signup is waiting on a verify click, the code gets a home here — the user can come
            // back any time without retyping their username.
            _pend.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            _pend.LinkColor = Accent; _pend.ActiveLinkColor = AccentHi;
            _pend.LinkBehavior = LinkBehavior.HoverUnderline;
            // Fixed bounds with ellipsis, so a long account name in the pending text is cut at 262
            // pixels instead of widening the link.
            _pend.AutoSize = false; _pend.AutoEllipsis = true;
            _pend.Bounds = new Rectangle(30, 553, 262, 18);
            _pend.Visible = false;
            _pend.Click += delegate { OpenPendingCode(); };
            Controls.Add(_pend);

            _owner.Text = "MuExp Online  ·  © PelvaFen";
            _owner.Font = new Font("Segoe UI", 8F);
            _owner.ForeColor = Color.FromArgb(154, 154, 164);
            _owner.AutoSize = true;
            _owner.Location = new Point(30, 574);
            Controls.Add(_owner);
            // Version label placed beside the owner line; OnSizeChanged moves both together.
            _version.Text = "V" + LauncherApi.AppVersion();
            _version.Font = new Font("Segoe UI", 8F);
            _version.ForeColor = Color.FromArgb(180, 180, 188);
            _version.AutoSize = true;
            _version.Location = new Point(240, 574);
            Controls.Add(_version);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (_owner != null) _owner.Location = new Point(30, Height - 30);
            if (_version != null) _version.Location = new Point(240, Height - 30);
            // The card is inset 22 pixels on each side and starts at 118, so its bottom sits 42
            // pixels above the panel's bottom. For example, 320 by 600 gives a card of 276 by 440.
            if (_card != null && _card.Visible) _card.Bounds = new Rectangle(22, 118, Width - 44, Height - 160);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // A one-pixel line on the right edge separates the panel from whatever sits beside it.
            using (Pen sep = new Pen(Color.FromArgb(224, 224, 230)))
                g.DrawLine(sep, Width - 1, 0, Width - 1, Height);
            if (_card.Visible || _acc.Visible) return;   // the card owns the panel; no form controls beside it
            // frame the input boxes — a soft light rest, the brand red at focus
            DrawBoxFrame(g, _user); DrawBoxFrame(g, _pass);
        }

        /// <summary>
        /// The frame grows the box by 10 pixels horizontally and 8 pixels vertically on each side.
        /// For example, the username box at (30,254,250,32) gets a frame at (20,246,270,48), drawn
        /// 1.6 pixels thick in Accent while focused and 1 pixel thick in Line otherwise.
        /// </summary>
        private void DrawBoxFrame(Graphics g, TextBox box)
        {
            Rectangle r = new Rectangle(box.Left - 10, box.Top - 8, box.Width + 20, box.Height + 16);
            using (Pen p = new Pen(box.Focused ? Accent : Line, box.Focused ? 1.6F : 1F))
                g.DrawRectangle(p, r);
        }

        /// <summary>
        /// Puts focus on the username when it is empty, otherwise on the password. A prefilled name
        /// therefore lands the user straight in the password box.
        /// </summary>
        public void Focus1st()
        {
            if (_user.Visible && _user.Text.Length == 0) _user.Focus();
            else if (_pass.Visible) _pass.Focus();
        }

        /// <summary>Pre-fills the username, never the password.</summary>
        public void PrefillUser(string account) { if (!string.IsNullOrEmpty(account)) _user.Text = account; }

        /// <summary>Pre-fills the username from launcher memory — only while "stay signed in" is on,
        /// and never over something already typed.</summary>
        public void PrefillFromMemory()
        {
            // Nothing is loaded when a name is already present or when stay-signed-in is off.
            if (_user.Text.Length > 0) return;
            if (!_stay.Checked) return;
            string last = CRegistry.GetValueString("LastUser");
            if (!string.IsNullOrEmpty(last)) _user.Text = last;
        }

        /// <summary>
        /// Locks the name, password, checkbox and button while a request runs. The error is cleared
        /// only when going busy, so an error shown after the request finishes survives
        /// SetBusy(false).
        /// </summary>
        public void SetBusy(bool busy)
        {
            _signIn.Enabled = !busy;
            _signIn.Text = busy ? LauncherText.T("signin.busy") : LauncherText.T("signin.button");
            _user.Enabled = _pass.Enabled = _stay.Enabled = !busy;
            if (busy) _error.Text = "";
        }

        /// <summary>
        /// ShowError and ShowNotice share one label and differ only in colour, red here and green
        /// for notices. A null text becomes empty.
        /// </summary>
        public void ShowError(string text)
        {
            _error.ForeColor = Accent;
            _error.Text = text ?? "";
        }

        public void ShowNotice(string text)
        {
            _error.ForeColor = Color.FromArgb(30, 142, 62);
            _error.Text = text ?? "";
        }

        /// <summary>
        /// The API is only handed to the account-code screen; the panel itself never calls it.
        /// </summary>
        public void BindApi(LauncherApi api) { _acc.Bind(api); }

        /// <summary>The control the native accounts list lives in.</summary>
        public Control AccountsBox { get { return _acc.MineBox; } }

        /// <summary>
        /// The link appears only when AccountCodePanel reports a pending code and neither overlay
        /// is up. Its text is left as it was while hidden.
        /// </summary>
        private void RefreshPending()
        {
            int kind; string account;
            bool show = AccountCodePanel.PendingGet(out kind, out account) && !_card.Visible && !_acc.Visible;
            if (show) _pend.Text = AccountText.T("pend", account);
            _pend.Visible = show;
        }

        /// <summary>
        /// If OpenPending did not make the overlay visible, the form is brought back, so the panel
        /// is not left with all its controls hidden.
        /// </summary>
        private void OpenPendingCode()
        {
            HideForAccountCode();
            _acc.OpenPending();
            if (!_acc.Visible) ShowSignedOut();
            Invalidate();
        }

        /// <summary>The account-code screen takes the panel from the top — the form and the
        /// signed-in card step aside.</summary>
        private void HideForAccountCode()
        {
            // The logo, brand, subtitle, language picker, owner and version lines stay; the form,
            // the card and the pending link are hidden.
            foreach (Control c in Controls)
                if (!ReferenceEquals(c, _logo) && !ReferenceEquals(c, _brand) && !ReferenceEquals(c, _sub)
                    && !ReferenceEquals(c, _lang) && !ReferenceEquals(c, _version)
                    && !ReferenceEquals(c, _owner) && !ReferenceEquals(c, _acc)) c.Visible = false;
            // The overlay starts at 104, higher than the card's 118, and is sized from the panel's
            // current Width and Height.
            _acc.Bounds = new Rectangle(22, 104, Width - 44, Height - 140);
        }

        private void OpenAccountCode(int kind)
        {
            HideForAccountCode();
            // The typed name is passed in trimmed, so the account-code screen can start with it
            // already filled.
            _acc.Open(kind, _user.Text.Trim());
            Invalidate();
        }

        private void Submit()
        {
            // The name is trimmed but the password is not, so spaces inside or around a password
            // still count.
            string user = _user.Text.Trim();
            string pass = _pass.Text;
            if (user.Length == 0) { ShowError(LauncherText.T("err.empty.user")); _user.Focus(); return; }
            if (pass.Length == 0) { ShowError(LauncherText.T("err.empty.pass")); _pass.Focus(); return; }
            // Both settings are written on every submit that passes the empty checks, before the
            // event is raised and whatever the sign-in result.
            CRegistry.Update("StaySignedIn", _stay.Checked ? 1 : 0);
            // the username is only remembered when the player asked to stay signed in
            CRegistry.UpdateString("LastUser", _stay.Checked ? user : "");
            var h = SignInRequested;
            if (h != null) h(this, new SignInRequest { User = user, Password = pass, Remember = _stay.Checked });
            // The password box is cleared once the handlers return; only the payload keeps the
            // password.
            _pass.Text = "";
        }

        /// <summary>
        /// ShowSignedIn uses the same keep-list as HideForAccountCode but keeps the card instead of
        /// the account-code overlay, so the overlay and pending link are hidden too.
        /// </summary>
        public void ShowSignedIn(AccountState state)
        {
            // hide every form control so nothing shares the panel with the card;
            // only the logo/owner text stay beside it
            foreach (Control c in Controls)
                if (!ReferenceEquals(c, _logo) && !ReferenceEquals(c, _brand) && !ReferenceEquals(c, _sub)
                    && !ReferenceEquals(c, _lang) && !ReferenceEquals(c, _version)
                    && !ReferenceEquals(c, _owner) && !ReferenceEquals(c, _card)) c.Visible = false;
            // The bounds match OnSizeChanged's layout, so resizing later keeps the card in the
            // same place.
            _card.Bounds = new Rectangle(22, 118, Width - 44, Height - 160);
            _card.Visible = true;
            _card.Apply(state);
            Invalidate();
        }

        public void ShowSignedOut()
        {
            // Showing every control also shows the card, the overlay and the pending link. The
            // next lines hide the overlays again, and RefreshPending, which reads their
            // visibility, has to come after that.
            foreach (Control c in Controls) c.Visible = true;
            _card.Visible = false;
            _acc.Visible = false;
            _error.Text = "";
            _pass.Text = "";
            SetBusy(false);
            RefreshPending();
            Invalidate();
        }

        public void UpdateNumbers(AccountState state)
        {
            // Ignored while the card is hidden, so stale numbers never reach a card that is not on
            // screen.
            if (_card.Visible) _card.Apply(state);
        }
    }

    /// <summary>The launcher's own primary button — an owner-drawn control that colours itself
    /// for hover, press and disabled grey.</summary>
    sealed class FlatButton : Control
    {
        /// <summary>
        /// Public fill colours, readable and settable by callers; the panel sets Normal and Hover
        /// to its own palette.
        /// </summary>
        public Color Normal   = Color.FromArgb(214, 31, 44);
        public Color Hover    = Color.FromArgb(232, 51, 64);
        public Color Disabled = Color.FromArgb(201, 201, 208);
        /// <summary>
        /// _hot means the pointer is over the button, and _down means a mouse button was pressed on
        /// it.
        /// </summary>
        private bool _hot, _down;

        public FlatButton()
        {
            // UserPaint with double buffering means OnPaint draws every pixel without flicker, and
            // ResizeRedraw repaints the whole button after a resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving clears both flags, so dragging off while pressed does not leave the button drawn
        /// as pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hot = _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Disabled overrides everything. A pressed button shows Normal even while hovered, so
            // the hover highlight drops on press. When disabled, the text is drawn white on the
            // grey fill.
            Color fill = !Enabled ? Disabled : (_down ? Normal : (_hot ? Hover : Normal));
            using (SolidBrush b = new SolidBrush(fill)) e.Graphics.FillRectangle(b, ClientRectangle);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
                Enabled ? ForeColor : Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
