using System;
using System.Collections.Generic;

namespace Update
{
    // Launcher text table. LauncherText.Current is the player's language (an element of Codes),
    // kept in CRegistry as "Language" and restored here before any panel is built. A key with no
    // text for the current language falls back to English; an unknown key comes back unchanged.
    // Array order everywhere: 0=en 1=bg 2=vi 3=zh 4=ru 5=th 6=es 7=az 8=tl 9=pt 10=ko 11=tr
    internal static class LauncherText
    {
        public static readonly string[] Codes = { "en", "bg", "vi", "zh", "ru", "th", "es", "az", "tl", "pt", "ko", "tr" };
        public static readonly string[] Names = { "English", "Български", "Tiếng Việt", "中文", "Русский", "ไทย", "Español", "Azərbaycan", "Filipino", "Português", "한국어", "Türkçe" };

        private static string _current = Load();

        // The chosen language code; setting it keeps the choice for the next start.
        public static string Current
        {
            get { return _current; }
            set
            {
                if (IndexOf(value) < 0) return;
                _current = value;
                try { CRegistry.UpdateString("Language", value); } catch { }
            }
        }

        // ISO-639-1 code for the server's ?lang=, the Google page and the translate target.
        public static string CurrentIso { get { return _current; } }

        // Position of a code in Codes; an unknown code gives -1.
        public static int IndexOf(string code)
        {
            return code == null ? -1 : Array.IndexOf(Codes, code);
        }

        private static string Load()
        {
            string saved = null;
            try { CRegistry.CreateKey(); saved = CRegistry.GetValueString("Language"); } catch { }
            return IndexOf(saved) >= 0 ? saved : "en";
        }

        public static string T(string key)
        {
            string[] arr;
            if (key == null || !W.TryGetValue(key, out arr))
                return key;
            int i = IndexOf(_current);
            if (i < 0 || i >= arr.Length || string.IsNullOrEmpty(arr[i]))
                return arr[0];
            return arr[i];
        }

        public static string T(string key, params object[] args)
        {
            try { return string.Format(T(key), args); }
            catch { return T(key); }
        }

        // Translation table.
        //                       0=en 1=bg 2=vi 3=zh 4=ru 5=th 6=es 7=az 8=tl 9=pt 10=ko 11=tr
        private static readonly Dictionary<string, string[]> W =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            // TABLE
            { "bp.buy", new[] { "Unlock Premium" } },
            { "bp.buy.hint", new[] { "Premium adds the second reward row for this season." } },
            { "bp.dates", new[] { "{0} – {1} ({2} days left)" } },
            { "bp.deliver", new[] { "Deliver to" } },
            { "bp.legend", new[] { "Earn points in the game to reach each reward. Click a glowing reward to claim it for the chosen character; ✓ means claimed." } },
            { "bp.pickchar", new[] { "Choose the character that gets the reward first." } },
            { "bp.price", new[] { "Price: {0}" } },
            { "bp.rewards.soon", new[] { "The rewards for this season are coming soon." } },
            { "bp.season", new[] { "Season {0}" } },
            { "bp.soon", new[] { "The next season starts soon." } },
            { "bp.title", new[] { "Battle Pass" } },

            { "cal.already", new[] { "Today's reward was already claimed." } },
            { "cal.claim", new[] { "Claim reward" } },
            { "cal.claimed", new[] { "Claimed" } },
            { "cal.claimok", new[] { "Reward claimed!" } },
            { "cal.deliverto", new[] { "Deliver to" } },
            { "cal.months", new[] { "January,February,March,April,May,June,July,August,September,October,November,December" } },
            { "cal.noreward", new[] { "No reward on this day" } },
            { "cal.onlytoday", new[] { "Only today's reward can be claimed" } },
            { "cal.pickday", new[] { "Pick a day" } },
            { "cal.special", new[] { "Special day" } },
            { "cal.title", new[] { "Daily Rewards" } },
            { "cal.today", new[] { "today" } },
            { "cal.wdays", new[] { "Mon,Tue,Wed,Thu,Fri,Sat,Sun" } },
            { "cal.x2", new[] { "Doubled for VIP {0}!" } },
            { "cal.x2mine", new[] { "Your VIP level: {0}" } },
            { "cal.x2need", new[] { "Double reward from VIP {0}" } },
            { "cal.x2you", new[] { "Your VIP {0} doubles this reward" } },

