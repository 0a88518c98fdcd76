/*
 * The modal start-problem window that StartProblems.Show opens, for either list: the preflight
 * findings before a start (preStart) or what TakeExitProblems found after the game ended (early =
 * it ran under three minutes). Each problem shows its title, text, numbered steps (an overlay's own
 * steps win), links, a support link when the catalog asks for one, and, for a program that blocks
 * the game, a close button that runs StartProblems.CloseNow on the targets listed at click time.
 * "Check again" runs every IsFixed recheck. Both run off the window thread: CloseNow can block
 * about six seconds and the rechecks list processes or wait on a TCP connect.
 * Result: before a start, OK = start anyway, Cancel = do not start; after an exit, OK = closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update
{
    /// <summary>
    /// The controls built for each problem are kept in dictionaries keyed by its StartProblem
    /// object, so Recheck and CloseFor can update that problem's labels later. _busy keeps the two
    /// from overlapping.
    /// </summary>
    internal sealed class StartProblemForm : Form
    {
        private static readonly Color Bg = Color.FromArgb(20, 22, 28);
        private static readonly Color Card = Color.FromArgb(30, 33, 41);
        private static readonly Color Gold = Color.FromArgb(201, 162, 39);
        private static readonly Color Good = Color.FromArgb(110, 200, 120);
        private static readonly Color Bad = Color.FromArgb(255, 120, 110);

        /// <summary>
        /// A null list becomes empty, and then the window shows only the header and buttons, with
        /// Check again hidden.
        /// </summary>
        private readonly List<StartProblem> _problems;
        private readonly bool _preStart;
        private readonly FlowLayoutPanel _list;
        private readonly Button _ok, _cancel, _check;
        private readonly Label _note;
        private readonly ToolTip _tip = new ToolTip();
        // per problem: the "fixed" mark, its close button and the close result
        private readonly Dictionary<StartProblem, Label> _state = new Dictionary<StartProblem, Label>();
        /// <summary>
        /// Only problems that got a close button have entries here and in _closeMsg, and the two
        /// are always added together.
        /// </summary>
        private readonly Dictionary<StartProblem, Button> _closeBtn = new Dictionary<StartProblem, Button>();
        private readonly Dictionary<StartProblem, Label> _closeMsg = new Dictionary<StartProblem, Label>();
        /// <summary>
        /// Set only through SetBusy. While it is true, Recheck and CloseFor return at once and the
        /// user cannot close the window.
        /// </summary>
        private bool _busy;

        public StartProblemForm(List<StartProblem> problems, bool preStart, bool early, string supportUrl)
        {
            _problems = problems ?? new List<StartProblem>();
            _preStart = preStart;
            Text = preStart ? "Before the game starts" : "The game has closed";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = Bg; ForeColor = Color.Gainsboro;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(560, 480);

            var head = new Label
            {
                Bounds = new Rectangle(16, 12, 528, 44),
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.White,
                Text = preStart ? "Something on this computer can stop the game. Please check:"
                     : early ? "The game closed soon after it started. This may help:"
                     : "The game closed with an error. This may help:"
            };
            _list = new FlowLayoutPanel
            {
                Bounds = new Rectangle(16, 60, 528, 356),
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Card
            };
            _note = new Label { Bounds = new Rectangle(16, 420, 528, 16), ForeColor = Color.Silver, Font = new Font("Segoe UI", 8.5f) };

            _check = new Button { Bounds = new Rectangle(16, 440, 120, 30), Text = "Check again", FlatStyle = FlatStyle.Flat };
            // Before a start, OK sits at x 312 and ends at 438, 6 px left of Cancel. After an exit
            // it takes Cancel's place at x 444.
            _ok = new Button { Bounds = new Rectangle(preStart ? 312 : 444, 440, preStart ? 126 : 100, 30), FlatStyle = FlatStyle.Flat,
                BackColor = Gold, ForeColor = Color.Black, DialogResult = DialogResult.OK,
                Text = preStart ? "Start anyway" : "Close" };
            _cancel = new Button { Bounds = new Rectangle(444, 440, 100, 30), Text = "Don't start", FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel, Visible = preStart };
            _check.Click += async (_, __) => await Recheck();
            AcceptButton = _ok;
            // After an exit Cancel is hidden, so both Enter and Esc close the window with OK.
            CancelButton = preStart ? _cancel : _ok;

            bool canCheck = false;
            foreach (StartProblem p in _problems)
            {
                AddProblem(p, supportUrl ?? "");
                // Check again is shown only if at least one problem has an IsFixed check.
                if (p.IsFixed != null) canCheck = true;
            }
            _check.Visible = canCheck;

            Controls.AddRange(new Control[] { head, _list, _note, _check, _ok, _cancel });
            // Only closing by the user is blocked while busy, and other close reasons go through.
            // The buttons are disabled during that time as well.
            FormClosing += (_, e) => { if (_busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
        }

        /// <summary>
        /// Read when each label is built. With the list 528 wide, no border and no scrollbar yet,
        /// text wraps at 484.
        /// </summary>
        private int TextWidth { get { return _list.ClientSize.Width - 44; } }

        private Label Line(string text, Font font, Color color, int top)
        {
            // AutoSize with a maximum width and a height of 0 wraps the text at TextWidth and lets
            // the label grow downwards. The top margin sets the gap above it.
            var l = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(TextWidth, 0),
                Text = text,
                ForeColor = color,
                Margin = new Padding(8, top, 8, 0)
            };
            if (font != null) l.Font = font;
            _list.Controls.Add(l);
            return l;
        }

        private void AddProblem(StartProblem p, string supportUrl)
        {
            // The first problem gets an 8 px top margin and each later one 18 px, which separates
            // the problems.
            bool first = _list.Controls.Count == 0;
            Line(p.Title, new Font("Segoe UI", 10.5f, FontStyle.Bold), Gold, first ? 8 : 18);
            // Placed right under the title and hidden until Mark writes "Fixed" or "Still there".
            _state[p] = Line("", new Font("Segoe UI", 9f, FontStyle.Bold), Good, 0);
            _state[p].Visible = false;
            if (p.Text != "") Line(p.Text, null, Color.Gainsboro, 4);

            // An overlay match replaces the catalog steps and has no close action.
            bool overlay = p.OverlaySteps.Count > 0;
            if (overlay && p.OverlayName != "") Line(p.OverlayName, new Font("Segoe UI", 10f, FontStyle.Bold), Color.White, 6);
            List<string> steps = overlay ? p.OverlaySteps : p.Steps;
            for (int i = 0; i < steps.Count; i++)
            {
                // Steps are numbered from 1, with a wider gap above the first one.
                Line((i + 1) + ". " + steps[i], null, Color.Gainsboro, i == 0 ? 6 : 2);
            }

            foreach (KeyValuePair<string, string> kv in p.Links)
            {
                // A link with an empty label shows its URL as the text.
                AddLink(kv.Key == "" ? kv.Value : kv.Key, kv.Value);
            }
            // The constructor has already turned a null supportUrl into "", so no link appears
            // without a URL.
            if (p.Support && supportUrl != "")
            {
                AddLink("Contact support", supportUrl);
            }

            // CloseTargets is a function that is called only when the button is clicked. When it
            // is null, no button or message label is created.
            if (!overlay && p.CloseTargets != null)
            {
                var b = new Button
                {
                    AutoSize = true,
                    Text = "Close " + (p.CloseName == "" ? "the program" : p.CloseName),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(60, 40, 40),
                    Margin = new Padding(8, 8, 8, 0)
                };
                // When a path is known, hovering the button shows it.
                if (p.ClosePath != "") _tip.SetToolTip(b, p.ClosePath);
                b.Click += async (_, __) => await CloseFor(p);
                _list.Controls.Add(b);
                _closeBtn[p] = b;
                // The label sits under the button and stays hidden until CloseFor reports a
                // result.
                _closeMsg[p] = Line("", new Font("Segoe UI", 9f), Color.Silver, 4);
                _closeMsg[p].Visible = false;
            }
        }

        private void AddLink(string label, string url)
        {
            var l = new LinkLabel
            {
                AutoSize = true,
                MaximumSize = new Size(TextWidth, 0),
                Text = label,
                LinkColor = Color.FromArgb(120, 170, 255),
                ActiveLinkColor = Color.White,
                Margin = new Padding(8, 4, 8, 0)
            };
            l.LinkClicked += delegate
            {
                // Process.Start opens the URL with its default handler, and any failure is
                // ignored.
                try { Process.Start(url); } catch { }
            };
            _list.Controls.Add(l);
        }

        private void SetBusy(bool busy, string note)
        {
            _busy = busy;
            _check.Enabled = !busy;
            _ok.Enabled = !busy;
            _cancel.Enabled = !busy;
            // Each close button is disabled too, so no second close or check can start. A null
            // note clears the note line.
            foreach (Button b in _closeBtn.Values) b.Enabled = !busy;
            _note.Text = note ?? "";
        }

        // Runs every IsFixed off the window thread and marks the problems that are fixed.
        private async Task Recheck()
        {
            if (_busy) return;
            SetBusy(true, "Checking…");
            // The worker fills this dictionary, and it is read back on the window thread after the
            // await.
            var fixedNow = new Dictionary<StartProblem, bool>();
            await Task.Run(delegate
            {
                foreach (StartProblem p in _problems)
                {
                    if (p.IsFixed == null) continue;
                    bool ok;
                    // A check that throws counts as not fixed.
                    try { ok = p.IsFixed(); } catch { ok = false; }
                    fixedNow[p] = ok;
                }
            });
            // If the window was disposed during the checks, none of its controls are touched.
            if (IsDisposed) return;
            int left = 0;
            foreach (StartProblem p in _problems)
            {
                bool ok;
                // Problems without a check count as left but get no mark. Three problems, one with
                // no check and two fixed, give "1 problem is still there."
                if (!fixedNow.TryGetValue(p, out ok) || !ok)
                {
                    left++;
                    if (fixedNow.ContainsKey(p)) Mark(p, false);
                    continue;
                }
                Mark(p, true);
            }
            SetBusy(false, left == 0 ? "Everything is fixed." : left + (left == 1 ? " problem is" : " problems are") + " still there.");
            // Once nothing is left before a start, the start needs no "anyway".
            if (_preStart && left == 0) _ok.Text = "Start the game";
        }

        private void Mark(StartProblem p, bool ok)
        {
            Label l;
            if (!_state.TryGetValue(p, out l)) return;
            l.Text = ok ? "✔ Fixed" : "✘ Still there";
            l.ForeColor = ok ? Good : Bad;
            l.Visible = true;
            Button b;
            // A fixed problem loses its close button, while one that is still there keeps it.
            if (ok && _closeBtn.TryGetValue(p, out b)) b.Visible = false;
        }

        // Lists the targets again, closes them off the window thread, reports the outcome and rechecks.
        private async Task CloseFor(StartProblem p)
        {
            if (_busy) return;
            SetBusy(true, "Closing " + (p.CloseName == "" ? "the program" : p.CloseName) + "…");
            var closed = new List<StartProblems.ProcInfo>();
            var denied = new List<StartProblems.ProcInfo>();
            await Task.Run(delegate
            {
                try
                {
                    // The targets are listed at click time, so processes that have already gone
                    // are not targeted again.
                    List<StartProblems.ProcInfo> targets = p.CloseTargets();
                    if (targets != null) StartProblems.CloseNow(targets, closed, denied);
                }
                catch (Exception ex)
                {
                    // The error is only logged. closed and denied may be partly filled by then,
                    // and the report below shows whatever they hold.
                    StartProblems.Log("start-problem window: close failed: " + ex.Message);
                }
            });
            if (IsDisposed) return;
            // The entry exists because the message label is created together with the button that
            // calls this method.
            Label msg = _closeMsg[p];
            var parts = new List<string>();
            if (closed.Count > 0) parts.Add("Closed: " + Names(closed) + ".");
            if (denied.Count > 0) parts.Add("Could not close: " + Names(denied) + " (it may run as administrator; close it yourself).");
            // This text is shown when nothing was closed or denied, including when the targets
            // were null or the close threw.
            if (parts.Count == 0) parts.Add("Nothing was left to close.");
            msg.Text = string.Join(" ", parts);
            // Any denied process makes the whole message red, even when others were closed.
            msg.ForeColor = denied.Count > 0 ? Bad : Good;
            msg.Visible = true;
            // Busy is cleared before the recheck, because Recheck returns at once while busy.
            SetBusy(false, "");
            await Recheck();
        }

        private static string Names(List<StartProblems.ProcInfo> list)
        {
            var names = new List<string>();
            foreach (StartProblems.ProcInfo pi in list)
            {
                string n;
                // If GetFileName throws, the full path is used instead. Names are merged, so two
                // processes named x.exe are listed once.
                try { n = Path.GetFileName(pi.Path); } catch { n = pi.Path; }
                if (!names.Contains(n)) names.Add(n);
            }
            return string.Join(", ", names);
        }

        protected override void Dispose(bool disposing)
        {
            // The ToolTip is not in Controls and so is not disposed with them, which is why it is
            // disposed here.
            if (disposing) _tip.Dispose();
            base.Dispose(disposing);
        }
    }
}
