/*
 * Holds a fixed block of human-readable text that describes donation and VIP package ideas for a
 * game server. The text is grouped into paid price tiers, extra paid variants, free packages,
 * VIP-only packages and a closing price summary. It is exposed as one compile-time constant on a
 * static class, so nothing is loaded, built or changed at run time, and no call order or shared
 * state is involved. Any consumer just reads the whole string and decides for itself how to show
 * it or split it.
 */
namespace Update
{
    /// <summary>
    /// Being static, the class cannot be instantiated and serves only as a holder for the constant.
    /// Being internal, it is visible only inside its own assembly.
    /// </summary>
    internal static class PackIdeas
    {
        /// <summary>
        /// A verbatim literal, so every backslash is kept as written and a double quote would have
        /// to be doubled. Apostrophes such as the one in "Kundun's" need no escaping. Line breaks
        /// and leading spaces are copied exactly as they sit in the source file, so the line
        /// endings follow that file's own encoding. Each entry uses a numbered "N) Package name:"
        /// line followed by indented Subtitle, Description and Price lines. The indent grows with
        /// the width of the number: entries 1 to 9 use three spaces and entries 10 and up use four,
        /// so the field labels line up under the name. Prices appear in three forms: "~N USD" for
        /// paid entries, "0 USD (...)" for free ones, and "VIP Only" with an optional tier or
        /// frequency in parentheses. Any code that splits this text must match these exact labels
        /// and layouts. Because it is a const, the value is embedded wherever it is used, so edits
        /// take effect only after those call sites are rebuilt.
        /// </summary>
        public const string Text = @"========================================================
  MU ONLINE DONATION / VIP PACKAGES - FULL CONFIG TEXT
  (Package name / Subtitle / Description / Example Price)
========================================================

--------------------------------------------------------
  PAID PACKAGES
--------------------------------------------------------

### 5 USD  (Starter Tier)
--------------------------------------------------------
1) Package name: Starter Pack
   Subtitle: The first step of your Mu journey
   Description: Basic starter kit for new characters. Includes WCoin, small jewels and starter gear.
   Price: ~5 USD

2) Package name: Beginner Boost
   Subtitle: Everything you need to begin
   Description: Perfect for fresh accounts. Get your first Jewel of Bless and start leveling faster.
   Price: ~5 USD

3) Package name: First Step Pack
   Subtitle: Your adventure in Lorencia starts here
   Description: A tiny push to get you going. Includes WCoin and a few consumables.
   Price: ~5 USD

4) Package name: Novice Box
   Subtitle: A small gift from the Mu Gods
   Description: Contains low-tier jewels and a small amount of Zen.
   Price: ~5 USD

5) Package name: Lorencia Starter
   Subtitle: Begin your journey in the old lands
   Description: Basic gear, potions and a small WCoin bonus.
   Price: ~5 USD

--------------------------------------------------------

### 10 USD  (Starter Plus Tier)
--------------------------------------------------------
1) Package name: Ultra Special Pack
   Subtitle: A solid boost for every Mu warrior
   Description: Faster start with more jewels, WCoin and your first Excellent item.
   Price: ~10 USD

2) Package name: Adventurer Pack
   Subtitle: Gear up and move forward
   Description: Balanced package for players who already left Lorencia.
   Price: ~10 USD

3) Package name: Quick Start Pack
   Subtitle: Skip the slow grind
   Description: Extra WCoin and useful items to speed up your early progression.
   Price: ~10 USD

4) Package name: Noria Supply Box
   Subtitle: Supplies from the fairy forest
   Description: Contains jewels, potions and a small Zen bonus.
   Price: ~10 USD

5) Package name: Elbeland Pack
   Subtitle: A gift from the land of elves
   Description: Starter jewels and WCoin for new adventurers.
   Price: ~10 USD

--------------------------------------------------------

### 15 USD  (Early Game Tier)
--------------------------------------------------------
1) Package name: Warrior Pack
   Subtitle: Stronger with every battle
   Description: Combat-focused package with jewels, potions and small stat bonuses.
   Price: ~15 USD

2) Package name: Explorer Pack
   Subtitle: Discover more, earn more
   Description: Great for farmers. Includes extra WCoin, Zen and utility items.
   Price: ~15 USD

3) Package name: Daily Grinder Pack
   Subtitle: Rewards for active Mu players
   Description: Designed for players who log in every day and want steady income.
   Price: ~15 USD

4) Package name: Devias Supply Pack
   Subtitle: Supplies from the snowy city
   Description: Jewels, WCoin and potions for mid-early game players.
   Price: ~15 USD

5) Package name: Dungeon Starter Pack
   Subtitle: Prepare for your first dungeon
   Description: Includes potions, jewels and a small WCoin boost.
   Price: ~15 USD

--------------------------------------------------------

