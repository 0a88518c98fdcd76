using System;
using System.Runtime.ExceptionServices;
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
            var s = new LauncherServer.Server(null, 0);
            s.Start();
            Environment.SetEnvironmentVariable("ALNOVIO_API", s.BaseUrl);
            Environment.SetEnvironmentVariable("ALNOVIO_PORTAL", s.PortalUrl);
            return s;
        }

        public static LauncherServer.Account Account(string name)
        {
            lock (Server.Data) return Server.Data.Find(name);
        }
    }

    internal static class Ui
    {
        public static void Run(Func<Task> body, int timeoutMs = 90000)
        {
            var server = Stand.Server;
            Exception error = null;
            var thread = new Thread(() =>
            {
                var ctx = new ApplicationContext();
                var kick = new System.Windows.Forms.Timer { Interval = 1 };
                kick.Tick += async delegate
                {
                    kick.Stop();
                    try { await body(); }
                    catch (Exception ex) { error = ex; }
                    ctx.ExitThread();
                };
                kick.Start();
                Application.Run(ctx);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(timeoutMs)) throw new TimeoutException("UI test did not finish");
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

        // A private field of a launcher control, for reading what the user sees.
        public static T Field<T>(object o, string name)
        {
            var f = o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            return (T)f.GetValue(o);
        }
    }
}
