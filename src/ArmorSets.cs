/*
 * Sorts the worn armour into elemental sets by matching prefab names, and turns the piece counts
 * into multipliers for spell power, mana cost, cooldown, ward against incoming spells and mana
 * regen. Count keeps per-element counts and the mage-piece count in static fields. It refreshes
 * them at most every 0.5 s for the same player, and every multiplier method calls it first, so all
 * of them share that one cache. Describe appends bonus text to each armour item in ObjectDB once,
 * tagged with a coloured mark. Relocalize cuts the text off at that mark and calls Describe again.
 * HeavyForeign reads the equipment directly and does not use the cache.
 */
using UnityEngine;

namespace Galdr
{
    // Наборы брони по стихиям: каждая вещь набора прибавляет силу заклинаниям своей стихии,
    // полный набор удешевляет их по мане. Набор мага усиливает все стихии и восстановление маны.
    public static class ArmorSets
    {
        /// <summary>
        /// Added per worn piece of the spell's element set. Two fire pieces give a fire spell 1 + 2
        /// × 0.05 = 1.10 power.
        /// </summary>
        public const float PowerPerPiece = 0.05f;
        public const float FullSetManaCut = 0.15f;
        /// <summary>
        /// Piece count at which a set counts as full. With the four armour slots that IsArmor
        /// accepts, only one element can reach three at a time.
        /// </summary>
        public const int FullSet = 3;

        /// <summary>
        /// Mage bonuses apply per piece to every spell whatever its element. RegenBonus adds the
        /// regen share linearly, so three mage pieces give +0.3.
        /// </summary>
        public const float MagePowerPerPiece = 0.03f;
        public const float MageRegenPerPiece = 0.1f;

        /// <summary>
        /// Only shown in the tooltips written by Describe, as −5%.
        /// </summary>
        const float HeavyForeignRegenCut = 0.05f;
        // A full set also shortens its element's cooldowns; each mage piece turns a share of
        // spell damage dealt into mana. Every piece wards against others' spells of its element
        // by its own power share (WardMult).
        public const float FullSetCooldownCut = 0.1f;
        /// <summary>
        /// Fraction of spell damage returned as mana per mage piece. 100 damage with two mage
        /// pieces gives 100 × 2 × 0.01 = 2 mana.
        /// </summary>
        public const float MageManaPerDamage = 0.01f;

        /// <summary>
        /// A set either has an Element or is the mage set; Element is ignored when Mage is true.
        /// Keys are substrings looked for in the prefab name.
        /// </summary>
        private class Set
        {
            public string Name;
            public Element Element;
            public bool Mage;
            public string[] Keys;
        }

        // Сопоставление ведётся по имени префаба, поиск по вхождению подстроки
        private static readonly Set[] Sets =
            {
                new Set{Name="Бронзовая броня",               Element=Element.Fire,      Keys=new[]{ "HelmetBronze", "ArmorBronze" }},
                new Set{Name="Огнеметаллическая броня",       Element=Element.Fire,      Keys=new[]{ "Flametal" }},
                new Set{Name="Броня из кожи тролля",          Element=Element.Lightning, Keys=new[]{ "TrollLeather", "CapeTrollHide" }},
                new Set{Name="Броня Фенриса",                 Element=Element.Lightning, Keys=new[]{ "Fenring" }},
                new Set{Name="Железная броня",                Element=Element.Ice,       Keys=new[]{ "HelmetIron", "ArmorIron" }},
                new Set{Name="Волчья броня",                  Element=Element.Ice,       Keys=new[]{ "ArmorWolf", "HelmetDrake", "CapeWolf" }},
                new Set{Name="Холщовая броня",                Element=Element.Dark,      Keys=new[]{ "ArmorRags" }},
                new Set{Name="Панцирная броня",               Element=Element.Dark,      Keys=new[]{ "Carapace" }},
                new Set{Name="Кожаная броня",                 Element=Element.Life,      Keys=new[]{ "ArmorLeather", "HelmetLeather", "CapeDeerHide" }},
                new Set{Name="Корневая броня",                Element=Element.Life,      Keys=new[]{ "ArmorRoot", "HelmetRoot" }},
                new Set{Name="Сшитый из Эйтра набор",         Mage=true,                 Keys=new[]{ "ArmorMage", "HelmetMage", "CapeFeather" }},
            };

        /// <summary>
        /// Describe tests for these marks so it does not append the text twice, and Relocalize cuts
        /// the description at "\n\n" plus a mark.
        /// </summary>
        const string MarkRu = "<color=#ffca5e>Гальдр:</color>";
        const string MarkEn = "<color=#ffca5e>Galdr:</color>";