### 20 USD  (VIP Trial Tier)
--------------------------------------------------------
1) Package name: Test VIP
   Subtitle: Try the VIP experience
   Description: Short-term VIP access plus jewels and WCoin. Perfect to test VIP benefits.
   Price: ~20 USD

2) Package name: VIP Trial Pack
   Subtitle: See what VIP feels like
   Description: A one-time VIP trial with bonus WCoin and jewels.
   Price: ~20 USD

3) Package name: Premium Starter
   Subtitle: Upgrade your account today
   Description: A step above the basic packs. More WCoin, more jewels, more value.
   Price: ~20 USD

4) Package name: Kundun Box Starter
   Subtitle: A taste of Kundun's treasure
   Description: Small Box of Kundun +5 and bonus WCoin.
   Price: ~20 USD

5) Package name: Atlans Pack
   Subtitle: Treasures from the sunken city
   Description: Jewels, WCoin and water-themed consumables.
   Price: ~20 USD

--------------------------------------------------------

### 25 USD  (Core Player Tier)
--------------------------------------------------------
1) Package name: Mega Support Pack
   Subtitle: For the dedicated Mu warrior
   Description: Serious support for active players. Includes WCoin, Jewel of Bless and bonus items.
   Price: ~25 USD

2) Package name: Elite Support Pack
   Subtitle: Power up your progression
   Description: Strong mid-tier package with balanced rewards for daily players.
   Price: ~25 USD

3) Package name: Core Player Pack
   Subtitle: Built for consistency
   Description: Best value for players who play every day and want steady growth.
   Price: ~25 USD

4) Package name: Tarkan Supply Box
   Subtitle: Supplies from the burning land
   Description: Jewels, WCoin and a chance for an Excellent item.
   Price: ~25 USD

5) Package name: Icarus Pack
   Subtitle: Rise above the clouds
   Description: Includes Wings materials and bonus WCoin.
   Price: ~25 USD

--------------------------------------------------------

### 30 USD  (Elite Tier)
--------------------------------------------------------
1) Package name: Elite Warrior Pack
   Subtitle: Power up your progression
   Description: For players who want stable progress. Good balance between price and value.
   Price: ~30 USD

2) Package name: Battle Ready Pack
   Subtitle: Prepare for the fight
   Description: Includes combat consumables, WCoin and upgrade materials.
   Price: ~30 USD

3) Package name: Rising Star Pack
   Subtitle: Climb the ranks faster
   Description: For players aiming for the top. Extra rewards to accelerate growth.
   Price: ~30 USD

4) Package name: Kalima Pack
   Subtitle: Enter the lost dimension
   Description: Includes Lost Map pieces and bonus jewels.
   Price: ~30 USD

5) Package name: Blood Castle Pack
   Subtitle: Rewards from the castle
   Description: Jewels, WCoin and Blood Castle entry items.
   Price: ~30 USD

--------------------------------------------------------

### 40 USD  (Champion Tier)
--------------------------------------------------------
1) Package name: Champion Pack
   Subtitle: Built for competitors
   Description: For those aiming for high rankings. More jewels and rare items.
   Price: ~40 USD

2) Package name: Veteran Pack
   Subtitle: Experience pays off
   Description: A reward package for loyal players. High-value items and bonus WCoin.
   Price: ~40 USD

3) Package name: Power Spike Pack
   Subtitle: Make a leap forward
   Description: A significant boost in jewels and gear to push your character ahead.
   Price: ~40 USD

4) Package name: Chaos Machine Pack
   Subtitle: Upgrade with confidence
   Description: Includes Jewel of Chaos, Jewel of Soul and bonus WCoin.
   Price: ~40 USD

5) Package name: Devil Square Pack
   Subtitle: Survive the square
   Description: Jewels, WCoin and Devil Square entry tickets.
   Price: ~40 USD

--------------------------------------------------------

### 50 USD  (Legendary Tier)
--------------------------------------------------------
1) Package name: Legendary Pack
   Subtitle: The path to greatness
   Description: A serious package for serious players. Big bonuses and exclusive rewards.
   Price: ~50 USD

2) Package name: Hero Pack
   Subtitle: Become the one they fear
   Description: High-tier rewards including rare jewels, WCoin and exclusive items.
   Price: ~50 USD

3) Package name: Best Value Pack
   Subtitle: Maximum rewards for your money
   Description: The most popular choice. Best ratio of price to rewards on the server.
   Price: ~50 USD

4) Package name: Ancient Item Pack
   Subtitle: Power from the old world
   Description: Includes a random Ancient item and bonus jewels.
   Price: ~50 USD

5) Package name: Golden Fenrir Pack
   Subtitle: Ride in style
   Description: Includes Fenrir materials, jewels and bonus WCoin.
   Price: ~50 USD

--------------------------------------------------------

