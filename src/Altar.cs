/*
 * Builds a rune altar piece by cloning the guard_stone prefab under an inactive holder that
 * survives scene loads. The clone loses its PrivateArea components and gets a new name, a
 * recoloured icon, a workbench requirement and a resource cost. Register then adds it to
 * ZNetScene's prefab list and name-hash table and to the Hammer's build pieces. Placed altars join
 * a shared static list while enabled, which Near scans for proximity checks. Interacting opens the
 * rune tree, and using a non-boss trophy consumes it for a biome-based reward.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// The rune altar: the buildable place of the tree. Physically a clone of the
    /// guard stone — the vanilla model, its PrivateArea removed.
    /// </summary>
    public static class Altar
    {
        public const string PrefabName = "galdr_runealtar";

        /// <summary>
        /// The clone is parented under the inactive holder, so the template itself never becomes
        /// active. Its GaldrAltar therefore never runs OnEnable and never enters the live list.
        /// </summary>
        private static GameObject _prefab, _holder;

        /// <summary>The altar's icon for the tree surface — set only once the prefab exists.</summary>
        public static Sprite Icon()
        {
            Piece p = _prefab != null ? _prefab.GetComponent<Piece>() : null;
            return p != null ? p.m_icon : null;
        }

        // --- registration (Piece.Awake reads the prefab's shared data, so build + add happen together) ---

        public static void Register(ZNetScene zs)
        {
            if (zs == null) return;
            try
            {
                // Build runs only once, but the prefab is checked again because Build returns
                // without a prefab when guard_stone is missing.
                if (_prefab == null) Build(zs);
                if (_prefab == null) return;
                // The Contains check keeps repeated Register calls from adding the prefab twice.
                if (!zs.m_prefabs.Contains(_prefab)) zs.m_prefabs.Add(_prefab);
                // The name table is reached by reflection and keyed by the name's stable hash, so
                // lookups by PrefabName resolve. If the field is absent, only the list
                // registration happens.
                System.Reflection.FieldInfo fi = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
                Dictionary<int, GameObject> named = fi != null ? fi.GetValue(zs) as Dictionary<int, GameObject> : null;
                if (named != null) named[PrefabName.GetStableHashCode()] = _prefab;
                AddToHammer(zs);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Altar: " + e); }
        }

        private static ItemDrop Item(ZNetScene zs, string name)
        {
            GameObject g = zs.GetPrefab(name);
            return g != null ? g.GetComponent<ItemDrop>() : null;
        }

        private static void Build(ZNetScene zs)
        {
            GameObject stone = zs.GetPrefab("guard_stone");
            if (stone == null) { Plugin.Log.LogWarning("Altar: guard_stone model not found"); return; }
            _holder = new GameObject("GaldrPrefabs");
            _holder.SetActive(false);   // Instantiate-only template
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            _prefab = UnityEngine.Object.Instantiate(stone, _holder.transform);
            _prefab.name = PrefabName;
            // DestroyImmediate removes the components now rather than at frame end, so they are
            // already gone when the prefab is registered. Passing true includes the inactive
            // children.
            foreach (PrivateArea pa in _prefab.GetComponentsInChildren<PrivateArea>(true))
                UnityEngine.Object.DestroyImmediate(pa);

            Piece piece = _prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = Lang.T("treewindow.rune_altar");
                piece.m_description = Lang.T("altar.a_stone_that_remembers_the");
                if (piece.m_icon != null)
                    piece.m_icon = GameArt.Recolor(piece.m_icon, "altar",
                        new Color(1f, 0.72f, 0.35f), 0.55f, new Color(1f, 0.6f, 0.2f, 0.85f), 1.6f);
                GameObject wb = zs.GetPrefab("piece_workbench");
                piece.m_craftingStation = wb != null ? wb.GetComponent<CraftingStation>() : null;
                // Add skips items that cannot be found, so the cost may end up with fewer than
                // four entries.
                var reqs = new List<Piece.Requirement>();
                Add(reqs, Item(zs, "Stone"), 20);
                Add(reqs, Item(zs, "Flint"), 5);
                Add(reqs, Item(zs, "Resin"), 10);
                Add(reqs, Item(zs, "TrophyEikthyr"), 1);
                piece.m_resources = reqs.ToArray();
            }
            _prefab.AddComponent<GaldrAltar>();
            Plugin.Log.LogInfo("Altar: piece created");
        }

        private static void Add(List<Piece.Requirement> list, ItemDrop item, int amount)
        {
            if (item == null) return;
            // Each requirement is marked recoverable.
            list.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
        }

        private static void AddToHammer(ZNetScene zs)
        {
            ItemDrop hammer = Item(zs, "Hammer");
            PieceTable table = hammer != null && hammer.m_itemData != null && hammer.m_itemData.m_shared != null
                ? hammer.m_itemData.m_shared.m_buildPieces : null;
            if (table == null) { Plugin.Log.LogWarning("Altar: hammer piece table not found"); return; }
            // Like the prefab list, the table check stops repeated calls from adding duplicates.
            if (!table.m_pieces.Contains(_prefab)) table.m_pieces.Add(_prefab);
        }

        /// <summary>Is any live altar within the given radius (plus one metre)?</summary>
        public static bool Near(Vector3 pos, float radius)
        {
            // Squared distances are compared. For a radius of 10, r is 11 and the limit is 121.
            float r = radius + 1f;
            // Iterating backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = GaldrAltar.Live.Count - 1; i >= 0; i--)
            {
                GaldrAltar a = GaldrAltar.Live[i];
                // Destroyed Unity objects compare equal to null, so stale entries are pruned here.
                if (a == null) { GaldrAltar.Live.RemoveAt(i); continue; }
                // Altars whose net view is missing or invalid are skipped but kept in the list.
                if (a.Nv == null || !a.Nv.IsValid()) continue;
                if ((a.transform.position - pos).sqrMagnitude <= r * r) return true;
            }
            return false;
        }
    }

    /// <summary>The placed altar: its live instance, for "are you at the altar" checks.</summary>
    public class GaldrAltar : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Shared by every instance and maintained only by OnEnable and OnDisable.
        /// </summary>
        public static readonly List<GaldrAltar> Live = new List<GaldrAltar>();
        public ZNetView Nv;

        private void OnEnable()
        {
            Nv = GetComponent<ZNetView>();
            // The Contains check prevents a duplicate entry if the component is enabled again.
            if (!Live.Contains(this)) Live.Add(this);
        }

        private void OnDisable()
        {
            Live.Remove(this);
        }

        /// <summary>E on the altar: opens the rune tree for the local player.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold presses are ignored, and only the local player can open the tree.
            if (hold || user != (Humanoid)Player.m_localPlayer) return false;
            MagicController mc = MagicController.Instance;
            if (mc == null) return false;
            mc.OpenTree();
            return true;
        }

        /// <summary>Boss trophies the altar will not take.</summary>
        private static readonly string[] BossTrophies = {
            "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen",
            "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader"
        };

        /// <summary>A trophy used on the altar is consumed for a reward by its biome;
        /// the first trophy of a kind pays the first-time multiplier, later ones the
        /// repeat multiplier. Boss trophies are refused.</summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            Player lp = user as Player;
            if (lp == null || lp != Player.m_localPlayer || item == null || item.m_shared == null) return false;
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) return false;
            MagicController mc = MagicController.Instance;
            if (mc == null || mc.Data == null) return false;
            // The drop prefab name is the key, with the shared item name as the fallback. The same
            // key checks boss trophies, looks up the biome and records first uses.
            string key = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
            if (Array.IndexOf(BossTrophies, key) >= 0)
            {
                lp.Message(MessageHud.MessageType.Center, Lang.T("altar.the_altar_will_not_accept"));
                // The refusal returns true, so the use counts as handled while the trophy stays in
                // the inventory.
                return true;
            }
            int biome = MobBiome.OfName(key);
            // A key with no known biome is paid as biome 1.
            if (biome < 0) biome = 1;               // unknown beast
            // First-ness is decided before the key is recorded. The first use of a key pays
            // KillReward times TrophyFirstMult, and every later use of that key pays KillReward
            // times TrophyRepeatMult.
            bool first = !mc.Data.trophies.Contains(key);
            float pts = GaldrConfig.KillReward(biome)
                * (first ? GaldrConfig.TrophyFirstMult.Value : GaldrConfig.TrophyRepeatMult.Value);
            if (first) mc.Data.trophies.Add(key);
            lp.GetInventory().RemoveOneItem(item);
            Rewards.Add(pts, Lang.T(first ? "altar.new_trophy" : "altar.trophy"), "trophy");
            mc.MarkDirty();
            // Any failure of the effect is swallowed, so the reward still stands and the method
            // returns true.
            try { Net.Fx(FxType.Cast, "", transform.position + Vector3.up * 0.2f, Vector3.zero, 0f, 0f, 0f, null); }
            catch { }
            return true;
        }


        public string GetHoverText()
        {
            // When Localization is not ready, plain key labels are used instead.
            string use = Localization.instance != null ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>]") : "[E]";
            string slots = Localization.instance != null ? Localization.instance.Localize("[<color=yellow><b>1-8</b></color>]") : "[1-8]";
            return Lang.F("altar.hover", use, slots);
        }

        public string GetHoverName() { return Lang.T("treewindow.rune_altar"); }

        public float GetHoverOffset() { return 0f; }
    }
}
