/*
 * Holds the plain data shapes the launcher passes between its screens and the server: battle pass
 * progress and its admin editor, remote mail sends and their log, account investigation reports,
 * the daily shop, the reward calendar, redeem codes, and the chat with its admin panel and
 * cosmetic shop. Almost every type is a bag of public fields with defaults, so strings start empty
 * rather than null, and most lists start as empty lists. The exceptions are the Tip lists on
 * BpReward and ShopReward, which start null. The few methods are small helpers computed from the
 * fields alone: image file names, a sold-out test, approximate currency lines, a calendar lookup,
 * a permission check and a reaction signature.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Update
{
    internal sealed class GearItem
    {
        public int Type;
        public int Index;
        public int Level;
        public string Slot = "";
        public string Name = "";
    }

    /// <summary>
    /// One battle pass reward as the player sees it. Row defaults to lower-case "free", and Tip
    /// starts null rather than empty, so code walking the tooltip rows must check it first.
    /// </summary>
    internal sealed class BpReward
    {
        public int Id, Need, Amount, ItemType, ItemIndex, ItemLevel;
        public bool Claimed, CanClaim;
        public int Bind;
        public List<TipRow> Tip;
        public string Row = "free";
        public string Name = "", Kind = "Item", Image = "", Img = "", Img2 = "", ItemName = "", Lock = "";
    }

    internal sealed class BattlePassData
    {
        /// <summary>
        /// MaxPoints starts at 500 until filled. DaysLeft and PremiumPrice start at -1, a value a
        /// reader can tell apart from a real zero.
        /// </summary>
        public int SeasonId, Points, Earned, MaxPoints = 500;
        public bool Premium, NoSeason, IsAdmin;
        public string SeasonName = "", StartAt = "", EndAt = "";
        public int DaysLeft = -1;
        public int PremiumPrice = -1;
        public List<BpReward> Rewards = new List<BpReward>();
        public List<string> Characters = new List<string>();
    }

    internal sealed class BpSeasonAdmin
    {
        /// <summary>
        /// Shares the 500 default for MaxPoints with BattlePassData, so a season created here and
        /// one read for the player agree until either is set.
        /// </summary>
        public int Id, MaxPoints = 500;
        public bool Active;
        public string Name = "", Start = "", End = "";
    }

    /// <summary>
    /// One catalog item with the options it allows, in the same shape as ItemCaps and RcItem but
    /// kept as a separate type.
    /// </summary>
    internal sealed class BpCatItem
    {
        public int Idx, MaxLevel;
        public bool CanSkill, CanLuck, CanOption, CanExc, CanSocket;
        public string Name = "";
        public List<string> Tips = new List<string>();
    }

    /// <summary>
    /// One catalog group: a type number, its label and the items listed under it.
    /// </summary>
    internal sealed class BpCatType
    {
        public int Type;
        public string Label = "";
        public List<BpCatItem> Items = new List<BpCatItem>();
    }

    /// <summary>
    /// One battle pass reward as the admin editor holds it, with every item option as a separate
    /// integer field.
    /// </summary>
    internal sealed class BpRewardAdmin
    {
        public int Id, Need, ItemType, ItemIndex, ItemLevel, ItemDur;
        public int Skill, Luck, OptAdd, Exc, OptSet, OptHarmony, OptEx, SockBonus;
        /// <summary>
        /// Each of the five socket slots starts at 255, whereas RcSendReq.Socket starts its slots
        /// at -1, so the two arrays do not share a default.
        /// </summary>
        public int[] Sock = { 255, 255, 255, 255, 255 };
        public int Bind;
        /// <summary>
        /// Row defaults to "Free" with a capital here but to "free" in BpReward, so the two
        /// spellings differ unless compared without case.
        /// </summary>
        public string Row = "Free", Name = "", Kind = "Item";
        /// <summary>
        /// A fresh reward starts enabled with an amount of 1, so saving one untouched still grants
        /// a single item.
        /// </summary>
        public int Amount = 1;
        public string Img = "", Img2 = "";
        public bool Enabled = true;
    }

    /// <summary>
    /// Everything the battle pass admin screen needs in one object: the current season id, all
    /// seasons, their rewards and the item catalog.
    /// </summary>
    internal sealed class BpAdminData
    {
        public int CurSeason;
        public List<BpSeasonAdmin> Seasons = new List<BpSeasonAdmin>();
        public List<BpRewardAdmin> Rewards = new List<BpRewardAdmin>();
        public List<BpCatType> Catalog = new List<BpCatType>();
    }

    /// <summary>
    /// One online player as listed by the remote console, with every field kept as text.
    /// </summary>
    internal sealed class RcOnline
    {
        public string Account = "";
        public string Name = "";
        public string Ip = "";
        public string Since = "";
    }

    /// <summary>
    /// The options one item allows, plus its tooltip lines; RcItem carries the same flags along
    /// with a code and a name.
    /// </summary>
    internal sealed class ItemCaps
    {
        public int Section, MaxLevel;
        public bool CanSkill, CanLuck, CanOption, CanExc, CanSocket;
        public List<string> Tips = new List<string>();
    }

    internal sealed class RcItem
    {
        public int Code, Section, MaxLevel;
        public bool CanSkill, CanLuck, CanOption, CanExc, CanSocket;
        public string Name = "";
        public List<string> Tips = new List<string>();
    }

    /// <summary>
    /// Four counters, all zero until filled.
    /// </summary>
    internal sealed class RcStats
    {
        public int Online, Waiting, Sends, Items;
    }

    internal sealed class RcInfo
    {
        public List<RcOnline> Online = new List<RcOnline>();
        public List<RcItem> Items = new List<RcItem>();
        public RcStats Stats = new RcStats();
        /// <summary>
        /// The sender name starts as "Game Master" until the server supplies another.
        /// </summary>
        public string Sender = "Game Master";
    }

    /// <summary>
    /// One logged send: who sent it and from where, its target, the mail text, the attached item
    /// and currencies, and its cancellation fields.
    /// </summary>
    internal sealed class RcLogEntry
    {
        public string At = "", Admin = "", Ip = "";
        public int Batch, Recipients;
        public string Sender = "", Target = "", TargetInfo = "", Subject = "", Body = "";
        public int ItemCode, ItemLevel, WCoinC, WCoinP, GoblinP, Zen;
        public string ItemName = "", ItemText = "";
        public int Cancelled, Waiting;
        public string CancelledBy = "";
    }

    internal sealed class RcSendReq
    {
        /// <summary>
        /// Target starts as "character", and CharName names that character.
        /// </summary>
        public string Target = "character", CharName = "";
        public int AllLevel, WCoinC, WCoinP, GoblinP, Zen;
        public string Sender = "", Subject = "", Body = "";
        /// <summary>
        /// ItemCode starts at -1 while every other item field starts at 0.
        /// </summary>
        public int ItemCode = -1, ItemLevel, ItemDur, Skill, Luck, AddOpt, Ancient, Harmony, SockBonus, Bind;
        public bool[] Exc = new bool[6];                             // the 6 Exc options
        public int[] Socket = new int[5] { -1, -1, -1, -1, -1 };     // -1 = empty
        /// <summary>
        /// AllDays starts at 30 and Expire at 7 until the form sets them.
        /// </summary>
        public int AllDays = 30, Expire = 7;
        public int VipTier, VipDays;
        /// <summary>
        /// Starts false, so a request built without an explicit confirmation carries false.
        /// </summary>
        public bool Confirmed;
    }

    /// <summary>
    /// The outcome of a send: the counts, plus a fresh online list and stats carried with them.
    /// </summary>
    internal sealed class RcSendResult
    {
        public int Sent, Batch;
        public List<RcOnline> Online = new List<RcOnline>();
        public RcStats Stats = new RcStats();
    }

    /// <summary>
    /// One account found by a search, with its character names as plain strings.
    /// </summary>
    internal sealed class InvMatch
    {
        public bool Online;
        public string Account = "", By = "", LastIp = "", LastSeen = "";
        public List<string> Chars = new List<string>();      // char names
    }

    internal sealed class InvChar
    {
        public string Name = "";
        public int Level, Class, Reset, MReset, Map, Zen;
        public bool Banned;
    }

    internal sealed class InvPassChange
    {
        public string Admin = "", Ip = "", At = "";
    }

    internal sealed class InvBanEntry
    {
        public string Kind = "", Target = "", Action = "", Admin = "", At = "";
    }

    /// <summary>
    /// One character's editable columns, with stats and master-level values held beside the base
    /// fields.
    /// </summary>
    internal sealed class InvCharEdit
    {
        public string Name = "", Account = "";
        public int Class, Level, Resets, GResets, Money, LvlUp, Pk, Map;
        public bool Banned;

        public int Str, Agi, Vit, Ene, Cmd;
        public int MLvl, MExp, MPoint;            // master-level columns
        public bool HasMl;
    }

    /// <summary>
    /// Five integer balances, each zero until filled.
    /// </summary>
    internal sealed class InvCredits
    {
        public int WC, WP, WG, RD, AT;
    }

    internal sealed class InvIpUse
    {
        public string Ip = "", First = "", Last = "";
        public int Count;
    }

    internal sealed class InvHwid
    {
        public string Hwid = "", Pc = "", Last = "", Src = "";
        public int Count;
    }

    internal sealed class InvSession
    {
        public string Ip = "", Hwid = "", Pc = "", In = "", Out = "";
        public int Min;                                       // minutes online
    }

    internal sealed class InvAlt
    {
        public string Account = "", Hwid = "", Last = "", Src = "";
        public int Count;
    }

    internal sealed class InvSpend
    {
        public int Price;
        public string What = "", Cur = "", At = "";
        public int Before, After;
    }

    internal sealed class InvCredLog
    {
        public int Delta, Before, After;
        public string Cur = "", Reason = "", Admin = "", At = "";
    }

    /// <summary>
    /// The full report for one account. Every sub-list starts empty, so an account with no history
    /// still iterates without null checks.
    /// </summary>
    internal sealed class InvAccount
    {
        public string Account = "";
        public bool Online, AccBanned;
        public string OnlineIp = "", Since = "", LastOut = "";
        public int VipLevel, VipPoints, VipNext, VipMissing;

        public InvCredits Credits = new InvCredits();
        public List<InvChar> Chars = new List<InvChar>();
        public List<InvIpUse> Ips = new List<InvIpUse>();
        public List<InvHwid> Hwids = new List<InvHwid>();
        public List<InvSession> Sessions = new List<InvSession>();
        public List<InvAlt> Alts = new List<InvAlt>();
        public List<InvSpend> Spend = new List<InvSpend>();
        public List<InvCredLog> CreditLog = new List<InvCredLog>();
        public List<InvPassChange> PassChanges = new List<InvPassChange>();
        public List<InvBanEntry> BanLog = new List<InvBanEntry>();
    }

    internal sealed class InvIpAccount { public string Account = "", First = "", Last = ""; public int Sessions, Hwids; }
    internal sealed class InvIpHwid { public string Hwid = "", Pc = "", Last = "", Src = ""; public int Accounts, Sessions; }

    /// <summary>
    /// The report for one IP address: a verdict string plus the accounts and hardware ids seen on
    /// it.
    /// </summary>
    internal sealed class InvIpReport
    {
        public string Ip = "", Verdict = "";
        public List<InvIpAccount> Accounts = new List<InvIpAccount>();
        public List<InvIpHwid> Hwids = new List<InvIpHwid>();
    }

    // The balance before the change and the one after it.
    internal sealed class InvCreditResult
    {
        public int Before, After;
        public bool Online;
        public string Currency = "", Name = "";
        /// <summary>
        /// The full set of balances, returned beside the single changed currency.
        /// </summary>
        public InvCredits Credits = new InvCredits();
    }

    internal sealed class ShopReward
    {
        public string Kind = "item", Icon = "star", Label = "";
        public int Code = -1, Qty = 1;
        public string Name = "", Img = "", Img2 = "";   // grid image, card image
        public int Level, ItemDur, Skill, Luck, Opt, Exc, Anc, Bind;
        /// <summary>
        /// Starts null, like BpReward.Tip.
        /// </summary>
        public List<TipRow> Tip;

        public bool HasWebImage
        {
            // True only when Img begins with "http" in any letter case, so a bare file name gives
            // false. A null or empty Img short-circuits to false before StartsWith is called.
            get { return !string.IsNullOrEmpty(Img) && Img.StartsWith("http", StringComparison.OrdinalIgnoreCase); }
        }
        public bool HasWebImage2
        {
            // The same test applied to Img2, the card image.
            get { return !string.IsNullOrEmpty(Img2) && Img2.StartsWith("http", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Picks a local image file name from Kind and Code. Coin kinds map to fixed coin images;
        /// every other kind builds the name from Code.
        /// </summary>
        public string ImageName()
        {
            // A null Kind is treated as empty and lower-cased matching makes "WCoinC" and "wcoinc"
            // equal. An unknown or null kind falls to the default branch.
            switch ((Kind ?? "").ToLowerInvariant())
            {
                case "wcoinc": return "coin-wc.png";
                case "wcoinp": return "coin-wp.png";
                case "goblin": return "coin-gp.png";
                default:
                    if (Code < 0) return "gem-fallback.jpg";
                    // Splits Code by 512. For example, Code 1030 gives 1030 / 512 = 2 and 1030 %
                    // 512 = 6, so "2-6.jpg"; Code 0 gives "0-0.jpg".
                    return (Code / 512) + "-" + (Code % 512) + ".jpg";
            }
        }
    }

    internal sealed class ShopPackage
    {
        /// <summary>
        /// A new package costs 1 and can be bought once per period until the server sets otherwise.
        /// </summary>
        public int Id, Price = 1, DailyLimit = 1, BoughtToday, Sort, ResetIn, MinVip;
        public bool Enabled = true, Free;
        public string Title = "", Subtitle = "", Highlight = "", Period = "day";
        /// <summary>
        /// Readonly holds only the reference, so rewards are added in place rather than by
        /// assigning a new list.
        /// </summary>
        public readonly List<ShopReward> Rewards = new List<ShopReward>();
        /// <summary>
        /// A DailyLimit of 0 or below means no cap, so it is never sold out. With a limit of 3,
        /// BoughtToday 3 gives true and 2 gives false.
        /// </summary>
        public bool SoldOut { get { return DailyLimit > 0 && BoughtToday >= DailyLimit; } }
    }

    internal sealed class ShopData
    {
        public bool IsAdmin;
        public int ResetIn, VipTier;                   // VipTier = the signed-in account's VIP level
        public string Currency = "USD";
        /// <summary>
        /// Stays null until rates arrive; FxApprox.Line returns "" when it is null.
        /// </summary>
        public Dictionary<string, double> Fx;
        public readonly List<ShopPackage> Packages = new List<ShopPackage>();
    }

    /// <summary>
    /// Turns a USD price into approximate EUR and local-currency text, using a rate table and the
    /// launcher's current language.
    /// </summary>
    internal static class FxApprox
    {
        // launcher language -> local currency shown next to EUR
        static readonly Dictionary<string, string> LangCur = new Dictionary<string, string>
        {
            { "vi", "VND" }, { "zh", "CNY" }, { "ru", "RUB" }, { "th", "THB" },
            { "es", "MXN" }, { "az", "AZN" }, { "tl", "PHP" }, { "pt", "BRL" },
            { "ko", "KRW" }, { "tr", "TRY" }
        };

        static string Fmt(double n)
        {
            // two decimals once the number is small enough for a cent to mean anything
            var inv = CultureInfo.InvariantCulture;
            // Invariant culture keeps a comma for thousands and a dot for decimals on any system
            // locale. For example, 1234.5 gives "1,235" and 99.5 gives "99.50"; 99.999 stays under
            // 100 and prints "100.00".
            return n >= 100 ? Math.Round(n).ToString("#,0", inv) : n.ToString("0.00", inv);
        }

        /// <summary>"≈ 1,234 EUR · ≈ 8,000,000 VND" for a price quoted in USD, or "" to show nothing.</summary>
        public static string Line(double usd, Dictionary<string, double> fx, string currency, string sep)
        {
            // Shows nothing when there is no rate table, the price is zero or negative, or the
            // shop's prices are not in USD.
            if (fx == null || usd <= 0 || currency != "USD") return "";
            var parts = new List<string>();
            double rate;
            // EUR is added first, so it always comes before the local currency. For example, usd
            // 10 at rate 0.9 gives "≈ 9.00 EUR".
            if (fx.TryGetValue("EUR", out rate)) parts.Add("≈ " + Fmt(usd * rate) + " EUR");
            string code;
            // The local part is added only when LauncherText.CurrentIso is a key in LangCur and
            // the table has a rate for that code. For example, "vi" with a VND rate of 25000 and
            // usd 10 gives "≈ 250,000 VND".
            if (LangCur.TryGetValue(Update.LauncherText.CurrentIso, out code) && fx.TryGetValue(code, out rate))
                parts.Add("≈ " + Fmt(usd * rate) + " " + code);
            // With neither rate found the array is empty and the result is "", so callers show
            // nothing. With only one rate found, sep never appears.
            return string.Join(sep, parts.ToArray());
        }
    }

    /// <summary>
    /// Ok picks which of the two texts applies.
    /// </summary>
    internal sealed class ClaimResult
    {
        public bool Ok;
        public string Message = "";   // shown when the server collected the reward
        public string Error = "";     // the server's own words, if it refused
    }

    /// <summary>
    /// One calendar day as the player sees it, with the rewards already resolved for display.
    /// </summary>
    internal sealed class CalDay
    {
        public bool HasReward, Special, Claimed, Doubled;
        public int Count, DoubleVip;
        public string Date = "";                   // yyyy-MM-dd
        public readonly List<ShopReward> Rewards = new List<ShopReward>();
    }

    /// <summary>
    /// One month of the player's calendar, including today's state and rewards.
    /// </summary>
    internal sealed class CalMonth
    {
        public int Year, Month;                    // 1-12
        public int VipTier, VipLevel;
        public bool IsAdmin, TodayClaimed, TodayClaimable;
        public string Today = "";
        public readonly List<CalDay> Days = new List<CalDay>();
        public readonly List<ShopReward> TodayRewards = new List<ShopReward>();

        /// <summary>
        /// A linear scan with exact ordinal string equality, so the argument must use the same
        /// yyyy-MM-dd form as CalDay.Date. It returns the first match if dates repeat, and null
        /// when the day is absent.
        /// </summary>
        public CalDay Find(string date)
        {
            foreach (var d in Days) if (d.Date == date) return d;
            return null;
        }
    }

    internal sealed class CalClaimResult
    {
        public bool Claimed, Doubled;
        public int Wc, Wp, Wg, Letters, Tier, DoubleVip;
        public string Message = "", Date = "", Vip = "", Char = "";
    }

    /// <summary>
    /// One reward row as the admin edits it; Tier places it in a CalAdminDay tier list, and Code
    /// starts at -1 as in ShopReward.
    /// </summary>
    internal sealed class CalAdminReward
    {
        public int Tier, Level, Dur, Skill, Luck, Opt, Exc, Anc, Harmony, OptionEx, Bind, Sort;
        public string Kind = "item", Label = "", Img = "", Img2 = "", Name = "";
        public int Code = -1, Qty = 1;
        public string Icon = "star";
    }

    internal sealed class CalAdminDay
    {
        public string Date = "", Note = "";
        public bool Special;
        public int DoubleVip;

        // one list per VIP tier
        public readonly List<CalAdminReward>[] Tiers = new List<CalAdminReward>[4];

        public CalAdminDay()
        {
            // Fills every slot, so each of the four tier lists is an empty list from construction
            // rather than null.
            for (int i = 0; i < 4; i++) Tiers[i] = new List<CalAdminReward>();
        }

        /// <summary>
        /// Flattens the tiers in order 0 to 3 into a new list on each call. Adding to or removing
        /// from the result leaves Tiers unchanged.
        /// </summary>
        public List<CalAdminReward> All()
        {
            var r = new List<CalAdminReward>();
            for (int i = 0; i < 4; i++) r.AddRange(Tiers[i]);
            return r;
        }
    }

    /// <summary>
    /// What one redeemed code paid out, with currency amounts, letters and any VIP or character
    /// text.
    /// </summary>
    internal sealed class RedeemResult
    {
        public bool Redeemed;
        public int Wc, Wp, Wg, Letters;
        public string Message = "", Code = "";
        public string Vip = "", Char = "";
    }

    internal sealed class RedeemCodeRow
    {
        public string Code = "", Expire = "", Note = "";
        public int CodeId, MaxUses, Uses, Rewards, Claims;
        public bool Enabled;
    }

    /// <summary>
    /// One redeem code with its full reward rows, using the same CalAdminReward shape as calendar
    /// days.
    /// </summary>
    internal sealed class RedeemCodeFull
    {
        public int CodeId, MaxUses, Uses;
        public bool Enabled = true;
        public string Code = "", Expire = "", Note = "";
        public readonly List<CalAdminReward> Rewards = new List<CalAdminReward>();
    }

    internal sealed class CharacterInfo
    {
        public string Name = "";
        public int Level, MasterLevel, Class, Resets, GrandResets, Points;
        public int Map, PkLevel, Mail;
        /// <summary>
        /// Zen is a double here, while InvChar.Zen is an int.
        /// </summary>
        public double Zen;
    }

    internal sealed class ShopPurchase
    {
        public string Txn = "", Date = "", Status = "", Kind = "", Name = "", Char = "", Reason = "";
        public double Amount;
    }

    internal sealed class ChatRenameInfo
    {
        public int RenamesLeft, NextInDays;
        public bool Cooldown, Locked;
    }

    /// <summary>
    /// The list itself holds the messages; Changed and Now travel alongside it in the same object.
    /// </summary>
    internal sealed class ChatMessageList : List<ChatMessage>
    {
        public List<ChatMessage> Changed = new List<ChatMessage>();
        public string Now = "";
    }

    internal sealed class ChatRoleTag { public int Id, Position; public string Name = "", Color = ""; public bool Hoist, IsDefault; }

    /// <summary>
    /// The signed-in user's chat profile, standing and permissions.
    /// </summary>
    internal sealed class ChatMe
    {
        public string Account = "", PublicName = "", About = "", Avatar = "", Color = "", Frame = "", Nametag = "";
        public List<ChatRoleTag> Roles = new List<ChatRoleTag>();
        public bool NeedSetup;
        public int Presence;
        public int AvatarKind;
        public string MutedUntil = "";
        public ChatRenameInfo Rename = new ChatRenameInfo();
        public bool Owner, CanAdmin;
        public int Power;
        public bool Staff, NameLocked, Banned, Muted;
        public Dictionary<string, bool> Perms = new Dictionary<string, bool>();   // effective caps

        /// <summary>
        /// Owner passes every check. Otherwise a capability counts only when it is present and
        /// true: a missing key gives false, and so does a key mapped to false.
        /// </summary>
        public bool Can(string cap)
        {
            if (Owner) return true;
            bool v;
            return Perms.TryGetValue(cap, out v) && v;
        }
    }

    internal sealed class ChatChannel
    {
        public int Id, Mentions;
        public string Name = "", Topic = "";
        public bool ReadOnly, StaffOnly;
    }

    internal sealed class ChatMember
    {
        public string Account = "", Name = "", About = "", Avatar = "", Color = "", Frame = "", Nametag = "", Since = "";
        public List<ChatRoleTag> Roles = new List<ChatRoleTag>();
        public int Status;
        public int Power, Presence, Visits, AvatarKind;
        public bool Owner;
    }

    internal sealed class ChatRequest
    {
        public string Account = "", Name = "";
    }

    internal sealed class ChatDmThread
    {
        public string Account = "", Name = "", Avatar = "", LastBody = "", LastAt = "", Frame = "", Nametag = "";
        public long LastId;
        public bool LastFromMe;
        public int AvatarKind;
    }

    internal sealed class ChatMessage
    {
        public long Id;
        public string From = "", FromName = "", Color = "", Rank = "", RankColor = "", Avatar = "", Body = "", At = "", Att = "", Frame = "", Nametag = "";
        public int AvatarKind;
        public bool Edited, Deleted, Mine, Owner;
        public int AttType, AttW, AttH;
        public readonly List<ChatReaction> Reactions = new List<ChatReaction>();
        public readonly List<string> Mentions = new List<string>();

        // signature of the reactions: emoji and count, in a fixed order
        public string RxSig()
        {
            if (Reactions.Count == 0) return "";
            var parts = new List<string>();
            foreach (var r in Reactions) parts.Add(r.E + ":" + r.C);
            // Ordinal sorting makes the result independent of list order. For example, reactions
            // b:2 and a:1 in either order give "a:1,b:2".
            parts.Sort(StringComparer.Ordinal);
            return string.Join(",", parts.ToArray());
        }
    }

    internal sealed class ChatReaction { public string E = ""; public int C; public bool Mine; }

    /// <summary>
    /// The newest message of one direct conversation, as returned by a ping.
    /// </summary>
    internal sealed class ChatPingDm
    {
        public string Account = "", Name = "";
        public long LastId;
        public bool LastFromMe;
    }

    internal sealed class ChatPing
    {
        public int Presence;
        public List<ChatPingDm> Dms = new List<ChatPingDm>();
    }

    internal sealed class LauncherLatest
    {
        public string Version = "", Url = "", Sha256 = "";
        /// <summary>
        /// MaxGames stays 1 when the server never answers.
        /// </summary>
        public int MaxGames = 1;
        public bool NoFileCheck, Answered;     // MaxGames defaults to 1 until the server says otherwise
    }

    internal sealed class ChatAdminUser
    {
        public string Account = "", Name = "", About = "", Color = "";
        public List<ChatRoleTag> Roles = new List<ChatRoleTag>();
        public bool Owner, Banned, Muted;
        public int Power;
    }

    internal sealed class ChatAdminChannel
    {
        public int Id, Position;
        public string Name = "", Topic = "";
        public bool ReadOnly, StaffOnly, Active;
    }

    /// <summary>
    /// A role as the admin panel edits it, with its capabilities keyed by name.
    /// </summary>
    internal sealed class ChatAdminRole
    {
        public int Id, Position;
        public string Name = "", Color = "";
        public bool Hoist, IsDefault, CanAdmin;
        public Dictionary<string, bool> Caps = new Dictionary<string, bool>();
    }

    internal sealed class ChatReport
    {
        public long Id, ReportedMsgId;
        public string From = "", FromName = "", Body = "", At = "";
        public string ReportedAcc = "", ReportedName = "";
    }

    /// <summary>
    /// Everything the chat admin panel loads in one object. CanRoles and CanShop travel with the
    /// data lists.
    /// </summary>
    internal sealed class ChatAdminData
    {
        public bool CanRoles, CanShop;
        public List<ChatAdminUser> Users = new List<ChatAdminUser>();
        public List<ChatAdminChannel> Channels = new List<ChatAdminChannel>();
        public List<ChatAdminRole> Roles = new List<ChatAdminRole>();
        public List<ChatReport> Reports = new List<ChatReport>();
        public List<ChatShopItem> Shop = new List<ChatShopItem>();
        public List<string> FrameFiles = new List<string>();
    }

    /// <summary>
    /// A cosmetic item for sale; Active starts true, so a new item is listed until switched off.
    /// </summary>
    internal sealed class ChatShopItem
    {
        public int Id, Price, Days;
        public string Kind = "", Name = "", Config = "", Currency = "";
        public bool Active = true;
    }

    internal sealed class ChatShopOwned { public int DaysLeft; public bool Active; }

    /// <summary>
    /// The cosmetic shop as one user sees it: items on sale, what they own, their balances and what
    /// they have equipped.
    /// </summary>
    internal sealed class ChatShopState
    {
        public List<ChatShopItem> Items = new List<ChatShopItem>();
        public Dictionary<int, ChatShopOwned> Owned = new Dictionary<int, ChatShopOwned>();
        public Dictionary<string, int> Balances = new Dictionary<string, int>();
        public int EquipFrame, EquipNameTag;
        public bool Online;

        /// <summary>
        /// A currency missing from Balances reads as 0 rather than throwing.
        /// </summary>
        public int Bal(string c) { int v; return Balances.TryGetValue(c, out v) ? v : 0; }
        /// <summary>
        /// Returns null when the item id has no entry in Owned, so callers test for null before
        /// reading DaysLeft or Active.
        /// </summary>
        public ChatShopOwned Own(int id) { ChatShopOwned v; return Owned.TryGetValue(id, out v) ? v : null; }
    }

    /// <summary>
    /// The whole chat snapshot for the signed-in user. Every list starts empty and Me starts as a
    /// default profile.
    /// </summary>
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
    }
}
