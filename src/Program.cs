/*
 * Entry point that allows a single running instance: a later launch posts a registered window
 * message for the running one and exits. When InstallLocator.HandOverIfOutside returns true, the
 * process exits too, and its callback releases and disposes the mutex. Otherwise startup sets
 * browser emulation, warns if the folder is not writable, ensures a Screenshots folder and runs
 * one of two main forms, chosen by a --classic flag.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Update
{
    internal static class Program
    {
        /// <summary>
        /// Held for the whole process lifetime so that later launches see createdNew as false.
        /// </summary>
        private static Mutex _single;

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Auto)]
        private static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process, so both
        /// instances agree on these message numbers.
        /// </summary>
        public static readonly int WM_ALNOVIO_SHOW = RegisterWindowMessage("AlnoVioLauncher_Show_v1");
        public static readonly int WM_ALNOVIO_AUTOSTART = RegisterWindowMessage("AlnoVioLauncher_AutoStart_v1");
        public static readonly int WM_ALNOVIO_SHOWDONATE = RegisterWindowMessage("AlnoVioLauncher_ShowDonate_v1");
        /// <summary>
        /// Posting to the broadcast handle reaches every top-level window, so the running instance
        /// gets the message without its window handle being known.
        /// </summary>
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        // Makes the embedded browser control render in IE11 mode.
        private static void UseModernBrowserRendering()
        {
            try
            {
                // The value is keyed by the executable's file name alone, so a renamed executable
                // gets a new entry.
                string exe = Path.GetFileName(Application.ExecutablePath);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                    "Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION"))
                {
                    if (key == null) return;
                    object current = key.GetValue(exe);
                    // The write is skipped when the value is already set.
                    if (current is int && (int)current == 11001) return;
                    key.SetValue(exe, 11001, RegistryValueKind.DWord);
                }
            }
            catch
            {
            }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            bool createdNew;
            // createdNew is false when another process already owns this named mutex.
            _single = new Mutex(true, "AlnoVioLauncher_SingleInstance_v1", out createdNew);
            if (!createdNew)
            {
                bool autostart = false;
                if (args != null)
                {
                    foreach (string arg in args)
                        if (string.Equals(arg, "-autostart", StringComparison.OrdinalIgnoreCase)) autostart = true;
                }
                // An "-autostart" argument, matched case-insensitively, selects the autostart
                // message; otherwise the running instance is asked to show itself.
                PostMessage(HWND_BROADCAST, autostart ? WM_ALNOVIO_AUTOSTART : WM_ALNOVIO_SHOW, IntPtr.Zero, IntPtr.Zero);
                return;
            }

            if (InstallLocator.HandOverIfOutside(args, () =>
            {
                // Frees the mutex name before this process exits through the handover path.
                _single.ReleaseMutex();
                _single.Dispose();
                _single = null;
            }))
            {
                return;
            }

            UseModernBrowserRendering();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            WarnIfFolderIsReadOnly();
            EnsureScreenshotsFolder();

            bool classic = false;
            if (args != null)
            {
                foreach (string arg in args)
                    if (string.Equals(arg, "--classic", StringComparison.OrdinalIgnoreCase)) classic = true;
            }

            if (classic)
            {
                Application.Run(new MainForm());
                return;
            }
            Application.Run(new MainFormV3());
        }

        /// <summary>
        /// Probes write access by creating and deleting a file beside the executable; any failure
        /// shows a warning, and startup continues anyway.
        /// </summary>
        private static void WarnIfFolderIsReadOnly()
        {
            try
            {
                string probe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_alnovio_write_test.tmp");
                File.WriteAllText(probe, "x");
                File.Delete(probe);
            }
            catch
            {
                MessageBox.Show(
                    "AlnoVio is installed in a folder Windows does not let games write to (usually \"Program Files\").\r\n\r\nThe game cannot update itself here. Please move the AlnoVio folder to somewhere like C:\\AlnoVio or your Desktop, or right-click the launcher and choose \"Run as administrator\".",
                    "AlnoVio - wrong install location",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private static void EnsureScreenshotsFolder()
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Screenshots");
                // Failures are ignored, and startup goes on without the folder.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            }
            catch
            {
            }
        }
    }
}