        // ── выбор набора и подсчёт ─────────────────────────────────────────────────
        static Set Match(string prefab)
        {
            // A null or empty name matches no set, so an item without a drop prefab counts as
            // unmatched armour.
            if (string.IsNullOrEmpty(prefab))
                return null;

            // Sets are tried in array order and keys within each set in order, ignoring case. The
            // first key found anywhere in the name wins, so "HelmetBronze" and "HelmetBronze_Var"
            // both map to the bronze set.
            foreach (var s in Sets)
                foreach (var k in s.Keys)
                    if (prefab.IndexOf(k, System.StringComparison.OrdinalIgnoreCase) >= 0)
                        return s;
            return null;
        }

        /// <summary>
        /// Only helmet, chest, legs and shoulder items count as armour, so weapons, utility items
        /// and foci never join a set.
        /// </summary>
        public static bool IsArmor(ItemDrop.ItemData.SharedData sh)
        {
            var t = sh.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Helmet
                || t == ItemDrop.ItemData.ItemType.Chest
                || t == ItemDrop.ItemData.ItemType.Legs
                || t == ItemDrop.ItemData.ItemType.Shoulder;
        }

        // Подсчёт не чаще раза в 0.5 с
        const float CountLag = 0.5f;
        /// <summary>
        /// Count writes here by casting a set's Element to int, one slot per element. Mage pieces
        /// go to _magePieces instead.
        /// </summary>
        static readonly int[] Pieces = new int[5];
        static int _magePieces;
        static float _nextCount;
        /// <summary>
        /// Together with _nextCount this is the cache key. Asking for a different player forces a
        /// recount at once, even inside the 0.5 s window.
        /// </summary>
        static Player _countFor;

        static void Count(Player p)
        {
            // Within the window, returns the counts left by the last recount for this same player,
            // so equipment changes show up with up to 0.5 s delay.
            if (p == _countFor && Time.time < _nextCount)
                return;
            _countFor = p;
            // The timestamp is set before the null checks, so a null player or missing inventory
            // also caches zero counts for 0.5 s.
            _nextCount = Time.time + CountLag;
            for (int i = 0; i < Pieces.Length; i++)
                Pieces[i] = 0;
            _magePieces = 0;

            if (p == null || p.GetInventory() == null)
                return;
            foreach (var it in p.GetInventory().GetEquippedItems())
            {
                if (it == null || it.m_shared == null)
                    continue;
                if (!IsArmor(it.m_shared))
                    continue;
                // Matching uses the drop prefab's name, not the item's display name.
                string prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
                var t = Match(prefab);
                if (t == null)
                    continue;
                // Mage pieces never enter Pieces, so they never complete an elemental set.
                if (t.Mage) { _magePieces++; continue; }
                Pieces[(int)t.Element]++;
            }
        }

        static int PiecesFor(SpellDef d)
        {
            if (d == null)
                return 0;
            // An element whose int value falls outside Pieces gets 0 pieces instead of an index
            // error.
            if (!d.IsHybrid)
                return d.Element < (Element)Pieces.Length ? Pieces[(int)d.Element] : 0;
            // Смешанное заклинание берёт лучший из наборов двух своих стихий
            int best = 0;
            // A hybrid spell takes the larger count, not the sum. With two fire and one ice piece,
            // a fire/ice hybrid counts 2 pieces and is not a full set.
            foreach (var e in new[] { d.HybA, d.HybB })
                best = Mathf.Max(best, Pieces[(int)e]);
            return best;
        }

        public static float PowerMult(SpellDef d)
        {
            Count(Player.m_localPlayer);
            // Example: three fire pieces and one mage piece give a fire spell 1 + 0.15 + 0.03 =
            // 1.18.
            return 1f + (float)PiecesFor(d) * PowerPerPiece + (float)_magePieces * MagePowerPerPiece;
        }

        public static float ManaMult(SpellDef d)
        {
            Count(Player.m_localPlayer);
            // The cost becomes 0.85 only at three or more pieces of the spell's element. Mage
            // pieces never lower mana cost.
            return PiecesFor(d) >= FullSet ? 1f - FullSetManaCut : 1f;
        }

        // Прибавка к восстановлению маны от вещей мага
        public static float RegenBonus(Player p)
        {
            Count(p);
            return _magePieces * MageRegenPerPiece;
        }

