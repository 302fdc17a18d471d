/*
 * Defines the mod's magic items as data and turns each one into a game item by cloning a base
 * prefab found by name. The clone gets its own copy of the shared item data, which is then edited,
 * and the clone is registered with ObjectDB and ZNetScene along with a recipe parsed from its
 * ingredient strings. RegisterObjectDB and RegisterScene both call FindTrinket and then Build.
 * Build skips defs that already have a prefab, so either call may come first, and items whose base
 * was not found are tried again on the next call. Afterwards every runtime path identifies items
 * through Of: Sum for eaten foods, TryDrink for potions, TryRead for meads, notes and manuals,
 * CharmLevel for the charm, and OnChestFilled for loot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace Galdr
{
    /// <summary>
    /// Magic items, built by cloning an existing base item (first found of a
    /// "|"-separated preference list, spanning Valheim versions): mana foods,
    /// mana potions, knowledge meads and notes, the charm, element foci, trick manuals and the book.
    /// </summary>
    public static class ManaFoods
    {
        /// <summary>
        /// Kind decides how Build edits the clone, which line Describe adds, and which path uses
        /// it: Food through Sum, Potion through TryDrink, Scroll, Notes and Trick through TryRead,
        /// Charm through CharmLevel, and Focus through the equip effect from Foci.
        /// </summary>
        public enum Kind { Food, Charm, Scroll, Book, Notes, Potion, Focus, Trick }

        /// <summary>
        /// One record per item. Everything except Name, Desc and Prefab is fixed data. Localize
        /// fills Name and Desc, and Build sets Prefab once the clone exists; a null Prefab means
        /// the item is not built yet.
        /// </summary>
        public class Def
        {
            public string Id, Name, Source, Station, Icon, Desc;
            public string[] IconSrc;                   // icon donors (items stay separate)
            /// <summary>
            /// Tint, TintAmt, Glow and GlowStr are passed together to GameArt.Recolor. The defaults
            /// (white tint, clear glow, zero amounts) apply to defs that never set them, such as
            /// the book.
            /// </summary>
            public Color Tint = Color.white, Glow = Color.clear;
            public float TintAmt, GlowStr;
            /// <summary>
            /// StationLevel becomes the recipe's minimum station level. Level matters only for
            /// foci, where 2 or more gives the gold-recoloured element icon. MaxQuality is copied
            /// into the shared data only for the charm.
            /// </summary>
            public int MaxQuality = 1, StationLevel = 1, Level = 1;
            public Kind Kind;
            /// <summary>
            /// Mana and Regen feed Sum for foods, and Mana is the instant restore for potions.
            /// Health, Stamina, HpRegen and Duration become the food fields of the clone. Knowledge
            /// is what TryRead grants for meads and notes.
            /// </summary>
            public float Mana, Regen, Health, Stamina, HpRegen, Duration, Knowledge;
            public string[] Res;       // "Item|AltItem:amount:perLevel"
            public Element El;
            public string Trick;       // trick id: meteor/chain/drain/shards/heal/blast/freeze
            public GameObject Prefab;  // created item clone
        }

        // ── tints ──
        static readonly Color ManaTint = new Color(0.45f, 0.62f, 1f);
        /// <summary>
        /// The alpha of 0.8 is passed to Recolor as part of the glow colour, unlike the opaque
        /// ManaTint.
        /// </summary>
        static readonly Color ManaGlow = new Color(0.4f, 0.6f, 1f, 0.8f);

        /// <summary>
        /// The list order matters: Get and Of return the first def whose Id matches, OnChestFilled
        /// picks manuals from this order, and RegisterObjectDB adds prefabs and recipes in it. In a
        /// Source with several names split by "|", the names are tried left to right until one
        /// resolves. Notes, manuals and the book have no Res, so MakeRecipe gives them no recipe.
        /// </summary>
        public static readonly List<Def> All = new List<Def>
        {
            // ── food line (Meadows→Plains) ──
            new Def { Id = "GaldrFood_Meadows", Source = "QueensJam", Station = "piece_workbench", Icon = "food_meadows",
                Mana = 20, Regen = 0.15f, Health = 12, Stamina = 10, HpRegen = 1, Duration = 900,
                Tint = ManaTint, TintAmt = 0.3f, Glow = ManaGlow, GlowStr = 1.3f,
                Res = new[] { "Dandelion:4", "Raspberry:3" } },
            new Def { Id = "GaldrFood_BlackForest", Source = "CarrotSoup", Station = "piece_cauldron", Icon = "food_blackforest",
                Mana = 35, Regen = 0.25f, Health = 16, Stamina = 14, HpRegen = 1, Duration = 1200,
                Tint = ManaTint, TintAmt = 0.4f, Glow = ManaGlow, GlowStr = 1.3f,
                Res = new[] { "Mushroom:2", "Blueberries:3", "Thistle:1" } },
            new Def { Id = "GaldrFood_Swamp", Source = "BlackSoup", Station = "piece_cauldron", Icon = "food_swamp",
                Mana = 50, Regen = 0.35f, Health = 21, Stamina = 18, HpRegen = 2, Duration = 1500,
                Tint = new Color(0.7f, 0.45f, 1f), TintAmt = 0.3f, Glow = ManaGlow, GlowStr = 1.3f,
                Res = new[] { "Bloodbag:1", "Turnip:2", "Thistle:2" } },
            new Def { Id = "GaldrFood_Mountain", Source = "OnionSoup", Station = "piece_cauldron", Icon = "food_mountain",
                Mana = 70, Regen = 0.45f, Health = 26, Stamina = 22, HpRegen = 2, Duration = 1500,
                Tint = new Color(0.55f, 0.85f, 1f), TintAmt = 0.45f, Glow = new Color(0.55f, 0.85f, 1f, 0.85f), GlowStr = 1.4f,
                Res = new[] { "Honey:2", "Onion:2", "FreezeGland:1" } },
            new Def { Id = "GaldrFood_Plains", Source = "Bread", Station = "piece_cauldron", Icon = "food_plains",
                Mana = 90, Regen = 0.55f, Health = 31, Stamina = 26, HpRegen = 3, Duration = 1800,
                Tint = ManaTint, TintAmt = 0.25f, Glow = ManaGlow, GlowStr = 1.5f,
                Res = new[] { "BarleyFlour:2", "Cloudberry:3", "Honey:1" } },
            // ── second food line (Meadows→Plains) ──
            new Def { Id = "GaldrFood_Meadows2", Source = "Raspberry", Station = "piece_workbench", Icon = "food_meadows2",
                Mana = 12, Regen = 0.3f, Health = 9, Stamina = 9, HpRegen = 1, Duration = 900,
                Tint = ManaTint, TintAmt = 0.25f, Glow = ManaGlow, GlowStr = 1.2f,
                Res = new[] { "Raspberry:6", "Honey:1" } },
            new Def { Id = "GaldrFood_BlackForest2", Source = "MushroomYellow", Station = "piece_cauldron", Icon = "food_blackforest2",
                Mana = 20, Regen = 0.45f, Health = 13, Stamina = 12, HpRegen = 1, Duration = 1200,
                Tint = ManaTint, TintAmt = 0.35f, Glow = ManaGlow, GlowStr = 1.2f,
                Res = new[] { "Mushroom:2", "MushroomYellow:2", "Thistle:1" } },
            new Def { Id = "GaldrFood_Swamp2", Source = "TurnipStew", Station = "piece_cauldron", Icon = "food_swamp2",
                Mana = 30, Regen = 0.6f, Health = 17, Stamina = 15, HpRegen = 2, Duration = 1500,
                Tint = new Color(0.6f, 0.5f, 1f), TintAmt = 0.3f, Glow = ManaGlow, GlowStr = 1.2f,
                Res = new[] { "Turnip:3", "Mushroom:2", "Thistle:1" } },
            new Def { Id = "GaldrFood_Mountain2", Source = "Eyescream", Station = "piece_cauldron", Icon = "food_mountain2",
                Mana = 40, Regen = 0.75f, Health = 21, Stamina = 18, HpRegen = 2, Duration = 1500,
                Tint = new Color(0.55f, 0.85f, 1f), TintAmt = 0.4f, Glow = new Color(0.55f, 0.85f, 1f, 0.85f), GlowStr = 1.3f,
                Res = new[] { "FreezeGland:1", "GreydwarfEye:3", "Honey:1" } },
            new Def { Id = "GaldrFood_Plains2", Source = "BloodPudding", Station = "piece_cauldron", Icon = "food_plains2",
                Mana = 55, Regen = 0.9f, Health = 25, Stamina = 21, HpRegen = 3, Duration = 1800,
                Tint = new Color(1f, 0.75f, 0.4f), TintAmt = 0.35f, Glow = ManaGlow, GlowStr = 1.3f,
                Res = new[] { "Cloudberry:4", "Barley:2", "Honey:1" } },
            // ── Mistlands→Deep North foods ──
            new Def { Id = "GaldrFood_Mistlands", Source = "MagicallyStuffedShroom", Station = "piece_cauldron", Icon = "food_mistlands",
                Mana = 120, Regen = 0.7f, Health = 36, Stamina = 30, HpRegen = 3, Duration = 1800,
                Tint = new Color(0.7f, 0.55f, 1f), TintAmt = 0.3f, Glow = new Color(0.7f, 0.5f, 1f, 0.85f), GlowStr = 1.4f,
                Res = new[] { "Sap:1", "MushroomJotunPuffs:2", "MushroomMagecap:1" } },
            new Def { Id = "GaldrFood_Ashlands", Source = "SparklingShroomshake|FierySvinstew|MagicallyStuffedShroom", Station = "piece_cauldron", Icon = "food_ashlands",
                Mana = 145, Regen = 0.8f, Health = 41, Stamina = 34, HpRegen = 4, Duration = 1800,
                Tint = new Color(1f, 0.55f, 0.35f), TintAmt = 0.3f, Glow = new Color(1f, 0.5f, 0.3f, 0.85f), GlowStr = 1.4f,
                Res = new[] { "Vineberry:4", "MushroomSmokePuff:2", "Sap:1" } },
            new Def { Id = "GaldrFood_DeepNorth", Source = "Lingondricka|FishSoup|OnionSoup", Station = "piece_cauldron", Icon = "food_deepnorth",
                Mana = 170, Regen = 0.9f, Health = 46, Stamina = 38, HpRegen = 4, Duration = 2100,
                Tint = new Color(0.6f, 0.85f, 1f), TintAmt = 0.4f, Glow = new Color(0.6f, 0.9f, 1f, 0.9f), GlowStr = 1.5f,
                Res = new[] { "Lingonberry:5", "Kale:2", "FreezeGland:1" } },

            // ── potions (direct mana restore, with cooldown) ──
            new Def { Id = "GaldrPotion1", Source = "MeadHealthMinor", Station = "piece_cauldron", Icon = "potion1", Kind = Kind.Potion,
                Mana = 40, Tint = new Color(0.35f, 0.55f, 1f), TintAmt = 0.85f, Glow = ManaGlow, GlowStr = 1.2f,
                Res = new[] { "Dandelion:4", "Raspberry:2", "Honey:1" } },
            new Def { Id = "GaldrPotion2", Source = "MeadHealthMedium", Station = "piece_cauldron", Icon = "potion2", Kind = Kind.Potion,
                Mana = 80, Tint = new Color(0.35f, 0.55f, 1f), TintAmt = 0.85f, Glow = ManaGlow, GlowStr = 1.3f,
                Res = new[] { "Thistle:2", "Bloodbag:1", "Turnip:1" } },
            new Def { Id = "GaldrPotion3", Source = "MeadHealthMajor", Station = "piece_cauldron", Icon = "potion3", Kind = Kind.Potion,
                Mana = 150, Tint = new Color(0.55f, 0.45f, 1f), TintAmt = 0.85f, Glow = new Color(0.6f, 0.5f, 1f, 0.9f), GlowStr = 1.5f,
                Res = new[] { "Sap:1", "MushroomMagecap:2" } },
            new Def { Id = "GaldrPotion4", Source = "MeadHealthLingering|MeadHealthMajor", Station = "piece_cauldron", Icon = "potion4", Kind = Kind.Potion,
                Mana = 250, Tint = new Color(0.7f, 0.4f, 1f), TintAmt = 0.85f, Glow = new Color(0.75f, 0.45f, 1f, 0.95f), GlowStr = 1.6f,
                Res = new[] { "Vineberry:3", "MushroomSmokePuff:2", "Sap:1" } },
            // knowledge notes — three tiers, found in chests (no recipe)
            new Def { Id = "GaldrNotes1", Source = "LeatherScraps", Icon = "notes1", Kind = Kind.Notes, Knowledge = 20,
                Tint = new Color(0.8f, 0.7f, 0.55f), TintAmt = 0.3f, Glow = new Color(1f, 0.7f, 0.3f, 0.5f), GlowStr = 0.8f },
            new Def { Id = "GaldrNotes2", Source = "LeatherScraps", Icon = "notes2", Kind = Kind.Notes, Knowledge = 50,
                Tint = new Color(0.45f, 0.75f, 0.45f), TintAmt = 0.45f, Glow = new Color(0.5f, 1f, 0.5f, 0.5f), GlowStr = 0.9f },
            new Def { Id = "GaldrNotes3", Source = "LeatherScraps", Icon = "notes3", Kind = Kind.Notes, Knowledge = 110,
                Tint = new Color(0.9f, 0.35f, 0.3f), TintAmt = 0.45f, Glow = new Color(1f, 0.4f, 0.3f, 0.5f), GlowStr = 1f },

            // ── equippable charm: upgradable up to quality 4 ──
            new Def { Id = "GaldrCharm", Source = "BeltStrength", Station = "piece_workbench", Icon = "charm", Kind = Kind.Charm, MaxQuality = 4, StationLevel = 2,
                IconSrc = new[] { "SilverNecklace", "Wishbone" },
                Tint = new Color(1f, 0.8f, 0.45f), TintAmt = 0.3f, Glow = new Color(0.55f, 0.75f, 1f, 0.8f), GlowStr = 1.4f,
                Res = new[] { "LeatherScraps:5:0", "Resin:5:0", "GreydwarfEye:4:0", "Bronze:0:3", "TrophyGreydwarf:0:1" } },

            // knowledge meads
            new Def { Id = "GaldrMead1", Source = "MeadTasty", Station = "piece_cauldron", Icon = "scroll1", Kind = Kind.Scroll, Knowledge = 25,
                Tint = new Color(1f, 0.75f, 0.3f), TintAmt = 0.45f, Glow = new Color(1f, 0.7f, 0.3f, 0.7f), GlowStr = 1.3f,
                Res = new[] { "Honey:2", "GreydwarfEye:3", "TrophyGreydwarf:1" } },
            new Def { Id = "GaldrMead2", Source = "MeadTasty", Station = "piece_cauldron", Icon = "scroll2", Kind = Kind.Scroll, Knowledge = 70,
                Tint = new Color(0.75f, 0.5f, 1f), TintAmt = 0.55f, Glow = new Color(0.7f, 0.45f, 1f, 0.8f), GlowStr = 1.4f,
                Res = new[] { "Honey:2", "TrophyDraugr:1", "TrophySkeleton:1", "Bloodbag:2" } },
            new Def { Id = "GaldrMead3", Source = "MeadTasty", Station = "piece_cauldron", Icon = "scroll3", Kind = Kind.Scroll, Knowledge = 180,
                Tint = new Color(0.6f, 0.9f, 1f), TintAmt = 0.55f, Glow = new Color(0.6f, 0.9f, 1f, 0.9f), GlowStr = 1.6f,
                Res = new[] { "Honey:2", "TrophyGoblin:2", "TrophyFenring:1" } },
            // ── element focus items, worn in the trinket slot ──
            Focus("GaldrFocus_Fire1", Element.Fire, 1, "piece_workbench", 3, "SurtlingCore:2", "Coal:10", "Bronze:2"),
            Focus("GaldrFocus_Fire2", Element.Fire, 2, "forge", 3, "SurtlingCore:6", "Obsidian:6", "BlackMetal:3"),
            Focus("GaldrFocus_Lightning1", Element.Lightning, 1, "piece_workbench", 2, "HardAntler:1", "Bronze:2", "LeatherScraps:4"),
            Focus("GaldrFocus_Lightning2", Element.Lightning, 2, "forge", 3, "DragonTear:2", "Silver:4", "Crystal:3"),
            Focus("GaldrFocus_Ice1", Element.Ice, 1, "forge", 2, "WolfFang:4", "FreezeGland:3", "Silver:2"),
            Focus("GaldrFocus_Ice2", Element.Ice, 2, "forge", 3, "DragonTear:3", "FreezeGland:6", "Silver:6"),
            Focus("GaldrFocus_Dark1", Element.Dark, 1, "piece_workbench", 3, "TrophyDraugr:1", "Ooze:5", "Iron:2"),
            Focus("GaldrFocus_Dark2", Element.Dark, 2, "forge", 3, "Wishbone:1", "Ooze:10", "BlackMetal:3"),
            Focus("GaldrFocus_Life1", Element.Life, 1, "piece_workbench", 2, "AncientSeed:3", "FineWood:5", "Resin:10"),
            Focus("GaldrFocus_Life2", Element.Life, 2, "piece_workbench", 4, "YggdrasilWood:6", "Sap:3", "Resin:20"),
            // ── trick manuals ──
            Trick("meteor"),
            Trick("chain"),
            Trick("drain"),
            Trick("shards"),
            Trick("heal"),
            Trick("blast"),
            Trick("freeze"),
            // ── book ──
            new Def { Id = "GaldrBook", Source = "LeatherScraps", Icon = "book", Kind = Kind.Book },
        };

        /// <summary>
        /// Keyed by the localized Name as it was at build time, with later defs overwriting earlier
        /// ones of the same name. Of only uses it when an item's drop prefab does not identify the
        /// def.
        /// </summary>
        static readonly Dictionary<string, Def> ByItemName = new Dictionary<string, Def>();
        /// <summary>
        /// Created on first need in Build. It is kept inactive so clones parented to it stay
        /// inactive in the scene, and DontDestroyOnLoad keeps it and the clones across scene loads.
        /// </summary>
        static GameObject _holder;
        /// <summary>
        /// MemberwiseClone is protected on object, so it is fetched by reflection to shallow-copy
        /// the base item's SharedData. Reference fields such as m_icons are still shared after the
        /// copy until Build assigns new ones.
        /// </summary>
        static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Marks focus defs whose base item is chosen at runtime. While _trinket is null, Build
        /// skips those defs.
        /// </summary>
        const string TrinketSource = "*trinket";  // resolved at build time to a base trinket (bronze one preferred)
        static string _trinket;

        // foci are cloned from a vanilla trinket
        static Def Focus(string id, Element el, int level, string station, int stationLevel, params string[] res)
        {
            // Res is the params array as passed, so each entry keeps the "Item:amount" form that
            // MakeRecipe parses.
            return new Def
            {
                Id = id, El = el, Level = level, Kind = Kind.Focus, Source = TrinketSource,
                Station = station, StationLevel = stationLevel, Res = res
            };
        }

        // tricks: manual item without a recipe
        static Def Trick(string id)
        {
            // Leaves Station and Res unset, so a manual never gets a recipe and only appears
            // through OnChestFilled. The Trick id is kept for lookups through Tricks.ById.
            return new Def
            {
                Id = "GaldrTrick_" + id, Source = "LeatherScraps", Kind = Kind.Trick, Trick = id,
                Tint = new Color(0.55f, 0.75f, 1f), TintAmt = 0.45f,
                Glow = new Color(0.5f, 0.8f, 1f, 0.6f), GlowStr = 1f
            };
        }

        /// <summary>
        /// Picks the base item for all foci once. The first call that finds a trinket fixes the
        /// choice, and later calls return at once.
        /// </summary>
        static void FindTrinket(IEnumerable<GameObject> items)
        {
            // A null list leaves _trinket unset, so a later call from the other registry can still
            // resolve it.
            if (_trinket != null || items == null) return;
            string first = null;
            foreach (var g in items)
            {
                var d = g != null ? g.GetComponent<ItemDrop>() : null;
                if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null) continue;
                if (d.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket) continue;
                // Skips the mod's own clones, since a built focus is itself a trinket and must not
                // become a base.
                if (g.name.StartsWith("Galdr")) continue;
                if (first == null) first = g.name;
                // A trinket whose name contains "Bronze" (any case) wins and ends the scan.
                // Otherwise the first trinket met is kept: for trinkets A, BronzeX and C, the
                // result is BronzeX; for A and C, it is A.
                if (g.name.IndexOf("Bronze", StringComparison.OrdinalIgnoreCase) >= 0) { first = g.name; break; }
            }
            _trinket = first;
            // Logged only when found. If no trinket exists, every focus def stays unbuilt.
            if (_trinket != null) Plugin.Log.LogInfo("Foci: base item — " + _trinket);
        }

        // localized names: "item.<Id>.name/.desc"
        static void Localize(Def d)
        {
            // The book takes its name from GuideBook rather than from an "item.<Id>" key.
            if (d.Kind == Kind.Book)
            {
                d.Name = GuideBook.ItemName;
                d.Desc = Lang.T("item.book.desc");
                return;
            }
            if (d.Kind == Kind.Trick)
            {
                // When the id is unknown to Tricks, the raw id string is formatted into the name
                // so the item still gets a label.
                var t = Tricks.ById(d.Trick);
                d.Name = Lang.F("item.trick.name", t != null ? (object)t.Name : (object)d.Trick);
                d.Desc = Lang.T("item.trick.desc");
                return;
            }
            d.Name = Lang.T("item." + d.Id + ".name");
            d.Desc = Lang.T("item." + d.Id + ".desc");
        }

        // re-localize the built items (prefab + their shared data) after a language change
        public static void Relocalize()
        {
            // Only built items are touched. Each one gets a new Name and Desc, and its prefab's
            // shared data is rewritten from them.
            foreach (var d in All)
            {
                if (d.Prefab == null) continue;
                var drop = d.Prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                Localize(d);
                var sh = drop.m_itemData.m_shared;
                sh.m_name = d.Name;
                sh.m_description = Describe(d);
                // A focus equip effect carries the item's name from Build, so it is renamed
                // together with the item.
                if (sh.m_equipStatusEffect != null && d.Kind == Kind.Focus) sh.m_equipStatusEffect.m_name = d.Name;
            }
        }

        /// <summary>
        /// Joins the localized description with a kind-specific line, separated by one blank line.
        /// The blank line is left out when the description is empty.
        /// </summary>
        static string Describe(Def d)
        {
            string pre = string.IsNullOrEmpty(d.Desc) ? "" : d.Desc + "\n\n";
            switch (d.Kind)
            {
                case Kind.Charm:
                    return pre + Lang.T("manafoods.galdr_power_5_per_level");
                case Kind.Scroll:
                    return pre + Lang.F("manafoods.desc_knowledge", d.Knowledge);
                case Kind.Book:
                    return pre + Lang.T("manafoods.use_to_read");
                // Notes use the same knowledge line as meads, so both show the Knowledge amount.
                case Kind.Notes:
                    return pre + Lang.F("manafoods.desc_knowledge", d.Knowledge);
                case Kind.Focus:
                    return pre + Foci.Describe(d.Id);
                case Kind.Trick:
                    var tk = Tricks.ById(d.Trick);
                    // An unknown trick id adds nothing after the prefix.
                    return pre + (tk != null ? "<color=orange>" + tk.Desc + "</color>" : "");
                case Kind.Potion:
                    // The cooldown shown is the same constant TryDrink uses.
                    return pre + Lang.F("manafoods.desc_potion", d.Mana, PotionCooldown);
                default:
                    // Food is the only kind left for the default branch. Regen is printed with at
                    // most two decimals: 0.15 shows as "0.15" and 0.3 as "0.3".
                    return pre + Lang.F("manafoods.desc_food", d.Mana, d.Regen.ToString("0.##"));
            }
        }

        /// <summary>
        /// Takes a name-to-prefab lookup so that both ObjectDB and ZNetScene can supply base items.
        /// Each def is built at most once.
        /// </summary>
        static void Build(Func<string, GameObject> lookup)
        {
            foreach (var d in All)
            {
                if (d.Prefab != null) continue;
                // A focus resolves through the trinket found by FindTrinket; every other def uses
                // its own Source text.
                string src = d.Source == TrinketSource ? _trinket : d.Source;
                if (src == null) continue;
                GameObject baseItem = null;
                // Candidates are tried in order until one resolves. For
                // "Lingondricka|FishSoup|OnionSoup", FishSoup is used only when Lingondricka is
                // missing.
                foreach (string c in src.Split('|')) { baseItem = lookup(c); if (baseItem != null) break; }
                // With no base found, the def stays unbuilt and is tried again on the next Build
                // call.
                if (baseItem == null) continue;
                if (_holder == null)
                {
                    _holder = new GameObject("GaldrItems");
                    _holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                }
                var obj = UnityEngine.Object.Instantiate(baseItem, _holder.transform);
                obj.name = d.Id;
                // Name and Desc must be set before the shared data is filled and before the name
                // becomes the ByItemName key.
                Localize(d);
                var drop = obj.GetComponent<ItemDrop>();
                // A base without ItemDrop cannot carry item data, so the clone is destroyed and
                // the def stays unbuilt for a later try.
                if (drop == null) { UnityEngine.Object.Destroy(obj); continue; }
                // The base item's shared data is copied so the edits below change only the clone
                // and leave the base item as it was.
                var shared = (ItemDrop.ItemData.SharedData)Clone.Invoke(drop.m_itemData.m_shared, null);
                shared.m_name = d.Name;
                shared.m_description = Describe(d);

                // icon: the IconSrc donor's art, else the base item's own icon
                Sprite baseIcon = null;
                // Donors are tried in order. The first one with at least one icon supplies the art
                // to be recoloured, which gives the charm a different look from its base belt.
                if (d.IconSrc != null)
                    foreach (string n in d.IconSrc)
                    {
                        var gg = lookup(n);
                        var dd = gg != null ? gg.GetComponent<ItemDrop>() : null;
                        if (dd != null && dd.m_itemData.m_shared.m_icons != null && dd.m_itemData.m_shared.m_icons.Length > 0)
                        { baseIcon = dd.m_itemData.m_shared.m_icons[0]; break; }
                    }
                // Without a donor icon, the copy's own first icon is used; it is still the base
                // item's icon here.
                if (baseIcon == null && shared.m_icons != null && shared.m_icons.Length > 0) baseIcon = shared.m_icons[0];

                // foci: the element icon, gold-tinted for level 2
                if (d.Kind == Kind.Focus)
                {
                    // If the element art is missing, m_icons is left as copied, so the focus shows
                    // the trinket's own icon.
                    var ic = GameArt.Element(d.El);
                    baseIcon = null;   // the trinket's icon is not tinted for foci
                    if (ic != null) shared.m_icons = new[] { d.Level >= 2
                        ? GameArt.Recolor(ic, d.Id, new Color(1f, 0.85f, 0.5f), 0.15f, new Color(1f, 0.8f, 0.4f, 0.8f), 1.5f)
                        : ic };
                }
                // Only food, potions, meads and the charm are recoloured here. Notes and manuals
                // set their icons below, foci were handled above, and the book's icon is left as
                // it stands.
                if (baseIcon != null && d.Kind != Kind.Book && d.Kind != Kind.Notes && d.Kind != Kind.Trick && d.Kind != Kind.Focus)
                {
                    var icon = GameArt.Recolor(baseIcon, d.Id, d.Tint, d.TintAmt, d.Glow, d.GlowStr);
                    // A new array replaces the copied one, so the base item's icon array is never
                    // written.
                    if (icon != null) shared.m_icons = new[] { icon };
                }

                switch (d.Kind)
                {
                    case Kind.Food:
                        shared.m_food = d.Health;
                        shared.m_foodStamina = d.Stamina;
                        // Eitr is zeroed so the food gives only the listed health and stamina,
                        // with mana coming from Sum instead.
                        shared.m_foodEitr = 0;
                        shared.m_foodRegen = d.HpRegen;
                        shared.m_foodBurnTime = d.Duration;
                        shared.m_maxStackSize = 10;
                        break;
                    case Kind.Charm:
                        // Removing the base belt's equip effect and speed modifier leaves the
                        // charm's effect to CharmLevel.
                        shared.m_equipStatusEffect = null;
                        shared.m_movementModifier = 0;
                        shared.m_maxQuality = d.MaxQuality;
                        break;
                    case Kind.Book:
                        GuideBook.SetupPrefab(obj, drop, shared);
                        break;
                    case Kind.Focus:
                        // trinket-slot element focus: no adrenaline, equip effect from Foci
                        shared.m_maxAdrenaline = 0f;
                        shared.m_fullAdrenalineSE = null;
                        shared.m_blockAdrenaline = 0f;
                        shared.m_perfectBlockAdrenaline = 0f;
                        // RegisterObjectDB later adds this effect to the ObjectDB status list.
                        shared.m_equipStatusEffect = Foci.EquipEffect(d.Id, d.Name);
                        shared.m_movementModifier = 0;
                        shared.m_maxQuality = 1;
                        shared.m_maxStackSize = 1;
                        break;
                    case Kind.Trick:
                        GuideBook.SetupPrefab(obj, drop, shared);
                        shared.m_maxStackSize = 5;
                        shared.m_weight = 0.3f;
                        // bundled item icon, else a tinted book icon
                        shared.m_icons = new[] { GameArt.ItemIcon(4) ??
                            GameArt.Recolor(BookArt.Icon(), d.Id, d.Tint, d.TintAmt, d.Glow, d.GlowStr) };
                        obj.transform.localScale *= 0.6f;   // smaller visual proxy
                        break;
                    case Kind.Notes:
                        GuideBook.SetupPrefab(obj, drop, shared);
                        shared.m_maxStackSize = 10;
                        shared.m_weight = 0.5f;
                        // The tier follows Knowledge: 20 gives 1, 50 gives 2 and 110 gives 3,
                        // matching the three notes defs.
                        int si = d.Knowledge >= 100 ? 3 : d.Knowledge >= 40 ? 2 : 1;
                        shared.m_icons = new[] { GameArt.ItemIcon(si) ??
                            GameArt.Recolor(BookArt.Icon(), d.Id, d.Tint, d.TintAmt, d.Glow, d.GlowStr) };
                        obj.transform.localScale *= 0.75f;
                        break;
                    case Kind.Potion:
                        // The consume effect and food values are cleared so drinking does nothing
                        // by itself; the restore happens in TryDrink.
                        shared.m_consumeStatusEffect = null;
                        shared.m_food = 0;
                        shared.m_foodStamina = 0;
                        shared.m_foodEitr = 0;
                        shared.m_maxStackSize = 10;
                        break;
                    case Kind.Scroll:
                        // Meads are cleared the same way, and their knowledge is granted in
                        // TryRead.
                        shared.m_consumeStatusEffect = null;
                        shared.m_food = 0;
                        shared.m_foodStamina = 0;
                        shared.m_foodEitr = 0;
                        shared.m_maxStackSize = 20;
                        break;
                }

                // The clone gets its own ItemData before it is pointed at the edited shared data.
                drop.m_itemData = drop.m_itemData.Clone();
                drop.m_itemData.m_shared = shared;
                // Pointing the drop prefab at the clone lets Of recognize inventory items by
                // prefab name, which is the def Id.
                drop.m_itemData.m_dropPrefab = obj;
                d.Prefab = obj;
                // Setting Prefab last marks the def as built, so later Build calls skip it.
                ByItemName[d.Name] = d;
            }
        }

        /// <summary>
        /// Returns early while ObjectDB has no items yet, so a later call with a filled database
        /// does the work. All steps check for existing entries, so repeated calls add nothing
        /// twice.
        /// </summary>
        public static void RegisterObjectDB(ObjectDB db)
        {
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            try
            {
                // Runs before Build so foci can use a trinket from this database.
                FindTrinket(db.m_items);
                Build(n => db.GetItemPrefab(n));
                bool changed = false;
                foreach (var d in All)
                {
                    if (d.Prefab == null) continue;
                    if (!db.m_items.Contains(d.Prefab)) { db.m_items.Add(d.Prefab); changed = true; }
                    // Recipes are matched by their "Recipe_" + Id name, so a recipe added on an
                    // earlier call is not added again.
                    bool hasRecipe = db.m_recipes.Exists(r => r != null && r.name == "Recipe_" + d.Id);
                    if (!hasRecipe)
                    {
                        var rec = MakeRecipe(db, d);
                        // A null result (no ingredients, or one that could not be found) leaves
                        // the item registered but not craftable.
                        if (rec != null) { db.m_recipes.Add(rec); changed = true; }
                    }
                }
                if (GaldrConfig.RemoveVanillaMagic.Value > 0.5f)
                {
                    Staves.RegisterObjectDB(db);    // before the disable
                    DisableVanillaMagic(db);
                }
                Blessings.RegisterObjectDB(db);
                WeaponRunes.RegisterObjectDB(db);
                // focus status effects must be in the ObjectDB SE list so item references resolve
                foreach (var d in All)
                {
                    // The effect is read from the built prefab, where Build set it from
                    // Foci.EquipEffect.
                    var se = d.Prefab != null ? d.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect : null;
                    if (d.Kind == Kind.Focus && se != null && !db.m_StatusEffects.Contains(se)) db.m_StatusEffects.Add(se);
                }
                // Scene registration is repeated here when the scene exists, so prefabs built
                // during this call are also known to ZNetScene.
                if (ZNetScene.instance != null) RegisterScene(ZNetScene.instance);
                ArmorSets.Describe(db);
                // UpdateRegisters is found and called by reflection only after an item or recipe
                // was added; if the method cannot be found, the step is skipped.
                if (changed)
                {
                    var update = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
                    update?.Invoke(db, null);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Galdr items (ObjectDB): " + e); }
        }

        // vanilla magic recipes are disabled, but the items stay registered
        // so existing inventory copies keep working
        static void DisableVanillaMagic(ObjectDB db)
        {
            // Counts only recipes switched off by this call, so repeated calls log nothing once
            // all are disabled.
            int n = 0;
            foreach (var r in db.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_item.m_itemData == null || r.m_item.m_itemData.m_shared == null) continue;
                // Staves.IsVanillaMagic decides which recipes count; recipes with incomplete item
                // data are skipped.
                if (!Staves.IsVanillaMagic(r.m_item.m_itemData.m_shared)) continue;
                if (r.m_enabled) { r.m_enabled = false; n++; }
            }
            if (n > 0) Plugin.Log.LogInfo("Game magic: recipes disabled: " + n);
        }

        /// <summary>
        /// Adds built prefabs to the scene's prefab list and to its private name-hash table.
        /// Failures are logged, not thrown.
        /// </summary>
        public static void RegisterScene(ZNetScene zs)
        {
            if (zs == null) return;
            try
            {
                FindTrinket(zs.m_prefabs);
                Build(n => zs.GetPrefab(n));
                var field = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
                // m_namedPrefabs is read by reflection. When it is missing or of another type,
                // only m_prefabs is updated.
                Dictionary<int, GameObject> named = field != null ? field.GetValue(zs) as Dictionary<int, GameObject> : null;
                foreach (var d in All)
                {
                    if (d.Prefab == null) continue;
                    if (!zs.m_prefabs.Contains(d.Prefab)) zs.m_prefabs.Add(d.Prefab);
                    // Keys use the stable hash of the Id, which is also the clone's object name,
                    // so lookups by prefab name find the clone.
                    if (named != null) named[d.Id.GetStableHashCode()] = d.Prefab;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Galdr items (scene): " + e); }
        }

        /// <summary>
        /// Takes the station from the first existing recipe that uses a station with that prefab
        /// name. If none does, it falls back to the scene prefab, and returns null when neither is
        /// found.
        /// </summary>
        static CraftingStation StationByName(ObjectDB db, string prefabName)
        {
            foreach (var r in db.m_recipes)
                if (r != null && r.m_craftingStation != null && r.m_craftingStation.name == prefabName)
                    return r.m_craftingStation;
            var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            return go != null ? go.GetComponent<CraftingStation>() : null;
        }

        static Recipe MakeRecipe(ObjectDB db, Def d)
        {
            // Defs without ingredients, such as notes, manuals and the book, get no recipe.
            if (d.Res == null || d.Res.Length == 0) return null;
            var station = StationByName(db, d.Station);
            var reqs = new List<Piece.Requirement>();
            foreach (var entry in d.Res)
            {
                // Each entry is "Item:amount" or "Item:amount:perLevel". For "Bronze:0:3" that
                // gives amount 0 and 3 per level, so bronze is needed only for quality upgrades. A
                // malformed number throws, and RegisterObjectDB catches it.
                var parts = entry.Split(':');
                GameObject item = null;
                // Alternative ingredient names are tried in order, as with Source.
                foreach (string c in parts[0].Split('|')) { item = db.GetItemPrefab(c); if (item != null) break; }
                var id = item != null ? item.GetComponent<ItemDrop>() : null;
                // One missing ingredient drops the whole recipe, so no partial recipe is ever
                // registered.
                if (id == null) { Plugin.Log.LogWarning("Galdr items: missing ingredient " + parts[0] + " for «" + d.Name + "»"); return null; }
                reqs.Add(new Piece.Requirement
                {
                    m_resItem = id,
                    m_amount = int.Parse(parts[1]),
                    m_amountPerLevel = parts.Length > 2 ? int.Parse(parts[2]) : 0,
                    // only charm recipes recover their materials
                    m_recover = d.Kind == Kind.Charm
                });
            }
            var r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + d.Id;
            r.m_item = d.Prefab.GetComponent<ItemDrop>();
            r.m_amount = 1;
            r.m_enabled = true;
            r.m_craftingStation = station;
            // The same station serves for repairs, and it is null when StationByName found none.
            r.m_repairStation = station;
            r.m_minStationLevel = d.StationLevel;
            r.m_resources = reqs.ToArray();
            return r;
        }

        /// <summary>
        /// Linear search by Id; returns null for an unknown id.
        /// </summary>
        public static Def Get(string id)
        {
            foreach (var d in All) if (d.Id == id) return d;
            return null;
        }

        /// <summary>
        /// Matches the drop prefab name to a built def's Id first, then falls back to the shared
        /// name in ByItemName. Returns null for items that are not the mod's.
        /// </summary>
        public static Def Of(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return null;
            if (item.m_dropPrefab != null)
            {
                string dn = item.m_dropPrefab.name;
                foreach (var d in All)
                    if (d.Prefab != null && d.Id == dn) return d;
            }
            Def def;
            return ByItemName.TryGetValue(item.m_shared.m_name, out def) ? def : null;
        }

        // mana foods stack: the top 3 values count at 1, FoodStack and FoodStack²
        // (GaldrConfig.FoodStack)
        public static void Sum(Player p, out float mana, out float regen)
        {
            // The outputs are zero whenever there is no player, no food list, or no mana food
            // among the foods eaten.
            mana = 0; regen = 0;
            if (p == null) return;
            var foods = p.GetFoods();
            if (foods == null) return;
            float m1 = 0, m2 = 0, m3 = 0, r1 = 0, r2 = 0, r3 = 0;
            foreach (var f in foods)
            {
                if (f == null) continue;
                var df = Of(f.m_item);
                // Only Food defs count; anything else among the player's foods is ignored.
                if (df == null || df.Kind != Kind.Food) continue;
                Top3(df.Mana, ref m1, ref m2, ref m3);
                Top3(df.Regen, ref r1, ref r2, ref r3);
            }
            // FoodStack is clamped to 0..1. With foods of mana 90, 50 and 35 and FoodStack 0.5,
            // mana is 90 + 50·0.5 + 35·0.25 = 123.75. At 0 only the best food counts, and at 1 all
            // three count fully.
            float sf = Mathf.Clamp01(GaldrConfig.FoodStack.Value);
            mana = m1 + m2 * sf + m3 * sf * sf;
            regen = r1 + r2 * sf + r3 * sf * sf;
        }

        /// <summary>
        /// Keeps the three largest values in order a ≥ b ≥ c. A value equal to a is stored as b, so
        /// two identical foods both count.
        /// </summary>
        static void Top3(float v, ref float a, ref float b, ref float c)
        {
            if (v > a) { c = b; b = a; a = v; }
            else if (v > b) { c = b; b = v; }
            else if (v > c) c = v;
        }

        // ── potions ──
        // potion: instant mana, then 60s until the next one can be drunk
        public const float PotionCooldown = 60f;
        /// <summary>
        /// Static and shared by all potion kinds, so drinking any potion delays every other potion.
        /// </summary>
        static float _potionReadyAt;

        /// <summary>
        /// Returns false only for items that are not potions, so the caller can handle them
        /// normally. True means the potion was handled, and drunk tells whether it was actually
        /// consumed.
        /// </summary>
        public static bool TryDrink(Player p, Inventory inv, ItemDrop.ItemData item, out bool drunk)
        {
            drunk = false;
            var d = Of(item);
            if (d == null || d.Kind != Kind.Potion) return false;
            var c = MagicController.Instance;
            // For a remote player or a missing magic state, the use is claimed but nothing
            // happens.
            if (p != Player.m_localPlayer || c == null || c.Data == null) return true;
            if (Time.time < _potionReadyAt)
            {
                // The wait is rounded up: with 29.2 seconds left, the message shows 30.
                p.Message(MessageHud.MessageType.Center, Lang.F("manafoods.too_soon_n", Mathf.CeilToInt(_potionReadyAt - Time.time)));
                return true;
            }
            _potionReadyAt = Time.time + PotionCooldown;
            // The restore is capped at the maximum: with mana 180 of 200, a potion of 80 brings it
            // to 200.
            c.Mana = Mathf.Min(c.MaxMana(), c.Mana + d.Mana);
            if (inv != null) inv.RemoveOneItem(item);
            drunk = true;
            Stats.Act("eat." + d.Id, 1f);
            return true;
        }

        // ── knowledge notes in chests ──
        // tombstones and player-built chests are excluded
        static void OnChestFilled(Container __instance)
        {
            try
            {
                // Receives the container being filled; graves are left alone.
                if (__instance == null || __instance.GetComponent<TombStone>() != null) return;
                var piece = __instance.GetComponent<Piece>();
                // A nonzero creator marks a chest built by a player, so only world chests get
                // loot.
                if (piece != null && piece.GetCreator() != 0) return;
                // trick manual: only in chests far above ground level
                if (__instance.transform.position.y > 3000f && UnityEngine.Random.value < GaldrConfig.TrickChance.Value)
                {
                    var manuals = All.FindAll(x => x.Kind == Kind.Trick && x.Prefab != null);
                    if (manuals.Count > 0)
                        __instance.GetInventory().AddItem(manuals[UnityEngine.Random.Range(0, manuals.Count)].Prefab, 1);
                }
                // Adding happens only when the roll is at or below NotesChance, so NotesChance
                // works as the chance of notes appearing.
                if (UnityEngine.Random.value > GaldrConfig.NotesChance.Value) return;
                // notes tier by biome: swamp/mountain→2,
                // plains/mistlands/ashlands/deep north→3, otherwise 1
                int tier = 1;
                // Without a world generator the tier stays 1.
                if (WorldGenerator.instance != null)
                {
                    var b = WorldGenerator.instance.GetBiome(__instance.transform.position);
                    if (b == Heightmap.Biome.Swamp || b == Heightmap.Biome.Mountain) tier = 2;
                    else if (b == Heightmap.Biome.Plains || b == Heightmap.Biome.Mistlands
                        || b == Heightmap.Biome.AshLands || b == Heightmap.Biome.DeepNorth) tier = 3;
                }
                Def chosen = null;
                foreach (var d in All)
                    if (d.Kind == Kind.Notes && d.Id == "GaldrNotes" + tier) chosen = d;
                // Unbuilt notes add nothing.
                if (chosen == null || chosen.Prefab == null) return;
                __instance.GetInventory().AddItem(chosen.Prefab, 1);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Notes in chest: " + e.Message); }
        }

        // quality level of the equipped charm, 0 when none is equipped
        public static int CharmLevel(Player p)
        {
            // Returns the level of the first equipped charm found. A quality below 1 still counts
            // as level 1, so any equipped charm gives at least 1.
            if (p == null) return 0;
            var inv = p.GetInventory();
            if (inv == null) return 0;
            foreach (var it in inv.GetEquippedItems())
            {
                var d = Of(it);
                if (d != null && d.Kind == Kind.Charm) return Mathf.Max(1, it.m_quality);
            }
            return 0;
        }

        /// <summary>
        /// Returns false for items that are not readable. True means handled, even when nothing was
        /// learned.
        /// </summary>
        public static bool TryRead(Player p, Inventory inv, ItemDrop.ItemData item)
        {
            var d = Of(item);
            if (d == null || (d.Kind != Kind.Scroll && d.Kind != Kind.Notes && d.Kind != Kind.Trick)) return false;
            var c = MagicController.Instance;
            if (p != Player.m_localPlayer || c == null || c.Data == null) return true;
            if (d.Kind == Kind.Trick)
            {
                var t = Tricks.ById(d.Trick);
                if (t == null) return true;
                // An already known technique keeps the manual in the inventory; only a successful
                // learn consumes one.
                if (!Tricks.Learn(t.Id)) { p.Message(MessageHud.MessageType.Center, Lang.T("manafoods.you_already_know_this_technique")); return true; }
                p.Message(MessageHud.MessageType.Center, Lang.F("manafoods.technique_learned_n", t.Name));
                if (inv != null) inv.RemoveOneItem(item);
                return true;
            }
            // Knowledge goes to Rewards with the lowercased item name and a source tag of "notes"
            // for notes and "mead" for meads.
            Rewards.Add(d.Knowledge, d.Name.ToLowerInvariant(), d.Kind == Kind.Notes ? "notes" : "mead");
            Stats.Act("eat." + d.Id, 1f);
            if (inv != null) inv.RemoveOneItem(item);
            return true;
        }
    }
}