            { "card.delete", new[] { "Delete account" } },
            { "card.free", new[] { "Free" } },
            { "card.ingame", new[] { "In the game now" } },
            { "card.mail.hdr", new[] { "Mail waiting: {0}" } },
            { "card.mail.none", new[] { "No mail waiting" } },
            { "card.newpm", new[] { "{0} unread private message(s), last {1}" } },
            { "card.points", new[] { "BATTLE POINTS" } },
            { "card.premium", new[] { "Premium" } },
            { "card.purchases", new[] { "Purchase history" } },
            { "card.resets", new[] { "Resets" } },
            { "card.signedin", new[] { "SIGNED IN AS" } },
            { "card.signout", new[] { "Sign out" } },
            { "card.today", new[] { "Today" } },

            { "chars.hint", new[] { "Resetting needs the account to be out of the game." } },
            { "chars.level", new[] { "Level" } },
            { "chars.ml", new[] { "ML" } },
            { "chars.none", new[] { "No characters on this account yet." } },
            { "chars.offline.first", new[] { "Leave the game first to reset." } },
            { "chars.reset", new[] { "Reset" } },
            { "chars.resets", new[] { "Resets" } },
            { "chars.title", new[] { "Characters" } },

            { "err.empty.pass", new[] { "Enter your password." } },
            { "err.empty.user", new[] { "Enter your username." } },
            { "err.offline", new[] { "The server can't be reached. Try again later." } },

            { "hero.tagline.in", new[] { "Welcome back, {0}." } },
            { "hero.tagline.out", new[] { "Sign in to play." } },

            { "play.running", new[] { "The game is running." } },
            { "play.start", new[] { "PLAY" } },
            { "play.working", new[] { "STARTING…" } },

            { "purch.loading", new[] { "Loading…" } },
            { "purch.none", new[] { "No purchases yet." } },

            { "redeem.button", new[] { "Redeem" } },
            { "redeem.empty", new[] { "Enter a code." } },
            { "redeem.title", new[] { "Redeem a code" } },

            { "role.administrator", new[] { "Administrator" } },
            { "role.default", new[] { "Default" } },

            { "signin.busy", new[] { "SIGNING IN…" } },
            { "signin.button", new[] { "SIGN IN" } },
            { "signin.google", new[] { "Continue with Google" } },
            { "signin.google.cancel", new[] { "Cancel Google sign-in" } },
            { "signin.google.wait", new[] { "Finish signing in with Google in your browser." } },
            { "signin.password", new[] { "PASSWORD" } },
            { "signin.register", new[] { "REGISTER" } },
            { "signin.register.link", new[] { "Create a free account" } },
            { "signin.stay", new[] { "Stay signed in" } },
            { "signin.title", new[] { "Sign in with your\r\nMU Account" } },
            { "signin.username", new[] { "USERNAME" } },

            { "start.cancelled", new[] { "The game was not started." } },
            { "start.failed", new[] { "The game could not be started: {0}" } },
            { "start.maxgames", new[] { "At most {0} games can run at the same time." } },
            { "start.noengine", new[] { "The game (Engine.exe) was not found in the launcher folder." } },
            { "start.onegame", new[] { "Only one game can run at a time." } },

            { "status.newversion", new[] { "A new launcher version is available: {0} ({1})", "Налична е нова версия на лаунчера: {0} ({1})", "Đã có phiên bản launcher mới: {0} ({1})", "启动器有新版本：{0}（{1}）", "Доступна новая версия лаунчера: {0} ({1})", "มีตัวเปิดเกมเวอร์ชันใหม่แล้ว: {0} ({1})", "Hay una nueva versión del launcher: {0} ({1})", "Launcherin yeni versiyası mövcuddur: {0} ({1})", "May bagong bersyon ng launcher: {0} ({1})", "Há uma nova versão do launcher: {0} ({1})", "새 런처 버전이 있습니다: {0} ({1})", "Başlatıcının yeni sürümü var: {0} ({1})" } },
            { "status.offline", new[] { "server offline" } },
            { "status.online", new[] { "Online" } },

