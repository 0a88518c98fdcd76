using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using LauncherServer;
using Xunit;

namespace Update.Tests
{
    // PLAY and the stand-in game (stubs/Engine, built beside the tests, which is the
    // launcher's folder here). The game is ended the way a player ends it: its window is closed.
    public class PlayTests
    {
        // PLAY starts the game for the signed-in account; the hero says it runs until the game's
        // window is closed, then the status clears.
        [Fact]
        public void PlayRunsTheGameUntilItIsClosed()
        {
            Account acc = Stand.NewAccount();
            Main(async f =>
            {
                await Ui.SignIn(f, acc.Name, "test1234");
                Label status = Status(f);
                try
                {
                    ClickPlay(f);
                    Assert.Equal(LauncherText.T("play.running"), status.Text);
                    await Ui.Until(() => Game.Windows(false) == 1 && InGame(acc));
                    Assert.Equal(LauncherText.T("play.running"), status.Text);
                }
                finally { await CloseGames(status); }
                Assert.False(InGame(acc));
            });
        }

        // The game ends with C0000005 (5 on Linux): the start-problem window lists that exit
        // code's catalog entry with its steps, and the game's crash report reaches the portal.
        [Fact]
        public void ACrashCodeShowsItsStepsAndSendsTheReport()
        {
            Account acc = Stand.NewAccount();
            Dictionary<string, object> entry;
            lock (Stand.Server.Data)
                entry = J.A(Stand.Server.Data.StartHelp, "exit").First(e => ((System.Collections.IEnumerable)J.V(e, "codes")).Cast<object>().Contains("00000005"));
            Main(async f =>
            {
                await Ui.SignIn(f, acc.Name, "test1234");
                Label status = Status(f);
                string shown = null;
                try
                {
                    Environment.SetEnvironmentVariable("ALNOVIO_ENGINE_EXIT", "C0000005");
                    try { ClickPlay(f); }
                    finally { Environment.SetEnvironmentVariable("ALNOVIO_ENGINE_EXIT", null); }
                    await Ui.Until(() => Game.Windows(false) == 1);
                    Ui.OnNextDialog(d => { shown = Texts(d); Ui.Field<Button>(d, "_ok").PerformClick(); });
                }
                finally { await CloseGames(status); }
                await Ui.Until(() => shown != null);
                Assert.Contains(J.S(entry, "title"), shown);
                var steps = ((System.Collections.IEnumerable)J.V(entry, "steps")).Cast<object>().Select(Convert.ToString).ToList();
                for (int i = 0; i < steps.Count; i++)
                    Assert.Contains((i + 1) + ". " + steps[i].Split('{')[0], shown);
                await Ui.Until(() => { lock (Stand.Server.Data) return Stand.Server.Data.Crashes.Any(c => c.Contains("Account: " + acc.Name)); });
            });
        }

        // With the stand-in's maxGames (2) games running, one more PLAY is refused with its message
        // and starts nothing.
        [Fact]
        public void PlayBeyondMaxGamesIsRefused()
        {
            Account acc = Stand.NewAccount();
            int max;
            lock (Stand.Server.Data) max = J.I(Stand.Server.Data.Latest, "maxGames");
            Main(async f =>
            {
                await Ui.SignIn(f, acc.Name, "test1234");
                await Ui.Field<GameRunner>(f, "_runner").CheckVersionAsync();
                Label status = Status(f);
                try
                {
                    for (int i = 0; i < max; i++) ClickPlay(f);
                    await Ui.Until(() => Game.Windows(false) == max);
                    ClickPlay(f);
                    Assert.Equal(string.Format(LauncherText.T("start.maxgames"), max), status.Text);
                    await Task.Delay(1500);
                    Assert.Equal(max, Game.Windows(false));
                }
                finally { await CloseGames(status); }
            });
        }

        // A newer launcher version on the server is told on the status line of both windows, with
        // its address.
        [Fact]
        public void ANewerLauncherVersionIsShownOnBothStatusLines()
        {
            Dictionary<string, object> seed;
            lock (Stand.Server.Data)
            {
                seed = Stand.Server.Data.Latest;
                Stand.Server.Data.Latest = new Dictionary<string, object>(seed) { ["version"] = "9.9.9", ["url"] = "https://alnovio.com/download" };
            }
            string text = LauncherText.T("status.newversion", "9.9.9", "https://alnovio.com/download");
            try
            {
                Main(async f => await Ui.Until(() => Status(f).Text == text));
                Ui.Run(async () =>
                {
                    var classic = new MainForm();
                    classic.Show();
                    try { await Ui.Until(() => Ui.Field<string>(classic, "_status") == text); }
                    finally { classic.Close(); }
                });
            }
            finally { lock (Stand.Server.Data) Stand.Server.Data.Latest = seed; }
        }

