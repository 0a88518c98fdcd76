using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Update.Tests
{
    // The classic window (--classic), driven by mouse clicks at its fixed spots as a player's are.
    public class ClassicTests
    {
        // Spots in the window (client coordinates, inside the rectangles MainForm lays out).
        private static readonly Point Start = new Point(900, 634), SettingLink = new Point(920, 340),
            Music = new Point(346, 256), Save = new Point(500, 444);
        private static Point Resolution(int k) { return new Point(340 + k * 90, 390); }
        private static Point Volume(int v) { return new Point(500 + v * 160 / 100, 256); }

        private static void Click(MainForm f, Point p)
        {
            var e = new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0);
            Ui.Call(f, "OnMouseDown", e);
            Ui.Call(f, "OnMouseUp", e);
        }

        // Shows the classic window as the program does and waits until its start (version check,
        // saved session) is done and the status line says so.
        private static async Task<MainForm> Open()
        {
            var f = new MainForm();
            f.Show();
            await Ui.Until(() => Ui.Field<string>(f, "_status") != "");
            return f;
        }

        // A player signs in with "stay signed in" in the main launcher, which keeps the session.
        private static async Task<LauncherServer.Account> SignedInWithTheMainLauncher()
        {
            var a = Stand.NewAccount();
            using (var m = Ui.OpenMain())
            {
                await Ui.SignIn(m, a.Name, "test1234", true);
                m.Close();
            }
            return a;
        }

        // Settings chosen in the settings frame and saved are what a new window (a restart) reads.
        [Fact]
        public void ASavedSettingSurvivesARestart()
        {
            Ui.Run(async () =>
            {
                bool music;
                int resolution, volume;
                var f = await Open();
                try
                {
                    Click(f, SettingLink);
                    music = !Ui.Field<bool>(f, "_music");
                    resolution = (Ui.Field<int>(f, "_resolution") + 1) % 4;
                    volume = (Ui.Field<int>(f, "_volume") / 5 * 5 + 25) % 100;
                    Click(f, Music);
                    Click(f, Resolution(resolution));
                    Click(f, Volume(volume));
                    Click(f, Save);
                    Assert.False(Ui.Field<bool>(f, "_settingsOpen"));
                }
                finally { f.Close(); }

                var again = await Open();
                try
                {
                    Assert.Equal(music, Ui.Field<bool>(again, "_music"));
                    Assert.Equal(resolution, Ui.Field<int>(again, "_resolution"));
                    Assert.Equal(volume, Ui.Field<int>(again, "_volume"));
                }
                finally { again.Close(); }
            });
        }

        // START on the session the main launcher saved starts the stand-in game for that account.
        [Fact]
        public void StartStartsTheStandInGame()
        {
            Ui.Run(async () =>
            {
                var a = await SignedInWithTheMainLauncher();
                Process game = null;
                var f = await Open();
                try
                {
                    Click(f, Start);
                    var games = Ui.Field<List<Process>>(Ui.Field<GameRunner>(f, "_runner"), "_games");
                    game = games.Single();
                    await Ui.Until(() => { lock (Stand.Server.Data) return a.InGame; });
                    Assert.Equal(LauncherText.T("play.running"), Ui.Field<string>(f, "_status"));
                }
                finally
                {
                    f.Close();
                    try { if (game != null) game.Kill(); } catch { }
                    new LauncherApi().ForgetToken();
                }
            });
        }

        // A saved session the site no longer knows is dropped (file too) with the site's message,
        // and START then asks for the main launcher instead of starting a game.
        [Fact]
        public void AnExpiredSessionIsDroppedAndStartAsksForTheMainLauncher()
        {
            Ui.Run(async () =>
            {
                var a = await SignedInWithTheMainLauncher();
                lock (Stand.Server.Data)
                {
                    foreach (var t in Stand.Server.Data.Sessions.Where(s => s.Value.Account == a.Name).Select(s => s.Key).ToList())
                        Stand.Server.Data.Sessions.Remove(t);
                }
                var f = await Open();
                try
                {
                    Assert.Equal("Please sign in again", Ui.Field<string>(f, "_status"));
                    Assert.False(new LauncherApi().LoadToken());
                    Click(f, Start);
                    Assert.Equal("Sign in with the main launcher first.", Ui.Field<string>(f, "_status"));
                    Assert.Empty(Ui.Field<List<Process>>(Ui.Field<GameRunner>(f, "_runner"), "_games"));
                }
                finally
                {
                    f.Close();
                    new LauncherApi().ForgetToken();
                }
            });
        }

        // Values never saved read as the defaults (music on, 1024x768, 80%), not as 0; the frame's
        // spots do nothing while it is closed; closing it unsaved and opening it again drops the change.
        [Fact]
        public void SettingsFrameDefaultsHiddenSpotsAndUnsavedChanges()
        {
            Ui.Run(async () =>
            {
                CRegistry.CreateKey();
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Webzen\Mu\Config", true))
                    foreach (string name in new[] { "MusicOn", "Resolution", "MusicVolume" }) k.DeleteValue(name, false);
                var f = await Open();
                try
                {
                    Assert.True(Ui.Field<bool>(f, "_music"));
                    Assert.Equal(1, Ui.Field<int>(f, "_resolution"));
                    Assert.Equal(80, Ui.Field<int>(f, "_volume"));

                    Click(f, Music);
                    Assert.True(Ui.Field<bool>(f, "_music"));

                    Click(f, SettingLink);
                    Click(f, Music);
                    Assert.False(Ui.Field<bool>(f, "_music"));
                    Click(f, SettingLink);
                    Click(f, SettingLink);
                    Assert.True(Ui.Field<bool>(f, "_music"));
                }
                finally { f.Close(); }
            });
        }
    }
}
