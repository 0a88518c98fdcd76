using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LauncherServer;
using Xunit;

namespace Update.Tests
{
    // The staff consoles, opened as the staff account the way its buttons and links do, each behind
    // the admin code that AdminGate asks for.
    public class AdminTests
    {
        private const string Code = "246810";

        // Answers the admin code dialog that AdminGate.Ensure shows next: types the code and presses Unlock.
        private static void EnterCode(string code)
        {
            Ui.OnNextDialog(d => { Ui.Field<TextBox>(d, "_code").Text = code; Ui.Field<Button>(d, "_ok").PerformClick(); });
        }

        // Like Ui.OnNextDialog, for a modal window that a server reply opens: Mono runs no timers in
        // a window shown from an Invoke callback, so the check runs when its message loop goes idle.
        private static void OnNextReplyDialog(Action<Form> handle)
        {
            EventHandler idle = null;
            idle = delegate
            {
                foreach (Form open in Application.OpenForms)
                    if (open.Modal) { Application.Idle -= idle; handle(open); return; }
            };
            Application.Idle += idle;
        }

        private static void Click(Control c) { Ui.Call(c, "OnClick", EventArgs.Empty); }

        private static T F<T>(object o, string name) { return Ui.Field<T>(o, name); }

        // Runs a test body in a main window signed in as the staff account. The window is closed at
        // the end, which stops its polls, and answers still on the way arrive before it goes.
        private static void AsAdmin(Func<MainFormV3, Task> body)
        {
            Ui.Run(async () =>
            {
                using (MainFormV3 f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, "admin", "admin1234");
                    try { await body(f); }
                    finally { f.Close(); await Task.Delay(500); }
                }
            });
        }

        // The gate: a locked admin is asked for the six-digit code before a console opens; a short
        // code stops in the dialog, a wrong one is refused by the server and cancelling keeps the
        // console shut. The right code opens it, and when the server locks again the next opening
        // asks again.
        [Fact]
        public void GateAsksALockedAdminForTheCodeAndRefusesAWrongOne()
        {
            AsAdmin(async f =>
            {
                StorePage store = F<StorePage>(f, "_store");
                ShopAdminPanel shop = F<ShopAdminPanel>(f, "_shopAdmin");
                FlatButton gear = F<FlatButton>(store, "_admin");
                f.Navigate("DONATE/PACKS");
                await Ui.Until(() => gear.Visible);
                string shortMsg = null, wrongMsg = null;
                Ui.OnNextDialog(async d =>
                {
                    TextBox code = F<TextBox>(d, "_code");
                    Label msg = F<Label>(d, "_msg");
                    code.Text = "24681";
                    F<Button>(d, "_ok").PerformClick();
                    shortMsg = msg.Text;
                    code.Text = "111111";
                    F<Button>(d, "_ok").PerformClick();
                    await Ui.Until(() => msg.Text != "");
                    wrongMsg = msg.Text;
                    F<Button>(d, "_cancel").PerformClick();
                });
                Click(gear);
                Assert.Equal(AdminText.T("The code has 6 digits.", "Кодът е от 6 цифри."), shortMsg);
                Assert.Equal(AdminText.T("Wrong code.", "Грешен код."), wrongMsg);
                Assert.False(shop.Visible);
                Assert.True(AdminGate.IsLocked);
                lock (Stand.Server.Data) Assert.True(Stand.Account("admin").AdminLocked);

                EnterCode(Code);
                Click(gear);
                Assert.True(shop.Visible);
                Assert.False(AdminGate.IsLocked);
                await Ui.Until(() => F<ListBox>(shop, "_list").Items.Count > 0);

                // The server locks the staff tools again: the next console call is refused and
                // marks the gate, so opening a console asks for the code once more.
                lock (Stand.Server.Data) Stand.Account("admin").AdminLocked = true;
                Click(F<FlatButton>(shop, "_close"));
                Click(gear);
                await Ui.Until(() => AdminGate.IsLocked);
                bool asked = false;
                Ui.OnNextDialog(d => { asked = true; F<Button>(d, "_cancel").PerformClick(); });
                Assert.False(AdminGate.Ensure(f));
                Assert.True(asked);
            });
        }