        // Число надетых тяжёлых вещей, чья стихия не родная (набор мага не в счёт)
        public static int HeavyForeign(Player p)
        {
            if (p == null || p.GetInventory() == null)
                return 0;
            // Without controller data, native is −1, so every heavy non-mage piece counts as
            // foreign.
            int native = MagicController.Instance != null && MagicController.Instance.Data != null
                                                                 ? MagicController.Instance.Data.native
                : -1;

            int n = 0;
            foreach (var it in p.GetInventory().GetEquippedItems())
            {
                if (it == null || it.m_shared == null || !IsArmor(it.m_shared))
                    continue;
                // A piece is heavy only if its movement modifier is below −0.001. Zero or positive
                // modifiers are skipped.
                if (it.m_shared.m_movementModifier >= -1e-3f)
                    continue;

                string prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
                Set t = Match(prefab);
                // Unmatched heavy pieces count as foreign and mage pieces never do. For example, a
                // heavy bronze chest counts only when the native element is not Fire.
                if (t == null || (!t.Mage && (int)t.Element != native))
                    n++;
            }

            return n;
        }

        // ── описание в статистике ──────────────────────────────────────────────────
        static string Mark => Lang.T(MarkRu, MarkEn);

        // Дописывает бонус в описание каждого предмета брони, но только один раз
        public static void Describe(ObjectDB db)
        {
            if (db == null || db.m_items == null)
                return;

            foreach (var go in db.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                    continue;

                var sh = drop.m_itemData.m_shared;
                if (!IsArmor(sh))
                    continue;
                // Already-tagged descriptions are left alone, so a second call adds nothing but
                // also never refreshes the language.
                if (sh.m_description != null && (sh.m_description.Contains(MarkRu) || sh.m_description.Contains(MarkEn)))
                    continue;

                // Matches on the ObjectDB GameObject name, whereas Count matches on the dropped
                // item's prefab name.
                var set = Match(go.name);
                // The native element is not known when tooltips are built, so the heavy line is
                // written conditionally for any heavy non-mage piece.
                bool heavyForeign = sh.m_movementModifier < -1e-3f
                                    && (set == null || !set.Mage);
                if (set == null)
                {
                    // Unmatched armour gets text only when it is heavy. Light unmatched pieces
                    // stay untouched.
                    if (heavyForeign)
                        sh.m_description = sh.m_description + "\n\n" + Mark + Lang.T(
                                               " тяжёлая: восстановление маны", " heavy: mana regen") + " <color=#d06050>−"
                                           + Mathf.RoundToInt(HeavyForeignRegenCut * 100f) + "%</color>";
                    continue;
                }

                string effect;
                // The percentages are rounded from the constants, so changing a constant changes
                // the tooltip. For example, 0.03 becomes "+3%".
                if (set.Mage)
                    effect = Lang.T("все стихии", "all elements") + " <color=orange>+"
                             + Mathf.RoundToInt(MagePowerPerPiece * 100f) + "%</color>" + Lang.T(" к силе, ", " power, ")
                             + Lang.T("восстановление маны", "mana regen") + " <color=orange>+"
                             + Mathf.RoundToInt(MageRegenPerPiece * 100f) + "%</color>"
                             + Lang.T(", мана с урона заклинаний +", ", mana from spell damage +")
                             + Mathf.RoundToInt(MageManaPerDamage * 100f) + "%" + Ward(MagePowerPerPiece, true);
                else
                    effect = SpellDefs.ElementName(set.Element).ToLowerInvariant() + " <color=orange>+"
                             + Mathf.RoundToInt(PowerPerPiece * 100f) + "%</color>"
                             + Lang.T(" к силе. Три вещи набора: заклинания стихии на ",
                                 " power. Three pieces of the set: the element's spells cost ")
                             + Mathf.RoundToInt(FullSetManaCut * 100f) + Lang.T("% дешевле",
                                 "% less") + Lang.T(", перезарядка −", ", cooldown −")
                             + Mathf.RoundToInt(FullSetCooldownCut * 100f) + "%" + Ward(PowerPerPiece);
                if (heavyForeign)
                    effect = effect + Lang.T("\nТяжёлая: если стихия не ваша, восстановление маны",
                                 "\nHeavy: unless it is your native element, mana regen") + " <color=#d06050>−"
                             + Mathf.RoundToInt(HeavyForeignRegenCut * 100f) + "%</color>";
                sh.m_description = sh.m_description + "\n\n" + Mark + " " + effect;
            }
        }

