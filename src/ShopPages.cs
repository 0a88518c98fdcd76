/*
 * ShopPageBase gives both pages the same title, character picker, result line, admin and close
 * buttons, and three events for the host. The host calls Bind first, because each Reload returns
 * at once while no LauncherApi is set. Reload refills the characters from the cached account state
 * and then asks the server for the page's data. A successful action shows its message in the
 * result line, raises Changed and reloads. Failures from the API go to the same line in red.
 * ShopCard builds one package tile and only raises Buy, so StorePage decides whether a click
 * claims the pack or opens checkout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update
{
    // The two pages MainFormV3 builds from the store and redeem calls: DONATE/PACKS lists the
    // packages with their rewards and prices (Buy opens the checkout in PayPalWindow, a free pack
    // is claimed), REDEEM sends a code for a character and lists the player's codes. Staff get the
    // way into the matching admin console; the host opens it behind AdminGate.
    internal abstract class ShopPageBase : Panel
    {
        protected static readonly Color Bg = Color.FromArgb(24, 28, 38);
        protected static readonly Color Ink = Color.White;
        protected static readonly Color Muted = Color.FromArgb(160, 166, 182);
        protected static readonly Color Good = Color.FromArgb(63, 195, 96);
        protected static readonly Color Bad = Color.FromArgb(224, 52, 63);

        /// <summary>
        /// CloseRequested comes from the ✕ button and AdminRequested from the ⚙ button. Changed
        /// fires after a successful claim or redeem, or after the checkout window closes, so the
        /// host can refresh what depends on the account.
        /// </summary>
        public event EventHandler CloseRequested, AdminRequested, Changed;

        /// <summary>
        /// Null until Bind, and both Reload overrides return early while it is still null.
        /// </summary>
        protected LauncherApi _api;
        protected readonly Label _title = new Label();
        /// <summary>
        /// Holds character names as plain strings, and Character reads the current pick back as a
        /// string.
        /// </summary>
        protected readonly ComboBox _char = new ComboBox();
        protected readonly Label _result = new Label();
        /// <summary>
        /// Starts hidden and is shown only when Reload finds that the account is staff.
        /// </summary>
        protected readonly FlatButton _admin = new FlatButton();
        private readonly FlatButton _close = new FlatButton();

        protected ShopPageBase()
        {
            BackColor = Bg;
            ForeColor = Ink;
            _title.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            _title.AutoSize = true;
            _title.Location = new Point(24, 16);
            _char.DropDownStyle = ComboBoxStyle.DropDownList;
            _char.Bounds = new Rectangle(24, 60, 200, 24);
            _result.AutoSize = true;
            _result.Location = new Point(24, 92);
            _admin.Text = "⚙";
            _admin.Visible = false;
            // The page opens nothing itself and only passes the click on to the host.
            _admin.Click += delegate { if (AdminRequested != null) AdminRequested(this, EventArgs.Empty); };
            _close.Text = "✕";
            _close.Click += delegate { if (CloseRequested != null) CloseRequested(this, EventArgs.Empty); };
            Controls.AddRange(new Control[] { _title, _char, _result, _admin, _close });
        }

        /// <summary>
        /// Only stores the API and loads nothing, so the host still has to call Reload.
        /// </summary>
        public void Bind(LauncherApi api) { _api = api; }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Both buttons are placed again on each resize to stay at the right edge. At a width
            // of 800, close sits at x 744 and admin at 700, with 8 px between them.
            _close.Bounds = new Rectangle(ClientSize.Width - 56, 14, 36, 32);
            _admin.Bounds = new Rectangle(ClientSize.Width - 100, 14, 36, 32);
        }

        // The characters of the signed-in account, keeping the current pick.
        protected void FillCharacters()
        {
            // The pick is remembered by name so it survives the Clear. If "Mage" was picked and is
            // still listed, it is selected again. If it is gone, the first name is chosen, or -1
            // when the list is empty.
            string keep = _char.SelectedItem as string;
            _char.Items.Clear();
            if (_api != null && _api.State != null)
                foreach (CharacterInfo c in _api.State.Characters) _char.Items.Add(c.Name);
            int i = keep == null ? -1 : _char.Items.IndexOf(keep);
            _char.SelectedIndex = i >= 0 ? i : (_char.Items.Count > 0 ? 0 : -1);
        }

        /// <summary>
        /// An empty string when nothing is picked, and it is sent to the API as it is.
        /// </summary>
        protected string Character { get { return _char.SelectedItem as string ?? ""; } }

        protected void ShowResult(string text, bool good)
        {
            _result.ForeColor = good ? Good : Bad;
            // A null text clears the line instead of throwing.
            _result.Text = text ?? "";
        }

        protected void RaiseChanged() { if (Changed != null) Changed(this, EventArgs.Empty); }

        public abstract void Retranslate();
        public abstract void Reload();
    }

    internal sealed class StorePage : ShopPageBase
    {
        private readonly FlowLayoutPanel _list = new FlowLayoutPanel();
        /// <summary>
        /// Whole amounts from 1 to 1000, starting at 10. Value is a decimal, so the donate handler
        /// casts it to int.
        /// </summary>
        private readonly NumericUpDown _amount = new NumericUpDown();
        private readonly FlatButton _donate = new FlatButton();
        /// <summary>
        /// Kept so that Card can hand the currency data to each ShopCard.
        /// </summary>
        private ShopData _data;

        public StorePage()
        {
            _list.AutoScroll = true;
            _list.Location = new Point(16, 120);
            _amount.Minimum = 1;
            _amount.Maximum = 1000;
            _amount.Value = 10;
            _amount.Bounds = new Rectangle(240, 60, 80, 24);
            _donate.Bounds = new Rectangle(330, 56, 120, 32);
            _donate.Click += async delegate
            {
                // An empty URL from the server is ignored by OpenCheckout.
                try { OpenCheckout(await _api.DonateUrlAsync((int)_amount.Value)); }
                catch (LauncherApi.ApiException ex) { ShowResult(MainFormV3.ErrorText(ex), false); }
            };
            Controls.AddRange(new Control[] { _list, _amount, _donate });
            Retranslate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Fills the area below the top row. An 800×600 page gives a list of 768×464, and
            // Math.Max keeps tiny sizes from going negative.
            _list.Size = new Size(Math.Max(0, ClientSize.Width - 32), Math.Max(0, ClientSize.Height - 136));
        }

        public override void Retranslate()
        {
            _title.Text = LauncherText.T("store.title");
            _donate.Text = LauncherText.T("store.donate");
        }

        public override async void Reload()
        {
            if (_api == null) return;
            FillCharacters();
            ShopData d = await _api.LoadPackagesAsync();
            // Stored before the cards are built, because Card reads _data.
            _data = d;
            // Here admin rights come from the package response, while RedeemPage reads them from
            // the cached State.
            _admin.Visible = d.IsAdmin;
            // Layout is suspended so the panel lays out once for all the cards, not once after
            // each Add.
            _list.SuspendLayout();
            _list.Controls.Clear();
            // Disabled packages are skipped and the rest are sorted by Sort, lowest first. OrderBy
            // is stable, so equal Sort values keep the server's order.
            foreach (ShopPackage p in d.Packages.Where(x => x.Enabled).OrderBy(x => x.Sort))
                _list.Controls.Add(Card(p));
            _list.ResumeLayout();
        }

        private Control Card(ShopPackage p)
        {
            ShopCard card = new ShopCard(p, _data);
            // Each handler captures its own p and card, so a click acts on that one package.
            card.Buy += async delegate
            {
                try
                {
                    if (card.IsFree)
                    {
                        ClaimResult r = await _api.ClaimPackAsync(p.Id, Character);
                        // A success shows Message. A failure shows Message if it is not empty,
                        // otherwise Error, so a failure with an empty Message and an Error of
                        // "sold out" shows "sold out".
                        ShowResult(r.Ok ? r.Message : (r.Message != "" ? r.Message : r.Error), r.Ok);
                        // The Reload rebuilds every card, which also replaces this one.
                        if (r.Ok) { RaiseChanged(); Reload(); }
                    }
                    else OpenCheckout(await _api.BuyPackUrlAsync(p.Id, Character));
                }
                catch (LauncherApi.ApiException ex) { ShowResult(MainFormV3.ErrorText(ex), false); }
            };
            return card;
        }

        // The checkout opens in PayPalWindow; closing it returns here with the store reloaded.
        private void OpenCheckout(string url)
        {
            // With no URL there is nothing to open, so Changed is not raised and the page does not
            // reload.
            if (string.IsNullOrEmpty(url)) return;
            // ShowDialog blocks until the window closes, with the form that holds this page as its
            // owner. The using disposes the window afterwards.
            using (PayPalWindow w = new PayPalWindow(url)) w.ShowDialog(FindForm());
            RaiseChanged();
            Reload();
        }
    }

    internal sealed class RedeemPage : ShopPageBase
    {
        private readonly TextBox _code = new TextBox();
        private readonly FlatButton _go = new FlatButton();
        private readonly ListView _mine = new ListView();

        public RedeemPage()
        {
            _code.Bounds = new Rectangle(240, 60, 200, 24);
            // Whatever is typed is stored in upper case, and Redeem sends the code in that form.
            _code.CharacterCasing = CharacterCasing.Upper;
            _go.Bounds = new Rectangle(450, 56, 120, 32);
            // Redeem catches its own API errors, so the handler needs no try block.
            _go.Click += async delegate { await Redeem(); };
            _mine.View = View.Details;
            _mine.FullRowSelect = true;
            _mine.Location = new Point(24, 120);
            _mine.Columns.Add("", 160);
            _mine.Columns.Add("", 120);
            // The header texts stay empty until Retranslate fills them in.
            _mine.Columns.Add("", 320);
            Controls.AddRange(new Control[] { _code, _go, _mine });
            Retranslate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // A 800×600 page gives a list of 752×460.
            _mine.Size = new Size(Math.Max(0, ClientSize.Width - 48), Math.Max(0, ClientSize.Height - 140));
        }

        public override void Retranslate()
        {
            _title.Text = LauncherText.T("redeem.title");
            _go.Text = LauncherText.T("redeem.button");
            _mine.Columns[0].Text = LauncherText.T("redeem.col.code");
            _mine.Columns[1].Text = LauncherText.T("redeem.col.state");
            _mine.Columns[2].Text = LauncherText.T("redeem.col.rewards");
        }

        public override async void Reload()
        {
            if (_api == null) return;
            FillCharacters();
            // Taken from the cached account state without a request, so it is set even when the
            // code list fails to load.
            _admin.Visible = _api.State != null && _api.State.IsAdmin;
            List<RedeemListCode> codes;
            try { codes = await _api.RedeemListAsync(); }
            catch (LauncherApi.ApiException) { return; }
            _mine.Items.Clear();
            foreach (RedeemListCode c in codes)
                _mine.Items.Add(new ListViewItem(new[] { c.Code, c.State,
                    string.Join(", ", c.Rewards.Select(r => r.Name + (r.Count > 1 ? " x" + r.Count : "")).ToArray()) }));
        }

        private async Task Redeem()
        {
            // The text is trimmed first, so input of only spaces counts as empty and is never
            // sent.
            string code = _code.Text.Trim();
            if (code == "") { ShowResult(LauncherText.T("redeem.empty"), false); return; }
            // The button is disabled during the request so one code cannot be sent twice. The
            // finally block enables it again on success and on error.
            _go.Enabled = false;
            try
            {
                RedeemResult r = await _api.RedeemDoAsync(code, Character);
                // The server's message turns green only when the code was redeemed.
                ShowResult(r.Message, r.Redeemed);
                // The box is cleared only on success, so a rejected code can be corrected. Reload
                // then lists the code that was just used.
                if (r.Redeemed) { _code.Text = ""; RaiseChanged(); Reload(); }
            }
            catch (LauncherApi.ApiException ex) { ShowResult(MainFormV3.ErrorText(ex), false); }
            finally { _go.Enabled = true; }
        }
    }
}

namespace Update
{
    // One package on the store page: title, rewards, price with the local-currency line, and its
    // Buy (or free claim) button. A jewel bundle reward reads as a total, "3 × 30 = 90".
    internal sealed class ShopCard : Panel
    {
        public event EventHandler Buy;
        public readonly bool IsFree;

        public ShopCard(ShopPackage p, ShopData data)
        {
            Size = new Size(240, 230);
            BackColor = Color.FromArgb(36, 41, 54);
            Margin = new Padding(8);
            // A pack is free if its flag says so or its price is 0. A free card shows no price
            // lines and its button reads claim.
            IsFree = p.Free || p.Price == 0;
            List<string> lines = new List<string> { p.Title };
            if (p.Subtitle != "") lines.Add(p.Subtitle);
            lines.AddRange(p.Rewards.Select(RewardText));
            if (!IsFree)
            {
                lines.Add(LauncherText.T("bp.price", "$" + p.Price));
                // Without ShopData there are no rates and the currency falls back to "USD". An
                // empty result from FxApprox.Line adds no line.
                string fx = FxApprox.Line(p.Price, data == null ? null : data.Fx, data == null ? "USD" : data.Currency, "  ");
                if (fx != "") lines.Add(fx);
            }
            Label text = new Label { Bounds = new Rectangle(10, 8, 220, 150), ForeColor = Color.White, Text = string.Join("\r\n", lines.ToArray()) };
            FlatButton buy = new FlatButton { Bounds = new Rectangle(10, 180, 220, 36) };
            // Sold out wins over claim and buy, and it also disables the button.
            buy.Text = p.SoldOut ? LauncherText.T("store.soldout") : LauncherText.T(IsFree ? "store.claim" : "store.buy");
            buy.Enabled = !p.SoldOut;
            buy.Click += delegate { if (Buy != null) Buy(this, EventArgs.Empty); };
            Controls.Add(text);
            Controls.Add(buy);
        }

        // Jewel bundles: Bless and Soul (12,30 and 12,31) and the other jewels (12,136 to 12,143).
        public static bool IsBundleCode(int code)
        {
            // The code packs a group and an index as group × 512 + index. 6174 splits into group
            // 12 and index 30, which is a bundle, and the code >= 0 check rejects negative codes.
            int g = code / 512, i = code % 512;
            return code >= 0 && g == 12 && (i == 30 || i == 31 || (i >= 136 && i <= 143));
        }

        // Jewels in one bundle: the level 0-7 stands for 10 ... 80; 0 for anything else.
        public static int BundleCount(ShopReward r)
        {
            // A null Kind counts as "item". Rewards that are not items, or are not bundle codes,
            // give 0.
            if (r == null || (r.Kind ?? "item").ToLowerInvariant() != "item" || !IsBundleCode(r.Code)) return 0;
            // The level is clamped to 0–7 first, so level 3 gives 40, level 9 gives 80 and level
            // −2 gives 10.
            return (Math.Max(0, Math.Min(7, r.Level)) + 1) * 10;
        }

        public static string RewardText(ShopReward r)
        {
            // An empty Name falls back to Label, and an empty Label falls back to Kind.
            string name = r.Name != "" ? r.Name : r.Label != "" ? r.Label : r.Kind;
            int per = BundleCount(r);
            // Qty 3 at level 2 gives a per-bundle count of 30, so the text reads "Name: 3 × 30 =
            // 90".
            if (per > 0) return name + ": " + r.Qty + " × " + per + " = " + (r.Qty * per);
            // Other rewards show the level and the quantity only when they add information. Level
            // 5 with Qty 2 gives "Name +5 x2", and level 0 with Qty 1 gives just the name.
            return name + (r.Level > 0 ? " +" + r.Level : "") + (r.Qty > 1 ? " x" + r.Qty : "");
        }
    }
}