        // Shop admin: a pack with no name is refused before anything is sent; a new pack with a
        // WCoinC reward is saved and shows on the store page the console returns to.
        [Fact]
        public void ShopAdminSavesANewPackThatShowsInTheStoreAndRefusesAnEmptyName()
        {
            string title = "Test pack " + Guid.NewGuid().ToString("N").Substring(0, 6);
            AsAdmin(async f =>
            {
                StorePage store = F<StorePage>(f, "_store");
                ShopAdminPanel shop = F<ShopAdminPanel>(f, "_shopAdmin");
                f.Navigate("DONATE/PACKS");
                await Ui.Until(() => F<FlatButton>(store, "_admin").Visible);
                EnterCode(Code);
                Click(F<FlatButton>(store, "_admin"));
                await Ui.Until(() => F<ListBox>(shop, "_list").Items.Count > 0
                    && F<ComboBox>(shop, "_pkCat").Items.Count > 0 && F<ComboBox>(shop, "_rimg").Items.Count > 0);
                int packs;
                lock (Stand.Server.Data) packs = Stand.Server.Data.Packages.Count;

                Click(F<FlatButton>(shop, "_new"));
                F<TextBox>(shop, "_fTitle").Text = " ";
                Click(F<FlatButton>(shop, "_save"));
                Assert.Equal("Title is required", F<Label>(shop, "_status").Text);

                F<TextBox>(shop, "_fTitle").Text = title;
                F<NumericUpDown>(shop, "_fSort").Value = 99;
                F<ComboBox>(shop, "_pkCat").SelectedIndex = 0;   // WCoinC
                F<TextBox>(shop, "_rqty").Text = "25";
                Click(F<FlatButton>(shop, "_radd"));
                // Picking a saved reward puts it back in the composer, and the preview follows it.
                F<TextBox>(shop, "_rqty").Text = "7";
                Click(F<FlatButton>(shop, "_radd"));
                F<ListBox>(shop, "_rlist").SelectedIndex = 0;
                Assert.Contains("25", F<Label>(shop, "_rPreview").Text);
                Click(F<FlatButton>(shop, "_save"));
                await Ui.Until(() => F<Label>(shop, "_status").Text == "Saved.");
                lock (Stand.Server.Data) Assert.Equal(packs + 1, Stand.Server.Data.Packages.Count);

                Click(F<FlatButton>(shop, "_close"));
                FlowLayoutPanel cards = F<FlowLayoutPanel>(store, "_list");
                await Ui.Until(() => store.Visible && cards.Controls.Cast<Control>().Any(c => c.Controls[0].Text.StartsWith(title)));
                Assert.Contains("WCoinC x25", cards.Controls.Cast<Control>().First(c => c.Controls[0].Text.StartsWith(title)).Controls[0].Text);
                lock (Stand.Server.Data) Stand.Server.Data.Packages.RemoveAll(p => J.S(p, "title") == title);
            });
        }

        // Battle pass admin: a reward added to the season shows in the battle pass the console returns to.
        [Fact]
        public void BattlePassAdminAddsARewardThatShowsInTheBattlePass()
        {
            AsAdmin(async f =>
            {
                BattlePassPanel bp = F<BattlePassPanel>(f, "_bp");
                BattlePassAdminPanel adm = F<BattlePassAdminPanel>(f, "_bpAdmin");
                f.Navigate("BATTLE PASS");
                await Ui.Until(() => F<FlatButton>(bp, "_admin").Visible);
                EnterCode(Code);
                Click(F<FlatButton>(bp, "_admin"));
                await Ui.Until(() => F<ListBox>(adm, "_rlist").Items.Count > 0);

                F<ComboBox>(adm, "_rrow").SelectedItem = "Free";
                F<TextBox>(adm, "_rneed").Text = "477";
                F<ComboBox>(adm, "_rkind").SelectedItem = "WCoinP";
                F<TextBox>(adm, "_ramount").Text = "33";
                Click(F<FlatButton>(adm, "_radd"));
                await Ui.Until(() => F<BpAdminData>(adm, "_data").Rewards.Any(r => r.Need == 477));

                Click(F<FlatButton>(adm, "_close"));
                await Ui.Until(() => bp.Visible && bp.Data.Rewards.Any(r => r.Need == 477));
                BpReward got = bp.Data.Rewards.First(r => r.Need == 477);
                Assert.Equal(33, got.Amount);
                lock (Stand.Server.Data) Stand.Server.Data.BpRewards.RemoveAll(r => J.I(r, "need") == 477);
            });
        }

