// Stand-in for the game site's launcher API: the player pages (api.md §1-§6, §10) and the portal
// pages (start_help.json, guard_diag.php, client_crash.php), all under api/launcher/, plus the
// site's Google page (auth/google) and the billing stand-in (checkout). Every answer is computed
// from the in-memory World (Core.cs); nothing is paid for real: checkout always answers unpaid.
//
// account_code.php actions (the client leaves them to the caller): "send" mails a 7-character code
// (written to the log as "MAIL to <email>: code <code>"), "verify" checks it and then creates the
// account (kind 1) or sets the new password (kind 2). result: 0 ok, 1 name taken, 2 bad fields,
// 4 email has an account, 6 wait a minute, 8 device account limit (accounts created on it), 9 wrong code (tries left),
// 10 expired or no code, 11 too many wrong tries, 12 disposable email.
//
// engine_hook.php?account=<name>&running=1|0[&char=<name>] is stub-only (no such page on the
// site): the stand-in game (stubs/Engine) calls it so that game_status.php, state.online and
// online.php see the account in game.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace LauncherServer
{
    public sealed partial class Server
    {
        sealed class PendingCode { public int Kind, Tries; public string Account, Email, Password, Code, Device; public DateTime Sent, Expires; }
        readonly Dictionary<string, PendingCode> codes = new Dictionary<string, PendingCode>();   // "kind|account" -> code sent
        readonly Dictionary<string, string> googlePicks = new Dictionary<string, string>();       // sha256(secret) -> account picked on the Google page
        string googleWaiting = "";   // the last sign-in still polling: auth/google without l picks for it (where the launcher cannot open a browser)
        readonly Dictionary<string, int> madeOn = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);   // X-Device -> accounts created from it
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly string[] Disposable = { "mailinator.com", "tempmail.com", "10minutemail.com", "guerrillamail.com", "yopmail.com" };
        static readonly Dictionary<string, string> Typos = new Dictionary<string, string> { { "gmial.com", "gmail.com" }, { "gmai.com", "gmail.com" }, { "gmail.co", "gmail.com" }, { "hotmial.com", "hotmail.com" }, { "yaho.com", "yahoo.com" } };

        int Rule(string key, int def) { var r = J.D(Data.Seed, "rules"); return r != null && r.ContainsKey(key) ? J.I(r, key) : def; }
        static string Today { get { return DateTime.Now.ToString("yyyy-MM-dd", Inv); } }

        void RegisterPlayer()
        {
            foreach (var s in Data.BpSeasons)   // a season without dates runs from the first of this month
            {
                DateTime start = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                if (J.S(s, "start") == "") s["start"] = start.ToString("yyyy-MM-dd", Inv);
                if (J.S(s, "end") == "") s["end"] = start.AddDays(J.I(s, "lengthDays") > 0 ? J.I(s, "lengthDays") : 60).ToString("yyyy-MM-dd", Inv);
            }
            string api = "api/launcher/";
            P(api + "login.php", Login);
            P(api + "state.php", r => { var e = NeedAcc(r); if (e != null) return e; bool sh = r.Bool("short"); var a = Answer.Ok(J.O("state", StateOf(r.Acc, sh))); a.ETag = "state|" + r.Acc.Name + "|" + sh; return a; });
            P(api + "logout.php", Logout);
            P(api + "online.php", Online);
            P(api + "game_status.php", GameStatus);
            P(api + "launcher_latest.php", r => Answer.Ok(Data.Latest));
            Route("auth/google", GooglePage);
            P(api + "google_poll.php", GooglePoll);
            P(api + "account_code.php", AccountCode);
            P(api + "email_check.php", r => { string sug; string bad = EmailProblem(r.Get("email"), out sug); return Answer.Ok(J.O("result", bad != null ? "bad" : r.Int("kind") == 1 && EmailUsed(r.Get("email")) ? "used" : "ok", "suggest", sug)); });
            P(api + "account_status.php", r => { PendingCode c = PendingFor(r.Int("kind"), r.Get("account")); return Answer.Ok(J.O("result", c != null ? 1 : 0)); });
            P(api + "admin_unlock.php", AdminUnlock);
            P(api + "reset.php", Reset);
            P(api + "battlepass.php", BattlePass);
            P(api + "bpclaim.php", BpClaim);
            P(api + "buypremium.php", BuyPremium);
            P(api + "calendar_get.php", CalendarGet);
            P(api + "calendar_claim.php", CalendarClaim);
            P(api + "mypurchases.php", r => { var e = NeedAcc(r); if (e != null) return e;
                return Answer.Ok(J.O("purchases", r.Acc.Purchases.Select(p => { var q = J.Copy(p); q["amount"] = Money(J.V(p, "amount")); return q; }).ToList())); });
            P(api + "packages.php", Packages);
            P(api + "fx.php", r => Answer.Ok(J.O("rates", Data.FxRates)));
            P(api + "buypack.php", BuyPack);
            P(api + "donate.php", r => { var e = NeedAcc(r); if (e != null) return e; if (r.Int("amount") <= 0) return Answer.Fail("bad_amount", "Enter an amount");
                Say("CHECKOUT created: donate " + r.Int("amount") + " USD by " + r.Acc.Name);
                return Answer.Ok(J.O("url", Root + "checkout?kind=donate&amount=" + r.Int("amount") + "&account=" + Uri.EscapeDataString(r.Acc.Name))); });
            Route("checkout", r => { Say("CHECKOUT hit " + string.Join("&", r.Query.AllKeys.Select(k => k + "=" + r.Query[k])) + ": billing stand-in, not paid, nothing credited");
                return Answer.Html("<html><head><title>Payment</title></head><body style='font-family:sans-serif;background:#15171e;color:#ddd;padding:40px'><h2>Payment not completed</h2>"
                    + "<p>This is the local stand-in of the payment page. No payment was taken and nothing was credited.</p><p>You can close this window.</p></body></html>"); });
            P(api + "claimpack.php", ClaimPack);
            P(api + "redeem_do.php", RedeemDo);
            P(api + "redeem_list.php", RedeemList);
            Route("help/", r => { lock (Data) return Answer.Html("<html><head><title>Guides</title></head><body style='font-family:sans-serif;background:#12151b;color:#ddd;padding:40px'><h2>Guides</h2><ul>"
                + string.Concat(Data.Guides.Select(g => "<li>" + WebUtility.HtmlEncode(g) + "</li>")) + "</ul><p>Language: " + WebUtility.HtmlEncode(r.Get("lang")) + "</p></body></html>"); });
            RoutePrefix(api + "packimg/", r => Image(r.Path.Substring(api.Length)));
            RoutePrefix(api + "bpimg/", r => Image(r.Path.Substring(api.Length)));
            // portal
            Route(api + "start_help.json", r => { lock (Data) return Answer.Json(Data.StartHelp); });
            P(api + "guard_diag.php", r => { Say("GUARD code=" + r.Get("code") + " msg=" + r.Get("msg") + " detail=" + r.Get("detail") + " pc=" + r.Get("pc") + " win=" + r.Get("win") + " ver=" + r.Get("ver")); return Answer.Ok(); });
            Route(api + "client_crash.php", r => { string t = Encoding.UTF8.GetString(r.Body ?? new byte[0]); lock (Data) Data.Crashes.Add(t);
                Say("CRASH " + t.Split('\n')[0] + " (" + t.Length + " chars)"); return Answer.Text("ok"); });
            P(api + "engine_hook.php", r => { Account a = Data.Find(r.Get("account")); if (a == null) return Answer.Fail("not_found", "No such account");
                a.InGame = r.Bool("running"); a.GameChar = r.Get("char") != "" ? r.Get("char") : a.Characters.Select(c => c.Name).FirstOrDefault() ?? "";
                Say("GAME " + a.Name + (a.InGame ? " entered the game as " + a.GameChar : " left the game")); return Answer.Ok(); });
        }

        /// <summary>Routes a player page that reads or writes state: the handler runs under lock (Data).</summary>
        void P(string path, Func<Req, Answer> h) { Route(path, r => { lock (Data) return h(r); }); }

        // ------------------------------------------------------------------ session

        /// <summary>The state object as AccountState.From reads it; short leaves the characters out.</summary>
        public Dictionary<string, object> StateOf(Account a, bool shortForm = false)
        {
            Func<string, long> c = k => { long v; return a.Credits.TryGetValue(k, out v) ? v : 0; };
            var season = Season();
            return J.O("account", a.Name, "seasonId", season == null ? 0 : J.I(season, "id"),
                "credits", J.O("wcoinC", c("WC"), "wcoinP", c("WP"), "goblin", c("WG"), "ruud", c("RD"), "coinAtm", c("AT")),
                "battlePass", J.O("points", a.BpPoints, "earned", a.BpEarned, "premium", a.BpPremium),
                "resets", J.O("total", a.ResetsTotal, "today", a.ResetsToday),
                "vip", J.O("level", a.VipLevel, "expire", a.VipExpire ?? ""),
                "mailWaiting", a.Characters.Sum(x => x.Mail), "online", a.InGame, "isAdmin", a.IsAdmin, "adminLocked", a.IsAdmin && a.AdminLocked,
                "characters", shortForm ? new List<object>() : a.Characters.Select(x => (object)J.O("name", x.Name, "level", x.Level, "masterLevel", x.MasterLevel,
                    "class", x.Class, "resets", x.Resets, "grandResets", x.GrandResets, "points", x.Points, "map", x.Map, "pkLevel", x.PkLevel, "mail", x.Mail, "zen", x.Zen)).ToList());
        }

        string NewSession(Account a, Req r)
        {
            string token = NewToken();
            string ua = (r.Header("User-Agent") ?? "").ToLowerInvariant();
            Data.Sessions[token] = new Session { Token = token, Account = a.Name, Device = r.Device, At = DateTime.Now,
                Platform = ua.Contains("android") ? "android" : ua.Contains("iphone") || ua.Contains("ios") ? "ios" : "pc" };
            if (r.Device != "") a.Devices.Add(r.Device);
            if (a.IsAdmin && a.AdminCode != "") a.AdminLocked = true;   // staff tools need the admin code again after each sign-in
            return token;
        }

        Answer Login(Req r)
        {
            string user = r.Get("username").Trim(), pass = r.Get("password");
            if (user == "" || pass == "") return Answer.Fail("empty", "Enter your account name and password");
            Account a = Data.Find(user);
            if (a == null || a.Password != pass) return Answer.Fail("bad_login", "Wrong account name or password");
            if (a.Banned) return Answer.Fail("banned", "This account is blocked");
            string token = NewSession(a, r);
            Say("LOGIN " + a.Name + " device " + Short(r.Device));
            return Answer.Ok(J.O("token", token, "account", a.Name, "state", StateOf(a)));
        }

        Answer Logout(Req r)
        {
            // The launcher sends "token=<raw>" without escaping and without the auth headers.
            string body = Encoding.UTF8.GetString(r.Body ?? new byte[0]);
            string token = body.StartsWith("token=") ? body.Substring(6).Trim() : r.Get("token");
            Session s;
            if (Data.Sessions.TryGetValue(token, out s)) { Data.Sessions.Remove(token); Say("LOGOUT " + s.Account); }
            return Answer.Ok();
        }

        Answer Online(Req r)
        {
            // Accounts with a session active in the last 5 minutes, plus accounts in game, each counted once.
            DateTime since = DateTime.Now.AddMinutes(-5);
            var plat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Session s in Data.Sessions.Values.Where(x => x.At >= since).OrderBy(x => x.At)) plat[s.Account] = s.Platform;
            foreach (Account a in Data.Accounts.Where(x => x.InGame)) if (!plat.ContainsKey(a.Name)) plat[a.Name] = "pc";
            var ans = Answer.Ok(J.O("online", plat.Count, "pc", plat.Values.Count(p => p == "pc"), "android", plat.Values.Count(p => p == "android"), "ios", plat.Values.Count(p => p == "ios")));
            ans.ETag = "online";
            return ans;
        }

        Answer GameStatus(Req r)
        {
            var e = NeedAcc(r); if (e != null) return e;
            Account a = r.Acc;
            Character c = a.Char(a.GameChar) ?? a.Characters.FirstOrDefault();
            if (!a.InGame || c == null) return Answer.Ok(J.O("online", false));
            string server = Data.Seed.ContainsKey("rules") ? J.S(J.D(Data.Seed, "rules"), "gameServer") : "";
            return Answer.Ok(J.O("online", true, "server", server, "char", c.Name, "level", c.Level, "reset", c.Resets, "mreset", c.GrandResets, "class", c.Class));
        }

        Answer GooglePage(Req r)
        {
            string l = r.Get("l").ToLowerInvariant(), pick = r.Get("pick");
            if (l == "") l = googleWaiting;
            if (!Regex.IsMatch(l, "^[0-9a-f]{64}$")) return Answer.Html("<html><body><h2>Google sign-in</h2><p>This link is not valid.</p></body></html>");
            lock (Data)
            {
                Account a = Data.Find(pick);
                if (a != null)
                {
                    googlePicks[l] = a.Name;
                    Say("GOOGLE picked " + a.Name + " for " + l.Substring(0, 12) + "...");
                    return Answer.Html("<html><body style='font-family:sans-serif;padding:40px'><h2>Signed in as " + WebUtility.HtmlEncode(a.Name) + "</h2><p>Return to the launcher; it signs you in within a few seconds.</p></body></html>");
                }
                var sb = new StringBuilder("<html><head><title>Sign in with Google</title></head><body style='font-family:sans-serif;padding:40px'><h2>Sign in with Google (local stand-in)</h2><p>Choose an account:</p><ul>");
                foreach (Account x in Data.Accounts)
                    sb.Append("<li><a href='google?lang=").Append(Uri.EscapeDataString(r.Get("lang"))).Append("&l=").Append(l).Append("&pick=").Append(Uri.EscapeDataString(x.Name)).Append("'>")
                      .Append(WebUtility.HtmlEncode(x.Name)).Append(" (").Append(WebUtility.HtmlEncode(x.Email)).Append(")</a></li>");
                return Answer.Html(sb.Append("</ul></body></html>").ToString());
            }
        }

        Answer GooglePoll(Req r)
        {
            string l = Sha256(r.Get("secret").ToLowerInvariant()), name;
            if (!googlePicks.TryGetValue(l, out name))
            {
                if (googleWaiting != l) Say("GOOGLE waiting: open " + Root + "auth/google to pick an account");
                googleWaiting = l;
                return Answer.Json(J.O("ok", false, "pending", true, "error", "pending", "message", "Waiting for the browser"));
            }
            googlePicks.Remove(l);
            Account a = Data.Find(name);
            if (a == null) return Answer.Fail("denied", "The account is gone");
            if (a.Banned) return Answer.Fail("blocked", "This account is blocked");
            string token = NewSession(a, r);
            Say("LOGIN " + a.Name + " (Google) device " + Short(r.Device));
            return Answer.Ok(J.O("token", token, "account", a.Name, "gamePass", NewToken().Substring(0, 32), "state", StateOf(a)));
        }

        Answer AdminUnlock(Req r)
        {
            var e = NeedAcc(r); if (e != null) return e;
            if (!r.Acc.IsAdmin || string.IsNullOrEmpty(r.Acc.AdminCode)) return Answer.Fail("not_set", "No admin code is set for this account");
            if (r.Get("code").Trim() != r.Acc.AdminCode) return Answer.Fail("wrong", "Wrong admin code");
            r.Acc.AdminLocked = false;
            Say("ADMIN unlocked " + r.Acc.Name);
            return Answer.Ok();
        }

        // ------------------------------------------------------------ account codes

        static string Short(string s) { return string.IsNullOrEmpty(s) ? "-" : s.Substring(0, Math.Min(12, s.Length)); }
        bool EmailUsed(string email) { return Data.Accounts.Any(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase)); }

        /// <summary>null when the address is usable, else "bad" or "disposable"; suggest gets a typo fix ("" if none).</summary>
        static string EmailProblem(string email, out string suggest)
        {
            email = (email ?? "").Trim().ToLowerInvariant(); suggest = "";
            if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[a-z]{2,}$")) return "bad";
            string dom = email.Substring(email.IndexOf('@') + 1), fix;
            if (Typos.TryGetValue(dom, out fix)) suggest = email.Substring(0, email.IndexOf('@') + 1) + fix;
            return Disposable.Contains(dom) ? "disposable" : null;
        }

        PendingCode PendingFor(int kind, string account)
        {
            foreach (var c in codes.Values.ToList())
                if (c.Expires < DateTime.Now) codes.Remove(c.Kind + "|" + c.Account.ToLowerInvariant());
            return codes.Values.FirstOrDefault(c => (kind == 0 || c.Kind == kind) && string.Equals(c.Account, account.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        List<Account> DeviceAccounts(Req r)
        {
            string hw = r.Get("hwid");
            return Data.Accounts.Where(a => a.Devices.Contains(r.Device) || a.Devices.Any(d => d.Length >= 40 && hw == "L-" + d.Substring(0, 40))).ToList();
        }

        Answer AccountCode(Req r)
        {
            string action = r.Get("action"), name = r.Get("account").Trim(), email = r.Get("email").Trim(), pass = r.Get("password");
            int kind = r.Int("kind"), minutes = Rule("codeMinutes", 15);
            Func<int, int, Dictionary<string, object>> res = (result, tries) => J.O("result", result, "tries", tries, "minutes", minutes,
                "accounts", DeviceAccounts(r).Select(a => (object)J.O("a", a.Name, "m", Mask(a.Email))).ToList(), "suggest", "");
            if (kind != 1 && kind != 2) return Answer.Fail("bad_kind", "kind must be 1 (register) or 2 (password reset)");
            bool nameOk = Regex.IsMatch(name, "^[A-Za-z0-9]{4,10}$"), passOk = Regex.IsMatch(pass, "^[A-Za-z0-9]{4,20}$");
            string key = kind + "|" + name.ToLowerInvariant();
            if (action == "send")
            {
                string sug = "", bad = kind == 1 || email != "" ? EmailProblem(email, out sug) : null;
                Account a = Data.Find(name);
                if (kind == 1)
                {
                    if (!nameOk || (pass != "" && !passOk) || bad == "bad") return Answer.Ok(res(2, 0));   // the password may come with "verify" only
                    if (a != null) return Answer.Ok(res(1, 0));
                    if (bad == "disposable") return Answer.Ok(res(12, 0));
                    if (EmailUsed(email)) return Answer.Ok(res(4, 0));
                    int made; madeOn.TryGetValue(r.Device, out made);
                    if (made >= Rule("deviceAccounts", 3)) return Answer.Ok(res(8, 0));                  // accounts created on this device
                }
                else
                {
                    // "Restore" in the launcher's list of this device's accounts sends the masked address it was given.
                    bool masked = email != "" && email == Mask(a == null ? "" : a.Email) && DeviceAccounts(r).Contains(a);
                    if (a == null || (email != "" && !masked && !string.Equals(email, a.Email, StringComparison.OrdinalIgnoreCase))) return Answer.Ok(res(2, 0));
                    email = a.Email;
                }
                PendingCode old = PendingFor(kind, name);
                if (old != null && (DateTime.Now - old.Sent).TotalSeconds < 60) return Answer.Ok(res(6, 0));
                const string abc = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
                byte[] rnd = new byte[7]; new Random().NextBytes(rnd);
                var pc = new PendingCode { Kind = kind, Account = kind == 2 ? Data.Find(name).Name : name, Email = email, Password = pass, Device = r.Device,
                    Code = new string(rnd.Select(b => abc[b % abc.Length]).ToArray()), Sent = DateTime.Now, Expires = DateTime.Now.AddMinutes(minutes) };
                codes[key] = pc;
                Say("MAIL to " + email + ": code " + pc.Code + " (" + (kind == 1 ? "new account " : "password reset for ") + pc.Account + ")");
                var ok = res(0, 3); ok["suggest"] = sug;
                return Answer.Ok(ok);
            }
            if (action == "verify")
            {
                PendingCode pc;
                if (!codes.TryGetValue(key, out pc)) return Answer.Ok(res(10, 0));
                if (pc.Expires < DateTime.Now) { codes.Remove(key); return Answer.Ok(res(10, 0)); }
                if (!string.Equals(r.Get("code").Trim(), pc.Code, StringComparison.OrdinalIgnoreCase))
                {
                    pc.Tries++;
                    if (pc.Tries >= 3) { codes.Remove(key); return Answer.Ok(res(11, 0)); }
                    return Answer.Ok(res(9, 3 - pc.Tries));
                }
                string newPass = pass != "" ? pass : pc.Password;
                if (!Regex.IsMatch(newPass ?? "", "^[A-Za-z0-9]{4,20}$")) return Answer.Ok(res(2, 3 - pc.Tries));
                codes.Remove(key);
                if (kind == 1)
                {
                    if (Data.Find(pc.Account) != null) return Answer.Ok(res(1, 0));
                    var a = new Account { Name = pc.Account, Id = Account.IdFor(pc.Account), Password = newPass, Email = pc.Email };
                    if (r.Device != "") { a.Devices.Add(r.Device); int made; madeOn.TryGetValue(r.Device, out made); madeOn[r.Device] = made + 1; }
                    Data.Accounts.Add(a);
                    Say("ACCOUNT created " + a.Name + " <" + a.Email + ">");
                }
                else
                {
                    Account a = Data.Find(pc.Account);
                    a.Password = newPass;
                    foreach (var t in Data.Sessions.Where(s => s.Value.Account == a.Name).Select(s => s.Key).ToList()) Data.Sessions.Remove(t);
                    a.Log.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv) + " password changed by e-mail code");
                    Say("ACCOUNT password changed " + a.Name);
                }
                return Answer.Ok(res(0, 0));
            }
            return Answer.Fail("bad_action", "action must be send or verify");
        }

        static string Mask(string email)
        {
            int at = (email ?? "").IndexOf('@');
            return at < 1 ? "" : email.Substring(0, Math.Min(2, at)) + "***" + email.Substring(at);
        }

        // --------------------------------------------------------------- characters

        Answer Reset(Req r)
        {
            var e = NeedAcc(r); if (e != null) return e;
            Account a = r.Acc;
            Character c = a.Char(r.Get("character"));
            if (c == null) return Answer.Fail("no_char", "No such character");
            if (a.InGame) return Answer.Fail("online", "Leave the game before a reset");
            int need = Rule("resetLevel", 400), give = Rule("resetPoints", 500);
            if (c.Level < need) return Answer.Fail("low_level", c.Name + " needs level " + need + " for a reset (now " + c.Level + ")");
            c.Resets++; c.Level = 1; c.Points += give;
            a.ResetsTotal++; a.ResetsToday++;
            Say("RESET " + a.Name + "/" + c.Name + " -> reset " + c.Resets);
            return Answer.Ok(J.O("state", StateOf(a), "resetNumber", c.Resets, "pointsGiven", give));
        }

        // ------------------------------------------------------------ rewards

        /// <summary>Credits reward rows (kind wcoinc/wcoinp/goblin add qty or amount; item goes to the character's mail; vip raises the level).</summary>
        Dictionary<string, object> Grant(Account a, string charName, IEnumerable<Dictionary<string, object>> rewards, string reason, int mult = 1)
        {
            Character ch = a.Char(charName) ?? a.Characters.FirstOrDefault();
            int wc = 0, wp = 0, wg = 0, letters = 0; string vip = "";
            foreach (var rw in rewards)
            {
                int n = (J.V(rw, "qty") != null ? J.I(rw, "qty") : J.I(rw, "amount")) * mult;
                switch (J.S(rw, "kind").ToLowerInvariant())
                {
                    case "wcoinc": wc += n; break;
                    case "wcoinp": wp += n; break;
                    case "goblin": wg += n; break;
                    case "vip": a.VipLevel = Math.Max(a.VipLevel, Math.Max(1, J.I(rw, "level"))); vip = "VIP " + a.VipLevel; break;
                    default: letters++; if (ch != null) ch.Mail++; break;
                }
            }
            if (wc != 0) a.Credit("WC", wc, reason);
            if (wp != 0) a.Credit("WP", wp, reason);
            if (wg != 0) a.Credit("WG", wg, reason);
            if (letters > 0) a.Log.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv) + " " + letters + " item letter(s) to " + (ch == null ? "-" : ch.Name) + " " + reason);
            return J.O("wc", wc, "wp", wp, "wg", wg, "letters", letters, "vip", vip, "char", ch == null ? "" : ch.Name);
        }

        string ImgUrl(string folder, string file) { return string.IsNullOrEmpty(file) || file.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? file ?? "" : BaseUrl + folder + file; }

        /// <summary>A reward row for the player: images made absolute, a one-line tip, qty multiplied.</summary>
        Dictionary<string, object> ShowReward(Dictionary<string, object> rw, string folder, int mult = 1)
        {
            var o = J.Copy(rw);
            o.Remove("tier");
            o["img"] = ImgUrl(folder, J.S(rw, "img")); o["img2"] = ImgUrl(folder, J.S(rw, "img2"));
            if (o.ContainsKey("qty")) o["qty"] = J.I(rw, "qty") * mult;
            string label = J.S(rw, "label") != "" ? J.S(rw, "label") : J.S(rw, "name");
            o["tip"] = new List<object> { J.O("t", label, "c", 3, "b", true) };
            return o;
        }

        Answer Image(string name)
        {
            byte[] b;
            lock (Data) if (Data.Images.TryGetValue(name, out b)) return Answer.Bytes(b, name.EndsWith(".jpg") ? "image/jpeg" : "image/png");
            // Placeholder: a 64px tile coloured from the name.
            int h = Sha256(name)[0] * 7;
            using (var bmp = new Bitmap(64, 64))
            using (var g = Graphics.FromImage(bmp))
            using (var ms = new MemoryStream())
            {
                g.Clear(Color.FromArgb(40 + h % 120, 60 + (h * 3) % 120, 90 + (h * 5) % 120));
                g.DrawRectangle(Pens.Gold, 4, 4, 55, 55);
                bmp.Save(ms, ImageFormat.Png);
                return Answer.Bytes(ms.ToArray(), "image/png");
            }
        }

        // ------------------------------------------------------------- battle pass

        Dictionary<string, object> Season() { return Data.BpSeasons.FirstOrDefault(s => J.B(s, "active")) ?? Data.BpSeasons.FirstOrDefault(); }

        Answer BattlePass(Req r)
        {
            var e = NeedAcc(r); if (e != null) return e;
            Account a = r.Acc;
            var s = Season();
            if (s == null) return Answer.Ok(J.O("noSeason", true, "isAdmin", a.IsAdmin, "points", a.BpPoints, "earned", a.BpEarned, "premium", a.BpPremium, "rewards", new List<object>()));
            DateTime end;
            int days = DateTime.TryParse(J.S(s, "end"), Inv, DateTimeStyles.None, out end) ? Math.Max(0, (int)Math.Ceiling((end - DateTime.Now).TotalDays)) : -1;
            var rewards = Data.BpRewards.Where(x => J.I(x, "season") == J.I(s, "id") && (!x.ContainsKey("enabled") || J.B(x, "enabled"))).OrderBy(x => J.I(x, "need")).Select(x =>
            {
                bool prem = J.S(x, "row").Equals("premium", StringComparison.OrdinalIgnoreCase), claimed = a.BpClaims.Contains(J.I(x, "id"));
                bool can = !claimed && a.BpPoints >= J.I(x, "need") && (!prem || a.BpPremium);
                string k = J.S(x, "kind").ToLowerInvariant();   // the launcher's own bpimg file names (ShopReward.ImageName)
                string img = k == "wcoinc" ? "coin-wc.png" : k == "wcoinp" ? "coin-wp.png" : k == "goblin" ? "coin-gp.png" : J.I(x, "itemType") + "-" + J.I(x, "itemIndex") + ".jpg";
                return (object)J.O("id", J.I(x, "id"), "need", J.I(x, "need"), "amount", J.I(x, "amount"), "itemType", J.I(x, "itemType"), "itemIndex", J.I(x, "itemIndex"),
                    "itemLevel", J.I(x, "itemLevel"), "row", prem ? "premium" : "free", "name", J.S(x, "name"), "kind", J.S(x, "kind"), "image", img, "itemName", J.S(x, "name"),
                    "img", ImgUrl("bpimg/", J.S(x, "img")), "img2", ImgUrl("bpimg/", J.S(x, "img2")), "claimed", claimed, "canClaim", can,
                    "lock", claimed || can ? "" : prem && !a.BpPremium ? "premium" : "points", "bind", J.I(x, "bind"),
                    "tip", new List<object> { J.O("t", J.S(x, "name"), "c", 3, "b", true), J.O("t", "Needs " + J.I(x, "need") + " points", "c", 0, "b", false) });
            }).ToList();
            return Answer.Ok(J.O("seasonId", J.I(s, "id"), "points", a.BpPoints, "earned", a.BpEarned, "maxPoints", J.I(s, "maxPoints"), "premium", a.BpPremium, "noSeason", false,
                "isAdmin", a.IsAdmin, "seasonName", J.S(s, "name"), "startAt", J.S(s, "start"), "endAt", J.S(s, "end"), "daysLeft", days,
                "premiumPrice", J.I(s, "premiumPrice"), "rewards", rewards, "characters", a.Characters.Select(c => c.Name).ToList()));
        }

        Answer BpClaim(Req r)
        {
            var e = NeedAcc(r); if (e != null) return e;
            Account a = r.Acc; var s = Season();
            var x = s == null ? null : Data.BpRewards.FirstOrDefault(w => J.I(w, "id") == r.Int("reward") && J.I(w, "season") == J.I(s, "id") && (!w.ContainsKey("enabled") || J.B(w, "enabled")));
            if (x == null) return Answer.Fail("not_found", "No such reward");
            if (a.BpClaims.Contains(J.I(x, "id"))) return Answer.Fail("already", "You already claimed this reward");
            if (a.BpPoints < J.I(x, "need")) return Answer.Fail("not_enough_points", "You need " + J.I(x, "need") + " points for this reward");
            if (J.S(x, "row").Equals("premium", StringComparison.OrdinalIgnoreCase) && !a.BpPremium) return Answer.Fail("premium_only", "This reward needs the premium pass");
            a.BpClaims.Add(J.I(x, "id"));
            Grant(a, r.Get("character"), new[] { x }, "battle pass reward " + J.I(x, "id"));
            return Answer.Ok();
        }

        Answer BuyPremium(Req r)
        {
            var e = NeedAcc(r); if (e != null) return e;
            Account a = r.Acc; var s = Season();
            if (s == null) return Answer.Fail("no_season", "No season is running");
            if (a.BpPremium) return Answer.Fail("already", "You already have the premium pass");
            int price = J.I(s, "premiumPrice");
            long wc; a.Credits.TryGetValue("WC", out wc);
            if (wc < price) return Answer.Fail("not_enough", "The premium pass costs " + price + " WCoinC");
            a.Credit("WC", -price, "battle pass premium");
            a.BpPremium = true;
            return Answer.Ok(J.O("state", StateOf(a)));
        }

        // ---------------------------------------------------------------- calendar

        /// <summary>A day's definition: the admin's saved day, else the first seed rule that matches (day of month, weekday, or any).</summary>
        public Dictionary<string, object> CalendarDay(DateTime d)
        {
            Dictionary<string, object> saved;
            if (Data.CalendarDays.TryGetValue(d.ToString("yyyy-MM-dd", Inv), out saved)) return saved;
            var rule = Data.CalendarRules.FirstOrDefault(x => x.ContainsKey("day") && J.I(x, "day") == d.Day)
                    ?? Data.CalendarRules.FirstOrDefault(x => x.ContainsKey("weekday") && J.I(x, "weekday") == (int)d.DayOfWeek)
                    ?? Data.CalendarRules.FirstOrDefault(x => !x.ContainsKey("day") && !x.ContainsKey("weekday"));
            return rule ?? J.O("special", false, "note", "", "doubleVip", 0, "rewards", new List<object>());
        }

        static int Tier(Account a) { return Math.Max(0, Math.Min(3, a.VipLevel)); }

        /// <summary>The rewards of the highest tier up to the account's that has any.</summary>
        static List<Dictionary<string, object>> TierRewards(Dictionary<string, object> day, Account a)
        {
            var all = J.A(day, "rewards");
            for (int t = Tier(a); t >= 0; t--) { var l = all.Where(x => J.I(x, "tier") == t).ToList(); if (l.Count > 0) return l; }
            return new List<Dictionary<string, object>>();
        }

        static bool Doubled(Dictionary<string, object> day, Account a) { return J.I(day, "doubleVip") > 0 && a.VipLevel >= J.I(day, "doubleVip"); }

        Answer CalendarGet(Req r)
        {
            var e = NeedAcc(r); if (e != null) return e;
            Account a = r.Acc;
            int y = r.Int("year") > 0 ? r.Int("year") : DateTime.Now.Year, m = r.Int("month") >= 1 && r.Int("month") <= 12 ? r.Int("month") : DateTime.Now.Month;
            var days = new List<object>();
            for (int d = 1; d <= DateTime.DaysInMonth(y, m); d++)
            {
                DateTime dt = new DateTime(y, m, d); string date = dt.ToString("yyyy-MM-dd", Inv);
                var def = CalendarDay(dt); var rw = TierRewards(def, a); bool dbl = Doubled(def, a);
                days.Add(J.O("date", date, "hasReward", rw.Count > 0, "special", J.B(def, "special"), "claimed", a.CalendarClaims.Contains(date),
                    "count", Data.Accounts.Count(x => x.CalendarClaims.Contains(date)), "doubleVip", J.I(def, "doubleVip"), "doubled", dbl,
                    "rewards", rw.Select(x => (object)ShowReward(x, "packimg/", dbl ? 2 : 1)).ToList()));
            }
            var today = CalendarDay(DateTime.Today); var tr = TierRewards(today, a);
            bool claimed = a.CalendarClaims.Contains(Today);
            return Answer.Ok(J.O("year", y, "month", m, "today", Today, "vipTier", Tier(a), "vipLevel", a.VipLevel, "isAdmin", a.IsAdmin,
                "todayClaimed", claimed, "todayClaimable", !claimed && tr.Count > 0, "days", days,
                "todayRewards", tr.Select(x => (object)ShowReward(x, "packimg/", Doubled(today, a) ? 2 : 1)).ToList()));
        }

        Answer CalendarClaim(Req r)
        {
            var e = NeedAcc(r); if (e != null) return e;
            Account a = r.Acc;
            var day = CalendarDay(DateTime.Today); var rw = TierRewards(day, a); bool dbl = Doubled(day, a);
            if (a.CalendarClaims.Contains(Today)) return Answer.Fail("already", "You already claimed today's reward");
            if (rw.Count == 0) return Answer.Fail("no_rewards", "There is no reward today");
            a.CalendarClaims.Add(Today);
            var got = Grant(a, r.Get("char"), rw, "daily calendar " + Today, dbl ? 2 : 1);
            foreach (var kv in J.O("claimed", true, "message", "Today's reward was claimed" + (dbl ? " (doubled)" : ""), "date", Today, "tier", Tier(a), "doubled", dbl, "doubleVip", J.I(day, "doubleVip"))) got[kv.Key] = kv.Value;
            return Answer.Ok(got);
        }

        // -------------------------------------------------------------------- shop

        static string Money(object v)
        {
            double d;
            return double.TryParse(Convert.ToString(v, Inv), NumberStyles.Float, Inv, out d) ? d.ToString("0.00", Inv) : "0.00";
        }

        static string PeriodKey(string period, DateTime t)
        {
            switch (period)
            {
                case "week": return t.AddDays(-(((int)t.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd", Inv);   // the week's Monday
                case "month": return t.ToString("yyyy-MM", Inv);
                case "forever": return "forever";
                default: return t.ToString("yyyy-MM-dd", Inv);
            }
        }

        static int PeriodLeft(string period, DateTime t)
        {
            DateTime end = period == "week" ? t.Date.AddDays(7 - ((int)t.DayOfWeek + 6) % 7) : period == "month" ? new DateTime(t.Year, t.Month, 1).AddMonths(1) : t.Date.AddDays(1);
            return period == "forever" ? 0 : (int)(end - t).TotalSeconds;
        }

        static bool IsFree(Dictionary<string, object> p) { return J.B(p, "free") || J.I(p, "price") == 0; }
        static string Period(Dictionary<string, object> p) { return J.S(p, "period") == "" ? "day" : J.S(p, "period"); }

        Answer Packages(Req r)
        {
            var e = NeedAcc(r); if (e != null) return e;
            Account a = r.Acc; DateTime now = DateTime.Now;
            var list = Data.Packages.Where(p => a.IsAdmin || !p.ContainsKey("enabled") || J.B(p, "enabled")).OrderBy(p => J.I(p, "sort")).Select(p =>
            {
                var o = J.Copy(p); string per = Period(p), got;
                o["free"] = IsFree(p); o["period"] = per; o["resetIn"] = PeriodLeft(per, now);
                o["boughtToday"] = IsFree(p) ? (a.FreeClaims.TryGetValue(J.S(p, "id"), out got) && got == PeriodKey(per, now) ? 1 : 0) : 0;
                o["rewards"] = J.A(p, "rewards").Select(x => (object)ShowReward(x, "packimg/")).ToList();
                return (object)o;
            }).ToList();
            return Answer.Ok(J.O("isAdmin", a.IsAdmin, "resetIn", PeriodLeft("day", now), "currency", "USD", "vipTier", Tier(a), "packages", list));
        }

        Dictionary<string, object> Pack(int id) { return Data.Packages.FirstOrDefault(p => J.I(p, "id") == id && (!p.ContainsKey("enabled") || J.B(p, "enabled"))); }

        Answer BuyPack(Req r)
        {
            var e = NeedAcc(r); if (e != null) return e;
            var p = Pack(r.Int("pack"));
            if (p == null) return Answer.Fail("not_found", "No such pack");
            if (IsFree(p)) return Answer.Fail("free", "This pack is free: claim it instead");
            if (r.Acc.VipLevel < J.I(p, "minVip")) return Answer.Fail("vip", "This pack needs VIP " + J.I(p, "minVip"));
            Say("CHECKOUT created: pack " + J.I(p, "id") + " (" + J.S(p, "title") + ", " + J.I(p, "price") + " USD) by " + r.Acc.Name);
            return Answer.Ok(J.O("url", Root + "checkout?kind=pack&pack=" + J.I(p, "id") + "&account=" + Uri.EscapeDataString(r.Acc.Name) + "&char=" + Uri.EscapeDataString(r.Get("char"))));
        }

        Answer ClaimPack(Req r)
        {
            var e = NeedAcc(r); if (e != null) return e;
            Account a = r.Acc; var p = Pack(r.Int("pack"));
            if (p == null) return Answer.Fail("not_found", "No such pack");
            if (!IsFree(p)) return Answer.Fail("not_free", "This pack is not free");
            if (a.VipLevel < J.I(p, "minVip")) return Answer.Fail("vip", "This pack needs VIP " + J.I(p, "minVip"));
            string key = PeriodKey(Period(p), DateTime.Now), got;
            if (a.FreeClaims.TryGetValue(J.S(p, "id"), out got) && got == key) return Answer.Fail("already", "You already claimed this pack");
            a.FreeClaims[J.S(p, "id")] = key;
            var g = Grant(a, r.Get("char"), J.A(p, "rewards"), "free pack " + J.I(p, "id"));
            return Answer.Ok(J.O("message", J.S(p, "title") + " claimed" + (J.I(g, "letters") > 0 ? ": items sent to " + J.S(g, "char") + "'s mail" : "")));
        }

        // ------------------------------------------------------------ redeem codes

        static bool Expired(Dictionary<string, object> c)
        {
            DateTime t; return J.S(c, "expire") != "" && DateTime.TryParse(J.S(c, "expire"), Inv, DateTimeStyles.None, out t) && t.Date < DateTime.Today;
        }

        Answer RedeemDo(Req r)
        {
            var e = NeedAcc(r); if (e != null) return e;
            Account a = r.Acc; string code = r.Get("code").Trim();
            if (code == "") return Answer.Fail("empty", "Enter a code");
            var c = Data.RedeemCodes.FirstOrDefault(x => string.Equals(J.S(x, "code"), code, StringComparison.OrdinalIgnoreCase) && (!x.ContainsKey("enabled") || J.B(x, "enabled")));
            if (c == null) return Answer.Fail("not_found", "This code does not exist");
            if (Expired(c)) return Answer.Fail("expired", "This code has expired");
            if (Data.RedeemClaims.Any(x => J.I(x, "codeId") == J.I(c, "codeId") && J.S(x, "account") == a.Name)) return Answer.Fail("used", "You already used this code");
            if (J.I(c, "maxUses") > 0 && J.I(c, "uses") >= J.I(c, "maxUses")) return Answer.Fail("used", "This code has been used up");
            c["uses"] = J.I(c, "uses") + 1;
            var g = Grant(a, r.Get("char"), J.A(c, "rewards"), "redeem " + J.S(c, "code"));
            Session s; Data.Sessions.TryGetValue(r.Token, out s);
            Data.RedeemClaims.Add(J.O("codeId", J.I(c, "codeId"), "account", a.Name, "char", J.S(g, "char"), "platform", s == null ? "pc" : s.Platform, "at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv)));
            Say("REDEEM " + J.S(c, "code") + " by " + a.Name);
            foreach (var kv in J.O("redeemed", true, "message", "Code " + J.S(c, "code") + " redeemed", "code", J.S(c, "code"))) g[kv.Key] = kv.Value;
            return Answer.Ok(g);
        }

        Answer RedeemList(Req r)
        {
            var e = NeedAcc(r); if (e != null) return e;
            Account a = r.Acc;
            var list = new List<object>();
            foreach (var c in Data.RedeemCodes)
            {
                var claim = Data.RedeemClaims.FirstOrDefault(x => J.I(x, "codeId") == J.I(c, "codeId") && J.S(x, "account") == a.Name);
                bool on = !c.ContainsKey("enabled") || J.B(c, "enabled"), full = J.I(c, "maxUses") > 0 && J.I(c, "uses") >= J.I(c, "maxUses");
                if (claim == null && !(J.B(c, "listed") && on)) continue;
                list.Add(J.O("code", J.S(c, "code"), "state", claim != null ? "claimed" : Expired(c) ? "expired" : full ? "used up" : "available",
                    "claimedAt", claim == null ? "" : J.S(claim, "at"), "expire", J.S(c, "expire"), "left", J.I(c, "maxUses") > 0 ? J.I(c, "maxUses") - J.I(c, "uses") : -1,
                    "rewards", J.A(c, "rewards").Select(x => (object)J.O("kind", J.S(x, "kind"), "name", J.S(x, "name") != "" ? J.S(x, "name") : J.S(x, "label"), "count", Math.Max(1, J.I(x, "qty")))).ToList()));
            }
            return Answer.Ok(J.O("codes", list));
        }
    }
}
