/*
 * Works out which item codes carry a value in their durability field, and converts between what
 * the admin types and the level and durability stored for a row. DurLabel, DurBoxValue and
 * Describe read a row back, FromDurBox writes one, and CanStack feeds the one-stack option while
 * excluding valued items and badges. LockBadgeCount shares one static set of the boxes it
 * disabled. Thousands attaches a formatter to a box, and each box gets its own reentry flag.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Update
{
    // Special shop items whose durability field carries a value: VIP chests (VIP level 1-100)
    // and the Zen bag (whole millions, packed as level * 255 + durability).
    internal static class SpecialItems
    {
        public const int ZenBagCode = 7445;
        // Cap in millions: 2000 million Zen still fits a signed 32-bit amount.
        public const int ZenBagMaxMillions = 2000;
        public const string ZenWarning =
            "WARNING Zen Bag: whole millions only, minimum 1,000,000 - any other amount is "
            + "rounded UP (1,300,000 -> 2,000,000). Type 1000000 or 1 = one million.";

        public static bool IsVipChest(int code) { return code >= 7442 && code <= 7444; }
        public static bool IsZenBag(int code) { return code == ZenBagCode; }
        public static bool IsSpecial(int code) { return IsVipChest(code) || IsZenBag(code); }

        // How many identical copies one letter slot holds (ItemOptionCaps) - jewels and
        // small pots stack to 255, weapons and armour to 1. Unknown code -> 0.
        public static int MaxStack(int code)
        {
            if (code < 0) return 0;
            var caps = ItemOptionCaps.Get(code);
            return caps == null ? 0 : caps.MaxStack;
        }
        /// <summary>
        /// False for negative codes, VIP chests, the Zen bag, badges, and any code whose cap is 0
        /// or 1.
        /// </summary>
        public static bool CanStack(int code) { return code >= 0 && !IsSpecial(code) && !IsRepBadge(code) && MaxStack(code) > 1; }

        // Reputation badges (four codes).
        public static bool IsRepBadge(int code) { return code >= 7446 && code <= 7449; }

        // Reputation each badge credits.
        public static int BadgeValue(int code)
        {
            // Cases 278 to 281 are codes 7446 to 7449, the same range IsRepBadge accepts; any
            // other code credits 0.
            switch (code - 7168)
            {
                case 278: return 10;
                case 279: return 20;
                case 280: return 50;
                case 281: return 100;
                default: return 0;
            }
        }

        // A badge is issued one at a time: its count boxes are pinned to 1 and locked, and
        // unlocked again once a different item is chosen.
        private static readonly HashSet<TextBox> _badgeLocked = new HashSet<TextBox>();
        public static void LockBadgeCount(int code, params TextBox[] boxes)
        {
            bool on = IsRepBadge(code);
            foreach (var tb in boxes)
            {
                if (tb == null) continue;
                // The set records only the boxes this method disabled, so choosing a plain item
                // re-enables those boxes and leaves boxes disabled elsewhere alone.
                if (on) { tb.Text = "1"; tb.Enabled = false; _badgeLocked.Add(tb); }
                else if (_badgeLocked.Remove(tb)) tb.Enabled = true;
            }
        }

        // null = a plain durability field that means exactly what it says.
        public static string DurLabel(int code)
        {
            if (IsZenBag(code)) return "Zen (1000000 or 1 = million)";
            if (IsVipChest(code)) return "VIP level 1-100";
            if (IsRepBadge(code)) return "1 = +" + BadgeValue(code) + " rep";
            return null;
        }

        // The value shown in the durability box for a row.
        public static int DurBoxValue(int code, int level, int dur)
        {
            // Level 1 with durability 45 shows 300000000; other items show durability as stored.
            return IsZenBag(code) ? ZenMillions(level, dur) * 1000000 : dur;
        }

        // The admin enters a Zen total (the thing that gets paid); this packs it into the two
        // fields the game reads, (level * 255) + durability, each <= 255.
        // Only whole millions, minimum one million: an amount up to the cap is taken as
        // millions, anything larger is rounded UP to the next whole million.
        public static void FromDurBox(int code, int typed, ref int level, ref int dur)
        {
            if (IsZenBag(code))
            {
                // Zero and negative input become 1. For example, 1300000 is over the cap, so
                // (1300000 + 999999) / 1000000 = 2; typing 300 is taken as 300 millions.
                long millions = Math.Max(1, (long)typed);
                long w = millions <= ZenBagMaxMillions ? millions : (millions + 999999) / 1000000;
                int n = (int)Math.Max(1, Math.Min((long)ZenBagMaxMillions, w));
                // Durability stays in 1..255, so ZenMillions reverses the packing: n = 300 gives
                // level 299 / 255 = 1, durability 299 % 255 + 1 = 45, and 1 * 255 + 45 = 300.
                level = (n - 1) / 255; dur = (n - 1) % 255 + 1;
            }
            else if (IsVipChest(code))
            {
                // Other codes leave both ref values untouched.
                level = 0; dur = Math.Max(1, Math.Min(100, typed));
            }
        }
        /// <summary>
        /// Durability of 0 or below means no amount and yields 0, and a negative level counts as 0.
        /// </summary>
        public static int ZenMillions(int level, int dur) { return dur > 0 ? Math.Max(0, level) * 255 + dur : 0; }
        public static string Describe(int code, int level, int dur)
        {
            if (IsZenBag(code)) return ((long)ZenMillions(level, dur) * 1000000).ToString("N0") + " Zen";
            if (IsVipChest(code)) return "VIP " + Math.Max(1, dur);
            return null;
        }

        // Thousands separators while typing: the box is reformatted from its digits and the
        // caret keeps its distance from the end.
        public static void Thousands(TextBox tb)
        {
            bool busy = false;
            // Setting tb.Text below raises TextChanged again, and the busy flag makes that nested
            // call return at once.
            tb.TextChanged += delegate
            {
                if (busy) return;
                var raw = tb.Text ?? "";
                var digits = Regex.Replace(raw, "[^\\d-]", "");   // digits and minus only
                long dv;
                // A lone minus, or a minus between digits, fails to parse and leaves the text as
                // typed.
                if (digits.Length == 0 || !long.TryParse(digits, out dv)) return;
                var formatted = dv.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
                if (formatted == raw) return;
                // With the caret at the end of 12345, fromEnd is 0, so after reformatting the
                // caret lands at the end of 12,345.
                int fromEnd = raw.Length - tb.SelectionStart;
                busy = true;
                tb.Text = formatted;
                tb.SelectionStart = Math.Max(0, Math.Min(formatted.Length, formatted.Length - fromEnd));
                busy = false;
            };
        }
    }
}
