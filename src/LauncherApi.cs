/*
 * Wraps the game site's launcher JSON API for the whole client: the saved session, sign-in,
 * account state, shop, battle pass, calendar, redeem codes, chat, uploads and the staff consoles.
 * Almost every public method runs a blocking HttpWebRequest inside Task.Run. Each request is built
 * by NewRequest, gets a form or multipart body, is read by ReadJson, and the resulting dictionary
 * is mapped into model objects through the small Str/II/LL/BB/SS readers. An answer without a
 * truthy "ok" becomes an ApiException through Throw, unless the method returns an empty model
 * instead. Token, Account, State and the two ETags are shared mutable state that sign-in, refresh
 * and sign-out overwrite. The image caches and the exchange-rate table are static and shared by
 * every instance.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Drawing;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Update
{
    /// <summary>
    /// One instance holds the signed-in session. Its fields have no locking, so when two tasks both
    /// replace State or an ETag, whichever finishes last wins.
    /// </summary>
    internal sealed class LauncherApi
    {
        /// <summary>
        /// Every relative page name given to NewRequest is appended to this, so it must end with a
        /// slash. SiteRoot derives the site root from it by cutting at "/api/".
        /// </summary>
        internal static readonly string BaseUrl = Environment.GetEnvironmentVariable("ALNOVIO_API") ?? "https://alnovio.com/api/launcher/";
        /// <summary>
        /// Relative prefix that climbs two levels above the launcher API path. The streamer methods
        /// below spell out the same prefix inline.
        /// </summary>
        const string StreamsBase = "../../streamers/app/";
        /// <summary>
        /// Milliseconds since boot as a 64-bit count, so it does not wrap the way the 32-bit tick
        /// count does after about 49.7 days. BootEntropy subtracts it from the current time.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern ulong GetTickCount64();
        public string Token { get; private set; }
        public string Account { get; private set; }
        /// <summary>
        /// Replaced as a whole, never edited in place, by sign-in, refresh, reset and premium
        /// purchase. It is null after ForgetToken.
        /// </summary>
        public AccountState State { get; private set; }
        /// <summary>
        /// Only checks that a token is present, not that the server still accepts it. A stale token
        /// is caught by RefreshStateAsync, which then wipes the session.
        /// </summary>
        public bool IsSignedIn { get { return !string.IsNullOrEmpty(Token); } }

        /// <summary>
        /// Last ETag from any response whose path is neither online.php nor contains "chat".
        /// RefreshStateAsync sends it as If-None-Match. It is cleared whenever the session or the
        /// state changes, so the next refresh gets a full body.
        /// </summary>
        string _stateEtag;
        /// <summary>
        /// ETag of online.php, kept apart so the online poll and the state poll never overwrite
        /// each other's tag.
        /// </summary>
        string _onlineEtag;
        /// <summary>
        /// Exchange rates by currency code. The field is static so every instance shares one cached
        /// table, and only LoadFx writes it.
        /// </summary>
        static Dictionary<string, double> _fx;
        readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Last total parsed from online.php. A 304 answer returns it, and it starts at -1 so a 304
        /// before any good read still reports "unknown".
        /// </summary>
        int _lastOnline = -1;

        public LauncherApi()
        {
            // Adds TLS 1.2 to the process-wide protocol set without removing the protocols already
            // there. This affects every HttpWebRequest in the process, not only this instance. A
            // platform that rejects the flag is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
        }

        // One id per PC, hashed from machine name, user name and a random salt kept in the registry.
        static readonly object SaltLock = new object();
        static string _salt;
        public static string DeviceId()
        {
            string salt;
            // Requests run on several threads at once; one at a time reads or makes the salt, so
            // two first requests cannot each store a different one, and it is read once a run.
            lock (SaltLock)
            {
            if (_salt == null) CRegistry.CreateKey();
            salt = _salt ?? CRegistry.GetValueString("DeviceSalt");
            // The salt is generated once and stored. Later calls reuse it, so the id changes only
            // if the stored value disappears or the machine or user name changes.
            if (string.IsNullOrEmpty(salt))
            {
                salt = Guid.NewGuid().ToString("N");
                CRegistry.UpdateString("DeviceSalt", salt);
            }
            _salt = salt;
            }
            // The input is the machine name, the user name and the 32-hex-digit salt joined with
            // '|'. The SHA-256 of its UTF-8 bytes becomes 64 lowercase hex characters. NewRequest
            // sends this as X-Device on every request, and GoogleSignInAsync uses only the first
            // 40 of them.
            string raw = Environment.MachineName + "|" + Environment.UserName + "|" + salt;
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").ToLowerInvariant();
        }

        static string TokenFile
        {
            get
            {
                // Per-user local application data folder. It is created on every access when
                // missing, so callers never have to check that it exists.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoVio");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return Path.Combine(dir, "session.dat");
            }
        }

        // boot time of this PC, trimmed to the minute so it stays stable for the current boot
        static byte[] BootEntropy()
        {
            try
            {
                // The boot moment is the current time minus the uptime. Formatting it to the
                // minute makes two calls in the same boot yield the same bytes. After a reboot the
                // bytes differ, so DPAPI refuses to open an older session file and LoadToken
                // deletes it.
                DateTime boot = DateTime.UtcNow - TimeSpan.FromMilliseconds(GetTickCount64());
                return Encoding.UTF8.GetBytes("AlnoVioLauncher|" + boot.ToString("yyyy-MM-dd HH:mm"));
            }
            catch { return Encoding.UTF8.GetBytes("AlnoVioLauncher|noboottime"); }
        }

        // DPAPI, then bound to this boot
        public void SaveToken()
        {
            // Any failure while encrypting or writing deletes the file rather than leaving a
            // half-saved state; the live session stays signed in.
            try
            {
                // An empty token leaves nothing to keep, so the stored file is deleted instead of
                // writing an empty session.
                if (string.IsNullOrEmpty(Token)) { ForgetToken(); return; }
                // Account and token are joined by one newline and encrypted with DPAPI for the
                // current Windows user, with the boot bytes as extra entropy. LoadToken splits on
                // the same newline and needs exactly two parts.
                byte[] sealed1 = ProtectedData.Protect(Encoding.UTF8.GetBytes(Account + "\n" + Token), BootEntropy(), DataProtectionScope.CurrentUser);
                File.WriteAllBytes(TokenFile, sealed1);
            }
            catch { try { File.Delete(TokenFile); } catch { } }
        }

        /// <summary>
        /// Adopts a session handed over from elsewhere without touching the session file. Clearing
        /// _stateEtag forces the next RefreshStateAsync to fetch a full answer for the new account.
        /// </summary>
        public void UseGameTicket(string account, string token)
        {
            Account = account;
            Token = token;                 // memory only, never written to disk
            _stateEtag = null;
        }

        /// <summary>
        /// Restores the session written by SaveToken. It returns false when there is no file. Any
        /// decryption failure wipes both the file and the session; this covers a different Windows
        /// user and a new boot.
        /// </summary>
        public bool LoadToken()
        {
            try
            {
                if (!File.Exists(TokenFile)) return false;
                byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(TokenFile), BootEntropy(), DataProtectionScope.CurrentUser);
                string[] parts = Encoding.UTF8.GetString(raw).Split(new[] { '\n' });
                // A payload that is not exactly two newline-separated parts is refused, but the
                // file is left in place because no exception occurred.
                if (parts.Length != 2) return false;
                Account = parts[0];
                Token = parts[1];
                // GamePass comes from GameHandoff for the restored account, not from the session
                // file.
                GamePass = GameHandoff.Load(Account);
                // A file holding an account with an empty token still returns false, although
                // Account has already been set.
                return !string.IsNullOrEmpty(Token);
            }
            catch { ForgetToken(); return false; }
        }

        /// <summary>
        /// Clears every piece of session state, memory first and then the file. A failing delete is
        /// ignored, so the in-memory sign-out always completes.
        /// </summary>
        public void ForgetToken()
        {
            Token = null; GamePass = null;
            Account = null; State = null; _stateEtag = null;
            try { if (File.Exists(TokenFile)) File.Delete(TokenFile); } catch { }
        }

        /// <summary>
        /// Common request factory. Every API call goes through here, so each one carries the
        /// version user agent, 15-second timeouts, the device id and, when signed in, the bearer
        /// token. Callers that need longer timeouts overwrite them after this returns. The page may
        /// include a query string or dot segments.
        /// </summary>
        HttpWebRequest NewRequest(string page, string method)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + page);
            req.Method = method;
            req.UserAgent = "AlnoVioLauncher/" + AppVersion();
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            // DeviceId is recomputed for every request, which hashes again each time.
            req.Headers["X-Device"] = DeviceId();
            if (!string.IsNullOrEmpty(Token)) req.Headers["Authorization"] = "Bearer " + Token;
            return req;
        }

        // flat text of an object's values and public fields, ResetIn skipped
        public static string Signature(object o)
        {
            var sb = new System.Text.StringBuilder();
            SigAdd(sb, o, 0);
            return sb.ToString();
        }

        static void SigAdd(System.Text.StringBuilder sb, object o, int depth)
        {
            if (o == null) { sb.Append("~|"); return; }
            // Nesting deeper than 8 levels contributes nothing, which also ends the recursion on
            // object graphs that refer back to themselves.
            if (depth > 8) return;
            // Leaf values are written with the invariant culture, so the signature does not vary
            // with the user's number or date format.
            if (o is string || o.GetType().IsPrimitive || o is decimal || o is DateTime || o.GetType().IsEnum)
            { sb.Append(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture)).Append('|'); return; }
            // Dictionaries are tested before IEnumerable because they are enumerable too. Entries
            // are visited in the dictionary's own enumeration order, so the same data in a
            // different order gives a different signature.
            if (o is System.Collections.IDictionary)
            {
                foreach (System.Collections.DictionaryEntry k in (System.Collections.IDictionary)o) { SigAdd(sb, k.Key, depth + 1); SigAdd(sb, k.Value, depth + 1); }
                sb.Append(';'); return;
            }
            // Strings never reach this branch because the leaf test above catches them first.
            if (o is System.Collections.IEnumerable)
            {
                sb.Append('[');
                foreach (object e in (System.Collections.IEnumerable)o) SigAdd(sb, e, depth + 1);
                sb.Append(']'); return;
            }
            // Only public instance fields are walked. Properties contribute nothing, so data
            // exposed only through properties is invisible to the signature.
            foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (f.Name == "ResetIn") continue;          // a countdown
                sb.Append(f.Name).Append('='); SigAdd(sb, f.GetValue(o), depth + 1);
            }
        }

        /// <summary>
        /// Major.Minor.Build of this assembly, used in the user agent and in the sign-in forms; the
        /// revision is dropped. It falls back to "0.0.0" if reading the assembly name fails.
        /// </summary>
        public static string AppVersion()
        {
            try { Version v = Assembly.GetExecutingAssembly().GetName().Version; return v.Major + "." + v.Minor + "." + v.Build; }
            catch { return "0.0.0"; }
        }

        // writes a request body without tripping over "stream is disposed"
        static void WriteBody(HttpWebRequest req, byte[] data)
        {
            // Both failure types from opening or writing the request stream become the same
            // "offline" ApiException, so callers only need to catch one exception type.
            try
            {
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            catch (WebException) { throw new ApiException("offline", "Cannot reach the server"); }
            catch (IOException) { throw new ApiException("offline", "Cannot reach the server"); }
        }

        // ------------------------------------------------------------ transport

        // returns null for "nothing changed" (304)
        Dictionary<string, object> ReadJson(HttpWebRequest req, out HttpStatusCode code)
        {
            // An HTTP error status still comes with a response, which is read like a success so
            // the server's error JSON reaches Throw. Only a failure with no response at all
            // becomes "offline". The method returns null for a 304 or an empty body. Callers that
            // demand ok pass that null to Throw, which reports "unknown".
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex)
            {
                resp = ex.Response as HttpWebResponse;
                if (resp == null) throw new ApiException("offline", "Cannot reach the server");
            }
            using (resp)
            {
                code = resp.StatusCode;
                string et = resp.Headers["ETag"];
                // ETags are sorted by path. online.php goes to _onlineEtag, any path containing
                // "chat" is ignored, and every other response with an ETag replaces _stateEtag.
                if (!string.IsNullOrEmpty(et))
                {
                    if (req.RequestUri.AbsolutePath.EndsWith("online.php")) _onlineEtag = et; else if (!req.RequestUri.AbsolutePath.Contains("chat")) _stateEtag = et;
                }
                // Checked after the ETag capture, so a 304 that carries a tag still refreshes the
                // stored one.
                if (code == HttpStatusCode.NotModified) return null;
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string body;
                    try { body = sr.ReadToEnd(); }
                    catch (IOException) { throw new ApiException("offline", "Cannot reach the server"); }
                    catch (WebException) { throw new ApiException("offline", "Cannot reach the server"); }
                    // An empty body also returns null. The callers' ok check turns this into
                    // Throw(null), which means code "unknown" with an empty message.
                    if (string.IsNullOrEmpty(body)) return null;
                    // A body that is not a JSON object, such as an HTML error page, becomes
                    // "bad_json".
                    try { return _json.Deserialize<Dictionary<string, object>>(body); }
                    catch { throw new ApiException("bad_json", "Unexpected answer from the server"); }
                }
            }
        }

        /// <summary>
        /// Lenient parser for callers that already hold raw JSON text. Empty or malformed input
        /// returns null instead of throwing.
        /// </summary>
        public Dictionary<string, object> ParseObj(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return _json.Deserialize<Dictionary<string, object>>(json); } catch { return null; }
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            // A missing key, a null value and a null dictionary all read as "". Other values use
            // ToString, so a JSON number 5 reads "5" and a JSON true reads "True".
            object v; return d != null && d.TryGetValue(key, out v) && v != null ? v.ToString() : "";
        }

        /// <summary>
        /// Always throws. When called with null because the server gave no usable JSON, it throws
        /// code "unknown" with an empty message.
        /// </summary>
        static void Throw(Dictionary<string, object> d)
        {
            string err = Str(d, "error");
            if (err == "") err = "unknown";
            if (err == "admin_locked")
            {
                // "admin_locked" is the only code with a side effect. AdminGate is told before the
                // exception leaves, and the message comes from AdminText.T instead of from the
                // server.
                AdminGate.MarkLocked();
                throw new ApiException(err, AdminText.T("Admin code needed - open the admin panel again.",
                                                        "Нужен е админ код - отвори админ панела отново."));
            }
            throw new ApiException(err, Str(d, "message"));
        }

        public Task AdminUnlockAsync(string code)
        {
            // Posts the admin code; success means only a truthy ok. The state ETag is dropped
            // afterwards, so the next state refresh gets a full answer.
            return Task.Run(() =>
            {
                HttpWebRequest req = NewRequest("admin_unlock.php", "POST");
                req.ContentType = "application/x-www-form-urlencoded";
                // A null code is sent as an empty value rather than failing here.
                byte[] body = Encoding.UTF8.GetBytes("code=" + Uri.EscapeDataString(code ?? ""));
                req.ContentLength = body.Length;
                WriteBody(req, body);
                HttpStatusCode sc;
                var r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) Throw(r);
                _stateEtag = null;
            });
        }

        public Task SignInAsync(string user, string pass, bool remember)
        {
            // Password sign-in. On success it replaces Token, Account and State from the single
            // answer and clears GamePass, so a game pass from an earlier Google sign-in never
            // carries over. Nothing here writes the session file; SaveToken has to be called
            // separately to keep the session.
            return Task.Run(() =>
            {
                HttpWebRequest req = NewRequest("login.php", "POST");
                req.ContentType = "application/x-www-form-urlencoded";
                // Every value is percent-escaped, and remember travels as 1 or 0.
                string form = "username=" + Uri.EscapeDataString(user) +
                              "&password=" + Uri.EscapeDataString(pass) +
                              "&remember=" + (remember ? "1" : "0") +
                              "&ver=" + Uri.EscapeDataString(AppVersion());
                byte[] body = Encoding.UTF8.GetBytes(form);
                req.ContentLength = body.Length;
                WriteBody(req, body);
                HttpStatusCode sc;
                Dictionary<string, object> r = ReadJson(req, out sc);
                // Fails before any session field is touched: a missing answer, a missing ok or a
                // false ok all throw through Throw.
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) Throw(r);
                Token = Str(r, "token");
                Account = Str(r, "account");
                GamePass = null;
                // A missing state key hands null to AccountState.From.
                State = AccountState.From(r.ContainsKey("state") ? r["state"] : null);
                _stateEtag = null;
            });
        }

        /// <summary>
        /// Set only by a Google sign-in answer, or by GameHandoff in LoadToken. Password sign-in
        /// and ForgetToken clear it.
        /// </summary>
        public string GamePass { get; private set; }

        // opens the site's regular Google page in the user's browser; the exchange is
        // one-time and locked to this PC
        public Task GoogleSignInAsync(Action<string> openBrowser, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                // Thirty-two random bytes are hex encoded into a 64-character secret. Only its
                // SHA-256 hex goes into the browser URL; the secret itself is posted only to
                // google_poll.php.
                byte[] raw = new byte[32];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
                string secret = BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
                string hash;
                using (SHA256 sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(secret))).Replace("-", "").ToLowerInvariant();

                // openBrowser is invoked on the worker thread, so a caller that needs the UI
                // thread must marshal inside the delegate.
                openBrowser(SiteRoot() + "auth/google?lang=" + LauncherText.CurrentIso + "&l=" + hash);
                // "L-" followed by the first 40 of DeviceId's 64 hex characters.
                string hwid = "L-" + DeviceId().Substring(0, 40);
                string have = GameHandoff.LoadAny() ?? "";

                // Polls every 2 seconds for at most 5 minutes, which is about 150 rounds, and then
                // throws "google_timeout" with an empty message.
                DateTime until = DateTime.UtcNow.AddMinutes(5);
                while (DateTime.UtcNow < until)
                {
                    // Waiting on the token's handle lets a cancel end the pause at once. The next
                    // line then throws OperationCanceledException.
                    ct.WaitHandle.WaitOne(2000);
                    ct.ThrowIfCancellationRequested();

                    Dictionary<string, object> r = null;
                    try
                    {
                        HttpWebRequest req = NewRequest("google_poll.php", "POST");
                        req.ContentType = "application/x-www-form-urlencoded";
                        byte[] body = Encoding.UTF8.GetBytes("secret=" + secret + "&hwid=" + Uri.EscapeDataString(hwid) + "&have=" + Uri.EscapeDataString(have) + "&ver=" + Uri.EscapeDataString(AppVersion()));
                        req.ContentLength = body.Length;
                        WriteBody(req, body);
                        HttpStatusCode sc;
                        r = ReadJson(req, out sc);

                    }
                    catch (WebException) { continue; }   // transient - keep waiting
                    catch (ApiException ex) { if (ex.Code != "offline") throw; continue; }

                    // A null answer, from a 304 or an empty body, simply waits for the next round.
                    if (r != null)
                    {
                        // Success stores the whole session, including a game pass that is also
                        // handed to GameHandoff when one is present.
                        if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]))
                        {
                            Token = Str(r, "token");
                            Account = Str(r, "account");
                            GamePass = Str(r, "gamePass");
                            State = AccountState.From(r.ContainsKey("state") ? r["state"] : null);
                            _stateEtag = null;
                            if (!string.IsNullOrEmpty(GamePass)) GameHandoff.Save(Account, GamePass);
                            return;
                        }
                        // Only an answer that carries a "pending" key keeps the loop going. Any
                        // other non-ok answer ends the sign-in with its ApiException.
                        if (!r.ContainsKey("pending")) Throw(r);     // denied / expired / blocked
                    }
                }
                throw new ApiException("google_timeout", "");
            }, ct);
        }

        // accounts this PC has played on, for the login combobox
        public List<string[]> LastDeviceAccounts { get; private set; }
        // the "suggest" field of the last verification-code answer
        public string LastSuggest { get; private set; }

        // one step of the verification-code flow; returns result, tries and minutes
        public Task<int[]> AccountCodeAsync(string action, int kind, string account, string email, string password, string code, string lang, string hwid, bool sure = false)
        {
            // Every text field is escaped, and a null is sent as empty; lang falls back to "en".
            // The returned array is {result, tries, minutes}. Any of the three that is missing or
            // not an integer comes back as 0, because TryParse writes 0 on failure.
            return Task.Run(() =>
            {
                HttpWebRequest req = NewRequest("account_code.php", "POST");
                req.ContentType = "application/x-www-form-urlencoded";
                req.Timeout = 40000;                           // a mail send may take a while
                req.ReadWriteTimeout = 40000;
                string form = "action=" + Uri.EscapeDataString(action ?? "") +
                              "&kind=" + kind +
                              "&account=" + Uri.EscapeDataString(account ?? "") +
                              "&email=" + Uri.EscapeDataString(email ?? "") +
                              "&password=" + Uri.EscapeDataString(password ?? "") +
                              "&code=" + Uri.EscapeDataString(code ?? "") +
                              "&lang=" + Uri.EscapeDataString(lang ?? "en") +
                              "&hwid=" + Uri.EscapeDataString(hwid ?? "") +
                              "&sure=" + (sure ? "1" : "0") +
                              "&v=3";
                byte[] body = Encoding.UTF8.GetBytes(form);
                req.ContentLength = body.Length;
                WriteBody(req, body);
                HttpStatusCode sc;
                var r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) Throw(r);
                int result, tries, minutes;
                int.TryParse(Str(r, "result"), out result);
                int.TryParse(Str(r, "tries"), out tries);
                int.TryParse(Str(r, "minutes"), out minutes);
                // accounts previously linked to this PC, for the login combobox
                var accs = new List<string[]>();
                // "accounts" must be a non-string sequence of objects. Entries with an empty "a"
                // are dropped, and each kept entry becomes the two-element array {a, m}. The list
                // is replaced on every successful call, even when the new list is empty.
                object o; System.Collections.IEnumerable arr = (r.TryGetValue("accounts", out o) ? o : null) as System.Collections.IEnumerable;
                if (arr != null && !(arr is string)) foreach (object it in arr)
                {
                    var d = it as Dictionary<string, object>; if (d != null && Str(d, "a").Length > 0) accs.Add(new[] { Str(d, "a"), Str(d, "m") });
                }
                LastDeviceAccounts = accs;
                // Overwritten on every successful call, and "" when the answer has no suggest
                // field.
                LastSuggest = Str(r, "suggest");
                return new int[] { result, tries, minutes };
            });
        }

        public Task<string[]> EmailCheckAsync(string email, int kind)
        {
            // Returns {result, suggest}, each "" when absent. The 10-second timeouts replace the
            // 15-second defaults.
            return Task.Run(() =>
            {
                HttpWebRequest req = NewRequest("email_check.php", "POST");
                req.ContentType = "application/x-www-form-urlencoded";
                req.Timeout = 10000; req.ReadWriteTimeout = 10000;
                byte[] body = Encoding.UTF8.GetBytes("email=" + Uri.EscapeDataString(email ?? "") + "&kind=" + kind);
                req.ContentLength = body.Length;
                WriteBody(req, body);
                HttpStatusCode sc; var r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) Throw(r);
                return new[] { Str(r, "result"), Str(r, "suggest") };
            });
        }

        public Task<int> AccountStatusAsync(int kind, string account, string hwid)
        {
            // Returns the integer result, or 0 when it is missing or not a number.
            return Task.Run(() =>
            {
                HttpWebRequest req = NewRequest("account_status.php", "POST");
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] body = Encoding.UTF8.GetBytes("kind=" + kind + "&account=" + Uri.EscapeDataString(account ?? "") + "&hwid=" + Uri.EscapeDataString(hwid ?? ""));
                req.ContentLength = body.Length;
                WriteBody(req, body);
                HttpStatusCode sc;
                var r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) Throw(r);
                int result; int.TryParse(Str(r, "result"), out result);
                return result;
            });
        }

        // Loads the state. shortForm = true asks for the short payload; when it carries
        // no characters, the character list from the previous load is kept.
        public Task<bool> RefreshStateAsync(bool shortForm)
        {
            // Conditional GET. When _stateEtag is set it goes out as If-None-Match, and a 304
            // returns false with State untouched. True means State was replaced.
            return Task.Run(() =>
            {
                HttpWebRequest req = NewRequest("state.php" + (shortForm ? "?short=1" : ""), "GET");
                if (!string.IsNullOrEmpty(_stateEtag)) req.Headers["If-None-Match"] = _stateEtag;
                HttpStatusCode sc;
                Dictionary<string, object> r = ReadJson(req, out sc);
                if (sc == HttpStatusCode.NotModified) return false;
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"]))
                {
                    string err = Str(r, "error");
                    // These three codes mean the session itself is no longer valid, so it is
                    // wiped, file included, before throwing. Every other error leaves the session
                    // in place.
                    if (err == "bad_token" || err == "no_token" || err == "device_mismatch")
                    {
                        ForgetToken();
                        throw new ApiException(err, "Please sign in again");
                    }
                    Throw(r);
                }
                AccountState fresh = AccountState.From(r.ContainsKey("state") ? r["state"] : null);
                // For example, if State holds three characters and a short answer brings none,
                // fresh takes the old list of three. A full answer with zero characters does
                // replace the list.
                if (shortForm && State != null && fresh != null && fresh.Characters.Count == 0)
                    fresh.Characters = State.Characters;
                State = fresh;
                return true;
            });
        }

        /// <summary>
        /// Per-platform counts from the last successful online.php answer. Each is 0 when its key
        /// is missing, and all three keep their old values after a 304 or a failure.
        /// </summary>
        public int OnlinePc { get; private set; }
        public int OnlineAndroid { get; private set; }
        public int OnlineIos { get; private set; }

        // Current online count; -1 when it could not be read this time.
        public Task<int> OnlineCountAsync()
        {
            // Never throws. Every failure, including being offline, returns -1. The platform
            // counts are updated only when the total parses as an integer.
            return Task.Run(() =>
            {
                try
                {
                    HttpWebRequest req = NewRequest("online.php", "GET");
                    if (!string.IsNullOrEmpty(_onlineEtag)) req.Headers["If-None-Match"] = _onlineEtag;
                    HttpStatusCode sc;
                    var r = ReadJson(req, out sc);
                    // A 304 repeats the last good total, which is still -1 if none has been read
                    // yet.
                    if (sc == HttpStatusCode.NotModified) return _lastOnline;
                    int n;
                    if (r != null && r.ContainsKey("online") && int.TryParse(r["online"].ToString(), out n))
                    {
                        int x;
                        OnlinePc = (r.ContainsKey("pc") && int.TryParse(Convert.ToString(r["pc"]), out x)) ? x : 0;
                        OnlineAndroid = (r.ContainsKey("android") && int.TryParse(Convert.ToString(r["android"]), out x)) ? x : 0;
                        OnlineIos = (r.ContainsKey("ios") && int.TryParse(Convert.ToString(r["ios"]), out x)) ? x : 0;
                        _lastOnline = n; return n;
                    }
                }
                catch { }
                return -1;
            });
        }

        /// <summary>
        /// Plain result holder. Server and Char start as "", so a status for an offline character
        /// never carries nulls.
        /// </summary>
        public sealed class GameStatus
        {
            public bool Online;
            public int Level, Reset, MReset, Class;
            public string Server = "", Char = "";
        }

        // Progress of the account's character in the game; null when it could not be read.
        public Task<GameStatus> GameStatusAsync()
        {
            // Fields other than Online are read only when the character is online; otherwise they
            // stay 0 and "". Any exception, from HTTP or from parsing, becomes null rather than an
            // error, and a 304 or an empty body also gives null.
            return Task.Run(() =>
            {
                try
                {
                    HttpWebRequest req = NewRequest("game_status.php", "GET");
                    HttpStatusCode sc;
                    var r = ReadJson(req, out sc);
                    if (r == null) return null;
                    var s = new GameStatus();
                    s.Online = BB(r, "online");
                    if (s.Online)
                    {
                        s.Server = Str(r, "server");
                        s.Char = Str(r, "char");
                        s.Level = II(r, "level");
                        s.Reset = II(r, "reset");
                        s.MReset = II(r, "mreset");
                        s.Class = II(r, "class");
                    }
                    return s;
                }
                catch { return null; }
            });
        }

        /// <summary>
        /// Both numbers stay 0 when the answer lacks them.
        /// </summary>
        public sealed class ResetResult
        {
            public int ResetNumber;
            public int PointsGiven;
        }

        public Task<ResetResult> ResetAsync(string character)
        {
            // On success State is replaced from the answer and the state ETag is dropped, so the
            // next refresh is a full one.
            return Task.Run(() =>
            {
                HttpWebRequest req = NewRequest("reset.php", "POST");
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] body = Encoding.UTF8.GetBytes("character=" + Uri.EscapeDataString(character));
                req.ContentLength = body.Length;
                WriteBody(req, body);
                HttpStatusCode sc;
                var r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) Throw(r);
                State = AccountState.From(r.ContainsKey("state") ? r["state"] : null);
                _stateEtag = null;
                ResetResult rr = new ResetResult();
                object o;
                // TryParse writes straight into the result's field and sets it to 0 when the text
                // does not parse.
                if (r.TryGetValue("resetNumber", out o) && o != null) int.TryParse(o.ToString(), out rr.ResetNumber);
                if (r.TryGetValue("pointsGiven", out o) && o != null) int.TryParse(o.ToString(), out rr.PointsGiven);
                return rr;
            });
        }

        public Task BuyPremiumAsync()
        {
            // Success replaces State with the state carried in the answer and drops the state
            // ETag.
            return Task.Run(() =>
            {
                HttpWebRequest req = NewRequest("buypremium.php", "POST");
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] body = Encoding.UTF8.GetBytes("x=1");
                req.ContentLength = body.Length;
                WriteBody(req, body);
                HttpStatusCode sc;
                var r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) Throw(r);
                State = AccountState.From(r.ContainsKey("state") ? r["state"] : null);
                _stateEtag = null;
            });
        }

        public Task<List<GearItem>> LoadGearAsync(string character)
        {
            // A non-ok or empty answer gives an empty list. Transport failures still throw
            // "offline" from WriteBody or ReadJson.
            return Task.Run(() =>
            {
                var list = new List<GearItem>();
                HttpWebRequest req = NewRequest("gear.php", "POST");
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] body = Encoding.UTF8.GetBytes("character=" + Uri.EscapeDataString(character));
                req.ContentLength = body.Length;
                WriteBody(req, body);
                HttpStatusCode sc;
                var r = ReadJson(req, out sc);
                // empty list on a bad answer
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) return list;
                object o;
                if (r.TryGetValue("gear", out o))
                {
                    var arr = o as System.Collections.IEnumerable;
                    if (arr != null) foreach (object e in arr)
                    {
                        // Entries that are not objects are skipped. Type, index and level keep
                        // their defaults when the text is not an integer.
                        var d = e as Dictionary<string, object>; if (d == null) continue;
                        GearItem g = new GearItem();
                        g.Slot = Str(d, "slot"); g.Name = Str(d, "name");
                        int n; if (int.TryParse(Str(d, "type"), out n)) g.Type = n;
                        if (int.TryParse(Str(d, "index"), out n)) g.Index = n;
                        if (int.TryParse(Str(d, "level"), out n)) g.Level = n;
                        list.Add(g);
                    }
                }
                return list;
            });
        }

        // ------------------------------------------------------ battle pass

        public Task<BattlePassData> LoadBattlePassAsync()
        {
            // A bad answer returns a default BattlePassData instead of throwing, but transport
            // failures still throw.
            return Task.Run(() =>
            {
                BattlePassData d = new BattlePassData();
                HttpWebRequest req = NewRequest("battlepass.php?lang=" + LauncherText.CurrentIso, "GET");
                HttpStatusCode sc;
                var r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) return d;

                d.SeasonId = II(r, "seasonId");
                d.Points = II(r, "points");
                d.Earned = II(r, "earned");
                // MaxPoints falls back to 500 when it is missing, zero or negative, so it is
                // always positive.
                d.MaxPoints = II(r, "maxPoints"); if (d.MaxPoints <= 0) d.MaxPoints = 500;
                d.Premium = BB(r, "premium");
                d.NoSeason = BB(r, "noSeason");
                d.IsAdmin = BB(r, "isAdmin");
                d.SeasonName = SS(r, "seasonName");
                d.StartAt = SS(r, "startAt");
                d.EndAt = SS(r, "endAt");
                // DaysLeft and PremiumPrice use -1, not 0, for an absent key, so callers can tell
                // a missing value from a real zero.
                d.DaysLeft = r != null && r.ContainsKey("daysLeft") ? II(r, "daysLeft") : -1;
                d.PremiumPrice = r.ContainsKey("premiumPrice") ? II(r, "premiumPrice") : -1;

                object o;
                // Non-object entries are skipped. Each reward's tooltip data comes from
                // GameTipWindow.Read on the same row.
                if (r.TryGetValue("rewards", out o) && o is System.Collections.IEnumerable)
                    foreach (object e in (System.Collections.IEnumerable)o)
                    {
                        var rw = e as Dictionary<string, object>;
                        if (rw == null) continue;
                        d.Rewards.Add(new BpReward
                        {
                            Id = II(rw, "id"),
                            Need = II(rw, "need"),
                            Amount = II(rw, "amount"),
                            ItemType = II(rw, "itemType"),
                            ItemIndex = II(rw, "itemIndex"),
                            ItemLevel = II(rw, "itemLevel"),
                            Row = Str(rw, "row"),
                            Name = Str(rw, "name"),
                            Kind = Str(rw, "kind"),
                            Image = Str(rw, "image"),
                            ItemName = Str(rw, "itemName"),
                            Img = Str(rw, "img"),
                            Img2 = Str(rw, "img2"),
                            Claimed = BB(rw, "claimed"),
                            CanClaim = BB(rw, "canClaim"),
                            Lock = Str(rw, "lock"),
                            Bind = II(rw, "bind"),
                            Tip = GameTipWindow.Read(rw),
                        });
                    }
                // Each non-null element is added as its ToString text.
                if (r.TryGetValue("characters", out o) && o is System.Collections.IEnumerable)
                    foreach (object e in (System.Collections.IEnumerable)o) if (e != null) d.Characters.Add(e.ToString());
                return d;
            });
        }

        public Task ClaimRewardAsync(int rewardId, string character)
        {
            return Task.Run(() =>
            {
                HttpWebRequest req = NewRequest("bpclaim.php", "POST");
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] body = Encoding.UTF8.GetBytes("reward=" + rewardId + "&character=" + Uri.EscapeDataString(character));
                req.ContentLength = body.Length;
                WriteBody(req, body);
                HttpStatusCode sc;
                var r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) Throw(r);
            });
        }

        // --------------------------------------------------------------- chat

        // one roundtrip: the shell plus "me". channel and DM traffic live on their own
        // endpoints so the open conversation updates without re-pulling the whole shell
        public Task<ChatState> LoadChatAsync(bool active)
        {
            // Reads the chat shell in one answer: video limits, the caller's own profile, roles,
            // channels, members, friends, requests, blocks and DM threads. A bad answer returns an
            // empty ChatState.
            return Task.Run(() =>
            {
                ChatState st = new ChatState();
                HttpWebRequest req = NewRequest("chat.php?active=" + (active ? "1" : "0"), "GET");
                HttpStatusCode sc;
                Dictionary<string, object> r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) return st;
                Dictionary<string, object> v = r.ContainsKey("video") ? r["video"] as Dictionary<string, object> : null;
                if (v != null)
                {
                    st.VideoOn = BB(v, "on");
                    // Limits are copied only when positive, so a missing or zero value keeps
                    // ChatState's default.
                    if (II(v, "maxSeconds") > 0) st.VideoMaxSeconds = II(v, "maxSeconds");
                    if (II(v, "maxMB") > 0) st.VideoMaxMB = II(v, "maxMB");
                }

                Dictionary<string, object> me = r.ContainsKey("me") ? r["me"] as Dictionary<string, object> : null;
                if (me != null)
                {
                    st.Me.Account = Str(me, "account");
                    st.Me.NeedSetup = BB(me, "needSetup");
                    st.Me.PublicName = Str(me, "publicName");
                    st.Me.About = Str(me, "about");
                    st.Me.Presence = II(me, "presence");
                    st.Me.AvatarKind = II(me, "avatarKind");
                    st.Me.Avatar = Str(me, "avatar");
                    st.Me.Color = Str(me, "color");
                    st.Me.Frame = Str(me, "frame");
                    st.Me.Nametag = Str(me, "nametag");
                    st.Me.Roles = ReadRoleTags(me);
                    st.Me.Owner = BB(me, "owner");
                    st.Me.CanAdmin = BB(me, "canAdmin");
                    st.Me.Power = II(me, "power");
                    st.Me.Staff = BB(me, "staff");
                    st.Me.NameLocked = BB(me, "nameLocked");
                    st.Me.Banned = BB(me, "banned");
                    st.Me.Muted = BB(me, "muted");
                    st.Me.MutedUntil = Str(me, "mutedUntil");
                    Dictionary<string, object> rn = me.ContainsKey("rename") ? me["rename"] as Dictionary<string, object> : null;
                    if (rn != null) st.Me.Rename = ReadRename(rn);

                    Dictionary<string, object> perms = me.ContainsKey("perms") ? me["perms"] as Dictionary<string, object> : null;
                    // Each permission goes through Truthy, so 1, "1" and true all count as
                    // granted. A key that is repeated is overwritten.
                    if (perms != null) foreach (KeyValuePair<string, object> kv in perms) st.Me.Perms[kv.Key] = Truthy(kv.Value);
                }

                ForEach(r, "roles", delegate(Dictionary<string, object> rd)
                {
                    st.Roles.Add(new ChatRoleTag
                    {
                        Id = II(rd, "id"), Name = Str(rd, "name"), Color = Str(rd, "color"),
                        Position = II(rd, "position"), Hoist = BB(rd, "hoist"), IsDefault = BB(rd, "isDefault")
                    });
                });

                ForEach(r, "channels", delegate(Dictionary<string, object> cd)
                {
                    st.Channels.Add(new ChatChannel
                    {
                        Id = II(cd, "id"), Name = Str(cd, "name"), Topic = Str(cd, "topic"),
                        ReadOnly = BB(cd, "readOnly"), StaffOnly = BB(cd, "staffOnly"), Mentions = II(cd, "mentions")
                    });
                });
                // 0 when the key is missing or not an integer.
                st.MentionTotal = II(r, "mentionTotal");

                ForEach(r, "members", delegate(Dictionary<string, object> md) { st.Members.Add(ReadMember(md)); });
                ForEach(r, "friends", delegate(Dictionary<string, object> md) { st.Friends.Add(ReadMember(md)); });
                ForEach(r, "requests", delegate(Dictionary<string, object> rd)
                {
                    st.Requests.Add(new ChatRequest { Account = Str(rd, "account"), Name = Str(rd, "name") });
                });

                object o;
                // Blocked accounts arrive as plain strings, not objects, so they are read directly
                // instead of through ForEach.
                if (r.TryGetValue("blocks", out o) && o is System.Collections.IEnumerable)
                    foreach (object e in (System.Collections.IEnumerable)o) if (e != null) st.Blocks.Add(e.ToString());

                ForEach(r, "dms", delegate(Dictionary<string, object> dd)
                {
                    st.Dms.Add(new ChatDmThread
                    {
                        Account = Str(dd, "account"), Name = Str(dd, "name"),
                        Avatar = Str(dd, "avatar"), AvatarKind = II(dd, "avatarKind"),
                        LastId = LL(dd, "lastId"), LastBody = Str(dd, "lastBody"), LastFromMe = BB(dd, "lastFromMe"), LastAt = Str(dd, "lastAt"),
                        Unread = II(dd, "unread"), LastUnreadAt = Str(dd, "lastUnreadAt"),
                        Frame = Str(dd, "frame"), Nametag = Str(dd, "nametag")
                    });
                });
                return st;
            });
        }

        public Task<List<ChatMessage>> FetchChatAsync(string scope, string target, long after, bool active, bool seen = false, string since = null)
        {
            return Task.Run<List<ChatMessage>>(() =>
            {
                ChatMessageList list = new ChatMessageList();
                // For example, scope "dm", target "abc", after 120, active true and since "s" give
                // "chatfetch.php?scope=dm&after=120&active=1&with=abc&since=s". Any other scope
                // sends the target as "id" instead.
                string q = "chatfetch.php?scope=" + Uri.EscapeDataString(scope) + "&after=" + after + "&active=" + (active ? "1" : "0");
                q += scope == "dm" ? "&with=" + Uri.EscapeDataString(target) : "&id=" + Uri.EscapeDataString(target);
                if (seen) q += "&seen=1";
                // "since" only rides along once "after" is past 0
                if (!string.IsNullOrEmpty(since) && after > 0) q += "&since=" + Uri.EscapeDataString(since);
                HttpWebRequest req = NewRequest(q, "GET");
                HttpStatusCode sc;
                Dictionary<string, object> r = ReadJson(req, out sc);
                // Now and Changed travel on the ChatMessageList, which is returned through its
                // List<ChatMessage> base type. A bad answer returns it empty.
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) return list;
                list.Now = Str(r, "now");

                // Rows under "changed" go to the Changed list and rows under "messages" into the
                // list itself; both are parsed by ParseChatMessage.
                ForEach(r, "changed", delegate(Dictionary<string, object> md) { list.Changed.Add(ParseChatMessage(md)); });
                ForEach(r, "messages", delegate(Dictionary<string, object> md) { list.Add(ParseChatMessage(md)); });
                return list;
            });
        }

        ChatMessage ParseChatMessage(Dictionary<string, object> md)
        {
            // Maps one message row. The optional vid and file objects and the reactions and
            // mentions lists are read only when present, so a plain text message leaves those
            // fields at their defaults.
            ChatMessage cm = new ChatMessage
            {
                Id = LL(md, "id"), From = Str(md, "from"), FromName = Str(md, "fromName"),
                Color = Str(md, "color"), Rank = Str(md, "rank"), RankColor = Str(md, "rankColor"),
                AvatarKind = II(md, "avatarKind"), Avatar = Str(md, "avatar"),
                Body = Str(md, "body"), AttType = II(md, "attType"), Att = Str(md, "att"),
                AttW = II(md, "attW"), AttH = II(md, "attH"), At = Str(md, "at"),
                Edited = BB(md, "edited"), Deleted = BB(md, "deleted"), Mine = BB(md, "mine"), Owner = BB(md, "owner"),
                Frame = Str(md, "frame"), Nametag = Str(md, "nametag")
            };
            object voObj; Dictionary<string, object> vo = md.TryGetValue("vid", out voObj) ? voObj as Dictionary<string, object> : null;
            if (vo != null)
            {
                 cm.VidLeft = II(vo, "left"); cm.VidThumb = BB(vo, "thumb");
                 // Derived: true when "left" is above 0.
                 cm.VidOk = cm.VidLeft > 0;
                 // dur and size use invariant conversion. A value that does not convert keeps the
                 // default instead of failing the whole message.
                 object dv; if (vo.TryGetValue("dur", out dv) && dv != null)
                     try { cm.VidDur = Convert.ToDouble(dv, System.Globalization.CultureInfo.InvariantCulture); } catch { }
                 object sv; if (vo.TryGetValue("size", out sv) && sv != null)
                     try { cm.VidSize = Convert.ToInt64(sv, System.Globalization.CultureInfo.InvariantCulture); } catch { }
            }
            object fObj; Dictionary<string, object> fo = md.TryGetValue("file", out fObj) ? fObj as Dictionary<string, object> : null;
            if (fo != null)
            {
                cm.FileName = Str(fo, "name"); cm.FileKind = Str(fo, "kind"); cm.FileLeft = II(fo, "left");
                object fsv; if (fo.TryGetValue("size", out fsv) && fsv != null)
                    try { cm.FileSize = Convert.ToInt64(fsv, System.Globalization.CultureInfo.InvariantCulture); } catch { }
            }
            ForEach(md, "reactions", delegate(Dictionary<string, object> rd)
            {
                cm.Reactions.Add(new ChatReaction { E = Str(rd, "e"), C = II(rd, "c"), Mine = BB(rd, "mine") });
            });
            object mo; if (md.TryGetValue("mentions", out mo) && mo is System.Collections.IEnumerable)
                foreach (object e in (System.Collections.IEnumerable)mo) if (e != null) cm.Mentions.Add(e.ToString());
            return cm;
        }

        public Task<long> ChatSendAsync(string scope, string target, string body)
        {
            // Text-only overload: attType 0 with no data means no attachment fields are sent.
            return ChatSendAsync(scope, target, body, 0, "");
        }

        public Task<long> ChatSendAsync(string scope, string target, string body, int attType, string attData)
        {
            return Task.Run(() =>
            {
                string form = "scope=" + Uri.EscapeDataString(scope) + "&body=" + Uri.EscapeDataString(body);
                // A DM goes to "to" and every other scope to "id".
                form += scope == "dm" ? "&to=" + Uri.EscapeDataString(target) : "&id=" + Uri.EscapeDataString(target);
                // an attachment goes only with a known type and some data
                if ((attType == 1 || attType == 2 || attType == 3) && !string.IsNullOrEmpty(attData))
                    form += "&attType=" + attType + "&attData=" + Uri.EscapeDataString(attData);
                // Returns the new message id from the answer, or 0 when it is missing.
                return LL(ChatPostForm("chatsend.php", form), "id");
            });
        }

        public Task<ChatShopState> ChatShopAsync()
        {
            return Task.Run(() =>
            {
                // Unlike most GETs here, a bad answer throws, because ParseShopState checks ok.
                HttpWebRequest req = NewRequest("chatshop.php", "GET");
                HttpStatusCode sc;
                Dictionary<string, object> r = ReadJson(req, out sc);
                return ParseShopState(r);
            });
        }

        // buy changes the purse, so the answer carries the fresh state back in one roundtrip
        public Task<ChatShopState> ChatShopBuyAsync(int id)
        {
            return Task.Run(() => { return ParseShopState(ChatPostForm("chatshop.php", "action=buy&id=" + id)); });
        }

        public Task<ChatShopState> ChatShopEquipAsync(string kind, int id)
        {
            return Task.Run(() => { return ParseShopState(ChatPostForm("chatshop.php", "action=equip&kind=" + Uri.EscapeDataString(kind) + "&id=" + id)); });
        }

        ChatShopState ParseShopState(Dictionary<string, object> r)
        {
            // Shared by read, buy and equip, so all three throw on a non-ok answer and return the
            // same shape.
            if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) Throw(r);

            ChatShopState st = new ChatShopState();
            ForEach(r, "items", delegate(Dictionary<string, object> it)
            {
                st.Items.Add(new ChatShopItem
                {
                    Id = II(it, "id"), Kind = Str(it, "kind"), Name = Str(it, "name"), Config = Str(it, "config"),
                    Currency = Str(it, "currency"), Price = II(it, "price"), Days = II(it, "days")
                });
            });

            object o;
            // "owned" is an object keyed by item id as text. Keys that are not integers, and
            // values that are not objects, are skipped. For example, {"12": {"daysLeft": 3,
            // "active": true}} sets Owned[12].
            if (r.TryGetValue("owned", out o) && o is Dictionary<string, object>)
                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)o)
                {
                    int id; Dictionary<string, object> od = kv.Value as Dictionary<string, object>;
                    if (int.TryParse(kv.Key, out id) && od != null)
                        st.Owned[id] = new ChatShopOwned { DaysLeft = II(od, "daysLeft"), Active = BB(od, "active") };
                }
            st.EquipFrame = II(r, "equipFrame");
            st.EquipNameTag = II(r, "equipNameTag");
            if (r.TryGetValue("balances", out o) && o is Dictionary<string, object>)
                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)o)
                {
                    // A balance that does not convert to int is skipped, and the rest are still
                    // read.
                    try { st.Balances[kv.Key] = Convert.ToInt32(kv.Value); } catch { }
                }
            st.Online = BB(r, "online");
            return st;
        }

        public Task<LauncherLatest> CheckLauncherVersionAsync()
        {
            // Never throws. Answered stays false unless the server replied with ok, so callers can
            // tell "no answer" from an answer with empty fields.
            return Task.Run(() =>
            {
                LauncherLatest x = new LauncherLatest();
                try
                {
                    HttpWebRequest req = NewRequest("launcher_latest.php", "GET");
                // X-Hwid is added on top of the usual headers only here. If DiskHwid.Get throws,
                // the request goes without it.
                try { req.Headers["X-Hwid"] = DiskHwid.Get(); } catch { }
                    HttpStatusCode sc; Dictionary<string, object> r = ReadJson(req, out sc);
                    if (r != null && r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]))
                    {
                        x.Version = Str(r, "version"); x.Url = Str(r, "url"); x.Sha256 = Str(r, "sha256");
                        // maxGames wins when it is present. Otherwise, multiGame false gives 1 and
                        // multiGame true gives 0.
                        x.MaxGames = r.ContainsKey("maxGames") ? II(r, "maxGames") : (!BB(r, "multiGame") ? 1 : 0);
                        x.NoFileCheck = BB(r, "noFileCheck");
                        x.Answered = true;
                    }
                }
                catch { }
                return x;
            });
        }

        // the whole conversation-list payload, folded into the list's own heartbeat
        public Task<ChatPing> ChatPingAsync(bool active)
        {
            return Task.Run(() =>
            {
                // Ok is set only after the answer passes the ok check, so a ChatPing with Ok false
                // means the ping failed.
                ChatPing res = new ChatPing();
                HttpWebRequest req = NewRequest("chatping.php?active=" + (active ? "1" : "0"), "GET");
                HttpStatusCode sc;
                Dictionary<string, object> r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) return res;
                res.Presence = II(r, "presence");
                res.UnreadTotal = II(r, "unreadTotal");
                res.LastUnreadAt = Str(r, "lastUnreadAt");
                res.Requests = II(r, "requests");
                res.Ok = true;
                ForEach(r, "dms", delegate(Dictionary<string, object> dd)
                {
                    res.Dms.Add(new ChatPingDm
                    {
                        Account = Str(dd, "account"), Name = Str(dd, "name"),
                        LastId = LL(dd, "lastId"), LastFromMe = BB(dd, "lastFromMe"),
                        Unread = II(dd, "unread"), LastUnreadAt = Str(dd, "lastUnreadAt")
                    });
                });
                return res;
            });
        }

        // null when there is no translation
        public Task<string> TranslateAsync(string text, string toLang)
        {
            return Task.Run(() =>
            {
                // Empty text returns null without a request. Server refusals also return null, but
                // transport failures still throw "offline".
                if (string.IsNullOrEmpty(text)) return null;
                HttpWebRequest req = NewRequest("translate.php", "POST");
                // Sixty-second timeouts replace the 15-second defaults.
                req.Timeout = 60000;
                req.ReadWriteTimeout = 60000;
                req.ContentType = "application/x-www-form-urlencoded";
                string form = "q=" + Uri.EscapeDataString(text) + "&to=" + Uri.EscapeDataString(toLang ?? "en");
                byte[] body = Encoding.UTF8.GetBytes(form);
                req.ContentLength = body.Length;
                WriteBody(req, body);

                HttpStatusCode sc;
                var r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) return null;
                return Str(r, "text");
            });
        }

        public Task ChatSetupAsync(string name, int avatarKind, string avatar)
        {
            return Task.Run(() =>
            {
                string form = "action=setup&name=" + Uri.EscapeDataString(name);
                // Avatar fields are sent only for kind 1 or 2 with a non-empty avatar. Any other
                // combination sends just the name.
                if (avatarKind == 2 && !string.IsNullOrEmpty(avatar)) form += "&avatarKind=2&avatar=" + Uri.EscapeDataString(avatar);
                else if (avatarKind == 1 && !string.IsNullOrEmpty(avatar)) form += "&avatarKind=1&avatar=" + Uri.EscapeDataString(avatar);
                ChatPostForm("chatprofile.php", form);
            });
        }

        public Task<ChatRenameInfo> ChatRenameAsync(string name)
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> r = ChatPostForm("chatprofile.php", "action=rename&name=" + Uri.EscapeDataString(name));
                // ChatPostForm never returns null, so r is safe to read. A missing rename block
                // gives a default ChatRenameInfo rather than null.
                Dictionary<string, object> rn = r.ContainsKey("rename") ? r["rename"] as Dictionary<string, object> : null;
                if (rn == null) return new ChatRenameInfo();
                return ReadRename(rn);
            });
        }

        public Task ChatProfileActionAsync(string form)
        {
            // Sends a ready-made form as it is, so the caller must escape the values.
            return Task.Run(() => { ChatPostForm("chatprofile.php", form); });
        }

        public Task<string> ReportMessageAsync(long id)
        {
            // Returns the "status" text, or "" when absent.
            return Task.Run(() => { return Str(ChatPostForm("chatprofile.php", "action=report&id=" + id), "status"); });
        }

        public Task<List<ChatReaction>> ReactAsync(long id, string emoji)
        {
            return Task.Run(() =>
            {
                // Returns the message's reaction list from the answer, which is empty when absent.
                Dictionary<string, object> r = ChatPostForm("chatreact.php", "id=" + id + "&emoji=" + Uri.EscapeDataString(emoji));
                List<ChatReaction> outl = new List<ChatReaction>();
                ForEach(r, "reactions", delegate(Dictionary<string, object> rd)
                {
                    outl.Add(new ChatReaction { E = Str(rd, "e"), C = II(rd, "c"), Mine = BB(rd, "mine") });
                });
                return outl;
            });
        }

        public Task ChatModActionAsync(string form)
        {
            // Same pattern as ChatProfileActionAsync, but against the moderation endpoint. The
            // caller builds and escapes the form.
            return Task.Run(() => { ChatPostForm("chatmod.php", form); });
        }

        public Task<string[]> ChatWhoisAsync(string who)
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> r = ChatPostForm("chatmod.php", "action=whois&who=" + Uri.EscapeDataString(who));
                // Returns {login, created}, each "" when missing.
                return new string[] { Str(r, "login"), Str(r, "created") };
            });
        }

        public Task<string> DonateUrlAsync(int amount)
        {
            return Task.Run(() =>
            {
                // The amount is sent as a plain integer, and the payment link comes back as "url".
                Dictionary<string, object> r = ChatPostForm("donate.php", "amount=" + amount);
                return Str(r, "url");
            });
        }

        public Task<ShopData> LoadPackagesAsync()
        {
            return Task.Run(() =>
            {
                // A bad answer gives an empty ShopData with no rate table. On success the rates
                // come from LoadFx, which may reuse a cached table.
                ShopData sd = new ShopData();
                HttpWebRequest req = NewRequest("packages.php?lang=" + LauncherText.CurrentIso, "GET");
                HttpStatusCode sc;
                var r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) return sd;
                sd.IsAdmin = BB(r, "isAdmin");
                sd.ResetIn = II(r, "resetIn");
                // The currency falls back to "USD" when the answer leaves it empty.
                sd.Currency = Str(r, "currency"); if (sd.Currency == "") sd.Currency = "USD";
                sd.VipTier = II(r, "vipTier");

                ForEach(r, "packages", delegate(Dictionary<string, object> p) { sd.Packages.Add(ReadPackage(p)); });
                sd.Fx = LoadFx();
                return sd;
            });
        }

        /// <summary>
        /// Time of the last rate fetch attempt, successful or not. It is static like _fx.
        /// </summary>
        static DateTime _fxAt = DateTime.MinValue;
        // 6 h cache, retried after 10 min while there is none; keeps the last good table
        Dictionary<string, double> LoadFx()
        {
            // For example, a good table fetched at 12:00 is reused until 18:00 (360 minutes). If
            // the first fetch at 12:00 fails, the next try is at 12:10. If a refresh fails while a
            // table exists, the old table stays and the next try waits another 6 hours.
            if ((_fx != null && (DateTime.UtcNow - _fxAt).TotalMinutes < 360) || (_fx == null && (DateTime.UtcNow - _fxAt).TotalMinutes < 10)) return _fx;
            // Stamped before the fetch, so a failing fetch is not retried on every call.
            _fxAt = DateTime.UtcNow;
            try
            {
                HttpStatusCode sc;
                var r = ReadJson(NewRequest("fx.php", "GET"), out sc);
                var rates = (r != null && BB(r, "ok") && r.ContainsKey("rates")) ? r["rates"] as Dictionary<string, object> : null;
                if (rates != null)
                {
                    var t = new Dictionary<string, double>();
                    foreach (var kv in rates)
                    {
                        double v;
                        // Rates that do not convert, or are not positive, are dropped one by one.
                        try { v = Convert.ToDouble(kv.Value, System.Globalization.CultureInfo.InvariantCulture); } catch { continue; }
                        if (v > 0) t[kv.Key] = v;
                    }
                    // A table without EUR is rejected whole, and the previous table is kept.
                    if (t.ContainsKey("EUR")) _fx = t;
                }
            }
            catch { }
            return _fx;
        }

        public Task<string> BuyPackUrlAsync(int pack, string character)
        {
            return Task.Run(() =>
            {
                string form = "pack=" + pack;
                // The character is sent only when one is given. The method returns "url", or ""
                // when absent.
                if (!string.IsNullOrEmpty(character)) form += "&char=" + Uri.EscapeDataString(character);
                Dictionary<string, object> r = ChatPostForm("buypack.php", form);
                return Str(r, "url");
            });
        }

        public Task<ClaimResult> ClaimPackAsync(int pack, string character)
        {
            return Task.Run(() =>
            {
                string form = "pack=" + pack;
                if (!string.IsNullOrEmpty(character)) form += "&char=" + Uri.EscapeDataString(character);
                ClaimResult x = new ClaimResult();
                // Turns every failure into a ClaimResult instead of an exception. An ApiException
                // keeps its code and message; anything else becomes "offline" with no message.
                try { Dictionary<string, object> r = ChatPostForm("claimpack.php", form); x.Ok = true; x.Message = Str(r, "message"); }
                catch (ApiException ex) { x.Ok = false; x.Error = ex.Code ?? ""; x.Message = ex.Message ?? ""; }
                catch { x.Ok = false; x.Error = "offline"; }
                return x;
            });
        }

        // ------------------------------------------- shop admin

        // caps keyed by item code, refreshed with every list response
        public Dictionary<int, ItemCaps> ShopCaps = new Dictionary<int, ItemCaps>();

        public Task<List<ShopPackage>> ShopAdminListAsync()
        {
            return Task.Run(() =>
            {
                // Lists packages for the shop editor and rebuilds ShopCaps from the same answer.
                // The old map is replaced, not merged, so item codes absent from "caps" lose their
                // entry.
                Dictionary<string, object> r = ChatPostForm("packages_admin.php", "action=list");
                List<ShopPackage> list = new List<ShopPackage>();
                ForEach(r, "packages", delegate(Dictionary<string, object> p) { list.Add(ReadPackage(p)); });
                var caps = new Dictionary<int, ItemCaps>();
                object o;
                if (r != null && r.TryGetValue("caps", out o) && o is Dictionary<string, object>)
                    foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)o)
                    {
                        // Caps arrive keyed by item code as text. Non-integer keys and non-object
                        // values are skipped. Each capability flag is true for any non-zero
                        // integer.
                        int code; if (!int.TryParse(kv.Key, out code)) continue;
                        var cd = kv.Value as Dictionary<string, object>; if (cd == null) continue;
                        caps[code] = new ItemCaps { Section = II(cd, "section"), MaxLevel = II(cd, "maxLevel"),
                            CanSkill = II(cd, "canSkill") != 0, CanLuck = II(cd, "canLuck") != 0, CanOption = II(cd, "canOption") != 0, CanExc = II(cd, "canExc") != 0, CanSocket = II(cd, "canSocket") != 0, Tips = StrList(cd, "tips") };
                    }
                ShopCaps = caps;
                return list;
            });
        }

        public Task<List<ShopPackage>> ShopAdminSaveAsync(ShopPackage p)
        {
            return Task.Run(() =>
            {
                // The package and its rewards are serialized with JavaScriptSerializer and sent as
                // one escaped form field. The server answers with the full package list, which is
                // returned.
                var obj = new Dictionary<string, object>
                {
                    { "id", p.Id }, { "title", p.Title }, { "subtitle", p.Subtitle }, { "highlight", p.Highlight },
                    { "price", p.Price }, { "dailyLimit", p.DailyLimit }, { "enabled", p.Enabled }, { "sort", p.Sort }, { "period", p.Period }, { "minVip", p.MinVip }
                };
                var rewards = new List<Dictionary<string, object>>();
                // Each reward goes out under the same short keys ReadPackage reads back, such as
                // "dur" for ItemDur, so a saved package round-trips.
                foreach (ShopReward r in p.Rewards)
                    rewards.Add(new Dictionary<string, object>
                    {
                        { "kind", r.Kind }, { "code", r.Code }, { "level", r.Level }, { "qty", r.Qty }, { "dur", r.ItemDur }, { "icon", r.Icon },
                        { "label", r.Label }, { "img", r.Img }, { "img2", r.Img2 }, { "skill", r.Skill }, { "luck", r.Luck }, { "opt", r.Opt }, { "exc", r.Exc }, { "anc", r.Anc }, { "bind", r.Bind }
                    });
                obj["rewards"] = rewards;
                string json = _json.Serialize(obj);
                Dictionary<string, object> resp = ChatPostForm("packages_admin.php", "action=save&data=" + Uri.EscapeDataString(json));
                List<ShopPackage> list = new List<ShopPackage>();
                ForEach(resp, "packages", delegate(Dictionary<string, object> pk) { list.Add(ReadPackage(pk)); });
                return list;
            });
        }

        public Task<List<ShopPackage>> ShopAdminDeleteAsync(int id)
        {
            return Task.Run(() =>
            {
                // Returns the package list from the answer, so the editor can reload without a
                // separate list call.
                Dictionary<string, object> r = ChatPostForm("packages_admin.php", "action=delete&id=" + id);
                List<ShopPackage> list = new List<ShopPackage>();
                ForEach(r, "packages", delegate(Dictionary<string, object> p) { list.Add(ReadPackage(p)); });
                return list;
            });
        }

        // ------------------------------------------- battle pass admin (bpadmin_api.php)

        BpAdminData ReadBpAdmin(Dictionary<string, object> d)
        {
            // Null input gives an empty BpAdminData. Every battle pass admin call returns the
            // whole editor state through here.
            var r = new BpAdminData();
            if (d == null) return r;
            r.CurSeason = II(d, "curSeason");
            ForEach(d, "seasons", delegate(Dictionary<string, object> s)
            {
                r.Seasons.Add(new BpSeasonAdmin { Id = II(s, "id"), Name = Str(s, "name"), Start = Str(s, "start"),
                    End = Str(s, "end"), MaxPoints = II(s, "maxPoints"), Active = BB(s, "active") });
            });
            ForEach(d, "rewards", delegate(Dictionary<string, object> x)
            {
                var w = new BpRewardAdmin { Id = II(x, "id"), Row = Str(x, "row"), Need = II(x, "need"), Name = Str(x, "name"), Kind = Str(x, "kind"),
                    Amount = II(x, "amount"), ItemType = II(x, "itemType"), ItemIndex = II(x, "itemIndex"), ItemLevel = II(x, "itemLevel"), ItemDur = II(x, "itemDur"),
                    Skill = II(x, "skill"), Luck = II(x, "luck"), OptAdd = II(x, "optadd"), Exc = II(x, "exc"), OptSet = II(x, "optset"),
                    OptHarmony = II(x, "optharmony"), OptEx = II(x, "optex"), SockBonus = II(x, "sockbonus"), Bind = II(x, "bind"), Enabled = BB(x, "enabled"), Img = Str(x, "img"), Img2 = Str(x, "img2") };
                object so; if (x.TryGetValue("sock", out so) && so is System.Collections.IEnumerable)
                {
                    // Reads at most five socket values into Sock[0] to Sock[4]. A null element is
                    // parsed as "255", and any non-integer becomes 0. For example, [1, null, "x"]
                    // fills 1, 255 and 0.
                    int k = 0; foreach (object e in (System.Collections.IEnumerable)so) { if (k > 4) break; int n; int.TryParse(e == null ? "255" : e.ToString(), out n); w.Sock[k++] = n; }
                }
                r.Rewards.Add(w);
            });
            ForEach(d, "catalog", delegate(Dictionary<string, object> c)
            {
                // Each catalog type carries its own item list. Non-object items are skipped, and
                // each flag is true for any non-zero integer.
                var t = new BpCatType { Type = II(c, "type"), Label = Str(c, "label") };
                object io; if (c.TryGetValue("items", out io) && io is System.Collections.IEnumerable)
                    foreach (object e in (System.Collections.IEnumerable)io)
                    {
                        var it = e as Dictionary<string, object>; if (it == null) continue;
                        t.Items.Add(new BpCatItem { Idx = II(it, "idx"), Name = Str(it, "name"), MaxLevel = II(it, "maxLevel"),
                            CanSkill = II(it, "canSkill") != 0, CanLuck = II(it, "canLuck") != 0, CanOption = II(it, "canOption") != 0, CanExc = II(it, "canExc") != 0, CanSocket = II(it, "canSocket") != 0, Tips = StrList(it, "tips") });
                    }
                r.Catalog.Add(t);
            });
            return r;
        }

        public Task<BpAdminData> BpAdminListAsync(int season = 0)
        {
            // The season number is always sent, including the default 0.
            return Task.Run(() => ReadBpAdmin(ChatPostForm("bpadmin_api.php", "action=list&season=" + season)));
        }

        public Task<BpAdminData> BpNewSeasonAsync(string name)
        {
            return Task.Run(() => ReadBpAdmin(ChatPostForm("bpadmin_api.php", "action=new_season&name=" + Uri.EscapeDataString(name ?? ""))));
        }

        public Task<BpAdminData> BpSaveSeasonAsync(BpSeasonAdmin s)
        {
            // Active is sent as 1 only when it equals true. Text fields are escaped, and a null is
            // sent as empty.
            return Task.Run(() => ReadBpAdmin(ChatPostForm("bpadmin_api.php", "action=save_season&season=" + s.Id + "&name=" + Uri.EscapeDataString(s.Name ?? "")
                + "&start=" + Uri.EscapeDataString(s.Start ?? "") + "&end=" + Uri.EscapeDataString(s.End ?? "") + "&maxpoints=" + s.MaxPoints + "&active=" + (s.Active == true ? 1 : 0))));
        }

        public Task<BpAdminData> BpDelSeasonAsync(int season, string confirm)
        {
            // The confirm text is sent escaped, with a null sent as empty.
            return Task.Run(() => ReadBpAdmin(ChatPostForm("bpadmin_api.php", "action=del_season&season=" + season + "&confirm=" + Uri.EscapeDataString(confirm ?? ""))));
        }

        public Task<BpAdminData> BpAddRewardAsync(int season, BpRewardAdmin r)
        {
            return Task.Run(() =>
            {
                // A null Row defaults to "Free" and a null Kind to "Item". Numbers go in
                // unescaped.
                string f = "action=add_reward&season=" + season + "&row=" + Uri.EscapeDataString(r.Row ?? "Free") + "&need=" + r.Need
                    + "&kind=" + Uri.EscapeDataString(r.Kind ?? "Item") + "&amount=" + r.Amount + "&itemType=" + r.ItemType + "&itemIndex=" + r.ItemIndex + "&itemLevel=" + r.ItemLevel
                    + "&itemDur=" + r.ItemDur + "&skill=" + r.Skill + "&luck=" + r.Luck + "&optadd=" + r.OptAdd + "&exc=" + r.Exc + "&optset=" + r.OptSet + "&optharmony=" + r.OptHarmony + "&optex=" + r.OptEx + "&sockbonus=" + r.SockBonus + "&bind=" + r.Bind
                    + "&img=" + Uri.EscapeDataString(r.Img ?? "") + "&img2=" + Uri.EscapeDataString(r.Img2 ?? "");
                // Sockets go as sock0 to sock4, reading exactly five entries of r.Sock.
                for (int k = 0; k < 5; k++) f += "&sock" + k + "=" + r.Sock[k];
                return ReadBpAdmin(ChatPostForm("bpadmin_api.php", f));
            });
        }

        public Task<BpAdminData> BpUpdateRewardAsync(int id, BpRewardAdmin r)
        {
            return Task.Run(() =>
            {
                // Mirrors the add form, but addresses the reward by id instead of by season.
                string f = "action=update_reward&id=" + id + "&row=" + Uri.EscapeDataString(r.Row ?? "Free") + "&need=" + r.Need
                    + "&kind=" + Uri.EscapeDataString(r.Kind ?? "Item") + "&amount=" + r.Amount + "&itemType=" + r.ItemType + "&itemIndex=" + r.ItemIndex + "&itemLevel=" + r.ItemLevel
                    + "&itemDur=" + r.ItemDur + "&skill=" + r.Skill + "&luck=" + r.Luck + "&optadd=" + r.OptAdd + "&exc=" + r.Exc + "&optset=" + r.OptSet + "&optharmony=" + r.OptHarmony + "&optex=" + r.OptEx + "&sockbonus=" + r.SockBonus + "&bind=" + r.Bind
                    + "&img=" + Uri.EscapeDataString(r.Img ?? "") + "&img2=" + Uri.EscapeDataString(r.Img2 ?? "");
                for (int k = 0; k < 5; k++) f += "&sock" + k + "=" + r.Sock[k];
                return ReadBpAdmin(ChatPostForm("bpadmin_api.php", f));
            });
        }

        public Task<BpAdminData> BpDelRewardAsync(int id) { return Task.Run(() => ReadBpAdmin(ChatPostForm("bpadmin_api.php", "action=del_reward&id=" + id))); }
        public Task<BpAdminData> BpToggleRewardAsync(int id) { return Task.Run(() => ReadBpAdmin(ChatPostForm("bpadmin_api.php", "action=toggle_reward&id=" + id))); }

        public Task<string> BpUploadImageAsync(string filePath, int itemType, int itemIndex, string slot = null)
        {
            return Task.Run(() =>
            {
                // Builds the multipart body by hand: the text parts action, imgType, imgIndex and
                // an optional imgSlot, then the file part, then the closing boundary. It returns
                // the stored file name from the answer.
                HttpWebRequest req = NewRequest("bpadmin_api.php", "POST");
                // The boundary comes from the current tick count in hex, so it differs per call;
                // it must not occur inside the file bytes.
                string boundary = "----AlnoVioBp" + DateTime.Now.Ticks.ToString("x");
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                string fileName = Path.GetFileName(filePath);
                byte[] fileBytes = File.ReadAllBytes(filePath);
                Func<string, string> head = delegate(string name) { return "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"\r\n\r\n"; };
                StringBuilder pre = new StringBuilder();
                pre.Append(head("action")).Append("upload_img\r\n");
                pre.Append(head("imgType")).Append(itemType).Append("\r\n");
                pre.Append(head("imgIndex")).Append(itemIndex).Append("\r\n");
                if (!string.IsNullOrEmpty(slot)) pre.Append(head("imgSlot")).Append(slot).Append("\r\n");
                pre.Append("--").Append(boundary).Append("\r\n");
                pre.Append("Content-Disposition: form-data; name=\"imgfile\"; filename=\"").Append(fileName).Append("\"\r\n");
                pre.Append("Content-Type: application/octet-stream\r\n\r\n");
                byte[] preB = Encoding.UTF8.GetBytes(pre.ToString());
                byte[] postB = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                // ContentLength must equal the exact sum of the three arrays written below.
                req.ContentLength = preB.Length + fileBytes.Length + postB.Length;
                // This write is not wrapped like WriteBody, so a network failure here surfaces as
                // a raw WebException or IOException rather than "offline".
                using (Stream s = req.GetRequestStream()) { s.Write(preB, 0, preB.Length); s.Write(fileBytes, 0, fileBytes.Length); s.Write(postB, 0, postB.Length); }
                HttpStatusCode sc;
                var r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) Throw(r);
                return Str(r, "file");
            });
        }

        // -------------------------------------------------- reward characters (rewardcp_api.php)

        static RcInfo ReadRcInfo(Dictionary<string, object> d)
        {
            // Sender, online players, the item catalog and stats all come from one answer. Each
            // item's flags are true for any non-zero integer.
            RcInfo info = new RcInfo { Sender = Str(d, "sender") };
            ForEach(d, "online", delegate(Dictionary<string, object> o) { info.Online.Add(ReadRcOnline(o)); });
            ForEach(d, "items", delegate(Dictionary<string, object> it)
            {
                info.Items.Add(new RcItem { Code = II(it, "code"), Name = Str(it, "name"), Section = II(it, "section"),
                    MaxLevel = II(it, "maxLevel"), CanSkill = II(it, "canSkill") != 0, CanLuck = II(it, "canLuck") != 0,
                    CanOption = II(it, "canOption") != 0, CanExc = II(it, "canExc") != 0, CanSocket = II(it, "canSocket") != 0, Tips = StrList(it, "tips") });
            });
            // A missing "stats" object gives an RcStats with every count at 0.
            info.Stats = ReadRcStats(d.ContainsKey("stats") ? d["stats"] as Dictionary<string, object> : null);
            return info;
        }

        static RcOnline ReadRcOnline(Dictionary<string, object> o)
        {
            return new RcOnline { Account = Str(o, "account"), Name = Str(o, "name"), Ip = Str(o, "ip"), Since = Str(o, "since") };
        }

        static RcStats ReadRcStats(Dictionary<string, object> s)
        {
            var x = new RcStats();
            // Counts stay 0 when s is null or a key is missing.
            if (s != null) { x.Online = II(s, "online"); x.Waiting = II(s, "waiting"); x.Sends = II(s, "sends"); x.Items = II(s, "items"); }
            return x;
        }

        static RcLogEntry ReadRcLog(Dictionary<string, object> r)
        {
            // Maps one send-log row. Cancelled and Waiting stay integers here, as the server sends
            // them.
            return new RcLogEntry { Batch = II(r, "batch"), At = Str(r, "at"), Admin = Str(r, "admin"), Ip = Str(r, "ip"), Sender = Str(r, "sender"),
                Target = Str(r, "target"), TargetInfo = Str(r, "targetInfo"), Recipients = II(r, "recipients"), Subject = Str(r, "subject"), Body = Str(r, "body"),
                ItemCode = II(r, "itemCode"), ItemName = Str(r, "itemName"), ItemLevel = II(r, "itemLevel"), ItemText = Str(r, "itemText"),
                WCoinC = II(r, "wcoinc"), WCoinP = II(r, "wcoinp"), GoblinP = II(r, "goblinp"), Zen = II(r, "zen"),
                Cancelled = II(r, "cancelled"), CancelledBy = Str(r, "cancelledBy"), Waiting = II(r, "waiting") };
        }

        public Task<RcInfo> RewardCpInfoAsync()
        {
            // One call returns everything the reward panel needs, through ReadRcInfo.
            return Task.Run(() => ReadRcInfo(ChatPostForm("rewardcp_api.php", "action=info")));
        }

        public Task<List<RcLogEntry>> RewardCpLogAsync()
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("rewardcp_api.php", "action=log");
                List<RcLogEntry> list = new List<RcLogEntry>();
                // Non-object log rows are skipped.
                ForEach(d, "log", delegate(Dictionary<string, object> r) { list.Add(ReadRcLog(r)); });
                return list;
            });
        }

        public Task<RcSendResult> RewardCpSendAsync(RcSendReq r)
        {
            return Task.Run(() =>
            {
                System.Text.StringBuilder f = new System.Text.StringBuilder("action=send");
                // A null target defaults to "character". The other text fields are escaped, and a
                // null is sent as empty.
                f.Append("&target=").Append(Uri.EscapeDataString(r.Target ?? "character"));
                f.Append("&charname=").Append(Uri.EscapeDataString(r.CharName ?? ""));
                f.Append("&all_days=").Append(r.AllDays).Append("&all_level=").Append(r.AllLevel);
                f.Append("&sender=").Append(Uri.EscapeDataString(r.Sender ?? ""));
                f.Append("&subject=").Append(Uri.EscapeDataString(r.Subject ?? ""));
                f.Append("&body=").Append(Uri.EscapeDataString(r.Body ?? ""));
                f.Append("&expire=").Append(r.Expire);
                f.Append("&wcoinc=").Append(r.WCoinC).Append("&wcoinp=").Append(r.WCoinP);
                f.Append("&goblinp=").Append(r.GoblinP).Append("&zen=").Append(r.Zen);
                f.Append("&itemcode=").Append(r.ItemCode).Append("&itemlevel=").Append(r.ItemLevel).Append("&itemdur=").Append(r.ItemDur);
                f.Append("&skill=").Append(r.Skill).Append("&luck=").Append(r.Luck).Append("&addopt=").Append(r.AddOpt);
                // The main item's six Exc flags go as exc0 to exc5, each 1 or 0.
                for (int k = 0; k < 6; k++) f.Append("&exc").Append(k).Append("=").Append(r.Exc[k] ? 1 : 0);
                f.Append("&ancient=").Append(r.Ancient).Append("&harmony=").Append(r.Harmony);
                for (int k = 0; k < 5; k++) f.Append("&socket").Append(k).Append("=").Append(r.Socket[k]);
                f.Append("&socketbonus=").Append(r.SockBonus);
                f.Append("&bind=").Append(r.Bind);
                f.Append("&vip_tier=").Append(r.VipTier).Append("&vip_days=").Append(r.VipDays);
                f.Append("&confirmed=").Append(r.Confirmed ? 1 : 0);
                // pack: further items, "code,level,dur,skill,luck,addopt,exc,ancient,harmony,s0..s4,sockbonus,bind" joined with ";"
                if (r.Extra != null && r.Extra.Count > 0)
                {
                    var parts = new List<string>();
                    foreach (RcSendReq x in r.Extra)
                    {
                        // Extra items pack the same six flags into one bitmask, with bit k for
                        // flag k. For example, flags true, false, true and the rest false give 1 |
                        // 4 = 5.
                        int ex = 0; for (int k = 0; k < 6; k++) if (x.Exc[k]) ex |= 1 << k;
                        parts.Add(string.Join(",", new string[] { x.ItemCode.ToString(), x.ItemLevel.ToString(), x.ItemDur.ToString(), x.Skill.ToString(), x.Luck.ToString(), x.AddOpt.ToString(), ex.ToString(), x.Ancient.ToString(), x.Harmony.ToString(),
                            x.Socket[0].ToString(), x.Socket[1].ToString(), x.Socket[2].ToString(), x.Socket[3].ToString(), x.Socket[4].ToString(), x.SockBonus.ToString(), x.Bind.ToString() }));
                    }
                    // Rows are joined with ';' and fields with ','. The whole string is escaped
                    // once as the "extra" field.
                    f.Append("&extra=").Append(Uri.EscapeDataString(string.Join(";", parts.ToArray())));
                }
                Dictionary<string, object> d = ChatPostForm("rewardcp_api.php", f.ToString());
                // Sent and Batch are 0 when missing. The online list and stats come back with the
                // answer, so the panel updates from this one call.
                var res = new RcSendResult { Sent = II(d, "sent"), Batch = II(d, "batch") };
                ForEach(d, "online", delegate(Dictionary<string, object> o) { res.Online.Add(ReadRcOnline(o)); });
                res.Stats = ReadRcStats(d.ContainsKey("stats") ? d["stats"] as Dictionary<string, object> : null);
                return res;
            });
        }

        public Task<int> RewardCpCancelAsync(int batch)
        {
            // Returns the "removed" count, or 0 when it is missing.
            return Task.Run(() => II(ChatPostForm("rewardcp_api.php", "action=cancel&batch=" + batch), "removed"));
        }

        static ShopReward ReadCalReward(Dictionary<string, object> r)
        {
            // Maps one calendar reward for display. Its tooltip data comes from GameTipWindow.Read
            // on the same row.
            return new ShopReward { Kind = Str(r, "kind"), Code = II(r, "code"), Level = II(r, "level"), Qty = II(r, "qty"), ItemDur = II(r, "dur"),
                Icon = Str(r, "icon"), Label = Str(r, "label"), Name = Str(r, "name"), Img = Str(r, "img"), Img2 = Str(r, "img2"), Tip = GameTipWindow.Read(r) };
        }

        public Task<CalMonth> CalendarGetAsync(int year, int month)
        {
            return Task.Run(() =>
            {
                // The language travels in the query string, while year and month go in the POST
                // body.
                Dictionary<string, object> d = ChatPostForm("calendar_get.php?lang=" + LauncherText.CurrentIso, "year=" + year + "&month=" + month);
                var m = new CalMonth { Year = II(d, "year"), Month = II(d, "month"), Today = Str(d, "today"), VipTier = II(d, "vipTier"),
                    VipLevel = II(d, "vipLevel"), IsAdmin = BB(d, "isAdmin"), TodayClaimed = BB(d, "todayClaimed"), TodayClaimable = BB(d, "todayClaimable") };
                ForEach(d, "days", delegate(Dictionary<string, object> dd)
                {
                    // Each day's rewards are read through ReadCalReward, the same mapper used for
                    // todayRewards.
                    var day = new CalDay { Date = Str(dd, "date"), HasReward = BB(dd, "hasReward"), Special = BB(dd, "special"),
                        Claimed = BB(dd, "claimed"), Count = II(dd, "count"),
                        DoubleVip = II(dd, "doubleVip"), Doubled = BB(dd, "doubled") };
                    ForEach(dd, "rewards", delegate(Dictionary<string, object> r) { day.Rewards.Add(ReadCalReward(r)); });
                    m.Days.Add(day);
                });
                ForEach(d, "todayRewards", delegate(Dictionary<string, object> r) { m.TodayRewards.Add(ReadCalReward(r)); });
                return m;
            });
        }

        public Task<CalClaimResult> CalendarClaimAsync(string ch)
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("calendar_claim.php", "char=" + Uri.EscapeDataString(ch ?? ""));
                // Every field reads 0, false or "" when the answer lacks it.
                return new CalClaimResult { Claimed = BB(d, "claimed"), Message = Str(d, "message"), Date = Str(d, "date"),
                    Tier = II(d, "tier"), Wc = II(d, "wc"), Wp = II(d, "wp"), Wg = II(d, "wg"), Letters = II(d, "letters"), Vip = Str(d, "vip"), Char = Str(d, "char"),
                    Doubled = BB(d, "doubled"), DoubleVip = II(d, "doubleVip") };
            });
        }

        static CalAdminReward ReadCalAdminReward(Dictionary<string, object> r, int tier)
        {
            // The tier is not in the row; the caller supplies it.
            return new CalAdminReward { Tier = tier, Kind = Str(r, "kind"), Code = II(r, "code"), Level = II(r, "level"), Qty = II(r, "qty"), Dur = II(r, "dur"),
                Skill = II(r, "skill"), Luck = II(r, "luck"), Opt = II(r, "opt"), Exc = II(r, "exc"), Anc = II(r, "anc"), Harmony = II(r, "harmony"),
                OptionEx = II(r, "optionEx"), Bind = II(r, "bind"), Icon = Str(r, "icon"), Label = Str(r, "label"), Img = Str(r, "img"), Img2 = Str(r, "img2"), Sort = II(r, "sort"), Name = Str(r, "name") };
        }

        // tiers arrive either as an object keyed "0".."3" or as a list
        public Task<CalAdminDay> CalendarAdminDayAsync(string date)
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("calendar_admin.php", "action=day&date=" + Uri.EscapeDataString(date));
                var cd = new CalAdminDay { Date = Str(d, "date") };
                Dictionary<string, object> meta = d.ContainsKey("meta") ? d["meta"] as Dictionary<string, object> : null;
                if (meta != null) { cd.Special = BB(meta, "special"); cd.Note = Str(meta, "note"); cd.DoubleVip = II(meta, "doubleVip"); }
                // For example, {"0": [...], "2": [...]} fills tiers 0 and 2, and a list of two
                // arrays fills tiers 0 and 1. Anything past tier 3 is ignored either way.
                object tiersObj = d.ContainsKey("tiers") ? d["tiers"] : null;
                Dictionary<string, object> tiersMap = tiersObj as Dictionary<string, object>;
                System.Collections.IList tiersList = tiersMap == null ? tiersObj as System.Collections.IList : null;
                // Expects cd.Tiers to hold lists at indexes 0 through 3.
                if (tiersMap != null || tiersList != null) for (int t = 0; t <= 3; t++)
                    {
                        object arr = null;
                        if (tiersMap != null) tiersMap.TryGetValue(t.ToString(), out arr);
                        else if (t < tiersList.Count) arr = tiersList[t];
                        if (arr is System.Collections.IEnumerable)
                            foreach (object o in (System.Collections.IEnumerable)arr)
                            {
                                var r = o as Dictionary<string, object>; if (r == null) continue;
                                cd.Tiers[t].Add(ReadCalAdminReward(r, t));
                            }
                    }
                return cd;
            });
        }

        public Task<int> CalendarAdminSaveAsync(string date, bool special, string note, List<CalAdminReward> all, int doubleVip = -1)
        {
            return Task.Run(() =>
            {
                // All of the day's rewards go as one JSON array, each row carrying its own tier.
                object[] arr = new object[all.Count];
                for (int k = 0; k < all.Count; k++)
                {
                    CalAdminReward r = all[k];
                    arr[k] = new Dictionary<string, object>
                    {
                        { "tier", r.Tier }, { "kind", r.Kind }, { "code", r.Code }, { "level", r.Level }, { "qty", r.Qty }, { "dur", r.Dur },
                        { "skill", r.Skill }, { "luck", r.Luck }, { "opt", r.Opt }, { "exc", r.Exc }, { "anc", r.Anc }, { "harmony", r.Harmony },
                        { "optionEx", r.OptionEx }, { "bind", r.Bind },
                        { "icon", r.Icon }, { "label", r.Label }, { "img", r.Img }, { "img2", r.Img2 }, { "sort", r.Sort }
                    };
                }
                string json = _json.Serialize(arr);
                var form = new StringBuilder("action=save");
                form.Append("&date=").Append(Uri.EscapeDataString(date ?? ""));
                form.Append("&special=").Append(special ? 1 : 0);
                form.Append("&note=").Append(Uri.EscapeDataString(note ?? ""));
                // doubleVip is sent only when it is 0 or more, so the default -1 leaves it out.
                // The method returns the integer under "rewards" in the answer.
                if (doubleVip >= 0) form.Append("&doubleVip=").Append(doubleVip);
                form.Append("&rewards=").Append(Uri.EscapeDataString(json));
                return II(ChatPostForm("calendar_admin.php", form.ToString()), "rewards");
            });
        }

        // ---------------------------------------------------- Code Redeem (redeem_do.php, redeem_admin.php)

        public Task<RedeemResult> RedeemDoAsync(string code, string ch)
        {
            return Task.Run(() =>
            {
                // The answer's code and char echo back what was redeemed; missing numbers read as
                // 0.
                Dictionary<string, object> d = ChatPostForm("redeem_do.php", "code=" + Uri.EscapeDataString(code ?? "") + "&char=" + Uri.EscapeDataString(ch ?? ""));
                return new RedeemResult { Redeemed = BB(d, "redeemed"), Message = Str(d, "message"), Code = Str(d, "code"), Wc = II(d, "wc"), Wp = II(d, "wp"), Wg = II(d, "wg"), Letters = II(d, "letters"), Vip = Str(d, "vip"), Char = Str(d, "char") };
            });
        }

        public Task<List<RedeemListCode>> RedeemListAsync()
        {
            return Task.Run(() =>
            {
                // Posts an empty body; the server identifies the caller by the bearer token.
                Dictionary<string, object> d = ChatPostForm("redeem_list.php", "");
                var list = new List<RedeemListCode>();
                ForEach(d, "codes", delegate(Dictionary<string, object> c)
                {
                    // Each listed code carries its own reward rows, read with ForEach.
                    var row = new RedeemListCode { Code = Str(c, "code"), State = Str(c, "state"), ClaimedAt = Str(c, "claimedAt"), Expire = Str(c, "expire"), Left = II(c, "left") };
                    ForEach(c, "rewards", delegate(Dictionary<string, object> r) { row.Rewards.Add(new RedeemListReward { Kind = Str(r, "kind"), Name = Str(r, "name"), Count = II(r, "count") }); });
                    list.Add(row);
                });
                return list;
            });
        }

        public Task<List<RedeemCodeRow>> RedeemAdminListAsync()
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("redeem_admin.php", "action=list");
                var list = new List<RedeemCodeRow>();
                ForEach(d, "codes", delegate(Dictionary<string, object> c)
                {
                    // One row per code, with every field falling back to 0, false or "".
                    list.Add(new RedeemCodeRow { CodeId = II(c, "codeId"), Code = Str(c, "code"), Enabled = BB(c, "enabled"), MaxUses = II(c, "maxUses"), Uses = II(c, "uses"), Expire = Str(c, "expire"), Note = Str(c, "note"), Rewards = II(c, "rewards"), Claims = II(c, "claims"), Listed = BB(c, "listed") });
                });
                return list;
            });
        }

        public Task<RedeemStats> RedeemAdminStatsAsync()
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("redeem_admin.php", "action=stats");
                var s = new RedeemStats();
                // Per-code platform counters and individual claims arrive in the same answer as
                // two lists.
                ForEach(d, "codes", delegate(Dictionary<string, object> c) { s.Codes.Add(new RedeemStatRow { CodeId = II(c, "codeId"), Code = Str(c, "code"), Enabled = BB(c, "enabled"), MaxUses = II(c, "maxUses"), Uses = II(c, "uses"), Pc = II(c, "pc"), Android = II(c, "android"), Ios = II(c, "ios"), Other = II(c, "other"), Last = Str(c, "last") }); });
                ForEach(d, "claims", delegate(Dictionary<string, object> c) { s.Claims.Add(new RedeemClaimRow { CodeId = II(c, "codeId"), Account = Str(c, "account"), Char = Str(c, "char"), Platform = Str(c, "platform"), At = Str(c, "at") }); });
                return s;
            });
        }

        public Task<RedeemCodeFull> RedeemAdminCodeAsync(int codeId)
        {
            return Task.Run(() =>
            {
                // Rewards are read with tier 0, reusing the calendar reward shape.
                Dictionary<string, object> d = ChatPostForm("redeem_admin.php", "action=code&codeId=" + codeId);
                var full = new RedeemCodeFull();
                Dictionary<string, object> c = d.ContainsKey("code") ? d["code"] as Dictionary<string, object> : null;
                if (c != null) { full.CodeId = II(c, "codeId"); full.Code = Str(c, "code"); full.Enabled = BB(c, "enabled"); full.MaxUses = II(c, "maxUses"); full.Uses = II(c, "uses"); full.Expire = Str(c, "expire"); full.Note = Str(c, "note"); full.Listed = BB(c, "listed"); }
                ForEach(d, "rewards", delegate(Dictionary<string, object> r) { full.Rewards.Add(ReadCalAdminReward(r, 0)); });
                return full;
            });
        }

        public Task<int> RedeemAdminSaveAsync(RedeemCodeFull code)
        {
            return Task.Run(() =>
            {
                // The same reward JSON as the calendar save, but without a tier key.
                object[] arr = new object[code.Rewards.Count];
                for (int k = 0; k < code.Rewards.Count; k++)
                {
                    CalAdminReward r = code.Rewards[k];
                    arr[k] = new Dictionary<string, object>
                    {
                        { "kind", r.Kind }, { "code", r.Code }, { "level", r.Level }, { "qty", r.Qty }, { "dur", r.Dur },
                        { "skill", r.Skill }, { "luck", r.Luck }, { "opt", r.Opt }, { "exc", r.Exc }, { "anc", r.Anc }, { "harmony", r.Harmony },
                        { "optionEx", r.OptionEx }, { "bind", r.Bind },
                        { "icon", r.Icon }, { "label", r.Label }, { "img", r.Img }, { "img2", r.Img2 }, { "sort", r.Sort }
                    };
                }
                string json = _json.Serialize(arr);
                var form = new StringBuilder("action=save");
                form.Append("&codeId=").Append(code.CodeId);
                form.Append("&code=").Append(Uri.EscapeDataString(code.Code ?? ""));
                form.Append("&enabled=").Append(code.Enabled ? 1 : 0);
                form.Append("&maxUses=").Append(code.MaxUses);
                form.Append("&expire=").Append(Uri.EscapeDataString(code.Expire ?? ""));
                form.Append("&note=").Append(Uri.EscapeDataString(code.Note ?? ""));
                form.Append("&listed=").Append(code.Listed ? 1 : 0);
                form.Append("&rewards=").Append(Uri.EscapeDataString(json));
                // Returns codeId from the answer.
                return II(ChatPostForm("redeem_admin.php", form.ToString()), "codeId");
            });
        }

        public Task RedeemAdminDeleteAsync(int codeId)
        {
            // Throws through ChatPostForm when the server refuses; otherwise there is nothing to
            // return.
            return Task.Run(() => { ChatPostForm("redeem_admin.php", "action=delete&codeId=" + codeId); });
        }

        public Task<bool> RedeemAdminToggleAsync(int codeId)
        {
            // Returns the enabled flag from the answer after the toggle.
            return Task.Run(() => BB(ChatPostForm("redeem_admin.php", "action=toggle&codeId=" + codeId), "enabled"));
        }

        // ---------------------------------------------------- accounts console (invcp_api.php)

        public Task<List<InvMatch>> InvSearchAsync(string q)
        {
            return Task.Run(() =>
            {
                // Each match's "chars" list is read as plain strings, and null entries are
                // skipped.
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=search&q=" + Uri.EscapeDataString(q ?? ""));
                var list = new List<InvMatch>();
                ForEach(d, "matches", delegate(Dictionary<string, object> m)
                {
                    var x = new InvMatch { Account = Str(m, "account"), By = Str(m, "by"), Online = BB(m, "online"), LastIp = Str(m, "lastIp"), LastSeen = Str(m, "lastSeen") };
                    object chs; if (m.TryGetValue("chars", out chs) && chs is System.Collections.IEnumerable)
                        foreach (object c in (System.Collections.IEnumerable)chs) if (c != null) x.Chars.Add(c.ToString());
                    list.Add(x);
                });
                return list;
            });
        }

        public Task<InvAccount> InvAccountAsync(string account)
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=account&account=" + Uri.EscapeDataString(account ?? ""));
                // A missing "acc" object gives an empty InvAccount, not null.
                return ReadInvAccount(d != null && d.ContainsKey("acc") ? d["acc"] as Dictionary<string, object> : null);
            });
        }

        public Task<List<InvOnline>> InvOnlineAsync()
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=online");
                var list = new List<InvOnline>();
                if (d != null) ForEach(d, "online", delegate(Dictionary<string, object> x)
                {
                    // Offline is true for any non-zero value.
                    list.Add(new InvOnline { Account = Str(x, "account"), Char = Str(x, "char"), Level = II(x, "level"),
                        Class = II(x, "class"), Reset = II(x, "reset"), Map = II(x, "map"), Ip = Str(x, "ip"),
                        Since = Str(x, "since"), Plat = II(x, "plat"),
                        MapName = Str(x, "mapName"), X = II(x, "x"), Y = II(x, "y"), MReset = II(x, "mreset"), MLevel = II(x, "mlevel"), Offline = II(x, "offline") != 0, Country = Str(x, "country") });
                });
                return list;
            });
        }

        public Task<Dictionary<string, List<string>>> NewsAsync()
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("news.php", "");
                var m = new Dictionary<string, List<string>>();
                // Every one of the five keys is present in the result, with an empty list when the
                // answer lacks it.
                foreach (string k in new[] { "bp", "packs", "redeem", "daily", "guides" }) m[k] = StrList(d, k);
                return m;
            });
        }

        // live streams; an empty answer gives an empty list
        public Task<StreamLiveList> StreamsLiveAsync()
        {
            return Task.Run(() =>
            {
                var r = new StreamLiveList();
                // The dot segments climb out of the launcher API path. System.Uri removes them
                // when the request is created, so this GETs the streamers' live endpoint from the
                // site root.
                HttpWebRequest req = NewRequest("../../streamers/app/live", "GET");
                HttpStatusCode sc;
                Dictionary<string, object> d = ReadJson(req, out sc);
                // A 304 or an empty answer gives an empty list. Unlike most calls, no ok check is
                // made here.
                if (d == null) return r;
                r.On = BB(d, "on");
                r.Join = SS(d, "join");
                ForEach(d, "live", delegate(Dictionary<string, object> x)
                {
                    r.Live.Add(new StreamLive
                    {
                        Id = II(x, "id"), Platform = SS(x, "platform"), Name = SS(x, "name"), Lang = SS(x, "lang"),
                        Title = SS(x, "title"), Viewers = II(x, "viewers"), Minutes = II(x, "minutes"),
                        Thumb = SS(x, "thumb"), Watch = SS(x, "watch"), Url = SS(x, "url")
                    });
                });
                return r;
            });
        }

        public Task<int> InvStreamersWaitingAsync()
        {
            return Task.Run(() =>
            {
                // POSTs to the streamer admin endpoint through the same dot-segment path. It
                // returns 0 when "waiting" is missing.
                Dictionary<string, object> d = ChatPostForm("../../streamers/app/admin", "action=count");
                return d == null ? 0 : II(d, "waiting");
            });
        }

        public Task<StreamerAdminList> InvStreamersListAsync()
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("../../streamers/app/admin", "action=list");
                var r = new StreamerAdminList();
                if (d == null) return r;
                r.Waiting = II(d, "waiting");
                r.CheckedAt = SS(d, "checkedAt");
                r.Error = SS(d, "error");
                ForEach(d, "rows", delegate(Dictionary<string, object> x)
                {
                    r.Rows.Add(new StreamerAdminRow
                    {
                        Id = II(x, "id"), Account = SS(x, "account"), Char = SS(x, "char"), Platform = SS(x, "platform"),
                        Channel = SS(x, "channel"), Url = SS(x, "url"), Lang = SS(x, "lang"), Status = II(x, "status"),
                        Note = SS(x, "note"), Created = SS(x, "created"), Live = II(x, "live")
                    });
                });
                return r;
            });
        }

        public Task InvStreamerDecideAsync(int id, int status, string note)
        {
            return Task.Run(delegate
            {
                // The note is escaped, and a null is sent as empty.
                ChatPostForm("../../streamers/app/admin",
                    "action=decide&id=" + id + "&status=" + status + "&note=" + Uri.EscapeDataString(note ?? ""));
            });
        }

        public Task<int> InvTicketsUnreadAsync()
        {
            return Task.Run(() =>
            {
                // Returns the unread ticket count, or 0 when it is missing.
                Dictionary<string, object> d = ChatPostForm("invcp_tickets.php", "action=count");
                return d == null ? 0 : II(d, "unread");
            });
        }

        public Task<InvTicketList> InvTicketsListAsync(string show)
        {
            return Task.Run(() =>
            {
                // A null show value defaults to "open".
                Dictionary<string, object> d = ChatPostForm("invcp_tickets.php", "action=list&show=" + Uri.EscapeDataString(show ?? "open"));
                var r = new InvTicketList();
                if (d == null) return r;
                r.Unread = II(d, "unread");
                r.Total = II(d, "total");
                Dictionary<string, object> counts = d.ContainsKey("counts") ? d["counts"] as Dictionary<string, object> : null;
                // The per-status counts are read only when the answer has a "counts" object.
                if (counts != null) { r.Open = II(counts, "open"); r.Answered = II(counts, "answered"); r.Closed = II(counts, "closed"); }
                ForEach(d, "tickets", delegate(Dictionary<string, object> x) { r.Tickets.Add(TicketOf(x)); });
                return r;
            });
        }

        public Task<InvTicketThread> InvTicketGetAsync(int id)
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("invcp_tickets.php", "action=get&id=" + id);
                var th = new InvTicketThread();
                Dictionary<string, object> tk = d != null && d.ContainsKey("ticket") ? d["ticket"] as Dictionary<string, object> : null;
                if (tk != null) th.Ticket = TicketOf(tk);
                ForEach(d, "messages", delegate(Dictionary<string, object> m)
                {
                    var msg = new InvTicketMsg { Staff = BB(m, "staff"), Internal = BB(m, "internal"),
                        Author = Str(m, "author"), Body = Str(m, "body"), At = Str(m, "at") };
                    // "files" must be a non-string sequence. Each non-null entry is added as text.
                    System.Collections.IEnumerable fs = m.ContainsKey("files") ? m["files"] as System.Collections.IEnumerable : null;
                    if (fs != null && !(fs is string)) foreach (object f in fs) if (f != null) msg.Files.Add(f.ToString());
                    th.Messages.Add(msg);
                });
                return th;
            });
        }

        public Task<bool> InvTicketReplyAsync(int id, string body, bool close)
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("invcp_tickets.php",
                    "action=reply&id=" + id + "&close=" + (close ? 1 : 0) + "&body=" + Uri.EscapeDataString(body ?? ""));
                // Returns the "mailed" flag from the answer.
                return d != null && BB(d, "mailed");
            });
        }

        public Task InvTicketStatusAsync(int id, int status)
        {
            return Task.Run(delegate
            {
                // Throws through ChatPostForm on a refused status change.
                ChatPostForm("invcp_tickets.php", "action=status&id=" + id + "&status=" + status);
            });
        }

        // raw bytes of a ticket attachment; null on an HTTP error
        public Task<byte[]> InvTicketFileAsync(int id, string name)
        {
            return Task.Run(() =>
            {
                // Fetched directly instead of through ReadJson, because the body is raw file
                // bytes. Only a WebException maps to null; other stream errors propagate.
                HttpWebRequest req = NewRequest("invcp_tickets.php?action=file&id=" + id + "&name=" + Uri.EscapeDataString(name ?? ""), "GET");
                try
                {
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream s = resp.GetResponseStream())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
                catch (WebException) { return null; }
            });
        }

        static InvTicket TicketOf(Dictionary<string, object> x)
        {
            // Shared by the ticket list and the single-ticket view, so both show the same fields.
            return new InvTicket { Id = II(x, "id"), Account = Str(x, "account"), Char = Str(x, "char"), Cat = Str(x, "cat"),
                Subject = Str(x, "subject"), Status = II(x, "status"), Lang = Str(x, "lang"), Created = Str(x, "created"),
                Updated = Str(x, "updated"), Unread = BB(x, "unread"), Messages = II(x, "messages") };
        }

        // One IP: its accounts, its HWIDs and the HWIDs it shares - the ban target.
        public Task<InvIpReport> InvIpAsync(string ip)
        {
            return Task.Run(() =>
            {
                // The report sits under the "ip" key. When that key is missing, empty lists and ""
                // fields come back.
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=ip&ip=" + Uri.EscapeDataString(ip ?? ""));
                Dictionary<string, object> r = d != null && d.ContainsKey("ip") ? d["ip"] as Dictionary<string, object> : null;
                var x = new InvIpReport();
                if (r != null)
                {
                    x.Ip = Str(r, "ip");
                    x.Verdict = Str(r, "verdict");
                    ForEach(r, "accounts", delegate(Dictionary<string, object> o) { x.Accounts.Add(new InvIpAccount { Account = Str(o, "account"), Sessions = II(o, "sessions"), Hwids = II(o, "hwids"), First = Str(o, "first"), Last = Str(o, "last") }); });
                    ForEach(r, "hwids", delegate(Dictionary<string, object> o) { x.Hwids.Add(new InvIpHwid { Hwid = Str(o, "hwid"), Pc = Str(o, "pc"), Accounts = II(o, "accounts"), Sessions = II(o, "sessions"), Last = Str(o, "last"), Src = Str(o, "src") }); });
                }
                return x;
            });
        }

        // Top up or debit an account's wallet.
        public Task<InvCreditResult> InvCreditAsync(string account, string currency, int delta, string reason)
        {
            return Task.Run(() =>
            {
                var f = new StringBuilder("action=credit");
                f.Append("&account=").Append(Uri.EscapeDataString(account ?? ""));
                f.Append("&currency=").Append(Uri.EscapeDataString(currency ?? ""));
                f.Append("&delta=").Append(delta);
                f.Append("&reason=").Append(Uri.EscapeDataString(reason ?? ""));
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", f.ToString());
                // The answer's credits object refills the result's Credits in place.
                var c = new InvCreditResult { Currency = Str(d, "currency"), Name = Str(d, "name"), Before = II(d, "before"), After = II(d, "after"), Online = BB(d, "online") };
                ReadInvCredits(d.ContainsKey("credits") ? d["credits"] as Dictionary<string, object> : null, c.Credits);
                return c;
            });
        }

        static void ReadInvCredits(Dictionary<string, object> cr, InvCredits into)
        {
            // Fills the given InvCredits in place. Null inputs leave it untouched.
            if (cr == null || into == null) return;
            into.WC = II(cr, "WC"); into.WP = II(cr, "WP"); into.WG = II(cr, "WG"); into.RD = II(cr, "RD"); into.AT = II(cr, "AT");
        }

        // one account's VIP block, read into the account
        static void ReadInvVip(Dictionary<string, object> v, InvAccount into)
        {
            // Writes the four VIP numbers onto the given account. A missing key reads as 0.
            if (v == null || into == null) return;
            into.VipLevel = II(v, "level"); into.VipPoints = II(v, "points");
            into.VipNext = II(v, "next"); into.VipMissing = II(v, "missing");
        }

        public Task<string> InvCreateAccountAsync(string account, string password)
        {
            return Task.Run(() =>
            {
                ChatPostForm("invcp_api.php", "action=createacc&account=" + Uri.EscapeDataString(account ?? "") + "&password=" + Uri.EscapeDataString(password ?? ""));
                // Returns the account name it was given, not a value from the answer. Failures
                // throw before this point.
                return account ?? "";
            });
        }

        // sets the VIP level; the answer carries the account's fresh VIP block
        public Task<InvAccount> InvVipSetAsync(string account, int level)
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=vipset&account=" + Uri.EscapeDataString(account ?? "") + "&level=" + level);
                // Only Account and the VIP fields of the returned InvAccount are filled.
                var a = new InvAccount { Account = account ?? "" };
                ReadInvVip(d != null && d.ContainsKey("vip") ? d["vip"] as Dictionary<string, object> : null, a);
                return a;
            });
        }

        // "acc" from the site
        static InvAccount ReadInvAccount(Dictionary<string, object> a)
        {
            // Null input gives an empty InvAccount. Each list is read with ForEach, so a missing
            // list stays empty.
            var r = new InvAccount();
            if (a == null) return r;
            r.Account = Str(a, "account");
            r.Online = BB(a, "online"); r.OnlineIp = Str(a, "onlineIp"); r.Since = Str(a, "since"); r.LastOut = Str(a, "lastOut");
            r.AccBanned = II(a, "accBanned") != 0; r.Email = Str(a, "email");
            ForEach(a, "permBans", delegate(Dictionary<string, object> x)
            {
                // Bans listed on an account are marked Active without reading an "active" field.
                r.PermBans.Add(new InvPermBan { Id = II(x, "id"), Kind = Str(x, "kind"), Value = Str(x, "value"), Active = true });
            });
            ReadInvCredits(a.ContainsKey("credits") ? a["credits"] as Dictionary<string, object> : null, r.Credits);
            ReadInvVip(a.ContainsKey("vip") ? a["vip"] as Dictionary<string, object> : null, r);
            ForEach(a, "chars", delegate(Dictionary<string, object> c)
            {
                r.Chars.Add(new InvChar { Name = Str(c, "name"), Level = II(c, "level"), Class = II(c, "class"), Reset = II(c, "reset"),
                    MReset = II(c, "mreset"), Map = II(c, "map"), Zen = II(c, "zen"), Banned = II(c, "banned") != 0, Online = II(c, "online") != 0,
                    MapName = Str(c, "mapName"), X = II(c, "x"), Y = II(c, "y"), MLevel = II(c, "mlevel") });
            });
            ForEach(a, "ips", delegate(Dictionary<string, object> x) { r.Ips.Add(new InvIpUse { Ip = Str(x, "ip"), Count = II(x, "count"), First = Str(x, "first"), Last = Str(x, "last") }); });
            ForEach(a, "hwids", delegate(Dictionary<string, object> x) { r.Hwids.Add(new InvHwid { Hwid = Str(x, "hwid"), Pc = Str(x, "pc"), Count = II(x, "count"), Last = Str(x, "last"), Src = Str(x, "src") }); });
            ForEach(a, "sessions", delegate(Dictionary<string, object> x)
            {
                r.Sessions.Add(new InvSession { Ip = Str(x, "ip"), Hwid = Str(x, "hwid"), Pc = Str(x, "pc"), In = Str(x, "in"), Out = Str(x, "out"), Min = II(x, "min"), Plat = II(x, "plat") });
            });
            ForEach(a, "alts", delegate(Dictionary<string, object> x)
            {
                r.Alts.Add(new InvAlt { Account = Str(x, "account"), Hwid = Str(x, "hwid"), Count = II(x, "count"), Last = Str(x, "last"), Src = Str(x, "src") });
            });
            ForEach(a, "spend", delegate(Dictionary<string, object> x)
            {
                r.Spend.Add(new InvSpend { What = Str(x, "what"), Cur = Str(x, "cur"), Price = II(x, "price"), Before = II(x, "before"), After = II(x, "after"), At = Str(x, "at") });
            });
            ForEach(a, "creditLog", delegate(Dictionary<string, object> x)
            {
                r.CreditLog.Add(new InvCredLog { Cur = Str(x, "cur"), Delta = II(x, "delta"), Before = II(x, "before"), After = II(x, "after"), Reason = Str(x, "reason"), Admin = Str(x, "admin"), At = Str(x, "at") });
            });
            ForEach(a, "passChanges", delegate(Dictionary<string, object> x)
            {
                r.PassChanges.Add(new InvPassChange { Admin = Str(x, "admin"), Ip = Str(x, "ip"), At = Str(x, "at") });
            });
            ForEach(a, "charEdits", delegate(Dictionary<string, object> x)
            {
                r.CharEdits.Add(new InvCharEditLog { Name = Str(x, "name"), Admin = Str(x, "admin"), Ip = Str(x, "ip"), Before = Str(x, "before"), After = Str(x, "after"), At = Str(x, "at") });
            });
            ForEach(a, "banLog", delegate(Dictionary<string, object> x)
            {
                r.BanLog.Add(new InvBanEntry { Kind = Str(x, "kind"), Target = Str(x, "target"), Action = Str(x, "action"), Admin = Str(x, "admin"), At = Str(x, "at") });
            });
            return r;
        }

        public Task<InvAdminAccess> InvAaIssueAsync(string account, string adminName, string reason)
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=aa_issue&account=" + Uri.EscapeDataString(account ?? "") + "&adminname="
                    + Uri.EscapeDataString(adminName ?? "") + "&reason=" + Uri.EscapeDataString(reason ?? ""));
                var r = new InvAdminAccess { Password = Str(d, "password"), Online = BB(d, "online") };
                ForEach(d, "list", delegate(Dictionary<string, object> x) { r.List.Add(ReadAa(x)); });
                return r;
            });
        }

        public Task<InvAdminAccess> InvAaCancelAsync(int id)
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=aa_cancel&id=" + id);
                var r = new InvAdminAccess();
                ForEach(d, "list", delegate(Dictionary<string, object> x) { r.List.Add(ReadAa(x)); });
                return r;
            });
        }

        public Task<InvAdminAccess> InvAaListAsync(string account)
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=aa_list&account=" + Uri.EscapeDataString(account ?? ""));
                var r = new InvAdminAccess();
                ForEach(d, "list", delegate(Dictionary<string, object> x) { r.List.Add(ReadAa(x)); });
                return r;
            });
        }

        static InvAaRow ReadAa(Dictionary<string, object> x)
        {
            return new InvAaRow { Id = II(x, "id"), Account = Str(x, "account"), Admin = Str(x, "admin"), Name = Str(x, "name"),
                Status = II(x, "status"), Created = Str(x, "created"), Login = Str(x, "login"), Logout = Str(x, "logout"), Ip = Str(x, "ip"), Mail = II(x, "mail"), Reason = Str(x, "reason") };
        }

        public Task<bool> InvSetPassAsync(string account, string newpass)
        {
            return Task.Run(() =>
            {
                var f = new StringBuilder("action=setpass");
                f.Append("&account=").Append(Uri.EscapeDataString(account ?? ""));
                f.Append("&newpass=").Append(Uri.EscapeDataString(newpass ?? ""));
                // Returns true whenever ChatPostForm returns, because it throws unless ok is
                // present and truthy.
                return ChatPostForm("invcp_api.php", f.ToString()).ContainsKey("ok");
            });
        }

        public Task<bool> InvBanAccountAsync(string account, bool ban)
        {
            // True only when the answer's "banned" equals 1.
            return Task.Run(() => II(ChatPostForm("invcp_api.php", "action=banacc&account=" + Uri.EscapeDataString(account ?? "") + "&ban=" + (ban ? 1 : 0)), "banned") == 1);
        }

        // permanent account / HWID / IP bans
        public Task<List<InvPermBan>> InvPermBansAsync(bool all)
        {
            return Task.Run(() =>
            {
                // all is sent as 1 or 0.
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=permbans&all=" + (all ? 1 : 0));
                var list = new List<InvPermBan>();
                ForEach(d, "bans", delegate(Dictionary<string, object> x)
                {
                    list.Add(new InvPermBan { Id = II(x, "id"), Kind = Str(x, "kind"), Value = Str(x, "value"),
                        Active = II(x, "active") != 0, Source = Str(x, "source"), LinkId = II(x, "linkId"),
                        Account = Str(x, "account"), Note = Str(x, "note"), AddedBy = Str(x, "addedBy"), AddedAt = Str(x, "addedAt"),
                        RemovedBy = Str(x, "removedBy"), RemovedAt = Str(x, "removedAt"), Hits = II(x, "hits"), LastHit = Str(x, "lastHit") });
                });
                return list;
            });
        }

        public Task<InvPermBanResult> InvPermBanAsync(string kind, string value, string note, string account)
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=permban&kind=" + Uri.EscapeDataString(kind ?? "")
                    + "&value=" + Uri.EscapeDataString(value ?? "") + "&note=" + Uri.EscapeDataString(note ?? "") + "&account=" + Uri.EscapeDataString(account ?? ""));
                var r = new InvPermBanResult { Kind = Str(d, "kind"), Value = Str(d, "value") };
                // The affected accounts come back as plain strings, and null entries are skipped.
                if (d != null && d.ContainsKey("accounts") && d["accounts"] is System.Collections.IEnumerable)
                    foreach (object a in (System.Collections.IEnumerable)d["accounts"]) if (a != null) r.Accounts.Add(a.ToString());
                return r;
            });
        }

        public Task<bool> InvPermUnbanAsync(int id)
        {
            // True only when the answer's "removed" equals 1.
            return Task.Run(() => II(ChatPostForm("invcp_api.php", "action=permunban&id=" + id), "removed") == 1);
        }

        // character ban
        public Task<bool> InvBanCharAsync(string name, bool ban)
        {
            // True only when the answer's "banned" equals 1.
            return Task.Run(() => II(ChatPostForm("invcp_api.php", "action=banchar&name=" + Uri.EscapeDataString(name ?? "") + "&ban=" + (ban ? 1 : 0)), "banned") == 1);
        }

        public Task<InvCharEdit> InvCharInfoAsync(string name)
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=charinfo&name=" + Uri.EscapeDataString(name ?? ""));
                Dictionary<string, object> c = d != null && d.ContainsKey("char") ? d["char"] as Dictionary<string, object> : null;
                var e = new InvCharEdit();
                // Every field stays at its default when the answer has no "char" object.
                if (c != null)
                {
                    e.Name = Str(c, "name"); e.Account = Str(c, "account");
                    e.Class = II(c, "class"); e.Level = II(c, "level"); e.Resets = II(c, "resets"); e.GResets = II(c, "gresets");
                    e.Money = II(c, "money"); e.LvlUp = II(c, "lvlup"); e.Pk = II(c, "pk"); e.Map = II(c, "map");
                    e.Str = II(c, "str"); e.Agi = II(c, "agi"); e.Vit = II(c, "vit"); e.Ene = II(c, "ene"); e.Cmd = II(c, "cmd");
                    e.Banned = II(c, "banned") != 0;
                    e.MLvl = II(c, "mlvl"); e.MExp = II(c, "mexp"); e.MPoint = II(c, "mpoint"); e.HasMl = II(c, "hasMl") != 0;
                }
                return e;
            });
        }

        public Task<bool> InvCharSaveAsync(InvCharEdit c)
        {
            return Task.Run(() =>
            {
                // Sends the editable numbers keyed by character name. Account, map, banned and
                // hasMl are read by InvCharInfoAsync but not sent back.
                var f = new StringBuilder("action=charsave");
                f.Append("&name=").Append(Uri.EscapeDataString(c.Name ?? ""));
                f.Append("&class=").Append(c.Class).Append("&level=").Append(c.Level);
                f.Append("&resets=").Append(c.Resets).Append("&gresets=").Append(c.GResets);
                f.Append("&money=").Append(c.Money).Append("&lvlup=").Append(c.LvlUp).Append("&pk=").Append(c.Pk);
                f.Append("&str=").Append(c.Str).Append("&agi=").Append(c.Agi).Append("&vit=").Append(c.Vit);
                f.Append("&ene=").Append(c.Ene).Append("&cmd=").Append(c.Cmd);
                f.Append("&mlvl=").Append(c.MLvl).Append("&mexp=").Append(c.MExp).Append("&mpoint=").Append(c.MPoint);
                return II(ChatPostForm("invcp_api.php", f.ToString()), "saved") == 1;
            });
        }

        // ------------------------------------------------------ my purchases

        public Task<List<ShopPurchase>> MyPurchasesAsync()
        {
            return Task.Run(() =>
            {
                Dictionary<string, object> r = ChatPostForm("mypurchases.php", "");
                var list = new List<ShopPurchase>();
                ForEach(r, "purchases", delegate(Dictionary<string, object> p)
                {
                    // The amount parses with NumberStyles.Any and the invariant culture, so
                    // "12.50" is 12.5 on any locale. Unparseable text becomes 0.
                    double amt; double.TryParse(Str(p, "amount"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out amt);
                    list.Add(new ShopPurchase { Kind = Str(p, "kind"), Name = Str(p, "name"), Txn = Str(p, "txn"), Amount = amt, Char = Str(p, "char"), Status = Str(p, "status"), Reason = Str(p, "reason"), Date = Str(p, "date") });
                });
                return list;
            });
        }

        public Task<string> ShopUploadImageAsync(string filePath)
        {
            return Task.Run(() =>
            {
                // A single multipart part named "image". The method returns the stored file name
                // from the answer.
                HttpWebRequest req = NewRequest("packimg.php", "POST");
                string boundary = "----AlnoVioPack" + DateTime.Now.Ticks.ToString("x");
                req.ContentType = "multipart/form-data; boundary=" + boundary;

                string fileName = Path.GetFileName(filePath);
                byte[] fileBytes = File.ReadAllBytes(filePath);
                StringBuilder head = new StringBuilder();
                head.Append("--").Append(boundary).Append("\r\n");
                head.Append("Content-Disposition: form-data; name=\"image\"; filename=\"").Append(fileName).Append("\"\r\n");
                head.Append("Content-Type: application/octet-stream\r\n\r\n");
                byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
                byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

                req.ContentLength = headBytes.Length + fileBytes.Length + tail.Length;
                using (Stream st = req.GetRequestStream())
                {
                    st.Write(headBytes, 0, headBytes.Length);
                    st.Write(fileBytes, 0, fileBytes.Length);
                    st.Write(tail, 0, tail.Length);
                }
                HttpStatusCode sc;
                Dictionary<string, object> r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) Throw(r);
                return Str(r, "file");
            });
        }

        // what is on the site right now, newly uploaded ones included so the dropdown is fresh
        public Task<List<string>> ShopListImagesAsync()
        {
            return Task.Run(() =>
            {
                // Never throws. Any failure gives an empty list, and entries with an empty file
                // name are skipped.
                var list = new List<string>();
                try
                {
                    HttpWebRequest req = NewRequest("packimg.php", "GET");
                    HttpStatusCode sc;
                    Dictionary<string, object> r = ReadJson(req, out sc);
                    if (r != null && r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]))
                        ForEach(r, "images", delegate(Dictionary<string, object> im) { string f = Str(im, "file"); if (f != "") list.Add(f); });
                }
                catch { }
                return list;
            });
        }

        public string ShopImageUrl(string file)
        {
            if (string.IsNullOrEmpty(file)) return "";
            if (file.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return file;   // absolute link kept as-is
            // A bare file name goes under the packimg folder of the launcher API; for example,
            // "a.png" ends in "packimg/a.png".
            return BaseUrl + "packimg/" + file;
        }

        static ShopPackage ReadPackage(Dictionary<string, object> p)
        {
            var pk = new ShopPackage
            {
                Id = II(p, "id"),
                Title = Str(p, "title"),
                Subtitle = Str(p, "subtitle"),
                Highlight = Str(p, "highlight"),
                Price = II(p, "price"),
                DailyLimit = II(p, "dailyLimit"),
                BoughtToday = II(p, "boughtToday"),
                Enabled = BB(p, "enabled"),
                Sort = II(p, "sort"),
                Period = Str(p, "period"),
                ResetIn = II(p, "resetIn"),
            };
            // An empty period defaults to "day".
            if (string.IsNullOrEmpty(pk.Period)) pk.Period = "day";
            pk.MinVip = II(p, "minVip");
            // A package counts as free when it is flagged so, or when its price is 0.
            pk.Free = BB(p, "free") || pk.Price == 0;
            ForEach(p, "rewards", delegate(Dictionary<string, object> r)
            {
                pk.Rewards.Add(new ShopReward
                {
                    Kind = Str(r, "kind"), Code = II(r, "code"), Level = II(r, "level"), Qty = II(r, "qty"), ItemDur = II(r, "dur"),
                    Icon = Str(r, "icon"), Label = Str(r, "label"), Name = Str(r, "name"), Img = Str(r, "img"), Img2 = Str(r, "img2"),
                    Skill = II(r, "skill"), Luck = II(r, "luck"), Opt = II(r, "opt"), Exc = II(r, "exc"), Anc = II(r, "anc"), Bind = II(r, "bind"),
                    Tip = GameTipWindow.Read(r),
                });
            });
            return pk;
        }

        // one roundtrip fills the whole page; q drives the user search
        public Task<ChatAdminData> LoadChatAdminAsync(string q)
        {
            return Task.Run(() =>
            {
                ChatAdminData ad = new ChatAdminData();
                // q is escaped, and it is left out entirely when empty.
                HttpWebRequest req = NewRequest("chatadmin_api.php?action=data" + (string.IsNullOrEmpty(q) ? "" : "&q=" + Uri.EscapeDataString(q)), "GET");
                HttpStatusCode sc;
                Dictionary<string, object> r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) return ad;
                ad.CanRoles = BB(r, "canRoles");

                ForEach(r, "users", delegate(Dictionary<string, object> u)
                {
                    ad.Users.Add(new ChatAdminUser
                    {
                        Account = Str(u, "account"), Name = Str(u, "name"), About = Str(u, "about"), Color = Str(u, "color"),
                        Power = II(u, "power"), Roles = ReadRoleTags(u), Owner = BB(u, "owner"),
                        Banned = BB(u, "banned"), Muted = BB(u, "muted")
                    });
                });
                ForEach(r, "channels", delegate(Dictionary<string, object> c)
                {
                    ad.Channels.Add(new ChatAdminChannel
                    {
                        Id = II(c, "id"), Name = Str(c, "name"), Topic = Str(c, "topic"), Position = II(c, "position"),
                        ReadOnly = BB(c, "readOnly"), StaffOnly = BB(c, "staffOnly"), Active = BB(c, "active")
                    });
                });
                ForEach(r, "roles", delegate(Dictionary<string, object> pr)
                {
                    var row = new ChatAdminRole
                    {
                        Id = II(pr, "id"), Name = Str(pr, "name"), Color = Str(pr, "color"), Position = II(pr, "position"),
                        Hoist = BB(pr, "hoist"), IsDefault = BB(pr, "isDefault"), CanAdmin = BB(pr, "canAdmin")
                    };
                    // Role capabilities arrive as separate keys on each role row and are copied
                    // into Caps under the same names. A missing key reads false.
                    foreach (string k in new[] { "CanDelete", "CanEdit", "CanMute", "CanBan", "CanLockName", "CanRemoveName",
                                                 "CanChannels", "CanRoles", "CanReports", "CanSeeAccount", "CanFiles" })
                        row.Caps[k] = BB(pr, k);
                    ad.Roles.Add(row);
                });
                ForEach(r, "reports", delegate(Dictionary<string, object> rd)
                {
                    ad.Reports.Add(new ChatReport
                    {
                        Id = LL(rd, "id"), From = Str(rd, "from"), FromName = Str(rd, "fromName"),
                        Body = Str(rd, "body"), At = Str(rd, "at"),
                        ReportedMsgId = LL(rd, "reportedMsgId"), ReportedAcc = Str(rd, "reportedAcc"), ReportedName = Str(rd, "reportedName")
                    });
                });
                ForEach(r, "shop", delegate(Dictionary<string, object> it)
                {
                    ad.Shop.Add(new ChatShopItem
                    {
                        Id = II(it, "id"), Kind = Str(it, "kind"), Name = Str(it, "name"), Config = Str(it, "config"),
                        Currency = Str(it, "currency"), Price = II(it, "price"), Days = II(it, "days"), Active = BB(it, "active")
                    });
                });
                ad.CanShop = BB(r, "canShop");
                ad.CanVideo = BB(r, "canVideo");
                ad.VideoUsedMB = II(r, "videoUsedMB");
                {
                    // Each video setting is converted to int. A value that does not convert is
                    // skipped.
                    object vo; Dictionary<string, object> v = r.TryGetValue("video", out vo) ? vo as Dictionary<string, object> : null;
                    if (v != null) foreach (var kv in v) { try { ad.Video[kv.Key] = Convert.ToInt32(kv.Value); } catch { } }
                }

                object o;
                // Frame file names arrive as plain strings.
                if (r.TryGetValue("frameFiles", out o) && o is System.Collections.IEnumerable)
                    foreach (object e in (System.Collections.IEnumerable)o) if (e != null) ad.FrameFiles.Add(e.ToString());
                return ad;
            });
        }

        public Task ChatAdminActionAsync(string form)
        {
            // Sends a ready-made form, so the caller must escape its values.
            return Task.Run(() => { ChatPostForm("chatadmin_api.php", form); });
        }

        // multipart upload of the avatar image
        public Task<string> ChatUploadAvatarAsync(string filePath)
        {
            return Task.Run(() =>
            {
                // A single multipart part named "avatar". The method returns the stored avatar
                // name.
                HttpWebRequest req = NewRequest("chatavatar.php", "POST");
                string boundary = "----AlnoVio" + DateTime.Now.Ticks.ToString("x");
                req.ContentType = "multipart/form-data; boundary=" + boundary;

                string fileName = Path.GetFileName(filePath);
                byte[] fileBytes = File.ReadAllBytes(filePath);
                StringBuilder head = new StringBuilder();
                head.Append("--").Append(boundary).Append("\r\n");
                head.Append("Content-Disposition: form-data; name=\"avatar\"; filename=\"").Append(fileName).Append("\"\r\n");
                head.Append("Content-Type: application/octet-stream\r\n\r\n");
                byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
                byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

                req.ContentLength = headBytes.Length + fileBytes.Length + tail.Length;
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(headBytes, 0, headBytes.Length);
                    s.Write(fileBytes, 0, fileBytes.Length);
                    s.Write(tail, 0, tail.Length);
                }
                HttpStatusCode sc;
                Dictionary<string, object> r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) Throw(r);
                return Str(r, "avatar");
            });
        }

        // multipart upload of any file; "" when the answer carries no file
        public Task<string> ChatUploadFileAsync(string filePath)
        {
            return Task.Run(() =>
            {
                HttpWebRequest req = NewRequest("chatfile.php", "POST");
                req.Timeout = 300000;           // big files
                req.ReadWriteTimeout = 300000;
                string boundary = "----AlnoVioFile" + DateTime.Now.Ticks.ToString("x");
                req.ContentType = "multipart/form-data; boundary=" + boundary;

                // A double quote would end the quoted filename in the header, so quotes become
                // underscores.
                string fileName = Path.GetFileName(filePath).Replace("\"", "_");
                byte[] fileBytes = File.ReadAllBytes(filePath);
                StringBuilder head = new StringBuilder();
                // "action=upload" travels as its own text part ahead of the file.
                head.Append("--").Append(boundary).Append("\r\nContent-Disposition: form-data; name=\"action\"\r\n\r\nupload\r\n");
                head.Append("--").Append(boundary).Append("\r\n");
                head.Append("Content-Disposition: form-data; name=\"file\"; filename=\"").Append(fileName).Append("\"\r\n");
                head.Append("Content-Type: application/octet-stream\r\n\r\n");
                byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
                byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

                req.ContentLength = headBytes.Length + fileBytes.Length + tail.Length;
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(headBytes, 0, headBytes.Length);
                    s.Write(fileBytes, 0, fileBytes.Length);
                    s.Write(tail, 0, tail.Length);
                }
                HttpStatusCode sc;
                Dictionary<string, object> r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) Throw(r);
                object o; Dictionary<string, object> f = r.TryGetValue("file", out o) ? o as Dictionary<string, object> : null;
                // Returns file.id, or "" when the answer has no file object.
                return f == null ? "" : Str(f, "id");
            });
        }

        // asks for a download link, then downloads into savePath through a ".part" file
        public Task ChatDownloadFileAsync(string id, string savePath)
        {
            return Task.Run(() =>
            {
                // Two steps: chatfile.php issues a link, and then the file itself is fetched.
                string url = Str(ChatPostForm("chatfile.php", "action=ticket&id=" + Uri.EscapeDataString(id)), "url");
                // Only a link on the expected download path is followed. Anything else throws
                // before a request is made.
                if (!url.StartsWith("/api/launcher/chatfileget.php?t=")) throw new InvalidOperationException("bad link");

                // For example, "/api/launcher/chatfileget.php?t=abc" becomes
                // "chatfileget.php?t=abc". NewRequest prefixes it with the base URL again, so the
                // download carries the usual auth headers.
                HttpWebRequest req = NewRequest(url.Substring("/api/launcher/".Length), "GET");
                req.Timeout = 300000;
                req.ReadWriteTimeout = 300000;
                // If the download fails midway, the .part file stays behind and savePath is not
                // touched.
                string part = savePath + ".part";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (FileStream fs = File.Create(part))
                    s.CopyTo(fs);
                // File.Move does not overwrite, so an existing target is deleted first.
                if (File.Exists(savePath)) File.Delete(savePath);
                File.Move(part, savePath);                   // a broken half never lands under the real name
            });
        }

        public Task<string> ChatUploadImageAsync(string filePath)
        {
            return Task.Run(() =>
            {
                // A single multipart part named "image". The method returns the stored image name
                // from the answer.
                HttpWebRequest req = NewRequest("chatimg.php", "POST");
                string boundary = "----AlnoVioImg" + DateTime.Now.Ticks.ToString("x");
                req.ContentType = "multipart/form-data; boundary=" + boundary;

                string fileName = Path.GetFileName(filePath);
                byte[] fileBytes = File.ReadAllBytes(filePath);
                StringBuilder head = new StringBuilder();
                head.Append("--").Append(boundary).Append("\r\n");
                head.Append("Content-Disposition: form-data; name=\"image\"; filename=\"").Append(fileName).Append("\"\r\n");
                head.Append("Content-Type: application/octet-stream\r\n\r\n");
                byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
                byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

                req.ContentLength = headBytes.Length + fileBytes.Length + tail.Length;
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(headBytes, 0, headBytes.Length);
                    s.Write(fileBytes, 0, fileBytes.Length);
                    s.Write(tail, 0, tail.Length);
                }
                HttpStatusCode sc;
                Dictionary<string, object> r = ReadJson(req, out sc);
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) Throw(r);
                return Str(r, "image");
            });
        }

        // chunked + resumable: a dropped connection continues at the last offset
        // the server reports. percent via progress (0..100).
        public Task<string> ChatUploadVideoAsync(string mp4Path, string thumbPath,
                                                 IProgress<int> progress, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                // Flow: "init" returns an upload id and a chunk size, chunks are posted at offsets
                // the server confirms, and "done" finishes the upload with an optional thumbnail
                // and returns the stored video name.
                long size = new FileInfo(mp4Path).Length;
                Dictionary<string, object> init = ChatPostForm("chatvid.php", "action=init&size=" + size);
                string id = Str(init, "id");
                // The chunk size is the server's value, but never under 262144 bytes. One buffer
                // of that size is reused for every chunk.
                int chunk = Math.Max(262144, II(init, "chunk"));
                long offset = 0;
                byte[] buf = new byte[chunk];

                using (FileStream fs = File.OpenRead(mp4Path))
                {
                    int retry = 0;
                    // An empty file skips the loop and goes straight to "done".
                    while (offset < size)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Seeking to offset every round lets a resumed or server-corrected offset
                        // take effect.
                        fs.Position = offset;
                        // Read may return fewer bytes than asked, so it loops until the buffer is
                        // full or the file ends. The final chunk is usually short.
                        int want = 0, got;
                        while (want < chunk && (got = fs.Read(buf, want, chunk - want)) > 0) want += got;

                        try
                        {
                            Dictionary<string, object> r = VideoMultipart(
                                "action=chunk&id=" + id + "&offset=" + offset, "data", "part.bin", buf, want);
                            offset = LL(r, "offset");        // the site's number always wins
                            retry = 0;
                        }
                        catch (ApiException ex)
                        {
                            // the server refusals (size, type, ownership, ticket) are final
                            // but an HTTP error or a junk/empty body is a transient hiccup
                            // worth a resume - only a correct refusal escapes here
                            if (ex.Code != "offline" && ex.Code != "unknown" && ex.Code != "server" && ex.Code != "bad_json") throw;
                            // The counter covers one run of consecutive failures and resets after
                            // any accepted chunk. The sixth failure in a row rethrows.
                            if (++retry > 5) throw;
                            // The wait grows with the retry count: 6 × retry naps of half a
                            // second, so 3 s, 6 s, and so on up to 15 s. A cancel cuts the wait
                            // short, and the loop's check then throws.
                            for (int w = 0; w < 6 * retry && !ct.IsCancellationRequested; w++) System.Threading.Thread.Sleep(500);
                            // ask where we are; the site always knows the real file size
                            try
                            {
                                // If this status query also fails, the old offset is kept and the
                                // same chunk is sent again.
                                HttpWebRequest q = NewRequest("chatvid.php?action=status&id=" + id, "GET");
                                HttpStatusCode sc2; Dictionary<string, object> rs = ReadJson(q, out sc2);
                                if (rs != null && BB(rs, "ok")) offset = LL(rs, "offset");
                            }
                            catch { }
                        }
                        // For example, a size of 1,000,000 and an offset of 262144 report 26.
                        // Max(1, size) keeps an empty file from dividing by zero.
                        if (progress != null) progress.Report((int)(offset * 100 / Math.Max(1, size)));
                    }
                }

                ct.ThrowIfCancellationRequested();
                byte[] thumb = null;
                // The thumbnail is optional, and a failure to read it is ignored.
                try { if (!string.IsNullOrEmpty(thumbPath) && File.Exists(thumbPath)) thumb = File.ReadAllBytes(thumbPath); }
                catch { }
                // With a thumbnail, "done" is sent as multipart carrying the image; otherwise it
                // is a plain form.
                Dictionary<string, object> r2 = thumb != null
                    ? VideoMultipart("action=done&id=" + id, "thumb", "thumb.jpg", thumb, thumb.Length)
                    : ChatPostForm("chatvid.php", "action=done&id=" + id);
                return Str(r2, "video");
            });
        }

        // one chunk per request, no write buffering
        Dictionary<string, object> VideoMultipart(string fields, string fileField, string fileName, byte[] data, int len)
        {
            // For example, the fields "action=chunk&id=7&offset=0" become three text parts named
            // action, id and offset with their values unescaped. They are followed by a file part
            // holding the first len bytes of data.
            HttpWebRequest req = NewRequest("chatvid.php", "POST");
            req.Timeout = 180000;
            req.ReadWriteTimeout = 180000;
            // Without write buffering the body streams straight out, which is why ContentLength is
            // set beforehand to the exact total.
            req.AllowWriteStreamBuffering = false;
            string boundary = "----AlnoVioVid" + DateTime.Now.Ticks.ToString("x");
            req.ContentType = "multipart/form-data; boundary=" + boundary;

            StringBuilder fb = new StringBuilder();
            foreach (string f in fields.Split('&'))
            {
                int eq = f.IndexOf('=');
                // Pairs with no '=' or with an empty name are skipped.
                if (eq <= 0) continue;
                fb.Append("--").Append(boundary).Append("\r\n");
                fb.Append("Content-Disposition: form-data; name=\"").Append(f.Substring(0, eq)).Append("\"\r\n\r\n");
                fb.Append(Uri.UnescapeDataString(f.Substring(eq + 1))).Append("\r\n");
            }
            fb.Append("--").Append(boundary).Append("\r\n");
            fb.Append("Content-Disposition: form-data; name=\"").Append(fileField).Append("\"; filename=\"").Append(fileName).Append("\"\r\n");
            fb.Append("Content-Type: application/octet-stream\r\n\r\n");
            byte[] head = Encoding.UTF8.GetBytes(fb.ToString());
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            req.ContentLength = head.Length + len + tail.Length;

            try
            {
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(head, 0, head.Length);
                    s.Write(data, 0, len);
                    s.Write(tail, 0, tail.Length);
                }
            }
            catch (WebException) { throw new ApiException("offline", "Cannot reach the server"); }
            catch (IOException) { throw new ApiException("offline", "Cannot reach the server"); }

            HttpStatusCode sc;
            Dictionary<string, object> rr = ReadJson(req, out sc);
            // A non-ok answer throws through Throw. The resume logic in ChatUploadVideoAsync then
            // sorts that exception into final or transient by its code.
            if (rr == null || !rr.ContainsKey("ok") || !Convert.ToBoolean(rr["ok"])) Throw(rr);
            return rr;
        }

        public string ChatVideoUrl(string name, bool thumb)
        {
            // The name is escaped, and a thumbnail request adds "t=1". An empty name returns "".
            if (string.IsNullOrEmpty(name)) return "";
            return BaseUrl + "chatvidget.php?f=" + Uri.EscapeDataString(name) + (thumb ? "&t=1" : "");
        }

        public Task ChatVideoSettingsSaveAsync(Dictionary<string, int> v)
        {
            // The form is built on the calling thread before Task.Run, so the dictionary is read
            // once up front. Later changes by the caller do not affect the request, and a null
            // dictionary throws at the call rather than inside the task.
            var form = new StringBuilder("action=video_save");
            foreach (var kv in v) { form.Append('&').Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(kv.Value); }
            string f = form.ToString();
            return Task.Run(() => { ChatPostForm("chatadmin_api.php", f); });
        }

        // Custom pics live on the site, built-ins are fetched locally
        public string AvatarUrl(int kind, string avatar)
        {
            // Only kind 1 with a name maps to a site URL. Every other kind gives "".
            if (kind == 1 && !string.IsNullOrEmpty(avatar)) return SiteRoot() + "chat/avatars/" + avatar;
            return "";
        }

        public string ChatImageUrl(string image)
        {
            // Empty input gives "" rather than a bare folder URL.
            if (!string.IsNullOrEmpty(image)) return SiteRoot() + "chat/images/" + image;
            return "";
        }

        public string FrameUrl(string file)
        {
            // Empty input gives "" rather than a bare folder URL.
            if (!string.IsNullOrEmpty(file)) return SiteRoot() + "chat/frames/" + file;
            return "";
        }

        // "https://alnovio.com/api/launcher/" -> "https://alnovio.com/"; another API address (the
        // portal's) is cut the same way.
        internal static string SiteRoot(string api = null)
        {
            // Cuts just after the host by finding "/api/". If "/api/" were absent, the whole
            // address would be returned.
            api = api ?? BaseUrl;
            int i = api.IndexOf("/api/", StringComparison.OrdinalIgnoreCase);
            return i > 0 ? api.Substring(0, i + 1) : api;
        }

        Dictionary<string, object> ChatPostForm(string page, string form)
        {
            // Despite its name, this is the general form POST used by most endpoints in this
            // class. It either returns a non-null dictionary with a truthy ok or throws, so
            // callers can read fields without null checks.
            HttpWebRequest req = NewRequest(page, "POST");
            req.ContentType = "application/x-www-form-urlencoded";
            byte[] body = Encoding.UTF8.GetBytes(form);
            req.ContentLength = body.Length;
            WriteBody(req, body);
            HttpStatusCode sc;
            Dictionary<string, object> r = ReadJson(req, out sc);
            if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) Throw(r);
            return r;
        }

        static ChatRenameInfo ReadRename(Dictionary<string, object> rn)
        {
            // Fields missing from the block read as 0 or false.
            return new ChatRenameInfo { RenamesLeft = II(rn, "renamesLeft"), Cooldown = BB(rn, "cooldown"),
                                        NextInDays = II(rn, "nextInDays"), Locked = BB(rn, "locked") };
        }

        static ChatMember ReadMember(Dictionary<string, object> m)
        {
            // Maps one member row. Roles come from the row's own "roles" list through
            // ReadRoleTags.
            return new ChatMember
            {
                Account = Str(m, "account"), Name = Str(m, "name"), About = Str(m, "about"), Avatar = Str(m, "avatar"), Color = Str(m, "color"),
                AvatarKind = II(m, "avatarKind"), Status = II(m, "status"), Power = II(m, "power"), Presence = II(m, "presence"),
                Visits = II(m, "visits"), Frame = Str(m, "frame"), Nametag = Str(m, "nametag"), Since = Str(m, "since"), Device = II(m, "device"), InGame = BB(m, "ingame"),
                Roles = ReadRoleTags(m), Owner = BB(m, "owner")
            };
        }

        static List<ChatRoleTag> ReadRoleTags(Dictionary<string, object> m)
        {
            var outl = new List<ChatRoleTag>();
            object o;
            if (m != null && m.TryGetValue("roles", out o) && o is System.Collections.IEnumerable)
                foreach (object e in (System.Collections.IEnumerable)o)
                {
                    var d = e as Dictionary<string, object>; if (d == null) continue;
                    // IsDefault is not read here, unlike the role list in LoadChatAsync.
                    outl.Add(new ChatRoleTag { Id = II(d, "id"), Name = Str(d, "name"), Color = Str(d, "color"), Position = II(d, "position"), Hoist = BB(d, "hoist") });
                }
            return outl;
        }

        // perms come back as 1/0 or true/false depending on how the site JSON encodes
        static bool Truthy(object v)
        {
            // For example, 1, "1", true and "TRUE" count as true, while 0, "yes", null and "2"
            // count as false.
            if (v == null) return false;
            string s = v.ToString();
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }

        static void ForEach(Dictionary<string, object> d, string key, Action<Dictionary<string, object>> f)
        {
            object o;
            // A missing key, a null dictionary or a non-sequence does nothing. A string value is
            // enumerable but yields characters, none of them dictionaries, so it is also a no-op,
            // and non-object rows are skipped.
            if (d == null || !d.TryGetValue(key, out o) || !(o is System.Collections.IEnumerable)) return;
            foreach (object e in (System.Collections.IEnumerable)o)
            {
                Dictionary<string, object> row = e as Dictionary<string, object>;
                if (row != null) f(row);
            }
        }

        /// <summary>
        /// For example, "42" gives 42, while "4.2" or a missing key gives 0. Values beyond int
        /// range, such as 3000000000, parse here but give 0 in II.
        /// </summary>
        static long LL(Dictionary<string, object> d, string k) { object o; long v; return d != null && d.TryGetValue(k, out o) && o != null && long.TryParse(o.ToString(), out v) ? v : 0; }

        static List<string> StrList(Dictionary<string, object> d, string k)
        {
            var r = new List<string>();
            // A string is excluded explicitly, so a single string value is not split into
            // characters.
            object o; if (d != null && d.TryGetValue(k, out o) && o is System.Collections.IEnumerable && !(o is string))
                foreach (object e in (System.Collections.IEnumerable)o) if (e != null) r.Add(e.ToString());
            return r;
        }

        /// <summary>
        /// 0 for a missing key, a null, a fraction or an out-of-range value.
        /// </summary>
        static int II(Dictionary<string, object> d, string k) { object o; int v; return d != null && d.TryGetValue(k, out o) && o != null && int.TryParse(o.ToString(), out v) ? v : 0; }
        /// <summary>
        /// Behaves the same as Str: "" for a missing key or a null value.
        /// </summary>
        static string SS(Dictionary<string, object> d, string k) { object o; return d != null && d.TryGetValue(k, out o) && o != null ? o.ToString() : ""; }
        /// <summary>
        /// Accepts true/false in any case through bool.TryParse, and otherwise only "1". For
        /// example, "True" and 1 are true, while "0", "yes" and a missing key are false.
        /// </summary>
        static bool BB(Dictionary<string, object> d, string k) { object o; if (d == null || !d.TryGetValue(k, out o) || o == null) return false; bool b; return bool.TryParse(o.ToString(), out b) ? b : o.ToString() == "1"; }

        /// <summary>
        /// Reward image cache keyed by the requested name, ignoring case. It is shared by all
        /// instances and guarded by _iconLock, and entries are never removed.
        /// </summary>
        static readonly Dictionary<string, Image> _icons = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        static readonly object _iconLock = new object();

        // folder beside the launcher: <game>\Launcher\bpimg\<image>
        static string BpImageDir()
        {
            // Relative to the application's base directory, not the current working directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher\\bpimg");
        }

        // never let a name escape the folder
        public static bool HasRewardImage(string name)
        {
            // Refuses any name containing a slash, a backslash or a colon before checking
            // existence. An error while checking reads as false.
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) return false;
            try { return File.Exists(Path.Combine(BpImageDir(), name)); } catch { return false; }
        }

        // shared across reward rows; null on any failure so the caller can show the box instead
        public static Task<Image> LoadRewardImageAsync(string name)
        {
            return Task.Run(delegate
            {
                if (string.IsNullOrEmpty(name)) return (Image)null;
                // The lock is held only for the lookup, not while the file loads. Two calls for
                // the same name may both load it, and the later one takes the cache slot.
                lock (_iconLock) { Image hit; if (_icons.TryGetValue(name, out hit)) return hit; }
                try
                {
                    // GetFileName strips any directory part, so only files directly inside the
                    // image folder are read.
                    string path = Path.Combine(BpImageDir(), Path.GetFileName(name));
                    // A missing image falls back to gem-fallback.jpg, and that fallback is cached
                    // under the requested name. Later lookups of that name keep getting the
                    // fallback, even if the real file appears.
                    if (!File.Exists(path)) path = Path.Combine(BpImageDir(), "gem-fallback.jpg");
                    if (!File.Exists(path)) return (Image)null;
                    using (Image src = Image.FromFile(path))
                    {
                        Bitmap bmp = new Bitmap(src);   // detach from the file handle
                        lock (_iconLock) { _icons[name] = bmp; }
                        return (Image)bmp;
                    }
                }
                catch { return (Image)null; }
            });
        }

        // synchronous cache peek for draw time; null if not fetched yet, never blocks
        public static Image CachedRewardImage(string relPath)
        {
            if (string.IsNullOrEmpty(relPath)) return null;
            // Uses the same key as LoadRewardImageAsync, so callers must pass the same string they
            // loaded with.
            lock (_iconLock) { Image hit; return _icons.TryGetValue(relPath, out hit) ? hit : null; }
        }

        /// <summary>
        /// Web image cache keyed by the full URL, ignoring case, and guarded by _webLock.
        /// </summary>
        static readonly Dictionary<string, Image> _webIcons = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        static readonly object _webLock = new object();

        // shop preview fetched from an absolute URL (site-hosted image)
        public static Task<Image> LoadWebImageAsync(string url)
        {
            return Task.Run(delegate
            {
                if (string.IsNullOrEmpty(url)) return (Image)null;
                lock (_webLock) { Image hit; if (_webIcons.TryGetValue(url, out hit)) return hit; }
                // A failed download is not cached, so a later call tries the URL again.
                try
                {
                    // Created directly rather than through NewRequest, so it sends no device id or
                    // bearer token. The URL is fetched exactly as given.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Timeout = 12000; req.UserAgent = "AlnoVioLauncher/" + AppVersion();
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream s = resp.GetResponseStream())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The position is rewound after the copy so decoding starts at the first
                        // byte.
                        s.CopyTo(ms); ms.Position = 0;
                        // detach so the image stays alive after the stream closes
                        using (Image src = Image.FromStream(ms))
                        {
                            Bitmap bmp = new Bitmap(src);
                            lock (_webLock) { _webIcons[url] = bmp; }
                            return (Image)bmp;
                        }
                    }
                }
                catch { return (Image)null; }
            });
        }

        // synchronous cache peek; null if not fetched yet
        public static Image CachedWebImage(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            // Non-blocking lookup suitable for paint code. It returns null until LoadWebImageAsync
            // has stored the image.
            lock (_webLock) { Image hit; return _webIcons.TryGetValue(url, out hit) ? hit : null; }
        }

        // best-effort: revokes the server ticket; the local state is wiped regardless
        public Task SignOutAsync()
        {
            // The token is captured before ForgetToken clears it. The local wipe happens
            // synchronously on the calling thread, before the returned task starts.
            string token = Token;
            ForgetToken();
            return Task.Run(() =>
            {
                if (string.IsNullOrEmpty(token)) return;
                try
                {
                    // Built by hand instead of through NewRequest, so no Authorization or device
                    // header is sent; the token travels in the body. The 5-second timeout and the
                    // swallowed error keep sign-out from hanging or failing.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + "logout.php");
                    req.Method = "POST";
                    req.Timeout = 5000;
                    req.ContentType = "application/x-www-form-urlencoded";
                    byte[] body = Encoding.UTF8.GetBytes("token=" + token);
                    req.ContentLength = body.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                    using (req.GetResponse()) { }
                }
                catch { }
            });
        }

        /// <summary>
        /// Carries a short machine code alongside the message. Codes produced locally are
        /// "offline", "bad_json", "unknown" and "google_timeout"; all other codes come from the
        /// server's error field.
        /// </summary>
        public sealed class ApiException : Exception
        {
            public string Code { get; private set; }

            public ApiException(string code, string message) : base(message)
            {
                Code = code;
            }
        }
    }
}
