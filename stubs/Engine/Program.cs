/*
 * Stand-in for the game client Engine.exe, not the game. The launcher starts it the way it starts
 * the game (from its own folder, working directory the same) with the arguments "-account <name>".
 * It shows a small window with the account and a Close button and stays up until that window is
 * closed; without a display it waits until standard input closes instead. It then exits with the
 * code given in the environment variable ALNOVIO_ENGINE_EXIT: decimal digits (e.g. 1), or hex with
 * or without 0x (e.g. C0000005); unset or unreadable means 0. A nonzero code also leaves a
 * "Client Crash Report" text in CrashDump\ beside this exe, as the game does when it crashes, so
 * the launcher has a report to send. On Linux only the low byte of the code reaches the parent
 * (C0000005 arrives as 5).
 * While it runs it tells the stand-in server that the account is in game:
 * GET <ALNOVIO_API>engine_hook.php?account=<name>&running=1 at start and running=0 at exit. Without
 * ALNOVIO_API no request is made (the real site has no such page).
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace EngineStub
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string account = "";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (string.Equals(args[i], "-account", StringComparison.OrdinalIgnoreCase))
                {
                    account = args[i + 1];
                }
            }
            int code = ExitCode(Environment.GetEnvironmentVariable("ALNOVIO_ENGINE_EXIT"));

            // The start hook runs in the background so a slow server does not hold the window.
            var hook = new Thread(delegate() { Hook(account, 1); }) { IsBackground = true };
            hook.Start();
            if (!RunWindow(account))
            {
                // No display: stay up until standard input is closed.
                try { Console.In.ReadToEnd(); } catch { }
            }
            hook.Join(5000);
            Hook(account, 0);

            if (code != 0)
            {
                WriteCrashReport(account, code);
            }
            return code;
        }

        // Decimal digits, or hex (optional 0x) when the text has a hex letter or the prefix.
        private static int ExitCode(string s)
        {
            s = (s ?? "").Trim();
            if (s == "")
            {
                return 0;
            }
            uint v;
            bool hex = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            if (hex)
            {
                s = s.Substring(2);
            }
            foreach (char c in s)
            {
                if (!char.IsDigit(c))
                {
                    hex = true;
                }
            }
            if (hex ? uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)
                    : uint.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v))
            {
                return unchecked((int)v);
            }
            return 0;
        }

        // Shows the window until it is closed; false when no window can be made.
        private static bool RunWindow(string account)
        {
            Form f;
            try
            {
                Application.EnableVisualStyles();
                f = new Form
                {
                    Text = "Engine (stand-in)",
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    StartPosition = FormStartPosition.CenterScreen,
                    ClientSize = new Size(300, 110)
                };
            }
            catch
            {
                return false;
            }
            var who = new Label
            {
                Bounds = new Rectangle(12, 14, 276, 40),
                Text = "Game stand-in running\r\nAccount: " + (account == "" ? "(none)" : account)
            };
            var close = new Button { Bounds = new Rectangle(200, 68, 88, 30), Text = "Close" };
            close.Click += delegate { f.Close(); };
            f.Controls.Add(who);
            f.Controls.Add(close);
            f.AcceptButton = close;
            Application.Run(f);
            return true;
        }

        private static void Hook(string account, int running)
        {
            string api = Environment.GetEnvironmentVariable("ALNOVIO_API");
            if (string.IsNullOrEmpty(api))
            {
                return;
            }
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(api + "engine_hook.php?account=" + Uri.EscapeDataString(account) + "&running=" + running);
                req.Timeout = 4000;
                using (req.GetResponse()) { }
            }
            catch
            {
            }
        }

        private static void WriteCrashReport(string account, int code)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CrashDump");
                Directory.CreateDirectory(dir);
                string hex = unchecked((uint)code).ToString("X8");
                string text = "Client Crash Report (stand-in)\r\n" +
                              "Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\r\n" +
                              "Account: " + account + "\r\n" +
                              "Exit code: 0x" + hex + "\r\n";
                File.WriteAllText(Path.Combine(dir, "crash_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt"), text, new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }
}
