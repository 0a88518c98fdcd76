using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Update
{
    // A launcher started outside the game's folder (a downloaded or desktop copy) hands over to
    // the launcher inside the install it last ran from. The install folder is the one that holds
    // Engine.exe beside the launcher; every start from there remembers it (CRegistry
    // "AlnoVioInstallDir").
    internal static class InstallLocator
    {
        public static bool HandOverIfOutside(string[] args, Action releaseMutex)
        {
            try
            {
                string here = Application.StartupPath;
                if (File.Exists(Path.Combine(here, "Engine.exe")))
                {
                    CRegistry.CreateKey();
                    CRegistry.UpdateString("AlnoVioInstallDir", here);
                    return false;
                }
                string dir = CRegistry.GetValueString("AlnoVioInstallDir");
                string exe = string.IsNullOrEmpty(dir) ? "" : Path.Combine(dir, Path.GetFileName(Application.ExecutablePath));
                if (exe == "" || !File.Exists(exe) || !File.Exists(Path.Combine(dir, "Engine.exe"))) return false;
                releaseMutex();
                string line = args == null ? "" : string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));
                Process.Start(new ProcessStartInfo(exe, line) { WorkingDirectory = dir, UseShellExecute = false });
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