### 100 USD  (Heroic Tier)
--------------------------------------------------------
1) Package name: Heroic Pack
   Subtitle: For those who lead the battle
   Description: Top-tier package. Maximum value for players who want to dominate.
   Price: ~100 USD

2) Package name: Warlord Pack
   Subtitle: Command the battlefield
   Description: Includes large amounts of WCoin, rare jewels and exclusive bonuses.
   Price: ~100 USD

3) Package name: Titan Pack
   Subtitle: Unstoppable power
   Description: For players who want the strongest possible start or boost.
   Price: ~100 USD

4) Package name: Excellent Full Set Pack
   Subtitle: Gear worthy of a champion
   Description: A full Excellent set + jewels and bonus WCoin.
   Price: ~100 USD

5) Package name: Wing Level 3 Pack
   Subtitle: Fly beyond limits
   Description: Includes materials for Wings Level 3 and bonus jewels.
   Price: ~100 USD

--------------------------------------------------------

### 200 USD  (Mythic Tier)
--------------------------------------------------------
1) Package name: Mythic Pack
   Subtitle: The ultimate power awaits
   Description: The highest-tier package. Massive jewels, rare items and maximum bonuses.
   Price: ~200 USD

2) Package name: Godslayer Pack
   Subtitle: Only for the strongest
   Description: An exclusive package for top spenders. Includes everything a top player needs.
   Price: ~200 USD

3) Package name: Eternal Pack
   Subtitle: Legacy of the chosen few
   Description: The most valuable package on the server. Limited and extremely powerful.
   Price: ~200 USD

4) Package name: Kundun Lord Pack
   Subtitle: Power of the dark lord
   Description: Includes high-tier Excellent items, jewels and huge WCoin bonus.
   Price: ~200 USD

5) Package name: Castle Siege Pack
   Subtitle: For future castle lords
   Description: Includes siege-ready gear, jewels and bonus WCoin.
   Price: ~200 USD

--------------------------------------------------------
  EXTRA PAID VARIANTS (MIXED PRICES)
--------------------------------------------------------

6) Package name: Seasonal Pack
   Subtitle: Limited-time Mu offer
   Description: Available only during seasonal events. Contains exclusive event rewards.
   Price: ~35 USD

7) Package name: Weekend Special
   Subtitle: Only on weekends
   Description: A short-term discounted package available Saturday and Sunday.
   Price: ~45 USD

8) Package name: Anniversary Pack
   Subtitle: Celebrating our Mu server
   Description: A special package released for server anniversaries. Rare and valuable.
   Price: ~75 USD

9) Package name: Founder Pack
   Subtitle: For the first Mu supporters
   Description: A one-time package for early supporters. Includes a unique title and items.
   Price: ~120 USD

10) Package name: Collector Pack
    Subtitle: For those who want it all
    Description: A premium bundle with a wide variety of jewels, Excellent items and WCoin.
    Price: ~150 USD

11) Package name: Overlord Pack
    Subtitle: Rule the Mu world
    Description: A very high-tier package for players who want total dominance.
    Price: ~250 USD

12) Package name: Dynasty Pack
    Subtitle: Build your Mu legacy
    Description: The most exclusive package. Limited quantity, maximum rewards.
    Price: ~300 USD

13) Package name: Guild Master Pack
    Subtitle: Lead your guild to victory
    Description: Includes guild-focused rewards, jewels and bonus WCoin.
    Price: ~80 USD

14) Package name: PK King Pack
    Subtitle: Rule the PvP scene
    Description: PvP-focused package with combat jewels, potions and WCoin.
    Price: ~60 USD

15) Package name: Support Class Pack
    Subtitle: For those who heal and protect
    Description: Elf / support-focused package with mana potions, jewels and WCoin.
    Price: ~35 USD

========================================================
  0 USD (FREE) PACKAGES
========================================================

1) Package name: Free Daily Pack
   Subtitle: A small gift every day
   Description: Claim free WCoin and basic jewels once per day. No payment required.
   Price: 0 USD (Daily)

2) Package name: Welcome Pack
   Subtitle: A gift for new Mu players
   Description: One-time free package for new accounts. Includes starter resources.
   Price: 0 USD (Once per account)

3) Package name: Loyalty Free Pack
   Subtitle: Reward for staying with us
   Description: Free daily reward for active players. Small but consistent.
   Price: 0 USD (Daily)

4) Package name: Event Free Pack
   Subtitle: Limited-time free rewards
   Description: Available only during events. Grab it before it's gone.
   Price: 0 USD (Event only)

5) Package name: Community Pack
   Subtitle: Thanks for being part of us
   Description: Free package for Discord / forum members. Small bonus for participation.
   Price: 0 USD (Discord / Forum)

6) Package name: Newbie Support Pack
   Subtitle: We help you get started
   Description: Free starter kit for brand new characters in Lorencia.
   Price: 0 USD (Once per character)