        // Calendar admin: a day's reward changed in the editor shows in the daily calendar under it.
        [Fact]
        public void CalendarAdminChangesADaysRewardThatShowsInTheCalendar()
        {
            DateTime now = DateTime.Today;
            string date = new DateTime(now.Year, now.Month, now.Day == 28 ? 27 : 28).ToString("yyyy-MM-dd");
            AsAdmin(async f =>
            {
                CalendarPanel cal = F<CalendarPanel>(f, "_calendar");
                CalendarAdminEditor ed = F<CalendarAdminEditor>(cal, "_adm");
                f.Navigate("DAILY");
                await Ui.Until(() => F<FlatButton>(cal, "_adminBtn").Visible);
                Ui.Call(cal, "SelectDay", date);
                EnterCode(Code);
                Click(F<FlatButton>(cal, "_adminBtn"));
                await Ui.Until(() => ed.Visible && F<Label>(ed, "_status").Text == "" && F<CalAdminDay>(ed, "_day").Date == date);

                Click(F<FlatButton[]>(ed, "_tabs")[3]);   // VIP group 3: the staff account's group
                F<ComboBox>(ed, "_kind").SelectedIndex = 3;   // Goblin Points
                F<TextBox>(ed, "_qty").Text = "333";
                Click(F<FlatButton>(ed, "_add"));
                Click(F<FlatButton>(ed, "_save"));
                await Ui.Until(() => { CalMonth m = F<CalMonth>(cal, "_month"); return m.Find(date).Rewards.Any(r => r.Kind == "goblin" && r.Qty == 333); });
                Click(F<FlatButton>(ed, "_close"));
                Assert.False(ed.Visible);
                lock (Stand.Server.Data) Stand.Server.Data.CalendarDays.Remove(date);
            });
        }

        // Redeem admin: a new code is saved, redeems on the redeem page the console returns to, and
        // the statistics window lists that claim.
        [Fact]
        public void RedeemAdminSavesACodeThatRedeemsAndItsStatsListTheClaim()
        {
            string code = "T" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            AsAdmin(async f =>
            {
                RedeemPage page = F<RedeemPage>(f, "_redeem");
                RedeemAdminEditor ed = F<RedeemAdminEditor>(f, "_redeemAdmin");
                f.Navigate("REDEEM");
                await Ui.Until(() => F<FlatButton>(page, "_admin").Visible);
                EnterCode(Code);
                Click(F<FlatButton>(page, "_admin"));
                await Ui.Until(() => F<ListBox>(ed, "_codeList").Items.Count > 0);

                F<TextBox>(ed, "_codeStr").Text = code;
                F<ComboBox>(ed, "_kind").SelectedIndex = 1;   // WCoinC
                F<TextBox>(ed, "_qty").Text = "45";
                Click(F<FlatButton>(ed, "_add"));
                Click(F<FlatButton>(ed, "_save"));
                await Ui.Until(() => F<RedeemCodeFull>(ed, "_cur").CodeId > 0);

                Click(F<FlatButton>(ed, "_close"));
                await Ui.Until(() => page.Visible);
                long wc;
                lock (Stand.Server.Data) wc = Stand.Account("admin").Credits["WC"];
                F<TextBox>(page, "_code").Text = code;
                Click(F<FlatButton>(page, "_go"));
                await Ui.Until(() => F<ListView>(page, "_mine").Items.Cast<ListViewItem>().Any(i => i.Text == code));
                lock (Stand.Server.Data) Assert.Equal(wc + 45, Stand.Account("admin").Credits["WC"]);

                Click(F<FlatButton>(page, "_admin"));
                List<string[]> claims = null;
                OnNextReplyDialog(d =>
                {
                    claims = F<ListView>(d, "_claims").Items.Cast<ListViewItem>()
                        .Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToList();
                    d.Close();
                });
                Click(F<FlatButton>(ed, "_stats"));
                await Ui.Until(() => claims != null);
                Assert.Contains(claims, c => c[1] == code && c[2] == "admin" && c[3] == "GameMaster");
            });
        }

