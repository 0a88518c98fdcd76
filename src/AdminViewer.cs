/*
 * Holds the results of staff account lookups and of the actions taken from them. A search yields
 * InvMatch rows, and opening one gives an InvAccount that gathers characters, balances, IP and
 * hardware history, sessions, linked accounts, spending, credit changes, password and character
 * edits and bans in one object. InvIpReport gives the reverse view, starting from one IP.
 * InvCharEdit, InvCreditResult and the permanent ban types back the edit, credit and ban actions.
 * All types are plain field holders, and every list starts empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Update
{
    // Account lookup and staff tool data
    internal sealed class InvMatch
    {
        /// <summary>
        /// Chars holds character names only; full character rows come with InvAccount.Chars.
        /// </summary>
        public bool Online;
        public string Account = "", By = "", LastIp = "", LastSeen = "";
        public List<string> Chars = new List<string>();
    }
    internal sealed class InvChar
    {
        public int Level, Class, Reset, MReset, Map, Zen;
        public bool Banned, Online;
        public int X, Y, MLevel;
        public string Name = "", MapName = "";
    }
    internal sealed class InvPassChange
    {
        public string Admin = "", Ip = "", At = "";
    }
    internal sealed class InvCharEditLog
    {
        public string Name = "", Admin = "", Ip = "", Before = "", After = "", At = "";
    }
    internal sealed class InvPermBan
    {
        /// <summary>
        /// Kind and Value name what the row bans; InvPermBanResult repeats this Kind and Value pair
        /// together with a list of account names.
        /// </summary>
        public int Id, LinkId, Hits;
        public bool Active;
        public string Kind = "", Value = "", Source = "", Account = "", Note = "";
        public string AddedBy = "", AddedAt = "", RemovedBy = "", RemovedAt = "", LastHit = "";
    }
    internal sealed class InvPermBanResult
    {
        public string Kind = "", Value = "";
        public List<string> Accounts = new List<string>();
    }
    internal sealed class InvBanEntry
    {
        public string Kind = "", Target = "", Action = "", Admin = "", At = "";
    }
    internal sealed class InvAaRow
    {
        public int Id, Status, Mail;
        public string Account = "", Admin = "", Name = "", Created = "", Login = "", Logout = "", Ip = "", Reason = "";
    }
    internal sealed class InvAdminAccess
    {
        public bool Online;
        public string Password = "";
        public List<InvAaRow> List = new List<InvAaRow>();
    }
    internal sealed class InvCharEdit
    {
        /// <summary>
        /// Every stat is a plain int with no range check here, so any limits come from whatever
        /// code fills or reads this object.
        /// </summary>
        public int Class, Level, Resets, GResets, Money, LvlUp, Pk, Map;
        public int Str, Agi, Vit, Ene, Cmd, MLvl, MExp, MPoint;
        public bool Banned, HasMl;
        public string Name = "", Account = "";
    }
    internal sealed class InvCredits
    {
        public int WC, WP, WG, RD, AT;
    }
    internal sealed class InvIpUse
    {
        public int Count;
        public string Ip = "", First = "", Last = "";
    }
    internal sealed class InvHwid
    {
        public int Count;
        public string Hwid = "", Pc = "", Last = "", Src = "";
    }
    internal sealed class InvSession
    {
        public int Min, Plat;
        public string Ip = "", Hwid = "", Pc = "", In = "", Out = "";
    }
    internal sealed class InvAlt
    {
        public int Count;
        public string Account = "", Hwid = "", Last = "", Src = "";
    }
    internal sealed class InvSpend
    {
        public int Price, Before, After;
        public string What = "", Cur = "", At = "";
    }
    internal sealed class InvCredLog
    {
        public int Delta, Before, After;
        public string Cur = "", Reason = "", Admin = "", At = "";
    }
    /// <summary>
    /// All history lists start empty, so a section the server leaves out reads as zero rows rather
    /// than null. VipNext and VipMissing sit next to VipPoints, but nothing here computes one from
    /// the others.
    /// </summary>
    internal sealed class InvAccount
    {
        public bool Online, AccBanned;
        public int VipLevel, VipPoints, VipNext, VipMissing;
        public string Account = "", OnlineIp = "", Since = "", LastOut = "", Email = "";
        public List<InvPermBan> PermBans = new List<InvPermBan>();
        public InvCredits Credits = new InvCredits();
        public List<InvChar> Chars = new List<InvChar>();
        public List<InvIpUse> Ips = new List<InvIpUse>();
        public List<InvHwid> Hwids = new List<InvHwid>();
        public List<InvSession> Sessions = new List<InvSession>();
        public List<InvAlt> Alts = new List<InvAlt>();
        public List<InvSpend> Spend = new List<InvSpend>();
        public List<InvCredLog> CreditLog = new List<InvCredLog>();
        public List<InvPassChange> PassChanges = new List<InvPassChange>();
        public List<InvCharEditLog> CharEdits = new List<InvCharEditLog>();
        public List<InvBanEntry> BanLog = new List<InvBanEntry>();
    }
    /// <summary>
    /// One account seen in an InvIpReport, with its own session and hardware counts.
    /// </summary>
    internal sealed class InvIpAccount
    {
        public int Sessions, Hwids;
        public string Account = "", First = "", Last = "";
    }
    internal sealed class InvOnline
    {
        public int Level, Class, Reset, Map, Plat, X, Y, MReset, MLevel;
        public bool Offline;
        public string Account = "", Char = "", Ip = "", Since = "", MapName = "", Country = "";
    }
    internal sealed class InvIpHwid
    {
        public int Accounts, Sessions;
        public string Hwid = "", Pc = "", Last = "", Src = "";
    }
    internal sealed class InvIpReport
    {
        public string Ip = "", Verdict = "";
        public List<InvIpAccount> Accounts = new List<InvIpAccount>();
        public List<InvIpHwid> Hwids = new List<InvIpHwid>();
    }
    /// <summary>
    /// Before, After and Currency describe one balance, while Credits carries the full InvCredits
    /// set.
    /// </summary>
    internal sealed class InvCreditResult
    {
        public int Before, After;
        public bool Online;
        public string Currency = "", Name = "";
        public InvCredits Credits = new InvCredits();
    }
    /// <summary>
    /// Message and Error are separate strings, both empty by default, so a reader checks Ok first
    /// and then picks which text to show.
    /// </summary>
    internal sealed class ClaimResult
    {
        public bool Ok;
        public string Message = "", Error = "";
    }
}
