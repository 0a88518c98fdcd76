/*
 * GameHandoff keeps the game pass that a Google sign-in hands out, one per account, so it
 * survives a restart (unlike session.dat, which is bound to the boot). The passes sit in
 * gamepass.dat beside session.dat, sealed with DPAPI for the current Windows user. LoadToken calls
 * Load inside its try and wipes the session on any exception, so no member here ever throws.
 * DiskHwid gives the system volume serial for the launcher-version check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Update
{
    internal static class GameHandoff
    {
        // Fixed extra entropy: the file must open again after a reboot.
        private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("AlnoVio.GamePass");
        private static readonly object _lock = new object();

        // Same folder as LauncherApi's session.dat, created on demand.
        private static string PassFile
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoVio");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return Path.Combine(dir, "gamepass.dat");
            }
        }

        /// <summary>The stored game pass of this account, or null.</summary>
        public static string Load(string account)
        {
            try
            {
                if (string.IsNullOrEmpty(account)) return null;
                foreach (string[] row in Read())
                    if (string.Equals(row[0], account, StringComparison.OrdinalIgnoreCase))
                        return row[1];
            }
            catch { }
            return null;
        }

        /// <summary>The most recently saved game pass on this PC, or null.</summary>
        public static string LoadAny()
        {
            try
            {
                List<string[]> rows = Read();
                return rows.Count > 0 ? rows[rows.Count - 1][1] : null;
            }
            catch { return null; }
        }

        /// <summary>Stores (or replaces) the account's pass; the newest entry goes last.</summary>
        public static void Save(string account, string gamePass)
        {
            try
            {
                if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(gamePass)) return;
                lock (_lock)
                {
                    List<string[]> rows = Read();
                    rows.RemoveAll(r => string.Equals(r[0], account, StringComparison.OrdinalIgnoreCase));
                    rows.Add(new[] { account, gamePass });
                    StringBuilder sb = new StringBuilder();
                    foreach (string[] r in rows) sb.Append(r[0]).Append('\t').Append(r[1]).Append('\n');
                    byte[] sealed1 = ProtectedData.Protect(Encoding.UTF8.GetBytes(sb.ToString()), Entropy, DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(PassFile, sealed1);
                }
            }
            catch { }
        }

        // One "account<TAB>pass" row per line; a missing or unreadable file gives no rows.
        private static List<string[]> Read()
        {
            List<string[]> rows = new List<string[]>();
            try
            {
                string path = PassFile;
                if (!File.Exists(path)) return rows;
                byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                foreach (string line in Encoding.UTF8.GetString(raw).Split('\n'))
                {
                    string[] p = line.Split('\t');
                    if (p.Length == 2 && p[0].Length > 0 && p[1].Length > 0) rows.Add(p);
                }
            }
            catch { }
            return rows;
        }
    }

    /// <summary>Disk-based hardware id, sent as X-Hwid by the launcher-version check.</summary>
    internal static class DiskHwid
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformationW(string root, StringBuilder name, int nameSize,
            out uint serial, out uint maxComponent, out uint flags, StringBuilder fs, int fsSize);

        private static string _cached;

        /// <summary>
        /// The system volume serial as 8 hex digits (e.g. "1A2B3C4D"). Throws where it cannot be
        /// read (no kernel32, as under Mono); the version check then sends no X-Hwid.
        /// </summary>
        public static string Get()
        {
            if (_cached != null) return _cached;
            string id = null;
            try
            {
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                if (string.IsNullOrEmpty(root)) root = "C:\\";
                uint serial, maxComp, flags;
                if (GetVolumeInformationW(root, null, 0, out serial, out maxComp, out flags, null, 0) && serial != 0)
                    id = serial.ToString("X8");
            }
            catch { }
            if (id == null) throw new IOException("The system volume serial cannot be read");
            _cached = id;
            return id;
        }
    }
}
