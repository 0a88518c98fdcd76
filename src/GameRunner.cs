/*
 * The Play flow for one LauncherApi, shared by MainFormV3 and the classic MainForm. The host calls
 * CheckVersionAsync once at start (its MaxGames limits Play), Play on PLAY, SignedOut on sign-out
 * and Dispose when closing, and forwards Status to HeroPanel.SetStatus and Locked to
 * HeroPanel.SetPlayLocked. Play refuses a start beyond MaxGames, without Engine.exe or when the
 * player cancels the preflight window; otherwise it starts Engine.exe from the launcher folder and
 * hands the process to StartProblems.NoteLaunch. While signed in it polls GameStatusAsync (often
 * while the game runs, for Discord; seldom otherwise, for the one-game lockout). When a game ends
 * it shows the exit problems (TakeExitProblems also sends the crash reports), clears the Discord
 * player info, refreshes the state and raises Exited. Every event is raised on the owner's thread.
 *
 * How the account reaches the game: the arguments "-account <name>". That is the contract of the
 * stand-in in stubs/Engine; the real client's way of taking the account is not in this code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update
{
    internal sealed class GameRunner : IDisposable
    {
        private const string GameExe = "Engine.exe";
        private const string GameProcess = "Engine";
        // Game status every tick while a game runs, every third tick otherwise (first tick after
        // a sign-in excepted, so the lockout shows soon).
        private const int PollMs = 10000, IdleEvery = 3;

        private readonly LauncherApi _api;
        private readonly Control _owner;
        private readonly DiscordPresence _discord = new DiscordPresence();
        // games started by this launcher that have not been seen to exit
        private readonly List<Process> _games = new List<Process>();
        private readonly Timer _poll = new Timer();
        private Task _version;
        private bool _locked, _starting, _polling, _disposed;
        private int _idleTicks;
        private string _polledFor;

        /// <summary>Status text and busy flag, for HeroPanel.SetStatus.</summary>
        public event Action<string, bool> Status;
        /// <summary>One-game lockout: the account is in game elsewhere while no Engine runs here.</summary>
        public event Action<bool> Locked;
        /// <summary>A game ended; raised after the state refresh, so api.State is current.</summary>
        public event Action Exited;

        /// <summary>Last version-check answer; until it arrives (or when it fails) MaxGames is 1.</summary>
        public LauncherLatest Latest { get; private set; }

        public GameRunner(LauncherApi api, Control owner)
        {
            _api = api;
            _owner = owner;
            Latest = new LauncherLatest();
            _discord.Start();
            _poll.Interval = PollMs;
            _poll.Tick += delegate { Poll(); };
            _poll.Start();
        }

        /// <summary>True while a game started here is running.</summary>
        public bool Running
        {
            get
            {
                foreach (Process p in _games)
                {
                    if (!HasExited(p)) return true;
                }
                return false;
            }
        }

        /// <summary>Runs CheckLauncherVersionAsync once; later calls return the same task.</summary>
        public Task CheckVersionAsync()
        {
            if (_version == null) _version = CheckVersion();
            return _version;
        }

        private async Task CheckVersion()
        {
            LauncherLatest l = await _api.CheckLauncherVersionAsync();
            if (l != null) Latest = l;
            Version v;
            if (Version.TryParse(Latest.Version, out v) && v > Version.Parse(LauncherApi.AppVersion()))
                RaiseStatus(LauncherText.T("status.newversion", Latest.Version, Latest.Url), false);
        }

        /// <summary>
        /// Starts the game on the UI thread. Returns null when it started, otherwise the text that
        /// says why not (for the host to show, e.g. through HeroPanel.SetStatus).
        /// </summary>
        public string Play()
        {
            if (_disposed) return "";
            if (_starting) return LauncherText.T("play.working");
            if (_locked) return LauncherText.T("start.onegame");
            int max = Latest.MaxGames;
            if (max > 0 && GamesRunning() >= max)
            {
                return max == 1 ? LauncherText.T("start.onegame") : LauncherText.T("start.maxgames", max);
            }
            string exe = Path.Combine(Application.StartupPath, GameExe);
            if (!File.Exists(exe))
            {
                return LauncherText.T("start.noengine");
            }

            _starting = true;
            try
            {
                RaiseStatus(LauncherText.T("play.working"), true);
                List<StartProblem> pf = StartProblems.Preflight();
                // Only OK starts after the preflight window; Cancel, closing it, or a window that
                // could not open (None) stop the start.
                if (pf.Count > 0 && StartProblems.Show(_owner, pf, true, false) != DialogResult.OK)
                {
                    RaiseStatus("", false);
                    return LauncherText.T("start.cancelled");
                }

                var p = new Process();
                p.StartInfo = new ProcessStartInfo(exe)
                {
                    WorkingDirectory = Application.StartupPath,
                    UseShellExecute = false,
                    Arguments = string.IsNullOrEmpty(_api.Account) ? "" : "-account " + Quote(_api.Account)
                };
                p.EnableRaisingEvents = true;
                p.Exited += delegate { OnUi(delegate { GameEnded(p); }); };
                try
                {
                    p.Start();
                }
                catch (Exception ex)
                {
                    StartProblems.Log("could not start " + exe + ": " + ex.Message);
                    RaiseStatus("", false);
                    return LauncherText.T("start.failed", ex.Message);
                }
                StartProblems.NoteLaunch(p);
                _games.Add(p);
                StartProblems.Log("game started, pid " + p.Id);
                RaiseStatus(LauncherText.T("play.running"), false);
                SetLocked(false);
                return null;
            }
            finally
            {
                _starting = false;
            }
        }

        /// <summary>Drops the lockout and the Discord player info; the game itself keeps running.</summary>
        public void SignedOut()
        {
            SetLocked(false);
            _discord.ClearPlayerInfo();
            _polledFor = null;
        }

        // Once per ended game, on the UI thread.
        private async void GameEnded(Process p)
        {
            if (_disposed || !_games.Remove(p)) return;
            bool early;
            List<StartProblem> problems = StartProblems.TakeExitProblems(out early);
            try { StartProblems.Log("game ended, code " + ((uint)p.ExitCode).ToString("X8") + (early ? ", early" : "")); } catch { }
            bool more = Running;
            if (!more) _discord.ClearPlayerInfo();
            RaiseStatus(more ? LauncherText.T("play.running") : "", false);
            Task<bool> refresh = _api.IsSignedIn ? _api.RefreshStateAsync(false) : Task.FromResult(false);
            if (problems.Count > 0) StartProblems.Show(_owner, problems, false, early);
            try { await refresh; } catch { }
            if (!_disposed && Exited != null) Exited();
        }

        private async void Poll()
        {
            // Exited is the normal signal; this catches a game whose event never came.
            foreach (Process p in _games.ToArray())
            {
                if (HasExited(p)) GameEnded(p);
            }
            if (_polling || _disposed || !_api.IsSignedIn) return;
            if (!Running && _polledFor == _api.Account && ++_idleTicks < IdleEvery) return;
            _idleTicks = 0;
            _polledFor = _api.Account;
            _polling = true;
            try
            {
                LauncherApi.GameStatus s = await _api.GameStatusAsync();
                if (s == null || _disposed) return;
                bool running = Running;
                if (running && s.Online) _discord.SetPlayerInfo(s.Server, s.Char, s.Level, s.Reset);
                SetLocked(s.Online && !running && LocalGames() == 0);
            }
            catch { }
            finally { _polling = false; }
        }

        // Engine processes here: by name, or the games this launcher started (under Mono a game
        // runs as a mono process, so its name is not Engine).
        private int GamesRunning()
        {
            int own = 0;
            foreach (Process p in _games)
            {
                if (!HasExited(p)) own++;
            }
            return Math.Max(own, LocalGames());
        }

        private static int LocalGames()
        {
            try
            {
                Process[] all = Process.GetProcessesByName(GameProcess);
                foreach (Process p in all) p.Dispose();
                return all.Length;
            }
            catch
            {
                return 0;
            }
        }

        private static bool HasExited(Process p)
        {
            try { return p.HasExited; } catch { return true; }
        }

        private void SetLocked(bool locked)
        {
            if (locked == _locked) return;
            _locked = locked;
            if (Locked != null) Locked(locked);
        }

        private void RaiseStatus(string text, bool busy)
        {
            if (Status != null) Status(text, busy);
        }

        private void OnUi(Action a)
        {
            try
            {
                if (!_disposed && !_owner.IsDisposed && _owner.IsHandleCreated) _owner.BeginInvoke(a);
            }
            catch
            {
            }
        }

        private static string Quote(string s)
        {
            return s.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? s : "\"" + s.Replace("\"", "\\\"") + "\"";
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _poll.Stop();
            _poll.Dispose();
            _discord.Dispose();
        }
    }
}
