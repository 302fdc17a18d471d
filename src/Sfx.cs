/*
 * Plays spell and interface sounds by spawning game prefabs, looked up by name, at a position.
 * Cast maps each spell kind to prefab names that are tried in order. Play creates the first one
 * found through an EffectList. PlaySoft and Upgrade instead instantiate through Spawn, which
 * scales volume and pitch. Echo adds indoor repeats, which FxEcho replays with falling volume and
 * pitch before removing itself.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Galdr;

public static class Sfx
{
    /// <summary>
    /// Inactive, persistent parent for new copies; because it is inactive, a copy made under it
    /// stays inactive until Spawn detaches it to the scene root.
    /// </summary>
    private static GameObject _hold;

    /// <summary>
    /// Each array is a fallback chain: the first name that resolves to a prefab plays. Kinds absent
    /// here play nothing, and ForCast then returns false.
    /// </summary>
    private static readonly Dictionary<SpellKind, string[]> Cast = new()
    {
        { SpellKind.FireBolt, new[] { "sfx_firestaff_launch" } },
        { SpellKind.Ignite, new[] { "sfx_imp_fireball_launch", "sfx_firestaff_launch" } },
        { SpellKind.Explosion, new[] { "sfx_staff_grenade_cast", "sfx_firestaff_launch" } },
        { SpellKind.FireWall, new[] { "sfx_fader_firewall_start", "sfx_FireAddFuel" } },
        { SpellKind.Meteor, new[] { "sfx_fader_spawn_meteor_ambience", "sfx_firestaff_launch" } },
        { SpellKind.Spark, new[] { "sfx_StaffLightning_fire", "sfx_staff_lightning_fire" } },
        { SpellKind.Chain, new[] { "sfx_staffthunderblood_cast", "sfx_StaffLightning_fire" } },
        { SpellKind.Blink, new[] { "sfx_StaffLightning_charge", "sfx_staff_lightning_charge" } },
        { SpellKind.ThunderNova, new[] { "sfx_staffthunderblood_thunder", "sfx_StaffLightning_fire" } },
        { SpellKind.ThorsWrath, new[] { "sfx_staffthunderblood_thunder" } },
        { SpellKind.IceShard, new[] { "sfx_icestaff_start" } },
        { SpellKind.FrostCone, new[] { "sfx_dragon_coldbreath_start", "sfx_icestaff_start" } },
        { SpellKind.Freeze, new[] { "sfx_Frost_Start", "sfx_dverger_ice_aoe_start" } },
        { SpellKind.IceArmor, new[] { "sfx_stafffrostorbs_shield_spawn", "sfx_stafffrostorbs_cast" } },
        { SpellKind.EternalWinter, new[] { "sfx_frozenking_frozentwirl_coldvortex", "sfx_dverger_ice_aoe_start" } },
        { SpellKind.Curse, new[] { "sfx_wraith_attack", "sfx_ghost_attack" } },
        { SpellKind.Drain, new[] { "sfx_tick_attack_drain", "sfx_wraith_attack" } },
        { SpellKind.Fear, new[] { "sfx_wraith_alerted", "sfx_ghost_alert" } },
        { SpellKind.SummonDraugr, new[] { "sfx_staffspiritcaller_summon", "sfx_skull_summon_skeleton" } },
        { SpellKind.HelGate, new[] { "sfx_OpenPortal", "sfx_frozenking_spirit_summon" } },
        { SpellKind.Heal, new[] { "sfx_greydwarf_shaman_heal", "sfx_Potion_health_Start" } },
        { SpellKind.Regen, new[] { "sfx_dverger_heal_start", "sfx_Potion_health_Start" } },
        { SpellKind.Ward, new[] { "sfx_shieldgenerator_startup", "sfx_stafffrostorbs_shield_spawn" } },
        { SpellKind.Cleanse, new[] { "sfx_Potion_health_Start", "sfx_dverger_heal_finish" } },
        { SpellKind.Resurrect, new[] { "sfx_dverger_heal_finish", "sfx_Potion_health_large" } },
        { SpellKind.FireStorm, new[] { "sfx_fader_firebreath_in", "sfx_fader_firewall_start" } },
        { SpellKind.IceStorm, new[] { "sfx_frozenking_chainflurry_coldvortex", "sfx_dverger_ice_aoe_start" } },
        { SpellKind.HelChains, new[] { "sfx_staff_elder_root_swing", "sfx_weapons_nature_root" } },
        { SpellKind.SoulHarvest, new[] { "sfx_staffspiritcaller_cast", "sfx_frozenking_spirit_summon" } },
        { SpellKind.Phoenix, new[] { "sfx_fader_firewall_fireburst", "sfx_dverger_heal_finish" } },
        { SpellKind.BlessFire, new[] { "sfx_Potion_fireresist_Start" } },
        { SpellKind.BlessIce, new[] { "sfx_Potion_frostresist_Start" } },
        { SpellKind.BlessLife, new[] { "sfx_Potion_health_Start" } },
        { SpellKind.BlessLightning, new[] { "sfx_staff_lightning_charge", "sfx_StaffLightning_charge" } },
        { SpellKind.BlessDark, new[] { "sfx_wraith_idle", "sfx_ghost_idle" } }
    };

    public static readonly string[] Fizzle = { "sfx_writhan_fizz", "sfx_bomblava_fail" };
    public static readonly string[] Listen = { "sfx_Potion_eitr_minor", "sfx_WishbonePing_near" };
    public static readonly string[] MeteorImpact = { "sfx_fader_spawn_meteor_impact", "sfx_bombdynamite_explosion" };
    public static readonly string[] SkyThunder = { "sfx_staffthunderblood_thunder" };
    public static readonly string[] Shatter = { "sfx_ice_destroyed", "sfx_malicious_ice_break" };

    public static readonly string[] Carve =
        { "sfx_gui_craftitem_workbench_end", "sfx_offering" };

    /// <summary>
    /// Result of the last Upgrade call: either the prefab names joined with commas, or "fallback "
    /// followed by the Carve names. It reads "-" until the first call.
    /// </summary>
    public static string LastUpgrade = "-";

    public static void Upgrade()
    {
        var pl = Player.m_localPlayer;
        if (pl == null) return;
        var used = new StringBuilder();
        try
        {
            var list = pl.m_skillLevelupEffects;
            if (list != null && list.m_effectPrefabs != null)
                foreach (var e in list.m_effectPrefabs)
                {
                    // Skips disabled or empty entries, and prefabs with no ZSFX anywhere in them,
                    // including inactive children, so only effects that make a sound are spawned.
                    if (e == null || !e.m_enabled || e.m_prefab == null) continue;
                    if (e.m_prefab.GetComponentInChildren<ZSFX>(true) == null) continue;
                    // soundOnly hides renderers and lights, so only the audio of the level-up
                    // effect plays, at 0.8 volume and one unit above the player.
                    if (Spawn(e.m_prefab, pl.transform.position + Vector3.up, 0.8f, 1f, true))
                        used.Append(used.Length > 0 ? ", " : "").Append(e.m_prefab.name);
                }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Sound upgrade: " + ex.Message); }
        // Runs when nothing spawned: the list was missing, no entry had sound, or an exception
        // stopped the loop.
        if (used.Length == 0) { Near(Carve, 0.8f, 1f); LastUpgrade = "fallback " + string.Join(" / ", Carve); }
        else LastUpgrade = used.ToString();
    }

    public static void Near(string[] names, float vol, float pitch)
    {
        var pl = Player.m_localPlayer;
        if (pl == null) return;
        // Any exception is swallowed, so a failed sound does not interrupt the caller.
        try { PlaySoft(names, pl.transform.position + Vector3.up, vol, pitch); } catch { }
    }

    /// <summary>
    /// Returns false when d is null, when its kind has no entry, or when no listed prefab could be
    /// created.
    /// </summary>
    public static bool ForCast(SpellDef d, Vector3 pos) =>
        d != null && Cast.TryGetValue(d.Kind, out var n) && Play(n, pos);

    public static void Echo(SpellDef d, Vector3 pos)
    {
        if (d == null || !Cast.TryGetValue(d.Kind, out var n)) return;
        Echo(n, pos);
    }

    public static void Echo(string[] names, Vector3 pos)
    {
        // Outside an interior nothing is created, so echoes happen only indoors.
        if (names == null || !Character.InInterior(pos)) return;
        new GameObject("GaldrEcho") { transform = { position = pos } }
            .AddComponent<FxEcho>().Names = names;
    }

    /// <summary>
    /// Unlike Play, goes through Spawn, so vol and pitch scale the ZSFX ranges. It stops at the
    /// first name that spawns.
    /// </summary>
    public static bool PlaySoft(string[] names, Vector3 pos, float vol, float pitch)
    {
        if (names == null || ZNetScene.instance == null) return false;
        foreach (var n in names)
        {
            var pf = ZNetScene.instance.GetPrefab(n);
            if (pf != null && Spawn(pf, pos, vol, pitch, false)) return true;
        }
        return false;
    }

    private static bool Spawn(GameObject pf, Vector3 pos, float vol, float pitch, bool soundOnly)
    {
        if (_hold == null) { _hold = new GameObject("GaldrSfxHold"); _hold.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_hold); }
        // The old value is restored in finally, so an exception cannot leave the flag set for
        // later instantiations.
        var was = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try
        {
            var go = UnityEngine.Object.Instantiate(pf, _hold.transform);
            foreach (var zs in go.GetComponentsInChildren<ZSFX>(true))
            {
                // Both ends of each range are scaled. For example, vol 0.55 turns a 0.8–1.0 volume
                // range into 0.44–0.55.
                zs.m_minVol *= vol; zs.m_maxVol *= vol;
                zs.m_minPitch *= pitch; zs.m_maxPitch *= pitch;
                zs.m_maxConcurrentSources = 0;
                // With playOnAwake set, the sound starts once the copy leaves the inactive holder
                // and becomes active.
                zs.m_playOnAwake = true;
            }
            if (soundOnly)
            {
                foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                foreach (var lt in go.GetComponentsInChildren<Light>(true)) lt.enabled = false;
            }
            // Detaching from _hold is the step that activates the copy.
            go.transform.SetParent(null, false);
            go.transform.position = pos;
            // Copies without their own TimedDestruction are removed after 6 seconds; the others
            // rely on that component.
            if (go.GetComponent<TimedDestruction>() == null) UnityEngine.Object.Destroy(go, 6f);
            return true;
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Sound " + pf.name + ": " + ex.Message); return false; }
        finally { ZNetView.m_forceDisableInit = was; }
    }

    /// <summary>
    /// Builds a one-entry EffectList for each name in turn, so the prefab keeps its own volume and
    /// pitch. A missing prefab or a logged exception moves on to the next name, and the first
    /// success returns true.
    /// </summary>
    public static bool Play(string[] names, Vector3 pos)
    {
        if (names == null || ZNetScene.instance == null) return false;
        foreach (var n in names)
        {
            var pf = ZNetScene.instance.GetPrefab(n);
            if (pf == null) continue;
            var was = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                var list = new EffectList();
                list.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = pf, m_enabled = true } };
                list.Create(pos, Quaternion.identity, null, 1f, -1, ZDOID.None);
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Sound " + n + ": " + ex.Message); }
            finally { ZNetView.m_forceDisableInit = was; }
        }
        return false;
    }
}

public class FxEcho : MonoBehaviour
{
    public string[] Names;
    /// <summary>
    /// At, Vol and Pitch are parallel. Repeat i plays At[i] seconds after creation, so the first
    /// echo comes at 0.32 s with volume 0.55 and pitch 0.97, and the last at 1.15 s with 0.16 and
    /// 0.91.
    /// </summary>
    private static readonly float[] At = { 0.32f, 0.70f, 1.15f };
    private static readonly float[] Vol = { 0.55f, 0.32f, 0.16f };
    private static readonly float[] Pitch = { 0.97f, 0.94f, 0.91f };
    private float _t;
    private int _n;

    private void Update()
    {
        _t += Time.deltaTime;
        // At most one repeat plays per frame. A long frame delays the later repeats instead of
        // stacking them.
        if (_n < At.Length && _t >= At[_n])
        {
            Sfx.PlaySoft(Names, transform.position, Vol[_n], Pitch[_n]);
            _n++;
        }
        // After the third repeat _n reaches 3, so the object is destroyed in that same frame.
        if (_n >= At.Length) Destroy(gameObject);
    }
}
