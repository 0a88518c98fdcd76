/*
 * Finds out why the game would not start or ended early, turns each finding into a StartProblem
 * built from a JSON help catalog, and sends diagnostic and crash reports in the background.
 * NoteLaunch must run first: it records the game process and launch time, and TakeExitProblems
 * then reads them once the process has exited. Preflight checks the machine before a start, and
 * Show presents either list in one modal window at a time. Catalog, process listing and the shared
 * path filters feed every problem builder. Each problem gets an IsFixed recheck and, where a
 * program blocks the game, a close action that runs through CloseNow.
 */
namespace Update
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// One finding shown by StartProblemForm: title, text, numbered steps and links from the
    /// catalog, an optional IsFixed recheck and, for a blocking program, either overlay steps or a
    /// close action whose CloseTargets lists the processes at click time.
    /// </summary>
    internal sealed class StartProblem
    {
        public string Id = "", Title = "", Text = "";
        public readonly List<string> Steps = new List<string>();
        // label, url
        public readonly List<KeyValuePair<string, string>> Links = new List<KeyValuePair<string, string>>();
        public bool Support;
        // null = no recheck
        public Func<bool> IsFixed;
        public string OverlayName = "";
        public readonly List<string> OverlaySteps = new List<string>();
        public string ClosePath = "", CloseName = "";
        // null = no close action
        public Func<List<StartProblems.ProcInfo>> CloseTargets;
    }

    internal static class StartProblems
    {
        /// <summary>
        /// Both endpoints sit under the portal address (env var ALNOVIO_PORTAL, default the live
        /// portal); the catalog query string adds a time bucket (see Catalog), and the diagnostic
        /// endpoint receives form posts from Report.
        /// </summary>
        internal static readonly string Portal = Environment.GetEnvironmentVariable("ALNOVIO_PORTAL") ?? "https://game-portal.example/api/launcher/";
        private static readonly string CatalogUrl = Portal + "start_help.json";
        private static readonly string DiagUrl = Portal + "guard_diag.php";

        private static Process s_game;
        /// <summary>
        /// Set by NoteLaunch; it is the reference point for crash dump age, problem file age and
        /// run time.
        /// </summary>
        private static DateTime s_launchUtc = DateTime.MinValue;
        /// <summary>
        /// Starts true so TakeExitProblems returns nothing until NoteLaunch arms it, and is set
        /// true again before the exit is examined, so one game exit is reported only once.
        /// </summary>
        private static bool s_handled = true;
        /// <summary>
        /// Guards Show against opening a second problem window while one is still open.
        /// </summary>
        private static bool s_showing;
        /// <summary>
        /// Cached catalog, kept with s_catAt for 30 minutes; it is replaced by an empty dictionary
        /// rather than null when nothing loads.
        /// </summary>
        private static Dictionary<string, object> s_cat;
        private static DateTime s_catAt = DateTime.MinValue;
        /// <summary>
        /// 0 or 1 through Interlocked, so only one crash report upload runs at a time.
        /// </summary>
        private static int s_sending;
        /// <summary>
        /// Null until GpuName has run once; an empty string is cached too, so the registry is read
        /// only once per process.
        /// </summary>
        private static string s_gpu;

        static StartProblems()
        {
            // Adds TLS 1.2 to the enabled protocols without removing the ones already set; a
            // failure is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        private static string ProblemFile
        {
            // The problem file sits in the Logs folder under the launcher directory and is read by
            // ReadProblemFile as key=value lines.
            get { return Path.Combine(Application.StartupPath, @"Logs\start_problem.txt"); }
        }

        public static void NoteLaunch(Process p)
        {
            // Removes any problem file left over from an earlier start, so an old report can't be
            // taken for this launch.
            try { if (File.Exists(ProblemFile)) File.Delete(ProblemFile); } catch { }
            s_game = p;
            s_launchUtc = DateTime.UtcNow;
            s_handled = false;
        }

        /// <summary>
        /// Returns an empty list while the game is still running or nothing was launched, and
        /// otherwise runs only once per launch. A fresh problem file takes priority and ends the
        /// method; without one, a nonzero exit code yields a problem only if the run was short or a
        /// new crash dump exists. early is set for the caller even when the list is empty.
        /// </summary>
        public static List<StartProblem> TakeExitProblems(out bool early)
        {
            early = false;
            var list = new List<StartProblem>();
            if (s_handled || s_game == null)
            {
                return list;
            }

            bool exited;
            try
            {
                // HasExited can throw if the Process object can't be queried; that case counts as
                // exited, so the check doesn't keep failing on later calls.
                exited = s_game.HasExited;
            }
            catch
            {
                exited = true;
            }
            if (!exited)
            {
                return list;
            }
            s_handled = true;

            // The upload runs on a background task, so it doesn't delay building the problem list.
            SendCrashReports();

            uint code = 0;
            try
            {
                // The signed exit code is cast to uint so it can be printed as eight hex digits;
                // for example -1 becomes FFFFFFFF, which is the form the catalog's exit codes are
                // compared against.
                code = (uint)s_game.ExitCode;
            }
            catch
            {
            }
            // The fallback run time is measured up to now; ExitTime, when readable, replaces it
            // with the actual exit moment converted to UTC.
            TimeSpan ran = DateTime.UtcNow - s_launchUtc;
            try
            {
                ran = s_game.ExitTime.ToUniversalTime() - s_launchUtc;
            }
            catch
            {
            }
            // Under three minutes counts as an early exit; for example a game that ran 150 s gives
            // 2.5 minutes, so early is true.
            early = ran.TotalMinutes < 3;

            Dictionary<string, object> cat = Catalog();
            Dictionary<string, string> flag = ReadProblemFile();
            if (flag != null)
            {
                int fc;
                // A missing or non-numeric code leaves fc at 0, which then matches only a catalog
                // guard entry that lists code 0, or else falls back to g-other.
                int.TryParse(Get(flag, "code"), out fc);
                StartProblem p = FromGuard(cat, fc, Get(flag, "path"), Get(flag, "owner"), Get(flag, "pid"));
                if (p != null)
                {
                    list.Add(p);
                }
                // Only reports written by the game itself send the 904 diagnostic, which includes
                // the runtime check result.
                if (Get(flag, "source") == "game")
                {
                    Report(904, "protection did not start, code " + fc,
                        "error " + Get(flag, "error") + " | vc x86 " + (VcRedistOk() ? "present" : "MISSING"));
                }
                return list;
            }

            string hex = code.ToString("X8");
            bool dump = NewCrashDump();
            // An exit code of 0 never yields a problem; a nonzero code needs either the
            // three-minute rule or a crash dump written since launch.
            if (code != 0 && (early || dump))
            {
                StartProblem p = FromExit(cat, hex, dump);
                if (p != null)
                {
                    list.Add(p);
                    // The 901 report is sent only when the catalog produced a problem for this
                    // exit.
                    Report(901, "game ended 0x" + hex, "ran " + ((int)ran.TotalSeconds) + " s" + (dump ? " | crash dump" : "") + " | gpu: " + GpuName());
                }
            }
            return list;
        }

        /// <summary>
        /// Checks the machine before a start: first the runtime DLLs, then each catalog preflight
        /// rule against the running processes. A rule yields at most one problem, tied to the first
        /// process it matches. Each problem can recheck itself through IsFixed, and preflight
        /// problems also get a close action for the matching processes.
        /// </summary>
        public static List<StartProblem> Preflight()
        {
            var list = new List<StartProblem>();
            Dictionary<string, object> cat = Catalog();

            if (!VcRedistOk())
            {
                // The vcredist entry has no path or owner, so only the GPU and runtime link
                // placeholders carry values.
                StartProblem p = Build(Dict(cat, "vcredist"), Vars("", ""));
                if (p != null)
                {
                    // The id is fixed here so the entry's own id in the catalog doesn't matter for
                    // this check.
                    p.Id = "pf-vcredist";
                    p.IsFixed = delegate { return VcRedistOk(); };
                    list.Add(p);
                    Report(902, "Visual C++ x86 runtime missing", "");
                }
            }

            List<ProcInfo> procs = Processes();
            foreach (Dictionary<string, object> r in Items(cat, "preflight"))
            {
                // Strings lowercases the catalog values, which Matches needs because it compares
                // against the lowercased process path.
                List<string> names = Strings(r, "names");
                List<string> parts = Strings(r, "pathContains");
                ProcInfo found = null;
                foreach (ProcInfo pr in procs)
                {
                    if (Matches(pr, names, parts))
                    {
                        found = pr;
                        break;
                    }
                }
                if (found == null)
                {
                    continue;
                }

                StartProblem p = Build(r, Vars(found.Path, ""));
                if (p == null)
                {
                    continue;
                }
                // The closure keeps names and parts and lists the processes again on every call,
                // so the problem counts as fixed only once no matching process is left.
                p.IsFixed = delegate
                {
                    foreach (ProcInfo pr in Processes())
                    {
                        if (Matches(pr, names, parts))
                        {
                            return false;
                        }
                    }
                    return true;
                };
                // The finder delegate is evaluated again each time CloseTargets runs, so the close
                // action sees processes that started after this check.
                AttachClose(cat, p, found.Path, delegate
                {
                    var t = new List<ProcInfo>();
                    foreach (ProcInfo pr in Processes())
                    {
                        if (Matches(pr, names, parts))
                        {
                            t.Add(pr);
                        }
                    }
                    return t;
                });
                list.Add(p);
                Report(903, "before start: " + Str(r, "id"), Path.GetFileName(found.Path));
            }
            return list;
        }

        /// <summary>
        /// Only one upload may run: the exchange returns 1 when a run is already active, and the
        /// finally block resets the flag even after an error. The newest text reports go first, at
        /// most five per run, and the first failed post stops the loop so the rest stay for a later
        /// run.
        /// </summary>
        public static void SendCrashReports()
        {
            if (Interlocked.Exchange(ref s_sending, 1) == 1)
            {
                return;
            }
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    var dir = new DirectoryInfo(Path.Combine(Application.StartupPath, "CrashDump"));
                    if (!dir.Exists)
                    {
                        return;
                    }

                    string ver = typeof(StartProblems).Assembly.GetName().Version.ToString();
                    // Sorted newest first by comparing b to a, so the five-report limit keeps the
                    // most recent crashes.
                    var txt = new List<FileInfo>(dir.GetFiles("*.txt"));
                    txt.Sort(delegate(FileInfo a, FileInfo b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
                    int sent = 0;
                    foreach (FileInfo fi in txt)
                    {
                        if (sent >= 5)
                        {
                            break;
                        }
                        // Reports older than 14 days are skipped but left in place.
                        if ((DateTime.UtcNow - fi.LastWriteTimeUtc).TotalDays > 14)
                        {
                            continue;
                        }
                        if (fi.Name.IndexOf("TextureLoadError", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            continue;
                        }

                        string head;
                        try
                        {
                            byte[] bytes = File.ReadAllBytes(fi.FullName);
                            // At most the first 30000 bytes are decoded and sent, so a large
                            // report is cut short rather than posted whole.
                            head = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 30000));
                        }
                        catch
                        {
                            continue;
                        }
                        // Files without this marker are not treated as client crash reports and
                        // are never renamed, so they are checked again on every run.
                        if (head.IndexOf("Client Crash Report", StringComparison.Ordinal) < 0)
                        {
                            continue;
                        }

                        // The first line of the post carries launcher version, file name, GPU and,
                        // when it applies, the recent update note; the report text follows.
                        string meta = "PC crash report | launcher " + ver + " | file " + fi.Name + " | gpu " + GpuName() + UpdateNote(fi.LastWriteTimeUtc) + "\n";
                        if (!PostText(Portal + "client_crash.php", meta + head))
                        {
                            break;
                        }
                        // Renaming to .sent keeps a sent report from matching *.txt on the next
                        // run; if the rename fails the file may be sent again.
                        try { File.Move(fi.FullName, fi.FullName + ".sent"); } catch { }
                        sent++;
                    }

                    var dmp = new List<FileInfo>(dir.GetFiles("*.dmp"));
                    dmp.Sort(delegate(FileInfo a, FileInfo b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
                    // Keeps the three newest dump files, by write time, and deletes all others.
                    for (int i = 3; i < dmp.Count; i++)
                    {
                        try { dmp[i].Delete(); } catch { }
                    }
                    foreach (FileInfo fi in dir.GetFiles("*.sent"))
                    {
                        // Sent reports are kept for 30 days after their last write, then deleted.
                        if ((DateTime.UtcNow - fi.LastWriteTimeUtc).TotalDays > 30)
                        {
                            try { fi.Delete(); } catch { }
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    Interlocked.Exchange(ref s_sending, 0);
                }
            });
        }

        /// <summary>
        /// Gives a note only when the update described by the AlnoVioLastUpdate registry value
        /// finished at most 60 minutes before the crash report was written. The value must be three
        /// pipe-separated integers: Unix seconds, file count and byte count. For example, a report
        /// written 25 minutes after that time, with 12 files and 5242880 bytes, gives " | updated
        /// 25 min before: 12 files, 5.0 MB". Any parse failure, later update or exception gives an
        /// empty string.
        /// </summary>
        private static string UpdateNote(DateTime reportUtc)
        {
            try
            {
                string[] f = (CRegistry.GetValueString("AlnoVioLastUpdate") ?? "").Split('|');
                long when, count, bytes;
                if (f.Length < 3 || !long.TryParse(f[0], out when) || !long.TryParse(f[1], out count) || !long.TryParse(f[2], out bytes))
                {
                    return "";
                }
                // A negative gap means the update came after the report, which is rejected along
                // with gaps over an hour.
                double before = (reportUtc - DateTimeOffset.FromUnixTimeSeconds(when).UtcDateTime).TotalMinutes;
                if (before < 0 || before > 60)
                {
                    return "";
                }
                return string.Format(CultureInfo.InvariantCulture, " | updated {0:0} min before: {1} files, {2:0.0} MB",
                    before, count, bytes / 1048576.0);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Sends the text as a UTF-8 plain body with a 10 second timeout and returns true only for
        /// HTTP 200; any other status that throws, and any network error, gives false.
        /// </summary>
        private static bool PostText(string url, string text)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "text/plain; charset=utf-8";
                req.Timeout = 10000;
                byte[] b = Encoding.UTF8.GetBytes(text);
                using (Stream s = req.GetRequestStream()) { s.Write(b, 0, b.Length); }
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    return resp.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns DialogResult.None without showing anything when the list is empty or another
        /// problem window is already open. The flag is cleared in finally, so an exception in the
        /// form does not block later windows.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, List<StartProblem> problems, bool preStart, bool early)
        {
            if (s_showing || problems == null || problems.Count == 0)
            {
                return DialogResult.None;
            }
            s_showing = true;
            try
            {
                using (var f = new StartProblemForm(problems, preStart, early, Str(Catalog(), "supportUrl")))
                {
                    return f.ShowDialog(owner);
                }
            }
            finally
            {
                s_showing = false;
            }
        }

        /// <summary>
        /// The catalog's support page (the SUPPORT nav), or "" when the catalog has none.
        /// </summary>
        internal static string SupportUrl()
        {
            return Str(Catalog(), "supportUrl");
        }

        // catalog

        private static Dictionary<string, object> Catalog()
        {
            // A cached catalog is reused for 30 minutes. After that it is downloaded again, and if
            // the download fails or has no guard section, the copy embedded in the assembly is
            // used instead. An empty result is also cached, so failed loads are retried at most
            // every 30 minutes.
            if (s_cat != null && (DateTime.UtcNow - s_catAt).TotalMinutes < 30)
            {
                return s_cat;
            }
            Dictionary<string, object> d = null;
            try
            {
                // The query value is the tick count divided by 6,000,000,000, which is ten minutes
                // of ticks, so the URL changes every ten minutes and a cached response can't be
                // older than that.
                var req = (HttpWebRequest)WebRequest.Create(CatalogUrl + "?t=" + (DateTime.UtcNow.Ticks / (10000000L * 60 * 10)));
                // Both connect and read are limited to 4 seconds because this runs on the caller's
                // thread, which may be the window thread.
                req.Timeout = 4000;
                req.ReadWriteTimeout = 4000;
                using (WebResponse resp = req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    d = Parse(sr.ReadToEnd());
                }
            }
            catch
            {
            }
            // Having a guard section is the sign of a usable catalog; a download that parses but
            // lacks it is replaced by the embedded copy.
            if (d == null || !d.ContainsKey("guard"))
            {
                try
                {
                    using (Stream rs = typeof(StartProblems).Assembly.GetManifestResourceStream("start_help.json"))
                    using (var sr = new StreamReader(rs, Encoding.UTF8))
                    {
                        d = Parse(sr.ReadToEnd());
                    }
                }
                catch
                {
                }
            }
            s_cat = d ?? new Dictionary<string, object>();
            s_catAt = DateTime.UtcNow;
            return s_cat;
        }

        /// <summary>
        /// Returns null for empty text or any parse error, so callers can try the next source; the
        /// 4 MB limit raises the serializer's default maximum length.
        /// </summary>
        private static Dictionary<string, object> Parse(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                ser.MaxJsonLength = 4 * 1024 * 1024;
                return ser.Deserialize<Dictionary<string, object>>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Missing keys, null values and a null dictionary all give an empty string, so callers can
        /// compare with "" without null checks.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null)
            {
                return "";
            }
            return Convert.ToString(v);
        }

        /// <summary>
        /// Returns null when the key is missing or the value isn't a JSON object; Str and Arr
        /// accept that null.
        /// </summary>
        private static Dictionary<string, object> Dict(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v))
            {
                return null;
            }
            return v as Dictionary<string, object>;
        }

        /// <summary>
        /// Yields nothing for a missing key, a null value or a non-array; a string is excluded on
        /// purpose even though it enumerates as characters.
        /// </summary>
        private static IEnumerable<object> Arr(Dictionary<string, object> d, string k)
        {
            object v;
            if (d != null && d.TryGetValue(k, out v))
            {
                if (v == null)
                {
                    yield break;
                }
                var en = v as IEnumerable;
                if (en != null && !(v is string))
                {
                    foreach (object o in en)
                    {
                        yield return o;
                    }
                }
            }
        }

        /// <summary>
        /// Skips array elements that are not JSON objects, so a malformed entry is ignored rather
        /// than failing the whole list.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> d, string k)
        {
            foreach (object o in Arr(d, k))
            {
                Dictionary<string, object> it = o as Dictionary<string, object>;
                if (it != null)
                {
                    yield return it;
                }
            }
        }

        /// <summary>
        /// Null elements are dropped and the rest lowercased, so all comparisons against these
        /// lists must use lowercased input.
        /// </summary>
        private static List<string> Strings(Dictionary<string, object> d, string k)
        {
            var list = new List<string>();
            foreach (object o in Arr(d, k))
            {
                if (o != null)
                {
                    list.Add(Convert.ToString(o).ToLowerInvariant());
                }
            }
            return list;
        }

        // placeholders -> {name} {path} {folder} {owner} {gpu} {gpuurl} {vcredist}
        private static Dictionary<string, string> Vars(string path, string owner)
        {
            // The GPU link is chosen by testing the lowercased adapter name against the vendor
            // keys of gpuLinks in order, falling back to the first key when none matches. folder
            // is set only for a path with a backslash, and name is the file name of such a path or
            // the path itself otherwise. An empty GPU name shows a generic phrase in its place.
            Dictionary<string, object> cat = Catalog();
            string gpu = GpuName();
            string g = gpu.ToLowerInvariant();
            var links = Dict(cat, "gpuLinks");
            string gu = g.Contains("nvidia") ? Str(links, "nvidia")
                      : (g.Contains("amd") || g.Contains("radeon")) ? Str(links, "amd")
                      : g.Contains("intel") ? Str(links, "intel")
                      : Str(links, "nvidia");

            string folder = "";
            try
            {
                // A null path throws here and leaves folder empty; the next try block then sets
                // name to null as well.
                if (path.IndexOf('\\') >= 0)
                {
                    folder = Path.GetDirectoryName(path);
                }
            }
            catch
            {
            }
            string name = "";
            try
            {
                name = path.IndexOf('\\') >= 0 ? Path.GetFileName(path) : path;
            }
            catch
            {
                name = path;
            }

            var v = new Dictionary<string, string>();
            v["{name}"] = name;
            v["{path}"] = path;
            v["{folder}"] = folder;
            v["{owner}"] = owner;
            v["{gpu}"] = gpu == "" ? "your graphics card" : gpu;
            v["{gpuurl}"] = gu;
            v["{vcredist}"] = Str(cat, "vcRedistUrl");
            return v;
        }

        /// <summary>
        /// Replaces every placeholder key with its value throughout the text, one key after another
        /// in the dictionary's order.
        /// </summary>
        private static string Fill(string s, Dictionary<string, string> v)
        {
            foreach (KeyValuePair<string, string> kv in v)
            {
                s = s.Replace(kv.Key, kv.Value);
            }
            return s;
        }

        /// <summary>
        /// Returns null for a missing catalog entry, which every caller treats as no problem to
        /// show. Title, text, steps and link labels and URLs all have placeholders filled; links
        /// that are not objects are skipped.
        /// </summary>
        private static StartProblem Build(Dictionary<string, object> e, Dictionary<string, string> v)
        {
            if (e == null)
            {
                return null;
            }
            var p = new StartProblem();
            p.Id = Str(e, "id");
            p.Title = Fill(Str(e, "title"), v);
            p.Text = Fill(Str(e, "text"), v);
            foreach (object o in Arr(e, "steps"))
            {
                p.Steps.Add(Fill(Convert.ToString(o), v));
            }
            foreach (object o in Arr(e, "links"))
            {
                Dictionary<string, object> l = o as Dictionary<string, object>;
                if (l != null)
                {
                    p.Links.Add(new KeyValuePair<string, string>(Fill(Str(l, "label"), v), Fill(Str(l, "url"), v)));
                }
            }
            object sp;
            // Support is set only by a JSON boolean true; a string "true" or a number leaves it
            // false.
            p.Support = e.TryGetValue("support", out sp) && sp is bool && (bool)sp;
            return p;
        }

        /// <summary>
        /// Picks the first guard entry whose codes include the reported code, whose pathContains
        /// list, if it has one, hits the lowercased path, and which doesn't need a path it lacks.
        /// If none fits, the g-other entry is used. The entry's check value then decides which
        /// recheck and close action are attached. For example, with code 3 and path C:\Tools\x.exe,
        /// an entry listing "3" and pathContains "tools" is chosen; with no match the result comes
        /// from g-other.
        /// </summary>
        private static StartProblem FromGuard(Dictionary<string, object> cat, int code, string path, string owner, string pidText)
        {
            var items = new List<Dictionary<string, object>>(Items(cat, "guard"));
            string lower = (path ?? "").ToLowerInvariant();

            Dictionary<string, object> chosen = null;
            foreach (Dictionary<string, object> g in items)
            {
                bool codeOk = false;
                foreach (object c in Arr(g, "codes"))
                {
                    int n;
                    // Codes are compared as integers after parsing, so both "3" and 3 in the JSON
                    // match code 3.
                    if (int.TryParse(Convert.ToString(c), out n) && n == code)
                    {
                        codeOk = true;
                    }
                }
                if (!codeOk)
                {
                    continue;
                }
                List<string> parts = Strings(g, "pathContains");
                if (parts.Count > 0)
                {
                    bool hit = false;
                    foreach (string p in parts)
                    {
                        if (lower.Contains(p))
                        {
                            hit = true;
                        }
                    }
                    if (!hit)
                    {
                        continue;
                    }
                }
                // A process-closed entry needs a path to watch, so it is passed over when the
                // problem file gave none.
                if (Str(g, "check") == "process-closed" && path == "")
                {
                    continue;
                }
                chosen = g;
                break;
            }
            if (chosen == null)
            {
                // Without a break, the last entry with id g-other wins if there are several.
                foreach (Dictionary<string, object> g in items)
                {
                    if (Str(g, "id") == "g-other")
                    {
                        chosen = g;
                    }
                }
            }

            StartProblem p2 = Build(chosen, Vars(path ?? "", owner ?? ""));
            if (p2 == null)
            {
                return null;
            }

            string check = Str(chosen, "check");
            if (check == "folder-closed")
            {
                string folder = "";
                try
                {
                    if (path.IndexOf('\\') >= 0)
                    {
                        folder = Path.GetDirectoryName(path);
                    }
                }
                catch
                {
                }
                string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // A recheck is attached only for a folder outside Windows and outside the
                // launcher's own folder that has a process running from it right now; otherwise
                // IsFixed stays unset.
                if (folder != "" && !folder.StartsWith(win, StringComparison.OrdinalIgnoreCase)
                    && !folder.Equals(Application.StartupPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                    && FolderRuns(folder))
                {
                    p2.IsFixed = delegate { return !FolderRuns(folder); };
                }
                // The trailing backslash keeps the prefix match inside the folder, so C:\Tools\
                // does not also match C:\Tools2\.
                string prefix = folder.TrimEnd('\\') + "\\";
                // With no folder there is no finder; AttachClose can then still attach overlay
                // steps but no close action.
                AttachClose(cat, p2, path, folder == "" ? null : (Func<List<ProcInfo>>)(delegate
                {
                    var t = new List<ProcInfo>();
                    foreach (ProcInfo pr in Processes())
                    {
                        if (pr.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            t.Add(pr);
                        }
                    }
                    return t;
                }));
            }
            else if (check == "process-closed" && path != "")
            {
                int pid;
                // A non-numeric pid leaves 0, and then only the path comparison counts in the
                // recheck below.
                int.TryParse(pidText, out pid);
                p2.IsFixed = delegate
                {
                    foreach (ProcInfo pr in Processes())
                    {
                        if ((pid > 0 && pr.Pid == pid) || pr.Path.Equals(path, StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }
                    return true;
                };
                AttachClose(cat, p2, path, delegate
                {
                    var t = new List<ProcInfo>();
                    foreach (ProcInfo pr in Processes())
                    {
                        if (pr.Path.Equals(path, StringComparison.OrdinalIgnoreCase))
                        {
                            t.Add(pr);
                        }
                    }
                    return t;
                });
            }
            else if (check == "vcredist")
            {
                if (!VcRedistOk())
                {
                    p2.IsFixed = delegate { return VcRedistOk(); };
                }
            }
            else if (check == "server-online")
            {
                int port;
                if (!int.TryParse(Str(cat, "guardPort"), out port)) port = 55999;
                string ip = GameServerIp();
                if (ip != "")
                {
                    // The recheck counts as fixed once a TCP connection to the game server address
                    // and port succeeds; with no address read, no recheck is attached.
                    p2.IsFixed = delegate { return TcpOk(ip, port); };
                }
            }
            return p2;
        }

        /// <summary>
        /// Looks for the first exit entry listing this hex code, compared without regard to case.
        /// If none lists it and a new crash dump exists, the x-crash entry is used; with neither,
        /// no problem is returned. The crash entry is always found in that case because the loop
        /// only ends early on a match.
        /// </summary>
        private static StartProblem FromExit(Dictionary<string, object> cat, string hex, bool newDump)
        {
            Dictionary<string, object> chosen = null;
            Dictionary<string, object> crash = null;
            foreach (Dictionary<string, object> g in Items(cat, "exit"))
            {
                if (Str(g, "id") == "x-crash")
                {
                    crash = g;
                }
                foreach (object c in Arr(g, "codes"))
                {
                    if (string.Equals(Convert.ToString(c), hex, StringComparison.OrdinalIgnoreCase))
                    {
                        chosen = g;
                    }
                }
                if (chosen != null)
                {
                    break;
                }
            }
            if (chosen == null && newDump)
            {
                chosen = crash;
            }
            if (chosen == null)
            {
                return null;
            }

            StartProblem p = Build(chosen, Vars("", ""));
            if (p != null && Str(chosen, "check") == "vcredist" && !VcRedistOk())
            {
                p.IsFixed = delegate { return VcRedistOk(); };
            }
            return p;
        }

        /// <summary>
        /// Reads the problem file only when it was written no earlier than five seconds before
        /// launch, which allows for small clock and timestamp differences. Each line splits at its
        /// first equals sign; a line with no key before the sign is ignored. Keys are
        /// case-insensitive, and the file is deleted after a successful read, so it is used once.
        /// </summary>
        private static Dictionary<string, string> ReadProblemFile()
        {
            try
            {
                var fi = new FileInfo(ProblemFile);
                if (!fi.Exists || fi.LastWriteTimeUtc < s_launchUtc.AddSeconds(-5))
                {
                    return null;
                }
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in File.ReadAllLines(fi.FullName, Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    if (i > 0)
                    {
                        d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                    }
                }
                try { fi.Delete(); } catch { }
                return d;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Missing keys give an empty string, which int.TryParse and the string checks in
        /// TakeExitProblems handle.
        /// </summary>
        private static string Get(Dictionary<string, string> d, string k)
        {
            string v;
            return d.TryGetValue(k, out v) ? v : "";
        }

        /// <summary>
        /// Any dump file written at or after the launch time counts as new; a missing folder or an
        /// error counts as none.
        /// </summary>
        private static bool NewCrashDump()
        {
            try
            {
                var dir = new DirectoryInfo(Path.Combine(Application.StartupPath, "CrashDump"));
                if (!dir.Exists)
                {
                    return false;
                }
                foreach (FileInfo fi in dir.GetFiles("*.dmp"))
                {
                    if (fi.LastWriteTimeUtc >= s_launchUtc)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Both runtime DLLs must be present in the same folder, either the 32-bit system folder or
        /// the launcher folder. On a 64-bit Windows the 32-bit system folder is SysWOW64. An
        /// exception counts as present, so an unreadable check never reports the runtime as
        /// missing.
        /// </summary>
        public static bool VcRedistOk()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32");
                foreach (string d in new string[] { dir, Application.StartupPath })
                {
                    if (File.Exists(Path.Combine(d, "vcruntime140.dll")) && File.Exists(Path.Combine(d, "msvcp140.dll")))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Walks the four-character subkeys of the registry class key and reads DriverDesc. The
        /// first adapter whose name contains one of the dedicated vendor words wins at once.
        /// Otherwise the first non-empty name that contains neither basic nor remote is kept.
        /// </summary>
        private static string GpuName()
        {
            if (s_gpu != null)
            {
                return s_gpu;
            }
            string found = "";
            try
            {
                const string key = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
                using (Microsoft.Win32.RegistryKey root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
                {
                    if (root != null)
                    {
                        foreach (string sub in root.GetSubKeyNames())
                        {
                            if (sub.Length != 4)
                            {
                                continue;
                            }
                            using (Microsoft.Win32.RegistryKey k = root.OpenSubKey(sub))
                            {
                                string desc = k == null ? "" : Convert.ToString(k.GetValue("DriverDesc") ?? "");
                                string l = desc.ToLowerInvariant();
                                if (l.Contains("nvidia") || l.Contains("radeon") || l.Contains("amd"))
                                {
                                    found = desc;
                                    break;
                                }
                                // found is set only while it is still empty, so later generic
                                // adapters don't replace an earlier one.
                                if (found == "" && desc != "" && !l.Contains("basic") && !l.Contains("remote"))
                                {
                                    found = desc;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            s_gpu = found;
            return found;
        }

        /// <summary>
        /// Reads up to 32 bytes from the AlnoVio ConnectIP file, XORs each with 0x20 and stops at
        /// the first byte that becomes zero. Any read error gives an empty string, which keeps the
        /// server-online recheck from being attached.
        /// </summary>
        private static string GameServerIp()
        {
            try
            {
                byte[] raw = File.ReadAllBytes(Path.Combine(Application.StartupPath, @"Data\AlnoVio\ConnectIP.bmd"));
                var sb = new StringBuilder();
                for (int i = 0; i < 32 && i < raw.Length; i++)
                {
                    byte b = (byte)(raw[i] ^ 0x20);
                    if (b == 0)
                    {
                        break;
                    }
                    sb.Append((char)b);
                }
                return sb.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Waits at most 2.5 seconds for the connection and also requires Connected, so a refused
        /// connection that completes in time still gives false. EndConnect is called only for an
        /// operation that has completed, and its errors are ignored.
        /// </summary>
        private static bool TcpOk(string host, int port)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect(host, port, null, null);
                    bool ok = ar.AsyncWaitHandle.WaitOne(2500) && c.Connected;
                    try
                    {
                        if (ar.IsCompleted) c.EndConnect(ar);
                    }
                    catch
                    {
                    }
                    return ok;
                }
            }
            catch
            {
                return false;
            }
        }

        // process list (kernel32)

        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        /// <summary>
        /// OpenProcess, CloseHandle and QueryFullProcessImageName read each process's full image
        /// path without loading its modules; every opened handle is closed again.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr h, uint flags, StringBuilder s, ref uint size);

        /// <summary>
        /// Pid with its full image path, or with just the process name plus .exe when the path
        /// couldn't be read.
        /// </summary>
        internal sealed class ProcInfo
        {
            public int Pid;
            public string Path = "";
        }

        /// <summary>
        /// Lists all processes with their image paths. A process whose handle can't be opened still
        /// appears, with only its name, so name rules still match it, and IsProtected later refuses
        /// to close it. Every Process object is disposed here, so callers hold only plain data.
        /// </summary>
        private static List<ProcInfo> Processes()
        {
            var list = new List<ProcInfo>();
            Process[] all;
            try
            {
                all = Process.GetProcesses();
            }
            catch
            {
                return list;
            }
            foreach (Process pr in all)
            {
                try
                {
                    var info = new ProcInfo();
                    info.Pid = pr.Id;
                    IntPtr h = OpenProcess(0x1000, false, pr.Id);
                    if (h != IntPtr.Zero)
                    {
                        var sb = new StringBuilder(1024);
                        uint size = 1024;
                        if (QueryFullProcessImageName(h, 0, sb, ref size))
                        {
                            info.Path = sb.ToString();
                        }
                        CloseHandle(h);
                    }
                    if (info.Path == "")
                    {
                        info.Path = pr.ProcessName + ".exe";
                    }
                    list.Add(info);
                }
                catch
                {
                }
                finally
                {
                    pr.Dispose();
                }
            }
            return list;
        }

        /// <summary>
        /// names must equal the lowercased file name exactly, while parts need only appear
        /// somewhere in the lowercased full path; either kind of match is enough.
        /// </summary>
        private static bool Matches(ProcInfo p, List<string> names, List<string> parts)
        {
            string path = p.Path.ToLowerInvariant();
            string name = path.IndexOf('\\') >= 0 ? path.Substring(path.LastIndexOf('\\') + 1) : path;
            foreach (string n in names)
            {
                if (name == n)
                {
                    return true;
                }
            }
            foreach (string s in parts)
            {
                if (path.Contains(s))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when any running process's image lies under the folder, compared without regard to
        /// case.
        /// </summary>
        private static bool FolderRuns(string folder)
        {
            string prefix = folder.TrimEnd('\\') + "\\";
            foreach (ProcInfo p in Processes())
            {
                if (p.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lowercased file names and bare process names that IsProtected never lets be closed,
        /// including name-only entries for processes without a readable path.
        /// </summary>
        private static readonly string[] SystemNames = new string[]
        {
            "explorer.exe", "svchost.exe", "csrss.exe", "winlogon.exe", "dwm.exe", "lsass.exe",
            "services.exe", "smss.exe", "wininit.exe", "system", "registry", "idle",
            "fontdrvhost.exe", "sihost.exe", "taskhostw.exe", "ctfmon.exe", "audiodg.exe", "conhost.exe",
            "runtimebroker.exe", "searchhost.exe", "startmenuexperiencehost.exe", "shellexperiencehost.exe",
            "lsaiso.exe", "memcompression", "secure system", "engine.exe"
        };

        /// <summary>
        /// Lowercased words that mark security software; IsProtected looks for them at word starts
        /// in the path and in the file's version details.
        /// </summary>
        private static readonly string[] SecurityWords = new string[]
        {
            "defender", "kaspersky", "eset", "avast", "avg", "bitdefender", "norton",
            "mcafee", "malwarebytes", "avira", "sophos", "trend micro", "trendmicro",
            "panda", "comodo", "webroot", "f-secure", "fsecure", "360"
        };

        /// <summary>
        /// Matches only where the word begins the text or follows a character that is neither
        /// letter nor digit. For word abc, "my abc tool" matches because a space comes before it,
        /// while "xabc" doesn't because x is a letter. Matching ignores case, and null or empty
        /// text gives false.
        /// </summary>
        private static bool WordStart(string hay, string word)
        {
            if (string.IsNullOrEmpty(hay))
            {
                return false;
            }
            int i = 0;
            while ((i = hay.IndexOf(word, i, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                if (i == 0 || !char.IsLetterOrDigit(hay[i - 1]))
                {
                    return true;
                }
                i++;
            }
            return false;
        }

        /// <summary>
        /// Decides whether a program may never be closed from the launcher. Paths without a folder,
        /// system names, anything under Windows or the launcher folder, the launcher itself, and
        /// anything whose path or version details carry a security word are protected. Any
        /// exception also counts as protected, so a doubtful case is left running.
        /// </summary>
        internal static bool IsProtected(string exePath)
        {
            try
            {
                if (string.IsNullOrEmpty(exePath) || exePath.IndexOf('\\') < 0)
                {
                    return true;
                }
                // GetFullPath normalizes the path so the folder prefix checks below are not fooled
                // by relative segments.
                string full = Path.GetFullPath(exePath);
                string name = Path.GetFileName(full).ToLowerInvariant();
                foreach (string s in SystemNames)
                {
                    if (name == s)
                    {
                        return true;
                    }
                }

                string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
                if (full.StartsWith(win, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                string app = Application.StartupPath.TrimEnd('\\') + "\\";
                if (full.StartsWith(app, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (full.Equals(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                foreach (string w in SecurityWords)
                {
                    if (WordStart(full, w))
                    {
                        return true;
                    }
                }
                FileVersionInfo v = null;
                try
                {
                    // Version details are read only for an existing file; a read error leaves v
                    // null and only the path checks decide.
                    if (File.Exists(full))
                    {
                        v = FileVersionInfo.GetVersionInfo(full);
                    }
                }
                catch
                {
                }
                if (v != null)
                {
                    foreach (string w in SecurityWords)
                    {
                        if (WordStart(v.FileDescription, w) || WordStart(v.CompanyName, w) || WordStart(v.ProductName, w))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Keeps processes that are safe to offer for closing: pids 4 and below, the launcher's own
        /// process and protected paths are dropped. A null list gives an empty result.
        /// </summary>
        private static List<ProcInfo> Closable(List<ProcInfo> all)
        {
            var list = new List<ProcInfo>();
            if (all == null)
            {
                return list;
            }
            int me = Process.GetCurrentProcess().Id;
            foreach (ProcInfo p in all)
            {
                if (p.Pid <= 4 || p.Pid == me || IsProtected(p.Path))
                {
                    continue;
                }
                list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// Returns the first overlay entry, in catalog order, whose lowercased match text appears
        /// in any of the given paths. Empty paths and empty match strings are ignored so they can't
        /// match everything.
        /// </summary>
        private static Dictionary<string, object> OverlayFor(Dictionary<string, object> cat, IEnumerable<string> paths)
        {
            foreach (Dictionary<string, object> ov in Items(cat, "overlays"))
            {
                List<string> match = Strings(ov, "match");
                foreach (string path in paths)
                {
                    string pl = (path ?? "").ToLowerInvariant();
                    if (pl == "")
                    {
                        continue;
                    }
                    foreach (string m in match)
                    {
                        if (m != "" && pl.Contains(m))
                        {
                            return ov;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// An overlay match takes priority: if it has steps, the problem shows those steps and gets
        /// no close action. An overlay without steps is cleared and treated as no match. Otherwise
        /// the first closable process becomes the shown target, and CloseTargets runs the finder
        /// again so it always acts on current processes.
        /// </summary>
        private static void AttachClose(Dictionary<string, object> cat, StartProblem p, string problemPath, Func<List<ProcInfo>> find)
        {
            try
            {
                // The finder runs once here for the overlay check and the first target; without a
                // finder only the problem path is checked for overlays.
                List<ProcInfo> all = find == null ? new List<ProcInfo>() : find();
                var paths = new List<string>();
                paths.Add(problemPath);
                foreach (ProcInfo pr in all)
                {
                    paths.Add(pr.Path);
                }
                Dictionary<string, object> ov = OverlayFor(cat, paths);
                if (ov != null)
                {
                    p.OverlayName = Str(ov, "name");
                    foreach (object o in Arr(ov, "steps"))
                    {
                        p.OverlaySteps.Add(Convert.ToString(o));
                    }
                    if (p.OverlaySteps.Count > 0)
                    {
                        return;
                    }
                    p.OverlayName = "";
                }
                if (find == null)
                {
                    return;
                }
                List<ProcInfo> found = Closable(all);
                if (found.Count == 0)
                {
                    return;
                }
                p.ClosePath = found[0].Path;
                p.CloseName = Path.GetFileName(found[0].Path);
                // Re-running find and Closable at click time drops processes that exited or became
                // protected since the window opened.
                p.CloseTargets = delegate { return Closable(find()); };
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the current image path of a pid, or an empty string when it can't be opened or
        /// queried; callers compare it with a stored path to spot a pid reused by another program.
        /// </summary>
        internal static string PathOf(int pid)
        {
            IntPtr h = OpenProcess(0x1000, false, pid);
            if (h == IntPtr.Zero)
            {
                return "";
            }
            try
            {
                var sb = new StringBuilder(1024);
                uint size = 1024;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : "";
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// First asks each target to close its main window, then waits up to three seconds, polling
        /// every 150 ms, but only if at least one window accepted the request. Whatever is still
        /// running at the same path is then killed and given three more seconds to exit. Each
        /// target ends up in closed or denied, or in neither if it vanished or its pid was reused
        /// before the first step. Closed programs are logged and reported with code 905, denied
        /// ones only logged.
        /// </summary>
        internal static void CloseNow(List<ProcInfo> targets, List<ProcInfo> closed, List<ProcInfo> denied)
        {
            var procs = new List<KeyValuePair<ProcInfo, Process>>();
            var waiting = false;
            foreach (ProcInfo p in targets)
            {
                // Protection is checked again here, so a target list made earlier can't close a
                // protected program.
                if (IsProtected(p.Path))
                {
                    continue;
                }
                Process pr;
                try
                {
                    pr = Process.GetProcessById(p.Pid);
                }
                catch
                {
                    continue;
                }
                if (!PathOf(p.Pid).Equals(p.Path, StringComparison.OrdinalIgnoreCase))
                {
                    pr.Dispose();
                    continue; // pid reused
                }
                bool asked = false;
                try { asked = pr.CloseMainWindow(); } catch { }
                if (asked)
                {
                    waiting = true;
                }
                procs.Add(new KeyValuePair<ProcInfo, Process>(p, pr));
            }

            DateTime until = DateTime.UtcNow.AddSeconds(3);
            while (waiting && DateTime.UtcNow < until)
            {
                var done = true;
                foreach (KeyValuePair<ProcInfo, Process> kv in procs)
                {
                    bool gone;
                    try { gone = kv.Value.HasExited; }
                    catch { gone = !PathOf(kv.Key.Pid).Equals(kv.Key.Path, StringComparison.OrdinalIgnoreCase); }
                    if (!gone) { done = false; break; }
                }
                if (done)
                {
                    break;
                }
                Thread.Sleep(150);
            }
            foreach (KeyValuePair<ProcInfo, Process> kv in procs)
            {
                ProcInfo p = kv.Key;
                Process pr = kv.Value;
                try
                {
                    bool running;
                    // When HasExited fails, the process counts as running while its pid still
                    // shows the same path.
                    try { running = !pr.HasExited; } catch { running = PathOf(p.Pid).Equals(p.Path, StringComparison.OrdinalIgnoreCase); }
                    // The path is checked again just before the kill, so a pid taken over by
                    // another program is never killed.
                    if (running && PathOf(p.Pid).Equals(p.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            pr.Kill();
                        }
                        catch (System.ComponentModel.Win32Exception)
                        {
                            denied.Add(p); // runs as administrator
                            continue;
                        }
                        catch (InvalidOperationException)
                        {
                        }
                        try { pr.WaitForExit(3000); } catch { }
                        // A process still found at the same pid and path after three seconds is
                        // counted as denied, not closed.
                        if (PathOf(p.Pid).Equals(p.Path, StringComparison.OrdinalIgnoreCase))
                        {
                            denied.Add(p);
                            continue;
                        }
                    }
                    closed.Add(p);
                }
                finally
                {
                    pr.Dispose();
                }
            }
            foreach (ProcInfo p in closed)
            {
                Log("closed by the player from the start-problem window: " + Path.GetFileName(p.Path) + " | " + p.Path + " | pid " + p.Pid);
                Report(905, "player closed a program from the launcher", p.Path);
            }
            foreach (ProcInfo p in denied)
            {
                Log("could not close (runs as administrator?): " + p.Path + " | pid " + p.Pid);
            }
        }

        /// <summary>
        /// Appends one time-stamped line to launcher.log in the Logs folder. When the file is over
        /// 256 KB it becomes launcher.log.old, replacing any older copy, so at most two files are
        /// kept. All errors are ignored, so logging never interrupts the caller.
        /// </summary>
        internal static void Log(string line)
        {
            try
            {
                string dir = Path.Combine(Application.StartupPath, "Logs");
                Directory.CreateDirectory(dir);
                string p = Path.Combine(dir, "launcher.log");
                var fi = new FileInfo(p);
                if (fi.Exists && fi.Length > 256 * 1024)
                {
                    try { File.Delete(p + ".old"); File.Move(p, p + ".old"); } catch { }
                }
                // Local time is written here, unlike the UTC times used for the launch and file
                // age checks.
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n", Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends a form-encoded diagnostic on a background task and ignores the outcome, so callers
        /// never wait on or see network errors. Besides the code, message and detail, it sends the
        /// machine name, Windows version and launcher version. Each value is escaped so pipes,
        /// spaces and paths survive the form encoding.
        /// </summary>
        private static void Report(int code, string msg, string detail)
        {
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    string ver = typeof(StartProblems).Assembly.GetName().Version.ToString();
                    string body =
                        "code=" + code +
                        "&msg=" + Uri.EscapeDataString(msg) +
                        "&detail=" + Uri.EscapeDataString(detail) +
                        "&pc=" + Uri.EscapeDataString(Environment.MachineName) +
                        "&win=" + Uri.EscapeDataString(Environment.OSVersion.Version.ToString()) +
                        "&ver=" + Uri.EscapeDataString("launcher-" + ver);
                    var req = (HttpWebRequest)WebRequest.Create(DiagUrl);
                    req.Method = "POST";
                    req.ContentType = "application/x-www-form-urlencoded";
                    req.Timeout = 8000;
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    using (Stream s = req.GetRequestStream()) { s.Write(b, 0, b.Length); }
                    // The response is only opened and disposed; reading it isn't needed, and
                    // disposing frees the connection.
                    using (req.GetResponse()) { }
                }
                catch
                {
                }
            });
        }
    }
}