        // One game per account: while the account is in game elsewhere (game_status.php says
        // online, no game runs here), PLAY is locked with its notice and refused.
        [Fact]
        public void AnAccountInGameElsewhereLocksPlay()
        {
            Account acc = Stand.NewAccount();
            lock (Stand.Server.Data) acc.InGame = true;
            try
            {
                Main(async f =>
                {
                    await Ui.SignIn(f, acc.Name, "test1234");
                    HeroPanel hero = Ui.Field<HeroPanel>(f, "_hero");
                    await Ui.Until(() => Ui.Field<Label>(hero, "_oneGame").Visible, 25000);
                    Assert.False(Ui.Field<Control>(hero, "_start").Enabled);
                    ClickPlay(f);
                    Assert.Equal(LauncherText.T("start.onegame"), Status(f).Text);
                    Assert.Equal(0, Game.Windows(false));
                });
            }
            finally { lock (Stand.Server.Data) acc.InGame = false; }
        }

        // A main window for the body, closed afterwards as the player closes it: closing (not only
        // disposing) stops its polls and the game runner, which under Mono keep ticking otherwise.
        private static void Main(Func<MainFormV3, Task> body)
        {
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    try { await body(f); }
                    finally { f.Close(); }
                }
            });
        }

        private static Label Status(MainFormV3 f) { return Ui.Field<Label>(Ui.Field<HeroPanel>(f, "_hero"), "_status"); }

        // The hero's PLAY button, as the player clicks it.
        private static void ClickPlay(MainFormV3 f) { Ui.Call(Ui.Field<Control>(Ui.Field<HeroPanel>(f, "_hero"), "_start"), "OnClick", EventArgs.Empty); }

        // Closes the game windows (again each second, for a game whose window was not up yet) and
        // waits until the launcher has seen every game end.
        private static async Task CloseGames(Label status)
        {
            for (int i = 0; Game.Windows(true) > 0 || status.Text != ""; i++)
            {
                if (i == 20) throw new TimeoutException("the game did not end");
                await Task.Delay(1000);
            }
        }

        private static bool InGame(Account a) { lock (Stand.Server.Data) return a.InGame; }

        private static string Texts(Control c)
        {
            return c.Text + "\n" + string.Join("\n", c.Controls.Cast<Control>().Select(Texts));
        }
    }

    // The stand-in game's windows on the test display (the game runs under Mono on X11). Closing
    // sends WM_DELETE_WINDOW, what a window manager's close box sends, so the game takes its own
    // exit path (and exit code) rather than being killed.
    internal static class Game
    {
        private const string Title = "Engine (stand-in)";

        [DllImport("libX11")] private static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11")] private static extern int XCloseDisplay(IntPtr d);
        [DllImport("libX11")] private static extern IntPtr XDefaultRootWindow(IntPtr d);
        [DllImport("libX11")] private static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int n);
        [DllImport("libX11")] private static extern int XFetchName(IntPtr d, IntPtr w, out IntPtr name);
        [DllImport("libX11")] private static extern int XFree(IntPtr p);
        [DllImport("libX11")] private static extern IntPtr XInternAtom(IntPtr d, string name, bool onlyIfExists);
        [DllImport("libX11")] private static extern int XSendEvent(IntPtr d, IntPtr w, bool propagate, IntPtr mask, IntPtr[] ev);
        [DllImport("libX11")] private static extern int XFlush(IntPtr d);

        // Counts the open game windows; with close, asks each to close.
        public static int Windows(bool close)
        {
            IntPtr d = XOpenDisplay(null);
            if (d == IntPtr.Zero) return 0;
            try
            {
                IntPtr root, parent, list;
                int n, found = 0;
                if (XQueryTree(d, XDefaultRootWindow(d), out root, out parent, out list, out n) == 0) return 0;
                for (int i = 0; i < n; i++)
                {
                    IntPtr w = Marshal.ReadIntPtr(list, i * IntPtr.Size), name;
                    if (XFetchName(d, w, out name) == 0 || name == IntPtr.Zero) continue;
                    string title = Marshal.PtrToStringAnsi(name);
                    XFree(name);
                    if (title != Title) continue;
                    found++;
                    if (!close) continue;
                    // XClientMessageEvent in XEvent's 24 longs: type ClientMessage (33), serial,
                    // send_event, display, window, message_type, format 32, data.l[0] = the atom.
                    var ev = new IntPtr[24];
                    ev[0] = (IntPtr)33; ev[3] = d; ev[4] = w; ev[5] = XInternAtom(d, "WM_PROTOCOLS", false);
                    ev[6] = (IntPtr)32; ev[7] = XInternAtom(d, "WM_DELETE_WINDOW", false);
                    XSendEvent(d, w, false, IntPtr.Zero, ev);
                }
                if (list != IntPtr.Zero) XFree(list);
                XFlush(d);
                return found;
            }
            finally { XCloseDisplay(d); }
        }
    }
}
