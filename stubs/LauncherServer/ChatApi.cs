// Stand-in for the game site's launcher API: the community chat (api.md §7). Channels, DMs,
// profiles, friends, moderation, the chat shop, uploads (avatars, images, files, video clips) and
// the chat staff console, all computed from the in-memory ChatWorld kept in World.Extra["chat"]
// and seeded from seed-chat.json. Chat accounts are named by Account.Id on the wire.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace LauncherServer
{
    public sealed partial class Server
    {
        partial void RegisterChat()
        {
            new ChatApi(this).Register();
        }
    }

    /// <summary>All chat state. Keys naming accounts are Account.Name (case-insensitive); lock (Data) around any use.</summary>
    public sealed class ChatWorld
    {
        public sealed class Role { public int Id, Position; public string Name = "", Color = ""; public bool Hoist, IsDefault, CanAdmin; public Dictionary<string, bool> Caps = new Dictionary<string, bool>(); }
        public sealed class Channel { public int Id, Position; public string Name = "", Topic = ""; public bool ReadOnly, StaffOnly, Active = true; }
        public sealed class Profile
        {
            public string Account = "", PublicName = "", About = "", Avatar = "";
            public int AvatarKind, Presence, Renames, Visits, EquipFrame, EquipNameTag;
            public bool NameLocked, Banned, Active = true;
            public DateTime Created = DateTime.Now, MutedUntil, LastRename, LastVisit;
            public List<int> Roles = new List<int>();
            public HashSet<string> Friends = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Requests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // incoming, by sender
            public HashSet<string> Blocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<int, DateTime> Owned = new Dictionary<int, DateTime>();                 // shop item -> expiry (MaxValue = forever)
            public Dictionary<int, long> ReadChan = new Dictionary<int, long>();                       // channel -> last id seen
            public Dictionary<string, long> ReadDm = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, long> DmCleared = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            public List<DateTime> Sends = new List<DateTime>(), Videos = new List<DateTime>();
        }
        public sealed class Msg
        {
            public long Id, Rev;
            public int Channel;                 // channel id, or 0 for a DM
            public string From = "", FromName = "", To;   // To = DM partner, null in a channel
            public string Body = "", Att = "";
            public int AttType, AttW, AttH;
            public DateTime At = DateTime.Now;
            public bool Edited, Deleted;
            public List<KeyValuePair<string, List<string>>> Reactions = new List<KeyValuePair<string, List<string>>>();
            public List<string> Mentions = new List<string>(), MentionNames = new List<string>();   // accounts, and their names as written
        }
        public sealed class Blob { public string Name = "", Owner = "", Type = "", FileName = "", Kind = "", ThumbType = "image/jpeg"; public byte[] Data, Thumb; public DateTime At = DateTime.Now; public double Dur; }
        public sealed class Upload { public string Id = "", Owner = ""; public long Size; public MemoryStream Data = new MemoryStream(); public DateTime At = DateTime.Now; }
        public sealed class Report { public long Id, MsgId; public string From = "", Body = "", Acc = ""; public DateTime At = DateTime.Now; }
        public sealed class ShopItem { public int Id, Price, Days; public string Kind = "", Name = "", Config = "", Currency = "WC"; public bool Active = true; }

        public List<Role> Roles = new List<Role>();
        public List<Channel> Channels = new List<Channel>();
        public Dictionary<string, Profile> Profiles = new Dictionary<string, Profile>(StringComparer.OrdinalIgnoreCase);
        public List<Msg> Messages = new List<Msg>();
        public List<Report> Reports = new List<Report>();
        public List<ShopItem> Shop = new List<ShopItem>();
        public List<string> FrameFiles = new List<string>();
        public Dictionary<string, int> Video = new Dictionary<string, int>();
        public Dictionary<string, Blob> Avatars = new Dictionary<string, Blob>(), Images = new Dictionary<string, Blob>(), Files = new Dictionary<string, Blob>(), Clips = new Dictionary<string, Blob>();
        public Dictionary<string, Upload> Uploads = new Dictionary<string, Upload>();
        public Dictionary<string, KeyValuePair<string, DateTime>> Tickets = new Dictionary<string, KeyValuePair<string, DateTime>>();   // t -> file id, expiry
        public long NextMsg = 1, NextReport = 1, Rev;
    }

    /// <summary>The chat pages. Every handler locks World (the server's Data) for its whole run.</summary>
    sealed class ChatApi
    {
        static readonly string[] Caps = { "CanDelete", "CanEdit", "CanMute", "CanBan", "CanLockName", "CanRemoveName", "CanChannels", "CanRoles", "CanReports", "CanSeeAccount", "CanFiles" };
        static readonly string[] VideoKeys = { "enabled", "maxSeconds", "maxMB", "keepHours", "keepHoursRep", "gapSeconds", "perDay", "diskGB" };
        const int MaxRenames = 3, RenameDays = 7, FileDays = 7, OwnerPower = 1000;
        const string Time = "yyyy-MM-dd HH:mm:ss";

        readonly Server S;
        readonly World D;
        readonly ChatWorld W;

        public ChatApi(Server s)
        {
            S = s; D = s.Data;
            W = new ChatWorld();
            D.Extra["chat"] = W;
            Seed(Path.Combine(s.DataDir, "seed-chat.json"));
        }

        public void Register()
        {
            string b = "api/launcher/";
            S.Route(b + "chat.php", r => Locked(r, Load));
            S.Route(b + "chatfetch.php", r => Locked(r, Fetch));
            S.Route(b + "chatsend.php", r => Locked(r, Send));
            S.Route(b + "chatping.php", r => Locked(r, Ping));
            S.Route(b + "chatreact.php", r => Locked(r, React));
            S.Route(b + "chatprofile.php", r => Locked(r, ProfileAct));
            S.Route(b + "chatmod.php", r => Locked(r, Mod));
            S.Route(b + "translate.php", Translate);
            S.Route(b + "chatshop.php", r => Locked(r, Shop));
            S.Route(b + "chatavatar.php", r => Locked(r, a => Picture(a, "avatar", W.Avatars, "a", 2)));
            S.Route(b + "chatimg.php", r => Locked(r, a => Picture(a, "image", W.Images, "i", 8)));
            S.Route(b + "chatfile.php", r => Locked(r, FilePage));
            S.Route(b + "chatfileget.php", r => Locked(r, FileGet));
            S.Route(b + "chatvid.php", r => Locked(r, Vid));
            S.Route(b + "chatvidget.php", r => Locked(r, VidGet));
            S.Route(b + "chatadmin_api.php", r => Locked(r, Admin));
            S.RoutePrefix("chat/avatars/", r => Locked(r, x => Stored(W.Avatars, x.Path.Substring("chat/avatars/".Length))));
            S.RoutePrefix("chat/images/", r => Locked(r, x => Stored(W.Images, x.Path.Substring("chat/images/".Length))));
            S.RoutePrefix("chat/frames/", FramePng);
        }

        Answer Locked(Req r, Func<Req, Answer> h) { lock (D) return h(r); }

        // ------------------------------------------------------------------ seed

        void Seed(string file)
        {
            Dictionary<string, object> s = File.Exists(file) ? Answer.Ser().Deserialize<Dictionary<string, object>>(File.ReadAllText(file)) : new Dictionary<string, object>();
            Dictionary<string, object> v = J.D(s, "video");
            foreach (string k in VideoKeys) W.Video[k] = v != null && v.ContainsKey(k) ? J.I(v, k) : 0;
            foreach (var x in J.A(s, "roles"))
            {
                var role = new ChatWorld.Role { Id = J.I(x, "id"), Name = J.S(x, "name"), Color = J.S(x, "color"), Position = J.I(x, "position"), Hoist = J.B(x, "hoist"), IsDefault = J.B(x, "isDefault"), CanAdmin = J.B(x, "canAdmin") };
                var caps = J.V(x, "caps") as System.Collections.IEnumerable;
                foreach (string c in Caps) role.Caps[c] = caps != null && caps.Cast<object>().Any(o => Convert.ToString(o) == c);
                W.Roles.Add(role);
            }
            foreach (var x in J.A(s, "channels"))
                W.Channels.Add(new ChatWorld.Channel { Id = J.I(x, "id"), Name = J.S(x, "name"), Topic = J.S(x, "topic"), Position = J.I(x, "position"), ReadOnly = J.B(x, "readOnly"), StaffOnly = J.B(x, "staffOnly"), Active = !x.ContainsKey("active") || J.B(x, "active") });
            // Every account of seed.json has a chat profile (needSetup false); seed-chat.json may dress it.
            foreach (Account a in D.Accounts) NewProfile(a.Name, a.Name).Created = DateTime.Now.AddDays(-30);
            foreach (var x in J.A(s, "profiles"))
            {
                ChatWorld.Profile p;
                if (!W.Profiles.TryGetValue(J.S(x, "account"), out p)) continue;
                if (J.S(x, "name") != "") p.PublicName = J.S(x, "name");
                p.About = J.S(x, "about");
                p.Presence = J.I(x, "presence");
                if (x.ContainsKey("roles")) p.Roles = (J.V(x, "roles") as System.Collections.IEnumerable).Cast<object>().Select(o => Convert.ToInt32(o)).ToList();
                if (x.ContainsKey("avatar")) { p.AvatarKind = 2; p.Avatar = J.S(x, "avatar"); }
            }
            foreach (var x in J.A(s, "shop"))
            {
                object cfg = J.V(x, "config");
                W.Shop.Add(new ChatWorld.ShopItem { Id = J.I(x, "id"), Kind = J.S(x, "kind"), Name = J.S(x, "name"), Currency = J.S(x, "currency"), Price = J.I(x, "price"), Days = J.I(x, "days"), Active = !x.ContainsKey("active") || J.B(x, "active"), Config = cfg is string ? (string)cfg : Answer.Ser().Serialize(cfg) });
            }
            foreach (object f in (J.V(s, "frameFiles") as System.Collections.IEnumerable) ?? new object[0]) W.FrameFiles.Add(Convert.ToString(f));
            // Messages: "ago" minutes before start; ids follow time.
            foreach (var x in J.A(s, "messages").OrderByDescending(x => J.I(x, "ago")))
            {
                ChatWorld.Profile from;
                if (!W.Profiles.TryGetValue(J.S(x, "from"), out from)) continue;
                var m = NewMsg(from, J.S(x, "body"), J.I(x, "channel"), J.S(x, "to") == "" ? null : Acc(J.S(x, "to"))?.Name);
                m.At = DateTime.Now.AddMinutes(-J.I(x, "ago"));
                Dictionary<string, object> rx = J.D(x, "reactions");
                if (rx != null) foreach (var kv in rx) m.Reactions.Add(new KeyValuePair<string, List<string>>(kv.Key, ((System.Collections.IEnumerable)kv.Value).Cast<object>().Select(o => Acc(Convert.ToString(o))?.Name).Where(n => n != null).ToList()));
            }
        }

        ChatWorld.Profile NewProfile(string account, string name)
        {
            var p = new ChatWorld.Profile { Account = account, PublicName = name };
            p.Roles.AddRange(W.Roles.Where(r => r.IsDefault).Select(r => r.Id));
            W.Profiles[account] = p;
            return p;
        }

        ChatWorld.Msg NewMsg(ChatWorld.Profile from, string body, int channel, string to)
        {
            var m = new ChatWorld.Msg { Id = W.NextMsg++, Rev = ++W.Rev, From = from.Account, FromName = from.PublicName, Body = body, Channel = to == null ? channel : 0, To = to };
            // Mentions: "@Name" of any profile, longest names first.
            string low = body.ToLowerInvariant();
            foreach (var p in W.Profiles.Values.OrderByDescending(q => q.PublicName.Length))
                if (p.PublicName != "" && low.Contains("@" + p.PublicName.ToLowerInvariant()) && !m.Mentions.Contains(p.Account)) { m.Mentions.Add(p.Account); m.MentionNames.Add(p.PublicName); }
            W.Messages.Add(m);
            return m;
        }

        // ------------------------------------------------------------------ lookups

        /// <summary>An account by its chat id (Account.Id); a login name is accepted too.</summary>
        Account Acc(string id) { return string.IsNullOrEmpty(id) ? null : D.Accounts.FirstOrDefault(a => a.Id == id) ?? D.Find(id); }
        Account AccOf(string name) { return D.Find(name); }
        ChatWorld.Profile Prof(Account a) { ChatWorld.Profile p; return a != null && W.Profiles.TryGetValue(a.Name, out p) ? p : null; }
        string IdOf(string name) { Account a = D.Find(name); return a != null ? a.Id : name; }

        List<ChatWorld.Role> RolesOf(ChatWorld.Profile p)
        {
            return p == null ? new List<ChatWorld.Role>() : W.Roles.Where(r => p.Roles.Contains(r.Id)).OrderByDescending(r => r.Position).ToList();
        }
        bool Owner(ChatWorld.Profile p) { Account a = p == null ? null : AccOf(p.Account); return a != null && a.IsAdmin; }
        int Power(ChatWorld.Profile p) { return Owner(p) ? OwnerPower : RolesOf(p).Select(r => r.Position).DefaultIfEmpty(0).Max(); }
        bool Cap(ChatWorld.Profile p, string cap) { return Owner(p) || RolesOf(p).Any(r => r.Caps.ContainsKey(cap) && r.Caps[cap]); }
        bool CanAdmin(ChatWorld.Profile p) { return Owner(p) || RolesOf(p).Any(r => r.CanAdmin); }
        bool Staff(ChatWorld.Profile p) { return CanAdmin(p) || Caps.Any(c => Cap(p, c)); }
        ChatWorld.Role Top(ChatWorld.Profile p) { return RolesOf(p).FirstOrDefault(r => r.Position > 0); }
        bool Muted(ChatWorld.Profile p) { return p.MutedUntil > DateTime.Now; }

        string Equipped(ChatWorld.Profile p, int id)
        {
            DateTime until;
            if (p == null || id == 0 || !p.Owned.TryGetValue(id, out until) || until < DateTime.Now) return "";
            var it = W.Shop.FirstOrDefault(x => x.Id == id);
            return it == null ? "" : it.Config;
        }

        /// <summary>0 offline, 1 online, 2 away (chat not active), 3 do not disturb. Online = the account holds a session.</summary>
        int Status(ChatWorld.Profile p)
        {
            bool on = D.Sessions.Values.Any(s => string.Equals(s.Account, p.Account, StringComparison.OrdinalIgnoreCase));
            if (!on) return 0;
            return p.Presence == 1 ? 3 : p.Active ? 1 : 2;
        }

        static Dictionary<string, object> RoleTag(ChatWorld.Role r) { return J.O("id", r.Id, "name", r.Name, "color", r.Color, "position", r.Position, "hoist", r.Hoist); }

        Dictionary<string, object> RenameInfo(ChatWorld.Profile p)
        {
            DateTime next = p.LastRename.AddDays(RenameDays);
            bool cool = p.Renames > 0 && next > DateTime.Now;
            return J.O("renamesLeft", Math.Max(0, MaxRenames - p.Renames), "cooldown", cool, "nextInDays", cool ? (int)Math.Ceiling((next - DateTime.Now).TotalDays) : 0, "locked", p.NameLocked);
        }

        Dictionary<string, object> Member(ChatWorld.Profile p)
        {
            Account a = AccOf(p.Account);
            return J.O("account", IdOf(p.Account), "name", p.PublicName, "about", p.About, "avatar", p.Avatar, "color", Color(p),
                "avatarKind", p.AvatarKind, "status", Status(p), "power", Power(p), "presence", p.Presence, "visits", p.Visits,
                "frame", Equipped(p, p.EquipFrame), "nametag", Equipped(p, p.EquipNameTag), "since", p.Created.ToString("yyyy-MM-dd"),
                "device", 1, "ingame", a != null && a.InGame, "roles", RolesOf(p).Select(RoleTag).ToList(), "owner", Owner(p));
        }

        string Color(ChatWorld.Profile p) { var t = Top(p); return t == null ? "" : t.Color; }

        // Seconds a clip or a file is still kept: the tiles show them as hours (or minutes) left.
        int ClipLeft(ChatWorld.Blob c)
        {
            bool reported = W.Reports.Any(rp => W.Messages.Any(m => m.Id == rp.MsgId && m.AttType == 2 && m.Att == c.Name));
            double s = W.Video[reported ? "keepHoursRep" : "keepHours"] * 3600.0 - (DateTime.Now - c.At).TotalSeconds;
            return s <= 0 ? 0 : (int)Math.Ceiling(s);
        }
        int FileLeft(ChatWorld.Blob f) { double s = FileDays * 86400.0 - (DateTime.Now - f.At).TotalSeconds; return s <= 0 ? 0 : (int)Math.Ceiling(s); }

        Dictionary<string, object> MsgRow(ChatWorld.Msg m, ChatWorld.Profile me)
        {
            ChatWorld.Profile f; W.Profiles.TryGetValue(m.From, out f);
            var top = Top(f);
            var row = J.O("id", m.Id, "from", IdOf(m.From), "fromName", f != null ? f.PublicName : m.FromName, "color", f == null ? "" : Color(f),
                "rank", top == null ? "" : top.Name, "rankColor", top == null ? "" : top.Color,
                "avatarKind", f == null ? 0 : f.AvatarKind, "avatar", f == null ? "" : f.Avatar,
                "body", m.Deleted ? "" : m.Body, "attType", m.Deleted ? 0 : m.AttType, "att", m.Deleted ? "" : m.Att, "attW", m.AttW, "attH", m.AttH,
                "at", m.At.ToString(Time), "edited", m.Edited, "deleted", m.Deleted,
                "mine", me != null && string.Equals(m.From, me.Account, StringComparison.OrdinalIgnoreCase), "owner", Owner(f),
                "frame", Equipped(f, f == null ? 0 : f.EquipFrame), "nametag", Equipped(f, f == null ? 0 : f.EquipNameTag),
                "reactions", Reactions(m, me),
                "mentions", m.MentionNames.ToList());
            ChatWorld.Blob b;
            if (!m.Deleted && m.AttType == 2 && W.Clips.TryGetValue(m.Att, out b))
                row["vid"] = J.O("left", ClipLeft(b), "thumb", b.Thumb != null, "dur", b.Dur, "size", (long)b.Data.Length);
            if (!m.Deleted && m.AttType == 3 && W.Files.TryGetValue(m.Att, out b))
                row["file"] = J.O("name", b.FileName, "kind", b.Kind, "left", FileLeft(b), "size", (long)b.Data.Length);
            return row;
        }

        List<Dictionary<string, object>> Reactions(ChatWorld.Msg m, ChatWorld.Profile me)
        {
            return m.Reactions.Where(kv => kv.Value.Count > 0).Select(kv => J.O("e", kv.Key, "c", kv.Value.Count,
                "mine", me != null && kv.Value.Contains(me.Account, StringComparer.OrdinalIgnoreCase))).ToList();
        }

        bool CanSee(ChatWorld.Channel c, ChatWorld.Profile me) { return c != null && c.Active && (!c.StaffOnly || (me != null && Staff(me))); }

        /// <summary>True when me may read m (its channel is visible, or me is one side of the DM).</summary>
        bool Visible(ChatWorld.Msg m, ChatWorld.Profile me)
        {
            if (m.To == null) return CanSee(W.Channels.FirstOrDefault(c => c.Id == m.Channel), me);
            return me != null && (Same(m.From, me.Account) || Same(m.To, me.Account));
        }
        static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        IEnumerable<ChatWorld.Msg> Thread(ChatWorld.Profile me, string other)
        {
            long cleared; me.DmCleared.TryGetValue(other, out cleared);
            return W.Messages.Where(m => m.To != null && m.Id > cleared && ((Same(m.From, me.Account) && Same(m.To, other)) || (Same(m.From, other) && Same(m.To, me.Account))));
        }

        /// <summary>DM partners of me, newest thread first, with last message and unread counts.</summary>
        List<Dictionary<string, object>> Dms(ChatWorld.Profile me, bool full)
        {
            var rows = new List<Dictionary<string, object>>();
            var partners = W.Messages.Where(m => m.To != null && (Same(m.From, me.Account) || Same(m.To, me.Account)))
                .Select(m => Same(m.From, me.Account) ? m.To : m.From).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (string o in partners)
            {
                var t = Thread(me, o).ToList();
                if (t.Count == 0) continue;
                ChatWorld.Msg last = t[t.Count - 1];
                long read; me.ReadDm.TryGetValue(o, out read);
                var unread = t.Where(m => Same(m.From, o) && m.Id > read && !m.Deleted).ToList();
                ChatWorld.Profile p; W.Profiles.TryGetValue(o, out p);
                var row = J.O("account", IdOf(o), "name", p != null ? p.PublicName : o, "lastId", last.Id, "lastFromMe", Same(last.From, me.Account),
                    "unread", unread.Count, "lastUnreadAt", unread.Count > 0 ? unread[unread.Count - 1].At.ToString(Time) : "");
                if (full)
                {
                    row["avatar"] = p == null ? "" : p.Avatar; row["avatarKind"] = p == null ? 0 : p.AvatarKind;
                    row["lastBody"] = last.Deleted ? "" : last.Body != "" ? last.Body : last.AttType == 1 ? "[image]" : last.AttType == 2 ? "[video]" : last.AttType == 3 ? "[file]" : "";
                    row["lastAt"] = last.At.ToString(Time);
                    row["frame"] = Equipped(p, p == null ? 0 : p.EquipFrame); row["nametag"] = Equipped(p, p == null ? 0 : p.EquipNameTag);
                }
                rows.Add(row);
            }
            return rows.OrderByDescending(x => (long)x["lastId"]).ToList();
        }

        /// <summary>Records the chat's active flag (?active=1/0) that drives "away".</summary>
        void Touch(Req r, ChatWorld.Profile me) { if (me != null && r.Get("active") != "") me.Active = r.Bool("active"); }

        Answer Need(Req r, out Account a, out ChatWorld.Profile me, bool profile = true)
        {
            a = r.Acc; me = Prof(a);
            Answer e = S.NeedAcc(r);
            if (e != null) return e;
            if (profile && me == null) return Answer.Fail("need_setup", "Choose your chat name first");
            return null;
        }

        static Answer Fail(string code, string message) { return Answer.Fail(code, message); }

        // ------------------------------------------------------------------ chat.php, chatfetch.php, chatsend.php, chatping.php

        Answer Load(Req r)
        {
            Account a; ChatWorld.Profile me;
            Answer e = Need(r, out a, out me, false);
            if (e != null) return e;
            var video = J.O("on", W.Video["enabled"] == 1, "maxSeconds", W.Video["maxSeconds"], "maxMB", W.Video["maxMB"]);
            if (me == null)
                return Answer.Ok(J.O("video", video, "me", J.O("account", a.Id, "needSetup", true, "publicName", "", "perms", J.O()),
                    "roles", new List<object>(), "channels", new List<object>(), "members", new List<object>(), "friends", new List<object>(),
                    "requests", new List<object>(), "blocks", new List<object>(), "dms", new List<object>(), "mentionTotal", 0));
            Touch(r, me);
            if ((DateTime.Now - me.LastVisit).TotalMinutes >= 30) me.Visits++;
            me.LastVisit = DateTime.Now;
            var perms = new Dictionary<string, object>();
            foreach (string c in Caps) perms[c.Substring(3).ToLowerInvariant()] = Cap(me, c);
            var meRow = J.O("account", a.Id, "needSetup", false, "publicName", me.PublicName, "about", me.About, "presence", me.Presence,
                "avatarKind", me.AvatarKind, "avatar", me.Avatar, "color", Color(me), "frame", Equipped(me, me.EquipFrame), "nametag", Equipped(me, me.EquipNameTag),
                "roles", RolesOf(me).Select(RoleTag).ToList(), "owner", Owner(me), "canAdmin", CanAdmin(me), "power", Power(me), "staff", Staff(me),
                "nameLocked", me.NameLocked, "banned", me.Banned, "muted", Muted(me), "mutedUntil", Muted(me) ? me.MutedUntil.ToString(Time) : "",
                "rename", RenameInfo(me), "perms", perms);
            var channels = new List<Dictionary<string, object>>();
            int total = 0;
            foreach (var c in W.Channels.Where(c => CanSee(c, me)).OrderBy(c => c.Position).ThenBy(c => c.Id))
            {
                long read; me.ReadChan.TryGetValue(c.Id, out read);
                int n = W.Messages.Count(m => m.To == null && m.Channel == c.Id && m.Id > read && !m.Deleted && !Same(m.From, me.Account) && m.Mentions.Contains(me.Account, StringComparer.OrdinalIgnoreCase));
                total += n;
                channels.Add(J.O("id", c.Id, "name", c.Name, "topic", c.Topic, "readOnly", c.ReadOnly, "staffOnly", c.StaffOnly, "mentions", n));
            }
            var members = W.Profiles.Values.Where(p => AccOf(p.Account) != null).OrderBy(p => p.PublicName, StringComparer.OrdinalIgnoreCase).ToList();
            return Answer.Ok(J.O("video", video, "me", meRow,
                "roles", W.Roles.OrderByDescending(x => x.Position).Select(x => { var t = RoleTag(x); t["isDefault"] = x.IsDefault; return t; }).ToList(),
                "channels", channels, "mentionTotal", total,
                "members", members.Select(Member).ToList(),
                "friends", members.Where(p => me.Friends.Contains(p.Account)).Select(Member).ToList(),
                "requests", me.Requests.Select(n => { ChatWorld.Profile p; W.Profiles.TryGetValue(n, out p); return J.O("account", IdOf(n), "name", p != null ? p.PublicName : n); }).ToList(),
                "blocks", me.Blocks.Select(IdOf).ToList(),
                "dms", Dms(me, true)));
        }

        /// <summary>Finds the conversation of a fetch or send: a visible channel, or a DM partner with a profile.</summary>
        Answer Target(string scope, string target, ChatWorld.Profile me, out ChatWorld.Channel chan, out ChatWorld.Profile other)
        {
            chan = null; other = null;
            if (scope == "dm")
            {
                other = Prof(Acc(target));
                if (other == null) return Fail("no_user", "No such member");
                if (Same(other.Account, me.Account)) return Fail("no_user", "That is you");
                return null;
            }
            int id; int.TryParse(target, out id);
            chan = W.Channels.FirstOrDefault(c => c.Id == id);
            return CanSee(chan, me) ? null : Fail("no_channel", "No such channel");
        }

        Answer Fetch(Req r)
        {
            Account a; ChatWorld.Profile me;
            Answer e = Need(r, out a, out me);
            if (e != null) return e;
            Touch(r, me);
            string scope = r.Get("scope");
            ChatWorld.Channel chan; ChatWorld.Profile other;
            e = Target(scope, scope == "dm" ? r.Get("with") : r.Get("id"), me, out chan, out other);
            if (e != null) return e;
            List<ChatWorld.Msg> conv = (chan != null ? W.Messages.Where(m => m.To == null && m.Channel == chan.Id) : Thread(me, other.Account)).ToList();
            long after = r.Long("after");
            // The first page is the latest 60; later polls return what came after the client's last id.
            List<ChatWorld.Msg> page = after <= 0 ? conv.Skip(Math.Max(0, conv.Count - 60)).ToList() : conv.Where(m => m.Id > after).Take(200).ToList();
            var changed = new List<Dictionary<string, object>>();
            long since;
            if (after > 0 && long.TryParse(r.Get("since"), out since))
                changed = conv.Where(m => m.Id <= after && m.Rev > since).Select(m => MsgRow(m, me)).ToList();
            if (r.Bool("seen") && conv.Count > 0)
            {
                long last = conv[conv.Count - 1].Id;
                if (chan != null) me.ReadChan[chan.Id] = last; else me.ReadDm[other.Account] = last;
            }
            return Answer.Ok(J.O("now", W.Rev.ToString(CultureInfo.InvariantCulture), "changed", changed, "messages", page.Select(m => MsgRow(m, me)).ToList()));
        }

        Answer Send(Req r)
        {
            Account a; ChatWorld.Profile me;
            Answer e = Need(r, out a, out me);
            if (e != null) return e;
            if (me.Banned) return Fail("banned", "You are banned from the chat");
            if (Muted(me)) return Fail("muted", "You are muted until " + me.MutedUntil.ToString(Time));
            string scope = r.Get("scope");
            ChatWorld.Channel chan; ChatWorld.Profile other;
            e = Target(scope, scope == "dm" ? r.Get("to") : r.Get("id"), me, out chan, out other);
            if (e != null) return e;
            if (chan != null && chan.ReadOnly && !Staff(me)) return Fail("read_only", "Only the team writes here");
            if (other != null && other.Blocks.Contains(me.Account)) return Fail("blocked_by", "This member blocked you");
            if (other != null && me.Blocks.Contains(other.Account)) return Fail("you_blocked", "You blocked this member");
            string body = r.Get("body").Trim();
            int attType = r.Int("attType"); string att = r.Get("attData");
            ChatWorld.Blob blob = null;
            if (attType == 1) W.Images.TryGetValue(att, out blob);
            else if (attType == 2) W.Clips.TryGetValue(att, out blob);
            else if (attType == 3) W.Files.TryGetValue(att, out blob);
            else attType = 0;
            if (attType != 0 && (blob == null || !Same(blob.Owner, me.Account))) return Fail("bad_att", "The attachment is gone, upload it again");
            if (body == "" && attType == 0) return Fail("empty", "Write a message");
            if (body.Length > 2000) return Fail("long", "The message is too long (2000 characters at most)");
            // Flood guard: 5 messages in 5 seconds.
            me.Sends.RemoveAll(t => (DateTime.Now - t).TotalSeconds > 5);
            if (me.Sends.Count >= 5) return Fail("too_fast", "Slow down a little");
            me.Sends.Add(DateTime.Now);
            var m = NewMsg(me, body, chan != null ? chan.Id : 0, other != null ? other.Account : null);
            if (attType != 0)
            {
                m.AttType = attType; m.Att = att;
                if (attType == 1) { int w, h; string x; ImageInfo(blob.Data, out x, out w, out h); m.AttW = w; m.AttH = h; }
            }
            if (other != null) me.ReadDm[other.Account] = m.Id;
            return Answer.Ok(J.O("id", m.Id));
        }

        Answer Ping(Req r)
        {
            Account a; ChatWorld.Profile me;
            Answer e = Need(r, out a, out me);
            if (e != null) return e;
            Touch(r, me);
            var dms = Dms(me, false);
            string lastAt = dms.Select(d => (string)d["lastUnreadAt"]).Where(x => x != "").OrderByDescending(x => x, StringComparer.Ordinal).FirstOrDefault() ?? "";
            return Answer.Ok(J.O("presence", me.Presence, "unreadTotal", dms.Sum(d => (int)d["unread"]), "lastUnreadAt", lastAt, "requests", me.Requests.Count, "dms", dms));
        }

        Answer React(Req r)
        {
            Account a; ChatWorld.Profile me;
            Answer e = Need(r, out a, out me);
            if (e != null) return e;
            long id = r.Long("id"); string emoji = r.Get("emoji").Trim();
            var m = W.Messages.FirstOrDefault(x => x.Id == id);
            if (m == null || m.Deleted || !Visible(m, me)) return Fail("not_found", "The message is gone");
            if (emoji == "" || emoji.Length > 16) return Fail("bad_emoji", "Pick a reaction");
            if (me.Banned) return Fail("banned", "You are banned from the chat");
            int i = m.Reactions.FindIndex(kv => kv.Key == emoji);
            if (i < 0) { m.Reactions.Add(new KeyValuePair<string, List<string>>(emoji, new List<string>())); i = m.Reactions.Count - 1; }
            List<string> who = m.Reactions[i].Value;
            if (who.RemoveAll(x => Same(x, me.Account)) == 0) who.Add(me.Account);
            if (who.Count == 0) m.Reactions.RemoveAt(i);
            m.Rev = ++W.Rev;
            return Answer.Ok(J.O("reactions", Reactions(m, me)));
        }

        // ------------------------------------------------------------------ chatprofile.php

        static string CheckName(string name)
        {
            if (name.Length < 3 || name.Length > 16) return "A name has 3 to 16 characters";
            if (!name.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.' || ch == '-' || ch == ' ') || name.Contains("  ")) return "Use letters, digits, spaces, _ . and -";
            return null;
        }

        bool Taken(string name, ChatWorld.Profile self) { return W.Profiles.Values.Any(p => p != self && string.Equals(p.PublicName, name, StringComparison.OrdinalIgnoreCase)); }

        Answer ProfileAct(Req r)
        {
            string action = r.Get("action");
            Account a; ChatWorld.Profile me;
            Answer e = Need(r, out a, out me, action != "setup");
            if (e != null) return e;
            string name = r.Get("name").Trim();
            switch (action)
            {
                case "setup":
                    {
                        int kind = r.Int("avatarKind"); string av = r.Get("avatar");
                        if (me == null)
                        {
                            string bad = CheckName(name);
                            if (bad != null) return Fail("bad_name", bad);
                            if (Taken(name, null)) return Fail("name_taken", "That name is taken");
                            me = NewProfile(a.Name, name);
                        }
                        else if (!string.Equals(name, me.PublicName, StringComparison.OrdinalIgnoreCase) && name != "")
                        {
                            Answer rn = Rename(me, name);
                            if (rn != null) return rn;
                        }
                        if (kind == 1 && W.Avatars.ContainsKey(av) || kind == 2 && av != "" && av.Length <= 64) { me.AvatarKind = kind; me.Avatar = av; }
                        return Answer.Ok();
                    }
                case "rename":
                    {
                        Answer rn = Rename(me, name);
                        return rn ?? Answer.Ok(J.O("rename", RenameInfo(me)));
                    }
                case "report":
                    {
                        long id = r.Long("id");
                        var m = W.Messages.FirstOrDefault(x => x.Id == id);
                        if (m == null || !Visible(m, me)) return Fail("not_found", "The message is gone");
                        if (Same(m.From, me.Account)) return Answer.Ok(J.O("status", "own"));
                        if (W.Reports.Any(x => x.MsgId == id && Same(x.From, me.Account))) return Answer.Ok(J.O("status", "already"));
                        W.Reports.Add(new ChatWorld.Report { Id = W.NextReport++, MsgId = id, From = me.Account, Acc = m.From, Body = m.Body });
                        S.Say("CHAT report #" + id + " by " + me.Account);
                        return Answer.Ok(J.O("status", "reported"));
                    }
                case "setpresence": me.Presence = Math.Max(0, Math.Min(3, r.Int("presence"))); return Answer.Ok();
                case "setabout":
                    {
                        string about = r.Get("about").Trim();
                        if (about.Length > 190) return Fail("long", "190 characters at most");
                        me.About = about; return Answer.Ok();
                    }
                case "dmclear":
                    {
                        ChatWorld.Profile o = Prof(Acc(r.Get("with")));
                        if (o == null) return Fail("no_user", "No such member");
                        var t = Thread(me, o.Account).ToList();
                        if (t.Count > 0) { me.DmCleared[o.Account] = t[t.Count - 1].Id; me.ReadDm[o.Account] = t[t.Count - 1].Id; }
                        return Answer.Ok();
                    }
            }
            // Friends and blocks name the other member by its chat id.
            string key = action == "friendadd" ? "to" : action == "friendaccept" || action == "frienddecline" ? "from" : "who";
            ChatWorld.Profile other = Prof(Acc(r.Get(key)));
            if (other == null || other == me) return Fail("no_user", "No such member");
            switch (action)
            {
                case "friendadd":
                    if (me.Friends.Contains(other.Account)) return Answer.Ok();
                    if (other.Blocks.Contains(me.Account)) return Fail("blocked_by", "This member blocked you");
                    if (me.Blocks.Contains(other.Account)) return Fail("you_blocked", "You blocked this member");
                    if (me.Requests.Remove(other.Account)) { me.Friends.Add(other.Account); other.Friends.Add(me.Account); }
                    else other.Requests.Add(me.Account);
                    return Answer.Ok();
                case "friendaccept":
                    if (!me.Requests.Remove(other.Account)) return Fail("no_request", "No such request");
                    me.Friends.Add(other.Account); other.Friends.Add(me.Account);
                    return Answer.Ok();
                case "frienddecline": me.Requests.Remove(other.Account); return Answer.Ok();
                case "friendremove":
                    me.Friends.Remove(other.Account); other.Friends.Remove(me.Account); other.Requests.Remove(me.Account);
                    return Answer.Ok();
                case "block":
                    me.Blocks.Add(other.Account);
                    me.Friends.Remove(other.Account); other.Friends.Remove(me.Account);
                    me.Requests.Remove(other.Account); other.Requests.Remove(me.Account);
                    return Answer.Ok();
                case "unblock": me.Blocks.Remove(other.Account); return Answer.Ok();
            }
            return Fail("bad_action", "Unknown action");
        }

        /// <summary>null when renamed; else the refusal.</summary>
        Answer Rename(ChatWorld.Profile me, string name)
        {
            if (me.NameLocked) return Fail("name_locked", "Your name is locked by the team");
            string bad = CheckName(name);
            if (bad != null) return Fail("bad_name", bad);
            if (Taken(name, me)) return Fail("name_taken", "That name is taken");
            if (string.Equals(name, me.PublicName, StringComparison.OrdinalIgnoreCase)) { me.PublicName = name; return null; }   // only the case changes: free
            var info = RenameInfo(me);
            if ((bool)info["cooldown"]) return Fail("rename_cooldown", "You can rename again in " + info["nextInDays"] + " days");
            if ((int)info["renamesLeft"] <= 0) return Fail("no_renames", "No renames left");
            me.PublicName = name; me.Renames++; me.LastRename = DateTime.Now;
            return null;
        }

        // ------------------------------------------------------------------ chatmod.php

        Answer Mod(Req r)
        {
            Account a; ChatWorld.Profile me;
            Answer e = Need(r, out a, out me);
            if (e != null) return e;
            string action = r.Get("action");
            if (action == "delete" || action == "edit")
            {
                long id = r.Long("id");
                var m = W.Messages.FirstOrDefault(x => x.Id == id);
                if (m == null || m.Deleted || !Visible(m, me)) return Fail("not_found", "The message is gone");
                bool mine = Same(m.From, me.Account);
                if (action == "delete")
                {
                    if (!mine && !Cap(me, "CanDelete")) return Fail("no_perm", "Not allowed");
                    m.Deleted = true;
                }
                else
                {
                    // Own messages only, or with the edit right.
                    if (!mine && !Cap(me, "CanEdit")) return Fail("no_perm", "Not allowed");
                    if (mine && (me.Banned || Muted(me))) return Fail(me.Banned ? "banned" : "muted", "You cannot write now");
                    string body = r.Get("body").Trim();
                    if (body == "" && m.AttType == 0) return Fail("empty", "Write a message");
                    if (body.Length > 2000) return Fail("long", "The message is too long (2000 characters at most)");
                    m.Body = body; m.Edited = true;
                }
                m.Rev = ++W.Rev;
                return Answer.Ok();
            }
            string cap = action == "mute" || action == "unmute" ? "CanMute" : action == "ban" || action == "unban" ? "CanBan" : action == "lockname" ? "CanLockName"
                : action == "removename" ? "CanRemoveName" : action == "addrole" || action == "removerole" ? "CanRoles" : action == "whois" ? "CanSeeAccount" : null;
            if (cap == null) return Fail("bad_action", "Unknown action");
            if (!Cap(me, cap)) return Fail("no_perm", "Not allowed");
            Account ta = Acc(r.Get("who"));
            ChatWorld.Profile t = Prof(ta);
            if (t == null) return Fail("no_user", "No such member");
            if (action == "whois") return Answer.Ok(J.O("login", ta.Name, "created", t.Created.ToString(Time)));
            // The rest act on members below the moderator only.
            if (!Owner(me) && (Owner(t) || Power(t) >= Power(me))) return Fail("no_power", "This member is above you");
            switch (action)
            {
                case "mute":
                    {
                        int min = r.Int("minutes");
                        if (min <= 0) return Fail("bad_minutes", "Give the minutes");
                        t.MutedUntil = DateTime.Now.AddMinutes(min);
                        break;
                    }
                case "unmute": t.MutedUntil = DateTime.MinValue; break;
                case "ban": t.Banned = true; break;
                case "unban": t.Banned = false; break;
                case "lockname": t.NameLocked = true; break;
                case "removename":
                    {
                        string n = "Player" + ta.Id.Substring(1, 4);
                        for (int i = 2; Taken(n, t); i++) n = "Player" + ta.Id.Substring(1, 4) + i;
                        t.PublicName = n;
                        break;
                    }
                default:
                    {
                        var role = W.Roles.FirstOrDefault(x => x.Id == r.Int("role"));
                        if (role == null) return Fail("no_role", "No such role");
                        if (!Owner(me) && (role.Position >= Power(me) || role.IsDefault)) return Fail("no_power", "This role is above you");
                        if (action == "addrole") { if (!t.Roles.Contains(role.Id)) t.Roles.Add(role.Id); }
                        else t.Roles.Remove(role.Id);
                        break;
                    }
            }
            S.Say("CHAT mod " + action + " " + ta.Name + " by " + a.Name);
            return Answer.Ok();
        }

        // ------------------------------------------------------------------ translate.php

        Answer Translate(Req r)
        {
            Answer e = S.NeedAcc(r);
            if (e != null) return e;
            string q = r.Get("q"), to = r.Get("to");
            if (q == "") return Fail("empty", "Nothing to translate");
            // No translation service here: the text comes back tagged with the language asked for.
            return Answer.Ok(J.O("text", "[" + (to == "" ? "en" : to) + "] " + q));
        }

        // ------------------------------------------------------------------ chatshop.php

        Answer Shop(Req r)
        {
            Account a; ChatWorld.Profile me;
            Answer e = Need(r, out a, out me);
            if (e != null) return e;
            string action = r.Method == "POST" ? r.Get("action") : "";
            if (action == "buy")
            {
                var it = W.Shop.FirstOrDefault(x => x.Id == r.Int("id") && x.Active);
                if (it == null) return Fail("not_found", "No such item");
                if (a.InGame) return Fail("online", "Log out of the game to buy");
                DateTime until;
                if (me.Owned.TryGetValue(it.Id, out until) && until > DateTime.Now) return Fail("owned", "You own this already");
                long bal; a.Credits.TryGetValue(it.Currency, out bal);
                if (bal < it.Price) return Fail("not_enough", "Not enough " + it.Currency);
                a.Credit(it.Currency, -it.Price, "chat shop: " + it.Name);
                me.Owned[it.Id] = it.Days > 0 ? DateTime.Now.AddDays(it.Days) : DateTime.MaxValue;
                S.Say("CHAT shop " + a.Name + " bought " + it.Name + " for " + it.Price + " " + it.Currency);
            }
            else if (action == "equip" || action == "unequip")
            {
                string kind = r.Get("kind"); int id = action == "unequip" ? 0 : r.Int("id");
                if (kind != "frame" && kind != "nametag") return Fail("bad_kind", "Unknown kind");
                if (id != 0)
                {
                    var it = W.Shop.FirstOrDefault(x => x.Id == id);
                    DateTime until;
                    if (it == null || it.Kind != kind || !me.Owned.TryGetValue(id, out until) || until < DateTime.Now) return Fail("not_owned", "You do not own this");
                }
                if (kind == "frame") me.EquipFrame = id; else me.EquipNameTag = id;
            }
            else if (action != "") return Fail("bad_action", "Unknown action");
            var owned = new Dictionary<string, object>();
            foreach (var kv in me.Owned)
                // -1 for a forever item: the shop card shows "Expires in" only for 0 days and up.
                owned[kv.Key.ToString(CultureInfo.InvariantCulture)] = J.O("daysLeft", kv.Value == DateTime.MaxValue ? -1 : Math.Max(0, (int)Math.Ceiling((kv.Value - DateTime.Now).TotalDays)), "active", kv.Value > DateTime.Now);
            var bal2 = new Dictionary<string, object>();
            foreach (var kv in a.Credits) bal2[kv.Key] = (int)Math.Min(int.MaxValue, Math.Max(int.MinValue, kv.Value));
            return Answer.Ok(J.O("items", W.Shop.Where(x => x.Active).Select(x => J.O("id", x.Id, "kind", x.Kind, "name", x.Name, "config", x.Config, "currency", x.Currency, "price", x.Price, "days", x.Days)).ToList(),
                "owned", owned, "equipFrame", Equipped(me, me.EquipFrame) != "" ? me.EquipFrame : 0, "equipNameTag", Equipped(me, me.EquipNameTag) != "" ? me.EquipNameTag : 0,
                "balances", bal2, "online", a.InGame));
        }

        // ------------------------------------------------------------------ uploads and their static folders

        static string NewName(string prefix) { return prefix + Server.NewToken().Substring(0, 20); }

        /// <summary>chatavatar.php / chatimg.php: one image part, kept in memory and named for chat/avatars|images/.</summary>
        Answer Picture(Req r, string part, Dictionary<string, ChatWorld.Blob> store, string prefix, int maxMB)
        {
            Answer e = S.NeedAcc(r);
            if (e != null) return e;
            byte[] data;
            if (!r.Files.TryGetValue(part, out data) || data.Length == 0) return Fail("no_file", "No image received");
            if (data.Length > maxMB * 1048576) return Fail("too_big", "The image is over " + maxMB + " MB");
            string ext; int w, h;
            if (!ImageInfo(data, out ext, out w, out h)) return Fail("bad_image", "That is not an image (png, jpg, gif, webp, bmp)");
            string name = NewName(prefix) + ext;
            store[name] = new ChatWorld.Blob { Name = name, Owner = r.Acc.Name, Data = data, Type = ext == ".jpg" ? "image/jpeg" : "image/" + ext.Substring(1) };
            ChatWorld.Profile me = Prof(r.Acc);
            if (part == "avatar" && me != null) { me.AvatarKind = 1; me.Avatar = name; }
            return Answer.Ok(J.O(part, name));
        }

        static Answer Stored(Dictionary<string, ChatWorld.Blob> store, string name)
        {
            ChatWorld.Blob b;
            return store.TryGetValue(name, out b) ? Answer.Bytes(b.Data, b.Type) : Answer.Text("not found", 404);
        }

        /// <summary>chatfile.php: action=upload (multipart part "file") or action=ticket&amp;id (a one-time download link).</summary>
        Answer FilePage(Req r)
        {
            Account a; ChatWorld.Profile me;
            Answer e = Need(r, out a, out me);
            if (e != null) return e;
            if (r.Get("action") == "ticket")
            {
                ChatWorld.Blob f;
                if (!W.Files.TryGetValue(r.Get("id"), out f) || FileLeft(f) <= 0) return Fail("file_expired", "The file is no longer kept");
                if (!W.Messages.Any(m => m.AttType == 3 && m.Att == f.Name && !m.Deleted && Visible(m, me)) && !Same(f.Owner, a.Name)) return Fail("file_expired", "The file is no longer kept");
                string t = Server.NewToken();
                W.Tickets[t] = new KeyValuePair<string, DateTime>(f.Name, DateTime.Now.AddMinutes(10));
                return Answer.Ok(J.O("url", "/api/launcher/chatfileget.php?t=" + t));
            }
            byte[] data; string fname;
            if (!r.Files.TryGetValue("file", out data) || !r.FileNames.TryGetValue("file", out fname)) return Fail("no_file", "No file received");
            fname = Path.GetFileName(fname.Replace('\\', '/'));
            string ext = Path.GetExtension(fname).ToLowerInvariant();
            // What the launcher's picker offers (rar / txt / Launcher.exe); the kind names its tile's icon.
            string kind = ext.TrimStart('.');
            if (kind != "rar" && kind != "txt" && kind != "exe") return Fail("file_kind", "Only rar, txt and Launcher.exe files are shared");
            if (kind == "exe" && !Same(fname, "Launcher.exe")) return Fail("file_blocked", "The only program shared here is Launcher.exe");
            if (data.Length == 0) return Fail("file_kind", "The file is empty");
            if (data.Length > 39845888) return Fail("file_big", "The file is over 38 MB");
            string id = NewName("f");
            W.Files[id] = new ChatWorld.Blob { Name = id, Owner = a.Name, Data = data, FileName = fname, Kind = kind, Type = "application/octet-stream" };
            return Answer.Ok(J.O("file", J.O("id", id, "name", fname, "kind", kind, "size", (long)data.Length)));
        }

        Answer FileGet(Req r)
        {
            KeyValuePair<string, DateTime> t; ChatWorld.Blob f;
            if (!W.Tickets.TryGetValue(r.Get("t"), out t) || t.Value < DateTime.Now || !W.Files.TryGetValue(t.Key, out f) || FileLeft(f) <= 0)
                return Answer.Text("expired", 404);
            W.Tickets.Remove(r.Get("t"));
            return Answer.Bytes(f.Data, f.Type);
        }

        /// <summary>chatvid.php: init (size) → id + chunk; chunk (multipart id, offset, data) → offset stored; status; done (+ thumb) → video name.</summary>
        Answer Vid(Req r)
        {
            Account a; ChatWorld.Profile me;
            Answer e = Need(r, out a, out me);
            if (e != null) return e;
            string action = r.Get("action");
            if (action == "init")
            {
                long size = r.Long("size");
                if (W.Video["enabled"] != 1 && !Staff(me)) return Fail("video_off", "Video clips are off");
                if (me.Banned) return Fail("banned", "You are banned from the chat");
                if (size <= 0) return Fail("bad_video", "Empty video");
                if (size > (long)W.Video["maxMB"] * 1048576) return Fail("too_big", "The clip is over " + W.Video["maxMB"] + " MB");
                me.Videos.RemoveAll(x => (DateTime.Now - x).TotalHours >= 24);
                if (W.Video["perDay"] > 0 && me.Videos.Count >= W.Video["perDay"]) return Fail("video_day", "Daily clip limit reached");
                if (me.Videos.Count > 0)
                {
                    int wait = W.Video["gapSeconds"] - (int)(DateTime.Now - me.Videos.Max()).TotalSeconds;
                    if (wait > 0) return Fail("video_wait", "wait:" + wait);
                }
                long used = W.Clips.Values.Sum(c => (long)c.Data.Length) + W.Uploads.Values.Sum(u => u.Size);
                if (W.Video["diskGB"] > 0 && used + size > (long)W.Video["diskGB"] << 30) return Fail("video_full", "The clip storage is full");
                // A new upload replaces an unfinished one of the same member.
                foreach (var old in W.Uploads.Values.Where(u => Same(u.Owner, a.Name)).ToList()) W.Uploads.Remove(old.Id);
                var up = new ChatWorld.Upload { Id = NewName("u"), Owner = a.Name, Size = size };
                W.Uploads[up.Id] = up;
                return Answer.Ok(J.O("id", up.Id, "chunk", 262144));
            }
            ChatWorld.Upload u;
            if (!W.Uploads.TryGetValue(r.Get("id"), out u) || !Same(u.Owner, a.Name)) return Fail("bad_video", "No such upload");
            if (action == "status") return Answer.Ok(J.O("offset", u.Data.Length));
            if (action == "chunk")
            {
                byte[] data;
                if (!r.Files.TryGetValue("data", out data)) return Fail("bad_video", "No data received");
                // Only a chunk at the stored end is kept; the answer always tells the real end.
                if (r.Long("offset") == u.Data.Length)
                {
                    if (u.Data.Length + data.Length > u.Size) return Fail("too_big", "More data than announced");
                    u.Data.Write(data, 0, data.Length);
                }
                return Answer.Ok(J.O("offset", u.Data.Length));
            }
            if (action == "done")
            {
                if (u.Data.Length != u.Size) return Fail("bad_video", "The upload is incomplete");
                byte[] clip = u.Data.ToArray();
                W.Uploads.Remove(u.Id);
                if (clip.Length < 12 || Encoding.ASCII.GetString(clip, 4, 4) != "ftyp") return Fail("bad_video", "That is not an mp4 clip");
                double dur = Mp4Seconds(clip);
                if (W.Video["maxSeconds"] > 0 && dur > W.Video["maxSeconds"] + 1) return Fail("too_long", "The clip is longer than " + W.Video["maxSeconds"] + " s");
                byte[] thumb; r.Files.TryGetValue("thumb", out thumb);
                string name = NewName("v") + ".mp4";
                W.Clips[name] = new ChatWorld.Blob { Name = name, Owner = a.Name, Data = clip, Thumb = thumb != null && thumb.Length > 0 ? thumb : null, Type = "video/mp4", Dur = dur };
                string tx; int tw, th;
                if (thumb != null && ImageInfo(thumb, out tx, out tw, out th)) W.Clips[name].ThumbType = tx == ".jpg" ? "image/jpeg" : "image/" + tx.Substring(1);
                me.Videos.Add(DateTime.Now);
                return Answer.Ok(J.O("video", name));
            }
            return Fail("bad_action", "Unknown action");
        }

        Answer VidGet(Req r)
        {
            ChatWorld.Blob c;
            if (!W.Clips.TryGetValue(r.Get("f"), out c) || ClipLeft(c) <= 0) return Answer.Text("not found", 404);
            if (r.Get("t") == "1") return c.Thumb == null ? Answer.Text("no thumbnail", 404) : Answer.Bytes(c.Thumb, c.ThumbType);
            return Answer.Bytes(c.Data, c.Type);
        }

        /// <summary>chat/frames/&lt;file&gt;: no frame art here, so a ring placeholder coloured from the name.</summary>
        Answer FramePng(Req r)
        {
            string name = r.Path.Substring("chat/frames/".Length);
            if (name == "" || name.Contains("/")) return Answer.Text("not found", 404);
            int hash = name.Aggregate(17, (h, ch) => h * 31 + ch) & 0xffffff;
            return Answer.Bytes(RingPng(96, (byte)(hash >> 16), (byte)(hash >> 8), (byte)hash), "image/png");
        }

        // ------------------------------------------------------------------ chatadmin_api.php

        Answer Admin(Req r)
        {
            Account a; ChatWorld.Profile me;
            Answer e = Need(r, out a, out me);
            if (e != null) return e;
            if (!CanAdmin(me)) return Fail("no_perm", "Staff only");
            string action = r.Get("action");
            bool owner = Owner(me);
            int power = Power(me);
            switch (action)
            {
                case "data": return AdminData(r, me);
                case "report_del":
                    if (!Cap(me, "CanReports")) return Fail("no_perm", "Not allowed");
                    W.Reports.RemoveAll(x => x.Id == r.Long("id"));
                    return Answer.Ok();
                case "channel_add":
                case "channel_save":
                case "channel_del":
                    {
                        if (!Cap(me, "CanChannels")) return Fail("no_perm", "Not allowed");
                        var c = action == "channel_add" ? null : W.Channels.FirstOrDefault(x => x.Id == r.Int("id"));
                        if (action != "channel_add" && c == null) return Fail("not_found", "No such channel");
                        if (action == "channel_del") { W.Channels.Remove(c); W.Messages.RemoveAll(m => m.To == null && m.Channel == c.Id); return Answer.Ok(); }
                        string name = r.Get("name").Trim();
                        if (name == "" || name.Length > 32) return Fail("bad_name", "A channel name has 1 to 32 characters");
                        if (c == null)
                        {
                            c = new ChatWorld.Channel { Id = W.Channels.Select(x => x.Id).DefaultIfEmpty(0).Max() + 1, Position = W.Channels.Select(x => x.Position).DefaultIfEmpty(0).Max() + 1 };
                            W.Channels.Add(c);
                        }
                        else { c.Position = r.Int("position"); c.ReadOnly = r.Bool("readOnly"); c.Active = r.Bool("active"); }
                        c.Name = name; c.Topic = r.Get("topic").Trim(); c.StaffOnly = r.Bool("staffOnly");
                        return Answer.Ok(J.O("id", c.Id));
                    }
                case "role_add":
                case "role_save":
                case "role_del":
                    {
                        if (!Cap(me, "CanRoles")) return Fail("no_perm", "Not allowed");
                        var role = action == "role_add" ? null : W.Roles.FirstOrDefault(x => x.Id == r.Int("id"));
                        if (action != "role_add" && role == null) return Fail("not_found", "No such role");
                        if (role != null && !owner && role.Position >= power) return Fail("no_power", "This role is above you");
                        if (action == "role_del")
                        {
                            if (role.IsDefault) return Fail("default_role", "The default role stays");
                            W.Roles.Remove(role);
                            foreach (var p in W.Profiles.Values) p.Roles.Remove(role.Id);
                            return Answer.Ok();
                        }
                        string name = r.Get("name").Trim();
                        if (name == "" || name.Length > 32) return Fail("bad_name", "A role name has 1 to 32 characters");
                        int pos = r.Int("position");
                        if (!owner && pos >= power) return Fail("no_power", "The position must be below yours");
                        if (role == null) { role = new ChatWorld.Role { Id = W.Roles.Select(x => x.Id).DefaultIfEmpty(0).Max() + 1 }; W.Roles.Add(role); }
                        role.Name = name; role.Color = r.Get("color").Trim().TrimStart('#'); role.Position = pos; role.Hoist = r.Bool("hoist");
                        role.CanAdmin = r.Bool("canAdmin") && (owner || role.CanAdmin);
                        foreach (string c in Caps) role.Caps[c] = r.Bool(c) && (owner || Cap(me, c));   // nobody grants a right they lack
                        return Answer.Ok(J.O("id", role.Id));
                    }
                case "shop_save":
                case "shop_del":
                    {
                        if (!owner) return Fail("no_perm", "Owner only");
                        var it = W.Shop.FirstOrDefault(x => x.Id == r.Int("id"));
                        if (action == "shop_del")
                        {
                            if (it == null) return Fail("not_found", "No such item");
                            W.Shop.Remove(it);
                            foreach (var p in W.Profiles.Values) { p.Owned.Remove(it.Id); if (p.EquipFrame == it.Id) p.EquipFrame = 0; if (p.EquipNameTag == it.Id) p.EquipNameTag = 0; }
                            return Answer.Ok();
                        }
                        if (r.Int("id") != 0 && it == null) return Fail("not_found", "No such item");
                        string kind = r.Get("kind"), cur = r.Get("currency"), name = r.Get("name").Trim(), cfg = r.Get("config");
                        if (kind != "frame" && kind != "nametag") return Fail("bad_kind", "Kind is frame or nametag");
                        if (!new[] { "WC", "WP", "WG", "RD", "AT" }.Contains(cur)) return Fail("bad_currency", "Unknown currency");
                        if (name == "") return Fail("bad_name", "Give the item a name");
                        try { if (!(Answer.Ser().DeserializeObject(cfg) is Dictionary<string, object>)) return Fail("bad_config", "The style must be a JSON object"); }
                        catch { return Fail("bad_config", "The style must be a JSON object"); }
                        if (it == null) { it = new ChatWorld.ShopItem { Id = W.Shop.Select(x => x.Id).DefaultIfEmpty(0).Max() + 1 }; W.Shop.Add(it); }
                        it.Kind = kind; it.Name = name; it.Currency = cur; it.Price = Math.Max(0, r.Int("price")); it.Days = Math.Max(0, r.Int("days")); it.Active = r.Bool("active"); it.Config = cfg;
                        return Answer.Ok(J.O("id", it.Id));
                    }
                case "video_save":
                    if (!owner) return Fail("no_perm", "Owner only");
                    foreach (string k in VideoKeys) if (r.Get(k) != "") W.Video[k] = Math.Max(0, r.Int(k));
                    W.Video["enabled"] = W.Video["enabled"] != 0 ? 1 : 0;
                    return Answer.Ok();
            }
            return Fail("bad_action", "Unknown action");
        }

        Answer AdminData(Req r, ChatWorld.Profile me)
        {
            string q = r.Get("q").Trim();
            var users = W.Profiles.Values.Where(p => AccOf(p.Account) != null && (q == "" || p.PublicName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || p.Account.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || IdOf(p.Account) == q))
                .OrderBy(p => p.PublicName, StringComparer.OrdinalIgnoreCase).Take(100)
                .Select(p => J.O("account", IdOf(p.Account), "name", p.PublicName, "about", p.About, "color", Color(p), "power", Power(p),
                    "roles", RolesOf(p).Select(RoleTag).ToList(), "owner", Owner(p), "banned", p.Banned, "muted", Muted(p))).ToList();
            var roles = W.Roles.OrderByDescending(x => x.Position).Select(x =>
            {
                var row = J.O("id", x.Id, "name", x.Name, "color", x.Color, "position", x.Position, "hoist", x.Hoist, "isDefault", x.IsDefault, "canAdmin", x.CanAdmin);
                foreach (string c in Caps) row[c] = x.Caps.ContainsKey(c) && x.Caps[c];
                return row;
            }).ToList();
            var reports = !Cap(me, "CanReports") ? new List<Dictionary<string, object>>() : W.Reports.OrderByDescending(x => x.Id).Select(x =>
            {
                ChatWorld.Profile f, t; W.Profiles.TryGetValue(x.From, out f); W.Profiles.TryGetValue(x.Acc, out t);
                return J.O("id", x.Id, "from", IdOf(x.From), "fromName", f != null ? f.PublicName : x.From, "body", x.Body, "at", x.At.ToString(Time),
                    "reportedMsgId", x.MsgId, "reportedAcc", IdOf(x.Acc), "reportedName", t != null ? t.PublicName : x.Acc);
            }).ToList();
            var video = new Dictionary<string, object>();
            foreach (var kv in W.Video) video[kv.Key] = kv.Value;
            bool owner = Owner(me);
            return Answer.Ok(J.O("canRoles", Cap(me, "CanRoles"), "users", users,
                "channels", W.Channels.OrderBy(c => c.Position).Select(c => J.O("id", c.Id, "name", c.Name, "topic", c.Topic, "position", c.Position, "readOnly", c.ReadOnly, "staffOnly", c.StaffOnly, "active", c.Active)).ToList(),
                "roles", roles, "reports", reports,
                "shop", W.Shop.Select(x => J.O("id", x.Id, "kind", x.Kind, "name", x.Name, "config", x.Config, "currency", x.Currency, "price", x.Price, "days", x.Days, "active", x.Active)).ToList(),
                "canShop", owner, "canVideo", owner, "videoUsedMB", (int)((W.Clips.Values.Sum(c => (long)c.Data.Length) + 1048575) / 1048576),
                "video", video, "frameFiles", W.FrameFiles.ToList()));
        }

        // ------------------------------------------------------------------ bytes

        static int BE(byte[] b, int i, int n) { int v = 0; for (int k = 0; k < n; k++) v = v << 8 | b[i + k]; return v; }
        static int LE(byte[] b, int i, int n) { int v = 0; for (int k = n - 1; k >= 0; k--) v = v << 8 | b[i + k]; return v; }

        /// <summary>Reads the kind and size from an image header (png, gif, jpeg, webp, bmp); false for anything else.</summary>
        static bool ImageInfo(byte[] b, out string ext, out int w, out int h)
        {
            ext = null; w = h = 0;
            if (b == null || b.Length < 16) return false;
            if (b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') { ext = ".png"; if (b.Length >= 24) { w = BE(b, 16, 4); h = BE(b, 20, 4); } return true; }
            if (b[0] == 'G' && b[1] == 'I' && b[2] == 'F') { ext = ".gif"; w = LE(b, 6, 2); h = LE(b, 8, 2); return true; }
            if (b[0] == 'B' && b[1] == 'M' && b.Length >= 26) { ext = ".bmp"; w = LE(b, 18, 4); h = Math.Abs(LE(b, 22, 4)); return true; }
            if (b.Length >= 30 && Encoding.ASCII.GetString(b, 0, 4) == "RIFF" && Encoding.ASCII.GetString(b, 8, 4) == "WEBP")
            {
                ext = ".webp";
                string f = Encoding.ASCII.GetString(b, 12, 4);
                if (f == "VP8X") { w = 1 + LE(b, 24, 3); h = 1 + LE(b, 27, 3); }
                else if (f == "VP8 ") { w = LE(b, 26, 2) & 0x3fff; h = LE(b, 28, 2) & 0x3fff; }
                else if (f == "VP8L") { int v = LE(b, 21, 4); w = (v & 0x3fff) + 1; h = (v >> 14 & 0x3fff) + 1; }
                return true;
            }
            if (b[0] == 0xFF && b[1] == 0xD8)
            {
                ext = ".jpg";
                for (int i = 2; i + 9 < b.Length;)
                {
                    if (b[i] != 0xFF) { i++; continue; }
                    int mk = b[i + 1];
                    if (mk >= 0xC0 && mk <= 0xCF && mk != 0xC4 && mk != 0xC8 && mk != 0xCC) { h = BE(b, i + 5, 2); w = BE(b, i + 7, 2); break; }
                    if (mk == 0xD8 || mk == 0x01 || mk == 0xFF || (mk >= 0xD0 && mk <= 0xD7)) { i += mk == 0xFF ? 1 : 2; continue; }
                    i += 2 + BE(b, i + 2, 2);
                }
                return true;
            }
            return false;
        }

        /// <summary>Duration from the mp4 "mvhd" box; 0 when not found.</summary>
        static double Mp4Seconds(byte[] b)
        {
            byte[] tag = Encoding.ASCII.GetBytes("mvhd");
            for (int i = 4; i + 32 < b.Length; i++)
            {
                if (b[i] != tag[0] || b[i + 1] != tag[1] || b[i + 2] != tag[2] || b[i + 3] != tag[3]) continue;
                bool v1 = b[i + 4] == 1;
                long scale = (uint)BE(b, i + (v1 ? 24 : 16), 4);
                long dur = v1 ? ((long)(uint)BE(b, i + 28, 4) << 32) | (uint)BE(b, i + 32, 4) : (uint)BE(b, i + 20, 4);
                return scale > 0 ? Math.Round((double)dur / scale, 2) : 0;
            }
            return 0;
        }

        /// <summary>A size×size RGBA PNG with a coloured ring on a transparent ground.</summary>
        static byte[] RingPng(int size, byte cr, byte cg, byte cb)
        {
            byte[] raw = new byte[size * (size * 4 + 1)];
            double c = (size - 1) / 2.0;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    double d = Math.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    if (d < size * 0.40 || d > size * 0.49) continue;
                    int o = y * (size * 4 + 1) + 1 + x * 4;
                    raw[o] = cr; raw[o + 1] = cg; raw[o + 2] = cb; raw[o + 3] = 255;
                }
            byte[] z;
            using (MemoryStream ms = new MemoryStream())
            {
                ms.WriteByte(0x78); ms.WriteByte(0x01);
                using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress, true)) ds.Write(raw, 0, raw.Length);
                uint s1 = 1, s2 = 0;
                foreach (byte x in raw) { s1 = (s1 + x) % 65521; s2 = (s2 + s1) % 65521; }
                uint ad = s2 << 16 | s1;
                ms.Write(new[] { (byte)(ad >> 24), (byte)(ad >> 16), (byte)(ad >> 8), (byte)ad }, 0, 4);
                z = ms.ToArray();
            }
            using (MemoryStream png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                Chunk(png, "IHDR", new byte[] { 0, 0, (byte)(size >> 8), (byte)size, 0, 0, (byte)(size >> 8), (byte)size, 8, 6, 0, 0, 0 });
                Chunk(png, "IDAT", z);
                Chunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] t = Encoding.ASCII.GetBytes(type);
            s.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }, 0, 4);
            s.Write(t, 0, 4); s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte x in t.Concat(data)) { crc ^= x; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            crc ^= 0xFFFFFFFF;
            s.Write(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc }, 0, 4);
        }
    }
}
