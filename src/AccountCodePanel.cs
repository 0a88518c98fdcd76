/*
 * The account-code view of the sign-in page: create an account (kind 1) or set a new password
 * (kind 2) with a code sent by e-mail. Step 1 asks for the account and the e-mail and sends the
 * code ("send"); step 2 asks for the code and the new password ("verify"). Both go through
 * LauncherApi.AccountCodeAsync; result 0 is success and 1..12 are the AccountText texts "r1".."r12". A sent
 * code is remembered in the registry until it expires, so the sign-in page can offer it again
 * (PendingGet, OpenPending). MineBox lists the accounts the server knows for this PC, each with a
 * "restore" link; the host may re-parent it. All texts come from AccountText.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Update
{
	internal sealed class AccountCodePanel : Panel
	{
		/// <summary>Account = the account to pre-fill (null on cancel); Notice = the green line.</summary>
		public sealed class DoneArgs : EventArgs
		{
			public string Account;
			public string Notice;
		}

		public event EventHandler<DoneArgs> Done;

		// Registry value: "kind|account|expiryUnix|email" (the email last, so it may hold '|').
		private const string PendingValue = "AccountCodePending";
		private static readonly Color Good = Color.FromArgb(30, 142, 62);

		private LauncherApi _api;
		private int _kind = 1;          // 1 = register, 2 = reset password
		private int _step = 1;          // 1 = account + email, 2 = code + password
		private int _gen;               // bumped by Open/cancel, so late answers are dropped
		private bool _busy;
		private string _suggestFor;     // email a suggestion was shown for; resending it means "sure"
		private string _checked;        // last email sent to EmailCheckAsync
		// The message line, kept as key + args so Retranslate can redo it (raw = server text).
		private string _msgKey, _msgRaw;
		private object[] _msgArgs;
		private Color _msgColor;

		private readonly Label _title = new Label();
		private readonly Label _capUser = Cap(), _capEmail = Cap(), _capCode = Cap(), _capPass = Cap(), _capPass2 = Cap();
		private readonly TextBox _user = new TextBox(), _email = new TextBox(), _code = new TextBox(),
			_pass = new TextBox(), _pass2 = new TextBox();
		private readonly FlatButton _go = new FlatButton();
		private readonly Label _msg = new Label();
		private readonly LinkLabel _suggest = Link(), _have = Link(), _back = Link();

		// MineBox: this PC's accounts, hosted wherever the host puts it.
		private readonly Panel _mine = new Panel();
		private readonly Label _mineTitle = new Label(), _mineHint = new Label();
		private readonly List<Control> _mineRows = new List<Control>();

		public AccountCodePanel()
		{
			DoubleBuffered = true;
			BackColor = SignInPanel.Paper;

			_title.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
			_title.ForeColor = SignInPanel.Ink;
			_title.AutoEllipsis = true;
			_title.Bounds = new Rectangle(8, 6, 250, 32);
			Controls.Add(_title);

			Box(_user, 10, false);
			Box(_email, 60, false);
			Box(_code, 7, false);
			Box(_pass, 20, true);
			Box(_pass2, 20, true);
			Controls.AddRange(new Control[] { _capUser, _capEmail, _capCode, _capPass, _capPass2 });
			_email.Leave += delegate { CheckEmail(); };

			_go.Normal = SignInPanel.Accent;
			_go.Hover = SignInPanel.AccentHi;
			_go.ForeColor = Color.White;
			_go.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
			_go.Click += delegate { Go(); };
			Controls.Add(_go);

			_msg.Font = new Font("Segoe UI", 8.5f);
			Controls.Add(_msg);

			_suggest.LinkColor = SignInPanel.Accent;
			_suggest.Visible = false;
			_suggest.Click += delegate
			{
				if (_suggest.Tag != null) _email.Text = _suggest.Tag.ToString();
				_suggest.Visible = false;
				_suggestFor = null;
			};
			_have.Click += delegate
			{
				if (_busy) return;
				string acc = _user.Text.Trim();
				if (!UserOk(acc)) { Msg("e.user", null, SignInPanel.Accent); _user.Focus(); return; }
				ShowStep(2);
				Msg("pend", new object[] { acc }, SignInPanel.InkSoft);
				_code.Focus();
			};
			_back.Click += delegate
			{
				if (_step == 2) { _gen++; SetBusy(false); ShowStep(1); Msg(null, null, SignInPanel.InkSoft); return; }
				Close(null, null);
			};
			Controls.AddRange(new Control[] { _suggest, _have, _back });

			_mine.BackColor = SignInPanel.Paper;
			_mine.Size = new Size(270, 80);
			_mine.Visible = false;
			_mine.Paint += delegate(object s, PaintEventArgs e)
			{
				using (Pen p = new Pen(SignInPanel.Line))
					e.Graphics.DrawRectangle(p, 0, 0, _mine.Width - 1, _mine.Height - 1);
			};
			_mineTitle.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
			_mineTitle.ForeColor = SignInPanel.Ink;
			_mineTitle.Bounds = new Rectangle(10, 8, 250, 18);
			_mineHint.Font = new Font("Segoe UI", 7.5f);
			_mineHint.ForeColor = SignInPanel.InkSoft;
			_mine.Controls.AddRange(new Control[] { _mineTitle, _mineHint });

			ShowStep(1);
			Retranslate();
		}

		/// <summary>The "your accounts on this computer" box (exposed as SignInPanel.AccountsBox).</summary>
		public Control MineBox { get { return _mine; } }

		public void Bind(LauncherApi api) { _api = api; }

		/// <summary>Shows step 1 for kind 1 (register) or 2 (forgotten password).</summary>
		public void Open(int kind, string account)
		{
			Reset(kind, account);
			int pk; string pa, pm;
			if (ReadPending(out pk, out pa, out pm) && pk == _kind && string.Equals(pa, _user.Text.Trim(), StringComparison.OrdinalIgnoreCase))
			{
				// A code for this account is still waiting: go straight to it.
				_email.Text = pm;
				ShowStep(2);
				Msg("already", null, SignInPanel.InkSoft);
				_code.Focus();
				return;
			}
			if (_user.Text.Length == 0) _user.Focus(); else _email.Focus();
			AskStatus();
		}

		/// <summary>Reopens step 2 for the remembered code; stays hidden (and forgets it) when stale.</summary>
		public void OpenPending()
		{
			int kind; string acc, mail;
			if (!ReadPending(out kind, out acc, out mail))
			{
				ClearPending();
				Visible = false;
				return;
			}
			Reset(kind, acc);
			_email.Text = mail;
			ShowStep(2);
			Msg("pend", new object[] { acc }, SignInPanel.InkSoft);
			_code.Focus();
		}

		/// <summary>True while a sent code has not expired; gives its kind and account.</summary>
		public static bool PendingGet(out int kind, out string account)
		{
			string mail;
			if (ReadPending(out kind, out account, out mail)) return true;
			ClearPending();
			return false;
		}

		public void Retranslate()
		{
			_title.Text = AccountText.T(_kind == 1 ? "title.register" : "title.reset");
			_capUser.Text = AccountText.T("f.username");
			_capEmail.Text = AccountText.T("f.email");
			_capCode.Text = AccountText.T("f.code");
			_capPass.Text = AccountText.T(_kind == 1 ? "f.password" : "f.newpassword");
			_capPass2.Text = AccountText.T("f.repassword");
			if (!_busy) _go.Text = GoText();
			_have.Text = AccountText.T("have");
			_back.Text = AccountText.T(_step == 2 ? "b.back" : "b.cancel");
			_mineTitle.Text = AccountText.T("mine");
			_mineHint.Text = AccountText.T("mine.hint");
			foreach (Control c in _mineRows)
				if (c is LinkLabel) c.Text = AccountText.T("restore");
			ShowMsg();
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			UpdateMine();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Frames around the visible boxes, as SignInPanel draws its own.
			base.OnPaint(e);
			foreach (TextBox b in new[] { _user, _email, _code, _pass, _pass2 })
			{
				if (!b.Visible) continue;
				Rectangle r = new Rectangle(b.Left - 10, b.Top - 7, b.Width + 20, b.Height + 14);
				using (Pen pen = new Pen(b.Focused ? SignInPanel.Accent : SignInPanel.Line, b.Focused ? 1.6f : 1f))
					e.Graphics.DrawRectangle(pen, r);
			}
		}

		// ---------------------------------------------------------------- steps and layout

		private void Reset(int kind, string account)
		{
			_gen++;
			_kind = kind == 2 ? 2 : 1;
			_busy = false;
			_user.Text = account ?? "";
			_email.Text = _code.Text = _pass.Text = _pass2.Text = "";
			_suggestFor = _checked = null;
			_suggest.Visible = false;
			Msg(null, null, SignInPanel.InkSoft);
			SetBusy(false);
			ShowStep(1);
			Visible = true;
			BringToFront();
		}

		// Step 1: username + email, SEND CODE, "I already have a code", Cancel.
		// Step 2: code + password twice, CREATE ACCOUNT / CHANGE PASSWORD, Back.
		private void ShowStep(int step)
		{
			_step = step;
			bool one = step == 1;
			int y = 48;
			foreach (TextBox b in new[] { _user, _email, _code, _pass, _pass2 })
			{
				bool on = one ? (b == _user || b == _email) : (b == _code || b == _pass || b == _pass2);
				Label cap = CapOf(b);
				b.Visible = cap.Visible = on;
				if (!on) continue;
				cap.Location = new Point(10, y);
				b.Bounds = new Rectangle(18, y + 24, 230, b.Height);
				y += 64;
			}
			if (one) _pass.Text = _pass2.Text = "";
			_go.Bounds = new Rectangle(8, y + 4, 248, 40);
			_msg.Bounds = new Rectangle(8, y + 50, 248, 46);
			_suggest.Location = new Point(8, y + 96);
			_have.Location = new Point(8, y + 118);
			_have.Visible = one;
			_back.Location = new Point(8, one ? y + 140 : y + 118);
			if (!one) _suggest.Visible = false;
			Retranslate();
			Invalidate();
		}

		private Label CapOf(TextBox b) { return b == _user ? _capUser : b == _email ? _capEmail : b == _code ? _capCode : b == _pass ? _capPass : _capPass2; }

		private string GoText() { return AccountText.T(_step == 1 ? "b.send" : (_kind == 1 ? "b.create" : "b.change")); }

		private void SetBusy(bool busy)
		{
			_busy = busy;
			_go.Enabled = !busy;
			_go.Text = busy ? AccountText.T("b.wait") : GoText();
			foreach (Control c in new Control[] { _user, _email, _code, _pass, _pass2, _have, _suggest })
				c.Enabled = !busy;
		}

		private void Msg(string key, object[] args, Color color)
		{
			_msgKey = key; _msgArgs = args; _msgRaw = null; _msgColor = color;
			ShowMsg();
		}

		private void ShowMsg()
		{
			_msg.ForeColor = _msgColor;
			_msg.Text = _msgRaw ?? (_msgKey == null ? "" : (_msgArgs == null ? AccountText.T(_msgKey) : AccountText.T(_msgKey, _msgArgs)));
		}

		// A server result 1..12 (r9 carries the tries left).
		private void ShowResult(int[] r)
		{
			if (r[0] == 9) Msg("r9", new object[] { r[1] }, SignInPanel.Accent);
			else Msg("r" + r[0], null, SignInPanel.Accent);
		}

		private void Fail(Exception ex)
		{
			if (ex is AggregateException) ex = ex.GetBaseException();
			LauncherApi.ApiException ax = ex as LauncherApi.ApiException;
			if (ax != null && ax.Code == "offline") { Msg("e.offline", null, SignInPanel.Accent); return; }
			if (ax != null && !string.IsNullOrEmpty(ax.Message)) { Msg(null, null, SignInPanel.Accent); _msgRaw = ax.Message; ShowMsg(); return; }
			Msg("r3", null, SignInPanel.Accent);
		}

		private void Close(string account, string notice)
		{
			_gen++;
			_pass.Text = _pass2.Text = _code.Text = "";
			if (Done != null) Done(this, new DoneArgs { Account = account, Notice = notice });
		}

		// ---------------------------------------------------------------- server calls

		private void Go()
		{
			if (_busy) return;
			if (_api == null) { Msg("r3", null, SignInPanel.Accent); return; }
			if (_step == 1) Send(_user.Text.Trim(), _email.Text.Trim());
			else Verify();
		}

		private async void Send(string acc, string mail)
		{
			if (!UserOk(acc)) { Msg("e.user", null, SignInPanel.Accent); _user.Focus(); return; }
			if (mail.Length == 0 || (!EmailOk(mail) && mail.IndexOf('*') < 0)) { Msg("e.email", null, SignInPanel.Accent); _email.Focus(); return; }
			bool sure = _suggestFor != null && string.Equals(_suggestFor, mail, StringComparison.OrdinalIgnoreCase);
			int gen = _gen, kind = _kind;
			SetBusy(true);
			Msg("sending", new object[] { mail }, SignInPanel.InkSoft);
			int[] r;
			try { r = await _api.AccountCodeAsync("send", kind, acc, mail, null, null, LauncherText.CurrentIso, Hwid(), sure); }
			catch (Exception ex) { if (gen == _gen) { SetBusy(false); Fail(ex); } return; }
			if (gen != _gen || IsDisposed) return;
			SetBusy(false);
			FillMine();
			if (r[0] == 0)
			{
				int min = r[2] > 0 ? r[2] : 15;
				SavePending(kind, acc, mail, min);
				ShowStep(2);
				Msg(kind == 1 ? "sent" : "sent.reset", new object[] { mail, min }, Good);
				_code.Focus();
				return;
			}
			ShowResult(r);
			ShowSuggest(mail, _api.LastSuggest);
		}

		private async void Verify()
		{
			string acc = _user.Text.Trim(), mail = _email.Text.Trim();
			string code = _code.Text.Replace(" ", "").Trim();
			if (code.Length != 7) { Msg("e.code", null, SignInPanel.Accent); _code.Focus(); return; }
			if (!PassOk(_pass.Text)) { Msg("e.pass", null, SignInPanel.Accent); _pass.Focus(); return; }
			if (_pass.Text != _pass2.Text) { Msg("e.repass", null, SignInPanel.Accent); _pass2.Focus(); return; }
			int gen = _gen, kind = _kind;
			SetBusy(true);
			int[] r;
			try { r = await _api.AccountCodeAsync("verify", kind, acc, mail, _pass.Text, code, LauncherText.CurrentIso, Hwid()); }
			catch (Exception ex) { if (gen == _gen) { SetBusy(false); Fail(ex); } return; }
			if (gen != _gen || IsDisposed) return;
			SetBusy(false);
			FillMine();
			if (r[0] == 0)
			{
				ClearPending();
				Close(acc, AccountText.T(kind == 1 ? "done.register" : "done.reset"));
				return;
			}
			// An expired or locked code is of no more use: forget it and ask for a new one.
			if (r[0] == 10 || r[0] == 11) { ClearPending(); ShowStep(1); }
			ShowResult(r);
		}

		// Asks whether a code is already waiting for the typed account; if so, go to step 2.
		private async void AskStatus()
		{
			string acc = _user.Text.Trim();
			if (_api == null || !UserOk(acc)) return;
			int gen = _gen, kind = _kind, r;
			try { r = await _api.AccountStatusAsync(kind, acc, Hwid()); }
			catch { return; }
			if (r != 1 || gen != _gen || _busy || _step != 1 || _user.Text.Trim() != acc || IsDisposed) return;
			ShowStep(2);
			Msg("already", null, SignInPanel.InkSoft);
			_code.Focus();
		}

		// Live check when leaving the email box: used / bad / disposable, plus a typo suggestion.
		private async void CheckEmail()
		{
			string mail = _email.Text.Trim();
			if (_api == null || _step != 1 || _busy || !EmailOk(mail) || mail == _checked) return;
			_checked = mail;
			int gen = _gen, kind = _kind, n;
			string[] r;
			try { r = await _api.EmailCheckAsync(mail, kind); }
			catch { return; }
			if (gen != _gen || _busy || _step != 1 || _email.Text.Trim() != mail || IsDisposed) return;
			string res = (r[0] ?? "").ToLowerInvariant();
			if (res == "used" && kind == 1) Msg("r4", null, SignInPanel.Accent);
			else if (res == "bad") Msg("e.email", null, SignInPanel.Accent);
			else if (int.TryParse(res, out n) && n > 0 && n <= 12) Msg("r" + n, null, SignInPanel.Accent);
			ShowSuggest(mail, r[1]);
		}

		private void ShowSuggest(string mail, string suggest)
		{
			bool on = !string.IsNullOrEmpty(suggest) && !string.Equals(suggest, mail, StringComparison.OrdinalIgnoreCase);
			_suggest.Visible = on && _step == 1;
			if (!on) return;
			_suggestFor = mail;
			_suggest.Tag = suggest;
			_suggest.Text = suggest + " ?";
		}

		// The form the Google sign-in uses: "L-" + the first 40 hex digits of DeviceId.
		private static string Hwid() { try { return "L-" + LauncherApi.DeviceId().Substring(0, 40); } catch { return ""; } }

		// ---------------------------------------------------------------- MineBox

		// Rebuilds the rows from the last AccountCodeAsync answer.
		private void FillMine()
		{
			List<string[]> accs = _api == null ? null : _api.LastDeviceAccounts;
			foreach (Control c in _mineRows) { _mine.Controls.Remove(c); c.Dispose(); }
			_mineRows.Clear();
			int y = 30;
			if (accs != null)
				foreach (string[] a in accs)
				{
					Label name = new Label { Text = a[0] + (string.IsNullOrEmpty(a[1]) ? "" : "  ·  " + a[1]),
						Font = new Font("Segoe UI", 8.5f), ForeColor = SignInPanel.Ink, AutoEllipsis = true, Bounds = new Rectangle(10, y, 180, 20) };
					LinkLabel restore = Link();
					restore.Text = AccountText.T("restore");
					restore.Location = new Point(196, y + 2);
					string acc = a[0], masked = a[1];
					restore.Click += delegate { Restore(acc, masked); };
					_mineRows.AddRange(new Control[] { name, restore });
					_mine.Controls.AddRange(new Control[] { name, restore });
					y += 22;
				}
			_mineHint.Bounds = new Rectangle(10, y + 4, 250, 30);
			_mine.Height = y + 40;
			UpdateMine();
		}

		private void UpdateMine() { _mine.Visible = Visible && _mineRows.Count > 0; }

		// "Restore": forgotten password for that account, the code sent to its (masked) email.
		private void Restore(string account, string masked)
		{
			if (_busy) return;
			Reset(2, account);
			if (string.IsNullOrEmpty(masked)) { _email.Focus(); return; }
			_email.Text = masked;
			Send(account, masked);
		}

		// ---------------------------------------------------------------- pending code

		private static bool ReadPending(out int kind, out string account, out string email)
		{
			kind = 0; account = email = "";
			string[] p = CRegistry.GetValueString(PendingValue).Split(new[] { '|' }, 4);
			long until;
			if (p.Length != 4 || !int.TryParse(p[0], out kind) || (kind != 1 && kind != 2)
				|| p[1].Length == 0 || !long.TryParse(p[2], out until)) { kind = 0; return false; }
			account = p[1];
			email = p[3];
			return DateTimeOffset.UtcNow.ToUnixTimeSeconds() < until;
		}

		private static void SavePending(int kind, string account, string email, int minutes)
		{
			CRegistry.CreateKey();
			long until = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + minutes * 60L;
			CRegistry.UpdateString(PendingValue, kind + "|" + account + "|" + until + "|" + email);
		}

		private static void ClearPending()
		{
			if (CRegistry.GetValueString(PendingValue).Length > 0) CRegistry.UpdateString(PendingValue, "");
		}

		// ---------------------------------------------------------------- small helpers

		private static bool UserOk(string s) { return Regex.IsMatch(s ?? "", "^[A-Za-z0-9]{4,10}$"); }
		private static bool PassOk(string s) { return Regex.IsMatch(s ?? "", "^[A-Za-z0-9]{4,20}$"); }
		private static bool EmailOk(string s) { return (s ?? "").Length <= 60 && Regex.IsMatch(s ?? "", @"^[^@\s]+@[^@\s]+\.[^@\s]+$"); }

		private void Box(TextBox b, int max, bool secret)
		{
			b.BorderStyle = BorderStyle.None;
			b.Font = new Font("Segoe UI", 10.5f);
			b.ForeColor = SignInPanel.Ink;
			b.BackColor = SignInPanel.Paper;
			b.MaxLength = max;
			b.UseSystemPasswordChar = secret;
			b.Enter += delegate { Invalidate(); };
			b.Leave += delegate { Invalidate(); };
			b.KeyDown += delegate(object s, KeyEventArgs e)
			{
				if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Go(); }
			};
			Controls.Add(b);
		}

		private static Label Cap()
		{
			return new Label { Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), ForeColor = SignInPanel.InkSoft, AutoSize = true };
		}

		private static LinkLabel Link()
		{
			return new LinkLabel { Font = new Font("Segoe UI", 8.5f), LinkColor = SignInPanel.InkSoft, ActiveLinkColor = SignInPanel.Accent,
				LinkBehavior = LinkBehavior.HoverUnderline, AutoSize = true };
		}
	}
}