        /// <summary>
        /// With all set, the ward text covers every element (the mage wording); otherwise it covers
        /// only the set's element. The share is shown per piece.
        /// </summary>
        static string Ward(float share, bool all = false)
        {
            return (all ? Lang.T("\nЧужие заклинания слабее на ", "\nOthers' spells −")
                        : Lang.T("\nЧужие заклинания этой стихии слабее на ", "\nOthers' spells of this element −"))
                   + Mathf.RoundToInt(share * 100f) + Lang.T("% за вещь", "% per piece");
        }

        // After a language change: cut the old bonus text from armour and write it again (the
        // staves' own text starts with the same mark, and Staves.Relocalize writes it).
        public static void Relocalize()
        {
            var db = ObjectDB.instance;
            if (db == null || db.m_items == null)
                return;
            foreach (var go in db.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                var sh = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                if (sh == null || sh.m_description == null || !IsArmor(sh))
                    continue;
                // The Russian mark is searched first. Everything from the first match to the end
                // of the description is dropped, including any text appended after it.
                int i = sh.m_description.IndexOf("\n\n" + MarkRu);
                if (i < 0)
                    i = sh.m_description.IndexOf("\n\n" + MarkEn);
                if (i >= 0)
                    sh.m_description = sh.m_description.Substring(0, i);
            }
            // Writes the bonus text again in the current language, since the marks were just
            // removed.
            Describe(db);
        }

        // The set a prefab belongs to, for the galdrscan dump.
        public static string Describe(string prefab)
        {
            var s = Match(prefab);
            // Returns "-" for no set. Otherwise the enum's name is used, for example "Fire set".
            return s == null ? "-" : s.Mage ? "mage (all elements, regen)" : s.Element + " set";
        }

        // The element of a full set worn (-1 if none); mage = the mage pieces worn.
        public static int FullSetElement(Player p, out int mage)
        {
            // mage is filled even when no full set is found and −1 is returned.
            Count(p);
            mage = _magePieces;
            // Four armour slots hold one full set at most.
            for (int i = 0; i < Pieces.Length; i++)
                if (Pieces[i] >= FullSet)
                    return i;
            return -1;
        }

        public static float CooldownMult(SpellDef d)
        {
            Count(Player.m_localPlayer);
            // 0.9 for a spell whose element, or better hybrid half, has three or more pieces;
            // otherwise 1.
            return PiecesFor(d) >= FullSet ? 1f - FullSetCooldownCut : 1f;
        }

        // Another caster's spell against p: each piece of the set of the hit's element takes its
        // power share off, each mage piece its share off any spell, typed or not.
        public static float WardMult(Player p, DmgType? t)
        {
            Count(p);
            int n = 0;
            // Damage types map as Fire→Fire, Frost→Ice, Lightning→Lightning, and any other typed
            // hit→Dark. Life pieces therefore never ward, and a null type gets only the mage
            // reduction.
            if (t.HasValue)
                n = Pieces[(int)(t.Value == DmgType.Fire ? Element.Fire : t.Value == DmgType.Frost ? Element.Ice
                    : t.Value == DmgType.Lightning ? Element.Lightning : Element.Dark)];
            // Example: two ice pieces and one mage piece against a Frost hit give 1 − 0.10 − 0.03
            // = 0.87.
            return 1f - n * PowerPerPiece - _magePieces * MagePowerPerPiece;
        }

        // The local caster's spell hit an enemy: mage pieces turn a share of it into mana.
        public static void OnSpellDamage(CastContext c, float amount)
        {
            var mc = MagicController.Instance;
            // Only the local player's own hits with positive damage return mana.
            if (c == null || c.P == null || c.P != Player.m_localPlayer || mc == null || amount <= 0f)
                return;
            Count(c.P);
            if (_magePieces > 0)
                mc.Mana = Mathf.Min(mc.MaxMana(), mc.Mana + amount * _magePieces * MageManaPerDamage);
        }

        // Одна строка для статистики заклинания
        public static string Summary(SpellDef d)
        {
            float p = PowerMult(d), m = ManaMult(d);
            // Returns null when power and mana are both unchanged, with a small float tolerance.
            // Cooldown is never part of this line.
            if (p <= 1.0001f && m >= 0.9999f)
                return null;
            string s = Lang.T("Броня: сила +", "Armor: power +") + Mathf.RoundToInt((p - 1f) * 100f) + "%";
            // Example: three fire pieces on a fire spell give "Armor: power +15%, mana −15%".
            if (m < 0.9999f)
                s = s + Lang.T(", мана −", ", mana −") + Mathf.RoundToInt((1f - m) * 100f) + "%";
            return s;
        }
    }
}