            { "store.buy", new[] { "Buy" } },
            { "store.claim", new[] { "Claim" } },
            { "store.donate", new[] { "Donate" } },
            { "store.soldout", new[] { "Sold out" } },
            { "store.title", new[] { "Packs" } },

            { "chat.a.noreports", new[] { "No open reports." } },
            { "chat.a.reports", new[] { "Reports" } },
            { "chat.a.v.diskGB", new[] { "Disk space for clips (GB)" } },
            { "chat.a.v.enabled", new[] { "Video clips enabled" } },
            { "chat.a.v.gapSeconds", new[] { "Seconds between two clips from one user" } },
            { "chat.a.v.keepHours", new[] { "Keep clips for (hours)" } },
            { "chat.a.v.keepHoursRep", new[] { "Keep reported clips for (hours)" } },
            { "chat.a.v.maxMB", new[] { "Largest clip (MB)" } },
            { "chat.a.v.maxSeconds", new[] { "Longest clip (seconds)" } },
            { "chat.a.v.perDay", new[] { "Clips per user per day" } },
            { "chat.a.v.saved", new[] { "Video settings saved." } },
            { "chat.a.v.used", new[] { "Space used by clips: {0} MB" } },
            { "chat.a.video", new[] { "Video clips" } },
            { "chat.admin", new[] { "Admin" } },
            { "chat.attach", new[] { "Send an image" } },
            { "chat.cancel", new[] { "Cancel" } },
            { "chat.cap.ban", new[] { "Ban members" } },
            { "chat.cap.channels", new[] { "Manage channels" } },
            { "chat.cap.delete", new[] { "Delete messages" } },
            { "chat.cap.edit", new[] { "Edit messages" } },
            { "chat.cap.files", new[] { "Send files" } },
            { "chat.cap.lockname", new[] { "Lock names" } },
            { "chat.cap.mute", new[] { "Mute members" } },
            { "chat.cap.removename", new[] { "Remove names" } },
            { "chat.cap.reports", new[] { "Handle reports" } },
            { "chat.cap.roles", new[] { "Manage roles" } },
            { "chat.cap.seeaccount", new[] { "See account" } },
            { "chat.channels", new[] { "Channels" } },
            { "chat.chats", new[] { "Chats" } },
            { "chat.close", new[] { "Close" } },
            { "chat.copied", new[] { "Copied {0} message(s)" } },
            { "chat.deleted", new[] { "Message deleted" } },
            { "chat.dm.clear", new[] { "Clear conversation" } },
            { "chat.dm.clearq", new[] { "Clear your conversation with {0}?" } },
            { "chat.dmwith", new[] { "Private chat with {0}" } },
            { "chat.edit", new[] { "Edit" } },
            { "chat.edit.hint", new[] { "Enter to save · Esc to cancel" } },
            { "chat.edited", new[] { "(edited)" } },
            { "chat.emoji", new[] { "Emoji" } },
            { "chat.err.blocked", new[] { "You can't message this player." } },
            { "chat.err.generic", new[] { "Something went wrong. Try again." } },
            { "chat.err.muted", new[] { "You are muted." } },
            { "chat.err.name_locked", new[] { "Your name is locked." } },
            { "chat.err.name_taken", new[] { "That name is already taken." } },
            { "chat.err.rename_cooldown", new[] { "You changed your name too recently." } },
            { "chat.err.spam_ban", new[] { "You were banned from the chat for spamming." } },
            { "chat.err.spam_warn1", new[] { "Please slow down: spam warning." } },
            { "chat.err.spam_warn2", new[] { "Last warning: more spam gets you banned from the chat." } },
            { "chat.err.too_fast", new[] { "You're sending messages too fast." } },
            { "chat.file.attach", new[] { "Send a file" } },
            { "chat.file.big", new[] { "The file is too large (38 MB at most)." } },
            { "chat.file.blocked", new[] { "This file was blocked." } },
            { "chat.file.dl", new[] { "Download" } },
            { "chat.file.expired", new[] { "This file has expired." } },
            { "chat.file.kind", new[] { "This file type isn't allowed." } },
            { "chat.file.sending", new[] { "Sending file…" } },
            { "chat.friends", new[] { "Friends" } },
            { "chat.img.download", new[] { "Download image" } },
            { "chat.loading", new[] { "Loading…" } },
            { "chat.members", new[] { "Members" } },
            { "chat.mod.ban", new[] { "Ban" } },
            { "chat.mod.delete", new[] { "Delete" } },
            { "chat.mod.lock", new[] { "Lock name" } },
            { "chat.mod.minutes", new[] { "minutes" } },
            { "chat.mod.mute", new[] { "Mute" } },
            { "chat.mod.removename", new[] { "Remove name" } },
            { "chat.mod.roles", new[] { "Roles" } },
            { "chat.mutedbar", new[] { "You are muted and can't write right now." } },
            { "chat.nochats", new[] { "No chats yet" } },
            { "chat.pf.about", new[] { "Edit about me" } },
            { "chat.pf.addfriend", new[] { "Add friend" } },
            { "chat.pf.block", new[] { "Block" } },
            { "chat.pf.created", new[] { "Created" } },
            { "chat.pf.dm", new[] { "Message" } },
            { "chat.pf.editprofile", new[] { "Edit profile" } },
            { "chat.pf.ingame", new[] { "In the game on" } },
            { "chat.pf.lastdev", new[] { "Last seen on" } },
            { "chat.pf.login", new[] { "Account login" } },
            { "chat.pf.open", new[] { "Open profile" } },
            { "chat.pf.removefriend", new[] { "Remove friend" } },
            { "chat.pf.rename", new[] { "Change name" } },
            { "chat.pf.report", new[] { "Report" } },
            { "chat.pf.since", new[] { "Member since" } },
            { "chat.pf.unblock", new[] { "Unblock" } },
            { "chat.pf.whoislog", new[] { "This lookup is logged." } },
            { "chat.presence", new[] { "STATUS" } },
            { "chat.presence.auto", new[] { "Automatic" } },
            { "chat.presence.dnd", new[] { "Do not disturb" } },
            { "chat.react", new[] { "React" } },
            { "chat.readonly", new[] { "This channel is read-only." } },
            { "chat.requests", new[] { "Friend requests" } },
            { "chat.rn.cooldown", new[] { "You can change your name again in {0} days." } },
            { "chat.rn.free", new[] { "{0} name changes left." } },
            { "chat.rn.last", new[] { "This is your last name change." } },
            { "chat.rn.locked", new[] { "Your name is locked." } },
            { "chat.rn.title", new[] { "Change name" } },
            { "chat.role.admincap", new[] { "Admin rights" } },
            { "chat.role.color", new[] { "Color" } },
            { "chat.role.default", new[] { "Default role" } },
            { "chat.role.hoist", new[] { "Shown apart" } },
            { "chat.role.name", new[] { "Name" } },
            { "chat.role.pos", new[] { "Position" } },
            { "chat.role.pos.hint", new[] { "higher ranks above" } },
            { "chat.roles", new[] { "Roles" } },
            { "chat.roles.add", new[] { "New role" } },
            { "chat.roles.hint", new[] { "Roles rank by position; a member's highest role sets the name color." } },
            { "chat.roles.perms", new[] { "Permissions" } },
            { "chat.save", new[] { "Save" } },
            { "chat.send", new[] { "Send" } },
            { "chat.setup.upload", new[] { "Upload avatar" } },
            { "chat.shop", new[] { "Shop" } },
            { "chat.shop.active", new[] { "On sale" } },
            { "chat.shop.add", new[] { "Add item" } },
            { "chat.shop.alreadyowned", new[] { "You already own this." } },
            { "chat.shop.animation", new[] { "Animation" } },
            { "chat.shop.avatarframes", new[] { "Avatar frames" } },
            { "chat.shop.bought", new[] { "Bought {0} for {1} {2} ({3})." } },
            { "chat.shop.buy", new[] { "Buy" } },
            { "chat.shop.colors", new[] { "Colors (hex, comma-separated)" } },
            { "chat.shop.currency", new[] { "Currency" } },
            { "chat.shop.currencyword", new[] { "currency" } },
            { "chat.shop.days", new[] { "days" } },
            { "chat.shop.daysforever", new[] { "Days (0 = forever)" } },
            { "chat.shop.entername", new[] { "Enter a name." } },
            { "chat.shop.equip", new[] { "Equip" } },
            { "chat.shop.expiresin", new[] { "Expires in " } },
            { "chat.shop.forever", new[] { "forever" } },
            { "chat.shop.frame", new[] { "Avatar frame" } },
            { "chat.shop.image", new[] { "Image" } },
            { "chat.shop.imagetype", new[] { "Frame image" } },
            { "chat.shop.kind", new[] { "Kind" } },
            { "chat.shop.logouttobuy", new[] { "Leave the game to buy." } },
            { "chat.shop.logouttobuydot", new[] { "You are in the game: leave it to buy." } },
            { "chat.shop.name", new[] { "Name" } },
            { "chat.shop.nameeffect", new[] { "Name effect" } },
            { "chat.shop.nameeffects", new[] { "Name effects" } },
            { "chat.shop.ndays", new[] { "{0} days" } },
            { "chat.shop.newitem", new[] { "New item" } },
            { "chat.shop.notenough", new[] { "Not enough {0}." } },
            { "chat.shop.notenoughcur", new[] { "Not enough currency." } },
            { "chat.shop.notowned", new[] { "You don't own this item." } },
            { "chat.shop.price", new[] { "Price" } },
            { "chat.shop.rebuy", new[] { "Buy again" } },
            { "chat.shop.ring", new[] { "Ring" } },
            { "chat.shop.scaleavg", new[] { "Frame scale · avatar scale" } },
            { "chat.shop.taptoclose", new[] { "Click anywhere to close" } },
            { "chat.shop.text", new[] { "Text" } },
            { "chat.shop.type", new[] { "Style" } },
            { "chat.shop.unequip", new[] { "Unequip" } },
            { "chat.shop.view", new[] { "Preview" } },
            { "chat.shop.widthglow", new[] { "Width · glow color" } },
            { "chat.st.away", new[] { "Away" } },
            { "chat.st.dnd", new[] { "Do not disturb" } },
            { "chat.st.offline", new[] { "Offline" } },
            { "chat.st.online", new[] { "Online" } },
            { "chat.translate", new[] { "Translate" } },
            { "chat.vid.attach", new[] { "Send a video clip" } },
            { "chat.vid.bad", new[] { "This video can't be used." } },
            { "chat.vid.busy", new[] { "The server is busy with other clips. Try again shortly." } },
            { "chat.vid.day", new[] { "You've reached today's clip limit." } },
            { "chat.vid.dl", new[] { "Downloading clip… {0}%" } },
            { "chat.vid.expired", new[] { "This clip has expired." } },
            { "chat.vid.full", new[] { "Clip storage is full." } },
            { "chat.vid.left", new[] { "{0} h left" } },
            { "chat.vid.leftm", new[] { "{0} min left" } },
            { "chat.vid.nowin", new[] { "Video clips need Windows 10 or later." } },
            { "chat.vid.off", new[] { "Video clips are turned off." } },
            { "chat.vid.send", new[] { "Uploading clip… {0}%" } },
            { "chat.vid.shrink", new[] { "Preparing clip… {0}%" } },
            { "chat.vid.toobig", new[] { "The clip is too large, even after shrinking." } },
            { "chat.vid.toolong", new[] { "The clip is {0} long; at most {1} is allowed." } },
            { "chat.vid.toolong2", new[] { "The clip is too long." } },
            { "chat.vid.wait", new[] { "Wait {0} s before sending another clip." } },
            { "chat.visits", new[] { "{0} profile visits" } },
            { "chat.when.hours", new[] { "{0} h ago" } },
            { "chat.when.min", new[] { "{0} min ago" } },
            { "chat.when.now", new[] { "just now" } },
        };
    }
}