        // Reward mail: a letter with an item and currency goes to one character, is listed in the
        // log, and is cancelled before it is opened, so the character gets nothing.
        [Fact]
        public void RewardMailSendsALetterListsItAndCancelsIt()
        {
            Account player = Stand.NewAccount();
            Character ch = player.Characters[0];
            long wc;
            lock (Stand.Server.Data) wc = player.Credits["WC"];
            AsAdmin(async f =>
            {
                AccountCard card = F<AccountCard>(F<SignInPanel>(f, "_signIn"), "_card");
                RewardCpPanel rc = F<RewardCpPanel>(f, "_rewardCp");
                EnterCode(Code);
                Click(F<LinkLabel>(card, "_rewardCp"));
                await Ui.Until(() => rc.Visible && F<ListBox>(rc, "_itemList").Items.Count > 1);

                F<RadioButton>(rc, "_tChar").Checked = true;
                F<TextBox>(rc, "_charName").Text = ch.Name;
                F<TextBox>(rc, "_wc").Text = "500";
                F<ListBox>(rc, "_itemList").SelectedIndex = 1;
                // Apply with only the grey hint in the /make box fills in none of its numbers, and
                // the search box clearing its hint on focus keeps the picked item.
                Click(F<Button>(rc, "_vipFill"));
                Assert.Equal(0, F<ComboBox>(rc, "_ilevel").SelectedIndex);
                Ui.Call(F<TextBox>(rc, "_itemSearch"), "OnGotFocus", EventArgs.Empty);
                Assert.Equal(1, F<ListBox>(rc, "_itemList").SelectedIndex);
                Click(F<FlatButton>(rc, "_btnSend"));
                await Ui.Until(() => { lock (Stand.Server.Data) return ch.Mail == 1; });

                Click(F<FlatButton>(rc, "_tabLog"));
                Func<RcLogEntry> mine = () => F<List<RcLogEntry>>(rc, "_logData").FirstOrDefault(e => e.TargetInfo == ch.Name);
                await Ui.Until(() => mine() != null);
                Assert.Equal(500, mine().WCoinC);
                Assert.NotEqual("", mine().ItemName);
                Assert.Equal(1, mine().Waiting);

                F<ListBox>(rc, "_log").SelectedIndex = F<List<RcLogEntry>>(rc, "_logData").IndexOf(mine());
                Ui.OnNextDialog(d => d.DialogResult = DialogResult.Yes);
                Click(F<FlatButton>(rc, "_btnCancel"));
                await Ui.Until(() => mine().Cancelled == 1);
                lock (Stand.Server.Data)
                {
                    Assert.Equal(0, ch.Mail);
                    Assert.Equal(wc, player.Credits["WC"]);
                }
            });
        }

