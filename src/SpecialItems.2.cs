using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Update
{
    // Two special box items are edited as a whole number:
    //   7442-7444 VIP chests: the number is the VIP LEVEL (1-100) -> stored as the durability byte.
    //   7445      Zen bag:    you type ZEN in whole millions; millions = durability + item level*255.
    internal static class SpecialItems
    {
        public const int ZenBagCode = 7445;
        // Type 1000000 or 1 for one million; anything past a round million rounds UP
        // (1,000,001 -> 2,000,000).
        public const int ZenBagMaxMillions = 2000; // millions
        public const string ZenWarning =
            "WARNING Zen Bag: whole millions only, minimum 1,000,000 - any other amount is rounded UP (1,300,000 -> 2,000,000). Type 1000000 or 1 = one million.";

        public static bool IsVipChest(int code)
        {
            return code >= 7442 && code <= 7444;
        }

        public static bool IsZenBag(int code)
        {
            return code == ZenBagCode;
        }

        public static bool IsSpecial(int code)
        {
            return IsVipChest(code) || IsZenBag(code);
        }

        // Label for the Dur column: the column holds a whole number for the player, the byte
        // underneath is converted on the way in.
        public static string DurLabel(int code)
        {
            if (IsZenBag(code)) return "Zen (1000000 or 1 = million)";
            if (IsVipChest(code)) return "VIP level 1-100";
            return null;
        }

        // The number the data holds as the player's whole number: zen amount for the bag,
        // VIP level for the chest.
        public static int DurBoxValue(int code, int level, int dur)
        {
            // 2000 millions times 1,000,000 still fits in an int.
            if (IsZenBag(code)) return ZenMillions(level, dur) * 1000000;
            return dur;
        }

        // The typed whole number back to the bytes the item keeps:
        // zen bag -> millions -> level and dur, VIP chest -> VIP level.
        public static void FromDurBox(int code, int typed, ref int level, ref int dur)
        {
            if (IsZenBag(code))
            {
                // Zero or negative input becomes one million.
                long zen = Math.Max(1, typed);
                // Up to 2000 is already millions; anything larger is Zen and rounds UP
                // to whole millions (1,000,001 -> 2,000,000).
                long rounded = zen <= 2000 ? zen : (zen + 999999) / 1000000;
                // Clamped to 1..2000 millions, so the level stays within 0..7.
                int millions = (int)Math.Max(1, Math.Min(ZenBagMaxMillions, rounded));
                // Splitting millions-1 keeps dur in 1..255, never 0, so the bag never reads back
                // as empty. Example: 256 millions gives level 1, dur 1; 2000 gives level 7, dur
                // 215 (7*255+215).
                level = (millions - 1) / 255;
                dur = ((millions - 1) % 255) + 1;
                return;
            }
            if (IsVipChest(code))
            {
                level = 0;
                dur = Math.Max(1, Math.Min(100, typed));
            }
        }

        // Zen bag: millions read back as dur + level*255 (stored dur>=1). dur 0 = empty.
        public static int ZenMillions(int level, int dur)
        {
            if (dur <= 0) return 0;
            return Math.Max(0, level) * 255 + dur;
        }

        public static string Describe(int code, int level, int dur)
        {
            // The multiply is widened to long before formatting with separators.
            if (IsZenBag(code)) return (ZenMillions(level, dur) * 1000000L).ToString("N0") + " Zen";
            // A stored dur of 0 is still shown as VIP 1, the lowest level FromDurBox writes.
            if (IsVipChest(code)) return "VIP " + Math.Max(1, dur);
            return null;
        }

        // Keeps the Value box written with thousands as the player types ("12,400,000").
        public static void Thousands(TextBox tb)
        {
            bool busy = false;
            // Setting tb.Text below raises TextChanged again; the busy flag makes that nested call
            // return at once.
            tb.TextChanged += (s, e) =>
            {
                if (busy) return;
                string text = tb.Text ?? "";
                string digits = Regex.Replace(text, @"[^\d-]", "");
                long n;
                // Text that does not parse, such as a minus sign in the middle, is left as typed.
                if (digits.Length == 0 || !long.TryParse(digits, out n)) return;
                string shown = n.ToString("#,0", CultureInfo.InvariantCulture);
                if (shown == text) return;
                // The caret is kept at the same distance from the end, so added commas do not push
                // it back.
                int fromEnd = text.Length - tb.SelectionStart;
                busy = true;
                tb.Text = shown;
                // Clamped to 0..shown.Length when the text shrinks.
                tb.SelectionStart = Math.Max(0, Math.Min(shown.Length, shown.Length - fromEnd));
                busy = false;
            };
        }
    }
}