7) Package name: Login Streak Pack
   Subtitle: Log in every day to earn more
   Description: Free rewards that improve the longer your login streak is.
   Price: 0 USD (Daily streak)

8) Package name: Social Media Pack
   Subtitle: Follow us and get free rewards
   Description: Free package for players who follow the server on social media.
   Price: 0 USD (One-time)

9) Package name: Bug Hunter Pack
   Subtitle: Thanks for helping the server
   Description: Free reward for players who report valid bugs.
   Price: 0 USD (Manual)

10) Package name: Returner Pack
    Subtitle: Welcome back to Mu
    Description: Free package for players returning after a long break.
    Price: 0 USD (One-time)

11) Package name: Referral Pack
    Subtitle: Invite a friend, get rewards
    Description: Free package for players who invite new users to the server.
    Price: 0 USD (Manual)

12) Package name: Guild Recruit Pack
    Subtitle: Join a guild, get a gift
    Description: Free starter package for players who join a guild.
    Price: 0 USD (Once per character)

13) Package name: Discord Booster Pack
    Subtitle: Thanks for boosting our Discord
    Description: Free package for Discord boosters.
    Price: 0 USD (Monthly)

14) Package name: Streamer Pack
    Subtitle: For those who promote the server
    Description: Free package for streamers and content creators.
    Price: 0 USD (Manual)

15) Package name: Beta Tester Pack
    Subtitle: Thanks for testing our server
    Description: Free reward for players who participated in beta tests.
    Price: 0 USD (One-time)

========================================================
  VIP ONLY PACKAGES
========================================================

1) Package name: VIP Bronze Pack
   Subtitle: Entry-level VIP rewards
   Description: Available only to VIP members. Includes daily WCoin and small jewels.
   Price: VIP Only (Bronze tier)

2) Package name: VIP Silver Pack
   Subtitle: More rewards, more power
   Description: For Silver VIPs. Better rewards and exclusive items.
   Price: VIP Only (Silver tier)

3) Package name: VIP Gold Pack
   Subtitle: The golden standard
   Description: For Gold VIPs. High-tier rewards and exclusive access.
   Price: VIP Only (Gold tier)

4) Package name: VIP Platinum Pack
   Subtitle: Elite privileges
   Description: For Platinum VIPs. Rare jewels and maximum daily rewards.
   Price: VIP Only (Platinum tier)

5) Package name: VIP Diamond Pack
   Subtitle: Only for the chosen
   Description: The highest VIP tier. Exclusive rewards, rare jewels and huge bonuses.
   Price: VIP Only (Diamond tier)

6) Package name: VIP Daily Support
   Subtitle: Your daily VIP allowance
   Description: Claim free VIP-only resources once per day.
   Price: VIP Only (Daily)

7) Package name: VIP Exclusive Pack
   Subtitle: Not available to regular players
   Description: A special package only VIP members can purchase or claim.
   Price: VIP Only

8) Package name: VIP Lifetime Pack
   Subtitle: One-time reward for true supporters
   Description: A special one-time package for long-term VIP members.
   Price: VIP Only (One-time)

9) Package name: VIP Monthly Box
   Subtitle: A monthly gift for VIPs
   Description: Claim once per month. Contains rare jewels and bonus WCoin.
   Price: VIP Only (Monthly)

10) Package name: VIP Weekend Pack
    Subtitle: Extra rewards for the weekend
    Description: VIP-only package available only on weekends.
    Price: VIP Only (Weekend)

11) Package name: VIP Kundun Box
    Subtitle: A dark gift for VIPs
    Description: VIP-only Box of Kundun +5 and bonus WCoin.
    Price: VIP Only

12) Package name: VIP Excellent Item Pack
    Subtitle: Gear only VIPs can get
    Description: VIP-only Excellent item and bonus jewels.
    Price: VIP Only

13) Package name: VIP Wings Pack
    Subtitle: Fly higher than the rest
    Description: VIP-only Wings materials and bonus WCoin.
    Price: VIP Only

14) Package name: VIP Event Pass
    Subtitle: Access to VIP-only events
    Description: Grants access to special VIP events and rewards.
    Price: VIP Only

15) Package name: VIP Master Reset Pack
    Subtitle: For those who reset with style
    Description: VIP-only package with reset bonuses and jewels.
    Price: VIP Only

========================================================
  QUICK PRICE REFERENCE (LOW / MID / HIGH)
========================================================

Starter Tier:     5 USD  - 15 USD
VIP Trial Tier:   20 USD
Core Player Tier: 25 USD - 50 USD
High Tier:        100 USD - 200 USD
Top Tier:         250 USD - 300 USD
Free:             0 USD
VIP Only:         No direct price (requires VIP status)";
    }
}
