/*
 * Adds a buildable rune altar to the game. Build clones the guard_stone prefab, removes its
 * PrivateArea components and gives it new text, a recoloured icon, a workbench requirement, a
 * resource cost and a GaldrAltar component. Register needs a live ZNetScene: it builds the prefab
 * once, then adds it to the scene's prefab list, its name-hash lookup and the Hammer's build
 * table. GaldrAltar handles player use: interacting opens the magic tree through MagicController,
 * and offering a non-boss trophy consumes it for experience, recorded per trophy in that
 * controller's data.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Galdr;

public static class Altar
{
    /// <summary>
    /// Becomes the clone's object name, and its stable hash is the key in ZNetScene's named-prefab
    /// lookup, so it must not clash with another prefab name.
    /// </summary>
    public const string PrefabName = "galdr_runealtar";

    /// <summary>
    /// Built once by Build and reused by every later Register call; stays null if guard_stone was
    /// missing, in which case Icon also returns null.
    /// </summary>
    private static GameObject _prefab;
    /// <summary>
    /// Inactive parent kept across scene loads, so the clone held under it stays inactive in the
    /// hierarchy instead of living in the world.
    /// </summary>
    private static GameObject _holder;

    public static Sprite Icon()
    {
        var p = _prefab != null ? _prefab.GetComponent<Piece>() : null;
        return p != null ? p.m_icon : null;
    }

    /// <summary>
    /// Can run repeatedly: the list and build table are checked with Contains and the dictionary
    /// slot is overwritten, so repeats add no duplicates. Any exception is logged as a warning
    /// rather than thrown.
    /// </summary>
    public static void Register(ZNetScene zs)
    {
        if (zs == null) return;
        try
        {
            if (_prefab == null) Build(zs);
            if (_prefab == null) return;

            if (!zs.m_prefabs.Contains(_prefab)) zs.m_prefabs.Add(_prefab);

            // m_namedPrefabs is read by reflection; if the field is not found, only the lookup
            // step is skipped and the hammer step still runs.
            var f = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            var dict = f?.GetValue(zs) as Dictionary<int, GameObject>;
            if (dict != null) dict[_prefab.name.GetStableHashCode()] = _prefab;

            AddToHammer(zs);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Алтарь: " + e);
        }
    }

    private static ItemDrop Item(ZNetScene zs, string name)
    {
        var p = zs.GetPrefab(name);
        return p != null ? p.GetComponent<ItemDrop>() : null;
    }

    private static void Build(ZNetScene zs)
    {
        var src = zs.GetPrefab("guard_stone");
        if (src == null)
        {
            Plugin.Log.LogWarning("Алтарь: модель guard_stone не найдена");
            return;
        }

        _holder = new GameObject("GaldrPrefabs");
        _holder.SetActive(false);
        Object.DontDestroyOnLoad(_holder);

        _prefab = Object.Instantiate(src, _holder.transform);
        _prefab.name = PrefabName;

        // Passing true also reaches PrivateArea components on inactive children, so the ward
        // behaviour of the source model is removed throughout.
        foreach (var pa in _prefab.GetComponentsInChildren<PrivateArea>(true)) Object.DestroyImmediate(pa);

        var piece = _prefab.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_name = Lang.T("Рунный алтарь", "Rune Altar");
            piece.m_description = Lang.T(
                "Камень, что помнит руны. Здесь возлагают трофеи и отрекаются от выученного.",
                "A stone that remembers the runes. Here trophies are laid down and learning is undone.");

            if (piece.m_icon != null)
                piece.m_icon = GameArt.Recolor(piece.m_icon, "altar",
                    new Color(1f, 0.72f, 0.35f), 0.55f, new Color(1f, 0.6f, 0.2f, 0.85f), 1.6f);

            var wbPrefab = zs.GetPrefab("piece_workbench");
            piece.m_craftingStation = wbPrefab != null ? wbPrefab.GetComponent<CraftingStation>() : null;

            // Add skips any item the scene cannot find, so the cost can end up with fewer than
            // four entries.
            var req = new List<Piece.Requirement>();
            Add(req, Item(zs, "Stone"), 20);
            Add(req, Item(zs, "Flint"), 5);
            Add(req, Item(zs, "Resin"), 10);
            // after the first boss trophy — soft gate
            Add(req, Item(zs, "TrophyEikthyr"), 1);
            piece.m_resources = req.ToArray();
        }

        _prefab.AddComponent<GaldrAltar>();
        Plugin.Log.LogInfo("Алтарь: постройка создана");
    }

    private static void Add(List<Piece.Requirement> list, ItemDrop item, int amount)
    {
        if (item == null) return;
        list.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
    }

    private static void AddToHammer(ZNetScene zs)
    {
        var hammer = Item(zs, "Hammer");
        var table = hammer != null && hammer.m_itemData != null && hammer.m_itemData.m_shared != null
            ? hammer.m_itemData.m_shared.m_buildPieces
            : null;
        if (table == null)
        {
            Plugin.Log.LogWarning("Алтарь: таблица построек молота не найдена");
            return;
        }
        // The Contains check keeps repeated Register calls from listing the altar twice in the
        // hammer menu.
        if (!table.m_pieces.Contains(_prefab)) table.m_pieces.Add(_prefab);
    }

    // Is there an altar near this point?
    public static bool Near(Vector3 pos, float radius)
    {
        // The ~0 mask covers every layer and triggers are included, so any collider on the altar
        // or on one of its children counts.
        foreach (var c in Physics.OverlapSphere(pos, radius, ~0, QueryTriggerInteraction.Collide))
            if (c != null && c.GetComponentInParent<GaldrAltar>() != null) return true;
        return false;
    }
}

public class GaldrAltar : MonoBehaviour, Interactable, Hoverable
{
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a tap by the local player opens the tree; holding the key or a call for another
        // humanoid returns false.
        if (hold || user != Player.m_localPlayer) return false;

        var mc = MagicController.Instance;
        if (mc == null) return false;

        mc.OpenTree();
        return true;
    }

    /// <summary>
    /// Prefab names of trophies the altar refuses.
    /// </summary>
    private static readonly string[] BossTrophies =
    {
        "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen",
        "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader"
    };

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        var p = user as Player;
        if (p == null || p != Player.m_localPlayer || item == null || item.m_shared == null)
            return false;

        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) return false;

        var mc = MagicController.Instance;
        if (mc == null || mc.Data == null) return false;

        // This name is the identity used for the boss check, the biome lookup and the record of
        // offered trophies; the shared name is used only when no drop prefab is linked.
        var key = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;

        // Returning true marks the use as handled, so the refused trophy is neither placed nor
        // removed from the inventory.
        if (System.Array.IndexOf(BossTrophies, key) >= 0)
        {
            p.Message(MessageHud.MessageType.Center,
                Lang.T("Алтарь не примет трофей Павшего", "The altar will not accept the trophy of a Forsaken"));
            return true; // don't place the trophy
        }

        var biome = MobBiome.OfName(key);
        // A negative result means no known biome, and such trophies are rewarded as biome 1.
        if (biome < 0) biome = 1;

        // first is read before the key is added, so only the first offering of each trophy uses
        // TrophyFirstMult. For example, if KillReward returned 10 and the multipliers were 3 and
        // 0.5, a first offering would give 30 and each later one 5.
        bool first = !mc.Data.trophies.Contains(key);
        float xp = GaldrConfig.KillReward(biome) *
                   (first ? GaldrConfig.TrophyFirstMult.Value : GaldrConfig.TrophyRepeatMult.Value);
        if (first) mc.Data.trophies.Add(key);

        p.GetInventory().RemoveOneItem(item);
        Rewards.Add(xp, first ? Lang.T("новый трофей", "new trophy") : Lang.T("трофей", "trophy"));
        mc.MarkDirty();

        // The effect is wrapped so a failure there cannot throw after the trophy is removed and
        // the reward granted.
        try { Net.Fx(FxType.Cast, "", transform.position + Vector3.up * 0.2f, Vector3.zero, 0f, 0f, 0f, null); }
        catch { }

        return true;
    }

    public string GetHoverText()
    {
        string key = Localization.instance != null ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>]") : "[E]";
        // Keys 1-8 are shown because a trophy is offered by using it from the hotbar while
        // hovering the altar, which reaches UseItem.
        string hks = Localization.instance != null ? Localization.instance.Localize("[<color=yellow><b>1-8</b></color>]") : "[1-8]";
        return Lang.T("Рунный алтарь", "Rune Altar") + "\n" + key + Lang.T(" Гальдр\n", " Galdr\n")
             + hks + Lang.T(" Возложить трофей", " Offer a trophy");
    }

    public string GetHoverName() => Lang.T("Рунный алтарь", "Rune Altar");
    public float GetHoverOffset() => 0f;
}
