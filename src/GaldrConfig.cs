/*
 * Binds every setting of the mod to one BepInEx ConfigFile and exposes each setting as a static
 * field that the rest of the mod reads. Many values are wrapped in SyncedFloat or SyncedString,
 * and descriptions are looked up through Lang using keys under "cfg.". Init must run once before
 * any field is read: it stores the file, binds ConfigVersion first, then binds each section. After
 * selected bindings it calls Rebalance, which moves a setting still sitting on an old default to
 * the current default, and it raises ConfigVersion to Schema last. KillReward, StopWordSet and Fmt
 * read or format values after Init.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// Every field stays null, and KillByBiome stays empty, until Init has bound it.
    /// </summary>
    public static class GaldrConfig
    {
        // ---- 1. Controls ----
        public static ConfigEntry<KeyCode> CastKey, TreeKey;
        public static ConfigEntry<string> ModelPath, VoiceLanguage,
            ExtraStopWords, MicDevice;

        public static ConfigEntry<float> MatchThreshold, InstantThreshold, NoiseGate, BindConsistency, BindConflict;
        public static ConfigEntry<bool> ShowHeard, HideWords, SpellBar;
        /// <summary>
        /// LoadoutSlots is bound through F, so it is a float setting held in a SyncedFloat.
        /// </summary>
        public static SyncedFloat LoadoutSlots;
        public static ConfigEntry<string> HandAnim;
        public static ConfigEntry<bool> GamepadMagic, GamepadCursor, QuickCast, Loudness,
            ReadyChime, ListenSound, CrosshairWord, HandGlow, LearnWords, SuggestWords, WeaponRunes;
        public static ConfigEntry<string> ListenMode;
        public static ConfigEntry<KeyCode> ConfirmKey;

        // ---- 3. Knowledge ----
        public static readonly Dictionary<int, SyncedFloat> KillByBiome = new Dictionary<int, SyncedFloat>();
        /// <summary>
        /// Section comments on the fields group them by topic; the file section each setting is
        /// saved in is set by its Bind call in Init.
        /// </summary>
        public static SyncedFloat ShoutBonus;
        public static SyncedFloat RestedRegen, AltarRegen, CastPause, CastRegen, FoodStack;
        public static SyncedFloat ComboKnowledge;
        public static SyncedFloat RuneMana, RuneSeconds, RuneHits, RuneShare, RuneMinDamage, RuneManaReturn;
        public static SyncedFloat RuneFoes;
        public static ConfigEntry<bool> RequireStaff;
        public static ConfigEntry<float> UiScale, HudX, HudY;
        public static ConfigEntry<bool> DebugCheat, TestCast;
        public static ConfigEntry<bool> BookEnabled;
        public static ConfigEntry<float> BookCheckSeconds, BookLeaseHours, BookExtra;
        public static SyncedFloat NotesChance, TrickChance;
        public static SyncedFloat TrophyFirstMult, TrophyRepeatMult;
        public static ConfigEntry<KeyCode> TestCastKey;
        public static SyncedFloat Star1Mult, Star2Mult;
        public static SyncedFloat HealPerKnowledge, RuneStoneReward, SummonShare;
        /// <summary>
        /// There are eight boss slots: seven bosses with defeat keys, plus one extra slot at index
        /// 7; Init fills all eight.
        /// </summary>
        public static SyncedFloat[] BossFirst = new SyncedFloat[8];
        public static SyncedFloat[] BossRepeat = new SyncedFloat[8];

        /// Display name of boss slot i: known slots read the name by their defeat key,
        /// any other slot falls back to Bosses.Title.
        public static string BossTitle(int i)
        {
            // BossKeys has seven entries, so slot 7 and any negative index go to Bosses.Title.
            return i >= 0 && i < BossKeys.Length ? Progression.BossName(BossKeys[i]) : Bosses.Title(i);
        }
        public static SyncedFloat CastPerTier;

        // ---- 4. Prices ----
        public static SyncedFloat ForeignMult, Threshold;
        /// <summary>
        /// Indexed by tier 1 to 6. Init never binds index 0, so it stays null.
        /// </summary>
        public static SyncedFloat[] RankBase = new SyncedFloat[7];
        public static SyncedFloat[] OpenPrice = new SyncedFloat[7];
        /// <summary>
        /// Init binds only tiers 3 to 6; indexes 0 to 2 stay null.
        /// </summary>
        public static SyncedString[] BossGate = new SyncedString[7];
        public static SyncedFloat CoreRankBase;
        public static readonly string[] BossTokens =
            { "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass", "$enemy_dragon",
              "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader" };

        // Defeat keys, parallel to BossTokens; BossTitle looks up each boss's name by them.
        public static readonly string[] BossKeys =
            { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
              "defeated_goblinking", "defeated_queen", "defeated_fader" };
        public static SyncedString RespecItem;
        public static SyncedFloat RespecAmount;

        // ---- 5. Effects ----
        public static SyncedFloat PowerPerRank, ManaPerRank, CooldownPerRank, MinCooldown;
        public static SyncedFloat ManaBase, ManaRegen;
        public static SyncedFloat CoreManaPerRank, CoreRegenPerRank, CoreMightPerRank;
        public static SyncedFloat MagicArmor, PvpControl, UseEitr, Resonance, BossPercentMult;
        public static SyncedFloat AllowPvp, UseWeakness, SkillBonus, SkillStart;
        public static SyncedFloat ProjectileSpeed, Misfires;
        public static SyncedFloat RemoveVanillaMagic;

        // ---- Biomes ----
        // Biomes are flags (1, 2, 4, ...).
        public const int Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8;
        /// <summary>
        /// Each biome value is a distinct bit. KillByBiome uses these values as keys.
        /// </summary>
        public const int Plains = 16, AshLands = 32, DeepNorth = 64;
        /// <summary>
        /// KillReward only finds a biome under one of these single values; a combined flag value
        /// falls back to Meadows.
        /// </summary>
        public const int Ocean = 256, Mistlands = 512;

        // ---- File handling ----
        private static ConfigFile _cfg;
        /// <summary>
        /// Schema is the value ConfigVersion is raised to at the end of Init. The newest entry in
        /// OldDefaults uses schema 6, so Schema must stay at or above the highest schema listed
        /// there.
        /// </summary>
        public const int Schema = 6;
        public static ConfigEntry<int> ConfigVersion;
        public static ConfigEntry<bool> SendStats;
        public static ConfigEntry<string> StatsUrl;

        /// <summary>
        /// F binds a float under section and key and wraps the entry. It reads _cfg, so it works
        /// only after Init has stored the file.
        /// </summary>
        private static SyncedFloat F(string section, string key, float def, string desc)
            => new SyncedFloat(_cfg.Bind(section, key, def, desc));

        /// <summary>
        /// D prefixes the key with "cfg." and formats it through Lang.F; D("kill",
        /// D("biome.Meadows")) passes one translated text into another.
        /// </summary>
        private static string D(string key, params object[] args) => Lang.F("cfg." + key, args);

        // Earlier schemas' defaults of changed values; a setting on one of these is rebalanced, a setting
        // the player moved themselves is left alone.
        private static readonly Dictionary<string, KeyValuePair<int, float[]>> OldDefaults =
            new Dictionary<string, KeyValuePair<int, float[]>>
            {
                { "3_1/Power", Old(1, 15f) }, { "3_1/Cooldown", Old(1, 4f) },
                { "3_2/Power", Old(1, 12f) }, { "3_2/ManaCost", Old(1, 25f) }, { "3_2/Cooldown", Old(1, 10f) },
                { "3_5/Power", Old(1, 4f) },
                { "0_5/Power", Old(2, 150f) }, { "0_1/Power", Old(2, 6f) }, { "ManaRegen", Old(2, .6f) },
                { "0_1/ManaCost", Old(3, 8f) }, { "1_1/ManaCost", Old(3, 7f) }, { "2_1/ManaCost", Old(3, 8f) },
                { "3_1/ManaCost", Old(3, 10f) }, { "4_1/ManaCost", Old(3, 10f) },
                { "0_1/Cooldown", Old(3, 1.5f) }, { "1_1/Cooldown", Old(3, 1.2f) }, { "2_1/Cooldown", Old(3, 1.5f) },
                { "ManaPerRank", Old(3, .04f) }, { "CooldownPerRank", Old(3, .04f) }, { "RankBaseT1", Old(3, 5f) },
                { "SkillBonus", Old(4, .25f) },
                { "1_4/Power", Old(4, 50f) }, { "1_5/Power", Old(4, 60f) },
                { "PowerPerRank", Old(5, .06f) }, { "WorldResonance", Old(5, .25f) },
                { "1_1/Power", Old(5, 10f) }, { "2_1/Power", Old(5, 11f) }, { "0_2/Power", Old(5, 14f) },
                { "2_2/Power", Old(5, 15f) }, { "2_5/Power", Old(5, 20f) }, { "h_1/Power", Old(5, 45f) },
                { "h_2/Power", Old(5, 15f) }, { "0_1/Power#2", Old(5, 8f) }, { "3_5/Power#2", Old(5, 2.5f) },
                { "ManaBase", Old(6, 40f) },
            };

        /// <summary>
        /// Pairs a schema number with the default values that applied before it. A saved
        /// ConfigVersion below that number may still hold one of these values unchanged.
        /// </summary>
        private static KeyValuePair<int, float[]> Old(int schema, params float[] values)
            => new KeyValuePair<int, float[]>(schema, values);

        /// Replaces an old default the player did not change when a newer version ships better settings.
        /// Runs right after each setting is bound, before ConfigVersion is raised.
        private static void Rebalance(SyncedFloat f, string key, float now)
        {
            // Without ConfigVersion there is no saved schema to compare against, so nothing is
            // changed.
            if (f == null || ConfigVersion == null) return;
            // Looks up key, then key#2, key#3 and so on up to key#9. Several schemas can then
            // record old values for one setting; for example, "0_1/Power" has one entry under
            // schema 2 and one under "0_1/Power#2" under schema 5.
            for (int n = 1; n < 10; n++)
            {
                KeyValuePair<int, float[]> change;
                if (!OldDefaults.TryGetValue(n == 1 ? key : key + "#" + n, out change))
                {
                    // A missing plain key still lets key#2 be checked. Any later gap ends the
                    // search, so a chain must not skip a number.
                    if (n > 1) break;
                    continue;
                }
                // A file saved at or after that schema already ran this check. For example, a file
                // at version 3 skips "3_1/Power" (schema 1) but still checks "0_1/Power#2" (schema
                // 5).
                if (ConfigVersion.Value >= change.Key) continue;       // changed later on purpose
                foreach (var old in change.Value)
                    if (Mathf.Abs(f.Entry.Value - old) < 0.0001f && Mathf.Abs(old - now) > 0.0001f)
                    {
                        // Example: ManaBase is saved at 40 with ConfigVersion 5; 5 is below 6 and
                        // 40 matches, so it becomes 60. A saved 45 counts as the player's choice
                        // and is kept.
                        f.Entry.Value = now;
                        Plugin.Log.LogInfo("Rebalanced " + key + ": " + old + " -> " + now);
                        // Only the first matching old value is applied.
                        return;
                    }
            }
        }

        /// <summary>Defeat reward for a biome; unknown biome falls back to the Meadows value.</summary>
        public static float KillReward(int biome)
        {
            SyncedFloat v;
            // Any biome not bound in Init, including 0 or a combined value, gets the Meadows
            // reward. The Meadows lookup throws if Init has not run yet.
            return KillByBiome.TryGetValue(biome, out v) ? v.Value : KillByBiome[Meadows].Value;
        }

        public static void Init(ConfigFile cfg)
        {
            // Must come first, because F reads _cfg.
            _cfg = cfg;
            // Bound before any Rebalance call, so each call sees the version the file was last
            // saved with. A new file reads 0. Its values are then the current defaults, which
            // differ from the listed old values, so Rebalance leaves them as they are.
            ConfigVersion = cfg.Bind("9. Debug", "ConfigVersion", 0, D("ConfigVersion"));
            SendStats = cfg.Bind("9. Debug", "SendStats", true, D("SendStats"));
            StatsUrl = cfg.Bind("9. Debug", "StatsUrl", "", D("StatsUrl"));

            // ---- 1. Controls ----
            CastKey = cfg.Bind("1. Controls", "CastKey", KeyCode.Mouse3, D("CastKey"));
            TreeKey = cfg.Bind("1. Controls", "GaldrWindowKey", KeyCode.K, D("GaldrWindowKey"));
            RequireStaff = cfg.Bind("1. Controls", "RequireStaff", false, D("RequireStaff"));
            UiScale = cfg.Bind("1. Controls", "UiScale", 1f, D("UiScale"));
            HudX = cfg.Bind("1. Controls", "HudX", 30f, D("HudX"));
            HudY = cfg.Bind("1. Controls", "HudY", 175f, D("HudY"));
            SpellBar = cfg.Bind("1. Controls", "WordBar", true, D("WordBar"));
            LoadoutSlots = F("1. Controls", "LoadoutSlots", 4f, D("LoadoutSlots"));
            HandAnim = cfg.Bind("1. Controls", "CastAnimationWithoutStaff", "throw_bomb", D("CastAnimationWithoutStaff"));
            QuickCast = cfg.Bind("1. Controls", "QuickCast", true, D("QuickCast"));
            ReadyChime = cfg.Bind("1. Controls", "ReadyChime", true, D("ReadyChime"));
            ListenSound = cfg.Bind("1. Controls", "ListenSound", true, D("ListenSound"));
            CrosshairWord = cfg.Bind("1. Controls", "WordAtCrosshair", true, D("WordAtCrosshair"));
            HandGlow = cfg.Bind("1. Controls", "ListeningGlow", true, D("ListeningGlow"));
            ListenMode = cfg.Bind("1. Controls", "ListenMode", "Hold", D("ListenMode"));
            ConfirmKey = cfg.Bind("1. Controls", "ConfirmWordKey", KeyCode.Y, D("ConfirmWordKey"));
            GamepadMagic = cfg.Bind("1. Controls", "GamepadMagic", true, D("GamepadMagic"));
            GamepadCursor = cfg.Bind("1. Controls", "GamepadCursor", true, D("GamepadCursor"));
            // A cast key on a gamepad button moves to the gamepad scheme (block + Y);
            // the key itself goes back to Mouse3.
            if (CastKey.Value >= KeyCode.JoystickButton0 && CastKey.Value <= KeyCode.Joystick8Button19)
            {
                // After the reset the key is Mouse3, so this branch does not run on later
                // launches.
                Plugin.Log.LogInfo("CastKey " + CastKey.Value + " moved to the gamepad scheme (block + Y); CastKey reset to Mouse3");
                CastKey.Value = KeyCode.Mouse3;
                // GamepadMagic is bound a few lines above, so it exists when this line sets it.
                GamepadMagic.Value = true;
            }

            // ---- 2. Voice ----
            ModelPath = cfg.Bind("2. Voice", "ModelPath", "", D("ModelPath"));
            VoiceLanguage = cfg.Bind("2. Voice", "VoiceLanguage", "auto", D("VoiceLanguage"));
            MicDevice = cfg.Bind("2. Voice", "Microphone", "", D("Microphone"));
            MatchThreshold = cfg.Bind("2. Voice", "MatchThreshold", 0.72f, D("MatchThreshold"));
            InstantThreshold = cfg.Bind("2. Voice", "InstantThreshold", 0.9f, D("InstantThreshold"));
            NoiseGate = cfg.Bind("2. Voice", "NoiseGate", 0f, D("NoiseGate"));
            Loudness = cfg.Bind("2. Voice", "WhisperAndShout", true, D("WhisperAndShout"));
            LearnWords = cfg.Bind("2. Voice", "LearnWords", true, D("LearnWords"));
            SuggestWords = cfg.Bind("2. Voice", "SuggestWords", true, D("SuggestWords"));
            BindConsistency = cfg.Bind("2. Voice", "BindConsistency", 0.6f, D("BindConsistency"));
            BindConflict = cfg.Bind("2. Voice", "BindConflict", 0.75f, D("BindConflict"));
            ExtraStopWords = cfg.Bind("2. Voice", "ExtraStopWords", "", D("ExtraStopWords"));
            ShowHeard = cfg.Bind("2. Voice", "ShowHeard", true, D("ShowHeard"));
            HideWords = cfg.Bind("2. Voice", "HideWords", false, D("HideWords"));

            // ---- 5. Effects ----
            Misfires = new SyncedFloat(cfg.Bind("5. Effects", "Misfires", 1f, D("Misfires")));

            // Debug settings are kept as plain ConfigEntry values, not wrapped like the gameplay
            // floats.
            DebugCheat = cfg.Bind("9. Debug", "KnowledgeButton", false, D("KnowledgeButton"));
            TestCast = cfg.Bind("9. Debug", "CastWithoutVoice", false, D("CastWithoutVoice"));
            TestCastKey = cfg.Bind("9. Debug", "TestCastKey", KeyCode.Mouse4, D("TestCastKey"));

            // ---- 7. Galdrabok ----
            BookEnabled = cfg.Bind("7. Galdrabok", "Enabled", true, D("Enabled"));
            // The Galdrabok timing and count settings are plain ConfigEntry floats. The chance and
            // trophy values below are wrapped in SyncedFloat directly, which matches what F
            // builds.
            BookCheckSeconds = cfg.Bind("7. Galdrabok", "CheckSeconds", 180f, D("CheckSeconds"));
            BookLeaseHours = cfg.Bind("7. Galdrabok", "LostAfterHours", 168f, D("LostAfterHours"));
            BookExtra = cfg.Bind("7. Galdrabok", "ExtraBooks", 0f, D("ExtraBooks"));
            NotesChance = new SyncedFloat(cfg.Bind("7. Galdrabok", "NotesChance", .12f, D("NotesChance")));
            TrickChance = new SyncedFloat(cfg.Bind("7. Galdrabok", "TechniqueChance", .05f, D("TechniqueChance")));
            TrophyFirstMult = new SyncedFloat(cfg.Bind("7. Galdrabok", "FirstTrophy", 10f, D("FirstTrophy")));
            TrophyRepeatMult = new SyncedFloat(cfg.Bind("7. Galdrabok", "RepeatTrophy", 1f, D("RepeatTrophy")));

            // ---- 8. Foes ----
            RuneFoes = F("8. Foes", "RuneFoes", 1f, D("RuneFoes"));

            // ---- 3. Knowledge ----
            KillByBiome[Meadows] = F("3. Knowledge", "KillMeadows", 2f, D("kill", D("biome.Meadows")));
            // Each biome reward is stored under its flag constant, which is the key KillReward
            // looks up.
            KillByBiome[BlackForest] = F("3. Knowledge", "KillBlackForest", 4f, D("kill", D("biome.BlackForest")));
            KillByBiome[Swamp] = F("3. Knowledge", "KillSwamp", 7f, D("kill", D("biome.Swamp")));
            KillByBiome[Mountain] = F("3. Knowledge", "KillMountain", 10f, D("kill", D("biome.Mountain")));
            KillByBiome[Plains] = F("3. Knowledge", "KillPlains", 14f, D("kill", D("biome.Plains")));
            KillByBiome[Mistlands] = F("3. Knowledge", "KillMistlands", 18f, D("kill", D("biome.Mistlands")));
            KillByBiome[AshLands] = F("3. Knowledge", "KillAshlands", 24f, D("kill", D("biome.Ashlands")));
            // Deep North and Ashlands share the top default of 24.
            KillByBiome[DeepNorth] = F("3. Knowledge", "KillDeepNorth", 24f, D("kill", D("biome.DeepNorth")));
            KillByBiome[Ocean] = F("3. Knowledge", "KillOcean", 10f, D("kill", D("biome.Ocean")));
            Star1Mult = F("3. Knowledge", "Star1Mult", 2f, D("Star1Mult"));
            Star2Mult = F("3. Knowledge", "Star2Mult", 3f, D("Star2Mult"));
            HealPerKnowledge = F("3. Knowledge", "HealPerKnowledge", 0f, D("HealPerKnowledge"));
            RuneStoneReward = F("3. Knowledge", "RuneStone", 10f, D("RuneStone"));
            SummonShare = F("3. Knowledge", "SummonShare", 0.5f, D("SummonShare"));
            CastPerTier = F("3. Knowledge", "PerCast", 1f, D("PerCast"));
            // Both arrays are indexed by boss slot. Slot 0 defaults to Boss1First 80 and
            // Boss1Repeat 20; slot 7 defaults to Boss8First 1200 and Boss8Repeat 300.
            float[] firstD = { 80, 150, 250, 400, 600, 800, 1000, 1200 }, repeatD = { 20, 40, 60, 100, 150, 200, 250, 300 };
            for (int i = 0; i < 8; i++)
            {
                // The name only fills the setting description. Slots 0 to 6 go through BossTitle,
                // so Progression.BossName is called during Init.
                string name = i < 7 ? BossTitle(i) : Lang.T("boss.extra");
                BossFirst[i] = F("3. Knowledge", "Boss" + (i + 1) + "First", firstD[i], Lang.F("cfg.boss_first", name));
                BossRepeat[i] = F("3. Knowledge", "Boss" + (i + 1) + "Repeat", repeatD[i], Lang.F("cfg.boss_repeat", name));
            }

            // ---- 4. Prices ----
            float[] baseD = { 0, 8, 8, 12, 18, 25, 35 }, priceD = { 0, 60, 60, 120, 200, 350, 700 };
            // Starts at 1 so the tier number matches the array index; index 0 of both default
            // arrays is never used.
            for (int t = 1; t <= 6; t++)
            {
                // Tier 6 is saved as "Hybrid": for example RankBaseHybrid defaults to 35 and
                // UnlockHybrid to 700.
                string nm = t == 6 ? "Hybrid" : "T" + t;
                RankBase[t] = F("4. Prices", "RankBase" + nm, baseD[t], Lang.F("cfg.rank_base", nm));
                // Rebalance runs right after each bind. RankBaseT1 saved at 5 under a version
                // below 3 becomes 8.
                Rebalance(RankBase[t], "RankBase" + nm, baseD[t]);
                // Tier 1 has its own description text; the other tiers share one pattern.
                OpenPrice[t] = F("4. Prices", "Unlock" + nm, priceD[t], t == 1 ? D("unlock_t1") : Lang.F("cfg.unlock", nm));
            }
            // Indexed by tier like RankBase. The default gates reuse the defeat-key strings in
            // BossKeys, so tier 3 waits on the second boss by default.
            string[] gate = { "", "", "", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking" };
            // Tiers 1 and 2 get no gate setting.
            for (int t = 3; t <= 6; t++)
            {
                string nm = t == 6 ? "Hybrid" : "T" + t;
                BossGate[t] = new SyncedString(cfg.Bind("4. Prices", "BossFor" + nm, gate[t], Lang.F("cfg.boss_gate", nm)));
            }
            // ForeignMult, Threshold and the respec values are bound without Rebalance, so old
            // files keep whatever they hold.
            ForeignMult = F("4. Prices", "ForeignMult", 2f, D("ForeignMult"));
            Threshold = F("4. Prices", "Threshold", 9f, D("Threshold"));
            CoreRankBase = F("4. Prices", "CoreRankBase", 10f, D("CoreRankBase"));
            RespecItem = new SyncedString(cfg.Bind("4. Prices", "RespecItem", "$item_greydwarfeye", D("RespecItem")));
            RespecAmount = F("4. Prices", "RespecAmount", 10f, D("RespecAmount"));

            // ---- 5. Effects ----
            PowerPerRank = F("5. Effects", "PowerPerRank", 0.05f, D("PowerPerRank"));
            // Each Rebalance call passes the same value used as the default just above it. The two
            // must stay equal, or a moved setting would be set to a different number than a new
            // file gets.
            Rebalance(PowerPerRank, "PowerPerRank", 0.05f);
            ManaPerRank = F("5. Effects", "ManaPerRank", 0.03f, D("ManaPerRank"));
            Rebalance(ManaPerRank, "ManaPerRank", 0.03f);
            CooldownPerRank = F("5. Effects", "CooldownPerRank", .025f, D("CooldownPerRank"));
            Rebalance(CooldownPerRank, "CooldownPerRank", 0.025f);
            MinCooldown = F("5. Effects", "MinCooldown", 1f, D("MinCooldown"));
            ManaBase = F("5. Effects", "ManaBase", 60f, D("ManaBase"));
            Rebalance(ManaBase, "ManaBase", 60f);
            ManaRegen = F("5. Effects", "ManaRegen", 1f, D("ManaRegen"));
            Rebalance(ManaRegen, "ManaRegen", 1f);
            CoreManaPerRank = F("5. Effects", "CoreManaPerRank", 8f, D("CoreManaPerRank"));
            CoreRegenPerRank = F("5. Effects", "CoreRegenPerRank", 0.1f, D("CoreRegenPerRank"));
            CoreMightPerRank = F("5. Effects", "CoreMightPerRank", 0.02f, D("CoreMightPerRank"));
            RemoveVanillaMagic = F("5. Effects", "RemoveVanillaMagic", 1f, D("RemoveVanillaMagic"));
            UseEitr = F("5. Effects", "EitrToMana", 1f, D("EitrToMana"));
            // Resonance is saved under "WorldResonance", so its OldDefaults entry uses that key
            // rather than the field name.
            Resonance = F("5. Effects", "WorldResonance", 0.22f, D("WorldResonance"));
            Rebalance(Resonance, "WorldResonance", 0.22f);
            BossPercentMult = F("5. Effects", "BossPercentMult", 0.2f, D("BossPercentMult"));
            AllowPvp = F("5. Effects", "PvP", 1f, D("PvP"));
            MagicArmor = F("5. Effects", "MagicArmor", 0.5f, D("MagicArmor"));
            PvpControl = F("5. Effects", "PvpControl", 0.5f, D("PvpControl"));
            ShoutBonus = F("5. Effects", "ShoutBonus", 0.1f, D("ShoutBonus"));
            WeaponRunes = cfg.Bind("5. Effects", "WeaponRunes", true, D("WeaponRunes"));
            RuneMana = F("5. Effects", "RuneMana", 20f, D("RuneMana"));
            RuneSeconds = F("5. Effects", "RuneSeconds", 60f, D("RuneSeconds"));
            RuneHits = F("5. Effects", "RuneHits", 20f, D("RuneHits"));
            RuneShare = F("5. Effects", "RuneShare", 0.15f, D("RuneShare"));
            RuneMinDamage = F("5. Effects", "RuneMinDamage", 3f, D("RuneMinDamage"));
            RuneManaReturn = F("5. Effects", "RuneManaReturn", 2f, D("RuneManaReturn"));
            // Bound among the effects but saved in the "3. Knowledge" section; the section
            // argument decides where it appears in the file.
            ComboKnowledge = F("3. Knowledge", "AllyComboKnowledge", 3f, D("AllyComboKnowledge"));
            RestedRegen = F("5. Effects", "RestedManaRegen", .5f, D("RestedManaRegen"));
            AltarRegen = F("5. Effects", "AltarManaRegen", 1f, D("AltarManaRegen"));

            CastPause = F("5. Effects", "ManaCastPause", 1.5f, D("ManaCastPause"));
            CastRegen = F("5. Effects", "ManaCastRegen", .25f, D("ManaCastRegen"));
            FoodStack = F("5. Effects", "ManaFoodStack", .5f, D("ManaFoodStack"));
            ProjectileSpeed = F("5. Effects", "ProjectileSpeed", 15f, D("ProjectileSpeed"));
            UseWeakness = F("5. Effects", "MobWeakness", 1f, D("MobWeakness"));
            SkillStart = F("5. Effects", "SkillStart", 0.5f, D("SkillStart"));
            SkillBonus = F("5. Effects", "SkillBonus", 0.5f, D("SkillBonus"));
            Rebalance(SkillBonus, "SkillBonus", 0.5f);

            // ---- 6. Spells ----
            foreach (SpellDef def in SpellDefs.All)
            {
                // Each spell gets its own section, such as "6. Spell 3_1". Defaults come from the
                // SpellDef.
                string section = "6. Spell " + def.Id;
                def.CfgPower = F(section, "Power", def.Power, Lang.F("cfg.spell_power", def.PowerLabel));
                def.CfgMana = F(section, "ManaCost", def.Mana, Lang.F("cfg.spell_mana"));
                def.CfgCooldown = F(section, "Cooldown", def.Cooldown, Lang.F("cfg.spell_cooldown"));
                // The keys built here, such as "3_1/Power", are the ones listed in OldDefaults.
                // Rebalance runs after all three binds of the spell.
                Rebalance(def.CfgPower, def.Id + "/Power", def.Power);
                Rebalance(def.CfgMana, def.Id + "/ManaCost", def.Mana);
                Rebalance(def.CfgCooldown, def.Id + "/Cooldown", def.Cooldown);
            }
            // Must come after every Rebalance call, which compare against the version read from
            // the file. The version is only raised, so a file saved with a higher number keeps it.
            if (ConfigVersion.Value < Schema) ConfigVersion.Value = Schema;
        }

        // ---- Helpers ----
        public static HashSet<string> StopWordSet()
        {
            // Each stop word is normalized the same way WordMatcher normalizes words. Words that
            // normalize to empty are dropped, and the set discards duplicates.
            var set = new HashSet<string>();
            foreach (string w in VoiceLang.StopWords())
            {
                string n = WordMatcher.Normalize(w);
                if (n.Length > 0) set.Add(n);
            }
            return set;
        }

        public static string Fmt(float v)
        {
            // Whole numbers print with no decimals and other values with at most one, always with
            // a '.' separator: 2 gives "2", 1.5 gives "1.5" and 0.72 gives "0.7".
            return v.ToString(v % 1f == 0 ? "0" : "0.#", CultureInfo.InvariantCulture);
        }
    }
}
