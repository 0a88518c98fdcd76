/*
 * Models the item shop, the daily reward calendar, redeem codes, live streams, staff tickets,
 * character lookup and purchase history. ShopReward is shared: shop packages, calendar days and
 * month rewards all list it, and ImageName picks a local picture from its kind or item code.
 * FxApprox turns a USD price into approximate EUR and language-based local currency lines, using
 * the Fx rates that a ShopData carries. Calendar admin days keep rewards in four tier lists that
 * All flattens, and the redeem code editor reuses CalAdminReward. Apart from these few helpers the
 * types only hold fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Update
{
    internal sealed class ShopReward
    {
        public string Kind = "item", Icon = "star", Label = "";  // kind item|wcoinc|wcoinp|goblin
        public int Code = -1, Qty = 1;
        public string Name = "";
        public int Level, ItemDur, Skill, Luck, Opt, Exc, Anc, Bind;
        public string Img = "", Img2 = "";  // web images
        /// <summary>
        /// A web image counts only when the string starts with http, ignoring case, which also
        /// accepts https; relative paths and bare file names return false.
        /// </summary>
        public bool HasWebImage { get { return !string.IsNullOrEmpty(Img) && Img.StartsWith("http", StringComparison.OrdinalIgnoreCase); } }
        public bool HasWebImage2 { get { return !string.IsNullOrEmpty(Img2) && Img2.StartsWith("http", StringComparison.OrdinalIgnoreCase); } }
        public List<TipRow> Tip; // per-field lines [{text, falsy}]
        /// <summary>
        /// Kind is lowercased and null is treated as empty, so "WCoinC" and "wcoinc" pick the same
        /// coin picture. Every other kind, item included, maps by Code: the quotient and remainder
        /// of division by 512 give the two parts, so Code 1030 gives "2-6.jpg" and Code 0 gives
        /// "0-0.jpg". A negative Code gives the fallback picture.
        /// </summary>
        public string ImageName()
        {
            switch ((Kind ?? "").ToLowerInvariant())
            {
                case "wcoinc": return "coin-wc.png";
                case "wcoinp": return "coin-wp.png";
                case "goblin": return "coin-gp.png";
                default:
                    return Code < 0 ? "gem-fallback.jpg" : (Code / 512) + "-" + (Code % 512) + ".jpg";
            }
        }
    }
    internal sealed class ShopPackage
    {
        public int Id, Sort, BoughtToday, DailyLimit = 1;  // 0 = unlimited
        public string Title = "", Subtitle = "", Highlight = "";
        public int Price = 1, ResetIn;
        public int MinVip;                 // 0 = open to all
        public bool Enabled = true, Free;
        public string Period = "day";      // forever | week | day
        /// <summary>
        /// With DailyLimit 1 and BoughtToday 1 the package is sold out; with DailyLimit 0 the first
        /// test fails, and a negative limit behaves the same way.
        /// </summary>
        public bool SoldOut { get { return DailyLimit > 0 && BoughtToday >= DailyLimit; } } // unlimited never sells out
        public readonly List<ShopReward> Rewards = new List<ShopReward>();
    }
    internal sealed class ShopData
    {
        public bool IsAdmin;
        public string Currency = "USD";
        public readonly List<ShopPackage> Packages = new List<ShopPackage>();
        public int ResetIn;
        public int VipTier; // 0 = none
        /// <summary>
        /// Fx may stay null; FxApprox.Line then returns an empty string.
        /// </summary>
        public Dictionary<string, double> Fx; // display currency rate, same source as the site
    }
    // Approximate local-currency price lines for a USD price.
    internal static class FxApprox
    {
        /// <summary>
        /// Maps a launcher language code to one local currency; languages not listed get only the
        /// EUR line.
        /// </summary>
        static readonly Dictionary<string, string> LangCur = new Dictionary<string, string> {
            {"vi","VND"},{"zh","CNY"},{"ru","RUB"},{"th","THB"},{"es","MXN"},{"az","AZN"},{"tl","PHP"},{"pt","BRL"},{"ko","KRW"},{"tr","TRY"},
        };
        /// <summary>
        /// Values of 100 or more are rounded to whole units with comma grouping, and smaller ones
        /// keep two decimals; the invariant culture keeps the separators fixed whatever the Windows
        /// locale. Example: 124999.6 gives "125,000" and 4.5 gives "4.50".
        /// </summary>
        static string Fmt(double n)
            { var inv = CultureInfo.InvariantCulture; return n >= 100 ? Math.Round(n).ToString("#,0", inv) : n.ToString("0.00", inv); }
        /// <summary>
        /// Returns empty unless rates exist, the price is positive and the shop currency is USD, so
        /// non-USD shops never show hints. The EUR line comes first and the local line second,
        /// joined by sep, and the result is empty when neither rate is present. Example: usd 5, an
        /// EUR rate of 0.9 and language ru with a RUB rate of 90 give "≈ 4.50 EUR", then sep, then
        /// "≈ 450 RUB".
        /// </summary>
        public static string Line(double usd, Dictionary<string, double> fx, string currency, string sep)
        {
            if (fx == null || usd <= 0 || currency != "USD") return "";
            var parts = new List<string>();
            double r;
            if (fx.TryGetValue("EUR", out r)) parts.Add("≈ " + Fmt(usd * r) + " EUR");
            string own;
            // The language code is read from LauncherText.CurrentIso on each call, so the local
            // line follows the current interface language.
            if (LangCur.TryGetValue(LauncherText.CurrentIso, out own) && fx.TryGetValue(own, out r))
                parts.Add("≈ " + Fmt(usd * r) + " " + own);
            return string.Join(sep, parts.ToArray());
        }
    }

    // Daily calendar
    internal sealed class CalClaimResult
    {
        public bool Claimed, Doubled;
        public int Wc, Wp, Wg, Letters, Tier, DoubleVip;
        public string Message = "", Date = "", Vip = "", Char = "";
    }
    internal sealed class CalDay
    {
        public string Date = "";
        public readonly List<ShopReward> Rewards = new List<ShopReward>();
        /// <summary>
        /// HasReward is a separate flag and is not derived from Rewards.Count.
        /// </summary>
        public bool HasReward;
        public bool Special;
        public bool Claimed;
        public int Count;       // claims already made that day
        public int DoubleVip;
        public bool Doubled;
    }
    internal sealed class CalMonth
    {
        public int Year, Month, VipTier, VipLevel;
        public bool IsAdmin, TodayClaimed, TodayClaimable;
        public string Today = "";
        public readonly List<CalDay> Days = new List<CalDay>();
        public readonly List<ShopReward> TodayRewards = new List<ShopReward>();
        /// <summary>
        /// A linear scan with exact, case-sensitive string comparison, so the argument must use the
        /// same date format as CalDay.Date. Returns the first match, or null when the month has no
        /// such day.
        /// </summary>
        public CalDay Find(string date)
        {
            foreach (CalDay d in Days) if (d.Date == date) return d;
            return null;
        }
    }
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
        /// <summary>
        /// readonly fixes the array of four lists, but the lists themselves stay editable; the
        /// constructor fills every slot, so no tier is null.
        /// </summary>
        public readonly List<CalAdminReward>[] Tiers;
        public CalAdminDay()
        {
            Tiers = new List<CalAdminReward>[4];
            for (int t = 0; t < 4; t++) Tiers[t] = new List<CalAdminReward>();
        }
        /// <summary>
        /// Builds a new list on each call in tier order 0 to 3, keeping each tier's own order;
        /// adding to or removing from the returned list leaves Tiers unchanged.
        /// </summary>
        public List<CalAdminReward> All()
        {
            var l = new List<CalAdminReward>();
            for (int t = 0; t < 4; t++) l.AddRange(Tiers[t]);
            return l;
        }
    }

    // Redeem codes
    internal sealed class RedeemResult
    {
        public bool Redeemed;
        public int Wc, Wp, Wg, Letters;
        public string Message = "", Code = "", Vip = "", Char = "";
    }
    internal sealed class RedeemListReward
    {
        public string Kind = "", Name = "";
        public int Count;
    }
    internal sealed class RedeemListCode
    {
        public string Code = "", State = "", ClaimedAt = "", Expire = "";
        public int Left = -1;
        public readonly List<RedeemListReward> Rewards = new List<RedeemListReward>();
    }
    internal sealed class RedeemCodeRow
    {
        /// <summary>
        /// Rewards and Claims are counts here, while RedeemCodeFull holds the actual rewards as
        /// CalAdminReward items.
        /// </summary>
        public int CodeId, MaxUses, Uses, Rewards, Claims;
        public bool Enabled, Listed;
        public string Code = "", Expire = "", Note = "";
    }
    // Live stream list
    internal sealed class StreamLive
    {
        public int Id, Viewers, Minutes;
        public string Platform = "", Name = "", Lang = "", Title = "", Thumb = "", Watch = "", Url = "";
    }
    internal sealed class StreamLiveList
    {
        public bool On;
        public string Join = "https://streams.example/streamers";
        public List<StreamLive> Live = new List<StreamLive>();
    }
    internal sealed class StreamerAdminRow
    {
        public int Id, Status, Live;
        public string Account = "", Char = "", Platform = "", Channel = "", Url = "", Lang = "", Note = "", Created = "";
    }
    internal sealed class StreamerAdminList
    {
        public int Waiting;
        public string CheckedAt = "", Error = "";
        public List<StreamerAdminRow> Rows = new List<StreamerAdminRow>();
    }
    // Staff ticket tool
    internal sealed class InvTicket
    {
        public int Id, Status, Messages;
        public bool Unread;
        public string Account = "", Char = "", Cat = "", Subject = "", Lang = "", Created = "", Updated = "";
    }
    internal sealed class InvTicketList
    {
        /// <summary>
        /// These counters are kept apart from Tickets, so they need not equal Tickets.Count.
        /// </summary>
        public int Unread, Total, Open, Answered, Closed;
        public readonly List<InvTicket> Tickets = new List<InvTicket>();
    }
    internal sealed class InvTicketMsg
    {
        public bool Staff, Internal;
        public string Author = "", Body = "", At = "";
        public readonly List<string> Files = new List<string>();
    }
    internal sealed class InvTicketThread
    {
        public InvTicket Ticket = new InvTicket();
        public readonly List<InvTicketMsg> Messages = new List<InvTicketMsg>();
    }
    internal sealed class RedeemStatRow
    {
        /// <summary>
        /// Pc, Android, Ios and Other are per-platform counts beside Uses; RedeemClaimRow carries
        /// the matching Platform string for each claim.
        /// </summary>
        public int CodeId, MaxUses, Uses, Pc, Android, Ios, Other;
        public bool Enabled;
        public string Code = "", Last = "";
    }
    internal sealed class RedeemClaimRow
    {
        public int CodeId;
        public string Account = "", Char = "", Platform = "", At = "";
    }
    internal sealed class RedeemStats
    {
        public readonly List<RedeemStatRow> Codes = new List<RedeemStatRow>();
        public readonly List<RedeemClaimRow> Claims = new List<RedeemClaimRow>();
    }
    // Full redeem code row for the manager editor (admin list)
    internal sealed class RedeemCodeFull
    {
        public int CodeId, MaxUses, Uses;
        public bool Listed;
        /// <summary>
        /// New codes start enabled and unlisted, and Rewards reuses the calendar admin reward
        /// shape, including its Tier field.
        /// </summary>
        public bool Enabled = true;
        public string Code = "", Expire = "", Note = "";
        public readonly List<CalAdminReward> Rewards = new List<CalAdminReward>();
    }

    // Character lookup
    internal sealed class CharacterInfo
    {
        public string Name = "";
        public int Level, MasterLevel, Class, Resets, GrandResets, Points, Map, PkLevel;
        /// <summary>
        /// Zen is a double here, unlike InvChar.Zen, which is an int.
        /// </summary>
        public double Zen;
        public int Mail;
    }

    // recent purchases feed
    internal sealed class ShopPurchase
    {
        public string Date = "", Kind = "", Name = "", Txn = "", Char = "", Status = "", Reason = "";
        public double Amount;
    }
}