        // Investigate: a search finds the account and opens its dossier, a credit change is applied
        // and logged; a ticket and a streamer request are listed and decided.
        [Fact]
        public void InvestigateFindsAnAccountChangesItsCreditsAndDecidesATicketAndAStreamer()
        {
            Account player = Stand.NewAccount();
            AdminWorld aw;
            Dictionary<string, object> ticket, streamer;
            long wc;
            lock (Stand.Server.Data)
            {
                wc = player.Credits["WC"];
                aw = (AdminWorld)Stand.Server.Data.Extra["admin"];
                ticket = J.O("id", aw.Tickets.Max(t => J.I(t, "id")) + 1, "account", player.Name, "char", player.Characters[0].Name, "cat", "bug",
                    "subject", "Lost item " + player.Name, "status", 0, "lang", "en", "created", "2025-05-04 10:00", "updated", "2025-05-04 10:00", "unread", true,
                    "messages", new List<object> { J.O("staff", false, "internal", false, "author", player.Name, "at", "2025-05-04 10:00", "body", "My ring is gone.", "files", new List<object>()) });
                streamer = J.O("id", aw.Streamers.Max(s => J.I(s, "id")) + 1, "account", player.Name, "char", player.Characters[0].Name, "platform", "twitch",
                    "channel", "ch_" + player.Name, "url", "https://twitch.example/ch_" + player.Name, "lang", "en", "status", 0, "note", "",
                    "created", "2025-05-04 10:00", "live", -1);
                aw.Tickets.Add(ticket);
                aw.Streamers.Add(streamer);
            }
            AsAdmin(async f =>
            {
                AccountCard card = F<AccountCard>(F<SignInPanel>(f, "_signIn"), "_card");
                InvestigatePanel inv = F<InvestigatePanel>(f, "_investigate");
                EnterCode(Code);
                Click(F<LinkLabel>(card, "_invCp"));
                Assert.True(inv.Visible);

                F<TextBox>(inv, "_q").Text = player.Name;
                Click(F<FlatButton>(inv, "_search"));
                await Ui.Until(() => F<string>(inv, "_acc") == player.Name);
                F<TextBox[]>(inv, "_curAmt")[0].Text = "100";
                Click(F<FlatButton[]>(inv, "_curAdd")[0]);
                ListView credLog = F<ListView>(inv, "_lvCredLog");
                await Ui.Until(() => credLog.Items.Count == 1);
                Assert.Equal("+100", credLog.Items[0].SubItems[2].Text);
                lock (Stand.Server.Data) Assert.Equal(wc + 100, player.Credits["WC"]);
                // A new password reloads the account to log it; the confirmation stays on screen.
                F<TextBox>(inv, "_newPass").Text = "newpass1";
                Click(F<FlatButton>(inv, "_setPass"));
                await Ui.Until(() => F<ListView>(inv, "_lvPassChg").Items.Count == 1);
                Assert.Contains(player.Name, F<Label>(inv, "_adminStatus").Text);
                // The character editor refuses a box that is not a number rather than saving it as 0.
                Character ch = player.Characters[0];
                Ui.Call(inv, "OpenCharEditor", ch.Name);
                await Ui.Until(() => F<InvCharEdit>(inv, "_editChar") != null);
                F<TextBox>(inv, "_ceMoney").Text = "9x";
                Click(F<FlatButton>(inv, "_ceSave"));
                Assert.Contains("9x", F<Label>(inv, "_ceStatus").Text);
                F<TextBox>(inv, "_ceMoney").Text = "12345";
                Click(F<FlatButton>(inv, "_ceSave"));
                await Ui.Until(() => { lock (Stand.Server.Data) return ch.Zen == 12345; });

                Click(F<FlatButton>(inv, "_tabTk"));
                ListView tickets = F<ListView>(inv, "_lvTk");
                int ti = -1;
                await Ui.Until(() => (ti = F<List<InvTicket>>(inv, "_tkData").FindIndex(t => t.Id == J.I(ticket, "id"))) >= 0);
                tickets.Items[ti].Selected = true;
                Ui.Call(inv, "TkOpenSelected");
                await Ui.Until(() => F<InvTicket>(inv, "_tkCur") != null && F<InvTicket>(inv, "_tkCur").Id == J.I(ticket, "id"));
                F<TextBox>(inv, "_tkReply").Text = "Your ring is back in the mailbox.";
                Click(F<FlatButton>(inv, "_tkSendClose"));
                await Ui.Until(() => { lock (Stand.Server.Data) return J.I(ticket, "status") == 2; });

                Click(F<FlatButton>(inv, "_tabSt"));
                ListView streamers = F<ListView>(inv, "_lvSt");
                int si = -1;
                await Ui.Until(() => (si = F<List<StreamerAdminRow>>(inv, "_stData").FindIndex(s => s.Id == J.I(streamer, "id"))) >= 0);
                streamers.Items[si].Selected = true;
                Ui.Call(inv, "StPick");
                Click(F<FlatButton>(inv, "_stApprove"));
                await Ui.Until(() => { lock (Stand.Server.Data) return J.I(streamer, "status") == 1; });
                lock (Stand.Server.Data) { aw.Tickets.Remove(ticket); aw.Streamers.Remove(streamer); }
            });
        }
    }
}
