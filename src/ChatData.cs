/*
 * Models the community chat and direct messages as the launcher sees them, plus the staff console
 * and the launcher update check. ChatMe describes the signed-in user, and its Can method decides
 * each capability from the Owner flag and the Perms map. Messages arrive in a ChatMessageList,
 * which also carries a Now string and a list of changed messages, and RxSig lets code compare
 * reaction sets regardless of their order. ChatPing is the light poll with unread totals and
 * per-thread DM summaries. The admin types mirror users, channels, roles and reports for editing.
 * ChatState is the whole shell LoadChatAsync reads; ChatShopState and ChatAdminData hold the chat
 * shop and the staff console with their video settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Update
{
    internal sealed class ChatMe
    {
        public bool NeedSetup, CanAdmin, Owner, Banned, Muted, Staff;
        public int Presence, Power, AvatarKind;
        public string Account = "", Avatar = "", Color = "", PublicName = "", About = "", MutedUntil = "";
        public string Frame = "", Nametag = "";
        public List<ChatRoleTag> Roles = new List<ChatRoleTag>();
        public bool NameLocked;
        public ChatRenameInfo Rename = new ChatRenameInfo();
        // Capability flags. Owner bypasses them, see Can().
        public Dictionary<string, bool> Perms = new Dictionary<string, bool>();
        /// <summary>
        /// Owner returns true for any capability. Otherwise the key must exist and be true, so a
        /// missing key and an explicit false both deny. Keys use the dictionary's default
        /// case-sensitive ordinal comparison.
        /// </summary>
        public bool Can(string cap) { return Owner || (Perms.TryGetValue(cap, out bool b) && b); }
    }
    internal sealed class ChatRenameInfo
    {
        public int RenamesLeft; public bool Cooldown, Locked; public int NextInDays;
    }
    internal sealed class ChatChannel
    {
        public int Id;
        public string Name = "", Topic = "";
        public bool ReadOnly, StaffOnly;
        public int Mentions;
    }
    internal sealed class ChatMessage
    {
        public long Id;
        public string From = "", FromName = "", Color = "", Rank = "", RankColor = "", Avatar = "", Body = "", At = "", Att = "";
        public int AttType, AttW, AttH; // attachment shape
        public bool Mine, Owner, VidOk, VidThumb;
        public double VidDur;
        public long VidSize;
        public int VidLeft;
        public bool Edited, Deleted;
        public long FileSize; // non-image attachment: size + days left
        public int FileLeft;
        public string FileName = "", FileKind = "", Frame = "", Nametag = "";
        public int AvatarKind;
        public readonly List<ChatReaction> Reactions = new List<ChatReaction>();
        public readonly List<string> Mentions = new List<string>();
        // Reaction content signature: emoji + counts, order-free.
        public string RxSig()
        {
            // Ordinal sorting makes the result independent of list order and of culture: reactions
            // b:1 then a:2 give "a:2,b:1" either way. Mine is left out, so two lists that differ
            // only in Mine share a signature.
            if (Reactions.Count == 0) return "";
            var parts = new List<string>();
            foreach (var r in Reactions) parts.Add(r.E + ":" + r.C);
            parts.Sort(StringComparer.Ordinal);
            return string.Join(",", parts.ToArray());
        }
    }
    internal sealed class ChatReaction
    {
        public string E = "";
        public int C;
        public bool Mine;
    }
    /// <summary>
    /// A plain List of messages that also carries Now and a separate Changed list; Now starts empty
    /// and Changed starts with no items.
    /// </summary>
    internal sealed class ChatMessageList : List<ChatMessage>
    {
        public string Now = "";
        public List<ChatMessage> Changed = new List<ChatMessage>();
    }
    // Role tag (id + position for hierarchy)
    internal sealed class ChatRoleTag
    {
        public int Id, Position;
        public bool Hoist;
        public bool IsDefault;
        public string Name = "", Color = "";
    }
    internal sealed class ChatMember
    {
        public string Account = "", Name = "", About = "", Avatar = "", Color = "", Since = "";
        public int AvatarKind;
        public string Frame = "", Nametag = "";
        public List<ChatRoleTag> Roles = new List<ChatRoleTag>();
        public int Status;
        public bool Owner;
        public int Power, Presence, Visits, Device;
        public bool InGame;
    }
    internal sealed class ChatRequest
    {
        public string Account = "", Name = "";
    }
    internal sealed class ChatDmThread
    {
        public string Account = "", Name = "", Avatar = "", LastBody = "", LastAt = "", LastUnreadAt = "";
        public int AvatarKind;
        public string Frame = "", Nametag = "";
        /// <summary>
        /// ChatPingDm repeats Account, LastId, LastFromMe, Unread and LastUnreadAt, the subset of
        /// this thread that a ping carries.
        /// </summary>
        public long LastId;
        public bool LastFromMe;
        public int Unread;
    }
    internal sealed class ChatPingDm
    {
        public string Account = "", Name = "", LastUnreadAt = "";
        public long LastId;
        public bool LastFromMe;
        public int Unread;
    }
    internal sealed class ChatPing
    {
        /// <summary>
        /// Ok is false by default, so a ping object left unfilled reads as a failed poll.
        /// </summary>
        public bool Ok;
        public int UnreadTotal, Requests, Presence;
        public string LastUnreadAt = "";
        public List<ChatPingDm> Dms = new List<ChatPingDm>();
    }
    // Launcher update info.
    internal sealed class LauncherLatest
    {
        /// <summary>
        /// Answered is false by default, which tells an unfilled object apart from a real answer
        /// with an empty Version; MaxGames starts at 1.
        /// </summary>
        public bool Answered, NoFileCheck;
        public string Version = "", Url = "", Sha256 = "";
        public int MaxGames = 1;
    }
    // Staff console data.
    internal sealed class ChatAdminUser
    {
        public string Account = "", Name = "", About = "", Color = "";
        public List<ChatRoleTag> Roles = new List<ChatRoleTag>();
        public int Power;
        public bool Owner, Banned, Muted;
    }
    internal sealed class ChatAdminChannel
    {
        public int Id, Position;
        public string Name = "", Topic = "";
        public bool ReadOnly, StaffOnly, Active;
    }
    internal sealed class ChatAdminRole
    {
        public int Id, Position;
        public string Name = "", Color = "";
        public bool CanAdmin, Hoist, IsDefault;
        // cap name -> granted
        public Dictionary<string, bool> Caps = new Dictionary<string, bool>();
    }
    internal sealed class ChatReport
    {
        /// <summary>
        /// ReportedMsgId is a long, the same type as ChatMessage.Id.
        /// </summary>
        public long Id, ReportedMsgId;
        public string From = "", FromName = "", Body = "", At = "";
        public string ReportedAcc = "", ReportedName = "";
    }

    internal sealed class ChatAdminData
    {
        public bool CanRoles, CanShop;
        // Video settings (keys enabled, maxSeconds, maxMB, keepHours, keepHoursRep, gapSeconds, perDay, diskGB).
        public bool CanVideo;
        public int VideoUsedMB;
        public Dictionary<string, int> Video = new Dictionary<string, int>();
        public List<ChatAdminUser> Users = new List<ChatAdminUser>();
        public List<ChatAdminChannel> Channels = new List<ChatAdminChannel>();
        public List<ChatAdminRole> Roles = new List<ChatAdminRole>();
        public List<ChatReport> Reports = new List<ChatReport>();
        public List<ChatShopItem> Shop = new List<ChatShopItem>();
        public List<string> FrameFiles = new List<string>();
    }

    internal sealed class ChatShopItem
    {
        public int Id, Price, Days;
        public string Kind = "", Name = "", Config = "", Currency = "";
        public bool Active = true;
    }

    internal sealed class ChatShopOwned { public int DaysLeft; public bool Active; }

    internal sealed class ChatShopState
    {
        public List<ChatShopItem> Items = new List<ChatShopItem>();
        /// <summary>
        /// Keyed by shop item Id.
        /// </summary>
        public Dictionary<int, ChatShopOwned> Owned = new Dictionary<int, ChatShopOwned>();
        public Dictionary<string, int> Balances = new Dictionary<string, int>();
        public int EquipFrame, EquipNameTag;
        public bool Online;

        /// <summary>
        /// A missing currency reads as a balance of 0 rather than throwing.
        /// </summary>
        public int Bal(string c) { int v; return Balances.TryGetValue(c, out v) ? v : 0; }
        /// <summary>
        /// Returns null for an item the account does not own, so callers must check before reading
        /// DaysLeft or Active.
        /// </summary>
        public ChatShopOwned Own(int id) { ChatShopOwned v; return Owned.TryGetValue(id, out v) ? v : null; }
    }

    internal sealed class ChatState
    {
        public ChatMe Me = new ChatMe();
        public List<ChatRoleTag> Roles = new List<ChatRoleTag>();
        public List<ChatChannel> Channels = new List<ChatChannel>();
        public List<ChatMember> Members = new List<ChatMember>();
        public List<ChatMember> Friends = new List<ChatMember>();
        public List<ChatRequest> Requests = new List<ChatRequest>();
        public List<string> Blocks = new List<string>();
        public List<ChatDmThread> Dms = new List<ChatDmThread>();
        public int MentionTotal;
        // Video clips: LoadChatAsync copies the limits only when positive, so these are the defaults.
        public bool VideoOn;
        public int VideoMaxSeconds = 60, VideoMaxMB = 100;
    }
}
