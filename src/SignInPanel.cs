/*
 * Builds and drives the launcher's sign-in page: a header with a language combo, a
 * username/password form with Google and account-code links, and a footer, all placed at fixed
 * coordinates. The host listens to the public events (sign-in, Google, sign-out, card actions,
 * language) and answers through SetBusy, ShowError, ShowNotice, ShowSignedIn and ShowSignedOut.
 * Those calls switch between three views that share one control collection: the form, the
 * AccountCodePanel and the AccountCard. A switch toggles Visible on every child except the header,
 * the footer and the view being shown. BindApi must run before the 30-second admin ping can do
 * anything, and FlatButton is the self-painted button behind the sign-in action.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Update.Properties;

namespace Update
{
	/// <summary>
	/// Sign-in page of the launcher: header with language picker, the
	/// username/password form, and the account card once signed in.
	/// </summary>
	internal sealed class SignInPanel : Panel
	{
		/// <summary>
		/// Public palette for the page; Accent and AccentHi also serve as the sign-in button's
		/// normal and hover colours and as the error text colour.
		/// </summary>
		public static readonly Color Ink = Color.FromArgb(27, 27, 31);
		public static readonly Color InkSoft = Color.FromArgb(107, 107, 118);
		public static readonly Color Line = Color.FromArgb(216, 216, 222);
		public static readonly Color Accent = Color.FromArgb(214, 31, 44);
		public static readonly Color AccentHi = Color.FromArgb(232, 51, 64);
		public static readonly Color Paper = Color.White;

		/// <summary>
		/// Payload of SignInRequested, filled by Submit with the trimmed username, the password
		/// exactly as typed, and the state of the stay-signed-in box.
		/// </summary>
		public sealed class SignInRequest : EventArgs
		{
			public string User;
			public string Password;
			public bool Remember;
		}

		public event EventHandler<SignInRequest> SignInRequested;
		public event EventHandler GoogleClicked;
		public event EventHandler SignOutRequested;
		public event EventHandler PurchasesRequested;
		public event EventHandler RewardCpRequested;
		public event EventHandler StreamersRequested;
		public event EventHandler<string> DmRequested;
		/// <summary>
		/// Passes direct-message unread data straight to the account card; it does not check
		/// whether the card is visible.
		/// </summary>
		public void SetDmUnread(int n, string lastAt, string partner)
		{
			_card.SetDmUnread(n, lastAt, partner);
		}
		public event EventHandler InvestigateRequested;
		public event EventHandler RegisterClicked;
		public event EventHandler<string> LanguageChanged;   // new language code

		// Header
		private readonly PictureBox _logo = new PictureBox();
		private readonly Label _brand = new Label();
		private readonly Label _sub = new Label();
		private readonly ComboBox _lang = new ComboBox();
		/// <summary>
		/// Set while LangTop rebuilds the combo, so the SelectedIndexChanged handler ignores the
		/// index changes the rebuild causes instead of raising LanguageChanged again.
		/// </summary>
		private bool _langBusy;

		// Form
		private readonly Label _title = new Label();
		private Label _lblUser;
		private Label _lblPass;
		private readonly TextBox _user = new TextBox();
		private readonly TextBox _pass = new TextBox();
		private readonly CheckBox _stay = new CheckBox();
		private readonly FlatButton _signIn = new FlatButton();
		private readonly GoogleButton _google = new GoogleButton();
		private readonly Label _error = new Label();
		private readonly LinkLabel _register = new LinkLabel();
		private readonly LinkLabel _forgot = new LinkLabel();
		/// <summary>
		/// True while a Google sign-in is pending; keeps the Google button enabled under
		/// SetBusy(true) so it can act as cancel, and picks its caption in Retranslate.
		/// </summary>
		private bool _googleWaiting;
		private readonly LinkLabel _pend = new LinkLabel();
		private readonly Label _version = new Label();
		private readonly AccountCodePanel _acc = new AccountCodePanel();
		private readonly AccountCard _card = new AccountCard();
		private readonly Label _owner = new Label();
		private Label _regCaption;

		/// <summary>
		/// Builds the header, form and footer first, then adds the card and the account-code panel
		/// hidden, so the page starts in the signed-out view; card events are re-raised with this
		/// panel as sender.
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
			// ShowSignedOut runs first because it clears the message line and the password; the
			// returned account and notice are applied afterwards so they are not wiped.
			_acc.Done += delegate(object s, AccountCodePanel.DoneArgs e)
			{
				ShowSignedOut();
				if (!string.IsNullOrEmpty(e.Account))
					_user.Text = e.Account;
				if (!string.IsNullOrEmpty(e.Notice))
					ShowNotice(e.Notice);
				Focus1st();
			};
			_card.SignOut += delegate(object s, EventArgs e) { if (SignOutRequested != null) SignOutRequested(this, EventArgs.Empty); };
			_card.Purchases += delegate(object s, EventArgs e) { if (PurchasesRequested != null) PurchasesRequested(this, EventArgs.Empty); };
			_card.RewardCp += delegate(object s, EventArgs e) { if (RewardCpRequested != null) RewardCpRequested(this, EventArgs.Empty); };
			_card.Investigate += delegate(object s, EventArgs e) { if (InvestigateRequested != null) InvestigateRequested(this, EventArgs.Empty); };
			_card.StreamersClicked += delegate(object s, EventArgs e) { if (StreamersRequested != null) StreamersRequested(this, EventArgs.Empty); };
			_card.DmClicked += delegate(object s, string partner) { if (DmRequested != null) DmRequested(this, partner); };
		}

		private void BuildHeader()
		{
			_logo.SizeMode = PictureBoxSizeMode.Zoom;
			_logo.Bounds = new Rectangle(28, 28, 60, 52);
			_logo.BackColor = Color.Transparent;
			// Logo file next to the executable, else the embedded icon.
			try
			{
				// The path is resolved against the application base directory, not the working
				// directory. The image is copied into a new Bitmap so the stream and source image
				// can be disposed; any load failure leaves the picture empty.
				string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher\\logo.png");
				if (File.Exists(iconPath))
					using (FileStream fs = new FileStream(iconPath, FileMode.Open, FileAccess.Read))
					using (Image img = Image.FromStream(fs))
						_logo.Image = new Bitmap(img);
				else
					_logo.Image = Resources.MainIcon64.ToBitmap();
			}
			catch { }
			Controls.Add(_logo);

			_brand.Text = "AlnoVio";
			_brand.Font = new Font("Segoe UI", 12.5f, FontStyle.Bold);
			_brand.ForeColor = Ink;
			_brand.AutoSize = true;
			_brand.Location = new Point(96, 36);
			Controls.Add(_brand);

			_sub.Text = "ONLINE LAUNCHER";
			_sub.Font = new Font("Segoe UI", 7.5f, FontStyle.Regular);
			_sub.ForeColor = InkSoft;
			_sub.AutoSize = true;
			_sub.Location = new Point(97, 58);
			Controls.Add(_sub);

			//combo
			_lang.DropDownStyle = ComboBoxStyle.DropDownList;
			_lang.Font = new Font("Segoe UI", 9f);
			_lang.Bounds = new Rectangle(160, 30, 140, 26);
			_lang.DropDownWidth = 150;
			// Rows hold display names whose positions in LauncherText.Names line up with
			// LauncherText.Codes; a pick is mapped back by name rather than by row index because
			// LangTop reorders the rows.
			_lang.Items.AddRange(LauncherText.Names);
			LangFlags.Attach(_lang);
			_lang.SelectedIndexChanged += delegate
			{
				if (_langBusy) return;  // programmatic repositioning, not a pick
				// Example: after LangTop moved Names[2] to the top, row 0 holds Names[2], so
				// IndexOf yields 2 and Codes[2] is raised.
				int pick = (_lang.SelectedIndex < 0)
					? -1
					: Array.IndexOf(LauncherText.Names, _lang.Items[_lang.SelectedIndex].ToString());
				// Stops on no selection and on a name whose index has no matching entry in Codes.
				if (pick < 0 || pick >= LauncherText.Codes.Length) return;
				if (LanguageChanged != null) LanguageChanged(this, LauncherText.Codes[pick]);
				// Move the picked entry to the top row once this event has finished.
				string picked = LauncherText.Codes[pick];
				// BeginInvoke queues the rebuild on the UI thread after this handler returns, so
				// Items are not replaced while the combo is still raising the event; an exception,
				// such as one from a control without a handle, is swallowed.
				try { BeginInvoke(new Action(delegate { LangTop(picked); })); } catch { }
			};
			Controls.Add(_lang);
		}

		/// <summary>Select a language and move its entry to the top row.</summary>
		public void SetLanguage(string code)
		{
			// An unknown code gives -1 and clears the selection, and LangTop then returns early.
			// Setting SelectedIndex here is not guarded by _langBusy, so when the index actually
			// changes, the combo handler runs and raises LanguageChanged.
			int idx = LauncherText.IndexOf(code);
			int list = (idx >= 0 && idx < LauncherText.Names.Length)
				? _lang.Items.IndexOf(LauncherText.Names[idx]) : -1;
			_lang.SelectedIndex = list;
			LangTop(code);
		}

		/// <summary>Make the named language the combo's top row, followed by
		/// all other languages, and select it.</summary>
		private void LangTop(string code)
		{
			int idx = LauncherText.IndexOf(code);
			if (idx < 0 || idx >= LauncherText.Names.Length) return;
			// Already the selected top row: leave the list untouched.
			if (_lang.Items.Count > 0 && _lang.Items[0].ToString() == LauncherText.Names[idx]
				&& _lang.SelectedIndex == 0) return;
			// Raised before the rebuild because Items.Clear and setting SelectedIndex both fire
			// SelectedIndexChanged; finally resets the flag and ends the update even if a step
			// throws.
			_langBusy = true;
			try
			{
				_lang.BeginUpdate();
				_lang.Items.Clear();
				// Example: with five names and idx 3, the rows become Names[3], Names[0],
				// Names[1], Names[2], Names[4].
				_lang.Items.Add(LauncherText.Names[idx]);     // top row
				for (int i = 0; i < LauncherText.Names.Length; i++)
					if (i != idx) _lang.Items.Add(LauncherText.Names[i]);
				_lang.SelectedIndex = 0;
			}
			finally
			{
				_lang.EndUpdate();
				_langBusy = false;
			}
		}

		/// <summary>Re-skin after the launcher language changes.</summary>
		public void Retranslate()
		{
			// Relies on BuildForm and BuildFooter having run, since the caption labels are only
			// assigned there.
			_title.Text = LauncherText.T("signin.title");
			_lblUser.Text = LauncherText.T("signin.username");
			_lblPass.Text = LauncherText.T("signin.password");
			_stay.Text = LauncherText.T("signin.stay");
			// The caption is left alone while the button is disabled, so the busy text set by
			// SetBusy survives a language switch.
			if (_signIn.Enabled) _signIn.Text = LauncherText.T("signin.button");
			_google.Text = LauncherText.T(_googleWaiting ? "signin.google.cancel" : "signin.google");
			_regCaption.Text = LauncherText.T("signin.register");
			_register.Text = LauncherText.T("signin.register.link");
			_forgot.Text = AccountText.T("link.forgot");
			// Rebuilds the pending-code link in the new language and rechecks whether it should
			// show.
			RefreshPending();
			_acc.Retranslate();
			_card.Retranslate();
			Invalidate();
		}

		/// <summary>
		/// Shared factory for the small bold grey captions above each field and the register
		/// section.
		/// </summary>
		private static Label Caption(string text, int x, int y)
		{
			return new Label
			{
				Text = text,
				Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
				ForeColor = InkSoft,
				AutoSize = true,
				Location = new Point(x, y),
			};
		}

		private void BuildForm()
		{
			_title.Text = "Sign in with your\r\nMU Account";
			_title.Font = new Font("Segoe UI", 17f, FontStyle.Bold);
			_title.ForeColor = Ink;
			_title.AutoSize = true;
			_title.Location = new Point(30, 118);
			Controls.Add(_title);

			_lblUser = Caption("USERNAME", 32, 206);
			Controls.Add(_lblUser);
			StyleBox(_user);
			_user.Bounds = new Rectangle(30, 224, 250, 32);
			// MaxLength caps typed input at 10 characters here and 20 for the password; text set
			// from code, such as by PrefillFromMemory, is not limited by it.
			_user.MaxLength = 10;
			Controls.Add(_user);

			_lblPass = Caption("PASSWORD", 32, 282);
			Controls.Add(_lblPass);
			StyleBox(_pass);
			_pass.Bounds = new Rectangle(30, 300, 250, 32);
			_pass.UseSystemPasswordChar = true;
			_pass.MaxLength = 20;
			Controls.Add(_pass);

			_stay.Text = "Stay signed in";
			_stay.Font = new Font("Segoe UI", 9f);
			_stay.ForeColor = Ink;
			_stay.AutoSize = true;
			_stay.Location = new Point(30, 346);
			// Restores the checkbox state last written by Submit; any non-zero stored value counts
			// as checked.
			_stay.Checked = CRegistry.GetValueInt("StaySignedIn") != 0;
			Controls.Add(_stay);

			_signIn.Text = "SIGN IN";
			_signIn.Bounds = new Rectangle(30, 380, 250, 40);
			_signIn.Normal = Accent;
			_signIn.Hover = AccentHi;
			_signIn.ForeColor = Color.White;
			_signIn.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
			_signIn.Click += delegate { Submit(); };
			Controls.Add(_signIn);

			_google.Text = "Continue with Google";
			_google.Bounds = new Rectangle(30, 428, 250, 40);
			// Google sign-in is only signalled; the host drives the flow and reports back through
			// SetGoogleWaiting and SetBusy.
			_google.Click += delegate { if (GoogleClicked != null) GoogleClicked(this, EventArgs.Empty); };
			Controls.Add(_google);

			// One label shows both errors and notices; ShowError and ShowNotice change only its
			// colour and text.
			_error.Font = new Font("Segoe UI", 8.5f);
			_error.ForeColor = Accent;
			_error.Bounds = new Rectangle(30, 472, 250, 32);
			_error.Text = "";
			Controls.Add(_error);

			KeyEventHandler enter = delegate(object s, KeyEventArgs e)
			{
				// Enter in either field submits; SuppressKeyPress keeps the key from reaching the
				// single-line text box.
				if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Submit(); }
			};
			_user.KeyDown += enter;
			_pass.KeyDown += enter;
		}

		private void StyleBox(TextBox box)
		{
			// The boxes are borderless because this panel's OnPaint draws their frames; repainting
			// on Enter and Leave switches a frame between the accent and line colours.
			box.BorderStyle = BorderStyle.None;
			box.Font = new Font("Segoe UI", 10.5f);
			box.ForeColor = Ink;
			box.BackColor = Paper;
			box.Enter += delegate { Invalidate(); };
			box.Leave += delegate { Invalidate(); };
		}

		private void BuildFooter()
		{
			_regCaption = Caption("REGISTER", 32, 520);
			Controls.Add(_regCaption);

			_register.Text = "Create a free account";
			_register.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
			_register.LinkColor = Ink;
			_register.ActiveLinkColor = Accent;
			_register.LinkBehavior = LinkBehavior.HoverUnderline;
			_register.AutoSize = true;
			_register.Location = new Point(30, 536);
			// The register link opens the account-code view with kind 1 and the forgot link with
			// kind 2, passing along whatever username is typed.
			_register.Click += delegate { OpenAccountCode(1); };
			Controls.Add(_register);

			_forgot.Text = "Forgot password?";
			_forgot.Font = new Font("Segoe UI", 8.5f);
			_forgot.LinkColor = InkSoft;
			_forgot.ActiveLinkColor = Accent;
			_forgot.LinkBehavior = LinkBehavior.HoverUnderline;
			_forgot.AutoSize = true;
			_forgot.Location = new Point(30, 502);
			_forgot.Click += delegate { OpenAccountCode(2); };
			Controls.Add(_forgot);

			// Starts hidden; RefreshPending decides visibility, and fixed bounds with AutoEllipsis
			// keep a long account name from widening the link.
			_pend.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
			_pend.LinkColor = Accent;
			_pend.ActiveLinkColor = AccentHi;
			_pend.LinkBehavior = LinkBehavior.HoverUnderline;
			_pend.AutoSize = false;
			_pend.AutoEllipsis = true;
			_pend.Bounds = new Rectangle(30, 555, 262, 18);
			_pend.Visible = false;
			_pend.Click += delegate { OpenPendingCode(); };
			Controls.Add(_pend);

			_owner.Text = "AlnoVio Online  ·  © PelvaFen";
			_owner.Font = new Font("Segoe UI", 8f);
			_owner.ForeColor = Color.FromArgb(154, 154, 164);
			_owner.AutoSize = true;
			_owner.Location = new Point(30, 574);
			Controls.Add(_owner);

			_version.Text = "V" + LauncherApi.AppVersion();
			_version.Font = new Font("Segoe UI", 8f);
			_version.ForeColor = Color.FromArgb(180, 180, 188);
			_version.AutoSize = true;
			_version.Location = new Point(240, 574);
			Controls.Add(_version);
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			// Keeps the footer 30 pixels above the bottom edge and sizes a visible card with
			// 22-pixel side margins; on a 600-high panel the footer sits at y 570 and the card is
			// 440 high.
			base.OnSizeChanged(e);
			if (_owner != null)
				_owner.Location = new Point(30, Height - 30);
			if (_version != null)
				_version.Location = new Point(240, Height - 30);
			if (_card != null && _card.Visible)
				_card.Bounds = new Rectangle(22, 118, Width - 44, Height - 160);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Draws a thin divider on the right edge, then the text-box frames, but only in the
			// form view, because the card or code panel covers that area.
			base.OnPaint(e);
			Graphics g = e.Graphics;
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			using (Pen pen = new Pen(Color.FromArgb(224, 224, 230)))
				g.DrawLine(pen, Width - 1, 0, Width - 1, Height);
			if (_card.Visible || _acc.Visible)
				return;
			DrawBoxFrame(g, _user);
			DrawBoxFrame(g, _pass);
		}

		private void DrawBoxFrame(Graphics g, TextBox box)
		{
			// The frame extends 10 pixels beyond the box on each side and 8 above and below; the
			// username box at 30,224 sized 250x32 gets a frame from 20,216 to 290,264.
			Rectangle r = new Rectangle(box.Left - 10, box.Top - 8, box.Width + 20, box.Height + 16);
			using (Pen pen = new Pen(box.Focused ? Accent : Line, box.Focused ? 1.6f : 1f))
				g.DrawRectangle(pen, r);
		}

		public void Focus1st()
		{
			// Focuses the username when it is empty, otherwise the password, so a pre-filled user
			// lands straight on the password.
			if (_user.Visible && _user.Text.Length == 0)
				_user.Focus();
			else if (_pass.Visible)
				_pass.Focus();
		}

		/// <summary>Pre-fill the username (plain text, not secret).</summary>
		public void PrefillUser(string account)
		{
			if (!string.IsNullOrEmpty(account))
				_user.Text = account;
		}

		/// <summary>Pre-fill the account from the "stay signed in" memory, but
		/// only when the user asked to be remembered.</summary>
		public void PrefillFromMemory()
		{
			// Never overwrites a username that is already typed or pre-filled.
			if (_user.Text.Length > 0) return;
			if (!_stay.Checked) return;

			// LastUser is only written by Submit: it holds the user when the box was checked and
			// an empty string otherwise.
			string last = CRegistry.GetValueString("LastUser");
			if (!string.IsNullOrEmpty(last))
				_user.Text = last;
		}

		/// <summary>Reflect the sign-in handshake in the UI.</summary>
		public void SetBusy(bool busy)
		{
			// Locks the inputs while a sign-in is in flight; busy also clears the message line,
			// and SetBusy(false) restores the normal caption.
			_signIn.Enabled = !busy;
			_signIn.Text = busy ? LauncherText.T("signin.busy") : LauncherText.T("signin.button");
			_user.Enabled = _pass.Enabled = _stay.Enabled = !busy;
			// In waiting mode the Google button stays usable during busy so it can cancel.
			_google.Enabled = !busy || _googleWaiting;
			if (busy) _error.Text = "";
		}

		/// <summary>Toggle the Google button into "waiting / cancel" mode.</summary>
		public void SetGoogleWaiting(bool waiting)
		{
			_googleWaiting = waiting;
			_google.Text = LauncherText.T(waiting ? "signin.google.cancel" : "signin.google");
			// Enabled unconditionally, so the cancel caption stays clickable even while
			// SetBusy(true) is in effect.
			_google.Enabled = true;
			if (waiting) ShowNotice(LauncherText.T("signin.google.wait"));
		}

		/// <summary>True when the user wants the session remembered for next time.</summary>
		public bool StaySignedIn
		{
			get { return _stay.Checked; }
		}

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

		public void BindApi(LauncherApi api)
		{
			// Binding again swaps the API used by the ping, but only the first call creates the
			// timer, so pings stay on a single 30-second schedule.
			_acc.Bind(api);
			_tkApi = api;
			if (_tkTimer == null)
			{
				_tkTimer = new System.Windows.Forms.Timer { Interval = 30000 };
				_tkTimer.Tick += delegate { TicketPing(); };
				_tkTimer.Start();
			}
		}

		private LauncherApi _tkApi;
		private System.Windows.Forms.Timer _tkTimer;
		private bool _tkBusy;
		/// <summary>Admin-only ping: unread tickets and waiting streamers
		/// are passed to the account card.</summary>
		private void TicketPing()
		{
			// Skips the round when unbound, when the previous ping is still running, when the card
			// is hidden or when the account is not an admin, so ticks while signed out cost
			// nothing.
			if (_tkApi == null || _tkBusy || !_card.Visible || !_card.IsAdmin)
				return;
			_tkBusy = true;
			// _tkBusy is cleared when the tickets request completes, faulted or not; the streamers
			// request runs alongside it and is not tracked by the flag.
			Action done = delegate { _tkBusy = false; };
			_tkApi.InvTicketsUnreadAsync().ContinueWith(t =>
			{
				done();
				if (t.IsFaulted) return;
				// ContinueWith runs off the UI thread, so results are marshalled back with
				// BeginInvoke before the card is touched; faulted tasks are dropped, leaving the
				// card's last values.
				try { BeginInvoke(new Action(delegate { _card.SetTickets(t.Result); })); } catch { }
			});
			_tkApi.InvStreamersWaitingAsync().ContinueWith(t =>
			{
				if (t.IsFaulted) return;
				try { BeginInvoke(new Action(delegate { _card.SetStreamers(t.Result); })); } catch { }
			});
		}

		public Control AccountsBox { get { return _acc.MineBox; } }

		private void RefreshPending()
		{
			int kind;
			string account;
			// The link shows only when AccountCodePanel reports a pending code and neither the
			// card nor the code panel is visible.
			bool show = AccountCodePanel.PendingGet(out kind, out account)
				&& !_card.Visible && !_acc.Visible;
			if (show) _pend.Text = AccountText.T("pend", account);
			_pend.Visible = show;
		}

		private void OpenPendingCode()
		{
			// HideForAccountCode also sets the code panel's bounds, so it is placed before
			// OpenPending decides whether to show it.
			HideForAccountCode();
			_acc.OpenPending();
			if (!_acc.Visible) ShowSignedOut();   // went stale: restore
			Invalidate();
		}

		private void HideForAccountCode()
		{
			// Hides every child except the header, the footer and the code panel, which includes
			// the card and the pending link; the panel gets 22-pixel side margins below the
			// header.
			foreach (Control c in Controls)
				if (c != _logo && c != _brand && c != _sub && c != _lang
					&& c != _version && c != _owner && c != _acc)
					c.Visible = false;
			_acc.Bounds = new Rectangle(22, 104, Width - 44, Height - 140);
		}

		private void OpenAccountCode(int kind)
		{
			HideForAccountCode();
			_acc.Open(kind, _user.Text.Trim());
			Invalidate();
		}

		private void Submit()
		{
			// The username is trimmed but the password is kept as typed, so spaces inside a
			// password survive; an empty field stops the submit before anything is stored or
			// raised.
			string user = _user.Text.Trim();
			string pass = _pass.Text;
			if (user.Length == 0) { ShowError(LauncherText.T("err.empty.user")); _user.Focus(); return; }
			if (pass.Length == 0) { ShowError(LauncherText.T("err.empty.pass")); _pass.Focus(); return; }

			// Both values are stored before the event fires, so they reflect this attempt even if
			// the sign-in later fails; unchecking the box blanks LastUser.
			CRegistry.Update("StaySignedIn", _stay.Checked ? 1 : 0);
			CRegistry.UpdateString("LastUser", _stay.Checked ? user : "");

			if (SignInRequested != null)
				SignInRequested(this, new SignInRequest { User = user, Password = pass, Remember = _stay.Checked });

			// Cleared after raising the event, so handlers get the password only through the
			// SignInRequest.
			_pass.Text = "";
		}

		public void ShowSignedIn(AccountState state)
		{
			// Same filter as HideForAccountCode but keeps the card; the code panel and the pending
			// link are hidden along with the form.
			foreach (Control c in Controls)
				if (c != _logo && c != _brand && c != _sub && c != _lang
					&& c != _version && c != _owner && c != _card)
					c.Visible = false;
			_card.Bounds = new Rectangle(22, 118, Width - 44, Height - 160);
			_card.Visible = true;
			_card.Apply(state);
			TicketPing();          // ping now, then on the 30 s timer
			Invalidate();
		}

		public void ShowSignedOut()
		{
			// Shows every child, including both views and the pending link, then hides the two
			// views and lets RefreshPending settle the link, so this order matters.
			foreach (Control c in Controls)
				c.Visible = true;
			_card.Visible = false;
			_acc.Visible = false;
			_card.SetTickets(0); _card.SetStreamers(0);   // no staff badges left for the next account
			_error.Text = "";
			_pass.Text = "";
			// Re-enables the inputs and restores the sign-in caption after a failed or cancelled
			// attempt.
			SetBusy(false);
			RefreshPending();
			Invalidate();
		}

		public void UpdateNumbers(AccountState state)
		{
			// Updates reach the card only while it is visible.
			if (_card.Visible) _card.Apply(state);
		}
	}

	/// <summary>Flat button with its own hit testing and state colours.</summary>
	internal sealed class FlatButton : Control
	{
		/// <summary>
		/// _hot tracks the pointer over the button and _down a pressed mouse button; leaving clears
		/// both so a drag-out does not stay pressed.
		/// </summary>
		private bool _hot;
		private bool _down;
		/// <summary>
		/// Public fields whose defaults match SignInPanel's Accent and AccentHi.
		/// </summary>
		public Color Normal = Color.FromArgb(214, 31, 44);
		public Color Hover = Color.FromArgb(232, 51, 64);
		public Color Disabled = Color.FromArgb(201, 201, 208);

		public FlatButton()
		{
			// With UserPaint and double buffering the control draws everything in OnPaint;
			// ResizeRedraw repaints it on every resize.
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
				| ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			Cursor = Cursors.Hand;
		}

		protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
		protected override void OnMouseLeave(EventArgs e) { _hot = _down = false; Invalidate(); base.OnMouseLeave(e); }
		protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
		protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
		protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
		protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

		protected override void OnPaint(PaintEventArgs e)
		{
			// Disabled grey wins first; Hover is shown only while hovered and not pressed, so a
			// pressed button shows Normal.
			using (SolidBrush b = new SolidBrush(!Enabled ? Disabled
				: (_down ? Normal : (_hot ? Hover : Normal))))
				e.Graphics.FillRectangle(b, ClientRectangle);
			// Text that contains a newline takes the shrinking two-line path; otherwise one
			// centred line is drawn, in white when disabled.
			if (Text != null && Text.IndexOf('\n') >= 0)
				PaintTwoLines(e.Graphics);
			else
				TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
					Enabled ? ForeColor : Color.White,
					TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		}

		/// <summary>Text with an explicit line break, each line centred one
		/// under the other. Shrinks (half a point, down to 6.5 pt) until the
		/// block fits the button.</summary>
		private void PaintTwoLines(Graphics g)
		{
			TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding;
			Font font = Font;
			bool own = false;
			// Measured at the button width with unlimited height, so the result shows how much
			// height the text needs.
			Size block = TextRenderer.MeasureText(g, Text, font,
				new Size(Width, Int32.MaxValue), flags);
			// Example: a 10 pt font that never fits is tried at 9.5, 9.0 and so on, and is drawn
			// at 6.5 pt whether or not it fits.
			while ((block.Height > Height - 2 || block.Width > Width - 4) && font.Size > 6.5f)
			{
				Font smaller = new Font(font.FontFamily, font.Size - 0.5f, font.Style);
				// Only fonts created in the loop are disposed; the control's own Font never is.
				if (own)
					font.Dispose();
				font = smaller;
				own = true;
				block = TextRenderer.MeasureText(g, Text, font,
					new Size(Width, Int32.MaxValue), flags);
			}
			// Centres the block vertically, and Math.Max keeps the top at 0 when the text is still
			// too tall; height 40 with a 34-high block gives a top of 3.
			Rectangle area = new Rectangle(0, Math.Max(0, (Height - block.Height) / 2),
				Width, block.Height);
			TextRenderer.DrawText(g, Text, font, area,
				Enabled ? ForeColor : Color.White, flags);
			if (own)
				font.Dispose();
		}
	}

	/// <summary>
	/// Light "Continue with Google" button in FlatButton's manner: white with a thin border, a
	/// drawn four-colour G on the left and the caption centred. It only raises Click; the host
	/// drives the flow (and may turn the caption into a cancel while waiting).
	/// </summary>
	internal sealed class GoogleButton : Control
	{
		private bool _hot;
		private bool _down;

		public GoogleButton()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
				| ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			Cursor = Cursors.Hand;
			Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
			ForeColor = SignInPanel.Ink;
		}

		protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
		protected override void OnMouseLeave(EventArgs e) { _hot = _down = false; Invalidate(); base.OnMouseLeave(e); }
		protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
		protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
		protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
		protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			// White at rest, a light grey tint on hover and a darker one while pressed; disabled is
			// a flat grey with a faded G and caption.
			Color fill = !Enabled ? Color.FromArgb(244, 244, 246)
				: (_down ? Color.FromArgb(232, 232, 238) : (_hot ? Color.FromArgb(245, 246, 250) : SignInPanel.Paper));
			using (SolidBrush b = new SolidBrush(fill))
				g.FillRectangle(b, ClientRectangle);
			using (Pen p = new Pen(_hot && Enabled ? Color.FromArgb(190, 190, 200) : SignInPanel.Line))
				g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);

			// The G: four arcs with the opening on the right, then the blue bar into the centre.
			int d = Math.Min(18, Height - 12);
			Rectangle r = new Rectangle(14, (Height - d) / 2, d, d);
			int a = Enabled ? 255 : 110;
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			float w = Math.Max(2.5f, d / 5.5f);
			RectangleF arc = new RectangleF(r.X + w / 2, r.Y + w / 2, d - w, d - w);
			using (Pen blue = new Pen(Color.FromArgb(a, 66, 133, 244), w))
			using (Pen green = new Pen(Color.FromArgb(a, 52, 168, 83), w))
			using (Pen yellow = new Pen(Color.FromArgb(a, 251, 188, 5), w))
			using (Pen red = new Pen(Color.FromArgb(a, 234, 67, 53), w))
			{
				g.DrawArc(blue, arc, 0, 45);
				g.DrawArc(green, arc, 45, 100);
				g.DrawArc(yellow, arc, 145, 70);
				g.DrawArc(red, arc, 215, 100);
				g.DrawLine(blue, r.X + d / 2f, r.Y + d / 2f, r.Right - w / 2, r.Y + d / 2f);
			}
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;

			TextRenderer.DrawText(g, Text, Font, ClientRectangle,
				Enabled ? ForeColor : Color.FromArgb(160, 160, 168),
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
		}
	}
}
