// Stand-in for the game site's launcher API (alnovio.com/api/launcher/...): the HTTP core.
// A small HttpListener server on the loopback; all state is seeded from seed.json and kept in
// memory. Each area registers its pages from the constructor: the player pages (PlayerApi.cs),
// RegisterChat (ChatApi.cs) and RegisterAdmin (AdminApi.cs).
// Transport as the launcher expects it (LauncherApi.cs): form or multipart POST bodies, X-Device
// and "Authorization: Bearer" headers, JSON objects with a real boolean ok, errors as
// {"ok":false,"error":code,"message":text}, ETag/304 only on state.php and online.php.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LauncherServer
{
    public sealed partial class Server : IDisposable
    {
        readonly Dictionary<string, Func<Req, Answer>> routes = new Dictionary<string, Func<Req, Answer>>(StringComparer.OrdinalIgnoreCase);
        readonly List<KeyValuePair<string, Func<Req, Answer>>> prefixes = new List<KeyValuePair<string, Func<Req, Answer>>>();
        HttpListener listener;
        Thread loop;
        public readonly string DataDir;
        public int Port { get; private set; }
        public string Root => "http://127.0.0.1:" + Port + "/";
        public string BaseUrl => Root + "api/launcher/";
        public string PortalUrl => BaseUrl;
        public World Data { get; private set; }
        public readonly List<string> Log = new List<string>();

        partial void RegisterChat();
        partial void RegisterAdmin();

        public Server(string dataDir = null, int port = 0)
        {
            DataDir = dataDir ?? Path.GetDirectoryName(typeof(Server).Assembly.Location);
            Port = port > 0 ? port : FreePort();
            Data = World.Load(Path.Combine(DataDir, "seed.json"));
            RegisterPlayer();
            RegisterChat();
            RegisterAdmin();
        }

        static int FreePort()
        {
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int p = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return p;
        }

        public void Say(string line)
        {
            lock (Log) Log.Add(line);
            Console.WriteLine(line);
        }

        public void Route(string path, Func<Req, Answer> handler) { routes[path.TrimStart('/')] = handler; }
        public void RoutePrefix(string prefix, Func<Req, Answer> handler)
        {
            prefixes.Add(new KeyValuePair<string, Func<Req, Answer>>(prefix.TrimStart('/'), handler));
            prefixes.Sort((a, b) => b.Key.Length - a.Key.Length);   // longest prefix wins
        }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(Root);
            listener.Start();
            loop = new Thread(() =>
            {
                while (listener != null && listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { break; }
                    // A thread of its own per request: in-process with the launcher (the tests), the
                    // launcher's blocking requests must not starve the pool the answers need.
                    new Thread(() => Serve(ctx)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true, Name = "LauncherServer" };
            loop.Start();
        }

        public void Stop()
        {
            HttpListener l = listener; listener = null;
            if (l == null) return;
            try { l.Stop(); l.Close(); } catch { }
        }

        public void Dispose() { Stop(); }

        /// <summary>null when the request carries a token valid for its device; else the error the launcher expects.</summary>
        public Answer NeedAcc(Req r)
        {
            if (r.Acc != null) return null;
            if (r.TokenError == "device_mismatch") return Answer.Fail("device_mismatch", "This session belongs to another device. Please sign in again");
            if (r.TokenError == "bad_token") return Answer.Fail("bad_token", "Your session expired. Please sign in again");
            return Answer.Fail("no_token", "Please sign in again");
        }

        public Answer NeedAdmin(Req r)
        {
            Answer a = NeedAcc(r);
            if (a != null) return a;
            if (!r.Acc.IsAdmin) return Answer.Fail("no_admin", "Staff only");
            if (r.Acc.AdminLocked) return Answer.Fail("admin_locked", "Enter your admin code to unlock the staff tools");
            return null;
        }

        void Serve(HttpListenerContext ctx)
        {
            Answer ans;
            Req r = null;
            try
            {
                r = ReadReq(ctx.Request);
                Func<Req, Answer> h;
                if (!routes.TryGetValue(r.Path, out h))
                    h = prefixes.Where(p => r.Path.StartsWith(p.Key, StringComparison.OrdinalIgnoreCase)).Select(p => p.Value).FirstOrDefault();
                ans = h == null ? Answer.Fail("not_found", "No such page: " + r.Path) : h(r);
                if (h == null) ans.Status = 404;
                if (ans == null) ans = Answer.Fail("server", "No answer");
            }
            catch (Exception ex)
            {
                Say("ERROR " + (r == null ? "" : r.Path) + ": " + ex);
                ans = Answer.Fail("server", ex.Message);
                ans.Status = 500;
            }
            try { Write(ctx, r, ans); }
            catch (Exception ex) { Console.WriteLine("write failed: " + ex.Message); }
        }

        void Write(HttpListenerContext ctx, Req r, Answer ans)
        {
            HttpListenerResponse resp = ctx.Response;
            byte[] body = ans.Body ?? new byte[0];
            if (ans.ETag != null)
            {
                // The tag is keyed on what the handler named (account, short flag) and the content.
                string tag = "\"" + Hex(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(ans.ETag + "|" + Encoding.UTF8.GetString(body)))).Substring(0, 20) + "\"";
                resp.AddHeader("ETag", tag);
                if (r != null && r.Header("If-None-Match") == tag)
                {
                    resp.StatusCode = 304;
                    resp.ContentLength64 = 0;
                    resp.Close();
                    return;
                }
            }
            resp.StatusCode = ans.Status;
            resp.ContentType = ans.ContentType;
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
            resp.Close();
        }

        Req ReadReq(HttpListenerRequest q)
        {
            Req r = new Req { Method = q.HttpMethod, Headers = q.Headers };
            r.Path = Uri.UnescapeDataString(q.Url.AbsolutePath).TrimStart('/');
            r.Query = q.QueryString ?? new NameValueCollection();
            r.Device = q.Headers["X-Device"] ?? "";
            string auth = q.Headers["Authorization"] ?? "";
            r.Token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
            byte[] body;
            using (MemoryStream ms = new MemoryStream()) { q.InputStream.CopyTo(ms); body = ms.ToArray(); }
            r.Body = body;
            string ct = q.ContentType ?? "";
            if (ct.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase)) ParseMultipart(r, body, ct);
            else if (body.Length > 0 && !ct.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase)) ParseForm(r.Form, Encoding.UTF8.GetString(body));
            lock (Data)
            {
                Session s;
                if (r.Token == "") r.TokenError = "no_token";
                else if (!Data.Sessions.TryGetValue(r.Token, out s)) r.TokenError = "bad_token";
                else if (!string.Equals(s.Device, r.Device, StringComparison.OrdinalIgnoreCase)) r.TokenError = "device_mismatch";
                else { s.At = DateTime.Now; r.Acc = Data.Find(s.Account); if (r.Acc == null) r.TokenError = "bad_token"; }
            }
            return r;
        }

        static void ParseForm(Dictionary<string, string> form, string text)
        {
            foreach (string pair in text.Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string k = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                form[k] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
        }

        /// <summary>Splits a multipart body on the boundary from Content-Type: text parts go to Form, file parts to Files.</summary>
        static void ParseMultipart(Req r, byte[] body, string ct)
        {
            int bi = ct.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (bi < 0) return;
            string boundary = ct.Substring(bi + 9).Split(';')[0].Trim().Trim('"');
            byte[] delim = Encoding.ASCII.GetBytes("--" + boundary);
            int pos = IndexOf(body, delim, 0);
            while (pos >= 0)
            {
                int start = pos + delim.Length;
                if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') break;   // closing delimiter
                start += 2;                                                                          // CRLF after the delimiter
                int next = IndexOf(body, delim, start);
                if (next < 0) break;
                int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (headEnd < 0 || headEnd > next) { pos = next; continue; }
                string head = Encoding.UTF8.GetString(body, start, headEnd - start);
                int dataStart = headEnd + 4, dataEnd = next - 2;                                     // CRLF before the next delimiter
                byte[] data = new byte[Math.Max(0, dataEnd - dataStart)];
                Array.Copy(body, dataStart, data, 0, data.Length);
                string name = HeadParam(head, "name"), file = HeadParam(head, "filename");
                if (name != null)
                {
                    if (file != null) { r.Files[name] = data; r.FileNames[name] = file; }
                    else r.Form[name] = Encoding.UTF8.GetString(data);
                }
                pos = next;
            }
        }

        static string HeadParam(string head, string key)
        {
            int i = 0;
            while ((i = head.IndexOf(key + "=\"", i, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                // "name=" must not be the tail of "filename=".
                if (i > 0 && char.IsLetter(head[i - 1])) { i++; continue; }
                int s = i + key.Length + 2, e = head.IndexOf('"', s);
                return e < 0 ? head.Substring(s) : head.Substring(s, e - s);
            }
            return null;
        }

        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = Math.Max(0, from); i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        public static string Hex(byte[] b) { return string.Concat(b.Select(x => x.ToString("x2"))); }
        public static string Sha256(string s) { using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(s))); }
        public static string NewToken() { byte[] b = new byte[32]; using (RandomNumberGenerator g = RandomNumberGenerator.Create()) g.GetBytes(b); return Hex(b); }
    }

    public sealed class Req
    {
        public string Method, Path;
        public NameValueCollection Query, Headers;
        public Dictionary<string, string> Form = new Dictionary<string, string>();
        public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public Dictionary<string, string> FileNames = new Dictionary<string, string>();
        public string Device = "", Token = "";
        public Account Acc;
        public string TokenError;          // no_token / bad_token / device_mismatch when Acc is null
        public byte[] Body;                // raw body (text/plain crash reports, logout's raw token)
        public string Header(string name) { return Headers == null ? null : Headers[name]; }
        public string Get(string key)
        {
            string v;
            if (Form.TryGetValue(key, out v) && v != null) return v;
            return (Query == null ? null : Query[key]) ?? "";
        }
        public int Int(string key) { int v; return int.TryParse(Get(key).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0; }
        public long Long(string key) { long v; return long.TryParse(Get(key).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0; }
        public bool Bool(string key) { string v = Get(key).Trim(); return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); }
    }

    public sealed class Answer
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8";
        public byte[] Body;
        /// <summary>Set only on state.php and online.php: a key (account, short flag); the sent tag hashes it with the body.</summary>
        public string ETag;

        public static JavaScriptSerializer Ser() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }
        public static Answer Ok(Dictionary<string, object> fields = null)
        {
            Dictionary<string, object> o = new Dictionary<string, object> { { "ok", true } };
            if (fields != null) foreach (var kv in fields) o[kv.Key] = kv.Value;
            return Json(o);
        }
        public static Answer Fail(string code, string message)
        {
            return Json(new Dictionary<string, object> { { "ok", false }, { "error", code }, { "message", message } });
        }
        public static Answer Json(Dictionary<string, object> obj) { return new Answer { Body = Encoding.UTF8.GetBytes(Ser().Serialize(obj)) }; }
        public static Answer Bytes(byte[] data, string contentType, int status = 200) { return new Answer { Body = data, ContentType = contentType, Status = status }; }
        public static Answer Html(string html) { return Bytes(Encoding.UTF8.GetBytes(html), "text/html; charset=utf-8"); }
        public static Answer Text(string text, int status = 200) { return Bytes(Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8", status); }
    }

    /// <summary>Readers for deserialized JSON (Dictionary/ArrayList/object[]), and O(...) to build objects.</summary>
    public static class J
    {
        public static object V(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) ? v : null; }
        public static string S(Dictionary<string, object> d, string k) { object v = V(d, k); return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture); }
        public static long L(Dictionary<string, object> d, string k)
        {
            object v = V(d, k); double x;
            if (v is bool) return (bool)v ? 1 : 0;
            return v != null && double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ? (long)x : 0;
        }
        public static int I(Dictionary<string, object> d, string k) { return (int)L(d, k); }
        public static bool B(Dictionary<string, object> d, string k) { object v = V(d, k); return v is bool ? (bool)v : (S(d, k) == "1" || S(d, k).Equals("true", StringComparison.OrdinalIgnoreCase)); }
        public static Dictionary<string, object> D(Dictionary<string, object> d, string k) { return V(d, k) as Dictionary<string, object>; }
        public static List<Dictionary<string, object>> A(Dictionary<string, object> d, string k) { return List(V(d, k)); }
        public static List<Dictionary<string, object>> List(object v)
        {
            System.Collections.IEnumerable e = v as System.Collections.IEnumerable;
            return e == null || v is string ? new List<Dictionary<string, object>>() : e.OfType<Dictionary<string, object>>().ToList();
        }
        public static Dictionary<string, object> O(params object[] kv)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) o[(string)kv[i]] = kv[i + 1];
            return o;
        }
        /// <summary>Deep copy through JSON, so a stored row can be extended for one answer.</summary>
        public static Dictionary<string, object> Copy(Dictionary<string, object> d) { var s = Answer.Ser(); return s.Deserialize<Dictionary<string, object>>(s.Serialize(d)); }
    }

    public sealed class Session { public string Token, Account, Device, Platform = "pc"; public DateTime At; }

    public sealed class Character
    {
        public string Name;
        public int Class, Level, MasterLevel, Resets, GrandResets, Points, PkLevel, Mail, Map;
        public double Zen;
        public bool Banned;
    }

    public sealed class Account
    {
        public string Id, Name, Password, Email = "";
        public bool IsAdmin, AdminLocked, Banned;
        public string AdminCode = "";
        public Dictionary<string, long> Credits = new Dictionary<string, long> { { "WC", 0 }, { "WP", 0 }, { "WG", 0 }, { "RD", 0 }, { "AT", 0 } };
        public int BpPoints, BpEarned; public bool BpPremium;
        public int VipLevel; public string VipExpire = "";
        public int ResetsTotal, ResetsToday;
        public bool InGame;
        public string GameChar = "";           // character in game (engine_hook.php char=, else the first one)
        public List<Character> Characters = new List<Character>();
        public List<Dictionary<string, object>> Purchases = new List<Dictionary<string, object>>();
        public List<string> Log = new List<string>();
        // Player-side claims kept by PlayerApi.cs
        public HashSet<int> BpClaims = new HashSet<int>();                       // battle-pass reward ids claimed
        public HashSet<string> CalendarClaims = new HashSet<string>();           // "yyyy-MM-dd" days claimed
        public Dictionary<string, string> FreeClaims = new Dictionary<string, string>();   // free pack id -> period key claimed
        public HashSet<string> Devices = new HashSet<string>();                 // X-Device values that signed in or created it

        public static string IdFor(string name) { return "u" + Server.Sha256("acct|" + name.ToLowerInvariant()).Substring(0, 16); }
        public Character Char(string name) { return Characters.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>Adds delta to a currency and writes it to the account's log.</summary>
        public void Credit(string cur, long delta, string reason)
        {
            long before; Credits.TryGetValue(cur, out before);
            Credits[cur] = before + delta;
            Log.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + cur + " " + (delta >= 0 ? "+" : "") + delta + " (" + before + " -> " + (before + delta) + ") " + reason);
        }
    }

    /// <summary>All in-memory state; lock (Data) while reading or writing.</summary>
    public sealed class World
    {
        public List<Account> Accounts = new List<Account>();
        public Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        public Dictionary<string, object> Extra = new Dictionary<string, object>();
        /// <summary>seed.json as read; sections not turned into accounts stay here (player data is read by PlayerApi.cs).</summary>
        public Dictionary<string, object> Seed = new Dictionary<string, object>();
        // Core-owned player data, each row a JSON object in the shape its page sends (see PlayerApi.cs).
        public List<Dictionary<string, object>> Packages = new List<Dictionary<string, object>>();     // Package rows as packages.php sends them (stored without boughtToday/resetIn)
        public Dictionary<string, object> FxRates = new Dictionary<string, object>();                // CODE -> rate per 1 USD
        public List<Dictionary<string, object>> BpSeasons = new List<Dictionary<string, object>>();    // {id,name,start,end,maxPoints,active,premiumPrice}
        public List<Dictionary<string, object>> BpRewards = new List<Dictionary<string, object>>();    // admin shape: {id,season,row "Free"|"Premium",need,name,kind,amount,itemType,itemIndex,itemLevel,...,enabled,img,img2}
        public List<Dictionary<string, object>> CalendarRules = new List<Dictionary<string, object>>(); // {weekday?:0-6 (Sunday 0), day?:1-31, special, note, doubleVip, rewards:[R+tier]}
        public Dictionary<string, Dictionary<string, object>> CalendarDays = new Dictionary<string, Dictionary<string, object>>(); // "yyyy-MM-dd" -> {special,note,doubleVip,rewards:[R+tier]} (admin edits; wins over rules)
        public List<Dictionary<string, object>> RedeemCodes = new List<Dictionary<string, object>>();  // {codeId,code,enabled,maxUses,uses,expire,note,listed,rewards:[R]}
        public List<Dictionary<string, object>> RedeemClaims = new List<Dictionary<string, object>>(); // {codeId,account,char,platform,at}
        public Dictionary<string, object> Latest = new Dictionary<string, object>();                 // launcher_latest.php fields
        public Dictionary<string, object> StartHelp = new Dictionary<string, object>();              // start_help.json catalog
        public List<string> Guides = new List<string>();                                             // guide ids the help/ page lists
        public Dictionary<string, byte[]> Images = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase); // "packimg/<file>": uploads; other names get a placeholder PNG
        public List<string> Crashes = new List<string>();                                            // client_crash.php bodies

        public Account Find(string name)
        {
            return string.IsNullOrEmpty(name) ? null : Accounts.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static World Load(string file)
        {
            World w = new World();
            if (!File.Exists(file)) return w;
            w.Seed = Answer.Ser().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            foreach (var a in J.A(w.Seed, "accounts"))
            {
                Account acc = new Account
                {
                    Name = J.S(a, "name"), Password = J.S(a, "password"), Email = J.S(a, "email"),
                    IsAdmin = J.B(a, "isAdmin"), AdminLocked = J.B(a, "adminLocked"), Banned = J.B(a, "banned"), AdminCode = J.S(a, "adminCode"),
                    BpPoints = J.I(a, "bpPoints"), BpEarned = J.I(a, "bpEarned"), BpPremium = J.B(a, "bpPremium"),
                    VipLevel = J.I(a, "vipLevel"), VipExpire = J.S(a, "vipExpire"), ResetsTotal = J.I(a, "resetsTotal"), ResetsToday = J.I(a, "resetsToday"),
                };
                acc.Id = J.S(a, "id") != "" ? J.S(a, "id") : Account.IdFor(acc.Name);
                Dictionary<string, object> cr = J.D(a, "credits");
                if (cr != null) foreach (var kv in cr) acc.Credits[kv.Key] = J.L(cr, kv.Key);
                foreach (var c in J.A(a, "characters"))
                    acc.Characters.Add(new Character
                    {
                        Name = J.S(c, "name"), Class = J.I(c, "class"), Level = J.I(c, "level"), MasterLevel = J.I(c, "masterLevel"),
                        Resets = J.I(c, "resets"), GrandResets = J.I(c, "grandResets"), Points = J.I(c, "points"), PkLevel = J.I(c, "pkLevel"),
                        Mail = J.I(c, "mail"), Map = J.I(c, "map"), Zen = J.L(c, "zen"), Banned = J.B(c, "banned"),
                    });
                acc.Purchases = J.A(a, "purchases");
                w.Accounts.Add(acc);
            }
            w.Packages = J.A(w.Seed, "packages");
            w.FxRates = J.D(w.Seed, "fx") ?? w.FxRates;
            w.BpSeasons = J.A(w.Seed, "bpSeasons");
            w.BpRewards = J.A(w.Seed, "bpRewards");
            w.CalendarRules = J.A(w.Seed, "calendar");
            w.RedeemCodes = J.A(w.Seed, "redeem");
            w.Latest = J.D(w.Seed, "launcherLatest") ?? w.Latest;
            w.StartHelp = J.D(w.Seed, "startHelp") ?? w.StartHelp;
            foreach (object g in (J.V(w.Seed, "guides") as System.Collections.IEnumerable) ?? new object[0]) w.Guides.Add(Convert.ToString(g, CultureInfo.InvariantCulture));
            return w;
        }
    }
}
