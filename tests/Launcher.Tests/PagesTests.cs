/*
 * Covers the main window's characters, battle pass, daily calendar, purchases and guides pages.
 * Each test signs an account in through Ui.SignIn and reaches a page by calling the nav's or a
 * control's mouse or click handler directly. It then waits with Ui.Until for the asynchronous
 * reply and checks both the panel's private fields and the account records in Stand.Server.Data.
 * Every read or write of that shared data is taken under a lock on it. Most tests use a fresh
 * account from Player; the purchase tests sign in the fixed accounts "tester" and "player2" for
 * their recorded purchases.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LauncherServer;
using Xunit;

namespace Update.Tests
{
    // Characters and reset, battle pass, daily calendar, purchases and guides, driven
    // through the hero's nav and each page's own buttons.
    public class PagesTests
    {
        // ---------------------------------------------------------------- jobs

        // The ⚙ lists the characters; a reset goes through for one at the reset level and is
        // refused with the stand-in's message for one below it.
        [Fact]
        public void CharactersAreListedAndAResetIsDoneOrRefusedWithItsMessage()
        {
            Account a = Player();
            // The asserts below expect Characters[0] to be at the reset level and Characters[2]
            // below it.
            Character knight = a.Characters[0], elf = a.Characters[2];
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, a.Name, "test1234");
                    // The gear control on the hero opens the characters panel. Click calls its
                    // OnClick directly, so no mouse position is needed.
                    Click(Ui.Field<Control>(Ui.Field<HeroPanel>(f, "_hero"), "_gear"));
                    var chars = Ui.Field<CharactersPanel>(f, "_chars");
                    var rows = Ui.Field<Dictionary<string, CharacterRow>>(chars, "_rows");
                    Assert.True(chars.Visible);
                    // Both name lists are sorted, so the dictionary's order does not matter; this
                    // checks there is one row per character, with no extra or missing names.
                    Assert.Equal(a.Characters.Select(c => c.Name).OrderBy(n => n), rows.Keys.OrderBy(n => n));

                    Click(Ui.Field<Control>(rows[knight.Name], "_reset"));
                    // The reset reply comes back asynchronously, so the message label is read only
                    // once it has text.
                    await Ui.Until(() => Ui.Field<Label>(rows[knight.Name], "_msg").Text != "");
                    // The expected text is the localized "chars.reset" text followed by the new
                    // reset count and the bonus, exactly as the row builds it.
                    Assert.Equal(LauncherText.T("chars.reset") + " #21 (+500)", Ui.Field<Label>(rows[knight.Name], "_msg").Text);
                    Assert.Contains(LauncherText.T("chars.resets") + " 21", Ui.Field<Label>(rows[knight.Name], "_line").Text);
                    // On the server the reset raised the count to 21 and sent the level back to 1.
                    lock (Stand.Server.Data) { Assert.Equal(21, knight.Resets); Assert.Equal(1, knight.Level); }

                    Click(Ui.Field<Control>(rows[elf.Name], "_reset"));
                    await Ui.Until(() => Ui.Field<Label>(rows[elf.Name], "_msg").Text != "");
                    // The refusal text is asserted as a literal because the row shows the server's
                    // message unchanged, naming the character, the level needed and its current
                    // level.
                    Assert.Equal(elf.Name + " needs level 400 for a reset (now 85)", Ui.Field<Label>(rows[elf.Name], "_msg").Text);
                    // A refused reset leaves the character's reset count as it was.
                    lock (Stand.Server.Data) Assert.Equal(1, elf.Resets);
                }
            });
        }

        // BATTLE PASS shows the reached rewards claimable and the others locked; a reached one
        // claimed for the picked character is marked claimed and its item goes to that character.
        [Fact]
        public void BattlePassTilesShowReachedAndLockedAndAClaimMarksItClaimed()
        {
            Account a = Player();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, a.Name, "test1234");
                    // OpenBattlePass returns only after the page's data has arrived, so the tile
                    // flags read next are already filled in.
                    BattlePassPanel bp = await OpenBattlePass(f);
                    Assert.True(Tile(bp, 1).CanClaim && Tile(bp, 2).CanClaim);                 // 50 and 100 of 120 points
                    Assert.False(Tile(bp, 3).CanClaim || Tile(bp, 3).Claimed);                 // 300
                    Assert.Equal("premium", Tile(bp, 4).Lock);                                 // premium row, no pass

                    // The character must be picked before the click, because the claim goes to
                    // whichever character the combo box holds.
                    Ui.Field<ComboBox>(bp, "_charBox").SelectedItem = a.Characters[1].Name;
                    ClickTile(bp, 2);                                                           // Jewel of Bless
                    // Claimed turns true only when the reply is applied, so the test waits on that
                    // flag before checking that CanClaim has turned off.
                    await Ui.Until(() => Tile(bp, 2).Claimed);
                    Assert.False(Tile(bp, 2).CanClaim);
                    // The item arrives as one mail on the picked character, Characters[1], and
                    // none on Characters[0], which shows the pick decided who received it.
                    lock (Stand.Server.Data) { Assert.Equal(1, a.Characters[1].Mail); Assert.Equal(0, a.Characters[0].Mail); }
                }
            });
        }

        // Unlock Premium spends the season's price in WCoinC and opens the premium row; an account
        // without enough is refused with the stand-in's message and keeps its credits.
        [Fact]
        public void BuyingPremiumSpendsItsPriceAndIsRefusedWithoutEnough()
        {
            Account rich = Player(), poor = Player();
            // Before sign-in, the second account's WCoinC is set to 100, under the 1500 price.
            lock (Stand.Server.Data) poor.Credits["WC"] = 100;
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, rich.Name, "test1234");
                    BattlePassPanel bp = await OpenBattlePass(f);
                    Click(Ui.Field<Control>(bp, "_buyPremium"));
                    // bp.Data.Premium is set from the purchase reply, which also makes tile 4 (the
                    // premium row) claimable.
                    await Ui.Until(() => bp.Data.Premium);
                    Assert.True(Tile(bp, 4).CanClaim);
                    // The account starts with 5000 WC and the price is 1500, so 5000 - 1500 = 3500
                    // must remain.
                    lock (Stand.Server.Data) Assert.Equal(5000 - 1500, rich.Credits["WC"]);
                }
                // The second account signs in through a new main window after the first one has
                // been disposed.
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, poor.Name, "test1234");
                    BattlePassPanel bp = await OpenBattlePass(f);
                    string shown = null;
                    // The hook is registered before the click so that it catches the refusal
                    // dialog. It stores the dialog's text and then closes the dialog, which lets
                    // the click return.
                    Ui.OnNextDialog(d => { shown = Ui.Field<string>(d, "msgbox_text"); d.Close(); });
                    Click(Ui.Field<Control>(bp, "_buyPremium"));
                    await Ui.Until(() => shown != null);
                    Assert.Equal("The premium pass costs 1500 WCoinC", shown);
                    // A refused purchase grants no premium and leaves the 100 credits untouched.
                    lock (Stand.Server.Data) { Assert.False(poor.BpPremium); Assert.Equal(100, poor.Credits["WC"]); }
                }
            });
        }

        // DAILY shows this month with today picked; today's reward is claimed once and a second
        // claim is refused with its message, crediting nothing more.
        [Fact]
        public void DailyCalendarShowsTheMonthAndTodaysRewardIsClaimedOnce()
        {
            Account a = Player();
            // The invariant culture's yyyy-MM-dd form is the same key format the calendar uses for
            // its selected day and for the server's CalendarClaims.
            string today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, a.Name, "test1234");
                    Nav(f, "DAILY");
                    var cal = Ui.Field<CalendarPanel>(f, "_calendar");
                    // The month arrives asynchronously, so _month stays null until the reply has
                    // been applied.
                    await Ui.Until(() => Ui.Field<CalMonth>(cal, "_month") != null);
                    CalMonth m = Ui.Field<CalMonth>(cal, "_month");
                    // There is one day entry for each day of the current month, for example 29 in
                    // a leap-year February.
                    Assert.Equal(DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month), m.Days.Count);
                    Assert.Equal(today, Ui.Field<string>(cal, "_sel"));
                    Assert.True(Ui.Field<Control>(cal, "_claim").Enabled);

                    Click(Ui.Field<Control>(cal, "_claim"));
                    Label status = Ui.Field<Label>(cal, "_status");
                    // The test waits for both the success text and the button turning disabled, so
                    // the claim has been fully applied before the credits are read.
                    await Ui.Until(() => status.Text == LauncherText.T("cal.claimok") && !Ui.Field<Control>(cal, "_claim").Enabled);
                    long wc;
                    // The balance after the first claim is kept for comparison; being above the
                    // 5000 starting WC shows the reward was credited.
                    lock (Stand.Server.Data) { Assert.Contains(today, a.CalendarClaims); wc = a.Credits["WC"]; }
                    Assert.True(wc > 5000);

                    // The button is now disabled, so the handler is called directly to send a
                    // second claim anyway.
                    Ui.Call(cal, "DoClaim");                                                   // the claim button's handler
                    await Ui.Until(() => status.Text == LauncherText.T("cal.already"));
                    // The refused second claim leaves the WC balance exactly as it was after the
                    // first.
                    lock (Stand.Server.Data) Assert.Equal(wc, a.Credits["WC"]);
                }
            });
        }

        // The account card's purchase history lists the account's purchases with their amounts.
        [Fact]
        public void PurchasesListsTheAccountsPurchases()
        {
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, "tester", "test1234");
                    // The purchases page is opened from the sign-in panel's account card, not from
                    // the hero's nav.
                    Click(Ui.Field<Control>(Ui.Field<AccountCard>(Ui.Field<SignInPanel>(f, "_signIn"), "_card"), "_purch"));
                    var purchases = Ui.Field<PurchasesPanel>(f, "_purchases");
                    Panel body = Ui.Field<Panel>(purchases, "_body");
                    // The rows arrive asynchronously; two controls means one row for each recorded
                    // purchase.
                    await Ui.Until(() => body.Controls.Count == 2);
                    Assert.True(purchases.Visible);
                    // Each row control keeps its ShopPurchase in _p, and the rows are read in the
                    // order they were added to the body.
                    var shown = body.Controls.Cast<Control>().Select(r => Ui.Field<ShopPurchase>(r, "_p")).ToList();
                    Assert.Equal(new[] { "Starter Pack", "Donation" }, shown.Select(p => p.Name));
                    Assert.Equal(new[] { 4.99, 10.0 }, shown.Select(p => p.Amount));
                    // Statuses are compared as the raw strings the server sends, not as localized
                    // text.
                    Assert.Equal(new[] { "OK", "WARN" }, shown.Select(p => p.Status));
                }
            });
        }

        // For an account with none (player2) the page says so, over the empty list.
        [Fact]
        public void PurchasesSaysSoForAnAccountWithNone()
        {
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, "player2", "test1234");
                    Click(Ui.Field<Control>(Ui.Field<AccountCard>(Ui.Field<SignInPanel>(f, "_signIn"), "_card"), "_purch"));
                    var purchases = Ui.Field<PurchasesPanel>(f, "_purchases");
                    Label empty = Ui.Field<Label>(purchases, "_empty");
                    await Ui.Until(() => empty.Text == LauncherText.T("purch.none"));
                    // Skipping invisible children, the control at the label's own corner must be
                    // the label itself, which shows it is visible and not covered by the empty
                    // list.
                    Assert.Same(empty, purchases.GetChildAtPoint(new Point(empty.Left + 2, empty.Top + 2), GetChildAtPointSkip.Invisible));
                }
            });
        }

        // GUIDES opens its page; its ✕ returns to the home page.
        [Fact]
        public void GuidesPageOpensAndClosesHome()
        {
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    // The guides page needs no sign-in, so the window is used as it opens.
                    var guides = Ui.Field<GuidesPanel>(f, "_guides");
                    Nav(f, "GUIDES");
                    Assert.True(guides.Visible);
                    Click(Ui.Field<Control>(guides, "_close"));
                    Assert.False(guides.Visible);
                    // After closing, the active nav index is back to 0, the home entry.
                    Assert.Equal(0, Ui.Field<int>(Ui.Field<HeroPanel>(f, "_hero"), "_navActive"));
                }
            });
        }

        // ---------------------------------------------------------------- rules and branches

        // A reset's result stays on its row when the state poll brings the account's state again.
        [Fact]
        public void AResetsResultStandsAfterAStateRefresh()
        {
            Account a = Player();
            string knight = a.Characters[0].Name;
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, a.Name, "test1234");
                    Click(Ui.Field<Control>(Ui.Field<HeroPanel>(f, "_hero"), "_gear"));
                    var rows = Ui.Field<Dictionary<string, CharacterRow>>(Ui.Field<CharactersPanel>(f, "_chars"), "_rows");
                    Click(Ui.Field<Control>(rows[knight], "_reset"));
                    await Ui.Until(() => Ui.Field<Label>(rows[knight], "_msg").Text != "");
                    // PollState is called directly so that a state refresh happens now instead of
                    // waiting for its timer.
                    Ui.Call(f, "PollState");
                    // _stateBusy turns false when the refresh has finished, so the message is
                    // checked only after the new state has been applied.
                    await Ui.Until(() => !Ui.Field<bool>(f, "_stateBusy"));
                    Assert.Equal(LauncherText.T("chars.reset") + " #21 (+500)", Ui.Field<Label>(rows[knight], "_msg").Text);
                }
            });
        }

        // While the account is in game every reset is disabled and says why.
        [Fact]
        public void ResetIsDisabledWhileTheAccountIsInGame()
        {
            Account a = Player();
            // The account is marked in game before sign-in, so the first state it receives already
            // shows it in game.
            lock (Stand.Server.Data) a.InGame = true;
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, a.Name, "test1234");
                    Click(Ui.Field<Control>(Ui.Field<HeroPanel>(f, "_hero"), "_gear"));
                    // Nothing is awaited here, so the rows must already be disabled as they are
                    // first built from the signed-in state.
                    foreach (CharacterRow row in Ui.Field<Dictionary<string, CharacterRow>>(Ui.Field<CharactersPanel>(f, "_chars"), "_rows").Values)
                    {
                        Assert.False(Ui.Field<Control>(row, "_reset").Enabled);
                        Assert.Equal(LauncherText.T("chars.offline.first"), Ui.Field<Label>(row, "_msg").Text);
                    }
                }
            });
        }

        // A claimable tile clicked with no character picked asks for one and claims nothing.
        [Fact]
        public void ABattlePassClaimWithoutACharacterAsksForOne()
        {
            Account a = Player();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, a.Name, "test1234");
                    BattlePassPanel bp = await OpenBattlePass(f);
                    string shown = null;
                    Ui.OnNextDialog(d => { shown = Ui.Field<string>(d, "msgbox_text"); d.Close(); });
                    // No character has been picked in the combo box, and tile 1 is claimable (50
                    // of 120 points).
                    ClickTile(bp, 1);
                    // There is no wait, because the dialog is shown and closed within the click
                    // handler itself.
                    Assert.Equal(LauncherText.T("bp.pickchar"), shown);
                    lock (Stand.Server.Data) Assert.Empty(a.BpClaims);
                }
            });
        }

        // ---------------------------------------------------------------- helpers

        // A fresh player whose three characters have names of their own.
        internal static Account Player()
        {
            Account a = Stand.NewAccount();
            lock (Stand.Server.Data)
                for (int i = 0; i < a.Characters.Count; i++) a.Characters[i].Name = "C" + i + a.Name;
            return a;
        }

        // A press on the hero's nav entry, as the mouse gives it (the rectangles come from paint).
        internal static void Nav(MainFormV3 f, string name)
        {
            var hero = Ui.Field<HeroPanel>(f, "_hero");
            // Refresh paints the hero at once, and painting is what fills _navRect, so the
            // rectangles are current before they are read.
            hero.Refresh();
            // The entry is found by its position in _nav. A name not in that list gives -1, and
            // indexing the array with it throws.
            Rectangle r = Ui.Field<Rectangle[]>(hero, "_navRect")[Array.IndexOf(Ui.Field<string[]>(hero, "_nav"), name)];
            // The press lands 4 pixels inside the entry's top-left corner, which keeps it within
            // the rectangle.
            Ui.Call(hero, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, r.X + 4, r.Y + 4, 0));
        }

        internal static void Click(Control c)
        {
            // Calling OnClick through reflection raises Click without any mouse input.
            Ui.Call(c, "OnClick", EventArgs.Empty);
        }

        static async System.Threading.Tasks.Task<BattlePassPanel> OpenBattlePass(MainFormV3 f)
        {
            var bp = Ui.Field<BattlePassPanel>(f, "_bp");
            Nav(f, "BATTLE PASS");
            // Data stays null until the battle pass reply has arrived, so a non-null value means
            // the page has loaded.
            await Ui.Until(() => bp.Data != null);
            Assert.True(bp.Visible);
            return bp;
        }

        static BpTile TileOf(BattlePassPanel bp, int id)
        {
            // The tile is found by the Id of the reward it holds; First throws if no tile on the
            // scroll panel has that id.
            return Ui.Field<Panel>(bp, "_scroll").Controls.OfType<BpTile>().First(t => Ui.Field<BpReward>(t, "_r").Id == id);
        }

        /// <summary>
        /// The returned reward object is the one the tile itself holds, so flags read from it
        /// reflect what the tile shows.
        /// </summary>
        static BpReward Tile(BattlePassPanel bp, int id) { return Ui.Field<BpReward>(TileOf(bp, id), "_r"); }

        static void ClickTile(BattlePassPanel bp, int id)
        {
            // The click is sent at (5,5) in the tile's own coordinates, just inside its corner.
            Ui.Call(TileOf(bp, id), "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        }
    }
}
