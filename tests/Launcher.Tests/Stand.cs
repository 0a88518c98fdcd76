using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Update.Tests
{
    // One stand-in server for the whole run; the launcher is pointed at it before LauncherApi's
    // first use. Ui.Run runs a test body on a UI thread with a message loop, as the program does.
    internal static class Stand
    {
        public static readonly LauncherServer.Server Server = Start();

        private static LauncherServer.Server Start()
        {
            // The launcher's requests block pool threads while they wait, as many at once as the
            // windows the tests opened; enough threads from the start keep them from queueing.
            ThreadPool.SetMinThreads(64, 64);
            var s = new LauncherServer.Server(null, 0);
            s.Start();
            Environment.SetEnvironmentVariable("ALNOVIO_API", s.BaseUrl);
            Environment.SetEnvironmentVariable("ALNOVIO_PORTAL", s.PortalUrl);
            // After the runner's summary Mono aborts every thread still running (the stand-in's accept
            // loop, a request in flight) and waits for each; ending here with the runner's code skips that.
            AppDomain.CurrentDomain.ProcessExit += (o, e) => _exit(Environment.ExitCode);
            return s;
        }

        [DllImport("libc")] private static extern void _exit(int status);

        public static LauncherServer.Account Account(string name)
        {
            lock (Server.Data) return Server.Data.Find(name);
        }

        private static int _made;

        // A new player in the stand-in with tester's seeded numbers and characters, so a test that
        // changes an account starts from known values whatever ran before it. Password test1234.
        public static LauncherServer.Account NewAccount()
        {
            lock (Server.Data)
            {
                var t = Server.Data.Find("tester");
                string name = "p" + (++_made) + new Random().Next(10000, 99999);
                var a = new LauncherServer.Account
                {
                    Name = name, Id = LauncherServer.Account.IdFor(name), Password = "test1234", Email = name + "@example.com",
                    Credits = new System.Collections.Generic.Dictionary<string, long>(t.Credits),
                    BpPoints = t.BpPoints, BpEarned = t.BpEarned, VipLevel = t.VipLevel, VipExpire = t.VipExpire,
                    ResetsTotal = t.ResetsTotal,
                };
                foreach (var c in t.Characters)
                    a.Characters.Add(new LauncherServer.Character
                    {
                        Name = c.Name.Substring(4, Math.Min(c.Name.Length - 4, 3)) + name, Class = c.Class, Level = c.Level,
                        MasterLevel = c.MasterLevel, Resets = c.Resets, Points = c.Points, Map = c.Map, PkLevel = c.PkLevel, Zen = c.Zen
                    });
                Server.Data.Accounts.Add(a);
                return a;
            }
        }
    }

    internal static class Ui
    {
        // One UI thread with a message loop for the whole run, as the program has: work a test
        // left in flight (a poll, a load) still finishes there after the test's window is gone.
        private static Control _ui;

        private static Control UiThread()
        {
            if (_ui != null) return _ui;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                Application.ThreadException += (s, e) => Console.WriteLine("UI exception after a test: " + e.Exception.Message);
                _ui = new Control();
                _ui.CreateControl();
                var h = _ui.Handle;
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return _ui;
        }

        public static void Run(Func<Task> body, int timeoutMs = 90000)
        {
            var server = Stand.Server;
            Exception error = null;
            var done = new ManualResetEvent(false);
            UiThread().BeginInvoke(new Action(async () =>
            {
                try { await body(); }
                catch (Exception ex) { error = ex; }
                done.Set();
            }));
            if (!done.WaitOne(timeoutMs)) throw new TimeoutException("UI test did not finish");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        // Waits on the UI thread (the message loop keeps running) until the condition holds.
        public static async Task Until(Func<bool> condition, int timeoutMs = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
                await Task.Delay(50);
            }
        }

        // A fresh main window, as the program starts it, with no saved session from an earlier test.
        public static MainFormV3 OpenMain()
        {
            new LauncherApi().ForgetToken();
            var f = new MainFormV3();
            f.Show();
            return f;
        }

        // Signs in through the sign-in column as a player does, and waits for the answer.
        public static async Task SignIn(MainFormV3 f, string user, string pass, bool remember = false)
        {
            var panel = Field<SignInPanel>(f, "_signIn");
            Field<TextBox>(panel, "_user").Text = user;
            Field<TextBox>(panel, "_pass").Text = pass;
            Field<CheckBox>(panel, "_stay").Checked = remember;
            Call(panel, "Submit");
            await Until(() => Field<AccountCard>(panel, "_card").Visible || Field<Label>(panel, "_error").Text != "");
        }

        // Runs a private method of a launcher control, as its own button would.
        public static object Call(object o, string name, params object[] args)
        {
            var m = o.GetType().GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            return m.Invoke(o, args);
        }

        // Closes the next modal window that opens (a message box, a dialog) after reading it.
        public static void OnNextDialog(Action<Form> handle)
        {
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                foreach (Form open in Application.OpenForms)
                    if (open.Modal) { t.Stop(); t.Dispose(); handle(open); return; }
            };
            t.Start();
        }

        // A private field of a launcher control, for reading what the user sees.
        public static T Field<T>(object o, string name)
        {
            var f = o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            return (T)f.GetValue(o);
        }
    }
}
