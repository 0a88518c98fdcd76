/*
 * Keeps admin panels behind a six-digit code that the launcher session checks. Callers run
 * AdminGate.Ensure before opening a panel. It returns at once when the user is not an admin or not
 * locked; otherwise it shows AdminCodeDialog modally, and only an OK result clears both the forced
 * flag and the session's AdminLocked flag. The dialog sends the code through AdminUnlockAsync and
 * turns each known error code into a message, staying open for another try.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Update
{
    internal static class AdminGate
    {
        // The signed-in launcher session; null = no session, never locked.
        public static LauncherApi Api;
        /// <summary>
        /// Volatile, so a MarkLocked call from another thread is seen by the next IsLocked read.
        /// </summary>
        private static volatile bool _forced;

        // Forces the lock until the next accepted code.
        public static void MarkLocked() { _forced = true; }

        public static bool IsLocked
        {
            get
            {
                var api = Api;
                // Without a session or state, or for a non-admin, nothing counts as locked, so
                // Ensure lets the caller through with no dialog.
                if (api == null || api.State == null || !api.State.IsAdmin) return false;
                return _forced || api.State.AdminLocked;
            }
        }

        public static bool Ensure(Control owner)
        {
            if (!IsLocked) return true;
            using (var dlg = new AdminCodeDialog(Api))
            {
                // The dialog is owned by the form holding the given control; a null control leaves
                // it without an owner.
                var owner2 = owner == null ? null : owner.FindForm();
                // Cancelling or closing the dialog returns false and keeps the lock in place.
                if (dlg.ShowDialog(owner2) != DialogResult.OK) return false;
            }
            _forced = false;
            if (Api.State != null) Api.State.AdminLocked = false;
            return true;
        }
    }

    internal sealed class AdminCodeDialog : Form
    {
        private readonly LauncherApi _api;
        private readonly TextBox _code;
        private readonly Label _msg;
        private readonly Button _ok, _cancel;

        public AdminCodeDialog(LauncherApi api)
        {
            _api = api;
            Text = AdminText.T("Admin code", "Админ код");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(20, 22, 28); ForeColor = Color.Gainsboro;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(380, 196);

            var info = new Label { Bounds = new Rectangle(16, 12, 348, 62),
                Text = AdminText.T("Type the 6-digit code from your authenticator app (AlnoVio Admin). It unlocks the admin panels on this computer for 8 hours.", "Въведи 6-цифрения код от приложението за кодове (AlnoVio Admin). Отключва админ панелите на този компютър за 8 часа.") };
            _code = new TextBox { Bounds = new Rectangle(16, 80, 160, 34), MaxLength = 7, Font = new Font("Consolas", 18f, FontStyle.Bold),
                BackColor = Color.FromArgb(34, 37, 46), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                TextAlign = HorizontalAlignment.Center };
            // Only digits, backspace (char 8) and space are accepted from the keyboard, and
            // MaxLength 7 leaves room for a spaced entry such as 123 456.
            _code.KeyPress += (_, e) => { if (!char.IsDigit(e.KeyChar) && e.KeyChar != 8 && e.KeyChar != ' ') e.Handled = true; };
            _msg = new Label { Bounds = new Rectangle(16, 120, 348, 34), ForeColor = Color.FromArgb(255, 120, 110) };
            _ok = new Button { Bounds = new Rectangle(188, 156, 86, 30), Text = AdminText.B("Unlock", "Отключи"), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(201, 162, 39), ForeColor = Color.Black };
            _cancel = new Button { Bounds = new Rectangle(280, 156, 84, 30), Text = AdminText.B("Cancel", "Откажи"), FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel };
            _ok.Click += async (_, __) => await TryUnlock();
            AcceptButton = _ok;
            CancelButton = _cancel;
            Controls.AddRange(new Control[] { info, _code, _msg, _ok, _cancel });
            Shown += (_, __) => _code.Focus();
        }

        private async System.Threading.Tasks.Task TryUnlock()
        {
            string code = _code.Text.Replace(" ", "");
            // Spaces are removed first, so 123 456 passes, while 12345 stops here without reaching
            // the server.
            if (code.Length != 6) { _msg.Text = AdminText.T("The code has 6 digits.", "Кодът е от 6 цифри."); return; }
            // Unlock stays disabled while the request runs, so Enter or a second click cannot send
            // the code twice; the finally block turns it back on.
            _ok.Enabled = false; _msg.Text = "";
            try
            {
                await _api.AdminUnlockAsync(code);
                // The OK result is what Ensure checks before it lifts the lock.
                DialogResult = DialogResult.OK; Close();
            }
            catch (LauncherApi.ApiException ex)
            {
                switch (ex.Code)
                {
                    case "wrong": _msg.Text = AdminText.T("Wrong code.", "Грешен код.");
                        break;
                    case "reused": _msg.Text = AdminText.T("This code was already used - wait for the next one.", "Този код вече е ползван - изчакай следващия.");
                        break;
                    case "locked": _msg.Text = AdminText.T("Too many wrong codes - try again in 15 minutes.", "Твърде много грешни кодове - опитай след 15 минути.");
                        break;
                    case "not_set": _msg.Text = AdminText.T("The code is not set up yet - local panel on the server: Admin code.", "Кодът още не е настроен - локален панел на сървъра: Админ код.");
                        break;
                    case "relogin": case "no_token": _msg.Text = AdminText.T("Sign out and sign in again, then try.", "Излез и влез отново, после опитай.");
                        break;
                    case "offline": _msg.Text = AdminText.T("No connection to the server.", "Няма връзка със сървъра.");
                        break;
                    // Error codes not listed above fall back to the exception's own message.
                    default: _msg.Text = ex.Message;
                        break;
                }
                // The text is selected so the next code can be typed straight over the failed one.
                _code.SelectAll(); _code.Focus();
            }
            finally { _ok.Enabled = true; }
        }
    }
}
