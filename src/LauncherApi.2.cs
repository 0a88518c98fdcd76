/*
 * Wraps the launcher's web endpoints in one stateful client. Each command builds an HttpWebRequest
 * through NewRequest and sends a query string, form or multipart body. ReadJson turns the answer
 * into a string-keyed dictionary, which small readers (Str, II, LL, BB, ForEach) map onto result
 * objects. The session token and account name live on the instance: sign-in or a game ticket sets
 * them, SaveToken keeps them in a per-user DPAPI file, NewRequest attaches them to every later
 * request, and ForgetToken clears them. ReadJson also records ETags that RefreshStateAsync and
 * OnlineCountAsync send back, so an unchanged answer costs only a 304. Server failures come back
 * either as ApiException carrying the server's error code or, for several read commands, as an
 * empty result object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace Update
{
    // Talks to the launcher web API.
    internal sealed class LauncherApi
    {
        private const string BaseUrl = "https://alnovio.com/api/launcher/";

        /// <summary>
        /// Returns milliseconds since Windows started; BootEntropy subtracts it from the current
        /// UTC time to reconstruct the moment of boot.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Bearer credential for every later call: while it is non-empty NewRequest adds an
        /// Authorization header and IsSignedIn reports true.
        /// </summary>
        public string Token { get; private set; }
        /// <summary>
        /// Account name paired with Token; SaveToken and LoadToken persist and restore the two
        /// together.
        /// </summary>
        public string Account { get; private set; }
        public bool IsSignedIn { get { return !string.IsNullOrEmpty(Token); } }
        /// <summary>
        /// Last parsed account snapshot. Sign-in, state refresh, reset and premium purchase each
        /// replace it wholesale, and ForgetToken sets it to null.
        /// </summary>
        public AccountState State { get; private set; }

        /// <summary>
        /// One serializer instance serves ParseObj, ReadJson and the admin save methods that turn
        /// payload dictionaries into JSON strings.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// ETag that RefreshStateAsync sends as If-None-Match. Commands that change account state
        /// set it to null so the next refresh downloads a full answer instead of getting a 304.
        /// </summary>
        private string _stateEtag;
        /// <summary>
        /// ETag remembered only from online.php answers, kept apart from the state tag so the two
        /// polls do not overwrite each other.
        /// </summary>
        private string _onlineEtag;
        /// <summary>
        /// Last player count parsed from online.php, returned again on a 304; -1 until the first
        /// successful read on this instance.
        /// </summary>
        private int _lastOnline = -1;

        public LauncherApi()
        {
            // Adds TLS 1.2 to the process-wide set of allowed protocols while keeping any already
            // enabled; this affects every HttpWebRequest in the process. If the runtime rejects
            // the flag, the error is swallowed so constructing the client never fails.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
        }

        // Stable per PC + Windows user + random salt.
        public static string DeviceId()
        {
            // Makes sure the registry key exists before the salt is read, so the read and the
            // later write have a place to go.
            CRegistry.CreateKey();
            string salt = CRegistry.GetValueString("DeviceSalt");

            // First call for this Windows user: no salt is stored yet, so a new GUID in "N" format
            // (32 hex digits, no dashes) is written. Later calls reuse it, so the id stays the
            // same until that registry value is removed.
            if (string.IsNullOrEmpty(salt))
            {
                salt = Guid.NewGuid().ToString("N");
                CRegistry.UpdateString("DeviceSalt", salt);
            }

            // Machine name, Windows user name and salt joined with '|'. Two users on one PC, or
            // the same user after the salt is reset, get different ids.
            string raw = Environment.MachineName + "|" + Environment.UserName + "|" + salt;

            using (SHA256 sha = SHA256.Create())
            {
                // SHA-256 yields 32 bytes. BitConverter writes them as 32 two-digit hex pairs
                // joined by dashes (95 characters); removing the dashes leaves 64 characters,
                // which are then lowercased. Equal inputs always give the same id.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").ToLowerInvariant();
            }
        }

        // ---- Session token: stored DPAPI-wrapped, bound to the Windows user ----

        private static string TokenFile
        {
            get
            {
                // Lives under the current user's local application data folder, so each Windows
                // user has a separate session file.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoVio");

                // The folder is created on every access if missing, so SaveToken can write without
                // checking first.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                return Path.Combine(dir, "session.dat");
            }
        }

        private static byte[] BootEntropy()
        {
            // Produces the optional entropy passed to ProtectedData, so Protect and Unprotect must
            // compute the same bytes for the file to open.
            try
            {
                // Negligible clock drift: a copied file won't decrypt.
                DateTime boot = DateTime.UtcNow - TimeSpan.FromMilliseconds(GetTickCount64());
                // The format keeps only year through minute, so two computations in one boot give
                // the same seed unless the reconstructed time crosses a minute boundary. A reboot
                // changes the seed, so a file saved before it fails to decrypt, and LoadToken then
                // deletes it.
                string seed = "AlnoVioLauncher|" + boot.ToString("yyyy-MM-dd HH:mm");
                // If the tick count or the clock arithmetic throws, the catch below falls back to
                // a fixed seed instead, and Protect and Unprotect must then both take that path
                // for the file to open.
                return Encoding.UTF8.GetBytes(seed);
            }
            catch { return Encoding.UTF8.GetBytes("AlnoVioLauncher|noboottime"); }
        }

        public void SaveToken()
        {
            // Persists the in-memory session; all failures are absorbed, so callers never see an
            // exception from here.
            try
            {
                // An empty token means there is nothing to keep: ForgetToken also clears the live
                // account, State and ETag, and removes any older file.
                if (string.IsNullOrEmpty(Token)) { ForgetToken(); return; }
                // The payload is account, newline, token. LoadToken splits on that newline and
                // needs exactly two parts, so an account or token containing '\n' cannot be
                // restored. CurrentUser scope ties decryption to this Windows user, and the boot
                // entropy ties it to the current boot.
                byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(Account + "\n" + Token),
                    BootEntropy(), DataProtectionScope.CurrentUser);
                // Overwrites any earlier session file outright; only one session is kept per
                // Windows user.
                File.WriteAllBytes(TokenFile, enc);
            }
            catch
            {
                // Only the file is dropped; the live session stays signed in.
                try { File.Delete(TokenFile); }
                catch { }
            }
        }

        /// <summary>Switch the live session to a ticket from the website (launcher_open).</summary>
        public void UseGameTicket(string account, string token)
        {
            // Swaps the credentials in memory only; nothing reaches disk until SaveToken. State
            // keeps the previous account's snapshot until the next refresh. Clearing the state
            // ETag makes that refresh fetch a full answer for the new account instead of a 304.
            Account = account;
            Token = token;
            _stateEtag = null;
        }

        /// <summary>
        /// Restores Account and Token from the session file. Returns true only when a non-empty
        /// token came back; a missing, foreign or damaged file gives false.
        /// </summary>
        public bool LoadToken()
        {
            try
            {
                // No file simply means no saved session; nothing is cleared in this case.
                if (!File.Exists(TokenFile)) return false;

                // Unprotect throws when the file belongs to another Windows user, was written in
                // an earlier boot, or is corrupt. The catch then runs ForgetToken, which also
                // deletes the file.
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(TokenFile), BootEntropy(), DataProtectionScope.CurrentUser);
                string[] parts = Encoding.UTF8.GetString(plain).Split('\n');

                // A payload that decrypts but does not split into exactly two parts returns false
                // without touching Account, Token or the file.
                if (parts.Length != 2) return false;

                Account = parts[0];
                Token = parts[1];
                // Account and Token are assigned even when the token part is empty; the return
                // value then reports false, and Token stays empty so IsSignedIn is false too.
                return !string.IsNullOrEmpty(Token);
            }
            catch { ForgetToken(); return false; }
        }

        /// <summary>
        /// Ends the local session: clears everything tied to the account, then removes the file.
        /// _onlineEtag and _lastOnline stay, since the player count does not depend on the account.
        /// </summary>
        public void ForgetToken()
        {
            Token = null;
            Account = null;
            State = null;
            _stateEtag = null;

            // Delete failures, such as a file held open elsewhere, are ignored; the in-memory
            // session is already cleared at this point.
            try { if (File.Exists(TokenFile)) File.Delete(TokenFile); }
            catch { }
        }

        // ---- HTTP core ----

        private HttpWebRequest NewRequest(string page, string method)
        {
            // The page may carry its own query string, since it is appended to BaseUrl as-is.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + page);
            req.Method = method;
            // User agent carries the assembly version from AppVersion, for example
            // "AlnoVioLauncher/1.4.2".
            req.UserAgent = "AlnoVioLauncher/" + AppVersion();
            // 15 s for both the connection and reads. AccountCodeAsync and TranslateAsync raise
            // these on their own request objects after this call returns.
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            // DeviceId reads the registry and hashes on every request, so each call sends the same
            // 64-character id for this PC and Windows user.
            req.Headers["X-Device"] = DeviceId();

            // The Authorization header is sent only while a token is held; signed-out calls still
            // carry the device header.
            if (!string.IsNullOrEmpty(Token)) req.Headers["Authorization"] = "Bearer " + Token;

            return req;
        }

        // Canonical string of an answer: every field, sorted keys, in our order.
        public static string Signature(object o)
        {
            // Flattens a parsed answer into a string so two answers can be compared. For example,
            // the dictionary {"n":5,"tags":["a",null]} becomes "n|5|tags|[a|~|];".
            StringBuilder sb = new StringBuilder();
            SigAdd(sb, o, 0);
            return sb.ToString();
        }

        private static void SigAdd(StringBuilder sb, object o, int depth)
        {
            // Nulls are written as a marker before the depth test, so a null at any depth still
            // shows. Past depth 8, a value adds nothing, so anything nested more than nine levels
            // deep is left out of the signature.
            if (o == null) { sb.Append("~|"); return; }
            if (depth > 8) return;

            // Scalars are tested first. A string must be caught here, because it is also
            // IEnumerable and would otherwise be written character by character. Invariant culture
            // keeps the result independent of the locale: 1.5m is always "1.5".
            if (o is string || o.GetType().IsPrimitive || o is decimal || o is DateTime || o.GetType().IsEnum)
            {
                sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture)).Append('|');
                return;
            }

            // Each key and value is written in the order the dictionary enumerates them; no
            // sorting happens here. The closing ';' separates a map from whatever follows it.
            if (o is IDictionary)
            {
                foreach (DictionaryEntry kv in (IDictionary)o)
                {
                    SigAdd(sb, kv.Key, depth + 1);
                    SigAdd(sb, kv.Value, depth + 1);
                }
                sb.Append(';');
                return;
            }

            // Lists are bracketed so ["a","b"] and two sibling strings "a","b" produce different
            // text.
            if (o is IEnumerable)
            {
                sb.Append('[');

                foreach (object e in (IEnumerable)o) SigAdd(sb, e, depth + 1);

                sb.Append(']');
                return;
            }

            // AccountState: skip fields that drift on their own (countdowns).
            foreach (System.Reflection.FieldInfo f in o.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (f.Name == "ResetIn") continue;
                sb.Append(f.Name).Append('=');
                SigAdd(sb, f.GetValue(o), depth + 1);
            }
        }

        public static string AppVersion()
        {
            try
            {
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
            catch { return "0.0.0"; }
        }

        /// <summary>
        /// Central response reader: returns the parsed JSON object, or null for a 304 or an empty
        /// body. It throws ApiException when there is no response at all or the body is not a JSON
        /// object.
        /// </summary>
        private Dictionary<string, object> ReadJson(HttpWebRequest req, out HttpStatusCode code)
        {
            HttpWebResponse resp;

            // GetResponse throws WebException for 4xx/5xx statuses. The error response is still
            // read, so the server's JSON error body reaches the callers' ok checks and Throw.
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex)
            {
                resp = ex.Response as HttpWebResponse;
                // No response object means the request never got an HTTP answer (DNS, connect or
                // timeout failure); that becomes the "offline" code that ClaimPackAsync and the UI
                // can test for.
                if (resp == null) throw new ApiException("offline", "Cannot reach the server");
            }

            using (resp)
            {
                // code is assigned before any return, so callers can test for NotModified even
                // though the dictionary they get back is null.
                code = resp.StatusCode;

                string etag = resp.Headers["ETag"];
                // ETags are routed by path. A path ending in online.php sets the online tag, and
                // paths containing "chat" are ignored. Every other page (login, reset, gear,
                // battle pass, shop and more) overwrites the state tag, so RefreshStateAsync sends
                // the tag of the most recent such answer.
                if (!string.IsNullOrEmpty(etag))
                {
                    if (req.RequestUri.AbsolutePath.EndsWith("online.php")) _onlineEtag = etag;
                    else if (!req.RequestUri.AbsolutePath.Contains("chat")) _stateEtag = etag;
                }

                // A 304 carries no body; null tells RefreshStateAsync and OnlineCountAsync to keep
                // what they already have.
                if (code == HttpStatusCode.NotModified) return null;

                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string body = sr.ReadToEnd();
                    // An empty body also yields null. The ok checks in callers treat that the same
                    // as a failed answer, and Throw then reports code "unknown".
                    if (string.IsNullOrEmpty(body)) return null;

                    // A non-JSON body, such as an HTML error page, or JSON that is not an object
                    // at the top level becomes ApiException "bad_json".
                    try { return _json.Deserialize<Dictionary<string, object>>(body); }
                    catch { throw new ApiException("bad_json", "Unexpected answer from the server"); }
                }
            }
        }

        // Public parser for the cached snapshot pieces the launcher keeps.
        public Dictionary<string, object> ParseObj(string json)
        {
            // Unlike ReadJson, this swallows parse errors: null or empty input and malformed JSON
            // all return null.
            if (string.IsNullOrEmpty(json)) return null;
            try { return _json.Deserialize<Dictionary<string, object>>(json); }
            catch { return null; }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // Missing key, null value or null dictionary all give "". Other values use ToString,
            // so the JSON number 7 gives "7" and JSON true gives "True".
            return (d != null && d.TryGetValue(key, out v) && v != null) ? v.ToString() : "";
        }

        /// <summary>
        /// Always throws. It is called right after an ok check, so code after that call runs only
        /// for successful answers.
        /// </summary>
        private static void Throw(Dictionary<string, object> d)
        {
            // d can be null (304 or empty body); then the code is "unknown" and the message is "".
            string code = Str(d, "error");
            if (code == "") code = "unknown";
            throw new ApiException(code, Str(d, "message"));
        }

        // ---- Commands ----

        public Task SignInAsync(string user, string pass, bool remember)
        {
            // Task.Run moves the blocking HttpWebRequest calls onto the thread pool; network
            // errors and ApiException surface when the task is awaited.
            return Task.Run(delegate
            {
                HttpWebRequest req = NewRequest("login.php", "POST");
                req.ContentType = "application/x-www-form-urlencoded";

                // Each value is escaped with EscapeDataString so '&', '=' and spaces in a password
                // do not break the form. The remember flag travels as 1 or 0; this method does not
                // persist anything, and saving is left to SaveToken.
                string body = "username=" + Uri.EscapeDataString(user) + "&password=" + Uri.EscapeDataString(pass)
                    + "&remember=" + (remember ? "1" : "0") + "&ver=" + Uri.EscapeDataString(AppVersion());

                byte[] b = Encoding.UTF8.GetBytes(body);
                // ContentLength must equal the UTF-8 byte count, not the string length; a name
                // with "é" counts 2 bytes for that character.
                req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);

                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);

                // The answer must contain ok and it must convert to true. Missing ok, ok=false or
                // no body all go to Throw, leaving Token and Account unchanged.
                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) Throw(d);

                Token = Str(d, "token");
                Account = Str(d, "account");
                // The account snapshot arrives in the same answer; when "state" is absent,
                // AccountState.From receives null.
                State = AccountState.From(d.ContainsKey("state") ? d["state"] : null);
                // The session is new, so any stored ETag belongs to the previous state and is
                // dropped to force a full first refresh.
                _stateEtag = null;
            });
        }

        // other accounts on this device from the last account-code answer
        public List<string[]> LastDeviceAccounts { get; private set; }

        // One call for register and recover. Returns {result, tries, minutes}.
        public Task<int[]> AccountCodeAsync(string action, int kind, string account, string email, string password,
            string code, string lang, string hwid)
        {
            // Returns {result, tries, minutes} as parsed from the answer and also refreshes
            // LastDeviceAccounts; a not-ok answer throws through Throw instead.
            return Task.Run(delegate
            {
                HttpWebRequest req = NewRequest("account_code.php", "POST");
                req.ContentType = "application/x-www-form-urlencoded";
                // Timeouts of 40 s apply only to this request object; other calls keep
                // NewRequest's 15 s.
                req.Timeout = 40000; req.ReadWriteTimeout = 40000;

                // Null arguments become empty strings and lang defaults to "en", so every key is
                // always present in the form. kind is appended as a plain integer, and v=2 is
                // fixed.
                string body = "action=" + Uri.EscapeDataString(action ?? "")
                    + "&kind=" + kind
                    + "&account=" + Uri.EscapeDataString(account ?? "")
                    + "&email=" + Uri.EscapeDataString(email ?? "")
                    + "&password=" + Uri.EscapeDataString(password ?? "")
                    + "&code=" + Uri.EscapeDataString(code ?? "")
                    + "&lang=" + Uri.EscapeDataString(lang ?? "en")
                    + "&hwid=" + Uri.EscapeDataString(hwid ?? "")
                    + "&v=2";

                byte[] b = Encoding.UTF8.GetBytes(body);
                req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);

                HttpStatusCode hcode;
                Dictionary<string, object> d = ReadJson(req, out hcode);

                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) Throw(d);

                // Each count is parsed with TryParse: a missing or non-numeric value gives 0. For
                // example tries "3" gives 3 and an absent minutes gives 0.
                int result; int.TryParse(Str(d, "result"), out result);
                int tries, minutes; int.TryParse(Str(d, "tries"), out tries); int.TryParse(Str(d, "minutes"), out minutes);

                List<string[]> accs = new List<string[]>();
                object ao;
                // accounts must be a list and not a string, because a string is also IEnumerable
                // and would yield characters. Each entry needs a non-empty "a" and is kept as the
                // pair {a, m}, where m may be "".
                IEnumerable acl = (d.TryGetValue("accounts", out ao) ? ao : null) as IEnumerable;
                if (acl != null && !(acl is string)) foreach (object ev in acl)
                {
                    Dictionary<string, object> ad = ev as Dictionary<string, object>;
                    if (ad != null && Str(ad, "a").Length > 0) accs.Add(new string[] { Str(ad, "a"), Str(ad, "m") });
                }
                // Replaced after every successful call, even with an empty list. A failed call
                // throws earlier and leaves the previous list in place.
                LastDeviceAccounts = accs;
                return new int[] { result, tries, minutes };
            });
        }

        // shortForm = the caller already has the details -> lean answer, heavy items skipped
        public Task<bool> RefreshStateAsync(bool shortForm)
        {
            return Task.Run(delegate
            {
                // short=1 is added only for the short form; the same stored ETag is sent for both
                // forms.
                HttpWebRequest req = NewRequest("state.php" + (shortForm ? "?short=1" : ""), "GET");
                // Sending the stored ETag lets the server answer 304 when nothing has changed.
                if (!string.IsNullOrEmpty(_stateEtag)) req.Headers["If-None-Match"] = _stateEtag;

                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);

                // A 304 means nothing changed: State is kept and false tells the caller there is
                // nothing to redraw.
                if (code == HttpStatusCode.NotModified) return false;

                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"]))
                {
                    string err = Str(d, "error");

                    // These three codes mean the session is no longer accepted. The local session
                    // and its file are removed before throwing with a fixed message; any other
                    // error goes through Throw and keeps the session.
                    if (err == "bad_token" || err == "no_token" || err == "device_mismatch")
                    {
                        ForgetToken();
                        throw new ApiException(err, "Please sign in again");
                    }

                    Throw(d);
                }

                // The new snapshot is built first and assigned only after the character list may
                // have been carried over from the old one.
                AccountState fresh = AccountState.From(d.ContainsKey("state") ? d["state"] : null);
                // short form carries no characters -> keep the ones from the last full read
                if (shortForm && State != null && fresh != null && fresh.Characters.Count == 0)
                    fresh.Characters = State.Characters;
                // The whole snapshot is replaced; true reports that fresh data arrived.
                State = fresh;
                return true;
            });
        }

        /// <summary>
        /// Never throws: returns the player count, the cached count on a 304, or -1 when no count
        /// is available.
        /// </summary>
        public Task<int> OnlineCountAsync()
        {
            return Task.Run(delegate
            {
                try
                {
                    // Any failure, offline included, is caught at the bottom and returns -1.
                    HttpWebRequest req = NewRequest("online.php", "GET");
                    if (!string.IsNullOrEmpty(_onlineEtag)) req.Headers["If-None-Match"] = _onlineEtag;

                    HttpStatusCode code;
                    Dictionary<string, object> d = ReadJson(req, out code);

                    // On a 304 the cached count is returned, which is still -1 if no count has
                    // been parsed on this instance yet.
                    if (code == HttpStatusCode.NotModified) return _lastOnline;

                    int n;

                    // The value is parsed from its text, so both 42 and "42" work. A missing or
                    // unparsable value returns -1 and leaves _lastOnline unchanged.
                    if (d != null && d.ContainsKey("online") && int.TryParse(d["online"].ToString(), out n))
                    {
                        _lastOnline = n;
                        return n;
                    }

                    return -1;
                }
                catch { return -1; }
            });
        }

        // One quick probe: the login screen's live status. online + character is all we need.
        public Task<GameStatus> GameStatusAsync()
        {
            return Task.Run(delegate
            {
                try {
                // No ETag here; every call downloads a fresh answer. Any exception, including
                // offline, returns null, so null means status unknown rather than player offline.
                HttpWebRequest req = NewRequest("game_status.php", "GET");
                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);
                // The ok flag is not checked; any JSON object gives a status.
                if (d == null) return null;
                GameStatus g = new GameStatus();
                // Details are read only when online is true; otherwise they keep GameStatus
                // defaults (0 and "").
                g.Online = BB(d, "online");
                if (g.Online) { g.Server = Str(d, "server"); g.Char = Str(d, "char"); g.Level = II(d, "level");
                    g.Reset = II(d, "reset"); g.MReset = II(d, "mreset"); g.Class = II(d, "class"); }
                return g;
                } catch { return null; }
            });
        }

        public sealed class GameStatus
        {
            /// <summary>
            /// Status of the account's character in game as read by GameStatusAsync; numeric fields
            /// are 0 and strings "" when missing.
            /// </summary>
            public bool Online; public int Level; public int Reset; public int MReset; public int Class;
            public string Server = ""; public string Char = "";
        }

        public sealed class ResetResult
        {
            /// <summary>
            /// Values from the reset answer; TryParse leaves 0 when the field is absent or
            /// non-numeric.
            /// </summary>
            public int ResetNumber;
            public int PointsGiven;
        }

        public Task<ResetResult> ResetAsync(string character)
        {
            return Task.Run(delegate
            {
                // Runs a reset for the named character and, on success, replaces State with the
                // snapshot in the same answer.
                HttpWebRequest req = NewRequest("reset.php", "POST");
                req.ContentType = "application/x-www-form-urlencoded";

                // character is escaped into the form; a null name makes EscapeDataString throw,
                // which surfaces when the task is awaited.
                byte[] b = Encoding.UTF8.GetBytes("character=" + Uri.EscapeDataString(character));
                req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);

                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);

                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) Throw(d);

                // The reset answer carries the new state; the ETag is cleared so the next refresh
                // fetches a full answer.
                State = AccountState.From(d.ContainsKey("state") ? d["state"] : null);
                _stateEtag = null;

                ResetResult r = new ResetResult();
                object v;
                // TryParse writes straight into the result field and sets it to 0 when parsing
                // fails.
                if (d.TryGetValue("resetNumber", out v) && v != null) int.TryParse(v.ToString(), out r.ResetNumber);
                if (d.TryGetValue("pointsGiven", out v) && v != null) int.TryParse(v.ToString(), out r.PointsGiven);
                return r;
            });
        }

        public Task BuyPremiumAsync()
        {
            return Task.Run(delegate
            {
                // Purchase with no parameters of its own: the account comes from the token header.
                HttpWebRequest req = NewRequest("buypremium.php", "POST");
                req.ContentType = "application/x-www-form-urlencoded";

                // A fixed one-field body; the server reads nothing from it that this code depends
                // on.
                byte[] b = Encoding.UTF8.GetBytes("x=1");
                req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);

                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);

                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) Throw(d);

                // As with reset, the answer carries the updated state and the ETag is cleared.
                State = AccountState.From(d.ContainsKey("state") ? d["state"] : null);
                _stateEtag = null;
            });
        }

        // Equipped gear of a character. Empty list when the server answers not ok.
        public Task<List<GearItem>> LoadGearAsync(string character)
        {
            return Task.Run(delegate
            {
                // Only a not-ok answer gives the empty list; transport failures and bad JSON still
                // throw from ReadJson.
                List<GearItem> list = new List<GearItem>();
                HttpWebRequest req = NewRequest("gear.php", "POST");
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] b = Encoding.UTF8.GetBytes("character=" + Uri.EscapeDataString(character));
                req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);

                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);
                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) return list;

                object gv;
                if (d.TryGetValue("gear", out gv))
                {
                    // gear must be a list; a non-object entry, or the characters of a string
                    // value, fail the dictionary cast and are skipped.
                    IEnumerable arr = gv as IEnumerable;
                    if (arr != null) foreach (object o in arr)
                    {
                        Dictionary<string, object> g = o as Dictionary<string, object>;
                        if (g == null) continue;
                        GearItem gi = new GearItem();
                        gi.Slot = Str(g, "slot"); gi.Name = Str(g, "name");
                        int n;
                        // n is reused for each field. When a parse fails the if skips the
                        // assignment, so that field keeps the GearItem default instead of a
                        // partial value.
                        if (int.TryParse(Str(g, "type"), out n)) gi.Type = n;
                        if (int.TryParse(Str(g, "index"), out n)) gi.Index = n;
                        if (int.TryParse(Str(g, "level"), out n)) gi.Level = n;
                        list.Add(gi);
                    }
                }
                return list;
            });
        }

        // ---- Battle Pass ----

        public Task<BattlePassData> LoadBattlePassAsync()
        {
            return Task.Run(delegate
            {
                BattlePassData bp = new BattlePassData();
                // The language code from LauncherText is appended without escaping.
                HttpWebRequest req = NewRequest("battlepass.php?lang=" + LauncherText.CurrentIso, "GET");
                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);
                // Not ok returns an empty BattlePassData with its defaults; transport errors still
                // throw.
                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) return bp;

                bp.SeasonId = II(d, "seasonId"); bp.Points = II(d, "points"); bp.Earned = II(d, "earned");
                // A missing, zero or negative maxPoints becomes 500; for example, an absent key
                // gives 0 from II, which is replaced by 500.
                bp.MaxPoints = II(d, "maxPoints"); if (bp.MaxPoints <= 0) bp.MaxPoints = 500;
                bp.Premium = BB(d, "premium"); bp.NoSeason = BB(d, "noSeason"); bp.IsAdmin = BB(d, "isAdmin");
                bp.SeasonName = SS(d, "seasonName"); bp.StartAt = SS(d, "startAt"); bp.EndAt = SS(d, "endAt");
                // -1 marks a missing value, so a real 0 (last day, free premium) stays distinct
                // from one the server did not send.
                bp.DaysLeft = (d != null && d.ContainsKey("daysLeft")) ? II(d, "daysLeft") : -1;
                bp.PremiumPrice = d.ContainsKey("premiumPrice") ? II(d, "premiumPrice") : -1;

                object rv;
                // rewards must be enumerable; entries that are not objects are skipped, and
                // missing fields fall back to 0, "" or false through the helpers.
                if (d.TryGetValue("rewards", out rv) && rv is IEnumerable)
                {
                    foreach (object o in (IEnumerable)rv)
                    {
                        Dictionary<string, object> r = o as Dictionary<string, object>;
                        if (r == null) continue;
                        bp.Rewards.Add(new BpReward
                        {
                            Id = II(r, "id"),
                            Need = II(r, "need"),
                            Amount = II(r, "amount"),
                            ItemType = II(r, "itemType"),
                            ItemIndex = II(r, "itemIndex"),
                            ItemLevel = II(r, "itemLevel"),
                            Row = Str(r, "row"),
                            Name = Str(r, "name"),
                            Kind = Str(r, "kind"),
                            Image = Str(r, "image"),
                            ItemName = Str(r, "itemName"),
                            Img = Str(r, "img"),
                            Img2 = Str(r, "img2"),
                            Claimed = BB(r, "claimed"),
                            CanClaim = BB(r, "canClaim"),
                            Lock = Str(r, "lock"),
                            Bind = II(r, "bind"),
                            Tip = GameTipWindow.Read(r)
                        });
                    }
                }

                object cv;
                // Character names are stored as plain strings; null entries are skipped.
                if (d.TryGetValue("characters", out cv) && cv is IEnumerable)
                    foreach (object o in (IEnumerable)cv) if (o != null) bp.Characters.Add(o.ToString());

                return bp;
            });
        }

        public Task ClaimRewardAsync(int rewardId, string character)
        {
            return Task.Run(delegate
            {
                // Claims one battle pass reward for a character; success is only the absence of an
                // exception.
                HttpWebRequest req = NewRequest("bpclaim.php", "POST");
                req.ContentType = "application/x-www-form-urlencoded";
                // rewardId is an integer appended directly; the character name is escaped.
                byte[] b = Encoding.UTF8.GetBytes("reward=" + rewardId + "&character=" + Uri.EscapeDataString(character));
                req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);

                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);
                // Nothing is read from a successful answer, and neither State nor battle pass data
                // is refreshed here; the caller has to reload to see the claim.
                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) Throw(d);
            });
        }

        // ---- Chat ----

        public Task<ChatState> LoadChatAsync(bool active)
        {
            return Task.Run(delegate
            {
                ChatState st = new ChatState();
                // active is sent as 1 or 0; no ETag is used because ReadJson never stores tags for
                // chat pages.
                HttpWebRequest req = NewRequest("chat.php?active=" + (active ? "1" : "0"), "GET");
                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);
                // Not ok gives an empty ChatState; transport failures still throw.
                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) return st;

                // The caller's own profile is optional; when absent, st.Me keeps its defaults.
                Dictionary<string, object> me = d.ContainsKey("me") ? d["me"] as Dictionary<string, object> : null;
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

                    // Rename quota is read only when the answer sends it as an object.
                    Dictionary<string, object> rn = me.ContainsKey("rename") ? me["rename"] as Dictionary<string, object> : null;
                    if (rn != null) st.Me.Rename = ReadRename(rn);
                    Dictionary<string, object> pm = me.ContainsKey("perms") ? me["perms"] as Dictionary<string, object> : null;
                    // Permissions are copied key by key into the existing Perms map through
                    // Truthy, so JSON true, 1, "1" and "true" all count as granted.
                    if (pm != null) foreach (KeyValuePair<string, object> kv in pm) st.Me.Perms[kv.Key] = Truthy(kv.Value);
                }

                // ForEach runs the delegate only for elements that are JSON objects; anything else
                // in the list is skipped.
                ForEach(d, "roles", delegate(Dictionary<string, object> rd)
                {
                    st.Roles.Add(new ChatRoleTag
                    {
                        Id = II(rd, "id"),
                        Name = Str(rd, "name"),
                        Color = Str(rd, "color"),
                        Position = II(rd, "position"),
                        Hoist = BB(rd, "hoist"),
                        IsDefault = BB(rd, "isDefault")
                    });
                });

                ForEach(d, "channels", delegate(Dictionary<string, object> cd)
                {
                    st.Channels.Add(new ChatChannel
                    {
                        Id = II(cd, "id"),
                        Name = Str(cd, "name"),
                        Topic = Str(cd, "topic"),
                        ReadOnly = BB(cd, "readOnly"),
                        StaffOnly = BB(cd, "staffOnly"),
                        Mentions = II(cd, "mentions")
                    });
                });

                // Total unread mentions; 0 when missing.
                st.MentionTotal = II(d, "mentionTotal");

                // Members and friends share one reader, so both lists carry the same fields.
                ForEach(d, "members", delegate(Dictionary<string, object> m)
                {
                    st.Members.Add(ReadMember(m));
                });

                ForEach(d, "friends", delegate(Dictionary<string, object> m)
                {
                    st.Friends.Add(ReadMember(m));
                });

                ForEach(d, "requests", delegate(Dictionary<string, object> rd)
                {
                    st.Requests.Add(new ChatRequest
                    {
                        Account = Str(rd, "account"),
                        Name = Str(rd, "name")
                    });
                });

                object bv;
                // Blocked entries arrive as plain strings; null entries are dropped.
                if (d.TryGetValue("blocks", out bv) && bv is IEnumerable)
                    foreach (object o in (IEnumerable)bv) if (o != null) st.Blocks.Add(o.ToString());

                // One row per direct message thread with its last message; LastId is read as long.
                ForEach(d, "dms", delegate(Dictionary<string, object> dd)
                {
                    st.Dms.Add(new ChatDmThread
                    {
                        Account = Str(dd, "account"),
                        Name = Str(dd, "name"),
                        Avatar = Str(dd, "avatar"),
                        AvatarKind = II(dd, "avatarKind"),
                        LastId = LL(dd, "lastId"),
                        LastBody = Str(dd, "lastBody"),
                        LastFromMe = BB(dd, "lastFromMe"),
                        LastAt = Str(dd, "lastAt"),
                        Frame = Str(dd, "frame"),
                        Nametag = Str(dd, "nametag")
                    });
                });

                return st;
            });
        }

        public Task<List<ChatMessage>> FetchChatAsync(string scope, string target, long after, bool active,
            bool seen = false, string since = null)
        {
            return Task.Run(delegate
            {
                // ChatMessageList is returned as List<ChatMessage>; callers who need Now and
                // Changed must cast back.
                ChatMessageList list = new ChatMessageList();
                // after is the id cursor for incremental reads; scope is escaped and active is
                // sent as 1 or 0.
                string page = "chatfetch.php?scope=" + Uri.EscapeDataString(scope) + "&after=" + after + "&active=" + (active ? "1" : "0");
                // Only scope "dm" addresses a person with with=; every other scope passes target
                // as id=.
                page += scope == "dm" ? "&with=" + Uri.EscapeDataString(target) : "&id=" + Uri.EscapeDataString(target);
                // seen=1 is sent only for channels, even when the caller sets seen for a DM.
                if (seen && scope == "channel") page += "&seen=1";
                // since is sent only on incremental fetches; with after=0 it is dropped even when
                // given.
                if (!string.IsNullOrEmpty(since) && after > 0) page += "&since=" + Uri.EscapeDataString(since);
                HttpWebRequest req = NewRequest(page, "GET");
                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);
                // Not ok gives an empty list with default Now.
                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) return list;

                list.Now = Str(d, "now");
                // Entries under "changed" go to list.Changed and entries under "messages" into the
                // list itself; both pass through ParseChatMessage.
                ForEach(d, "changed", delegate(Dictionary<string, object> m) { list.Changed.Add(ParseChatMessage(m)); });
                ForEach(d, "messages", delegate(Dictionary<string, object> m) { list.Add(ParseChatMessage(m)); });
                return list;
            });
        }

        private ChatMessage ParseChatMessage(Dictionary<string, object> m)
        {
            // Every field goes through the tolerant helpers, so a missing key yields 0, "" or
            // false; Id uses LL because message ids are long.
            ChatMessage cm = new ChatMessage
            {
                Id = LL(m, "id"),
                From = Str(m, "from"),
                FromName = Str(m, "fromName"),
                Color = Str(m, "color"),
                Rank = Str(m, "rank"),
                RankColor = Str(m, "rankColor"),
                AvatarKind = II(m, "avatarKind"),
                Avatar = Str(m, "avatar"),
                Body = Str(m, "body"),
                AttType = II(m, "attType"),
                Att = Str(m, "att"),
                AttW = II(m, "attW"),
                AttH = II(m, "attH"),
                At = Str(m, "at"),
                Edited = BB(m, "edited"),
                Deleted = BB(m, "deleted"),
                Mine = BB(m, "mine"),
                Owner = BB(m, "owner"),
                Frame = Str(m, "frame"),
                Nametag = Str(m, "nametag")
            };

            // Reactions are read as emoji text, count and whether the caller reacted.
            ForEach(m, "reactions", delegate(Dictionary<string, object> r)
            {
                cm.Reactions.Add(new ChatReaction
                {
                    E = Str(r, "e"),
                    C = II(r, "c"),
                    Mine = BB(r, "mine")
                });
            });

            // Mentioned names are plain strings; nulls are skipped.
            object mv;
            if (m.TryGetValue("mentions", out mv) && mv is IEnumerable)
                foreach (object o in (IEnumerable)mv) if (o != null) cm.Mentions.Add(o.ToString());

            return cm;
        }

        public Task<long> ChatSendAsync(string scope, string target, string body)
        {
            // Text-only overload: attType 0 means no attachment fields are sent.
            return ChatSendAsync(scope, target, body, 0, "");
        }

        public Task<long> ChatSendAsync(string scope, string target, string body, int attType, string attData)
        {
            return Task.Run(delegate
            {
                string form = "scope=" + Uri.EscapeDataString(scope) + "&body=" + Uri.EscapeDataString(body);
                // As in FetchChatAsync, "dm" sends the target as to= and any other scope as id=.
                form += scope == "dm" ? "&to=" + Uri.EscapeDataString(target) : "&id=" + Uri.EscapeDataString(target);

                // Only attachment type 1 with data adds the attachment fields; any other
                // combination sends plain text.
                if (attType == 1 && !string.IsNullOrEmpty(attData))
                    form += "&attType=1&attData=" + Uri.EscapeDataString(attData);

                // Returns the new message id, or 0 when the answer has none; a not-ok answer
                // throws through ChatPostForm.
                return LL(ChatPostForm("chatsend.php", form), "id");
            });
        }

        // ---- chat cosmetics shop ----

        public Task<ChatShopState> ChatShopAsync()
        {
            return Task.Run(delegate
            {
                // Reads the shop with GET; ParseShopState then throws on a not-ok answer.
                HttpWebRequest req = NewRequest("chatshop.php", "GET");
                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);
                return ParseShopState(d);
            });
        }

        public Task<ChatShopState> ChatShopBuyAsync(int id)
        {
            // Buying and equipping POST to the same page and return the updated shop state, so the
            // caller needs no separate reload.
            return Task.Run(delegate { return ParseShopState(ChatPostForm("chatshop.php", "action=buy&id=" + id)); });
        }

        public Task<ChatShopState> ChatShopEquipAsync(string kind, int id)
        {
            return Task.Run(delegate
            {
                return ParseShopState(ChatPostForm("chatshop.php", "action=equip&kind=" + Uri.EscapeDataString(kind) + "&id=" + id));
            });
        }

        private ChatShopState ParseShopState(Dictionary<string, object> d)
        {
            // Throws unless ok is true, so callers always get a fully parsed state or an
            // exception.
            if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) Throw(d);
            ChatShopState st = new ChatShopState();
            ForEach(d, "items", delegate(Dictionary<string, object> it)
            {
                st.Items.Add(new ChatShopItem
                {
                    Id = II(it, "id"),
                    Kind = Str(it, "kind"),
                    Name = Str(it, "name"),
                    Config = Str(it, "config"),
                    Currency = Str(it, "currency"),
                    Price = II(it, "price"),
                    Days = II(it, "days")
                });
            });

            object ov;
            // owned is an object keyed by item id text. Keys that are not integers, or values that
            // are not objects, are skipped. For example {"12":{"daysLeft":3,"active":1}} gives
            // Owned[12] with DaysLeft 3 and Active true.
            if (d.TryGetValue("owned", out ov) && ov is Dictionary<string, object>)
                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)ov)
                {
                    int id;
                    Dictionary<string, object> row = kv.Value as Dictionary<string, object>;
                    if (int.TryParse(kv.Key, out id) && row != null)
                        st.Owned[id] = new ChatShopOwned { DaysLeft = II(row, "daysLeft"), Active = BB(row, "active") };
                }
            st.EquipFrame = II(d, "equipFrame");
            st.EquipNameTag = II(d, "equipNameTag");

            object bv;
            if (d.TryGetValue("balances", out bv) && bv is Dictionary<string, object>)
                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)bv)
                {
                    // Each balance passes through Convert.ToInt32; a value that fails conversion
                    // is skipped and the rest are kept.
                    try { st.Balances[kv.Key] = Convert.ToInt32(kv.Value); } catch { }
                }
            st.Online = BB(d, "online");
            return st;
        }

        // one GET -> did the operator publish a newer launcher?
        public Task<LauncherLatest> CheckLauncherVersionAsync()
        {
            return Task.Run(delegate
            {
                // r stays with Answered false on any failure, so the caller can tell "no answer"
                // from "no newer version".
                LauncherLatest r = new LauncherLatest();
                try
                {
                    HttpWebRequest req = NewRequest("launcher_latest.php", "GET");
                    // The HWID header is optional; if DiskHwid.Get throws, the request goes out
                    // without it.
                    try { req.Headers["X-Hwid"] = DiskHwid.Get(); } catch { }
                    HttpStatusCode code;
                    Dictionary<string, object> d = ReadJson(req, out code);
                    if (d != null && d.ContainsKey("ok") && Convert.ToBoolean(d["ok"]))
                    {
                        r.Version = Str(d, "version");
                        r.Url = Str(d, "url");
                        r.Sha256 = Str(d, "sha256");
                        // MaxGames uses maxGames when present; otherwise multiGame true gives 0
                        // and anything else gives 1. For example {"multiGame":true} gives 0 and {}
                        // gives 1.
                        r.MaxGames = d.ContainsKey("maxGames") ? II(d, "maxGames") : (BB(d, "multiGame") ? 0 : 1);
                        r.NoFileCheck = BB(d, "noFileCheck");
                        r.Answered = true;
                    }
                }
                catch { }
                return r;
            });
        }

        public Task<ChatPing> ChatPingAsync()
        {
            return Task.Run(delegate
            {
                // Not ok returns an empty ChatPing; transport errors still throw.
                ChatPing res = new ChatPing();
                HttpWebRequest req = NewRequest("chatping.php", "GET");
                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);
                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) return res;
                res.Presence = II(d, "presence");
                ForEach(d, "dms", delegate(Dictionary<string, object> dd)
                {
                    // Each DM row holds just the account, name, last id and whether the caller
                    // sent the last message.
                    res.Dms.Add(new ChatPingDm { Account = Str(dd, "account"), Name = Str(dd, "name"), LastId = LL(dd, "lastId"), LastFromMe = BB(dd, "lastFromMe") });
                });
                return res;
            });
        }

        // translate one chat message through the server
        // returns the translated text, or null when the server answers not ok
        public Task<string> TranslateAsync(string text, string toLang)
        {
            return Task.Run(delegate
            {
                // Empty text returns null without any request.
                if (string.IsNullOrEmpty(text)) return (string)null;
                HttpWebRequest req = NewRequest("translate.php", "POST");
                // Timeouts of 60 s apply only to this request.
                req.Timeout = 60000; req.ReadWriteTimeout = 60000;
                req.ContentType = "application/x-www-form-urlencoded";
                // A null target language becomes "en".
                string body = "q=" + Uri.EscapeDataString(text) + "&to=" + Uri.EscapeDataString(toLang ?? "en");
                byte[] b = Encoding.UTF8.GetBytes(body);
                req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);
                // A not-ok answer gives null, but network and JSON errors still throw when
                // awaited.
                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) return (string)null;
                return Str(d, "text");
            });
        }

        public Task ChatSetupAsync(string name, int avatarKind, string avatar)
        {
            return Task.Run(delegate
            {
                // The avatar fields are added only for kinds 1 and 2 with a non-empty avatar; any
                // other combination sets just the name.
                string form = "action=setup&name=" + Uri.EscapeDataString(name);
                if (avatarKind == 2 && !string.IsNullOrEmpty(avatar)) form += "&avatarKind=2&avatar=" + Uri.EscapeDataString(avatar);
                else if (avatarKind == 1 && !string.IsNullOrEmpty(avatar)) form += "&avatarKind=1&avatar=" + Uri.EscapeDataString(avatar);
                // The answer is discarded; ChatPostForm throws when it is not ok.
                ChatPostForm("chatprofile.php", form);
            });
        }

        public Task<ChatRenameInfo> ChatRenameAsync(string name)
        {
            return Task.Run(delegate
            {
                // ChatPostForm never returns null, so the lookup below cannot meet a null
                // dictionary.
                Dictionary<string, object> d = ChatPostForm("chatprofile.php", "action=rename&name=" + Uri.EscapeDataString(name));
                Dictionary<string, object> rn = d.ContainsKey("rename") ? d["rename"] as Dictionary<string, object> : null;
                // An answer without a rename object gives a default ChatRenameInfo.
                if (rn == null) return new ChatRenameInfo();
                return ReadRename(rn);
            });
        }

        public Task ChatProfileActionAsync(string form)
        {
            // The form is posted as given; the caller must escape its values.
            return Task.Run(delegate { ChatPostForm("chatprofile.php", form); });
        }

        // report a message; returns the confirmation text
        public Task<string> ReportMessageAsync(long id)
        {
            // Returns the status text of the answer, or "" when it has none.
            return Task.Run(delegate { return Str(ChatPostForm("chatprofile.php", "action=report&id=" + id), "status"); });
        }

        // toggle an emoji reaction; returns the message's fresh reaction list
        public Task<List<ChatReaction>> ReactAsync(long id, string emoji)
        {
            return Task.Run(delegate
            {
                // The emoji is escaped; the same call adds or removes the caller's reaction.
                Dictionary<string, object> d = ChatPostForm("chatreact.php", "id=" + id + "&emoji=" + Uri.EscapeDataString(emoji));
                List<ChatReaction> outl = new List<ChatReaction>();
                ForEach(d, "reactions", delegate(Dictionary<string, object> r)
                {
                    outl.Add(new ChatReaction { E = Str(r, "e"), C = II(r, "c"), Mine = BB(r, "mine") });
                });
                return outl;
            });
        }

        public Task ChatModActionAsync(string form)
        {
            // The form is posted as given; the caller builds and escapes it.
            return Task.Run(delegate { ChatPostForm("chatmod.php", form); });
        }

        // hosted checkout link for a donation amount given by the client
        public Task<string> DonateUrlAsync(int amount)
        {
            // Returns the checkout address from "url", or "" if the answer lacks it.
            return Task.Run(delegate { return Str(ChatPostForm("donate.php", "amount=" + amount), "url"); });
        }

        // VIP packages catalog, localized by ?lang=. Empty when the server answers not ok.
        public Task<ShopData> LoadPackagesAsync()
        {
            return Task.Run(delegate
            {
                // Not ok returns empty ShopData with its defaults and no exchange rates.
                ShopData sd = new ShopData();
                HttpWebRequest req = NewRequest("packages.php?lang=" + LauncherText.CurrentIso, "GET");
                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);
                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) return sd;
                sd.IsAdmin = BB(d, "isAdmin");
                sd.ResetIn = II(d, "resetIn");
                sd.Currency = Str(d, "currency");
                // A missing currency becomes "USD".
                if (sd.Currency == "") sd.Currency = "USD";
                sd.VipTier = II(d, "vipTier");
                ForEach(d, "packages", delegate(Dictionary<string, object> p) { sd.Packages.Add(ReadPackage(p)); });

                // Exchange rates come from a separate, cached request and may be null.
                sd.Fx = LoadFx();
                return sd;
            });
        }

        // latest FX rates from the website: drives live package conversion.
        // A good set is kept 6 hours; after a failed fetch the next try waits 10 minutes.
        private static Dictionary<string, double> _fx;
        /// <summary>
        /// Static, so one rate set and one timestamp are shared by every LauncherApi instance.
        /// MinValue makes the first call fetch.
        /// </summary>
        private static DateTime _fxAt = DateTime.MinValue;

        private Dictionary<string, double> LoadFx()
        {
            // Age in minutes since the last attempt, successful or not.
            double age = (DateTime.UtcNow - _fxAt).TotalMinutes;
            // With a rate set, it is reused for 360 minutes; without one, retries wait 10 minutes.
            // For example, a success at 12:00 serves until 18:00. A failure at 12:00 with no
            // earlier set returns null until 12:10.
            if ((_fx != null && age < 360) || (_fx == null && age < 10)) return _fx;
            // The timestamp is updated before fetching, so a failed refresh of an existing set
            // keeps the old rates for another 6 hours.
            _fxAt = DateTime.UtcNow;

            try
            {
                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(NewRequest("fx.php", "GET"), out code);
                // Rates are read only when ok is truthy and "rates" is an object.
                Dictionary<string, object> rates = (d != null && BB(d, "ok") && d.ContainsKey("rates")) ? d["rates"] as Dictionary<string, object> : null;
                if (rates != null)
                {
                    Dictionary<string, double> fx = new Dictionary<string, double>();
                    foreach (KeyValuePair<string, object> kv in rates)
                    {
                        double rate;
                        // Invariant culture keeps "0.92" from being read as 92 in comma-decimal
                        // locales; values that do not convert are skipped.
                        try { rate = Convert.ToDouble(kv.Value, CultureInfo.InvariantCulture); }
                        catch { continue; }
                        // Zero and negative rates are dropped so they never reach a price
                        // conversion.
                        if (rate > 0) fx[kv.Key] = rate;
                    }
                    // A set without EUR is discarded and the previous _fx, possibly null, stays in
                    // use.
                    if (fx.ContainsKey("EUR")) _fx = fx;
                }
            }
            catch { }
            return _fx;
        }

        // Hosted checkout for a pack. character optional: when set, the server
        // delivers straight to that (online) character at payment.
        public Task<string> BuyPackUrlAsync(int pack, string character)
        {
            return Task.Run(delegate
            {
                string q = "pack=" + pack;
                // The character is sent only when given; the server then receives no char field.
                if (!string.IsNullOrEmpty(character)) q += "&char=" + Uri.EscapeDataString(character);
                return Str(ChatPostForm("buypack.php", q), "url");
            });
        }

        public Task<ClaimResult> ClaimPackAsync(int pack, string character)
        {
            return Task.Run(delegate
            {
                string q = "pack=" + pack;
                if (!string.IsNullOrEmpty(character)) q += "&char=" + Uri.EscapeDataString(character);
                ClaimResult r = new ClaimResult();
                // Never throws: an ApiException becomes its code and message, and any other
                // exception becomes Error "offline" with no message.
                try
                {
                    Dictionary<string, object> d = ChatPostForm("claimpack.php", q);
                    r.Ok = true;
                    r.Message = Str(d, "message");
                }
                catch (ApiException ex)
                {
                    // ReadJson's own failures arrive here too, so Error is "offline" or "bad_json"
                    // for them as well.
                    r.Ok = false; r.Error = ex.Code ?? ""; r.Message = ex.Message ?? "";
                }
                catch { r.Ok = false; r.Error = "offline"; }
                return r;
            });
        }

        // ---- packages_admin.php shop admin (admin-only server side) ----

        public Task<List<ShopPackage>> ShopAdminListAsync()
        {
            return Task.Run(delegate
            {
                // A not-ok answer throws through ChatPostForm, so the lists below are built only
                // from successful answers.
                Dictionary<string, object> d = ChatPostForm("packages_admin.php", "action=list");
                List<ShopPackage> list = new List<ShopPackage>();
                ForEach(d, "packages", delegate(Dictionary<string, object> p) { list.Add(ReadPackage(p)); });
                Dictionary<int, ItemCaps> caps = new Dictionary<int, ItemCaps>();
                object cv;
                // caps is an object keyed by item index text; non-integer keys and non-object
                // values are skipped.
                if (d != null && d.TryGetValue("caps", out cv) && cv is Dictionary<string, object>)
                    foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)cv)
                    {
                        int idx;
                        Dictionary<string, object> c = kv.Value as Dictionary<string, object>;
                        if (c == null || !int.TryParse(kv.Key, out idx)) continue;
                        // Each capability flag is true when its number is nonzero; tips become a
                        // string list.
                        caps[idx] = new ItemCaps { Section = II(c, "section"), MaxLevel = II(c, "maxLevel"),
                            CanSkill = II(c, "canSkill") != 0, CanLuck = II(c, "canLuck") != 0,
                            CanOption = II(c, "canOption") != 0, CanExc = II(c, "canExc") != 0,
                            CanSocket = II(c, "canSocket") != 0, Tips = StrList(c, "tips") };
                    }
                // ShopCaps is replaced only after a successful list; a failed call leaves the
                // previous map.
                ShopCaps = caps;
                return list;
            });
        }

        /// <summary>
        /// Item capability map keyed by item index; empty until ShopAdminListAsync fills it.
        /// </summary>
        public Dictionary<int, ItemCaps> ShopCaps = new Dictionary<int, ItemCaps>();

        public Task<List<ShopPackage>> ShopAdminSaveAsync(ShopPackage p)
        {
            return Task.Run(delegate
            {
                // The package is sent as one JSON document rather than as separate form fields.
                Dictionary<string, object> ad = new Dictionary<string, object>
                {
                    { "id", p.Id }, { "title", p.Title }, { "subtitle", p.Subtitle }, { "highlight", p.Highlight },
                    { "price", p.Price }, { "dailyLimit", p.DailyLimit }, { "enabled", p.Enabled }, { "sort", p.Sort },
                    { "period", p.Period }, { "minVip", p.MinVip }
                };
                List<Dictionary<string, object>> rs = new List<Dictionary<string, object>>();
                foreach (ShopReward r in p.Rewards)
                    rs.Add(new Dictionary<string, object>
                    {
                        { "kind", r.Kind }, { "code", r.Code }, { "level", r.Level }, { "qty", r.Qty }, { "dur", r.ItemDur },
                        { "icon", r.Icon }, { "label", r.Label }, { "img", r.Img }, { "img2", r.Img2 },
                        { "skill", r.Skill }, { "luck", r.Luck }, { "opt", r.Opt }, { "exc", r.Exc }, { "anc", r.Anc }, { "bind", r.Bind }
                    });
                // Rewards are flattened into dictionaries under short keys, and the list is nested
                // under "rewards".
                ad["rewards"] = rs;
                // The JSON string is escaped into the single form field data.
                string data = _json.Serialize(ad);
                Dictionary<string, object> d = ChatPostForm("packages_admin.php", "action=save&data=" + Uri.EscapeDataString(data));
                List<ShopPackage> list = new List<ShopPackage>();
                // The answer carries the updated package list, so the editor can refresh without a
                // second request.
                ForEach(d, "packages", delegate(Dictionary<string, object> pp) { list.Add(ReadPackage(pp)); });
                return list;
            });
        }

        public Task<List<ShopPackage>> ShopAdminDeleteAsync(int id)
        {
            return Task.Run(delegate
            {
                Dictionary<string, object> d = ChatPostForm("packages_admin.php", "action=delete&id=" + id);
                List<ShopPackage> list = new List<ShopPackage>();
                // Delete also returns the remaining packages.
                ForEach(d, "packages", delegate(Dictionary<string, object> pp) { list.Add(ReadPackage(pp)); });
                return list;
            });
        }

        // ---- bpadmin_api.php: battle pass admin ----

        private BpAdminData ReadBpAdmin(Dictionary<string, object> d)
        {
            // A null answer gives an empty BpAdminData rather than an exception.
            BpAdminData ba = new BpAdminData();
            if (d == null) return ba;
            ba.CurSeason = II(d, "curSeason");
            ForEach(d, "seasons", delegate(Dictionary<string, object> s)
            {
                ba.Seasons.Add(new BpSeasonAdmin { Id = II(s, "id"), Name = Str(s, "name"), Start = Str(s, "start"),
                    End = Str(s, "end"), MaxPoints = II(s, "maxPoints"), Active = BB(s, "active") });
            });
            ForEach(d, "rewards", delegate(Dictionary<string, object> r)
            {
                BpRewardAdmin b = new BpRewardAdmin { Id = II(r, "id"), Row = Str(r, "row"), Need = II(r, "need"),
                    Name = Str(r, "name"), Kind = Str(r, "kind"), Amount = II(r, "amount"),
                    ItemType = II(r, "itemType"), ItemIndex = II(r, "itemIndex"), ItemLevel = II(r, "itemLevel"),
                    ItemDur = II(r, "itemDur"), Skill = II(r, "skill"), Luck = II(r, "luck"), OptAdd = II(r, "optadd"),
                    Exc = II(r, "exc"), OptSet = II(r, "optset"), OptHarmony = II(r, "optharmony"), OptEx = II(r, "optex"),
                    SockBonus = II(r, "sockbonus"), Bind = II(r, "bind"), Enabled = BB(r, "enabled"), Img = Str(r, "img"), Img2 = Str(r, "img2") };
                object sv;
                // At most five socket values are read. A null entry becomes 255 and a non-numeric
                // one becomes 0, because TryParse sets 0 on failure. For example ["1",null,"x"]
                // fills Sock with 1, 255, 0 and leaves the rest as they were.
                if (r.TryGetValue("sock", out sv) && sv is IEnumerable)
                {
                    int i = 0;
                    foreach (object o in (IEnumerable)sv) { if (i > 4) break; int n; int.TryParse(o == null ? "255" : o.ToString(), out n); b.Sock[i++] = n; }
                }
                ba.Rewards.Add(b);
            });
            // item dictionary for this server
            ForEach(d, "catalog", delegate(Dictionary<string, object> c)
            {
                // Each catalog type lists its items with level cap and allowed options; non-object
                // items are skipped.
                BpCatType t = new BpCatType { Type = II(c, "type"), Label = Str(c, "label") };
                object iv;
                if (c.TryGetValue("items", out iv) && iv is IEnumerable)
                    foreach (object o in (IEnumerable)iv)
                    {
                        Dictionary<string, object> it = o as Dictionary<string, object>;
                        if (it == null) continue;
                        t.Items.Add(new BpCatItem { Idx = II(it, "idx"), Name = Str(it, "name"), MaxLevel = II(it, "maxLevel"),
                            CanSkill = II(it, "canSkill") != 0, CanLuck = II(it, "canLuck") != 0,
                            CanOption = II(it, "canOption") != 0, CanExc = II(it, "canExc") != 0,
                            CanSocket = II(it, "canSocket") != 0, Tips = StrList(it, "tips") });
                    }
                ba.Catalog.Add(t);
            });
            return ba;
        }

        public Task<BpAdminData> BpAdminListAsync(int season = 0)
        {
            // season 0 is the default and is sent as-is.
            return Task.Run(delegate { return ReadBpAdmin(ChatPostForm("bpadmin_api.php", "action=list&season=" + season)); });
        }

        public Task<BpAdminData> BpNewSeasonAsync(string name)
        {
            return Task.Run(delegate { return ReadBpAdmin(ChatPostForm("bpadmin_api.php", "action=new_season&name=" + Uri.EscapeDataString(name ?? ""))); });
        }

        public Task<BpAdminData> BpSaveSeasonAsync(BpSeasonAdmin s)
        {
            return Task.Run(delegate
            {
                // active is sent as 1 or 0; null name and dates become "".
                return ReadBpAdmin(ChatPostForm("bpadmin_api.php", "action=save_season&season=" + s.Id
                    + "&name=" + Uri.EscapeDataString(s.Name ?? "") + "&start=" + Uri.EscapeDataString(s.Start ?? "")
                    + "&end=" + Uri.EscapeDataString(s.End ?? "") + "&maxpoints=" + s.MaxPoints + "&active=" + (s.Active ? 1 : 0)));
            });
        }

        public Task<BpAdminData> BpDelSeasonAsync(int season, string confirm)
        {
            // The confirm text is passed through unchanged after escaping.
            return Task.Run(delegate { return ReadBpAdmin(ChatPostForm("bpadmin_api.php", "action=del_season&season=" + season + "&confirm=" + Uri.EscapeDataString(confirm ?? ""))); });
        }

        public Task<BpAdminData> BpAddRewardAsync(int season, BpRewardAdmin r)
        {
            return Task.Run(delegate
            {
                // A null row defaults to "Free" and a null kind to "Item"; the other numbers are
                // appended directly.
                string q = "action=add_reward&season=" + season
                    + "&row=" + Uri.EscapeDataString(r.Row ?? "Free") + "&need=" + r.Need + "&kind=" + Uri.EscapeDataString(r.Kind ?? "Item")
                    + "&amount=" + r.Amount + "&itemType=" + r.ItemType + "&itemIndex=" + r.ItemIndex + "&itemLevel=" + r.ItemLevel
                    + "&itemDur=" + r.ItemDur + "&skill=" + r.Skill + "&luck=" + r.Luck + "&optadd=" + r.OptAdd
                    + "&exc=" + r.Exc + "&optset=" + r.OptSet + "&optharmony=" + r.OptHarmony + "&optex=" + r.OptEx
                    + "&sockbonus=" + r.SockBonus + "&bind=" + r.Bind
                    + "&img=" + Uri.EscapeDataString(r.Img ?? "") + "&img2=" + Uri.EscapeDataString(r.Img2 ?? "");
                // Sends sock0 to sock4, so Sock must hold at least five values.
                for (int i = 0; i < 5; i++) q += "&sock" + i + "=" + r.Sock[i];
                return ReadBpAdmin(ChatPostForm("bpadmin_api.php", q));
            });
        }

        public Task<BpAdminData> BpUpdateRewardAsync(int id, BpRewardAdmin r)
        {
            return Task.Run(delegate
            {
                // Same field set as BpAddRewardAsync, but it addresses an existing reward by id
                // instead of a season.
                string q = "action=update_reward&id=" + id
                    + "&row=" + Uri.EscapeDataString(r.Row ?? "Free") + "&need=" + r.Need + "&kind=" + Uri.EscapeDataString(r.Kind ?? "Item")
                    + "&amount=" + r.Amount + "&itemType=" + r.ItemType + "&itemIndex=" + r.ItemIndex + "&itemLevel=" + r.ItemLevel
                    + "&itemDur=" + r.ItemDur + "&skill=" + r.Skill + "&luck=" + r.Luck + "&optadd=" + r.OptAdd
                    + "&exc=" + r.Exc + "&optset=" + r.OptSet + "&optharmony=" + r.OptHarmony + "&optex=" + r.OptEx
                    + "&sockbonus=" + r.SockBonus + "&bind=" + r.Bind
                    + "&img=" + Uri.EscapeDataString(r.Img ?? "") + "&img2=" + Uri.EscapeDataString(r.Img2 ?? "");
                for (int i = 0; i < 5; i++) q += "&sock" + i + "=" + r.Sock[i];
                // Every edit returns the whole admin view, parsed again by ReadBpAdmin.
                return ReadBpAdmin(ChatPostForm("bpadmin_api.php", q));
            });
        }

        public Task<BpAdminData> BpDelRewardAsync(int id)
        {
            return Task.Run(delegate { return ReadBpAdmin(ChatPostForm("bpadmin_api.php", "action=del_reward&id=" + id)); });
        }

        public Task<BpAdminData> BpToggleRewardAsync(int id)
        {
            return Task.Run(delegate { return ReadBpAdmin(ChatPostForm("bpadmin_api.php", "action=toggle_reward&id=" + id)); });
        }

        // multipart upload of one reward image into the server's bpimg dir; returns its file name.
        public Task<string> BpUploadImageAsync(string filePath, int itemType, int itemIndex, string slot = null)
        {
            return Task.Run(delegate
            {
                HttpWebRequest req = NewRequest("bpadmin_api.php", "POST");
                // Boundary from the current tick count in hex, so each upload gets a fresh marker.
                string boundary = "----AlnoVioBp" + DateTime.Now.Ticks.ToString("x");
                req.ContentType = "multipart/form-data; boundary=" + boundary;

                string fileName = Path.GetFileName(filePath);
                byte[] fileBytes = File.ReadAllBytes(filePath);
                // slot override lets a ring get two pictures (left/right); empty = plain upload
                Func<string, string> part = delegate(string name) { return "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"\r\n\r\n"; };
                StringBuilder head = new StringBuilder();
                // Form parts in order: action, item type, item index and optional slot, each as a
                // plain field before the file.
                head.Append(part("action")).Append("upload_img\r\n");
                head.Append(part("imgType")).Append(itemType).Append("\r\n");
                head.Append(part("imgIndex")).Append(itemIndex).Append("\r\n");
                // imgSlot is sent only when given, so a plain upload carries no slot field.
                if (!string.IsNullOrEmpty(slot)) head.Append(part("imgSlot")).Append(slot).Append("\r\n");
                head.Append("--").Append(boundary).Append("\r\n");
                // The file part is named imgfile and takes only the local file name, without its
                // folders.
                head.Append("Content-Disposition: form-data; name=\"imgfile\"; filename=\"").Append(fileName).Append("\"\r\n");
                head.Append("Content-Type: application/octet-stream\r\n\r\n");
                byte[] hb = Encoding.UTF8.GetBytes(head.ToString());
                byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

                // The declared length must match the three writes exactly: header bytes plus file
                // bytes plus closing boundary.
                req.ContentLength = hb.Length + fileBytes.Length + tail.Length;
                using (Stream s = req.GetRequestStream()) { s.Write(hb, 0, hb.Length); s.Write(fileBytes, 0, fileBytes.Length); s.Write(tail, 0, tail.Length); }

                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);
                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) Throw(d);
                // Returns the server's stored file name from "file", or "" when absent.
                return Str(d, "file");
            });
        }

        // ---- rewardcp_api.php: admin reward-distribution panel ----

        // panel info: sender, online players, item list with caps, running totals
        private static RcInfo ReadRcInfo(Dictionary<string, object> d)
        {
            // Builds the reward panel view: sender, online players, items with capabilities and
            // totals.
            RcInfo info = new RcInfo { Sender = Str(d, "sender") };
            ForEach(d, "online", delegate(Dictionary<string, object> o) { info.Online.Add(ReadRcOnline(o)); });
            ForEach(d, "items", delegate(Dictionary<string, object> it)
            {
                info.Items.Add(new RcItem { Code = II(it, "code"), Name = Str(it, "name"), Section = II(it, "section"), MaxLevel = II(it, "maxLevel"),
                    CanSkill = II(it, "canSkill") != 0, CanLuck = II(it, "canLuck") != 0, CanOption = II(it, "canOption") != 0,
                    CanExc = II(it, "canExc") != 0, CanSocket = II(it, "canSocket") != 0, Tips = StrList(it, "tips") });
            });
            // stats is optional; without it ReadRcStats returns zeros.
            info.Stats = ReadRcStats(d.ContainsKey("stats") ? d["stats"] as Dictionary<string, object> : null);
            return info;
        }

        private static RcOnline ReadRcOnline(Dictionary<string, object> o)
        {
            return new RcOnline { Account = Str(o, "account"), Name = Str(o, "name"), Ip = Str(o, "ip"), Since = Str(o, "since") };
        }

        private static RcStats ReadRcStats(Dictionary<string, object> s)
        {
            RcStats r = new RcStats();
            // A null map leaves all counters at 0.
            if (s != null) { r.Online = II(s, "online"); r.Waiting = II(s, "waiting"); r.Sends = II(s, "sends"); r.Items = II(s, "items"); }
            return r;
        }

        public Task<RcInfo> RewardCpInfoAsync()
        {
            return Task.Run(delegate { return ReadRcInfo(ChatPostForm("rewardcp_api.php", "action=info")); });
        }

        private static RcLogEntry ReadRcLog(Dictionary<string, object> r)
        {
            return new RcLogEntry
            {
                Batch = II(r, "batch"), At = Str(r, "at"), Admin = Str(r, "admin"), Ip = Str(r, "ip"),
                Sender = Str(r, "sender"), Target = Str(r, "target"), TargetInfo = Str(r, "targetInfo"),
                Recipients = II(r, "recipients"), Subject = Str(r, "subject"), Body = Str(r, "body"),
                ItemCode = II(r, "itemCode"), ItemName = Str(r, "itemName"), ItemLevel = II(r, "itemLevel"), ItemText = Str(r, "itemText"),
                WCoinC = II(r, "wcoinc"), WCoinP = II(r, "wcoinp"), GoblinP = II(r, "goblinp"), Zen = II(r, "zen"),
                Cancelled = II(r, "cancelled"), CancelledBy = Str(r, "cancelledBy"), Waiting = II(r, "waiting")
            };
        }

        public Task<List<RcLogEntry>> RewardCpLogAsync()
        {
            return Task.Run(delegate
            {
                Dictionary<string, object> d = ChatPostForm("rewardcp_api.php", "action=log");
                List<RcLogEntry> outl = new List<RcLogEntry>();
                ForEach(d, "log", delegate(Dictionary<string, object> r) { outl.Add(ReadRcLog(r)); });
                return outl;
            });
        }

        // one distribution; returns recipients that were online at send time + running totals + the new batch tracking id
        public Task<RcSendResult> RewardCpSendAsync(RcSendReq r)
        {
            return Task.Run(delegate
            {
                // Every field is always sent, and a null text field is sent as "".
                StringBuilder f = new StringBuilder("action=send");
                // A null target defaults to "character".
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
                // Sends exc0 to exc5 as 1 or 0, so Exc must hold at least six values.
                for (int i = 0; i < 6; i++) f.Append("&exc").Append(i).Append("=").Append(r.Exc[i] ? 1 : 0);
                f.Append("&ancient=").Append(r.Ancient).Append("&harmony=").Append(r.Harmony);
                // Sends socket0 to socket4, so Socket must hold at least five values.
                for (int i = 0; i < 5; i++) f.Append("&socket").Append(i).Append("=").Append(r.Socket[i]);
                f.Append("&socketbonus=").Append(r.SockBonus);
                f.Append("&bind=").Append(r.Bind);
                f.Append("&vip_tier=").Append(r.VipTier).Append("&vip_days=").Append(r.VipDays);
                // confirmed travels as 1 or 0.
                f.Append("&confirmed=").Append(r.Confirmed ? 1 : 0);

                Dictionary<string, object> d = ChatPostForm("rewardcp_api.php", f.ToString());
                // Sent and Batch are 0 when the answer omits them.
                RcSendResult res = new RcSendResult { Sent = II(d, "sent"), Batch = II(d, "batch") };
                ForEach(d, "online", delegate(Dictionary<string, object> o) { res.Online.Add(ReadRcOnline(o)); });
                res.Stats = ReadRcStats(d.ContainsKey("stats") ? d["stats"] as Dictionary<string, object> : null);
                return res;
            });
        }

        public Task<int> RewardCpCancelAsync(int batch)
        {
            // Returns how many pending deliveries the server removed; 0 when missing.
            return Task.Run(delegate { return II(ChatPostForm("rewardcp_api.php", "action=cancel&batch=" + batch), "removed"); });
        }

        // ---- calendar_get.php / calendar_claim.php: player calendar ----

        private static ShopReward ReadCalReward(Dictionary<string, object> r)
        {
            // Calendar rewards map onto ShopReward; the fields this reader does not read keep
            // their defaults.
            return new ShopReward { Kind = Str(r, "kind"), Code = II(r, "code"), Level = II(r, "level"), Qty = II(r, "qty"),
                ItemDur = II(r, "dur"), Icon = Str(r, "icon"), Label = Str(r, "label"), Name = Str(r, "name"),
                Img = Str(r, "img"), Img2 = Str(r, "img2") };
        }

        public Task<CalMonth> CalendarGetAsync(int year, int month)
        {
            return Task.Run(delegate
            {
                // year and month are sent as numbers; the answer's own year and month are read
                // back instead of trusting the request.
                Dictionary<string, object> d = ChatPostForm("calendar_get.php", "year=" + year + "&month=" + month);
                CalMonth m = new CalMonth { Year = II(d, "year"), Month = II(d, "month"), Today = Str(d, "today"),
                    VipTier = II(d, "vipTier"), VipLevel = II(d, "vipLevel"), IsAdmin = BB(d, "isAdmin"),
                    TodayClaimed = BB(d, "todayClaimed"), TodayClaimable = BB(d, "todayClaimable") };
                ForEach(d, "days", delegate(Dictionary<string, object> dd)
                {
                    CalDay day = new CalDay { Date = Str(dd, "date"), HasReward = BB(dd, "hasReward"), Special = BB(dd, "special"),
                        Claimed = BB(dd, "claimed"), Count = II(dd, "count"), DoubleVip = II(dd, "doubleVip"), Doubled = BB(dd, "doubled") };
                    // Each day carries its own nested reward list.
                    ForEach(dd, "rewards", delegate(Dictionary<string, object> r) { day.Rewards.Add(ReadCalReward(r)); });
                    m.Days.Add(day);
                });
                ForEach(d, "todayRewards", delegate(Dictionary<string, object> r) { m.TodayRewards.Add(ReadCalReward(r)); });
                return m;
            });
        }

        public Task<CalClaimResult> CalendarClaimAsync(string ch)
        {
            return Task.Run(delegate
            {
                // A null character name is sent as "".
                Dictionary<string, object> d = ChatPostForm("calendar_claim.php", "char=" + Uri.EscapeDataString(ch ?? ""));
                return new CalClaimResult { Claimed = BB(d, "claimed"), Message = Str(d, "message"), Date = Str(d, "date"),
                    Tier = II(d, "tier"), Wc = II(d, "wc"), Wp = II(d, "wp"), Wg = II(d, "wg"), Letters = II(d, "letters"),
                    Vip = Str(d, "vip"), Char = Str(d, "char"), Doubled = BB(d, "doubled"), DoubleVip = II(d, "doubleVip") };
            });
        }

        // ---- calendar_admin.php: day editor ----

        private static CalAdminReward ReadCalAdminReward(Dictionary<string, object> r, int tier)
        {
            // The tier is taken from the caller, not from the reward object, because rewards
            // arrive grouped by tier.
            return new CalAdminReward { Tier = tier, Kind = Str(r, "kind"), Code = II(r, "code"), Level = II(r, "level"),
                Qty = II(r, "qty"), Dur = II(r, "dur"), Skill = II(r, "skill"), Luck = II(r, "luck"), Opt = II(r, "opt"),
                Exc = II(r, "exc"), Anc = II(r, "anc"), Bind = II(r, "bind"), Icon = Str(r, "icon"), Label = Str(r, "label"),
                Img = Str(r, "img"), Img2 = Str(r, "img2"), Sort = II(r, "sort"), Name = Str(r, "name"),
                Harmony = II(r, "harmony"), OptionEx = II(r, "optionEx") };
        }

        public Task<CalAdminDay> CalendarAdminDayAsync(string date)
        {
            return Task.Run(delegate
            {
                Dictionary<string, object> d = ChatPostForm("calendar_admin.php", "action=day&date=" + Uri.EscapeDataString(date));
                CalAdminDay day = new CalAdminDay { Date = Str(d, "date") };
                Dictionary<string, object> meta = d.ContainsKey("meta") ? d["meta"] as Dictionary<string, object> : null;
                // meta is optional; without it the day keeps default note and flags.
                if (meta != null) { day.Special = BB(meta, "special"); day.Note = Str(meta, "note"); day.DoubleVip = II(meta, "doubleVip"); }
                // server returns tiers as an object keyed by tier number (JSON),
                // read by key like every other map here - an array index loop would
                // miss key "1"/"2" entirely and the admin would reopen an empty day
                object tv = d.ContainsKey("tiers") ? d["tiers"] : null;
                Dictionary<string, object> disc = tv as Dictionary<string, object>;
                IList list = (disc == null) ? tv as IList : null;
                // Tiers 0 to 3 are read whether the server sends an object or an array. For a map,
                // a missing key skips that tier; for an array, reading stops at its end. day.Tiers
                // must hold four lists.
                if (disc != null || list != null) for (int t = 0; t <= 3; t++)
                {
                    object one = null;
                    if (disc != null) { if (!disc.TryGetValue(t.ToString(), out one)) continue; }
                    else { if (t >= list.Count) break; one = list[t]; }
                    // A tier value that is not a list is skipped; inside it, non-object entries
                    // are ignored.
                    if (!(one is IEnumerable)) continue;
                    foreach (object o in (IEnumerable)one)
                    {
                        Dictionary<string, object> r = o as Dictionary<string, object>;
                        if (r != null) day.Tiers[t].Add(ReadCalAdminReward(r, t));
                    }
                }
                return day;
            });
        }

        public Task<int> CalendarAdminSaveAsync(string date, bool special, string note, List<CalAdminReward> all, int doubleVip = -1)
        {
            return Task.Run(delegate
            {
                // Every tier's rewards are sent in one flat list, each tagged with its tier
                // number.
                List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                foreach (CalAdminReward r in all)
                    list.Add(new Dictionary<string, object>
                    {
                        { "tier", r.Tier }, { "kind", r.Kind }, { "code", r.Code }, { "level", r.Level }, { "qty", r.Qty },
                        { "dur", r.Dur }, { "skill", r.Skill }, { "luck", r.Luck }, { "opt", r.Opt }, { "exc", r.Exc }, { "anc", r.Anc },
                        { "harmony", r.Harmony }, { "optionEx", r.OptionEx },
                        { "bind", r.Bind }, { "icon", r.Icon }, { "label", r.Label }, { "img", r.Img }, { "img2", r.Img2 }, { "sort", r.Sort }
                    });
                string json = _json.Serialize(list);

                StringBuilder f = new StringBuilder("action=save");
                f.Append("&date=").Append(Uri.EscapeDataString(date ?? ""));
                f.Append("&special=").Append(special ? 1 : 0);
                f.Append("&note=").Append(Uri.EscapeDataString(note ?? ""));
                // doubleVip is sent only when zero or more, so the default -1 leaves it out of the
                // form.
                if (doubleVip >= 0) f.Append("&doubleVip=").Append(doubleVip);
                f.Append("&rewards=").Append(Uri.EscapeDataString(json));

                Dictionary<string, object> d = ChatPostForm("calendar_admin.php", f.ToString());
                // Returns the count reported under "rewards"; 0 when missing.
                return II(d, "rewards");
            });
        }

        // redeem CODE on CHAR
        public Task<RedeemResult> RedeemDoAsync(string code, string ch)
        {
            return Task.Run(delegate
            {
                // Null code or character is sent as "".
                Dictionary<string, object> d = ChatPostForm("redeem_do.php", "code=" + Uri.EscapeDataString(code ?? "") + "&char=" + Uri.EscapeDataString(ch ?? ""));
                return new RedeemResult { Redeemed = BB(d, "redeemed"), Message = Str(d, "message"), Code = Str(d, "code"),
                    Wc = II(d, "wc"), Wp = II(d, "wp"), Wg = II(d, "wg"), Letters = II(d, "letters"), Vip = Str(d, "vip"), Char = Str(d, "char") };
            });
        }

        // ---- redeem_admin.php: admin code generator ----

        public Task<List<RedeemCodeRow>> RedeemAdminListAsync()
        {
            return Task.Run(delegate
            {
                Dictionary<string, object> d = ChatPostForm("redeem_admin.php", "action=list");
                List<RedeemCodeRow> list = new List<RedeemCodeRow>();
                ForEach(d, "codes", delegate(Dictionary<string, object> c)
                {
                    list.Add(new RedeemCodeRow { CodeId = II(c, "codeId"), Code = Str(c, "code"), Enabled = BB(c, "enabled"),
                        MaxUses = II(c, "maxUses"), Uses = II(c, "uses"), Expire = Str(c, "expire"), Note = Str(c, "note"),
                        Rewards = II(c, "rewards"), Claims = II(c, "claims") });
                });
                return list;
            });
        }

        public Task<RedeemCodeFull> RedeemAdminCodeAsync(int codeId)
        {
            return Task.Run(delegate
            {
                // The code details and its rewards come from one answer.
                Dictionary<string, object> d = ChatPostForm("redeem_admin.php", "action=code&codeId=" + codeId);
                RedeemCodeFull full = new RedeemCodeFull();
                Dictionary<string, object> c = d.ContainsKey("code") ? d["code"] as Dictionary<string, object> : null;
                if (c != null)
                {
                    full.CodeId = II(c, "codeId"); full.Code = Str(c, "code"); full.Enabled = BB(c, "enabled");
                    full.MaxUses = II(c, "maxUses"); full.Uses = II(c, "uses"); full.Expire = Str(c, "expire"); full.Note = Str(c, "note");
                }
                // Redeem rewards reuse the calendar reward reader with tier 0.
                ForEach(d, "rewards", delegate(Dictionary<string, object> r) { full.Rewards.Add(ReadCalAdminReward(r, 0)); });
                return full;
            });
        }

        public Task<int> RedeemAdminSaveAsync(RedeemCodeFull code)
        {
            return Task.Run(delegate
            {
                // Same reward fields as the calendar save but without a tier key.
                List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                foreach (CalAdminReward r in code.Rewards)
                    list.Add(new Dictionary<string, object>
                    {
                        { "kind", r.Kind }, { "code", r.Code }, { "level", r.Level }, { "qty", r.Qty },
                        { "dur", r.Dur }, { "skill", r.Skill }, { "luck", r.Luck }, { "opt", r.Opt }, { "exc", r.Exc }, { "anc", r.Anc },
                        { "harmony", r.Harmony }, { "optionEx", r.OptionEx },
                        { "bind", r.Bind }, { "icon", r.Icon }, { "label", r.Label }, { "img", r.Img }, { "img2", r.Img2 }, { "sort", r.Sort }
                    });
                string json = _json.Serialize(list);

                StringBuilder f = new StringBuilder("action=save");
                f.Append("&codeId=").Append(code.CodeId);
                f.Append("&code=").Append(Uri.EscapeDataString(code.Code ?? ""));
                f.Append("&enabled=").Append(code.Enabled ? 1 : 0);
                f.Append("&maxUses=").Append(code.MaxUses);
                f.Append("&expire=").Append(Uri.EscapeDataString(code.Expire ?? ""));
                f.Append("&note=").Append(Uri.EscapeDataString(code.Note ?? ""));
                f.Append("&rewards=").Append(Uri.EscapeDataString(json));

                Dictionary<string, object> d = ChatPostForm("redeem_admin.php", f.ToString());
                // Returns codeId from the answer; 0 when absent.
                return II(d, "codeId");
            });
        }

        public Task RedeemAdminDeleteAsync(int codeId)
        {
            return Task.Run(delegate { ChatPostForm("redeem_admin.php", "action=delete&codeId=" + codeId); });
        }

        public Task<bool> RedeemAdminToggleAsync(int codeId)
        {
            return Task.Run(delegate
            {
                Dictionary<string, object> d = ChatPostForm("redeem_admin.php", "action=toggle&codeId=" + codeId);
                // Returns the code's enabled state after the toggle as reported by the server.
                return BB(d, "enabled");
            });
        }

        // ---- invcp_api.php: admin player inspector ----

        public Task<List<InvMatch>> InvSearchAsync(string q)
        {
            return Task.Run(delegate
            {
                // Null search text is sent as "".
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=search&q=" + Uri.EscapeDataString(q ?? ""));
                List<InvMatch> list = new List<InvMatch>();
                ForEach(d, "matches", delegate(Dictionary<string, object> m)
                {
                    InvMatch it = new InvMatch { Account = Str(m, "account"), By = Str(m, "by"), Online = BB(m, "online"), LastIp = Str(m, "lastIp"), LastSeen = Str(m, "lastSeen") };
                    // Character names of each match are kept as strings; nulls are skipped.
                    object cv; if (m.TryGetValue("chars", out cv) && cv is IEnumerable) foreach (object o in (IEnumerable)cv) if (o != null) it.Chars.Add(o.ToString());
                    list.Add(it);
                });
                return list;
            });
        }

        public Task<InvAccount> InvAccountAsync(string account)
        {
            return Task.Run(delegate
            {
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=account&account=" + Uri.EscapeDataString(account ?? ""));
                // A missing "acc" object gives an empty InvAccount through ReadInvAccount.
                Dictionary<string, object> a = d.ContainsKey("acc") ? d["acc"] as Dictionary<string, object> : null;
                return ReadInvAccount(a);
            });
        }

        public Task<InvIpReport> InvIpAsync(string ip)
        {
            return Task.Run(delegate
            {
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=ip&ip=" + Uri.EscapeDataString(ip ?? ""));
                // A missing "ip" object gives an empty report.
                Dictionary<string, object> x = d.ContainsKey("ip") ? d["ip"] as Dictionary<string, object> : null;
                InvIpReport r = new InvIpReport();
                if (x != null)
                {
                    r.Ip = Str(x, "ip"); r.Verdict = Str(x, "verdict");
                    ForEach(x, "accounts", delegate(Dictionary<string, object> v) { r.Accounts.Add(new InvIpAccount { Account = Str(v, "account"), Sessions = II(v, "sessions"), Hwids = II(v, "hwids"), First = Str(v, "first"), Last = Str(v, "last") }); });
                    ForEach(x, "hwids", delegate(Dictionary<string, object> v) { r.Hwids.Add(new InvIpHwid { Hwid = Str(v, "hwid"), Pc = Str(v, "pc"), Accounts = II(v, "accounts"), Sessions = II(v, "sessions"), Last = Str(v, "last"), Src = Str(v, "src") }); });
                }
                return r;
            });
        }

        public Task<InvCreditResult> InvCreditAsync(string account, string currency, int delta, string reason)
        {
            return Task.Run(delegate
            {
                // delta is a signed integer, so the same call adds or removes credit.
                StringBuilder f = new StringBuilder("action=credit");
                f.Append("&account=").Append(Uri.EscapeDataString(account ?? ""));
                f.Append("&currency=").Append(Uri.EscapeDataString(currency ?? ""));
                f.Append("&delta=").Append(delta);
                f.Append("&reason=").Append(Uri.EscapeDataString(reason ?? ""));
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", f.ToString());
                InvCreditResult r = new InvCreditResult { Currency = Str(d, "currency"), Name = Str(d, "name"), Before = II(d, "before"), After = II(d, "after"), Online = BB(d, "online") };
                // The account's credit balances after the change are copied into r.Credits when
                // the answer includes them.
                ReadInvCredits(d.ContainsKey("credits") ? d["credits"] as Dictionary<string, object> : null, r.Credits);
                return r;
            });
        }

        private static void ReadInvCredits(Dictionary<string, object> cr, InvCredits into)
        {
            // Missing currencies read as 0; a null map or target leaves values unchanged.
            if (cr == null || into == null) return;
            into.WC = II(cr, "WC"); into.WP = II(cr, "WP"); into.WG = II(cr, "WG"); into.RD = II(cr, "RD"); into.AT = II(cr, "AT");
        }

        // VIP progress; a null/missing map keeps the into fields at their defaults
        private static void ReadInvVip(Dictionary<string, object> v, InvAccount into)
        {
            if (v == null || into == null) return;
            into.VipLevel = II(v, "level"); into.VipPoints = II(v, "points"); into.VipNext = II(v, "next"); into.VipMissing = II(v, "missing");
        }

        public Task<InvAccount> InvVipSetAsync(string account, int level)
        {
            return Task.Run(delegate
            {
                // The result carries only the account name and the VIP fields; everything else
                // keeps its defaults.
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=vipset&account=" + Uri.EscapeDataString(account ?? "") + "&level=" + level);
                InvAccount r = new InvAccount { Account = account ?? "" };
                ReadInvVip(d.ContainsKey("vip") ? d["vip"] as Dictionary<string, object> : null, r);
                return r;
            });
        }

        private static InvAccount ReadInvAccount(Dictionary<string, object> a)
        {
            InvAccount r = new InvAccount();
            // A null map gives an empty account.
            if (a == null) return r;
            r.Account = Str(a, "account"); r.Online = BB(a, "online"); r.OnlineIp = Str(a, "onlineIp"); r.Since = Str(a, "since"); r.LastOut = Str(a, "lastOut");
            // The account ban flag is true for any nonzero value.
            r.AccBanned = II(a, "accBanned") != 0;
            ReadInvCredits(a.ContainsKey("credits") ? a["credits"] as Dictionary<string, object> : null, r.Credits);
            ReadInvVip(a.ContainsKey("vip") ? a["vip"] as Dictionary<string, object> : null, r);
            // Each history list is filled only from object entries; missing lists stay empty.
            ForEach(a, "chars", delegate(Dictionary<string, object> c) { r.Chars.Add(new InvChar { Name = Str(c, "name"), Level = II(c, "level"), Class = II(c, "class"), Reset = II(c, "reset"), MReset = II(c, "mreset"), Map = II(c, "map"), Zen = II(c, "zen"), Banned = II(c, "banned") != 0 }); });
            ForEach(a, "ips", delegate(Dictionary<string, object> x) { r.Ips.Add(new InvIpUse { Ip = Str(x, "ip"), Count = II(x, "count"), First = Str(x, "first"), Last = Str(x, "last") }); });
            ForEach(a, "hwids", delegate(Dictionary<string, object> x) { r.Hwids.Add(new InvHwid { Hwid = Str(x, "hwid"), Pc = Str(x, "pc"), Count = II(x, "count"), Last = Str(x, "last"), Src = Str(x, "src") }); });
            ForEach(a, "sessions", delegate(Dictionary<string, object> x) { r.Sessions.Add(new InvSession { Ip = Str(x, "ip"), Hwid = Str(x, "hwid"), Pc = Str(x, "pc"), In = Str(x, "in"), Out = Str(x, "out"), Min = II(x, "min") }); });
            ForEach(a, "alts", delegate(Dictionary<string, object> x) { r.Alts.Add(new InvAlt { Account = Str(x, "account"), Hwid = Str(x, "hwid"), Count = II(x, "count"), Last = Str(x, "last"), Src = Str(x, "src") }); });
            ForEach(a, "spend", delegate(Dictionary<string, object> x) { r.Spend.Add(new InvSpend { What = Str(x, "what"), Cur = Str(x, "cur"), Price = II(x, "price"), Before = II(x, "before"), After = II(x, "after"), At = Str(x, "at") }); });
            ForEach(a, "creditLog", delegate(Dictionary<string, object> x) { r.CreditLog.Add(new InvCredLog { Cur = Str(x, "cur"), Delta = II(x, "delta"), Before = II(x, "before"), After = II(x, "after"), Reason = Str(x, "reason"), Admin = Str(x, "admin"), At = Str(x, "at") }); });
            ForEach(a, "passChanges", delegate(Dictionary<string, object> x) { r.PassChanges.Add(new InvPassChange { Admin = Str(x, "admin"), Ip = Str(x, "ip"), At = Str(x, "at") }); });
            ForEach(a, "banLog", delegate(Dictionary<string, object> x) { r.BanLog.Add(new InvBanEntry { Kind = Str(x, "kind"), Target = Str(x, "target"), Action = Str(x, "action"), Admin = Str(x, "admin"), At = Str(x, "at") }); });
            return r;
        }

        public Task<bool> InvSetPassAsync(string account, string newpass)
        {
            return Task.Run(delegate
            {
                StringBuilder f = new StringBuilder("action=setpass");
                f.Append("&account=").Append(Uri.EscapeDataString(account ?? ""));
                f.Append("&newpass=").Append(Uri.EscapeDataString(newpass ?? ""));
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", f.ToString());
                // ChatPostForm already throws when ok is not true, so this returns true whenever
                // the call returns.
                return d != null && d.ContainsKey("ok");
            });
        }

        public Task<bool> InvBanAccountAsync(string account, bool ban)
        {
            return Task.Run(delegate
            {
                Dictionary<string, object> d = ChatPostForm("invcp_api.php",
                    "action=banacc&account=" + Uri.EscapeDataString(account ?? "") + "&ban=" + (ban ? 1 : 0));
                // True only when the server reports banned as 1, so a successful unban returns
                // false.
                return II(d, "banned") == 1;
            });
        }

        public Task<bool> InvBanCharAsync(string name, bool ban)
        {
            return Task.Run(delegate
            {
                Dictionary<string, object> d = ChatPostForm("invcp_api.php",
                    "action=banchar&name=" + Uri.EscapeDataString(name ?? "") + "&ban=" + (ban ? 1 : 0));
                return II(d, "banned") == 1;
            });
        }

        // ---- character editor ----

        public Task<InvCharEdit> InvCharInfoAsync(string name)
        {
            return Task.Run(delegate
            {
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", "action=charinfo&name=" + Uri.EscapeDataString(name ?? ""));
                // A missing "char" object gives a default InvCharEdit.
                Dictionary<string, object> c = (d != null && d.ContainsKey("char")) ? d["char"] as Dictionary<string, object> : null;
                InvCharEdit e = new InvCharEdit();
                if (c != null)
                {
                    e.Name = Str(c, "name"); e.Account = Str(c, "account");
                    e.Class = II(c, "class"); e.Level = II(c, "level");
                    e.Resets = II(c, "resets"); e.GResets = II(c, "gresets");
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
            return Task.Run(delegate
            {
                // All editable values are sent every time; the name picks the character and is not
                // changed itself.
                StringBuilder f = new StringBuilder("action=charsave");
                f.Append("&name=").Append(Uri.EscapeDataString(c.Name ?? ""));
                f.Append("&class=").Append(c.Class).Append("&level=").Append(c.Level);
                f.Append("&resets=").Append(c.Resets).Append("&gresets=").Append(c.GResets);
                f.Append("&money=").Append(c.Money).Append("&lvlup=").Append(c.LvlUp).Append("&pk=").Append(c.Pk);
                f.Append("&str=").Append(c.Str).Append("&agi=").Append(c.Agi).Append("&vit=").Append(c.Vit)
                 .Append("&ene=").Append(c.Ene).Append("&cmd=").Append(c.Cmd);
                f.Append("&mlvl=").Append(c.MLvl).Append("&mexp=").Append(c.MExp).Append("&mpoint=").Append(c.MPoint);
                Dictionary<string, object> d = ChatPostForm("invcp_api.php", f.ToString());
                return II(d, "saved") == 1;
            });
        }

        public Task<List<ShopPurchase>> MyPurchasesAsync()
        {
            return Task.Run(delegate
            {
                // Empty form; the account comes from the token header.
                Dictionary<string, object> d = ChatPostForm("mypurchases.php", "");
                List<ShopPurchase> list = new List<ShopPurchase>();
                ForEach(d, "purchases", delegate(Dictionary<string, object> p)
                {
                    // Amount is parsed with invariant culture; unparsable text gives 0.
                    double amt; double.TryParse(Str(p, "amount"), NumberStyles.Any, CultureInfo.InvariantCulture, out amt);
                    list.Add(new ShopPurchase { Kind = Str(p, "kind"), Name = Str(p, "name"), Txn = Str(p, "txn"), Amount = amt,
                        Char = Str(p, "char"), Status = Str(p, "status"), Reason = Str(p, "reason"), Date = Str(p, "date") });
                });
                return list;
            });
        }

        // upload a package image to the shop's packimg dir; returns its file name
        public Task<string> ShopUploadImageAsync(string filePath)
        {
            return Task.Run(delegate
            {
                HttpWebRequest req = NewRequest("packimg.php", "POST");
                // Same multipart layout as the other single-file uploads, with the part named
                // image.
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

                // The declared length must equal header, file and tail bytes together.
                req.ContentLength = headBytes.Length + fileBytes.Length + tail.Length;
                using (Stream s = req.GetRequestStream()) { s.Write(headBytes, 0, headBytes.Length); s.Write(fileBytes, 0, fileBytes.Length); s.Write(tail, 0, tail.Length); }

                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);
                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) Throw(d);
                return Str(d, "file");
            });
        }

        // file names already uploaded to the shop's packimg dir
        public Task<List<string>> ShopListImagesAsync()
        {
            return Task.Run(delegate
            {
                List<string> names = new List<string>();
                // Never throws: any failure returns the names gathered so far, usually none.
                try
                {
                    HttpWebRequest req = NewRequest("packimg.php", "GET");
                    HttpStatusCode code;
                    Dictionary<string, object> d = ReadJson(req, out code);
                    if (d != null && d.ContainsKey("ok") && Convert.ToBoolean(d["ok"]))
                        ForEach(d, "images", delegate(Dictionary<string, object> im)
                        {
                            string f = Str(im, "file");
                            // Entries without a file name are skipped.
                            if (f != "") names.Add(f);
                        });
                }
                catch { }
                return names;
            });
        }

        public string ShopImageUrl(string file)
        {
            if (string.IsNullOrEmpty(file)) return "";
            // Values already starting with "http" are returned as-is; anything else is treated as
            // a file name in the package image folder.
            if (file.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return file;
            return "https://alnovio.com/api/launcher/packimg/" + file;
        }

        private static ShopPackage ReadPackage(Dictionary<string, object> p)
        {
            ShopPackage pk = new ShopPackage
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
                ResetIn = II(p, "resetIn")
            };
            // A missing period defaults to "day".
            if (string.IsNullOrEmpty(pk.Period)) pk.Period = "day";
            pk.MinVip = II(p, "minVip");
            // A package counts as free when flagged or when its price is 0.
            pk.Free = BB(p, "free") || pk.Price == 0;
            ForEach(p, "rewards", delegate(Dictionary<string, object> r)
            {
                pk.Rewards.Add(new ShopReward
                {
                    Kind = Str(r, "kind"),
                    Code = II(r, "code"),
                    Level = II(r, "level"),
                    Qty = II(r, "qty"),
                    ItemDur = II(r, "dur"),
                    Icon = Str(r, "icon"),
                    Label = Str(r, "label"),
                    Name = Str(r, "name"),
                    Img = Str(r, "img"),
                    Img2 = Str(r, "img2"),
                    Skill = II(r, "skill"),
                    Luck = II(r, "luck"),
                    Opt = II(r, "opt"),
                    Exc = II(r, "exc"),
                    Anc = II(r, "anc"),
                    Bind = II(r, "bind"),
                    Tip = GameTipWindow.Read(r)
                });
            });
            return pk;
        }

        public Task<ChatAdminData> LoadChatAdminAsync(string q)
        {
            return Task.Run(delegate
            {
                ChatAdminData ad = new ChatAdminData();
                // q is added only when non-empty.
                HttpWebRequest req = NewRequest("chatadmin_api.php?action=data" + (string.IsNullOrEmpty(q) ? "" : "&q=" + Uri.EscapeDataString(q)), "GET");
                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);
                // Not ok gives an empty ChatAdminData; transport errors still throw.
                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) return ad;
                ad.CanRoles = BB(d, "canRoles");

                ForEach(d, "users", delegate(Dictionary<string, object> u)
                {
                    ad.Users.Add(new ChatAdminUser
                    {
                        Account = Str(u, "account"),
                        Name = Str(u, "name"),
                        About = Str(u, "about"),
                        Color = Str(u, "color"),
                        Power = II(u, "power"),
                        Roles = ReadRoleTags(u),
                        Owner = BB(u, "owner"),
                        Banned = BB(u, "banned"),
                        Muted = BB(u, "muted")
                    });
                });

                ForEach(d, "channels", delegate(Dictionary<string, object> c)
                {
                    ad.Channels.Add(new ChatAdminChannel
                    {
                        Id = II(c, "id"),
                        Name = Str(c, "name"),
                        Topic = Str(c, "topic"),
                        Position = II(c, "position"),
                        ReadOnly = BB(c, "readOnly"),
                        StaffOnly = BB(c, "staffOnly"),
                        Active = BB(c, "active")
                    });
                });

                ForEach(d, "roles", delegate(Dictionary<string, object> pr)
                {
                    ChatAdminRole ar = new ChatAdminRole
                    {
                        Id = II(pr, "id"),
                        Name = Str(pr, "name"),
                        Color = Str(pr, "color"),
                        Position = II(pr, "position"),
                        Hoist = BB(pr, "hoist"),
                        IsDefault = BB(pr, "isDefault"),
                        CanAdmin = BB(pr, "canAdmin")
                    };
                    // Nine fixed capability keys are copied from each role; a missing key reads as
                    // false.
                    foreach (string k in new string[] { "CanDelete", "CanEdit", "CanMute", "CanBan", "CanLockName",
                        "CanRemoveName", "CanChannels", "CanRoles", "CanReports" })
                    {
                        ar.Caps[k] = BB(pr, k);
                    }
                    ad.Roles.Add(ar);
                });

                ForEach(d, "reports", delegate(Dictionary<string, object> r)
                {
                    ad.Reports.Add(new ChatReport
                    {
                        Id = LL(r, "id"),
                        From = Str(r, "from"),
                        FromName = Str(r, "fromName"),
                        Body = Str(r, "body"),
                        At = Str(r, "at"),
                        ReportedMsgId = LL(r, "reportedMsgId"),
                        ReportedAcc = Str(r, "reportedAcc"),
                        ReportedName = Str(r, "reportedName")
                    });
                });

                ForEach(d, "shop", delegate(Dictionary<string, object> it)
                {
                    ad.Shop.Add(new ChatShopItem
                    {
                        Id = II(it, "id"),
                        Kind = Str(it, "kind"),
                        Name = Str(it, "name"),
                        Config = Str(it, "config"),
                        Currency = Str(it, "currency"),
                        Price = II(it, "price"),
                        Days = II(it, "days"),
                        Active = BB(it, "active")
                    });
                });
                ad.CanShop = BB(d, "canShop");

                object sv;
                // Frame file names are plain strings; nulls are skipped.
                if (d.TryGetValue("frameFiles", out sv) && sv is IEnumerable)
                    foreach (object o in (IEnumerable)sv) if (o != null) ad.FrameFiles.Add(o.ToString());

                return ad;
            });
        }

        public Task ChatAdminActionAsync(string form)
        {
            return Task.Run(delegate { ChatPostForm("chatadmin_api.php", form); });
        }

        // upload an avatar image; returns the saved server file name
        public Task<string> ChatUploadAvatarAsync(string filePath)
        {
            return Task.Run(delegate
            {
                HttpWebRequest req = NewRequest("chatavatar.php", "POST");
                // Multipart body with a single part named avatar.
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
                using (Stream s = req.GetRequestStream()) { s.Write(headBytes, 0, headBytes.Length); s.Write(fileBytes, 0, fileBytes.Length); s.Write(tail, 0, tail.Length); }

                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);
                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) Throw(d);
                // Returns the stored avatar name from "avatar".
                return Str(d, "avatar");
            });
        }

        // upload an inline chat picture; returns the stored file name
        public Task<string> ChatUploadImageAsync(string filePath)
        {
            return Task.Run(delegate
            {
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
                using (Stream s = req.GetRequestStream()) { s.Write(headBytes, 0, headBytes.Length); s.Write(fileBytes, 0, fileBytes.Length); s.Write(tail, 0, tail.Length); }

                HttpStatusCode code;
                Dictionary<string, object> d = ReadJson(req, out code);
                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) Throw(d);
                // Returns the stored name from "image".
                return Str(d, "image");
            });
        }

        public string AvatarUrl(int kind, string avatar)
        {
            // Only kind 1 with a name maps to an uploaded avatar file; every other kind gives "".
            if (kind == 1 && !string.IsNullOrEmpty(avatar)) return SiteRoot() + "chat/avatars/" + avatar;
            return "";
        }

        public string ChatImageUrl(string image)
        {
            if (!string.IsNullOrEmpty(image)) return SiteRoot() + "chat/images/" + image;
            return "";
        }

        public string FrameUrl(string file)
        {
            if (!string.IsNullOrEmpty(file)) return SiteRoot() + "chat/frames/" + file;
            return "";
        }

        private static string SiteRoot()
        {
            int i = BaseUrl.IndexOf("/api/", StringComparison.OrdinalIgnoreCase);
            return i > 0 ? BaseUrl.Substring(0, i + 1) : BaseUrl;
        }

        /// <summary>
        /// Shared POST helper for most commands: it sends a urlencoded form and returns the answer
        /// only when ok is true, otherwise throws through Throw.
        /// </summary>
        private Dictionary<string, object> ChatPostForm(string page, string form)
        {
            // Goes through NewRequest, so the token and device headers are included.
            HttpWebRequest req = NewRequest(page, "POST");
            req.ContentType = "application/x-www-form-urlencoded";
            byte[] b = Encoding.UTF8.GetBytes(form);
            req.ContentLength = b.Length;
            using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            HttpStatusCode code;
            Dictionary<string, object> d = ReadJson(req, out code);
            // A null answer (304 or empty body) also throws, with code "unknown".
            if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"])) Throw(d);
            return d;
        }

        private static ChatRenameInfo ReadRename(Dictionary<string, object> rn)
        {
            // Missing rename fields read as 0 or false.
            return new ChatRenameInfo
            {
                RenamesLeft = II(rn, "renamesLeft"),
                Cooldown = BB(rn, "cooldown"),
                NextInDays = II(rn, "nextInDays"),
                Locked = BB(rn, "locked")
            };
        }

        private static ChatMember ReadMember(Dictionary<string, object> m)
        {
            // Reads one member row; roles come from the nested "roles" list.
            return new ChatMember
            {
                Account = Str(m, "account"),
                Name = Str(m, "name"),
                About = Str(m, "about"),
                Avatar = Str(m, "avatar"),
                Color = Str(m, "color"),
                AvatarKind = II(m, "avatarKind"),
                Status = II(m, "status"),
                Power = II(m, "power"),
                Presence = II(m, "presence"),
                Visits = II(m, "visits"),
                Frame = Str(m, "frame"),
                Nametag = Str(m, "nametag"),
                Since = Str(m, "since"),
                Roles = ReadRoleTags(m),
                Owner = BB(m, "owner")
            };
        }

        // roles array -> list; tolerant of missing/malformed entries
        private static List<ChatRoleTag> ReadRoleTags(Dictionary<string, object> m)
        {
            // A null map or missing roles gives an empty list; non-object entries are skipped.
            List<ChatRoleTag> list = new List<ChatRoleTag>();
            object rv;
            if (m != null && m.TryGetValue("roles", out rv) && rv is IEnumerable)
                foreach (object r in (IEnumerable)rv)
                {
                    Dictionary<string, object> d = r as Dictionary<string, object>;
                    if (d == null) continue;
                    list.Add(new ChatRoleTag
                    {
                        Id = II(d, "id"),
                        Name = Str(d, "name"),
                        Color = Str(d, "color"),
                        Position = II(d, "position"),
                        Hoist = BB(d, "hoist")
                    });
                }
            return list;
        }

        // tolerant truthy read: JSON true, 1, "1", "true"
        private static bool Truthy(object v)
        {
            // JSON true serializes to "True" and matches case-insensitively; 1 and "1" match; 2,
            // "yes" and null give false.
            if (v == null) return false;
            string s = v.ToString();
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static void ForEach(Dictionary<string, object> d, string key, Action<Dictionary<string, object>> f)
        {
            object v;
            // Missing key, null map or a non-enumerable value makes this a no-op.
            if (d == null || !d.TryGetValue(key, out v) || !(v is IEnumerable)) return;
            foreach (object o in (IEnumerable)v)
            {
                // Only JSON objects reach the callback; strings, numbers and nulls in the list are
                // skipped.
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m != null) f(m);
            }
        }

        private static long LL(Dictionary<string, object> d, string k)
        {
            object v; long n;
            // Parses from text: "123" gives 123, while missing, null, decimals such as 1.5 and
            // non-numbers give 0.
            return (d != null && d.TryGetValue(k, out v) && v != null && long.TryParse(v.ToString(), out n)) ? n : 0L;
        }

        private static List<string> StrList(Dictionary<string, object> d, string k)
        {
            List<string> o = new List<string>();
            object v; 
            // Strings are excluded so a single text value is not split into characters; null
            // entries are skipped.
            if (d != null && d.TryGetValue(k, out v) && v is IEnumerable && !(v is string))
                foreach (object e in (IEnumerable)v) if (e != null) o.Add(e.ToString());
            return o;
        }

        private static int II(Dictionary<string, object> d, string k)
        {
            object v; int n;
            // "12" gives 12. A decimal such as 3.5, a value over int.MaxValue such as 3000000000,
            // or text such as "abc" gives 0.
            return (d != null && d.TryGetValue(k, out v) && v != null && int.TryParse(v.ToString(), out n)) ? n : 0;
        }

        private static string SS(Dictionary<string, object> d, string k)
        {
            // Same result as Str: a missing key or null value gives "".
            object v; return (d == null || !d.TryGetValue(k, out v) || v == null) ? "" : v.ToString();
        }

        private static bool BB(Dictionary<string, object> d, string k)
        {
            object v; bool b;
            if (d != null && d.TryGetValue(k, out v) && v != null)
            {
                // bool.TryParse accepts "True"/"false" in any case, which covers JSON booleans;
                // otherwise only the text "1" counts as true, so 2 gives false.
                if (bool.TryParse(v.ToString(), out b)) return b;
                return v.ToString() == "1";
            }
            return false;
        }
        // ---- reward-image cache (local bpimg/) ----

        // cache: file name -> image
        private static readonly Dictionary<string, Image> _icons = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _icons, which thread-pool loads and UI reads touch at the same time.
        /// </summary>
        private static readonly object _iconLock = new object();

        private static string BpImageDir()
        {
            // Images live in Launcher\bpimg under the application's base folder.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher\\bpimg");
        }

        // true when a plain file name (no path parts) exists in the local bpimg dir
        public static bool HasRewardImage(string name)
        {
            // Rejects names containing '/', '\' or ':', so only plain file names inside the folder
            // are checked.
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) return false;
            try { return File.Exists(Path.Combine(BpImageDir(), name)); } catch { return false; }
        }

        public static Task<Image> LoadRewardImageAsync(string name)
        {
            return Task.Run(delegate
            {
                // Empty names return null without touching the cache.
                if (string.IsNullOrEmpty(name)) return (Image)null;
                // The cache is checked under the lock; decoding happens outside it.
                lock (_iconLock) { Image c; if (_icons.TryGetValue(name, out c)) return c; }
                try
                {
                    // GetFileName strips any folders from the name before joining it to the image
                    // folder.
                    string path = Path.Combine(BpImageDir(), Path.GetFileName(name));
                    // Missing images fall back to gem-fallback.jpg, and the fallback is cached
                    // under the requested name.
                    if (!File.Exists(path)) path = Path.Combine(BpImageDir(), "gem-fallback.jpg");
                    if (!File.Exists(path)) return (Image)null;
                    using (Image src = Image.FromFile(path))
                    {
                        // Disposing src closes the file, so the copy is what stays in the cache.
                        Bitmap copy = new Bitmap(src); // no file lock
                        lock (_iconLock) { _icons[name] = copy; }
                        return copy;
                    }
                }
                catch { return null; }
            });
        }

        public static Image CachedRewardImage(string relPath)
        {
            // Only reads the cache and never loads.
            if (string.IsNullOrEmpty(relPath)) return null;
            lock (_iconLock) { Image c; return _icons.TryGetValue(relPath, out c) ? c : null; }
        }

        // load/cache any image from a server web path (sprites, goblin)
        public static Task<Image> LoadWebImageAsync(string url)
        {
            return Task.Run(delegate
            {
                if (string.IsNullOrEmpty(url)) return (Image)null;
                // Web images share one cache keyed by address, case-insensitive.
                lock (_webLock) { Image c; if (_webIcons.TryGetValue(url, out c)) return c; }
                try
                {
                    // Built directly rather than through NewRequest, so no token or device header
                    // is sent.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Timeout = 12000;
                    req.UserAgent = "AlnoVioLauncher/" + AppVersion();
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream s = resp.GetResponseStream())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Copied into memory so the image is decoded from a seekable stream after
                        // the response is closed.
                        s.CopyTo(ms);
                        ms.Position = 0;
                        using (Image src = Image.FromStream(ms))
                        {
                            // The copy outlives the stream and is the object cached.
                            Bitmap copy = new Bitmap(src);
                            lock (_webLock) { _webIcons[url] = copy; }
                            return copy;
                        }
                    }
                }
                catch { return null; }
            });
        }

        public static Image CachedWebImage(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            lock (_webLock) { Image c; return _webIcons.TryGetValue(url, out c) ? c : null; }
        }
        /// <summary>
        /// Web image cache keyed by address; entries are never evicted.
        /// </summary>
        private static readonly Dictionary<string, Image> _webIcons = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _webLock = new object();

        public Task SignOutAsync()
        {
            // The token is captured before ForgetToken clears it, so the logout call can still
            // send it.
            string token = Token;
            // The local session is cleared at once, before the request starts, so the launcher
            // shows signed out even if the server call fails.
            ForgetToken();

            return Task.Run(delegate
            {
                // Nothing to revoke when no session was held.
                if (string.IsNullOrEmpty(token)) return;

                try
                {
                    // Built directly, not through NewRequest: no Authorization or device header, a
                    // 5 s timeout, and the token is sent in the body as-is.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + "logout.php");
                    req.Method = "POST";
                    req.Timeout = 5000;
                    req.ContentType = "application/x-www-form-urlencoded";

                    byte[] b = Encoding.UTF8.GetBytes("token=" + token);
                    req.ContentLength = b.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                    // The response is disposed without reading; any failure is ignored.
                    using (req.GetResponse()) { }
                }
                catch { }
            });
        }

        public sealed class ApiException : Exception
        {
            /// <summary>
            /// Error code from the server's "error" field, or the client's own "offline",
            /// "bad_json" or "unknown"; Message holds the readable text.
            /// </summary>
            public string Code { get; private set; }

            public ApiException(string code, string message) : base(message) { Code = code; }
        }
    }
}
