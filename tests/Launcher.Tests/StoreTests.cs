using System;
using System.Linq;
using System.Windows.Forms;
using LauncherServer;
using Xunit;

namespace Update.Tests
{
    // The store (DONATE/PACKS) and redeem (REDEEM) pages MainFormV3 builds, driven through
    // the hero's nav and the pages' own buttons.
    public class StoreTests
    {
        // ---------------------------------------------------------------- jobs

        // The store lists the stand-in's packs with their prices; Buy asks the stand-in for the
        // checkout and opens it (here the window falls back to the system browser and closes), and
        // nothing is credited.
        [Fact]
        public void StoreListsThePacksWithPricesAndBuyOpensTheCheckoutCreditingNothing()
        {
            Account a = PagesTests.Player();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, a.Name, "test1234");
                    StorePage store = await OpenStore(f);
                    Assert.Equal(new[] { "Daily Gift", "Starter Pack", "Weekly Chest" }, Cards(store).Select(c => Text(c).Split('\r')[0]));
                    Assert.Contains(LauncherText.T("bp.price", "$5"), Text(Cards(store)[1]));
                    Assert.Contains(LauncherText.T("bp.price", "$10"), Text(Cards(store)[2]));
                    Assert.DoesNotContain("$", Text(Cards(store)[0]));

                    object before = Ui.Field<ShopData>(store, "_data");
                    PagesTests.Click(Buy(Cards(store)[1]));
                    await Ui.Until(() => Ui.Field<ShopData>(store, "_data") != before);          // back from the checkout window
                    Assert.Contains(Log(), l => l.StartsWith("CHECKOUT created: pack 2 ") && l.EndsWith(" by " + a.Name));
                    lock (Stand.Server.Data) { Assert.Equal(5000, a.Credits["WC"]); Assert.Empty(a.Purchases); }
                }
            });
        }

        // A free pack is claimed once for the picked character; a second click on the same card
        // (before the page reloads, as a double click gives) is refused and credits nothing more.
        [Fact]
        public void AFreePackIsClaimedOnceAndASecondClaimIsRefused()
        {
            Account a = PagesTests.Player();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, a.Name, "test1234");
                    StorePage store = await OpenStore(f);
                    Ui.Field<ComboBox>(store, "_char").SelectedItem = a.Characters[1].Name;
                    Label result = Ui.Field<Label>(store, "_result");
                    Control gift = Cards(store)[0];

                    PagesTests.Click(Buy(gift));
                    await Ui.Until(() => result.Text != "");
                    Assert.Equal("Daily Gift claimed: items sent to " + a.Characters[1].Name + "'s mail", result.Text);
                    await Ui.Until(() => Cards(store).Count == 3 && Cards(store)[0] != gift);
                    Assert.False(Buy(Cards(store)[0]).Enabled);
                    lock (Stand.Server.Data) { Assert.Equal(5050, a.Credits["WC"]); Assert.Equal(1, a.Characters[1].Mail); }

                    PagesTests.Click(Buy(gift));
                    await Ui.Until(() => result.Text == "You already claimed this pack");
                    lock (Stand.Server.Data) { Assert.Equal(5050, a.Credits["WC"]); Assert.Equal(1, a.Characters[1].Mail); }
                }
            });
        }

        // REDEEM: an empty code and an unknown code each show their error; a valid code redeems,
        // its rewards reach the account and the picked character, and the list shows it claimed.
        [Fact]
        public void AValidCodeRedeemsAndEmptyOrUnknownCodesShowTheirError()
        {
            Account a = PagesTests.Player();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, a.Name, "test1234");
                    PagesTests.Nav(f, "REDEEM");
                    var redeem = Ui.Field<RedeemPage>(f, "_redeem");
                    ListView mine = Ui.Field<ListView>(redeem, "_mine");
                    await Ui.Until(() => mine.Items.Count > 0);
                    Ui.Field<ComboBox>(redeem, "_char").SelectedItem = a.Characters[1].Name;
                    TextBox code = Ui.Field<TextBox>(redeem, "_code");
                    Label result = Ui.Field<Label>(redeem, "_result");
                    Control go = Ui.Field<Control>(redeem, "_go");

                    PagesTests.Click(go);
                    await Ui.Until(() => result.Text == LauncherText.T("redeem.empty"));
                    code.Text = "nope";
                    PagesTests.Click(go);
                    await Ui.Until(() => result.Text == "This code does not exist");
                    lock (Stand.Server.Data) Assert.Equal(5000, a.Credits["WC"]);

                    code.Text = "welcome";
                    PagesTests.Click(go);
                    await Ui.Until(() => result.Text == "Code WELCOME redeemed");
                    lock (Stand.Server.Data) { Assert.Equal(5250, a.Credits["WC"]); Assert.Equal(1, a.Characters[1].Mail); }
                    await Ui.Until(() => mine.Items.Cast<ListViewItem>().Any(i => i.Text == "WELCOME" && i.SubItems[1].Text == "claimed"));
                }
            });
        }

        // ---------------------------------------------------------------- helpers

        static async System.Threading.Tasks.Task<StorePage> OpenStore(MainFormV3 f)
        {
            PagesTests.Nav(f, "DONATE/PACKS");
            var store = Ui.Field<StorePage>(f, "_store");
            await Ui.Until(() => Cards(store).Count == 3);
            Assert.True(store.Visible);
            return store;
        }

        static System.Collections.Generic.List<ShopCard> Cards(StorePage store)
        {
            return Ui.Field<FlowLayoutPanel>(store, "_list").Controls.OfType<ShopCard>().ToList();
        }

        static string[] Log() { lock (Stand.Server.Log) return Stand.Server.Log.ToArray(); }

        static string Text(Control card) { return card.Controls.OfType<Label>().First().Text; }

        static Control Buy(Control card) { return card.Controls.OfType<FlatButton>().First(); }
    }
}
