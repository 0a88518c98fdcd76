/*
 * Builds a flat account snapshot from a parsed tree of nested string-keyed dictionaries. From
 * reads the top-level fields, then the credits, battlePass, resets and vip sub-objects, then each
 * entry of the characters list as a CharacterInfo. The private helpers make every read tolerant: a
 * missing key, a null value, an absent sub-object or unparseable text gives 0, false or an empty
 * string instead of an exception.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Update
{
    internal sealed class AccountState
    {
        public string Account = "";
        /// <summary>
        /// The default of 1 only holds for instances built directly; From overwrites it, and a
        /// missing seasonId becomes 0.
        /// </summary>
        public int SeasonId = 1;

        // Credits
        public int WCoinC;
        public int WCoinP;
        public int Goblin;
        public int Ruud;

        // Numeric balance variants
        public int CoinAtm;

        // Battle Ground
        public int BattlePoints;
        public int EarnedPoints;
        public bool Premium;

        // Resets
        public int ResetsTotal;
        public int ResetsToday;

        // Misc
        public int MailWaiting;
        public bool Online;
        public bool IsAdmin;
        // Admin panels need the six-digit code first (AdminGate); cleared there after a good code.
        public bool AdminLocked;

        // VIP
        public int VipLevel;
        public string VipExpire = "";

        // Characters this season
        public List<CharacterInfo> Characters = new List<CharacterInfo>();

        /// <summary>
        /// Parses the value's string form, so both 42 and "42" give 42; a null dictionary, a
        /// missing key, a null value or non-integer text such as "4.5" gives 0.
        /// </summary>
        private static int I(Dictionary<string, object> d, string k)
        {
            if (d == null) return 0;
            object v; int r;
            if (d.TryGetValue(k, out v) && v != null && int.TryParse(v.ToString(), out r)) return r;
            return 0;
        }
        /// <summary>
        /// Accepts any text that bool.TryParse reads, case-insensitively, such as "True" or
        /// "false"; failing that, only the exact text "1" counts as true, so "0", "yes" or a
        /// missing key give false.
        /// </summary>
        private static bool B(Dictionary<string, object> d, string k)
        {
            if (d == null) return false;
            object v;
            if (d.TryGetValue(k, out v) && v != null)
            {
                bool b;
                if (bool.TryParse(v.ToString(), out b)) return b;
                return v.ToString() == "1";
            }
            return false;
        }
        private static Dictionary<string, object> Sub(Dictionary<string, object> d, string k)
        {
            if (d == null) return null;
            object v;
            if (d.TryGetValue(k, out v)) return v as Dictionary<string, object>;
            return null;
        }

        public static AccountState From(object raw)
        {
            Dictionary<string, object> root = raw as Dictionary<string, object>;
            // A root that is not a dictionary yields null rather than an empty state, so callers
            // must check for null.
            if (root == null) return null;
            AccountState st = new AccountState();
            st.Account = root.ContainsKey("account") && root["account"] != null ? root["account"].ToString() : "";
            st.SeasonId = I(root, "seasonId");

            Dictionary<string, object> cr = Sub(root, "credits");
            st.WCoinC = I(cr, "wcoinC");
            st.WCoinP = I(cr, "wcoinP");
            st.Goblin = I(cr, "goblin");
            st.Ruud = I(cr, "ruud");
            st.CoinAtm = I(cr, "coinAtm");

            Dictionary<string, object> bp = Sub(root, "battlePass");
            st.BattlePoints = I(bp, "points");
            st.EarnedPoints = I(bp, "earned");
            st.Premium = B(bp, "premium");

            Dictionary<string, object> rs = Sub(root, "resets");
            st.ResetsTotal = I(rs, "total");
            st.ResetsToday = I(rs, "today");

            Dictionary<string, object> vip = Sub(root, "vip");
            st.VipLevel = I(vip, "level");
            st.VipExpire = vip != null && vip.ContainsKey("expire") && vip["expire"] != null ? vip["expire"].ToString() : "";

            st.MailWaiting = I(root, "mailWaiting");
            st.Online = B(root, "online");
            st.IsAdmin = B(root, "isAdmin");
            st.AdminLocked = B(root, "adminLocked");

            object chs;
            // Any IEnumerable is accepted, but only dictionary items become characters; other
            // items, such as the chars of a string value, are skipped, so the list can be shorter
            // than the input.
            if (root.TryGetValue("characters", out chs))
            {
                IEnumerable list = chs as IEnumerable;
                if (list != null)
                {
                    foreach (object item in list)
                    {
                        Dictionary<string, object> c = item as Dictionary<string, object>;
                        if (c == null) continue;
                        CharacterInfo ch = new CharacterInfo();
                        ch.Name = c.ContainsKey("name") && c["name"] != null ? c["name"].ToString() : "";
                        ch.Level = I(c, "level");
                        ch.MasterLevel = I(c, "masterLevel");
                        ch.Class = I(c, "class");
                        ch.Resets = I(c, "resets");
                        ch.GrandResets = I(c, "grandResets");
                        ch.Points = I(c, "points");
                        ch.Map = I(c, "map");
                        ch.PkLevel = I(c, "pkLevel");
                        ch.Mail = I(c, "mail");
                        // Converted with invariant culture, so a string such as "1.5" uses a dot
                        // as decimal separator on every locale; a missing or null zen gives 0.
                        ch.Zen = c.ContainsKey("zen") && c["zen"] != null ? System.Convert.ToDouble(c["zen"], CultureInfo.InvariantCulture) : 0;
                        st.Characters.Add(ch);
                    }
                }
            }
            return st;
        }
    }
}
