// Stand-in for the game site's launcher API: the staff consoles (api.md §8) and item_caps.json (§9).
// Shop, battle pass, calendar and redeem admin edit the core's World rows, so packages.php,
// battlepass.php, calendar_get.php and redeem_do.php show the changes at once. Reward mail, the
// accounts console, tickets and streamers keep their own state in World.Extra["admin"]
// (AdminWorld), seeded from seed-admin.json together with the item catalog. Every console page
// needs a staff account whose admin code was entered: else no_admin / admin_locked (NeedAdmin).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LauncherServer
{
    public sealed partial class Server
    {
        partial void RegisterAdmin() { new AdminApi(this).Register(); }
    }

    /// <summary>The staff side's own state (World.Extra["admin"]); rows are JSON objects in the shape the consoles read.</summary>
    public sealed class AdminWorld
    {
        public string Sender = "Game Master";                                                        // default reward mail sender
        public Dictionary<string, object> Groups = new Dictionary<string, object>();                 // item group -> label
        public List<Dictionary<string, object>> Items = new List<Dictionary<string, object>>();      // catalog {code,name,maxLevel,skill,luck,option,socket,stack,vip,exc,excBg,set,lk,ln,tips}
        public List<Dictionary<string, object>> Tickets = new List<Dictionary<string, object>>();    // {id,account,char,cat,subject,status,lang,created,updated,unread,messages:[...]}
        public Dictionary<string, byte[]> TicketFiles = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase); // "<id>/<name>" -> bytes
        public List<Dictionary<string, object>> Streamers = new List<Dictionary<string, object>>();  // {id,account,char,platform,channel,url,lang,status,note,created,live}
        public List<Dictionary<string, object>> Mails = new List<Dictionary<string, object>>();      // reward mail batches (log rows + "letters": character names still waiting)
        public List<Dictionary<string, object>> PermBans = new List<Dictionary<string, object>>();
        public List<Dictionary<string, object>> AdminChecks = new List<Dictionary<string, object>>();
        public List<Dictionary<string, object>> CreditLog = new List<Dictionary<string, object>>();  // every row carries "account"
        public List<Dictionary<string, object>> PassChanges = new List<Dictionary<string, object>>();
        public List<Dictionary<string, object>> CharEdits = new List<Dictionary<string, object>>();
        public List<Dictionary<string, object>> BanLog = new List<Dictionary<string, object>>();
        public Dictionary<string, Dictionary<string, object>> CharStats = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase); // str,agi,vit,ene,cmd,mexp,mpoint
        public Dictionary<string, DateTime> InGameSince = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The active permanent ban that stops this account signing in from this device (every client comes from 127.0.0.1), else null.</summary>
        public Dictionary<string, object> PermBanFor(Account a, string device)
        {
            return PermBans.FirstOrDefault(b => J.I(b, "active") == 1 && (J.S(b, "kind") == "ip" && J.S(b, "value") == "127.0.0.1"
                || J.S(b, "kind") == "hwid" && (J.S(b, "value") == device || a.Devices.Contains(J.S(b, "value")))
                || J.S(b, "kind") == "email" && J.S(b, "value") != "" && string.Equals(J.S(b, "value"), a.Email, StringComparison.OrdinalIgnoreCase)));
        }

        public static AdminWorld Load(string file)
        {
            AdminWorld a = new AdminWorld();
            if (!File.Exists(file)) return a;
            var seed = Answer.Ser().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            if (J.S(seed, "sender") != "") a.Sender = J.S(seed, "sender");
            a.Groups = J.D(seed, "groups") ?? a.Groups;
            a.Items = J.A(seed, "items");
            foreach (var t in J.A(seed, "tickets"))
            {
                var files = J.D(t, "files"); t.Remove("files");
                if (files != null) foreach (var kv in files) a.TicketFiles[J.I(t, "id") + "/" + kv.Key] = Encoding.UTF8.GetBytes(Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
                a.Tickets.Add(t);
            }
            a.Streamers = J.A(seed, "streamers");
            a.PermBans = J.A(seed, "permBans");
            return a;
        }
    }

    sealed class AdminApi
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        const string Ip = "127.0.0.1";                  // every client of this stand-in comes over the loopback
        static readonly string[] Curs = { "WC", "WP", "WG", "RD", "AT" };
        readonly Server S;
        readonly AdminWorld A;
        World W { get { return S.Data; } }

        public AdminApi(Server s)
        {
            S = s;
            A = AdminWorld.Load(Path.Combine(s.DataDir, "seed-admin.json"));
            s.Data.Extra["admin"] = A;
        }

        static string Now { get { return DateTime.Now.ToString("yyyy-MM-dd HH:mm", IC); } }
        static string Fmt(DateTime t) { return t.ToString("yyyy-MM-dd HH:mm", IC); }
        static int NextId(IEnumerable<Dictionary<string, object>> rows, string key) { return rows.Select(x => J.I(x, key)).DefaultIfEmpty(0).Max() + 1; }
        static bool IsDate(string s) { DateTime t; return DateTime.TryParseExact(s, "yyyy-MM-dd", IC, DateTimeStyles.None, out t); }
        static int Clamp(int v, int lo, int hi) { return Math.Max(lo, Math.Min(hi, v)); }

        public void Register()
        {
            string api = "api/launcher/";
            Staff(api + "packages_admin.php", new Dictionary<string, Func<Req, Answer>> { { "list", ShopList }, { "save", ShopSave }, { "delete", ShopDelete } });
            S.Route(api + "packimg.php", r => Guard(r, () => r.Method == "POST" ? ShopUpload(r) : Answer.Ok(J.O("images", W.Images.Keys.Where(k => k.StartsWith("packimg/"))
                .OrderBy(k => k).Select(k => (object)J.O("file", k.Substring(8))).ToList()))));
            Staff(api + "bpadmin_api.php", new Dictionary<string, Func<Req, Answer>> { { "list", r => Answer.Ok(Bp(r.Int("season"))) }, { "new_season", BpNewSeason },
                { "save_season", BpSaveSeason }, { "del_season", BpDelSeason }, { "add_reward", r => BpReward(r, true) }, { "update_reward", r => BpReward(r, false) },
                { "del_reward", BpDelReward }, { "toggle_reward", BpToggleReward } });
            Staff(api + "calendar_admin.php", new Dictionary<string, Func<Req, Answer>> { { "day", CalDay }, { "save", CalSave } });
            Staff(api + "redeem_admin.php", new Dictionary<string, Func<Req, Answer>> { { "list", RedeemList }, { "stats", RedeemStats }, { "code", RedeemCode },
                { "save", RedeemSave }, { "delete", RedeemDelete }, { "toggle", RedeemToggle } });
            Staff(api + "rewardcp_api.php", new Dictionary<string, Func<Req, Answer>> { { "info", r => Answer.Ok(RcInfo()) }, { "log", RcLog }, { "send", RcSend }, { "cancel", RcCancel } });
            Staff(api + "invcp_api.php", new Dictionary<string, Func<Req, Answer>> { { "search", InvSearch }, { "account", InvAccount }, { "online", r => Answer.Ok(J.O("online", InvOnline())) },
                { "ip", InvIp }, { "credit", InvCredit }, { "createacc", InvCreate }, { "vipset", InvVip }, { "aa_issue", AaIssue }, { "aa_cancel", AaCancel },
                { "aa_list", r => Answer.Ok(J.O("list", AaList(r.Get("account")))) }, { "setpass", InvSetPass }, { "banacc", InvBanAcc }, { "banchar", InvBanChar },
                { "permbans", PermBans }, { "permban", PermBan }, { "permunban", PermUnban }, { "charinfo", CharInfo }, { "charsave", CharSave } });
            S.Route(api + "invcp_tickets.php", r => r.Get("action") == "file" ? TicketFile(r) : Dispatch(r, new Dictionary<string, Func<Req, Answer>> {
                { "count", rr => Answer.Ok(J.O("unread", A.Tickets.Count(t => J.B(t, "unread")))) }, { "list", TicketList }, { "get", TicketGet },
                { "reply", TicketReply }, { "status", TicketStatus } }));
            Staff("streamers/app/admin", new Dictionary<string, Func<Req, Answer>> { { "count", r => Answer.Ok(J.O("waiting", A.Streamers.Count(x => J.I(x, "status") == 0))) },
                { "list", StreamList }, { "decide", StreamDecide } });
            S.Route(api + "item_caps.json", r => { lock (W) return Answer.Json(J.O("items", ItemCaps())); });
        }

        // ------------------------------------------------------------------ gate

        /// <summary>Runs h under lock (Data) for a staff account with the admin code entered.</summary>
        Answer Guard(Req r, Func<Answer> h)
        {
            lock (W)
            {
                Answer no = S.NeedAdmin(r);
                return no ?? h();
            }
        }

        Answer Dispatch(Req r, Dictionary<string, Func<Req, Answer>> actions)
        {
            return Guard(r, () =>
            {
                Func<Req, Answer> h;
                return actions.TryGetValue(r.Get("action"), out h) ? h(r) : Answer.Fail("bad_action", "Unknown action: " + r.Get("action"));
            });
        }

        void Staff(string path, Dictionary<string, Func<Req, Answer>> actions) { S.Route(path, r => Dispatch(r, actions)); }

        Account Acc(Req r, string key) { return W.Find(r.Get(key).Trim()); }
        Character FindChar(string name, out Account owner)
        {
            owner = null;
            foreach (Account a in W.Accounts) { Character c = a.Char((name ?? "").Trim()); if (c != null) { owner = a; return c; } }
            return null;
        }
        static Answer NoAccount(string name) { return Answer.Fail("no_account", "No account named " + name); }

        // ------------------------------------------------------------------ item catalog

        Dictionary<string, object> Item(int code) { return A.Items.FirstOrDefault(x => J.I(x, "code") == code); }

        static bool Excellent(Dictionary<string, object> it) { return Strings(it, "exc").Count > 0; }

        Dictionary<string, object> CapsOf(Dictionary<string, object> it)
        {
            int code = J.I(it, "code");
            return J.O("section", code / 512, "maxLevel", J.I(it, "maxLevel"), "canSkill", J.I(it, "skill"), "canLuck", J.I(it, "luck"), "canOption", J.I(it, "option"),
                "canExc", Excellent(it) ? 1 : 0, "canSocket", J.I(it, "socket"), "tips", Strings(it, "tips"));
        }

        static List<object> Strings(Dictionary<string, object> d, string k)
        {
            var e = J.V(d, k) as System.Collections.IEnumerable;
            return e == null || e is string ? new List<object>() : e.Cast<object>().Select(x => x == null ? null : (object)Convert.ToString(x, IC)).ToList();
        }

        List<object> RcItems()
        {
            return A.Items.OrderBy(x => J.I(x, "code")).Select(x => { var o = CapsOf(x); o["code"] = J.I(x, "code"); o["name"] = J.S(x, "name"); return (object)o; }).ToList();
        }

        List<object> BpCatalog()
        {
            return A.Items.GroupBy(x => J.I(x, "code") / 512).OrderBy(g => g.Key).Select(g => (object)J.O("type", g.Key,
                "label", A.Groups.ContainsKey(g.Key.ToString(IC)) ? J.S(A.Groups, g.Key.ToString(IC)) : "Group " + g.Key,
                "items", g.OrderBy(x => J.I(x, "code")).Select(x => { var o = CapsOf(x); o.Remove("section"); o["idx"] = J.I(x, "code") % 512; o["name"] = J.S(x, "name"); return (object)o; }).ToList())).ToList();
        }

        /// <summary>item_caps.json: "group,index" -> {s,l,o,vip,st,e,eb,set,lk,ln}, from the catalog.</summary>
        Dictionary<string, object> ItemCaps()
        {
            var items = new Dictionary<string, object>();
            foreach (var it in A.Items)
            {
                int code = J.I(it, "code");
                var o = J.O("s", J.I(it, "skill") != 0, "l", J.I(it, "luck") != 0, "o", J.I(it, "option") != 0, "vip", J.B(it, "vip"), "st", J.I(it, "stack"));
                foreach (string k in new[] { "set", "lk", "ln" }) if (Strings(it, k).Count > 0) o[k] = Strings(it, k);
                if (Excellent(it))
                {
                    List<object> e = Strings(it, "exc"), eb = Strings(it, "excBg");
                    while (e.Count < 6) e.Add(null);
                    o["e"] = e.Take(6).ToList();
                    if (eb.Count > 0) o["eb"] = eb.Take(6).ToList();
                }
                items[(code / 512) + "," + (code % 512)] = o;
            }
            return items;
        }

        static readonly Dictionary<string, string> CurName = new Dictionary<string, string> { { "wcoinc", "WCoinC" }, { "wcoinp", "WCoinP" }, { "goblin", "Goblin" }, { "vip", "VIP" } };

        /// <summary>One reward row R of the shop, calendar and redeem editors, checked against the catalog; err is set when it cannot be stored.</summary>
        Dictionary<string, object> Reward(Dictionary<string, object> x, out string err)
        {
            err = null;
            string kind = J.S(x, "kind").Trim().ToLowerInvariant();
            int code = J.V(x, "code") == null ? -1 : J.I(x, "code"), qty = Math.Max(1, J.I(x, "qty")), level = J.I(x, "level");
            string name;
            if (kind == "item")
            {
                var it = Item(code);
                if (it == null) { err = "Item code " + code + " is not in the catalog"; return null; }
                level = Clamp(level, 0, J.I(it, "maxLevel"));
                name = J.S(it, "name") + (level > 0 ? " +" + level : "");
            }
            else if (CurName.TryGetValue(kind, out name)) code = -1;
            else { err = "Unknown reward kind: " + kind; return null; }
            string label = J.S(x, "label").Trim();
            var o = J.O("kind", kind, "code", code, "level", level, "qty", qty, "dur", J.I(x, "dur"), "skill", J.I(x, "skill"), "luck", J.I(x, "luck"), "opt", J.I(x, "opt"),
                "exc", J.I(x, "exc"), "anc", J.I(x, "anc"), "harmony", J.I(x, "harmony"), "optionEx", J.I(x, "optionEx"), "bind", J.I(x, "bind"),
                "icon", J.S(x, "icon"), "label", label != "" ? label : (qty > 1 || kind != "item" ? qty + " " : "") + name, "img", J.S(x, "img"), "img2", J.S(x, "img2"),
                "sort", J.I(x, "sort"), "name", name);
            return o;
        }

        /// <summary>A stored reward row as the editors read it (every R key present).</summary>
        static Dictionary<string, object> ShowR(Dictionary<string, object> x)
        {
            var o = J.O("kind", J.S(x, "kind"), "code", J.V(x, "code") == null ? -1 : J.I(x, "code"), "level", J.I(x, "level"), "qty", J.I(x, "qty"), "dur", J.I(x, "dur"),
                "skill", J.I(x, "skill"), "luck", J.I(x, "luck"), "opt", J.I(x, "opt"), "exc", J.I(x, "exc"), "anc", J.I(x, "anc"), "harmony", J.I(x, "harmony"),
                "optionEx", J.I(x, "optionEx"), "bind", J.I(x, "bind"), "icon", J.S(x, "icon"), "label", J.S(x, "label"), "img", J.S(x, "img"), "img2", J.S(x, "img2"),
                "sort", J.I(x, "sort"), "name", J.S(x, "name"));
            return o;
        }

        List<Dictionary<string, object>> ParseRewards(string json, bool tiers, out string err)
        {
            err = null;
            var list = new List<Dictionary<string, object>>();
            object raw;
            try { raw = Answer.Ser().DeserializeObject(json == "" ? "[]" : json); } catch { err = "rewards is not JSON"; return null; }
            if (!(raw is System.Collections.IEnumerable) || raw is string || raw is Dictionary<string, object>) { err = "rewards must be a list"; return null; }
            foreach (var x in J.List(raw))
            {
                var o = Reward(x, out err);
                if (o == null) return null;
                if (tiers)
                {
                    int t = J.I(x, "tier");
                    if (t < 0 || t > 3) { err = "tier must be 0-3"; return null; }
                    o["tier"] = t;
                }
                list.Add(o);
            }
            return list;
        }

        // ------------------------------------------------------------------ images

        /// <summary>".png"/".jpg" when the bytes are such an image, else null.</summary>
        static string ImageExt(byte[] b)
        {
            if (b == null || b.Length < 8) return null;
            if (b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return ".png";
            if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return ".jpg";
            return null;
        }

        static string SafeName(string file, string ext)
        {
            string stem = Regex.Replace(Path.GetFileNameWithoutExtension(file ?? "").ToLowerInvariant(), "[^a-z0-9_-]+", "-").Trim('-');
            return (stem == "" ? "image" : stem.Substring(0, Math.Min(40, stem.Length))) + ext;
        }

        Answer Store(Req r, string part, string folder)
        {
            byte[] data;
            if (!r.Files.TryGetValue(part, out data) || data.Length == 0) return Answer.Fail("no_file", "No file was sent");
            string ext = ImageExt(data);
            if (ext == null) return Answer.Fail("bad_image", "Only PNG or JPG pictures");
            if (data.Length > 2 * 1024 * 1024) return Answer.Fail("too_big", "The picture is larger than 2 MB");
            string name = SafeName(r.FileNames.ContainsKey(part) ? r.FileNames[part] : "", ext);
            string stem = Path.GetFileNameWithoutExtension(name);
            for (int n = 2; W.Images.ContainsKey(folder + name); n++) name = stem + "-" + n + ext;   // never overwrite another upload
            W.Images[folder + name] = data;
            S.Say("ADMIN " + r.Acc.Name + " uploaded " + folder + name + " (" + data.Length + " bytes)");
            return Answer.Ok(J.O("file", name));
        }

        Answer ShopUpload(Req r) { return Store(r, "image", "packimg/"); }

        // ------------------------------------------------------------------ shop admin

        Answer Packs(Dictionary<string, object> extra = null)
        {
            var o = J.O("packages", W.Packages.OrderBy(p => J.I(p, "sort")).ThenBy(p => J.I(p, "id")).Select(p =>
            {
                var c = J.Copy(p); c["free"] = J.B(p, "free") || J.I(p, "price") == 0; c["boughtToday"] = 0; c["resetIn"] = 0;
                c["rewards"] = J.A(p, "rewards").Select(x => (object)ShowR(x)).ToList();
                return (object)c;
            }).ToList());
            if (extra != null) foreach (var kv in extra) o[kv.Key] = kv.Value;
            return Answer.Ok(o);
        }

        Answer ShopList(Req r)
        {
            var caps = new Dictionary<string, object>();
            foreach (var it in A.Items) caps[J.I(it, "code").ToString(IC)] = CapsOf(it);
            return Packs(J.O("caps", caps));
        }

        Answer ShopSave(Req r)
        {
            Dictionary<string, object> d;
            try { d = Answer.Ser().Deserialize<Dictionary<string, object>>(r.Get("data")); } catch { d = null; }
            if (d == null) return Answer.Fail("bad_data", "The package data is not JSON");
            string title = J.S(d, "title").Trim();
            if (title == "") return Answer.Fail("bad_title", "Give the package a title");
            if (J.I(d, "price") < 0) return Answer.Fail("bad_price", "The price cannot be negative");
            string period = J.S(d, "period").ToLowerInvariant();
            if (period != "week" && period != "month" && period != "forever") period = "day";
            string err; var rewards = new List<object>();
            foreach (var x in J.A(d, "rewards")) { var o = Reward(x, out err); if (o == null) return Answer.Fail("bad_reward", err); rewards.Add(o); }
            int id = J.I(d, "id");
            var p = id > 0 ? W.Packages.FirstOrDefault(x => J.I(x, "id") == id) : null;
            if (id > 0 && p == null) return Answer.Fail("not_found", "No package #" + id);
            if (p == null) { p = J.O("id", NextId(W.Packages, "id")); W.Packages.Add(p); }
            foreach (var kv in J.O("title", title, "subtitle", J.S(d, "subtitle").Trim(), "highlight", J.S(d, "highlight").Trim(), "price", J.I(d, "price"), "free", J.I(d, "price") == 0,
                "dailyLimit", Math.Max(0, J.I(d, "dailyLimit")), "enabled", J.B(d, "enabled"), "sort", J.I(d, "sort"), "period", period, "minVip", Math.Max(0, J.I(d, "minVip")), "rewards", rewards))
                p[kv.Key] = kv.Value;
            S.Say("ADMIN " + r.Acc.Name + " saved package #" + J.I(p, "id") + " " + title);
            return Packs();
        }

        Answer ShopDelete(Req r)
        {
            int n = W.Packages.RemoveAll(p => J.I(p, "id") == r.Int("id"));
            if (n == 0) return Answer.Fail("not_found", "No package #" + r.Int("id"));
            S.Say("ADMIN " + r.Acc.Name + " deleted package #" + r.Int("id"));
            return Packs();
        }

        // ------------------------------------------------------------------ battle pass admin

        Dictionary<string, object> SeasonRow(int id) { return W.BpSeasons.FirstOrDefault(s => J.I(s, "id") == id); }

        static readonly string[] BpKinds = { "Item", "WCoinC", "WCoinP", "Goblin" };

        Dictionary<string, object> Bp(int season)
        {
            var cur = SeasonRow(season) ?? W.BpSeasons.FirstOrDefault(s => J.B(s, "active")) ?? W.BpSeasons.LastOrDefault();
            int id = cur == null ? 0 : J.I(cur, "id");
            return J.O("curSeason", id,
                "seasons", W.BpSeasons.Select(s => (object)J.O("id", J.I(s, "id"), "name", J.S(s, "name"), "start", J.S(s, "start"), "end", J.S(s, "end"),
                    "maxPoints", J.I(s, "maxPoints"), "active", J.B(s, "active"))).ToList(),
                "rewards", W.BpRewards.Where(x => J.I(x, "season") == id).OrderBy(x => J.S(x, "row") == "Premium" ? 1 : 0).ThenBy(x => J.I(x, "need")).ThenBy(x => J.I(x, "id"))
                    .Select(x => (object)J.O("id", J.I(x, "id"), "row", J.S(x, "row"), "need", J.I(x, "need"), "name", J.S(x, "name"), "kind", J.S(x, "kind"), "amount", J.I(x, "amount"),
                        "itemType", J.I(x, "itemType"), "itemIndex", J.I(x, "itemIndex"), "itemLevel", J.I(x, "itemLevel"), "itemDur", J.I(x, "itemDur"), "skill", J.I(x, "skill"),
                        "luck", J.I(x, "luck"), "optadd", J.I(x, "optadd"), "exc", J.I(x, "exc"), "optset", J.I(x, "optset"), "optharmony", J.I(x, "optharmony"),
                        "optex", J.I(x, "optex"), "sockbonus", J.I(x, "sockbonus"), "bind", J.I(x, "bind"), "enabled", !x.ContainsKey("enabled") || J.B(x, "enabled"),
                        "img", J.S(x, "img"), "img2", J.S(x, "img2"),
                        "sock", x.ContainsKey("sock") ? Strings(x, "sock").Select(v => (object)(v == null ? 255 : int.Parse(v.ToString(), IC))).ToList() : new List<object> { 255, 255, 255, 255, 255 })).ToList(),
                "catalog", BpCatalog());
        }

        Answer BpNewSeason(Req r)
        {
            string name = r.Get("name").Trim();
            if (name == "") return Answer.Fail("bad_name", "Give the season a name");
            var last = W.BpSeasons.FirstOrDefault(s => J.B(s, "active")) ?? W.BpSeasons.LastOrDefault();
            int id = NextId(W.BpSeasons, "id");
            W.BpSeasons.Add(J.O("id", id, "name", name, "start", DateTime.Today.ToString("yyyy-MM-dd", IC), "end", DateTime.Today.AddDays(60).ToString("yyyy-MM-dd", IC),
                "lengthDays", 60, "maxPoints", 500, "active", false, "premiumPrice", last == null ? 1500 : J.I(last, "premiumPrice")));
            S.Say("ADMIN " + r.Acc.Name + " created battle pass season #" + id + " " + name);
            return Answer.Ok(Bp(id));
        }

        Answer BpSaveSeason(Req r)
        {
            var s = SeasonRow(r.Int("season"));
            if (s == null) return Answer.Fail("not_found", "No season #" + r.Int("season"));
            string name = r.Get("name").Trim(), start = r.Get("start").Trim(), end = r.Get("end").Trim();
            if (name == "") return Answer.Fail("bad_name", "Give the season a name");
            if (!IsDate(start) || !IsDate(end)) return Answer.Fail("bad_date", "Dates are YYYY-MM-DD");
            if (string.CompareOrdinal(end, start) < 0) return Answer.Fail("bad_date", "The season ends before it starts");
            if (r.Int("maxpoints") < 1) return Answer.Fail("bad_points", "Max points must be above 0");
            if (r.Bool("active")) foreach (var o in W.BpSeasons) o["active"] = false;
            foreach (var kv in J.O("name", name, "start", start, "end", end, "maxPoints", r.Int("maxpoints"), "active", r.Bool("active"))) s[kv.Key] = kv.Value;
            S.Say("ADMIN " + r.Acc.Name + " saved battle pass season #" + J.I(s, "id"));
            return Answer.Ok(Bp(J.I(s, "id")));
        }

        Answer BpDelSeason(Req r)
        {
            var s = SeasonRow(r.Int("season"));
            if (s == null) return Answer.Fail("not_found", "No season #" + r.Int("season"));
            if (r.Get("confirm").Trim() != J.S(s, "name")) return Answer.Fail("confirm", "Type the season's name to delete it");
            W.BpSeasons.Remove(s);
            W.BpRewards.RemoveAll(x => J.I(x, "season") == J.I(s, "id"));
            S.Say("ADMIN " + r.Acc.Name + " deleted battle pass season #" + J.I(s, "id"));
            return Answer.Ok(Bp(0));
        }

        Answer BpReward(Req r, bool add)
        {
            var old = add ? null : W.BpRewards.FirstOrDefault(x => J.I(x, "id") == r.Int("id"));
            if (!add && old == null) return Answer.Fail("not_found", "No reward #" + r.Int("id"));
            int season = add ? r.Int("season") : J.I(old, "season");
            if (SeasonRow(season) == null) return Answer.Fail("not_found", "No season #" + season);
            string row = r.Get("row").Trim(), kind = BpKinds.FirstOrDefault(k => k.Equals(r.Get("kind").Trim(), StringComparison.OrdinalIgnoreCase));
            row = row.Equals("premium", StringComparison.OrdinalIgnoreCase) ? "Premium" : row.Equals("free", StringComparison.OrdinalIgnoreCase) || row == "" ? "Free" : null;
            if (row == null) return Answer.Fail("bad_row", "Row is Free or Premium");
            if (kind == null) return Answer.Fail("bad_kind", "Kind is Item, WCoinC, WCoinP or Goblin");
            if (r.Int("need") < 0) return Answer.Fail("bad_need", "Points needed cannot be negative");
            int amount = Math.Max(1, r.Int("amount")), type = 0, index = 0, level = 0;
            string name;
            if (kind == "Item")
            {
                type = r.Int("itemType"); index = r.Int("itemIndex");
                var it = Item(type * 512 + index);
                if (it == null) return Answer.Fail("bad_item", "Item " + type + "-" + index + " is not in the catalog");
                level = Clamp(r.Int("itemLevel"), 0, J.I(it, "maxLevel"));
                name = J.S(it, "name") + (level > 0 ? " +" + level : "") + (amount > 1 ? " x" + amount : "");
            }
            else name = kind + " x" + amount;
            var x = old ?? J.O("id", NextId(W.BpRewards, "id"), "season", season, "enabled", true);
            foreach (var kv in J.O("row", row, "need", r.Int("need"), "name", name, "kind", kind, "amount", amount, "itemType", type, "itemIndex", index, "itemLevel", level,
                "itemDur", r.Int("itemDur"), "skill", r.Int("skill"), "luck", r.Int("luck"), "optadd", r.Int("optadd"), "exc", r.Int("exc"), "optset", r.Int("optset"),
                "optharmony", r.Int("optharmony"), "optex", r.Int("optex"), "sockbonus", r.Int("sockbonus"), "bind", r.Int("bind"), "img", r.Get("img").Trim(), "img2", r.Get("img2").Trim(),
                "sock", Enumerable.Range(0, 5).Select(k => (object)(r.Get("sock" + k) == "" ? 255 : r.Int("sock" + k))).ToList()))
                x[kv.Key] = kv.Value;
            if (add) W.BpRewards.Add(x);
            S.Say("ADMIN " + r.Acc.Name + (add ? " added" : " updated") + " battle pass reward #" + J.I(x, "id") + " " + name);
            return Answer.Ok(Bp(season));
        }

        Answer BpDelReward(Req r)
        {
            var x = W.BpRewards.FirstOrDefault(w => J.I(w, "id") == r.Int("id"));
            if (x == null) return Answer.Fail("not_found", "No reward #" + r.Int("id"));
            W.BpRewards.Remove(x);
            S.Say("ADMIN " + r.Acc.Name + " deleted battle pass reward #" + J.I(x, "id"));
            return Answer.Ok(Bp(J.I(x, "season")));
        }

        Answer BpToggleReward(Req r)
        {
            var x = W.BpRewards.FirstOrDefault(w => J.I(w, "id") == r.Int("id"));
            if (x == null) return Answer.Fail("not_found", "No reward #" + r.Int("id"));
            x["enabled"] = x.ContainsKey("enabled") && !J.B(x, "enabled");
            return Answer.Ok(Bp(J.I(x, "season")));
        }

        // ------------------------------------------------------------------ calendar admin

        Answer CalDay(Req r)
        {
            string date = r.Get("date").Trim();
            if (!IsDate(date)) return Answer.Fail("bad_date", "Dates are YYYY-MM-DD");
            var day = S.CalendarDay(DateTime.ParseExact(date, "yyyy-MM-dd", IC));
            var tiers = new Dictionary<string, object>();
            for (int t = 0; t <= 3; t++)
                tiers[t.ToString(IC)] = J.A(day, "rewards").Where(x => J.I(x, "tier") == t).OrderBy(x => J.I(x, "sort")).Select(x => (object)ShowR(x)).ToList();
            return Answer.Ok(J.O("date", date, "meta", J.O("special", J.B(day, "special"), "note", J.S(day, "note"), "doubleVip", J.I(day, "doubleVip")), "tiers", tiers,
                "saved", W.CalendarDays.ContainsKey(date)));
        }

        Answer CalSave(Req r)
        {
            string date = r.Get("date").Trim(), err;
            if (!IsDate(date)) return Answer.Fail("bad_date", "Dates are YYYY-MM-DD");
            var rewards = ParseRewards(r.Get("rewards"), true, out err);
            if (rewards == null) return Answer.Fail("bad_reward", err);
            var was = S.CalendarDay(DateTime.ParseExact(date, "yyyy-MM-dd", IC));
            int dv = r.Get("doubleVip") != "" ? Clamp(r.Int("doubleVip"), 0, 10) : J.I(was, "doubleVip");
            W.CalendarDays[date] = J.O("special", r.Bool("special"), "note", r.Get("note").Trim(), "doubleVip", dv, "rewards", rewards.Cast<object>().ToList());
            S.Say("ADMIN " + r.Acc.Name + " saved calendar day " + date + " (" + rewards.Count + " rewards)");
            return Answer.Ok(J.O("rewards", rewards.Count));
        }

        // ------------------------------------------------------------------ redeem admin

        Dictionary<string, object> CodeRow(int id) { return W.RedeemCodes.FirstOrDefault(c => J.I(c, "codeId") == id); }

        static Dictionary<string, object> CodeHead(Dictionary<string, object> c)
        {
            return J.O("codeId", J.I(c, "codeId"), "code", J.S(c, "code"), "enabled", !c.ContainsKey("enabled") || J.B(c, "enabled"), "maxUses", J.I(c, "maxUses"),
                "uses", J.I(c, "uses"), "expire", J.S(c, "expire"), "note", J.S(c, "note"), "listed", J.B(c, "listed"));
        }

        Answer RedeemList(Req r)
        {
            return Answer.Ok(J.O("codes", W.RedeemCodes.OrderBy(c => J.I(c, "codeId")).Select(c =>
            {
                var o = CodeHead(c); o["rewards"] = J.A(c, "rewards").Count; o["claims"] = W.RedeemClaims.Count(x => J.I(x, "codeId") == J.I(c, "codeId"));
                return (object)o;
            }).ToList()));
        }

        Answer RedeemStats(Req r)
        {
            var codes = W.RedeemCodes.OrderBy(c => J.I(c, "codeId")).Select(c =>
            {
                var cl = W.RedeemClaims.Where(x => J.I(x, "codeId") == J.I(c, "codeId")).ToList();
                Func<string, int> n = p => cl.Count(x => J.S(x, "platform").Equals(p, StringComparison.OrdinalIgnoreCase));
                return (object)J.O("codeId", J.I(c, "codeId"), "code", J.S(c, "code"), "enabled", !c.ContainsKey("enabled") || J.B(c, "enabled"), "maxUses", J.I(c, "maxUses"),
                    "uses", J.I(c, "uses"), "pc", n("pc"), "android", n("android"), "ios", n("ios"), "other", cl.Count - n("pc") - n("android") - n("ios"),
                    "last", cl.Select(x => J.S(x, "at")).DefaultIfEmpty("").Max());
            }).ToList();
            var claims = W.RedeemClaims.OrderByDescending(x => J.S(x, "at")).Select(x => (object)J.O("codeId", J.I(x, "codeId"), "account", J.S(x, "account"),
                "char", J.S(x, "char"), "platform", J.S(x, "platform"), "at", J.S(x, "at"))).ToList();
            return Answer.Ok(J.O("codes", codes, "claims", claims));
        }

        Answer RedeemCode(Req r)
        {
            var c = CodeRow(r.Int("codeId"));
            if (c == null) return Answer.Fail("not_found", "No code #" + r.Int("codeId"));
            return Answer.Ok(J.O("code", CodeHead(c), "rewards", J.A(c, "rewards").Select(x => (object)ShowR(x)).ToList()));
        }

        Answer RedeemSave(Req r)
        {
            int id = r.Int("codeId");
            string code = r.Get("code").Trim().ToUpperInvariant(), expire = r.Get("expire").Trim(), err;
            var c = id > 0 ? CodeRow(id) : null;
            if (id > 0 && c == null) return Answer.Fail("not_found", "No code #" + id);
            if (!Regex.IsMatch(code, "^[A-Z0-9_-]{3,32}$")) return Answer.Fail("bad_code", "A code is 3-32 letters, digits, - or _");
            if (W.RedeemCodes.Any(x => x != c && string.Equals(J.S(x, "code"), code, StringComparison.OrdinalIgnoreCase))) return Answer.Fail("code_taken", "The code " + code + " already exists");
            if (expire != "" && !IsDate(expire) && !DateTime.TryParseExact(expire, "yyyy-MM-dd HH:mm", IC, DateTimeStyles.None, out _)) return Answer.Fail("bad_date", "Expiry is YYYY-MM-DD, YYYY-MM-DD HH:MM or empty");
            if (r.Int("maxUses") < 0) return Answer.Fail("bad_uses", "Max uses cannot be negative (0 = unlimited)");
            var rewards = ParseRewards(r.Get("rewards"), false, out err);
            if (rewards == null) return Answer.Fail("bad_reward", err);
            if (rewards.Count == 0) return Answer.Fail("no_rewards", "Add at least one reward");
            if (c == null) { c = J.O("codeId", NextId(W.RedeemCodes, "codeId"), "uses", 0); W.RedeemCodes.Add(c); }
            foreach (var kv in J.O("code", code, "enabled", r.Bool("enabled"), "maxUses", r.Int("maxUses"), "expire", expire, "note", r.Get("note").Trim(), "listed", r.Bool("listed"),
                "rewards", rewards.Cast<object>().ToList())) c[kv.Key] = kv.Value;
            S.Say("ADMIN " + r.Acc.Name + " saved redeem code #" + J.I(c, "codeId") + " " + code);
            return Answer.Ok(J.O("codeId", J.I(c, "codeId")));
        }

        Answer RedeemDelete(Req r)
        {
            var c = CodeRow(r.Int("codeId"));
            if (c == null) return Answer.Fail("not_found", "No code #" + r.Int("codeId"));
            W.RedeemCodes.Remove(c);
            W.RedeemClaims.RemoveAll(x => J.I(x, "codeId") == J.I(c, "codeId"));
            S.Say("ADMIN " + r.Acc.Name + " deleted redeem code " + J.S(c, "code"));
            return Answer.Ok();
        }

        Answer RedeemToggle(Req r)
        {
            var c = CodeRow(r.Int("codeId"));
            if (c == null) return Answer.Fail("not_found", "No code #" + r.Int("codeId"));
            c["enabled"] = c.ContainsKey("enabled") && !J.B(c, "enabled");
            return Answer.Ok(J.O("enabled", J.B(c, "enabled")));
        }

        // ------------------------------------------------------------------ reward mail

        /// <summary>Accounts in game now, with the time each was first seen there.</summary>
        List<Account> InGame()
        {
            foreach (string n in A.InGameSince.Keys.ToList()) { Account a = W.Find(n); if (a == null || !a.InGame) A.InGameSince.Remove(n); }
            var list = W.Accounts.Where(a => a.InGame).ToList();
            foreach (Account a in list) if (!A.InGameSince.ContainsKey(a.Name)) A.InGameSince[a.Name] = DateTime.Now;
            return list;
        }

        static Character GameChar(Account a) { return a.Char(a.GameChar) ?? a.Characters.FirstOrDefault(); }

        List<object> RcOnline()
        {
            return InGame().Where(a => GameChar(a) != null).Select(a => (object)J.O("account", a.Name, "name", GameChar(a).Name, "ip", Ip, "since", Fmt(A.InGameSince[a.Name]))).ToList();
        }

        Dictionary<string, object> RcStats()
        {
            return J.O("online", InGame().Count, "waiting", A.Mails.Sum(m => J.I(m, "waiting")), "sends", A.Mails.Count, "items", A.Items.Count);
        }

        Dictionary<string, object> RcInfo() { return J.O("sender", A.Sender, "online", RcOnline(), "items", RcItems(), "stats", RcStats()); }

        Answer RcLog(Req r)
        {
            return Answer.Ok(J.O("log", A.Mails.OrderByDescending(m => J.I(m, "batch")).Select(m => { var o = J.Copy(m); o.Remove("letters"); return (object)o; }).ToList()));
        }

        static string Options(int level, int skill, int luck, int opt, int excMask, int anc)
        {
            var p = new List<string>();
            if (level > 0) p.Add("+" + level);
            if (skill != 0) p.Add("Skill");
            if (luck != 0) p.Add("Luck");
            if (opt > 0) p.Add("Opt +" + opt * 4);
            int exc = 0; for (int k = 0; k < 6; k++) if ((excMask & (1 << k)) != 0) exc++;
            if (exc > 0) p.Add("Exc x" + exc);
            if (anc > 0) p.Add("Ancient");
            return string.Join(" ", p.ToArray());
        }

        Answer RcSend(Req r)
        {
            string target = r.Get("target") == "" ? "character" : r.Get("target");
            var to = new List<KeyValuePair<Account, Character>>();
            string info = "";
            if (target == "character")
            {
                Account owner; Character c = FindChar(r.Get("charname"), out owner);
                if (c == null) return Answer.Fail("no_char", "No character named " + r.Get("charname"));
                to.Add(new KeyValuePair<Account, Character>(owner, c)); info = c.Name;
            }
            else if (target == "online") { foreach (Account a in InGame()) if (GameChar(a) != null) to.Add(new KeyValuePair<Account, Character>(a, GameChar(a))); }
            else if (target == "all")
            {
                // Every character at or above the level; the stand-in keeps no last-login dates, so all_days only shows in the log.
                foreach (Account a in W.Accounts.Where(a => !a.Banned)) foreach (Character c in a.Characters.Where(c => !c.Banned && c.Level >= r.Int("all_level"))) to.Add(new KeyValuePair<Account, Character>(a, c));
                info = "level " + r.Int("all_level") + "+, " + (r.Int("all_days") > 0 ? r.Int("all_days") : 30) + " days";
            }
            else return Answer.Fail("bad_target", "Target is character, online or all");
            if (to.Count == 0) return Answer.Fail("no_recipients", "Nobody matches this target");
            if (to.Count > 1 && !r.Bool("confirmed")) return Answer.Fail("confirm", "Tick 'I am sure' to send to " + to.Count + " players");
            int wc = Math.Max(0, r.Int("wcoinc")), wp = Math.Max(0, r.Int("wcoinp")), gp = Math.Max(0, r.Int("goblinp")), zen = Math.Max(0, r.Int("zen"));
            int code = r.Get("itemcode") == "" ? -1 : r.Int("itemcode");
            var it = code >= 0 ? Item(code) : null;
            if (code >= 0 && it == null) return Answer.Fail("bad_item", "Item code " + code + " is not in the catalog");
            var extra = new List<string>();
            foreach (string row in r.Get("extra").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = row.Split(',');
                int xc; var xi = f.Length == 16 && int.TryParse(f[0], NumberStyles.Integer, IC, out xc) ? Item(xc) : null;
                if (xi == null) return Answer.Fail("bad_item", "An extra item is not in the catalog: " + row);
                int lv, sk, lk, op, ex, an;
                int.TryParse(f[1], out lv); int.TryParse(f[3], out sk); int.TryParse(f[4], out lk); int.TryParse(f[5], out op); int.TryParse(f[6], out ex); int.TryParse(f[7], out an);
                extra.Add((J.S(xi, "name") + " " + Options(lv, sk, lk, op, ex, an)).Trim());
            }
            if (it == null && extra.Count == 0 && wc + wp + gp + zen == 0 && r.Int("vip_tier") <= 0) return Answer.Fail("empty", "Nothing to send: pick an item or an amount");
            int excMask = 0; for (int k = 0; k < 6; k++) if (r.Bool("exc" + k)) excMask |= 1 << k;
            int batch = NextId(A.Mails, "batch");
            foreach (var kv in to)
            {
                kv.Value.Mail++;   // the currency and zen travel in the letter: the game pays them when it is opened, so a cancelled letter gives nothing
                if (r.Int("vip_tier") > 0 && r.Int("vip_days") > 0)
                {
                    DateTime exp; if (!DateTime.TryParse(kv.Key.VipExpire, IC, DateTimeStyles.None, out exp) || exp < DateTime.Today) exp = DateTime.Today;
                    kv.Key.VipLevel = Math.Max(kv.Key.VipLevel, r.Int("vip_tier")); kv.Key.VipExpire = exp.AddDays(r.Int("vip_days")).ToString("yyyy-MM-dd", IC);
                }
            }
            string itemText = (it == null ? "" : Options(r.Int("itemlevel"), r.Int("skill"), r.Int("luck"), r.Int("addopt"), excMask, r.Int("ancient")))
                + (extra.Count > 0 ? (it == null ? "" : " ") + "+ " + string.Join(", ", extra.ToArray()) : "");
            A.Mails.Add(J.O("batch", batch, "at", Now, "admin", r.Acc.Name, "ip", Ip, "sender", r.Get("sender").Trim() != "" ? r.Get("sender").Trim() : A.Sender,
                "target", target, "targetInfo", info, "recipients", to.Count, "subject", r.Get("subject").Trim() != "" ? r.Get("subject").Trim() : "A gift from the staff",
                "body", r.Get("body").Trim(), "itemCode", it == null ? -1 : code, "itemName", it == null ? (extra.Count > 0 ? extra.Count + " item(s)" : "") : J.S(it, "name"),
                "itemLevel", it == null ? 0 : r.Int("itemlevel"), "itemText", itemText.Trim(), "wcoinc", wc, "wcoinp", wp, "goblinp", gp, "zen", zen,
                "cancelled", 0, "cancelledBy", "", "waiting", to.Count, "letters", to.Select(kv => (object)kv.Value.Name).ToList()));
            S.Say("MAIL batch #" + batch + " by " + r.Acc.Name + " to " + to.Count + " character(s)" + (info != "" ? " (" + info + ")" : ""));
            return Answer.Ok(J.O("sent", to.Count, "batch", batch, "online", RcOnline(), "stats", RcStats()));
        }

        Answer RcCancel(Req r)
        {
            var m = A.Mails.FirstOrDefault(x => J.I(x, "batch") == r.Int("batch"));
            if (m == null) return Answer.Fail("not_found", "No batch #" + r.Int("batch"));
            if (J.I(m, "cancelled") == 1) return Answer.Fail("already", "Batch #" + J.I(m, "batch") + " was already cancelled");
            int removed = 0;
            foreach (object n in (J.V(m, "letters") as System.Collections.IEnumerable) ?? new object[0])
            {
                Account owner; Character c = FindChar(Convert.ToString(n, IC), out owner);
                if (c != null && c.Mail > 0) { c.Mail--; removed++; }
            }
            m["cancelled"] = 1; m["cancelledBy"] = r.Acc.Name; m["waiting"] = 0; m["letters"] = new List<object>();
            S.Say("MAIL batch #" + J.I(m, "batch") + " cancelled by " + r.Acc.Name + ": " + removed + " letter(s) removed");
            return Answer.Ok(J.O("removed", removed));
        }

        // ------------------------------------------------------------------ accounts console

        static int Plat(string p) { return p == "android" ? 2 : p == "ios" ? 3 : 1; }
        static string Pc(string hwid) { return "PC-" + (hwid ?? "").Substring(0, Math.Min(6, (hwid ?? "").Length)).ToUpperInvariant(); }
        List<Session> SessionsOf(Account a) { return W.Sessions.Values.Where(s => string.Equals(s.Account, a.Name, StringComparison.OrdinalIgnoreCase)).OrderBy(s => s.At).ToList(); }
        bool Seen(Account a) { return a.Devices.Count > 0 || SessionsOf(a).Count > 0; }
        string LastSeen(Account a) { var s = SessionsOf(a); return s.Count == 0 ? "" : Fmt(s.Last().At); }

        Answer InvSearch(Req r)
        {
            string q = r.Get("q").Trim();
            if (q.Length < 2) return Answer.Fail("bad_query", "Type at least 2 characters");
            var matches = new List<object>();
            foreach (Account a in W.Accounts)
            {
                string by = a.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ? "account"
                    : a.Characters.Any(c => c.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ? "char"
                    : (a.Email ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ? "email"
                    : a.Devices.Any(d => d.StartsWith(q, StringComparison.OrdinalIgnoreCase)) ? "hwid"
                    : q == Ip && Seen(a) ? "ip" : null;
                if (by != null)
                    matches.Add(J.O("account", a.Name, "by", by, "online", a.InGame, "lastIp", Seen(a) ? Ip : "", "lastSeen", LastSeen(a), "chars", a.Characters.Select(c => c.Name).ToList()));
            }
            return Answer.Ok(J.O("matches", matches));
        }

        Dictionary<string, object> Vip(Account a)
        {
            // VIP points: 100 per paid USD; level n needs n*1000.
            double usd = a.Purchases.Sum(p => { double d; return double.TryParse(J.S(p, "amount"), NumberStyles.Float, IC, out d) ? d : 0; });
            int points = Math.Max((int)(usd * 100), a.VipLevel * 1000), next = a.VipLevel >= 10 ? 0 : (a.VipLevel + 1) * 1000;
            return J.O("level", a.VipLevel, "points", points, "next", next, "missing", Math.Max(0, next - points), "expire", a.VipExpire ?? "");
        }

        Dictionary<string, object> Credits(Account a)
        {
            var o = new Dictionary<string, object>();
            foreach (string c in Curs) { long v; a.Credits.TryGetValue(c, out v); o[c] = v; }
            return o;
        }

        static int ToInt(double v) { return v > int.MaxValue ? int.MaxValue : v < int.MinValue ? int.MinValue : (int)v; }

        bool BanHits(Dictionary<string, object> b, Account a)
        {
            string v = J.S(b, "value");
            switch (J.S(b, "kind"))
            {
                case "email": return v != "" && string.Equals(v, a.Email, StringComparison.OrdinalIgnoreCase);
                case "hwid": return a.Devices.Contains(v);
                case "ip": return v == Ip && Seen(a);
            }
            return false;
        }

        static readonly Regex LogLine = new Regex(@"^(\S+ \S+) (WC|WP|WG|RD|AT) (-?\d+) \((-?\d+) -> (-?\d+)\) (.*)$");

        Answer InvAccount(Req r)
        {
            Account a = Acc(r, "account");
            if (a == null) return NoAccount(r.Get("account"));
            var ss = SessionsOf(a);
            bool on = InGame().Contains(a);
            Func<List<Dictionary<string, object>>, List<object>> mine = rows => rows.Where(x => string.Equals(J.S(x, "account"), a.Name, StringComparison.OrdinalIgnoreCase))
                .Reverse().Select(x => { var o = J.Copy(x); o.Remove("account"); return (object)o; }).ToList();
            var spend = new List<object>();
            foreach (string line in a.Log)
            {
                Match m = LogLine.Match(line);
                if (m.Success && m.Groups[3].Value.StartsWith("-") && !m.Groups[6].Value.StartsWith("admin "))   // staff debits are in creditLog
                    spend.Add(J.O("what", m.Groups[6].Value, "cur", m.Groups[2].Value, "price", -long.Parse(m.Groups[3].Value, IC), "before", long.Parse(m.Groups[4].Value, IC),
                        "after", long.Parse(m.Groups[5].Value, IC), "at", m.Groups[1].Value.Substring(0, 16)));
            }
            spend.Reverse();
            var acc = J.O("account", a.Name, "online", on, "onlineIp", on ? Ip : "", "since", on ? Fmt(A.InGameSince[a.Name]) : "", "lastOut", "", "accBanned", a.Banned ? 1 : 0,
                "email", a.Email ?? "",
                "permBans", A.PermBans.Where(b => J.I(b, "active") == 1 && BanHits(b, a)).Select(b => (object)J.O("id", J.I(b, "id"), "kind", J.S(b, "kind"), "value", J.S(b, "value"))).ToList(),
                "credits", Credits(a), "vip", Vip(a),
                "chars", a.Characters.Select(c => (object)J.O("name", c.Name, "level", c.Level, "class", c.Class, "reset", c.Resets, "mreset", c.GrandResets, "map", c.Map,
                    "zen", ToInt(c.Zen), "banned", c.Banned ? 1 : 0, "online", on && GameChar(a) == c ? 1 : 0, "mapName", MapName(c.Map), "x", 125, "y", 125, "mlevel", c.MasterLevel)).ToList(),
                "ips", ss.Count == 0 ? new List<object>() : new List<object> { J.O("ip", Ip, "count", ss.Count, "first", Fmt(ss.First().At), "last", Fmt(ss.Last().At)) },
                "hwids", a.Devices.Select(d => (object)J.O("hwid", d, "pc", Pc(d), "count", ss.Count(s => s.Device == d), "last", ss.Where(s => s.Device == d).Select(s => Fmt(s.At)).LastOrDefault() ?? "", "src", "launcher")).ToList(),
                "sessions", ss.AsEnumerable().Reverse().Select(s => (object)J.O("ip", Ip, "hwid", s.Device, "pc", Pc(s.Device), "in", Fmt(s.At), "out", "", "min", -1, "plat", Plat(s.Platform))).ToList(),
                "alts", W.Accounts.Where(o => o != a).SelectMany(o => o.Devices.Where(d => a.Devices.Contains(d)).Select(d => (object)J.O("account", o.Name, "hwid", d,
                    "count", SessionsOf(o).Count(s => s.Device == d), "last", LastSeen(o), "src", "launcher"))).ToList(),
                "spend", spend, "creditLog", mine(A.CreditLog), "passChanges", mine(A.PassChanges), "charEdits", mine(A.CharEdits), "banLog", mine(A.BanLog));
            return Answer.Ok(J.O("acc", acc));
        }

        static string MapName(int map)
        {
            string[] names = { "Lorencia", "Dungeon", "Devias", "Noria", "Lost Tower" };
            return map >= 0 && map < names.Length ? names[map] : "Map " + map;
        }

        List<object> InvOnline()
        {
            return InGame().Where(a => GameChar(a) != null).Select(a =>
            {
                Character c = GameChar(a);
                var s = SessionsOf(a).LastOrDefault();
                return (object)J.O("account", a.Name, "char", c.Name, "level", c.Level, "class", c.Class, "reset", c.Resets, "map", c.Map, "ip", Ip, "since", Fmt(A.InGameSince[a.Name]),
                    "plat", Plat(s == null ? "pc" : s.Platform), "mapName", MapName(c.Map), "x", 125, "y", 125, "mreset", c.GrandResets, "mlevel", c.MasterLevel, "offline", 0, "country", "");
            }).ToList();
        }

        Answer InvIp(Req r)
        {
            string ip = r.Get("ip").Trim();
            System.Net.IPAddress parsed;
            if (!System.Net.IPAddress.TryParse(ip, out parsed)) return Answer.Fail("bad_ip", "Not an IP address");
            var accs = ip == Ip ? W.Accounts.Where(Seen).ToList() : new List<Account>();
            var ban = A.PermBans.FirstOrDefault(b => J.I(b, "active") == 1 && J.S(b, "kind") == "ip" && J.S(b, "value") == ip);
            string verdict = ban != null ? "banned (permanent ban #" + J.I(ban, "id") + ")" : accs.Count == 0 ? "unknown: no account used this IP"
                : accs.Count == 1 ? "clean: one account" : "shared: " + accs.Count + " accounts on this IP";
            var devs = accs.SelectMany(a => a.Devices).Distinct().ToList();
            return Answer.Ok(J.O("ip", J.O("ip", ip, "verdict", verdict,
                "accounts", accs.Select(a => { var ss = SessionsOf(a); return (object)J.O("account", a.Name, "sessions", ss.Count, "hwids", a.Devices.Count,
                    "first", ss.Count == 0 ? "" : Fmt(ss.First().At), "last", LastSeen(a)); }).ToList(),
                "hwids", devs.Select(d => (object)J.O("hwid", d, "pc", Pc(d), "accounts", W.Accounts.Count(a => a.Devices.Contains(d)),
                    "sessions", W.Sessions.Values.Count(s => s.Device == d), "last", W.Sessions.Values.Where(s => s.Device == d).Select(s => Fmt(s.At)).DefaultIfEmpty("").Max(), "src", "launcher")).ToList())));
        }

        Answer InvCredit(Req r)
        {
            Account a = Acc(r, "account");
            if (a == null) return NoAccount(r.Get("account"));
            string cur = r.Get("currency").Trim().ToUpperInvariant();
            if (!Curs.Contains(cur)) return Answer.Fail("bad_currency", "Currency is one of WC, WP, WG, RD, AT");
            long delta = r.Long("delta"), before; a.Credits.TryGetValue(cur, out before);
            if (delta == 0) return Answer.Fail("bad_delta", "Enter an amount");
            if (before + delta < 0) return Answer.Fail("insufficient", a.Name + " has only " + before + " " + cur);
            string reason = r.Get("reason").Trim();
            a.Credit(cur, delta, "admin " + r.Acc.Name + (reason != "" ? ": " + reason : ""));
            A.CreditLog.Add(J.O("account", a.Name, "cur", cur, "delta", delta, "before", before, "after", before + delta, "reason", reason, "admin", r.Acc.Name, "at", Now));
            S.Say("ADMIN " + r.Acc.Name + " credit " + a.Name + " " + cur + " " + (delta > 0 ? "+" : "") + delta + " -> " + (before + delta));
            return Answer.Ok(J.O("currency", cur, "name", a.Name, "before", before, "after", before + delta, "online", a.InGame, "credits", Credits(a)));
        }

        Answer InvCreate(Req r)
        {
            string name = r.Get("account").Trim(), pass = r.Get("password");
            if (!Regex.IsMatch(name, "^[A-Za-z0-9]{4,10}$")) return Answer.Fail("bad_account", "An account name is 4-10 letters or digits");
            if (!Regex.IsMatch(pass, "^[A-Za-z0-9]{4,20}$")) return Answer.Fail("bad_password", "A password is 4-20 letters or digits");
            if (W.Find(name) != null) return Answer.Fail("exists", "The account " + name + " already exists");
            W.Accounts.Add(new Account { Name = name, Id = Account.IdFor(name), Password = pass });
            S.Say("ADMIN " + r.Acc.Name + " created account " + name);
            return Answer.Ok(J.O("account", name));
        }

        Answer InvVip(Req r)
        {
            Account a = Acc(r, "account");
            if (a == null) return NoAccount(r.Get("account"));
            int level = r.Int("level");
            if (level < 0 || level > 10) return Answer.Fail("bad_level", "VIP level is 0-10");
            a.VipLevel = level;
            DateTime exp;
            if (level > 0 && (!DateTime.TryParse(a.VipExpire, IC, DateTimeStyles.None, out exp) || exp < DateTime.Today)) a.VipExpire = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd", IC);
            a.Log.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", IC) + " VIP set to " + level + " by admin " + r.Acc.Name);
            S.Say("ADMIN " + r.Acc.Name + " set VIP " + level + " on " + a.Name);
            return Answer.Ok(J.O("vip", Vip(a)));
        }

        List<object> AaList(string account)
        {
            return A.AdminChecks.Where(x => string.Equals(J.S(x, "account"), account.Trim(), StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => J.I(x, "id")).Select(x => (object)J.Copy(x)).ToList();
        }

        Answer AaIssue(Req r)
        {
            Account a = Acc(r, "account");
            if (a == null) return NoAccount(r.Get("account"));
            string name = r.Get("adminname").Trim() != "" ? r.Get("adminname").Trim() : r.Acc.Name;
            foreach (var x in A.AdminChecks.Where(x => J.S(x, "account") == a.Name && J.I(x, "status") == 0)) x["status"] = 3;   // one open password at a time
            const string abc = "abcdefghjkmnpqrstuvwxyz23456789";
            byte[] rnd = new byte[10]; new Random().NextBytes(rnd);
            string pass = new string(rnd.Select(b => abc[b % abc.Length]).ToArray());
            A.AdminChecks.Add(J.O("id", NextId(A.AdminChecks, "id"), "account", a.Name, "admin", r.Acc.Name, "name", name, "status", 0, "created", Now, "login", "", "logout", "",
                "ip", Ip, "mail", 0, "reason", r.Get("reason").Trim()));
            S.Say("ADMIN " + r.Acc.Name + " issued an admin check of " + a.Name + " for " + name);
            return Answer.Ok(J.O("password", pass, "online", a.InGame, "list", AaList(a.Name)));
        }

        Answer AaCancel(Req r)
        {
            var x = A.AdminChecks.FirstOrDefault(c => J.I(c, "id") == r.Int("id"));
            if (x == null) return Answer.Fail("not_found", "No admin check #" + r.Int("id"));
            if (J.I(x, "status") != 0) return Answer.Fail("not_open", "This admin check is no longer open");
            x["status"] = 3;
            return Answer.Ok(J.O("list", AaList(J.S(x, "account"))));
        }

        Answer InvSetPass(Req r)
        {
            Account a = Acc(r, "account");
            if (a == null) return NoAccount(r.Get("account"));
            if (!Regex.IsMatch(r.Get("newpass"), "^[A-Za-z0-9]{4,20}$")) return Answer.Fail("bad_password", "A password is 4-20 letters or digits");
            a.Password = r.Get("newpass");
            A.PassChanges.Add(J.O("account", a.Name, "admin", r.Acc.Name, "ip", Ip, "at", Now));
            S.Say("ADMIN " + r.Acc.Name + " set a new password on " + a.Name);
            return Answer.Ok();
        }

        Answer InvBanAcc(Req r)
        {
            Account a = Acc(r, "account");
            if (a == null) return NoAccount(r.Get("account"));
            if (a == r.Acc) return Answer.Fail("self", "You cannot ban your own account");
            a.Banned = r.Bool("ban");
            if (a.Banned) foreach (string t in W.Sessions.Where(s => s.Value.Account == a.Name).Select(s => s.Key).ToList()) W.Sessions.Remove(t);   // signed out everywhere
            A.BanLog.Add(J.O("account", a.Name, "kind", "account", "target", a.Name, "action", a.Banned ? "ban" : "unban", "admin", r.Acc.Name, "at", Now));
            S.Say("ADMIN " + r.Acc.Name + (a.Banned ? " banned " : " unbanned ") + "account " + a.Name);
            return Answer.Ok(J.O("banned", a.Banned ? 1 : 0));
        }

        Answer InvBanChar(Req r)
        {
            Account owner; Character c = FindChar(r.Get("name"), out owner);
            if (c == null) return Answer.Fail("no_char", "No character named " + r.Get("name"));
            c.Banned = r.Bool("ban");
            A.BanLog.Add(J.O("account", owner.Name, "kind", "char", "target", c.Name, "action", c.Banned ? "ban" : "unban", "admin", r.Acc.Name, "at", Now));
            S.Say("ADMIN " + r.Acc.Name + (c.Banned ? " banned " : " unbanned ") + "character " + c.Name);
            return Answer.Ok(J.O("banned", c.Banned ? 1 : 0));
        }

        Answer PermBans(Req r)
        {
            bool all = r.Bool("all");
            return Answer.Ok(J.O("bans", A.PermBans.Where(b => all || J.I(b, "active") == 1).OrderByDescending(b => J.I(b, "id")).Select(b => (object)J.Copy(b)).ToList()));
        }

        Answer PermBan(Req r)
        {
            string kind = r.Get("kind").Trim().ToLowerInvariant(), value = r.Get("value").Trim();
            if (kind != "ip" && kind != "hwid" && kind != "email") return Answer.Fail("bad_kind", "Kind is ip, hwid or email");
            System.Net.IPAddress ipa;
            if (value == "" || kind == "ip" && !System.Net.IPAddress.TryParse(value, out ipa) || kind == "email" && !value.Contains("@")) return Answer.Fail("bad_value", "Not a valid " + kind);
            if (A.PermBans.Any(b => J.I(b, "active") == 1 && J.S(b, "kind") == kind && string.Equals(J.S(b, "value"), value, StringComparison.OrdinalIgnoreCase)))
                return Answer.Fail("exists", "This " + kind + " is already banned");
            var ban = J.O("id", NextId(A.PermBans, "id"), "kind", kind, "value", value, "active", 1, "source", "admin", "linkId", 0, "account", r.Get("account").Trim(),
                "note", r.Get("note").Trim(), "addedBy", r.Acc.Name, "addedAt", Now, "removedBy", "", "removedAt", "", "hits", 0, "lastHit", "");
            A.PermBans.Add(ban);
            var hit = W.Accounts.Where(a => BanHits(ban, a)).Select(a => a.Name).ToList();
            foreach (string n in hit) A.BanLog.Add(J.O("account", n, "kind", kind, "target", value, "action", "permban", "admin", r.Acc.Name, "at", Now));
            S.Say("ADMIN " + r.Acc.Name + " banned " + kind + " " + value + " forever (" + hit.Count + " account(s))");
            return Answer.Ok(J.O("kind", kind, "value", value, "accounts", hit));
        }

        Answer PermUnban(Req r)
        {
            var b = A.PermBans.FirstOrDefault(x => J.I(x, "id") == r.Int("id"));
            if (b == null) return Answer.Fail("not_found", "No ban #" + r.Int("id"));
            if (J.I(b, "active") != 1) return Answer.Ok(J.O("removed", 0));
            b["active"] = 0; b["removedBy"] = r.Acc.Name; b["removedAt"] = Now;
            S.Say("ADMIN " + r.Acc.Name + " lifted ban #" + J.I(b, "id"));
            return Answer.Ok(J.O("removed", 1));
        }

        Dictionary<string, object> Stats(Character c)
        {
            Dictionary<string, object> s;
            if (!A.CharStats.TryGetValue(c.Name, out s))
                A.CharStats[c.Name] = s = J.O("str", 28 + c.Level, "agi", 20 + c.Level / 2, "vit", 25 + c.Level / 2, "ene", 10 + c.Level / 4, "cmd", 0, "mexp", 0, "mpoint", 0);
            return s;
        }

        static bool HasMl(Character c) { return c.Level >= 400 || c.MasterLevel > 0; }

        Answer CharInfo(Req r)
        {
            Account owner; Character c = FindChar(r.Get("name"), out owner);
            if (c == null) return Answer.Fail("no_char", "No character named " + r.Get("name"));
            var s = Stats(c);
            return Answer.Ok(J.O("char", J.O("name", c.Name, "account", owner.Name, "class", c.Class, "level", c.Level, "resets", c.Resets, "gresets", c.GrandResets,
                "money", ToInt(c.Zen), "lvlup", c.Points, "pk", c.PkLevel, "map", c.Map, "str", J.I(s, "str"), "agi", J.I(s, "agi"), "vit", J.I(s, "vit"), "ene", J.I(s, "ene"),
                "cmd", J.I(s, "cmd"), "banned", c.Banned ? 1 : 0, "mlvl", c.MasterLevel, "mexp", J.I(s, "mexp"), "mpoint", J.I(s, "mpoint"), "hasMl", HasMl(c) ? 1 : 0)));
        }

        Answer CharSave(Req r)
        {
            Account owner; Character c = FindChar(r.Get("name"), out owner);
            if (c == null) return Answer.Fail("no_char", "No character named " + r.Get("name"));
            if (owner.InGame && GameChar(owner) == c) return Answer.Fail("online", c.Name + " is in game: edit after they leave");
            if (r.Int("level") < 1 || r.Int("level") > 400) return Answer.Fail("bad_level", "Level is 1-400");
            if (r.Int("class") < 0 || r.Int("class") > 255) return Answer.Fail("bad_class", "Class is 0-255");
            if (r.Int("resets") < 0 || r.Int("gresets") < 0 || r.Int("lvlup") < 0 || r.Int("money") < 0 || r.Int("mexp") < 0 || r.Int("mpoint") < 0) return Answer.Fail("bad_value", "Numbers cannot be negative");
            if (r.Int("pk") < 0 || r.Int("pk") > 6) return Answer.Fail("bad_pk", "PK level is 0-6");
            foreach (string k in new[] { "str", "agi", "vit", "ene", "cmd" }) if (r.Int(k) < 0 || r.Int(k) > 65535) return Answer.Fail("bad_stat", k + " is 0-65535");
            if (r.Int("mlvl") < 0 || r.Int("mlvl") > 400 || r.Int("mlvl") > 0 && !HasMl(c) && r.Int("level") < 400) return Answer.Fail("bad_mlvl", "Master level is 0-400, from level 400");
            var s = Stats(c);
            var before = J.O("class", c.Class, "level", c.Level, "resets", c.Resets, "gresets", c.GrandResets, "money", ToInt(c.Zen), "lvlup", c.Points, "pk", c.PkLevel, "mlvl", c.MasterLevel);
            foreach (var kv in s) before[kv.Key] = kv.Value;
            c.Class = r.Int("class"); c.Level = r.Int("level"); c.Resets = r.Int("resets"); c.GrandResets = r.Int("gresets"); c.Zen = r.Int("money");
            c.Points = r.Int("lvlup"); c.PkLevel = r.Int("pk"); c.MasterLevel = r.Int("mlvl");
            foreach (string k in new[] { "str", "agi", "vit", "ene", "cmd", "mexp", "mpoint" }) s[k] = r.Int(k);
            var changed = before.Keys.Where(k => J.I(before, k) != r.Int(k)).ToList();
            if (changed.Count > 0)
                A.CharEdits.Add(J.O("account", owner.Name, "name", c.Name, "admin", r.Acc.Name, "ip", Ip, "before", string.Join(" ", changed.Select(k => k + "=" + J.I(before, k)).ToArray()),
                    "after", string.Join(" ", changed.Select(k => k + "=" + r.Int(k)).ToArray()), "at", Now));
            S.Say("ADMIN " + r.Acc.Name + " edited character " + c.Name + (changed.Count > 0 ? ": " + string.Join(", ", changed.ToArray()) : " (no change)"));
            return Answer.Ok(J.O("saved", 1));
        }

        // ------------------------------------------------------------------ tickets

        Dictionary<string, object> Ticket(int id) { return A.Tickets.FirstOrDefault(t => J.I(t, "id") == id); }

        static Dictionary<string, object> TicketHead(Dictionary<string, object> t)
        {
            return J.O("id", J.I(t, "id"), "account", J.S(t, "account"), "char", J.S(t, "char"), "cat", J.S(t, "cat"), "subject", J.S(t, "subject"), "status", J.I(t, "status"),
                "lang", J.S(t, "lang"), "created", J.S(t, "created"), "updated", J.S(t, "updated"), "unread", J.B(t, "unread"), "messages", J.A(t, "messages").Count);
        }

        Answer TicketList(Req r)
        {
            string show = r.Get("show") == "" ? "open" : r.Get("show");
            int want = show == "open" ? 0 : show == "answered" ? 1 : show == "closed" ? 2 : show == "all" ? -1 : -2;
            if (want == -2) return Answer.Fail("bad_show", "show is open, answered, closed or all");
            return Answer.Ok(J.O("unread", A.Tickets.Count(t => J.B(t, "unread")), "total", A.Tickets.Count,
                "counts", J.O("open", A.Tickets.Count(t => J.I(t, "status") == 0), "answered", A.Tickets.Count(t => J.I(t, "status") == 1), "closed", A.Tickets.Count(t => J.I(t, "status") == 2)),
                "tickets", A.Tickets.Where(t => want < 0 || J.I(t, "status") == want).OrderByDescending(t => J.S(t, "updated")).Select(t => (object)TicketHead(t)).ToList()));
        }

        Answer TicketGet(Req r)
        {
            var t = Ticket(r.Int("id"));
            if (t == null) return Answer.Fail("not_found", "No ticket #" + r.Int("id"));
            t["unread"] = false;
            return Answer.Ok(J.O("ticket", TicketHead(t), "messages", J.A(t, "messages").Select(m => (object)J.O("staff", J.B(m, "staff"), "internal", J.B(m, "internal"),
                "author", J.S(m, "author"), "body", J.S(m, "body"), "at", J.S(m, "at"), "files", Strings(m, "files"))).ToList()));
        }

        Answer TicketReply(Req r)
        {
            var t = Ticket(r.Int("id"));
            if (t == null) return Answer.Fail("not_found", "No ticket #" + r.Int("id"));
            string body = r.Get("body").Trim();
            if (body == "") return Answer.Fail("empty", "Write an answer first");
            var msgs = J.A(t, "messages").Cast<object>().ToList();
            msgs.Add(J.O("staff", true, "internal", false, "author", r.Acc.Name, "body", body, "at", Now, "files", new List<object>()));
            t["messages"] = msgs; t["status"] = r.Bool("close") ? 2 : 1; t["updated"] = Now; t["unread"] = false;
            Account a = W.Find(J.S(t, "account"));
            bool mailed = a != null && !string.IsNullOrEmpty(a.Email);
            if (mailed) S.Say("MAIL to " + a.Email + ": ticket #" + J.I(t, "id") + " \"" + J.S(t, "subject") + "\" was answered by " + r.Acc.Name);
            return Answer.Ok(J.O("mailed", mailed));
        }

        Answer TicketStatus(Req r)
        {
            var t = Ticket(r.Int("id"));
            if (t == null) return Answer.Fail("not_found", "No ticket #" + r.Int("id"));
            if (r.Int("status") < 0 || r.Int("status") > 2) return Answer.Fail("bad_status", "Status is 0, 1 or 2");
            t["status"] = r.Int("status"); t["updated"] = Now;
            return Answer.Ok();
        }

        /// <summary>GET ...?action=file: the attachment's raw bytes; any refusal is a non-2xx status, which the client reads as "no file".</summary>
        Answer TicketFile(Req r)
        {
            lock (W)
            {
                if (S.NeedAdmin(r) != null) return Answer.Text("staff only", 403);
                var t = Ticket(r.Int("id"));
                string name = r.Get("name");
                byte[] b;
                if (t == null || !J.A(t, "messages").Any(m => Strings(m, "files").Contains(name)) || !A.TicketFiles.TryGetValue(J.I(t, "id") + "/" + name, out b))
                    return Answer.Text("no such file", 404);
                string ext = Path.GetExtension(name).ToLowerInvariant();
                return Answer.Bytes(b, ext == ".png" ? "image/png" : ext == ".jpg" ? "image/jpeg" : ext == ".txt" || ext == ".log" ? "text/plain; charset=utf-8" : "application/octet-stream");
            }
        }

        // ------------------------------------------------------------------ streamers

        Answer StreamList(Req r)
        {
            return Answer.Ok(J.O("waiting", A.Streamers.Count(x => J.I(x, "status") == 0), "checkedAt", Now, "error", "",
                "rows", A.Streamers.OrderByDescending(x => J.I(x, "id")).Select(x => (object)J.O("id", J.I(x, "id"), "account", J.S(x, "account"), "char", J.S(x, "char"),
                    "platform", J.S(x, "platform"), "channel", J.S(x, "channel"), "url", J.S(x, "url"), "lang", J.S(x, "lang"), "status", J.I(x, "status"), "note", J.S(x, "note"),
                    "created", J.S(x, "created"), "live", J.I(x, "status") == 1 ? J.I(x, "live") : -1)).ToList()));
        }

        Answer StreamDecide(Req r)
        {
            var x = A.Streamers.FirstOrDefault(s => J.I(s, "id") == r.Int("id"));
            if (x == null) return Answer.Fail("not_found", "No streamer request #" + r.Int("id"));
            int status = r.Int("status");
            if (status < 0 || status > 3) return Answer.Fail("bad_status", "Status is 0 waiting, 1 approved, 2 refused or 3 removed");
            x["status"] = status; x["note"] = r.Get("note").Trim();
            S.Say("ADMIN " + r.Acc.Name + " set streamer #" + J.I(x, "id") + " (" + J.S(x, "channel") + ") to " + new[] { "waiting", "approved", "refused", "removed" }[status]);
            return Answer.Ok();
        }
    }
}
