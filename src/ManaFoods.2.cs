/*
 * Each Galdr food, potion, mead, note, charm, focus, technique scrap and the guide book is defined
 * as a Def record in one static list. Each record becomes a game item by copying an existing game
 * item (its source), then replacing the copy's shared data, name, description, icon and stats.
 * RegisterObjectDB and RegisterScene both run FindTrinket and Build with their own prefab lookup,
 * so the first of them to find a source builds that item, and later calls only register it,
 * because Build skips any Def whose Prefab is already set. At runtime Of maps an inventory item
 * back to its Def, and Sum, TryDrink, TryRead and CharmLevel use that Def to read mana, knowledge
 * or charm level. OnChestFilled adds notes and technique scraps to world chests.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    // Еда, зелья, записки и свитки, которыми пополняется мана, — всё в одном месте.
    public static class ManaFoods
    {
        /// <summary>
        /// Shared blue tint for most mana foods, passed with TintAmt to GameArt.Recolor when an
        /// icon is recoloured.
        /// </summary>
        static readonly Color ManaTint = new Color(0.45f, 0.62f, 1f);
        /// <summary>
        /// Shared glow colour with alpha 0.8, paired with GlowStr in the same recolour call.
        /// </summary>
        static readonly Color ManaGlow = new Color(0.4f, 0.6f, 1f, 0.8f);

        /// <summary>
        /// Kind decides which icon treatment Build applies, which stats it overwrites in its
        /// switch, and how Describe writes the tooltip. It also decides whether TryDrink, TryRead,
        /// Sum or CharmLevel accept the item.
        /// </summary>
        public enum Kind { Food, Charm, Scroll, Book, Notes, Potion, Focus, Trick }

        /// <summary>
        /// One record per item. Localize overwrites Name and Desc during Build, and Prefab is
        /// filled in once the item has been built.
        /// </summary>
        public class Def
        {
            /// <summary>
            /// Used as the prefab name of the copy, the suffix of the recipe name, the network hash
            /// key, and the match key in Of and in the English table.
            /// </summary>
            public string Id;
            /// <summary>
            /// After Localize this becomes the shared m_name and the key in ByItemName.
            /// </summary>
            public string Name;
            public string Source;      // игровая вещь-основа, с которой снимается копия
            /// <summary>
            /// Prefab name of the crafting station, resolved by StationByName; if no station is
            /// found, null is passed through to the recipe unchanged.
            /// </summary>
            public string Station;
            public string Icon;
            public string Desc;
            public string[] IconSrc;   // значок берётся у первой найденной из этих вещей
            public Kind Kind;
            /// <summary>
            /// For Food, the amount Sum adds to its mana total while the food is eaten; for Potion,
            /// the mana TryDrink restores at once.
            /// </summary>
            public float Mana;
            /// <summary>
            /// Read only for Food: Sum adds it up, and the tooltip shows it per second.
            /// </summary>
            public float Regen;
            /// <summary>
            /// Health, Stamina, HpRegen and Duration are copied into the food fields of the shared
            /// data only when Kind is Food.
            /// </summary>
            public float Health;
            public float Stamina;
            public float HpRegen;
            public float Duration;
            public float Knowledge;    // для свитков и записок: сколько знаний даёт разбор
            /// <summary>
            /// Ingredients as "Item:amount" or "Item:amount:perLevel". A null or empty array means
            /// MakeRecipe creates no recipe, so the item gets no crafting entry.
            /// </summary>
            public string[] Res;
            /// <summary>
            /// Applied only to Charm; Build forces quality 1 for a Focus.
            /// </summary>
            public int MaxQuality = 1;
            /// <summary>
            /// Becomes the recipe's minimum station level.
            /// </summary>
            public int StationLevel = 1;
            public int Level = 1;       // для фокусов: ступень вещицы
            public Element El;          // стихия фокуса — значком служит руна этой стихии
            /// <summary>
            /// Tint, TintAmt, Glow and GlowStr are handed unchanged to GameArt.Recolor. Focus
            /// entries leave them at their defaults because Build colours foci by level instead.
            /// </summary>
            public Color Tint = Color.white;
            public Color Glow = Color.clear;
            public float TintAmt;
            public float GlowStr;
            public string Trick;       // какое заклинание открывает обрывок записей
            /// <summary>
            /// Null until Build succeeds for this Def. Build, RegisterObjectDB, RegisterScene, Of
            /// and the chest code all treat null as not built yet and skip the record.
            /// </summary>
            public GameObject Prefab;
        }

        /// <summary>
        /// Building, recipe creation and registration all walk this list in order, so an entry here
        /// is what makes an item exist. English names come from the separate English table, keyed
        /// by Id.
        /// </summary>
        public static readonly List<Def> All = new List<Def>
        {
            new Def { Id = "GaldrFood_Meadows", Name = "Одуванчиковый отвар", Source = "QueensJam",
                Station = "piece_workbench", Icon = "food_meadows", Desc = "Горький отвар, от которого яснеет в голове.",
                Mana = 20f, Regen = 0.15f, Health = 10f, Stamina = 10f, HpRegen = 1f, Duration = 900f,
                Tint = ManaTint, TintAmt = 0.3f, Glow = ManaGlow, GlowStr = 1.3f,
                Res = new[] { "Dandelion:4", "Raspberry:3" } },
            new Def { Id = "GaldrFood_BlackForest", Name = "Похлёбка провидца", Source = "CarrotSoup",
                Station = "piece_cauldron", Icon = "food_blackforest", Desc = "Грибы и черника, сваренные до синевы.",
                Mana = 35f, Regen = 0.25f, Health = 15f, Stamina = 15f, HpRegen = 1f, Duration = 1200f,
                Tint = ManaTint, TintAmt = 0.4f, Glow = ManaGlow, GlowStr = 1.3f,
                Res = new[] { "Mushroom:2", "Blueberries:3", "Thistle:1" } },
            new Def { Id = "GaldrFood_Swamp", Name = "Кровяной настой", Source = "BlackSoup",
                Station = "piece_cauldron", Icon = "food_swamp", Desc = "Пахнет болотом. Зато работает.",
                Mana = 50f, Regen = 0.35f, Health = 20f, Stamina = 20f, HpRegen = 2f, Duration = 1500f,
                Tint = new Color(0.7f, 0.45f, 1f), TintAmt = 0.3f, Glow = ManaGlow, GlowStr = 1.3f,
                Res = new[] { "Bloodbag:1", "Turnip:2", "Thistle:2" } },
            new Def { Id = "GaldrFood_Mountain", Name = "Морозный мёд", Source = "OnionSoup",
                Station = "piece_cauldron", Icon = "food_mountain", Desc = "Зубы сводит, а в голове ясно.",
                Mana = 70f, Regen = 0.45f, Health = 25f, Stamina = 25f, HpRegen = 2f, Duration = 1500f,
                Tint = new Color(0.55f, 0.85f, 1f), TintAmt = 0.45f, Glow = new Color(0.55f, 0.85f, 1f, 0.85f), GlowStr = 1.4f,
                Res = new[] { "Honey:2", "Onion:2", "FreezeGland:1" } },
            new Def { Id = "GaldrFood_Plains", Name = "Хлеб видений", Source = "Bread",
                Station = "piece_cauldron", Icon = "food_plains", Desc = "После него всю ночь снятся руны.",
                Mana = 90f, Regen = 0.55f, Health = 30f, Stamina = 30f, HpRegen = 3f, Duration = 1800f,
                Tint = ManaTint, TintAmt = 0.25f, Glow = ManaGlow, GlowStr = 1.5f,
                Res = new[] { "BarleyFlour:2", "Cloudberry:3", "Honey:1" } },
            new Def { Id = "GaldrFood_Meadows2", Name = "Засахаренная малина", Source = "Raspberry",
                Station = "piece_workbench", Icon = "food_meadows2", Desc = "Липкая и сладкая. С неё бодрее колдуется.",
                Mana = 12f, Regen = 0.3f, Health = 8f, Stamina = 12f, HpRegen = 1f, Duration = 900f,
                Tint = ManaTint, TintAmt = 0.25f, Glow = ManaGlow, GlowStr = 1.2f,
                Res = new[] { "Raspberry:6", "Honey:1" } },
            new Def { Id = "GaldrFood_BlackForest2", Name = "Грибной взвар", Source = "MushroomYellow",
                Station = "piece_cauldron", Icon = "food_blackforest2", Desc = "Жёлтые грибы, если их сварить, перестают быть ядовитыми. Почти.",
                Mana = 20f, Regen = 0.45f, Health = 12f, Stamina = 14f, HpRegen = 1f, Duration = 1200f,
                Tint = ManaTint, TintAmt = 0.35f, Glow = ManaGlow, GlowStr = 1.2f,
                Res = new[] { "Mushroom:2", "MushroomYellow:2", "Thistle:1" } },
            new Def { Id = "GaldrFood_Swamp2", Name = "Репная похлёбка", Source = "TurnipStew",
                Station = "piece_cauldron", Icon = "food_swamp2", Desc = "Сытная. Голова после неё ясная, как ни странно.",
                Mana = 30f, Regen = 0.6f, Health = 18f, Stamina = 18f, HpRegen = 2f, Duration = 1500f,
                Tint = new Color(0.6f, 0.5f, 1f), TintAmt = 0.3f, Glow = ManaGlow, GlowStr = 1.2f,
                Res = new[] { "Turnip:3", "Mushroom:2", "Thistle:1" } },
            new Def { Id = "GaldrFood_Mountain2", Name = "Ледяные сливки", Source = "Eyescream",
                Station = "piece_cauldron", Icon = "food_mountain2", Desc = "Холодные до ломоты в зубах.",
                Mana = 40f, Regen = 0.75f, Health = 15f, Stamina = 25f, HpRegen = 2f, Duration = 1500f,
                Tint = new Color(0.55f, 0.85f, 1f), TintAmt = 0.4f, Glow = new Color(0.55f, 0.85f, 1f, 0.85f), GlowStr = 1.3f,
                Res = new[] { "FreezeGland:1", "GreydwarfEye:3", "Honey:1" } },
            new Def { Id = "GaldrFood_Plains2", Name = "Морошковый кисель", Source = "BloodPudding",
                Station = "piece_cauldron", Icon = "food_plains2", Desc = "Густой, кисло-сладкий. Варить долго, пить быстро.",
                Mana = 55f, Regen = 0.9f, Health = 25f, Stamina = 25f, HpRegen = 2f, Duration = 1800f,
                Tint = new Color(1f, 0.75f, 0.4f), TintAmt = 0.35f, Glow = ManaGlow, GlowStr = 1.3f,
                Res = new[] { "Cloudberry:4", "Barley:2", "Honey:1" } },
            new Def { Id = "GaldrFood_Mistlands", Name = "Похлёбка из тумана", Source = "MagicallyStuffedShroom",
                Station = "piece_cauldron", Icon = "food_mistlands", Desc = "Пахнет сыростью и мхом. Сытнее всего, что варят в Вальхейме.",
                Mana = 120f, Regen = 0.7f, Health = 30f, Stamina = 30f, HpRegen = 3f, Duration = 1800f,
                Tint = new Color(0.7f, 0.55f, 1f), TintAmt = 0.3f, Glow = new Color(0.7f, 0.5f, 1f, 0.85f), GlowStr = 1.4f,
                Res = new[] { "Sap:1", "MushroomJotunPuffs:2", "MushroomMagecap:1" } },
            new Def { Id = "GaldrPotion1", Name = "Малое зелье маны", Source = "MeadHealthMinor", Kind = Kind.Potion,
                Station = "piece_cauldron", Icon = "potion1", Desc = "Горчит. Зато сразу.",
                Mana = 40f, Tint = new Color(0.35f, 0.55f, 1f), TintAmt = 0.85f, Glow = ManaGlow, GlowStr = 1.2f,
                Res = new[] { "Dandelion:4", "Raspberry:2", "Honey:1" } },
            new Def { Id = "GaldrPotion2", Name = "Зелье маны", Source = "MeadHealthMedium", Kind = Kind.Potion,
                Station = "piece_cauldron", Icon = "potion2", Desc = "Синее, как лёд в горах.",
                Mana = 80f, Tint = new Color(0.35f, 0.55f, 1f), TintAmt = 0.85f, Glow = ManaGlow, GlowStr = 1.3f,
                Res = new[] { "Thistle:2", "Bloodbag:1", "Turnip:1" } },
            new Def { Id = "GaldrPotion3", Name = "Большое зелье маны", Source = "MeadHealthMajor", Kind = Kind.Potion,
                Station = "piece_cauldron", Icon = "potion3", Desc = "Светится в темноте.",
                Mana = 150f, Tint = new Color(0.55f, 0.45f, 1f), TintAmt = 0.85f, Glow = new Color(0.6f, 0.5f, 1f, 0.9f), GlowStr = 1.5f,
                Res = new[] { "Sap:1", "MushroomMagecap:2" } },
            new Def { Id = "GaldrNotes1", Name = "Старые записи", Source = "LeatherScraps", Kind = Kind.Notes, Icon = "notes1", Desc = "Чьи-то заметки о колдовстве. Половина размыта.",
                Knowledge = 20f, Tint = new Color(0.8f, 0.7f, 0.55f), TintAmt = 0.3f, Glow = new Color(1f, 0.7f, 0.3f, 0.5f), GlowStr = 0.8f },
            new Def { Id = "GaldrNotes2", Name = "Записи колдуна", Source = "LeatherScraps", Kind = Kind.Notes, Icon = "notes2", Desc = "Почерк мелкий, но разобрать можно.",
                Knowledge = 50f, Tint = new Color(0.45f, 0.75f, 0.45f), TintAmt = 0.45f, Glow = new Color(0.5f, 1f, 0.5f, 0.5f), GlowStr = 0.9f },
            new Def { Id = "GaldrNotes3", Name = "Дневник колдуна", Source = "LeatherScraps", Kind = Kind.Notes, Icon = "notes3", Desc = "Толстый, в окованном переплёте. Кто-то очень старался.",
                Knowledge = 110f, Tint = new Color(0.9f, 0.35f, 0.3f), TintAmt = 0.45f, Glow = new Color(1f, 0.4f, 0.3f, 0.5f), GlowStr = 1f },
            new Def { Id = "GaldrCharm", Name = "Рунный амулет", Source = "BeltStrength", Kind = Kind.Charm,
                Station = "piece_workbench", StationLevel = 2, Icon = "charm", MaxQuality = 4,
                Desc = "Руна на кожаном шнурке.", IconSrc = new[] { "SilverNecklace", "Wishbone" },
                Tint = new Color(1f, 0.8f, 0.45f), TintAmt = 0.3f, Glow = new Color(0.55f, 0.75f, 1f, 0.8f), GlowStr = 1.4f,
                Res = new[] { "LeatherScraps:5:0", "Resin:5:0", "GreydwarfEye:4:0", "Bronze:0:3", "TrophyGreydwarf:0:1" } },
            new Def { Id = "GaldrMead1", Name = "Малый мёд мудрости", Source = "MeadTasty", Kind = Kind.Scroll, Icon = "scroll1",
                Station = "piece_cauldron", Desc = "Глоток из котла Квасира.",
                Knowledge = 25f, Tint = new Color(1f, 0.75f, 0.3f), TintAmt = 0.45f, Glow = new Color(1f, 0.7f, 0.3f, 0.7f), GlowStr = 1.3f,
                Res = new[] { "Honey:2", "GreydwarfEye:3", "TrophyGreydwarf:1" } },
            new Def { Id = "GaldrMead2", Name = "Мёд мудрости", Source = "MeadTasty", Kind = Kind.Scroll, Icon = "scroll2",
                Station = "piece_cauldron", Desc = "Если прислушаться, мёртвые шепчут. Терпимо.",
                Knowledge = 70f, Tint = new Color(0.75f, 0.5f, 1f), TintAmt = 0.55f, Glow = new Color(0.7f, 0.45f, 1f, 0.8f), GlowStr = 1.4f,
                Res = new[] { "Honey:2", "TrophyDraugr:1", "TrophySkeleton:1", "Bloodbag:2" } },
            new Def { Id = "GaldrMead3", Name = "Великий мёд мудрости", Source = "MeadTasty", Kind = Kind.Scroll, Icon = "scroll3",
                Station = "piece_cauldron", Desc = "Говорят, тот самый, что Один унёс у Суттунга. Врут, наверное.",
                Knowledge = 180f, Tint = new Color(0.6f, 0.9f, 1f), TintAmt = 0.55f, Glow = new Color(0.6f, 0.9f, 1f, 0.9f), GlowStr = 1.6f,
                Res = new[] { "Honey:2", "TrophyGoblin:2", "TrophyFenring:1" } },

            Focus("GaldrFocus_Fire1", "Тлеющий уголь", Element.Fire, 1, "piece_workbench", 3,
                "Уголь, который не гаснет уже сотню лет. Руку не жжёт, только греет.",
                new[] { "SurtlingCore:2", "Coal:10", "Bronze:2" }),
            Focus("GaldrFocus_Fire2", "Сердце горна", Element.Fire, 2, "forge", 3,
                "Внутри что-то стучит. Лучше не прислушиваться.",
                new[] { "SurtlingCore:6", "Obsidian:6", "BlackMetal:3" }),
            Focus("GaldrFocus_Lightning1", "Рог грозы", Element.Lightning, 1, "piece_workbench", 2,
                "Если поднести к уху, слышно, как вдалеке гремит.",
                new[] { "HardAntler:1", "Bronze:2", "LeatherScraps:4" }),
            Focus("GaldrFocus_Lightning2", "Глаз бури", Element.Lightning, 2, "forge", 3,
                "Драконья слеза, в которой застряла молния.",
                new[] { "DragonTear:2", "Silver:4", "Crystal:3" }),
            Focus("GaldrFocus_Ice1", "Клык вожака стаи", Element.Ice, 1, "forge", 2,
                "Холодный даже у костра.",
                new[] { "WolfFang:4", "FreezeGland:3", "Silver:2" }),
            Focus("GaldrFocus_Ice2", "Слеза Матери", Element.Ice, 2, "forge", 3,
                "Говорят, Матерь плакала лишь однажды. Вот её слеза.",
                new[] { "DragonTear:3", "FreezeGland:6", "Silver:6" }),
            Focus("GaldrFocus_Dark1", "Череп драугра", Element.Dark, 1, "piece_workbench", 3,
                "Зубы иногда стучат сами.",
                new[] { "TrophyDraugr:1", "Ooze:5", "Iron:2" }),
            Focus("GaldrFocus_Dark2", "Сердце Хель", Element.Dark, 2, "forge", 3,
                "Бьётся медленно, раз в минуту. Ваше рядом с ним тоже замедляется.",
                new[] { "Wishbone:1", "Ooze:10", "BlackMetal:3" }),
            Focus("GaldrFocus_Life1", "Ветвь Древнего", Element.Life, 1, "piece_workbench", 2,
                "Отломана от старого дерева. До сих пор пускает почки.",
                new[] { "AncientSeed:3", "FineWood:5", "Resin:10" }),
            Focus("GaldrFocus_Life2", "Росток Иггдрасиля", Element.Life, 2, "piece_workbench", 4,
                "Маленький, но корни уходят куда-то очень глубоко.",
                new[] { "YggdrasilWood:6", "Sap:3", "Resin:20" }),

            Trick("meteor"),
            Trick("chain"),
            Trick("drain"),
            Trick("shards"),
            Trick("heal"),
            Trick("blast"),
            Trick("freeze"),

            // Справочник Гальдра — первая вещь, которую получает новичок.
            new Def { Id = "GaldrBook", Name = GuideBook.ItemName, Source = "LeatherScraps", Kind = Kind.Book,
                Icon = "book", Desc = "Старая книга в кожаном переплёте. Пахнет дымом." }
        };

        /// <summary>
        /// Maps the localized display name to its Def and is filled at the end of each successful
        /// build. Of falls back to it when an item has no drop prefab or its drop prefab name
        /// matches no Id.
        /// </summary>
        static readonly Dictionary<string, Def> ByItemName = new Dictionary<string, Def>();

        /// <summary>
        /// Reflection handle to object.MemberwiseClone. It makes a shallow copy of the source
        /// item's shared data, so edits to name, stats and icons stay off the game's own item.
        /// </summary>
        static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // Основой фокусов служит игровая безделушка, имя которой находится при загрузке.
        const string TrinketSource = "*trinket";
        /// <summary>
        /// Prefab name of the chosen trinket, null until FindTrinket finds one. While it is null,
        /// Build skips every Def with TrinketSource and retries it at the next registration.
        /// </summary>
        static string _trinket;

        /// <summary>
        /// Shortcut for a focus entry. Source is the trinket placeholder, resolved at build time,
        /// and the resources are params so each call can list them inline.
        /// </summary>
        static Def Focus(string id, string name, Element el, int level, string station, int stationLevel, string desc, params string[] res)
        {
            return new Def { Id = id, Name = name, El = el, Level = level, Kind = Kind.Focus, Source = TrinketSource,
                Station = station, StationLevel = stationLevel, Desc = desc, Res = res };
        }

        static Def Trick(string id)
        {
            // Builds a technique-scrap entry from a Tricks id, e.g. "meteor" gives Id
            // "GaldrTrick_meteor". The technique name is read while the static list is created,
            // and Localize rebuilds it later in the game's language.
            var t = Tricks.ById(id);
            return new Def { Id = "GaldrTrick_" + id, Name = "Приём: " + t.Name, Source = "LeatherScraps", Kind = Kind.Trick, Trick = id,
                Desc = "Обрывок чьих-то записей. Если разобрать, одно заклинание будет работать иначе.",
                Tint = new Color(0.55f, 0.75f, 1f), TintAmt = 0.45f, Glow = new Color(0.5f, 0.8f, 1f, 0.6f), GlowStr = 1f };
        }

        // Ищет безделушку игры — лучше бронзовую, иначе первую попавшуюся.
        static void FindTrinket(IEnumerable<GameObject> items)
        {
            // Runs only until a trinket has been found. If no trinket turns up, _trinket stays
            // null and the next call searches again.
            if (_trinket != null || items == null) return;
            string pick = null;
            foreach (var go in items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                // Prefabs without full item data are skipped instead of throwing.
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                // Galdr items are excluded, so a built focus, which keeps the trinket type of its
                // source, can never become the source itself.
                if (drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket || go.name.StartsWith("Galdr")) continue;
                // The first trinket seen is the fallback. A later one with "Bronze" in its name
                // (case-insensitive) replaces it and ends the search.
                if (pick == null) pick = go.name;
                if (go.name.IndexOf("Bronze", StringComparison.OrdinalIgnoreCase) >= 0) { pick = go.name; break; }
            }
            _trinket = pick;
            if (_trinket != null) Plugin.Log.LogInfo("Фокусы: основа — " + _trinket);
        }

        // Английские названия и описания — для игры на английском.
        static readonly string[][] English =
        {
            new[] { "GaldrFood_Meadows", "Dandelion Brew", "A bitter brew that clears the head." },
            new[] { "GaldrFood_BlackForest", "Seer's Stew", "Mushrooms and blueberries boiled until blue." },
            new[] { "GaldrFood_Swamp", "Blood Infusion", "Smells like the swamp. Works, though." },
            new[] { "GaldrFood_Mountain", "Frost Mead", "Makes your teeth ache, but your head is clear." },
            new[] { "GaldrFood_Plains", "Bread of Visions", "After it you dream of runes all night." },
            new[] { "GaldrFood_Meadows2", "Candied Raspberries", "Sticky, sweet, and spells come easier after them." },
            new[] { "GaldrFood_BlackForest2", "Mushroom Broth", "Yellow mushrooms stop being poisonous if you boil them. Almost." },
            new[] { "GaldrFood_Swamp2", "Turnip Pottage", "Filling. Strangely, your head is clear after it." },
            new[] { "GaldrFood_Mountain2", "Iced Cream", "Cold enough to hurt your teeth." },
            new[] { "GaldrFood_Plains2", "Cloudberry Kissel", "Thick, sweet and sour. Long to cook, quick to drink." },
            new[] { "GaldrFood_Mistlands", "Mist Soup", "Smells like the fog over the Mistlands. Gives the most of all." },
            new[] { "GaldrPotion1", "Minor Mana Potion", "Bitter. But instant." },
            new[] { "GaldrPotion2", "Mana Potion", "Blue as mountain ice." },
            new[] { "GaldrPotion3", "Major Mana Potion", "Glows in the dark." },
            new[] { "GaldrNotes1", "Old Notes", "Someone's notes on spellcraft. Half of it is smudged." },
            new[] { "GaldrNotes2", "Sorcerer's Notes", "Tiny handwriting, but you can make it out." },
            new[] { "GaldrNotes3", "Sorcerer's Journal", "Thick, in an iron-bound cover. Someone tried very hard." },
            new[] { "GaldrCharm", "Rune Amulet", "A rune on a leather cord." },
            new[] { "GaldrMead1", "Minor Mead of Wisdom", "A sip from Kvasir's cauldron." },
            new[] { "GaldrMead2", "Mead of Wisdom", "If you listen closely, the dead whisper. Bearable." },
            new[] { "GaldrMead3", "Great Mead of Wisdom", "They say it's the very one Odin carried off from Suttung. Probably a lie." },
            new[] { "GaldrFocus_Fire1", "Smouldering Coal", "A coal that hasn't gone out in a hundred years. Doesn't burn your hand, only warms it." },
            new[] { "GaldrFocus_Fire2", "Forge Heart", "Something knocks inside. Better not listen." },
            new[] { "GaldrFocus_Lightning1", "Storm Horn", "Hold it to your ear and you hear distant thunder." },
            new[] { "GaldrFocus_Lightning2", "Eye of the Storm", "A dragon tear with lightning trapped inside." },
            new[] { "GaldrFocus_Ice1", "Pack Leader's Fang", "Cold even by the fire." },
            new[] { "GaldrFocus_Ice2", "Moder's Tear", "They say Moder wept only once. Here is her tear." },
            new[] { "GaldrFocus_Dark1", "Draugr Skull", "Its teeth sometimes chatter on their own." },
            new[] { "GaldrFocus_Dark2", "Heart of Hel", "Beats slowly, once a minute. Yours slows down next to it." },
            new[] { "GaldrFocus_Life1", "The Elder's Branch", "Broken off an old tree. It still puts out buds." },
            new[] { "GaldrFocus_Life2", "Yggdrasil Sprout", "Small, but its roots go somewhere very deep." },
        };

        /// <summary>
        /// Sets Name and Desc for the current language. Build calls it just before these are
        /// written into the shared data.
        /// </summary>
        static void Localize(Def d)
        {
            // The book always takes its name from GuideBook.ItemName. Only in English does its
            // description change; otherwise the Russian Desc stays.
            if (d.Kind == Kind.Book)
            {
                d.Name = GuideBook.ItemName;
                if (Lang.IsEn) d.Desc = "An old leather-bound book. Smells of smoke.";
                return;
            }
            // Technique names are rebuilt from the Tricks entry at build time. If the id is
            // unknown, the raw id is shown after the prefix.
            if (d.Kind == Kind.Trick)
            {
                var dt = Tricks.ById(d.Trick);
                d.Name = Lang.T("Приём: ", "Technique: ") + (dt != null ? dt.Name : d.Trick);
                if (Lang.IsEn) d.Desc = "A scrap of someone's notes. Make sense of it and one spell will work differently.";
                return;
            }
            // The Russian text is already in the Def, so nothing else changes when the game is not
            // in English.
            if (!Lang.IsEn) return;
            // Linear search by Id; a Def without a row keeps its Russian text even in English.
            foreach (var row in English)
                if (row[0] == d.Id) { d.Name = row[1]; d.Desc = row[2]; return; }
        }

        // Текст описания вещи — по её виду.
        static string Describe(Def d)
        {
            // A non-empty Desc is followed by a blank line before the kind-specific lines; an
            // empty Desc adds nothing.
            string head = string.IsNullOrEmpty(d.Desc) ? "" : d.Desc + "\n\n";
            switch (d.Kind)
            {
                case Kind.Charm:  return head + Lang.T("Сила гальдра: <color=orange>+5%</color> за уровень\nВосстановление маны: <color=orange>+10%</color> за уровень", "Galdr power: <color=orange>+5%</color> per level\nMana regen: <color=orange>+10%</color> per level");
                // Scroll and Notes show the same knowledge line, and float concatenation prints
                // 25f as 25.
                case Kind.Scroll: return head + Lang.T("Знания: <color=orange>+", "Knowledge: <color=orange>+") + d.Knowledge + "</color>";
                case Kind.Book:   return head + Lang.T("Использовать — читать.", "Use to read.");
                case Kind.Notes:  return head + Lang.T("Знания: <color=orange>+", "Knowledge: <color=orange>+") + d.Knowledge + "</color>";
                case Kind.Focus:  return head + Foci.Describe(d.Id);
                case Kind.Trick:
                    var dt = Tricks.ById(d.Trick);
                    return head + (dt != null ? "<color=orange>" + dt.Desc + "</color>" : "");
                // The potion text uses the shared PotionCooldown, so changing that constant
                // changes both the tooltip and the real wait in TryDrink.
                case Kind.Potion: return head + Lang.T("Мана: <color=orange>+", "Mana: <color=orange>+") + d.Mana + Lang.T("</color> сразу\nРаз в ", "</color> at once\nOnce every ") + PotionCooldown + Lang.T(" с", " s");
                // Food and any other unlisted kind land here. Regen is printed with up to two
                // decimals, e.g. 0.15 as "0.15" and 0.3 as "0.3".
                default:          return head + Lang.T("Мана: <color=orange>+", "Mana: <color=orange>+") + d.Mana + Lang.T("</color>\nВосстановление маны: <color=orange>+", "</color>\nMana regen: <color=orange>+") + d.Regen.ToString("0.##") + Lang.T("/с</color>", "/s</color>");
            }
        }

        /// <summary>
        /// Inactive root that parents all built prefabs. Because it is inactive, the copies stay
        /// inactive in the hierarchy, and DontDestroyOnLoad keeps them across scene loads.
        /// </summary>
        static GameObject _holder;

        // Собирает все вещи из "основ" — тех, что добавляет сама игра: готовое копируется,
        // подменяются свойства и значок.
        static void Build(Func<string, GameObject> lookup)
        {
            // Each Def is built at most once. A Def whose source is not available yet keeps a null
            // Prefab and is picked up by a later call.
            foreach (var d in All)
            {
                if (d.Prefab != null) continue;                    // уже собрана в прошлый раз
                // The "*trinket" placeholder is replaced with the name chosen by FindTrinket.
                string src = d.Source == TrinketSource ? _trinket : d.Source;
                if (src == null) continue;
                GameObject baseItem = lookup(src);
                if (baseItem == null) continue;

                if (_holder == null)
                {
                    // Created lazily, on the first item that is actually built.
                    _holder = new GameObject("GaldrItems");
                    _holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                }
                // The copy is named after the Def Id, the name that Of and RegisterScene look up
                // later.
                GameObject go = UnityEngine.Object.Instantiate(baseItem, _holder.transform);
                go.name = d.Id;
                // Localize must run before Name and Describe are used below.
                Localize(d);
                var drop = go.GetComponent<ItemDrop>();
                // A source without ItemDrop cannot carry item data, so its copy is destroyed and
                // the Def stays unbuilt.
                if (drop == null) { UnityEngine.Object.Destroy(go); continue; }

                // Shallow copy: fields reassigned below affect only the new item, while arrays
                // that are not reassigned are still shared with the source.
                var shared = (ItemDrop.ItemData.SharedData)Clone.Invoke(drop.m_itemData.m_shared, null);
                shared.m_name = d.Name;
                shared.m_description = Describe(d);

                // Значок: берётся у первой из указанных вещей, у которой он есть,
                // иначе — значок основы; затем перекрашивается.
                Sprite icon = null;
                // The charm, for example, lists SilverNecklace then Wishbone. The first of these
                // whose prefab has at least one icon supplies it.
                if (d.IconSrc != null)
                    foreach (string s in d.IconSrc)
                    {
                        GameObject srcGo = lookup(s);
                        var srcDrop = srcGo != null ? srcGo.GetComponent<ItemDrop>() : null;
                        if (srcDrop != null && srcDrop.m_itemData.m_shared.m_icons != null && srcDrop.m_itemData.m_shared.m_icons.Length > 0)
                        {
                            icon = srcDrop.m_itemData.m_shared.m_icons[0];
                            break;
                        }
                    }
                // With no icon from IconSrc, the source item's own first icon is used.
                if (icon == null && shared.m_icons != null && shared.m_icons.Length > 0) icon = shared.m_icons[0];

                if (d.Kind == Kind.Focus)
                {
                    // Foci ignore the source icon and take the element rune instead. If no rune is
                    // available, the icons copied from the trinket remain.
                    Sprite rune = GameArt.Element(d.El);
                    icon = null;
                    if (rune != null)
                    {
                        // вторая ступень — перекрашенная руна; на первой остаётся руна стихии как есть
                        shared.m_icons = d.Level >= 2
                            ? new[] { GameArt.Recolor(rune, d.Id, new Color(1f, 0.85f, 0.5f), 0.15f, new Color(1f, 0.8f, 0.4f, 0.8f), 1.5f) }
                            : new[] { rune };
                    }
                }
                else if (icon != null && d.Kind != Kind.Book && d.Kind != Kind.Notes && d.Kind != Kind.Trick)
                {
                    // Book, Notes and Trick skip this tint; Notes and Trick get a recoloured book
                    // icon in the switch below. A null result from Recolor keeps the untinted
                    // icons.
                    Sprite tinted = GameArt.Recolor(icon, d.Id, d.Tint, d.TintAmt, d.Glow, d.GlowStr);
                    if (tinted != null) shared.m_icons = new[] { tinted };
                }

                // Each kind overwrites only the fields it needs; all other fields keep the source
                // item's values.
                switch (d.Kind)
                {
                    case Kind.Food:
                        // Food stats come straight from the Def, and eitr is set to zero.
                        shared.m_food = d.Health;
                        shared.m_foodStamina = d.Stamina;
                        shared.m_foodEitr = 0f;
                        shared.m_foodRegen = d.HpRegen;
                        shared.m_foodBurnTime = d.Duration;
                        shared.m_maxStackSize = 10;
                        break;
                    case Kind.Charm:
                        // The copied equip effect and movement modifier are cleared. MaxQuality
                        // above 1 allows upgrades, and their costs come from the per-level part of
                        // Res.
                        shared.m_equipStatusEffect = null;
                        shared.m_movementModifier = 0f;
                        shared.m_maxQuality = d.MaxQuality;
                        break;
                    case Kind.Book:
                        // Book, Notes and Trick all go through GuideBook.SetupPrefab; Notes and
                        // Trick then change stack size, weight, icon and scale.
                        GuideBook.SetupPrefab(go, drop, shared);
                        break;
                    case Kind.Focus:
                        // фокусы не бьют, поэтому шкала ярости для них не нужна
                        shared.m_maxAdrenaline = 0f;
                        shared.m_fullAdrenalineSE = null;
                        shared.m_blockAdrenaline = 0f;
                        shared.m_perfectBlockAdrenaline = 0f;
                        // The focus bonus comes from Foci.EquipEffect, and RegisterObjectDB later
                        // adds this effect to the database's status effects.
                        shared.m_equipStatusEffect = Foci.EquipEffect(d.Id, d.Name);
                        shared.m_movementModifier = 0f;
                        shared.m_maxQuality = 1;
                        shared.m_maxStackSize = 1;
                        break;
                    case Kind.Trick:
                        GuideBook.SetupPrefab(go, drop, shared);
                        shared.m_maxStackSize = 5;
                        shared.m_weight = 0.3f;
                        // Replaces any icon chosen above with the book icon recoloured for this
                        // Def.
                        shared.m_icons = new[] { GameArt.Recolor(BookArt.Icon(), d.Id, d.Tint, d.TintAmt, d.Glow, d.GlowStr) };
                        go.transform.localScale *= 0.6f;   // тетрадка, не книга
                        break;
                    case Kind.Notes:
                        GuideBook.SetupPrefab(go, drop, shared);
                        shared.m_maxStackSize = 10;
                        shared.m_weight = 0.5f;
                        shared.m_icons = new[] { GameArt.Recolor(BookArt.Icon(), d.Id, d.Tint, d.TintAmt, d.Glow, d.GlowStr) };
                        // Notes use the same icon replacement as technique scraps, with their own
                        // tint and a larger scale of 0.75.
                        go.transform.localScale *= 0.75f;   // помельче, и заметно, что бумага
                        break;
                    case Kind.Potion:
                        // The copied mead's own consume effect and food values are cleared; the
                        // mana amount is applied by TryDrink.
                        shared.m_consumeStatusEffect = null;
                        shared.m_food = 0f; shared.m_foodStamina = 0f; shared.m_foodEitr = 0f;
                        shared.m_maxStackSize = 10;
                        break;
                    case Kind.Scroll:
                        // Same clearing for the meads of wisdom, whose knowledge is granted by
                        // TryRead.
                        shared.m_consumeStatusEffect = null;
                        shared.m_food = 0f; shared.m_foodStamina = 0f; shared.m_foodEitr = 0f;
                        shared.m_maxStackSize = 20;
                        break;
                }

                // The copy's item data is replaced with the result of Clone(), then pointed at the
                // new shared data, with the copy as its drop prefab.
                drop.m_itemData = drop.m_itemData.Clone();
                drop.m_itemData.m_shared = shared;
                drop.m_itemData.m_dropPrefab = go;
                // Marks the Def as built: Build skips it from now on, and registration picks it
                // up.
                d.Prefab = go;
                // A later build with the same display name would overwrite this entry, so display
                // names must differ for Of's fallback to return the right Def.
                ByItemName[d.Name] = d;
            }
        }

        // Регистрация — и в базу рецептов, иначе вещи не появятся ни в одном меню создания.
        public static void RegisterObjectDB(ObjectDB db)
        {
            // Does nothing until the database holds items, since the source, ingredient and
            // station lookups all read them.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            try
            {
                // The trinket is searched for in the database's item list, then Build resolves
                // sources through GetItemPrefab.
                FindTrinket(db.m_items);
                Build(n => db.GetItemPrefab(n));
                // Tracks whether anything was added, so the register refresh below runs only when
                // needed.
                bool added = false;
                foreach (var d in All)
                {
                    if (d.Prefab == null) continue;
                    // The Contains and Exists checks keep repeated calls from adding duplicate
                    // prefabs or recipes. Recipes are matched by the name that MakeRecipe gives
                    // them.
                    if (!db.m_items.Contains(d.Prefab)) { db.m_items.Add(d.Prefab); added = true; }
                    if (!db.m_recipes.Exists(r => r != null && r.name == "Recipe_" + d.Id))
                    {
                        Recipe rec = MakeRecipe(db, d);
                        // MakeRecipe returns null when there are no ingredients or one is missing.
                        // Notes, technique scraps and the book have no Res, so they never get a
                        // recipe.
                        if (rec != null) { db.m_recipes.Add(rec); added = true; }
                    }
                }
                // A config value above 0.5 acts as the on switch.
                if (GaldrConfig.RemoveVanillaMagic.Value > 0.5f)
                    DisableVanillaMagic(db);
                Blessings.RegisterObjectDB(db);
                foreach (var d in All)
                {
                    // Reads each built item's equip effect; only focus effects are added here, and
                    // only once each.
                    var eq = d.Prefab != null ? d.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect : null;
                    if (d.Kind == Kind.Focus && eq != null && !db.m_StatusEffects.Contains(eq)) db.m_StatusEffects.Add(eq);
                }
                // If the scene already exists, it is registered too, using the prefabs just built.
                if (ZNetScene.instance != null) RegisterScene(ZNetScene.instance);
                ArmorSets.Describe(db);
                if (added)
                {
                    // UpdateRegisters is called through reflection and skipped if the method is
                    // not found.
                    var upd = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
                    if (upd != null) upd.Invoke(db, null);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Предметы Гальдра (ObjectDB): " + e); }
        }

        // Выключает рецепты игрового оружия стихийной и кровавой магии.
        // Рецепты не удаляются — только выключаются.
        static void DisableVanillaMagic(ObjectDB db)
        {
            // Counts only the recipes switched off by this call, for the log line.
            int n = 0;
            foreach (var r in db.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_item.m_itemData == null || r.m_item.m_itemData.m_shared == null) continue;
                var st = r.m_item.m_itemData.m_shared.m_skillType;
                // Only recipes whose result uses the ElementalMagic or BloodMagic skill are
                // touched.
                if (st != Skills.SkillType.ElementalMagic && st != Skills.SkillType.BloodMagic) continue;
                // Already disabled recipes are not counted, so a repeated call logs nothing.
                if (!r.m_enabled) continue;
                r.m_enabled = false; n++;
            }
            if (n > 0) Plugin.Log.LogInfo("Магия игры: выключено рецептов " + n);
        }

        // Добавляет предметы в список префабов сцены и в словарь имён по хешу,
        // чтобы сеть находила их по имени.
        public static void RegisterScene(ZNetScene zs)
        {
            if (zs == null) return;
            try
            {
                // Same trinket search and build as the ObjectDB path, but against the scene's
                // prefabs.
                FindTrinket(zs.m_prefabs);
                Build(n => zs.GetPrefab(n));
                // m_namedPrefabs is read through reflection; if the field is missing, only
                // m_prefabs is updated.
                var field = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
                var names = field != null ? field.GetValue(zs) as Dictionary<int, GameObject> : null;
                foreach (var d in All)
                {
                    if (d.Prefab == null) continue;
                    if (!zs.m_prefabs.Contains(d.Prefab)) zs.m_prefabs.Add(d.Prefab);
                    // Keyed by the stable hash of the Id, which Build also made the prefab name,
                    // so a lookup by the hash of that name finds the copy.
                    if (names != null) names[d.Id.GetStableHashCode()] = d.Prefab;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Предметы Гальдра (сцена): " + e); }
        }

        static CraftingStation StationByName(ObjectDB db, string prefabName)
        {
            // First reuses a station already referenced by any recipe, such as "piece_cauldron" on
            // a game recipe. Only if none matches does it ask the scene for the station prefab.
            foreach (var r in db.m_recipes)
                if (r != null && r.m_craftingStation != null && r.m_craftingStation.name == prefabName)
                    return r.m_craftingStation;
            var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            // Returns null when neither the recipes nor the scene has the station.
            return go != null ? go.GetComponent<CraftingStation>() : null;
        }

        static Recipe MakeRecipe(ObjectDB db, Def d)
        {
            // Without ingredients there is no recipe.
            if (d.Res == null || d.Res.Length == 0) return null;
            var st = StationByName(db, d.Station);
            var reqs = new List<Piece.Requirement>();
            foreach (string r in d.Res)
            {
                // "Bronze:0:3" splits into name Bronze, amount 0 and 3 per level, so the first
                // craft needs none and each upgrade needs 3. "Honey:2" has no third part and gets
                // 0 per level.
                string[] p = r.Split(':');
                var item = db.GetItemPrefab(p[0]);
                var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                // One unknown ingredient cancels the whole recipe and logs it. A malformed amount
                // makes int.Parse throw, and RegisterObjectDB's catch logs that.
                if (drop == null) { Plugin.Log.LogWarning("Предметы Гальдра: нет ингредиента " + p[0] + " для «" + d.Name + "»"); return null; }
                reqs.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = int.Parse(p[1]),
                    m_amountPerLevel = p.Length > 2 ? int.Parse(p[2]) : 0,
                    // у амулета материалы возвращаются при разборе
                    m_recover = d.Kind == Kind.Charm
                });
            }
            var r2 = ScriptableObject.CreateInstance<Recipe>();
            r2.name = "Recipe_" + d.Id;
            r2.m_item = d.Prefab.GetComponent<ItemDrop>();
            r2.m_amount = 1;
            r2.m_enabled = true;
            r2.m_craftingStation = st;
            // The same station both crafts and repairs the item.
            r2.m_repairStation = st;
            r2.m_minStationLevel = d.StationLevel;
            r2.m_resources = reqs.ToArray();
            return r2;
        }

        // --- Runtime ---

        public static Def Of(ItemDrop.ItemData item)
        {
            // A null item or null shared data gives null rather than throwing.
            if (item == null || item.m_shared == null) return null;
            // For built items the drop prefab name equals the Def Id, so this match works in any
            // language; the name lookup is only the fallback.
            if (item.m_dropPrefab != null)
                foreach (var d in All) if (d.Prefab != null && d.Id == item.m_dropPrefab.name) return d;
            Def found;
            return ByItemName.TryGetValue(item.m_shared.m_name, out found) ? found : null;
        }

        // Сумма вкладов от всей съеденной еды Гальдра.
        public static void Sum(Player p, out float mana, out float regen)
        {
            // Both outputs start at zero, so a null player or a null food list yields 0 and 0.
            mana = 0f; regen = 0f;
            if (p == null) return;
            var foods = p.GetFoods();
            if (foods == null) return;
            foreach (var food in foods)
            {
                if (food == null) continue;
                var d = Of(food.m_item);
                // Only Galdr foods count. For example, Dandelion Brew plus Seer's Stew give mana
                // 20 + 35 = 55 and regen 0.15 + 0.25 = 0.4.
                if (d == null || d.Kind != Kind.Food) continue;
                mana += d.Mana; regen += d.Regen;
            }
        }

        /// <summary>
        /// Seconds between potions, shared by all three potion tiers.
        /// </summary>
        public const float PotionCooldown = 60f;
        /// <summary>
        /// One global ready time in Time.time seconds. Starting far below zero lets the first
        /// potion be drunk at once.
        /// </summary>
        static float _potionReadyAt = -1000f;

        // Возвращает true, если вещь — зелье маны.
        // drunk — true, если зелье было выпито (иначе — кулдаун, предмет остаётся).
        public static bool TryDrink(Player p, Inventory inv, ItemDrop.ItemData item, out bool drunk)
        {
            drunk = false;
            var d = Of(item);
            // False means the item is not a potion, so the caller can handle it as usual.
            if (d == null || d.Kind != Kind.Potion) return false;

            var mg = MagicController.Instance;
            // For another player, or before magic data exists, the potion counts as handled, but
            // nothing happens and nothing is consumed.
            if (p != Player.m_localPlayer || mg == null || mg.Data == null) return true;

            if (Time.time < _potionReadyAt)
            {
                // The remaining wait is rounded up, e.g. ready at 160 and now 130.2 shows 30.
                p.Message(MessageHud.MessageType.Center, Lang.T("Рано, ещё ", "Too soon, ") + Mathf.CeilToInt(_potionReadyAt - Time.time) + Lang.T(" с", " s more"));
                return true;
            }
            // The cooldown starts before mana is added, so it applies even when mana was already
            // full.
            _potionReadyAt = Time.time + PotionCooldown;
            // Capped at MaxMana: with 80 of 100 mana, a 40-mana potion gives 100, not 120.
            mg.Mana = Mathf.Min(mg.MaxMana(), mg.Mana + d.Mana);
            if (inv != null) inv.RemoveOneItem(item);
            drunk = true;
            return true;
        }

        // Записки и свитки дают знания, без кулдауна.
        // Уже известный приём обрывок записей не расходует.
        public static bool TryRead(Player p, Inventory inv, ItemDrop.ItemData item)
        {
            var d = Of(item);
            // Only scrolls, notes and technique scraps are readable; anything else returns false.
            if (d == null || (d.Kind != Kind.Scroll && d.Kind != Kind.Notes && d.Kind != Kind.Trick)) return false;
            // For another player, or before magic data exists, the item counts as handled but
            // stays in the inventory.
            if (p != Player.m_localPlayer || MagicController.Instance == null || MagicController.Instance.Data == null) return true;

            if (d.Kind == Kind.Trick)
            {
                var t = Tricks.ById(d.Trick);
                // An unknown technique id leaves the scrap in place.
                if (t == null) return true;
                if (!Tricks.Learn(t.Id)) { p.Message(MessageHud.MessageType.Center, Lang.T("Вы уже знаете этот приём", "You already know this technique")); return true; }
                p.Message(MessageHud.MessageType.Center, Lang.T("Выучен приём «", "Technique learned: «") + t.Name + "»");
                // The scrap is used up only after Learn succeeds.
                if (inv != null) inv.RemoveOneItem(item);
                return true;
            }
            // The knowledge amount goes to Rewards with the lower-cased item name. Scrolls and
            // notes are always consumed, with no cooldown.
            Rewards.Add(d.Knowledge, d.Name.ToLowerInvariant());
            if (inv != null) inv.RemoveOneItem(item);
            return true;
        }

        // --- Находки в сундуках ---

        // Записки в сундуках мира: не в могилах и не в построенных игроком.
        // Ступень записок зависит от биома.
        static void OnChestFilled(Container __instance)
        {
            try
            {
                if (__instance == null) return;
                if (__instance.GetComponent<TombStone>() != null) return;           // могила
                var piece = __instance.GetComponent<Piece>();
                if (piece != null && piece.GetCreator() != 0L) return;              // построенный игроком

                // Сундуки в подземельях (их помещения лежат высоко над миром) — иногда с обрывком приёма.
                if (__instance.transform.position.y > 3000f && UnityEngine.Random.value < GaldrConfig.TrickChance.Value)
                {
                    // Only built scraps are candidates; one is picked uniformly, and a single copy
                    // is added per call that passes the roll.
                    var known = All.FindAll(x => x.Kind == Kind.Trick && x.Prefab != null);
                    if (known.Count > 0) __instance.GetInventory().AddItem(known[UnityEngine.Random.Range(0, known.Count)].Prefab, 1);
                }
                // NotesChance acts as a probability: a roll above it ends here, independently of
                // the scrap roll above.
                if (UnityEngine.Random.value > GaldrConfig.NotesChance.Value) return;

                // Tier 1 covers every biome not listed below and the case with no world generator.
                int tier = 1;
                if (WorldGenerator.instance != null)
                {
                    var biome = WorldGenerator.instance.GetBiome(__instance.transform.position);
                    // For example, a Swamp chest gets GaldrNotes2 and a Plains chest gets
                    // GaldrNotes3.
                    if (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.Swamp) tier = 2;
                    else if (biome == Heightmap.Biome.Mistlands || biome == Heightmap.Biome.Plains || biome == Heightmap.Biome.AshLands || biome == Heightmap.Biome.DeepNorth) tier = 3;
                }
                Def pick = null;
                // Picks the notes Def whose Id ends in the tier number.
                foreach (var d in All) if (d.Kind == Kind.Notes && d.Id == "GaldrNotes" + tier) pick = d;
                // Nothing is added if those notes were not built.
                if (pick == null || pick.Prefab == null) return;
                __instance.GetInventory().AddItem(pick.Prefab, 1);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Записи в сундуке: " + e.Message); }
        }

        // Уровень надетого рунного амулета (0 — нет).
        public static int CharmLevel(Player p)
        {
            // A missing player or inventory counts as no charm.
            if (p == null) return 0;
            var inv = p.GetInventory();
            if (inv == null) return 0;
            foreach (var w in inv.GetEquippedItems())
            {
                var d = Of(w);
                // The first equipped charm found gives the level, taken from its quality with a
                // floor of 1, so quality 0 still counts as level 1.
                if (d != null && d.Kind == Kind.Charm) return Mathf.Max(1, w.m_quality);
            }
            return 0;
        }
    }
}
