/*
 * Drives the launcher's main window through its sign-in column the way a player would. Each test
 * body runs on the shared UI thread through Ui.Run and checks both the visible controls, read by
 * reflection with Ui.Field, and the records held by Stand.Server. The tests cover sign-in,
 * remembered sessions, Google sign-in, the account-code flows for register, reset and restore,
 * sign-out, account deletion and the language switch. The account-code tests read each mailed code
 * from the server's log with CodeFor, so they depend on that log line's exact format. Ui.OpenMain
 * forgets any saved session first, so a token left by an earlier test does not sign a new window
 * in.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Update.Tests
{
    // Sign-in, staying signed in, Google, account codes, sign-out and the language.
    public class SignInTests
    {
        /// <summary>
        /// Calls the control's protected OnClick by reflection, so no mouse event, focus or visible
        /// cursor is needed; every button and link click in these tests goes this way.
        /// </summary>
        private static void Click(Control c) { Ui.Call(c, "OnClick", EventArgs.Empty); }

        /// <summary>
        /// The sign-in column is a private field of the main window, and most assertions start from
        /// it.
        /// </summary>
        private static SignInPanel Side(MainFormV3 f) { return Ui.Field<SignInPanel>(f, "_signIn"); }

        /// <summary>
        /// Counts as signed in only when the account card shows and the hero's start button is
        /// visible with the play text; a failed or ended session leaves one of these false, so
        /// negated waits on this helper also detect sign-out.
        /// </summary>
        private static bool SignedIn(MainFormV3 f)
        {
            FlatButton play = Ui.Field<FlatButton>(Ui.Field<HeroPanel>(f, "_hero"), "_start");
            return Ui.Field<AccountCard>(Side(f), "_card").Visible && play.Visible && play.Text == LauncherText.T("play.start");
        }

        // The code the stand-in "mailed" last to this address (it prints "MAIL to <email>: code <code>").
        private static string CodeFor(string email)
        {
            // Locks the log because the server appends to it from its own threads. Takes the last
            // matching line, so a resent code for the same address wins. The code is the seven
            // characters right after the prefix, and the result is null while nothing has been
            // mailed to that address.
            lock (Stand.Server.Log)
                return Stand.Server.Log.Where(l => l.StartsWith("MAIL to " + email + ": code "))
                    .Select(l => l.Substring(("MAIL to " + email + ": code ").Length, 7)).LastOrDefault();
        }

        // Fills the visible boxes of the account-code view and presses its button, as the user does.
        private static void Go(AccountCodePanel acc, params string[] boxValues)
        {
            // Arguments come as name/value pairs: an even index names a TextBox field of the panel
            // and the next one is its text, so Go(acc, "_email", x) sets _email to x. The i + 1
            // bound ignores a trailing unpaired name.
            for (int i = 0; i + 1 < boxValues.Length; i += 2) Ui.Field<TextBox>(acc, boxValues[i]).Text = boxValues[i + 1];
            Click(Ui.Field<FlatButton>(acc, "_go"));
        }

        /// <summary>
        /// The code view's message label, where the tries-left and lockout texts appear.
        /// </summary>
        private static string Msg(AccountCodePanel acc) { return Ui.Field<Label>(acc, "_msg").Text; }

        // Job: sign in with a seeded account; an empty username and a wrong password show their errors.
        [Fact]
        public void SignInWithASeededAccountShowsItsCreditsAndPlay()
        {
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    Label error = Ui.Field<Label>(Side(f), "_error");
                    // An empty name is refused with a localized error from LauncherText.
                    await Ui.SignIn(f, "", "test1234");
                    Assert.Equal(LauncherText.T("err.empty.user"), error.Text);
                    await Ui.SignIn(f, "tester", "wrong");
                    // Compared as a literal English string rather than through LauncherText.
                    Assert.Equal("Wrong account name or password", error.Text);
                    Assert.False(SignedIn(f));

                    // Ui.SignIn returns as soon as the card or an error shows, so Until then waits
                    // for the full signed-in state, including the play button.
                    await Ui.SignIn(f, "tester", "test1234");
                    await Ui.Until(() => SignedIn(f));
                    long wc = Stand.Account("tester").Credits["WC"];
                    Array rows = Ui.Field<Array>(Ui.Field<AccountCard>(Side(f), "_card"), "_rows");
                    // Row 0 of the card holds the WC credit, formatted with thousands separators
                    // under the invariant culture, so a value of 12345 reads 12,345.
                    Assert.Equal(wc.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), Ui.Field<Label>(rows.GetValue(0), "Value").Text);
                    Assert.Equal("tester", Ui.Field<Label>(Ui.Field<AccountCard>(Side(f), "_card"), "_account").Text);
                }
            });
        }

        // Job: stay signed in. A new main window after the first one is closed restores the session.
        [Fact]
        public void StaySignedInRestoresTheSessionAfterARestart()
        {
            // A fresh account, so the remembered session belongs to this test alone.
            var a = Stand.NewAccount();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    // remember: true ticks the stay-signed-in box, which is what makes the
                    // launcher save the session token.
                    await Ui.SignIn(f, a.Name, "test1234", remember: true);
                    await Ui.Until(() => SignedIn(f));
                }
                // Built directly rather than through Ui.OpenMain, which would forget the saved
                // token before this window could restore it.
                using (var again = new MainFormV3())
                {
                    again.Show();
                    await Ui.Until(() => SignedIn(again));
                    Assert.Equal(a.Name, again.Api.Account);
                    // Forgets the saved token so later windows in the run do not restore this
                    // account.
                    again.Api.ForgetToken();
                }
            });
        }

        // Rules of the restore and the state poll: an unticked box keeps nothing; a session the
        // server dropped signs out, at the start (wiping the saved file) and on the state poll.
        [Fact]
        public void OnlyARememberedLiveSessionStaysSignedIn()
        {
            var a = Stand.NewAccount();
            // Removes every server session of this account under the data lock. The keys are
            // copied with ToList first, so the dictionary is not changed while it is being
            // enumerated.
            Action drop = delegate { lock (Stand.Server.Data) foreach (var t in Stand.Server.Data.Sessions.Where(s => s.Value.Account == a.Name).Select(s => s.Key).ToList()) Stand.Server.Data.Sessions.Remove(t); };
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, a.Name, "test1234", remember: false);
                    await Ui.Until(() => SignedIn(f));
                    // With the box unticked, a new LauncherApi finds no saved token.
                    Assert.False(new LauncherApi().LoadToken());

                    // Dropped while signed in: the next short state poll signs out with the reason.
                    drop();
                    // Runs the private poll at once instead of waiting for its timer.
                    Ui.Call(f, "PollState");
                    await Ui.Until(() => !SignedIn(f));
                    Assert.Equal("Please sign in again", Ui.Field<Label>(Side(f), "_error").Text);
                    Assert.False(f.Api.IsSignedIn);

                    await Ui.SignIn(f, a.Name, "test1234", remember: true);
                    await Ui.Until(() => SignedIn(f));
                }
                // Drops the remembered session after the window has closed, so the saved token now
                // names a session the server no longer has.
                drop();
                using (var again = new MainFormV3())
                {
                    again.Show();
                    // The startup restore finds the token rejected and deletes the saved file;
                    // that check finishes after Show returns, hence the wait.
                    await Ui.Until(() => !new LauncherApi().LoadToken());     // the saved session is wiped
                    await Ui.Until(() => !again.Api.IsSignedIn);
                    Assert.False(SignedIn(again));
                }
            });
        }

        // Job: Google sign-in through the stand-in's page. Under Mono the launcher cannot open a
        // browser, so the test is the browser: it opens the page the launcher asks for and picks the
        // account. The main window's Google button waits for the browser and a second click cancels.
        [Fact]
        public void GoogleSignInThroughTheStandInsPage()
        {
            var a = Stand.NewAccount();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    SignInPanel side = Side(f);
                    Control google = Ui.Field<Control>(side, "_google");
                    // The first click starts the Google wait: the button becomes an enabled cancel
                    // button, and the error label tells the user to finish in the browser.
                    Click(google);
                    Assert.True(Ui.Field<bool>(side, "_googleWaiting"));
                    Assert.Equal(LauncherText.T("signin.google.cancel"), google.Text);
                    Assert.True(google.Enabled);
                    Assert.Equal(LauncherText.T("signin.google.wait"), Ui.Field<Label>(side, "_error").Text);
                    // The second click cancels the wait and restores the normal button and the
                    // name box.
                    Click(google);
                    // The end of the cancelled wait is marked by the window's _google
                    // CancellationTokenSource going back to null.
                    await Ui.Until(() => Ui.Field<CancellationTokenSource>(f, "_google") == null);
                    Assert.False(Ui.Field<bool>(side, "_googleWaiting"));
                    Assert.Equal(LauncherText.T("signin.google"), google.Text);
                    Assert.True(Ui.Field<TextBox>(side, "_user").Enabled);

                    string opened = null;
                    // Calls the API directly with a delegate that plays the browser: it receives
                    // the address the launcher would open.
                    await f.Api.GoogleSignInAsync(url =>
                    {
                        opened = url;
                        using (var web = new WebClient())
                        {
                            string page = web.DownloadString(url);
                            // Finds the page's link that picks this account, then HTML-decodes it
                            // because the href is entity-encoded inside the markup.
                            string href = WebUtility.HtmlDecode(Regex.Match(page, "href='([^']*pick=" + a.Name + ")'").Groups[1].Value);
                            // The href may be relative, so it is resolved against the page's
                            // address before the pick request is sent.
                            web.DownloadString(new Uri(new Uri(url), href));
                        }
                    }, CancellationToken.None);
                    // The launcher's address carries the language and an l parameter after the
                    // Google auth path.
                    Assert.StartsWith(Stand.Server.Root + "auth/google?lang=en&l=", opened);
                    Assert.Equal(a.Name, f.Api.Account);
                    Assert.False(string.IsNullOrEmpty(f.Api.GamePass));
                    // The game pass from Google sign-in is also stored for the game under the
                    // account name.
                    Assert.Equal(f.Api.GamePass, GameHandoff.Load(a.Name));
                    // A state refresh with the new session must succeed and name the same account.
                    Assert.True(await f.Api.RefreshStateAsync(false));
                    Assert.Equal(a.Name, f.Api.State.Account);
                    // Signs out so the session does not outlast the test.
                    await f.Api.SignOutAsync();
                }
            });
        }

        // Job: register a new account with the e-mailed code; a wrong code shows the tries left;
        // the new password then signs in.
        [Fact]
        public void RegisterANewAccountWithTheEmailedCode()
        {
            // A random six-digit suffix keeps the name unused on the server, and the e-mail
            // address is built from it.
            string name = "n" + new Random().Next(100000, 999999), email = name + "@example.com";
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    SignInPanel side = Side(f);
                    AccountCodePanel acc = Ui.Field<AccountCodePanel>(side, "_acc");
                    Click(Ui.Field<LinkLabel>(side, "_register"));
                    Assert.True(acc.Visible);
                    // Step one, name and address; the code box shows once the server has mailed a
                    // code.
                    Go(acc, "_user", name, "_email", email);
                    await Ui.Until(() => Ui.Field<TextBox>(acc, "_code").Visible);
                    string code = CodeFor(email);
                    Assert.NotNull(code);

                    // Chooses a code that surely differs from the mailed one, so this try fails
                    // and the message shows two tries left.
                    Go(acc, "_code", code == "AAAAAAA" ? "BBBBBBB" : "AAAAAAA", "_pass", "fresh123", "_pass2", "fresh123");
                    await Ui.Until(() => Msg(acc) == AccountText.T("r9", 2));
                    // Lowercased on purpose: the code is still accepted, so case does not matter.
                    Go(acc, "_code", code.ToLowerInvariant(), "_pass", "fresh123", "_pass2", "fresh123");
                    await Ui.Until(() => !acc.Visible);
                    Assert.Equal(AccountText.T("done.register"), Ui.Field<Label>(side, "_error").Text);
                    // On success the code view closes and the new name is carried into the sign-in
                    // box.
                    Assert.Equal(name, Ui.Field<TextBox>(side, "_user").Text);

                    await Ui.SignIn(f, name, "fresh123");
                    await Ui.Until(() => SignedIn(f));
                    Assert.Equal(email, Stand.Account(name).Email);
                }
            });
        }

        // Job: reset a password with the e-mailed code; the new password signs in, the old one no longer.
        [Fact]
        public void ResetAPasswordWithTheEmailedCode()
        {
            var a = Stand.NewAccount();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    SignInPanel side = Side(f);
                    AccountCodePanel acc = Ui.Field<AccountCodePanel>(side, "_acc");
                    // The name typed in the sign-in box is carried into the reset view.
                    Ui.Field<TextBox>(side, "_user").Text = a.Name;
                    Click(Ui.Field<LinkLabel>(side, "_forgot"));
                    Assert.Equal(a.Name, Ui.Field<TextBox>(acc, "_user").Text);
                    Go(acc, "_email", a.Email);
                    await Ui.Until(() => Ui.Field<TextBox>(acc, "_code").Visible);
                    Go(acc, "_code", CodeFor(a.Email), "_pass", "other567", "_pass2", "other567");
                    await Ui.Until(() => !acc.Visible);
                    Assert.Equal(AccountText.T("done.reset"), Ui.Field<Label>(side, "_error").Text);

                    await Ui.SignIn(f, a.Name, "test1234");
                    // Once the reset is done, the old password is refused.
                    Assert.Equal("Wrong account name or password", Ui.Field<Label>(side, "_error").Text);
                    await Ui.SignIn(f, a.Name, "other567");
                    await Ui.Until(() => SignedIn(f));
                }
            });
        }

        // Rules of the code view: "Restore" in this PC's account list sends a code to that account's
        // masked address; a sent code is offered again after a restart; three wrong codes lock it.
        [Fact]
        public void RestorePendingCodeAndTheLockout()
        {
            var a = Stand.NewAccount();
            var b = Stand.NewAccount();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    SignInPanel side = Side(f);
                    // Signing b in once puts b into this PC's account list, which AccountsBox
                    // shows later.
                    await Ui.SignIn(f, b.Name, "test1234");          // b has been played on this PC
                    await Ui.Until(() => SignedIn(f));
                    // Signs out through the card's link so the sign-in column and its account list
                    // show again.
                    Click(Ui.Field<LinkLabel>(Ui.Field<AccountCard>(side, "_card"), "_signOut"));
                    await Ui.Until(() => !f.Api.IsSignedIn && !SignedIn(f));

                    AccountCodePanel acc = Ui.Field<AccountCodePanel>(side, "_acc");
                    Ui.Field<TextBox>(side, "_user").Text = a.Name;
                    Click(Ui.Field<LinkLabel>(side, "_forgot"));
                    Go(acc, "_email", a.Email);
                    await Ui.Until(() => Ui.Field<TextBox>(acc, "_code").Visible);
                    Control mine = side.AccountsBox;
                    Assert.True(mine.Visible);
                    // Finds b's row by its text, the name then a separator then the masked
                    // address. LinkLabel derives from Label, so links are excluded explicitly.
                    Control nameRow = mine.Controls.OfType<Label>().First(l => !(l is LinkLabel) && l.Text.StartsWith(b.Name + "  ·  "));
                    Assert.Contains("***@example.com", nameRow.Text);
                    // The Restore link of that row is matched by position: its top sits two pixels
                    // below the row label's top.
                    LinkLabel restore = mine.Controls.OfType<LinkLabel>().First(l => l.Top == nameRow.Top + 2);
                    Click(restore);
                    // Restore mails a code to b's address and reopens the code step with b's name.
                    await Ui.Until(() => CodeFor(b.Email) != null && Ui.Field<TextBox>(acc, "_code").Visible);
                    Assert.Equal(b.Name, Ui.Field<TextBox>(acc, "_user").Text);
                }
                // A second window acts as a restart; the sent code is offered again through the
                // _pend link.
                using (var again = Ui.OpenMain())
                {
                    SignInPanel side = Side(again);
                    LinkLabel pend = Ui.Field<LinkLabel>(side, "_pend");
                    Assert.True(pend.Visible);
                    Assert.Equal(AccountText.T("pend", b.Name), pend.Text);
                    Click(pend);
                    AccountCodePanel acc = Ui.Field<AccountCodePanel>(side, "_acc");
                    Assert.True(Ui.Field<TextBox>(acc, "_code").Visible);
                    // A code that cannot be the mailed one.
                    string wrong = CodeFor(b.Email) == "AAAAAAA" ? "BBBBBBB" : "AAAAAAA";
                    // Three wrong tries in a row show two tries left, then one, then the lockout
                    // text.
                    foreach (string shown in new[] { AccountText.T("r9", 2), AccountText.T("r9", 1), AccountText.T("r11") })
                    {
                        Go(acc, "_code", wrong, "_pass", "other567", "_pass2", "other567");
                        await Ui.Until(() => Msg(acc) == shown);
                    }
                    Assert.True(Ui.Field<TextBox>(acc, "_email").Visible);   // back to step 1
                    int kind; string pending;
                    // After the lockout no pending code is kept.
                    Assert.False(AccountCodePanel.PendingGet(out kind, out pending));
                    // No try succeeded, so b's password is unchanged.
                    Assert.Equal("test1234", Stand.Account(b.Name).Password);
                }
            });
        }

        // Job: sign out. The card and PLAY go, the stand-in forgets the session, nothing is kept.
        [Fact]
        public void SignOutEndsTheSession()
        {
            var a = Stand.NewAccount();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, a.Name, "test1234", remember: true);
                    await Ui.Until(() => SignedIn(f));
                    // Read before sign-out so the server's session table can be checked for this
                    // token afterwards.
                    string token = f.Api.Token;
                    Click(Ui.Field<LinkLabel>(Ui.Field<AccountCard>(Side(f), "_card"), "_signOut"));
                    await Ui.Until(() => !SignedIn(f));
                    // The server drops the session after the window has changed, so this waits for
                    // the removal.
                    await Ui.Until(() => { lock (Stand.Server.Data) return !Stand.Server.Data.Sessions.ContainsKey(token); });
                    Assert.False(Ui.Field<FlatButton>(Ui.Field<HeroPanel>(f, "_hero"), "_start").Visible);
                    Assert.True(Ui.Field<TextBox>(Side(f), "_user").Visible);
                    Assert.False(f.Api.IsSignedIn);
                    Assert.False(new LauncherApi().LoadToken());
                }
            });
        }

        // Job: delete account. The red link opens the portal's page, under ALNOVIO_PORTAL. Under Mono
        // an address is started as a program looked up on PATH, so a script at it is the browser.
        [Fact]
        public void DeleteAccountOpensThePortalsPage()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The file path is the temp directory joined with the very address the launcher is
            // expected to open: the portal root, the language page and the encoded return path.
            string browser = Path.Combine(dir, Stand.Server.PortalUrl.Replace("api/launcher/", "") + "lang/" + LauncherText.CurrentIso + "?r=%2Fdelete-account%3Ffrom%3Dlauncher");
            Directory.CreateDirectory(Path.GetDirectoryName(browser));
            // A shell script that only creates a marker file next to itself, proving it was
            // started.
            File.WriteAllText(browser, "#!/bin/sh\ntouch \"$0.opened\"\n");
            // Marks the script executable and waits, so it can run before the click happens.
            System.Diagnostics.Process.Start("chmod", "+x \"" + browser + "\"").WaitForExit();
            // Puts the directory first on PATH for the rest of the process.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    await Ui.SignIn(f, "tester", "test1234");
                    Click(Ui.Field<LinkLabel>(Ui.Field<AccountCard>(Side(f), "_card"), "_delAcc"));
                    // The marker appears only if the launcher started exactly that address.
                    await Ui.Until(() => File.Exists(browser + ".opened"));
                }
            });
            // Reached only when Ui.Run returns without throwing.
            Directory.Delete(dir, true);
        }

        // Job: change the language. The texts and the ?lang= pages follow,
        // and the next start comes up in the chosen language.
        [Fact]
        public void ChangeTheLanguageAndKeepItForTheNextStart()
        {
            var a = Stand.NewAccount();
            Ui.Run(async () =>
            {
                // The finally puts the language back to English, so later tests see English texts
                // even when an assertion here fails.
                try
                {
                    using (var f = Ui.OpenMain())
                    {
                        await Ui.SignIn(f, a.Name, "test1234");
                        await Ui.Until(() => SignedIn(f));
                        // Opens the battle pass page so its data loads in the first language and a
                        // reload can be seen.
                        Ui.Call(f, "Navigate", "BATTLE PASS");
                        BattlePassPanel bp = Ui.Field<BattlePassPanel>(f, "_bp");
                        await Ui.Until(() => bp.Data != null);
                        // Kept by reference, so a reload shows as a different object.
                        BattlePassData before = bp.Data;

                        ComboBox lang = Ui.Field<ComboBox>(Side(f), "_lang");
                        // Picking the item switches the language at once: the assertions right
                        // after it expect the new texts with no wait.
                        lang.SelectedIndex = lang.Items.IndexOf("Български");
                        Assert.Equal("bg", LauncherText.Current);
                        Assert.Equal("Забравена парола?", Ui.Field<LinkLabel>(Side(f), "_forgot").Text);
                        Assert.Equal("Запомни ме", Ui.Field<CheckBox>(Side(f), "_stay").Text);
                        Assert.Equal("Изход", Ui.Field<LinkLabel>(Ui.Field<AccountCard>(Side(f), "_card"), "_signOut").Text);
                        await Ui.Until(() => bp.Data != before);                       // battlepass.php?lang=bg
                        // The chosen language moves to the top of the list.
                        await Ui.Until(() => (string)lang.Items[0] == "Български");   // moved to the top
                    }
                    // Ui.OpenMain forgets the session, but the language choice is kept, so the new
                    // window starts in it.
                    using (var again = Ui.OpenMain())
                    {
                        ComboBox lang = Ui.Field<ComboBox>(Side(again), "_lang");
                        Assert.Equal("Български", lang.SelectedItem);
                        Assert.Equal("Забравена парола?", Ui.Field<LinkLabel>(Side(again), "_forgot").Text);
                        // Switching back to English also updates the texts at once.
                        lang.SelectedIndex = lang.Items.IndexOf("English");
                        Assert.Equal("en", LauncherText.Current);
                        Assert.Equal("Forgot password?", Ui.Field<LinkLabel>(Side(again), "_forgot").Text);
                    }
                }
                finally { LauncherText.Current = "en"; }
            });
        }
    }
}
