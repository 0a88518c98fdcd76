/*
 * Carries battle pass state between the server and the launcher in two shapes. BattlePassData is
 * the player view: the season window, point totals and a flat list of BpReward rows, each with its
 * Need points and its Claimed and CanClaim flags. BpAdminData is the editor view: every season,
 * the editable BpRewardAdmin rows, and a catalog of item types whose BpCatItem flags tell which
 * options each item may take. The types only hold data; no method here works out unlock state.
 */
using System;
using System.Collections.Generic;

namespace Update
{
    internal sealed class BpReward
    {
        public string Row = "free";   // free | premium
        public int Id;
        public string Name = "";
        public string Kind = "Item";   // item | wcoinc | wcoinp | goblin
        public string Image = "";
        public string Img = "";        // web 64px
        public string Img2 = "";       // web 128px
        public int ItemType, ItemIndex, ItemLevel, Amount;
        public int Need;                // points required to unlock
        public string ItemName = "", Lock = "";
        public int Bind;
        public bool Claimed, CanClaim;
        public List<TipRow> Tip; // per-field lines [{text, falsy}]
    }

    internal sealed class BattlePassData
    {
        /// <summary>
        /// MaxPoints defaults to 500, the same default as BpSeasonAdmin.MaxPoints; nothing here
        /// clamps Points or Earned to it.
        /// </summary>
        public int SeasonId, Points, Earned, MaxPoints = 500;
        public string SeasonName = "", StartAt = "", EndAt = "";
        public bool Premium, NoSeason, IsAdmin;
        public int PremiumPrice = -1; // WCoinC cost to unlock premium (-1 unknown)
        /// <summary>
        /// -1 marks an unknown remaining time, the same way PremiumPrice uses -1.
        /// </summary>
        public int DaysLeft = -1;
        public List<BpReward> Rewards = new List<BpReward>();
        public List<string> Characters = new List<string>();
    }

    // Battle pass admin data
    internal sealed class BpSeasonAdmin
    {
        public int Id;
        public string Name = "", Start = "", End = "";
        public int MaxPoints = 500;
        public bool Active;
    }
    internal sealed class BpCatItem
    {
        public int Idx, MaxLevel;
        public string Name = "";
        public bool CanSkill, CanLuck, CanOption, CanExc, CanSocket;
        public List<string> Tips = new List<string>();
    }
    internal sealed class BpCatType
    {
        public int Type;
        public string Label = "";
        public List<BpCatItem> Items = new List<BpCatItem>();
    }
    internal sealed class BpRewardAdmin
    {
        public int Id;
        /// <summary>
        /// Row is capitalized here but lowercase in the BpReward.Row default, so code that compares
        /// rows across both models has to match each casing.
        /// </summary>
        public string Row = "Free"; // "Free" | "Premium"
        public string Name = "";
        public string Kind = "Item";
        public int ItemType, ItemIndex, ItemLevel = 0, ItemDur = 0, Amount = 1;
        public int Skill = 0, Luck = 0, OptAdd = 0, Exc = 0;  // item options
        public int OptSet, OptHarmony, OptEx, SockBonus, Bind;
        /// <summary>
        /// Five socket slots, each starting at 255; RcSendReq.Socket uses -1 for an empty slot, so
        /// the empty marker differs between the two models.
        /// </summary>
        public int[] Sock = new int[5] { 255, 255, 255, 255, 255 }; // 255 = none
        public int Need = 0;
        public string Img = "", Img2 = "";
        public bool Enabled = true;
    }
    internal sealed class BpAdminData
    {
        public int CurSeason;
        public List<BpSeasonAdmin> Seasons = new List<BpSeasonAdmin>();
        public List<BpRewardAdmin> Rewards = new List<BpRewardAdmin>();
        public List<BpCatType> Catalog = new List<BpCatType>();
    }
}
