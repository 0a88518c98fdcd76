/*
 * Models the remote control tool that mails items, currency and VIP time to players. RcInfo is the
 * loaded state: online players, the item list with per-item option limits, counters and a default
 * sender name. An RcSendReq describes one send, and further attachments nest in its Extra list as
 * more RcSendReq values. The reply is an RcSendResult carrying fresh RcStats and a fresh online
 * list, and RcLogEntry rows record past batches.
 */
using System.Collections.Generic;

namespace Update
{
    // Remote Control data
    internal sealed class ItemCaps
    {
        /// <summary>
        /// For code 1030 the section is 2 (integer division by 512), the same split
        /// ShopReward.ImageName uses for picture names.
        /// </summary>
        public int Section;             // item section (code / 512)
        public int MaxLevel;
        public bool CanSkill, CanLuck, CanOption, CanExc, CanSocket;
        public List<string> Tips = new List<string>();
    }
    internal sealed class RcOnline
    {
        public string Account = "", Name = "", Ip = "", Since = "";
    }
    internal sealed class RcItem
    {
        public int Code;
        public int Section;
        public int MaxLevel;
        public bool CanSkill, CanLuck, CanOption, CanExc, CanSocket;
        public string Name = "";
        public List<string> Tips = new List<string>();
    }
    internal sealed class RcStats
    {
        public int Online, Waiting, Sends, Items;
    }
    internal sealed class RcInfo
    {
        public List<RcOnline> Online = new List<RcOnline>();
        public List<RcItem> Items = new List<RcItem>();
        public RcStats Stats = new RcStats();
        public string Sender = "Game Master"; // default sender
    }
    internal sealed class RcLogEntry
    {
        public int Batch, Recipients, ItemCode, ItemLevel, WCoinC, WCoinP, GoblinP, Zen, Cancelled, Waiting;
        public string At = "", Admin = "", Ip = "", Sender = "", Target = "", TargetInfo = "";
        public string Subject = "", Body = "", ItemName = "", ItemText = "", CancelledBy = "";
    }
    internal sealed class RcSendReq
    {
        public string Target = "character", CharName = "", Sender = ""; // Sender = optional custom name
        public string Subject = "", Body = "";                 // empty → server defaults
        public int AllLevel, AllDays = 30, Expire = 7;
        public int WCoinC, WCoinP, GoblinP, Zen;
        /// <summary>
        /// ItemCode -1 means no item is attached, the same convention as ShopReward.Code and its
        /// Code &lt; 0 test; 0 is an ordinary code.
        /// </summary>
        public int ItemCode = -1, ItemLevel, ItemDur, Skill, Luck, AddOpt, Ancient;
        public int Harmony, SockBonus;
        /// <summary>
        /// Six flags and five socket slots; every flag starts false and every slot starts at -1.
        /// </summary>
        public bool[] Exc = new bool[6] { false, false, false, false, false, false };
        public int[] Socket = new int[5] { -1, -1, -1, -1, -1 };
        public int Bind;
        public bool Confirmed;
        // Optional VIP mail: tier and days (0 = none)
        public int VipTier, VipDays;
        // Extra item attachments
        public List<RcSendReq> Extra = new List<RcSendReq>();
    }
    internal sealed class RcSendResult
    {
        public int Sent, Batch;
        public RcStats Stats = new RcStats();
        public List<RcOnline> Online = new List<RcOnline>();
    }
}
