/*
 * Defines the mod's routed RPC names, registers a handler for each, and pairs every sender with a
 * receiver that reads the package back field by field in the order it was written. Fx, Effect and
 * Kill build a ZPackage and broadcast it with target 0. On each peer, OnFx, OnEffect and OnKill
 * turn ZDOIDs back into live characters through FindCharacter and pass the data to visuals, status
 * effects or rewards. Register does nothing until ZRoutedRpc.instance exists. Every handler wraps
 * its reads in try/catch, so a short or malformed package only logs a warning.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Galdr;

public static class Net
{
    public const string RpcFx = "Galdr_Fx";
    // Far beyond this nobody sees the effect, so it is not drawn.
    private const float FxCull = 160f;
    public const string RpcEffect = "Galdr_Effect";
    public const string RpcKill = "Galdr_Kill";
    public const string RpcCfgReq = "Galdr_CfgReq";
    public const string RpcCfg = "Galdr_Cfg";

    public static void Register()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc == null) return;
        TryRegister(rpc, RpcFx, OnFx);
        TryRegister(rpc, RpcEffect, OnEffect);
        TryRegister(rpc, RpcKill, OnKill);
        TryRegister(rpc, RpcCfgReq, ConfigSync.OnRequest);
        TryRegister(rpc, RpcCfg, ConfigSync.OnConfig);
        // Mark, Combo, Books and BookGift are registered by literal strings; Reactions also
        // declares constants for the first two, so renaming one side alone breaks the pairing.
        TryRegister(rpc, "Galdr_Mark", Reactions.OnMark);
        TryRegister(rpc, "Galdr_Combo", Reactions.OnCombo);
        TryRegister(rpc, "Galdr_Books", BookKeeper.OnReport);
        TryRegister(rpc, "Galdr_BookGift", BookKeeper.OnGift);
    }

    private static void TryRegister(ZRoutedRpc r, string name, System.Action<long, ZPackage> f)
    {
        // If this RPC name is already taken by another mod, not having it is not worth disabling the mod.
        try { r.Register(name, f); }
        catch (System.Exception e) { Plugin.Log.LogWarning("RPC " + name + ": " + e.Message); }
    }

    /// <summary>
    /// Target 0 broadcasts to every peer; without a routed RPC instance the message is dropped.
    /// </summary>
    private static void Send(string rpc, ZPackage pkg)
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(0, rpc, pkg);
    }

    /// <summary>
    /// The field order here is the wire format that OnFx reads back, so adding or moving a field
    /// must be mirrored there. A null spell id is sent as an empty string, and a missing character
    /// as ZDOID.None.
    /// </summary>
    public static void Fx(
        FxType type,
        string spellId,
        Vector3 a,
        Vector3 b,
        float f1 = 0,
        float f2 = 0,
        float f3 = 0,
        Character attach = null,
        int id = 0,
        Character attach2 = null)
    {
        var pkg = new ZPackage();
        pkg.Write((int)type);
        pkg.Write(spellId ?? "");
        pkg.Write(a);
        pkg.Write(b);
        pkg.Write(f1);
        pkg.Write(f2);
        pkg.Write(f3);
        pkg.Write(attach != null ? attach.GetZDOID() : ZDOID.None);
        pkg.Write(attach2 != null ? attach2.GetZDOID() : ZDOID.None);
        pkg.Write(id);
        Send(RpcFx, pkg);
    }

    private static void OnFx(long sender, ZPackage pkg)
    {
        try
        {
            var type = (FxType)pkg.ReadInt();
            string spellId = pkg.ReadString();
            Vector3 a = pkg.ReadVector3();
            Vector3 b = pkg.ReadVector3();
            float f1 = pkg.ReadSingle();
            float f2 = pkg.ReadSingle();
            float f3 = pkg.ReadSingle();
            ZDOID attach = pkg.ReadZDOID();
            ZDOID attach2 = pkg.ReadZDOID();
            int id = pkg.ReadInt();

            // All fields are read first; a headless process then stops, since it has nothing to
            // draw.
            if (Plugin.IsHeadless()) return;
            var local = Player.m_localPlayer;
            // An effect attached to nothing and far from both of its points is skipped.
            if (local != null && attach == default && attach2 == default &&
                (a - local.transform.position).sqrMagnitude > FxCull * FxCull &&
                (b - local.transform.position).sqrMagnitude > FxCull * FxCull) return;
            // A character that is not instantiated on this client resolves to null and is passed
            // on as null.
            Character attachTo = FindCharacter(attach);
            Character attachTo2 = FindCharacter(attach2);
            Visuals.Play(type, SpellDefs.Get(spellId), a, b, f1, f2, f3, attachTo, id, attachTo2);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Fx: " + e.Message); }
    }

    /// <summary>
    /// The local player's id goes last as the caster, so the receiver can scale control magic
    /// between players and credit the kill. It is 0 when there is no local player. The target's
    /// owner applies the effect in OnEffect.
    /// </summary>
    public static void Effect(Character target, EffectType type, float duration, float value)
    {
        if (target == null) return;
        var pkg = new ZPackage();
        pkg.Write(target.GetZDOID());
        pkg.Write((int)type);
        pkg.Write(duration);
        pkg.Write(value);
        pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
        Send(RpcEffect, pkg);
    }

    private static void OnEffect(long sender, ZPackage pkg)
    {
        try
        {
            ZDOID id = pkg.ReadZDOID();
            var type = (EffectType)pkg.ReadInt();
            float duration = pkg.ReadSingle();
            float value = pkg.ReadSingle();
            // Older senders do not append the caster's id.
            long from = pkg.GetPos() < pkg.Size() ? pkg.ReadLong() : 0L;

            Character target = FindCharacter(id);
            if (target == null) return;

            // Only the owner of the target applies the effect.
            var view = target.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var status = GaldrStatus.Of(target);

            // Control magic aimed at another player lasts only as long as the server allows.
            if (target is Player victim && from != 0 && (type == EffectType.Slow || type == EffectType.Root || type == EffectType.Curse) &&
                from != victim.GetPlayerID()) duration *= Mathf.Clamp01(GaldrConfig.PvpControl.Value);
            // Example: with PvpControl at 0.5, a 6 s root on another player becomes 3 s and makes
            // them immune to roots until 7 s from now (3 + 4). A second root inside that window
            // becomes a slow of value 0.6, keeping the already scaled duration.
            if (target is Player pvp && from != 0 && pvp.GetPlayerID() != from && type == EffectType.Root)
            {
                // A player who was rooted a moment ago is only slowed.
                if (Time.time < status.RootImmuneUntil) { type = EffectType.Slow; value = 0.6f; }
                else status.RootImmuneUntil = Time.time + duration + 4;
            }

            status.Apply(type, duration, value);
            // Whoever is behind this effect gets a share of what the kill pays.
            if (from != 0 && !target.IsPlayer() && (type == EffectType.Curse || type == EffectType.Burn || type == EffectType.Root)) status.AddAttacker(from, 1f);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Effect: " + e.Message); }
    }

    /// <summary>
    /// The position and assist share are written after the fixed fields, and OnKill reads them only
    /// when bytes remain.
    /// </summary>
    public static void Kill(Dictionary<long, float> attackers, int biome, int level, int boss, Vector3 pos, float assistShare)
    {
        var pkg = new ZPackage();
        pkg.Write(attackers.Count);
        foreach (var p in attackers)
        {
            pkg.Write(p.Key);
            pkg.Write(p.Value);
        }
        pkg.Write(biome);
        pkg.Write(level);
        pkg.Write(boss);
        pkg.Write(pos);
        pkg.Write(assistShare);
        Send(RpcKill, pkg);
    }

    /// <summary>
    /// Every peer must read the whole attacker list to reach the trailing fields. It keeps the
    /// highest weight listed under its own id; for example, entries me 0.4, other 1, me 0.7 give
    /// credit 0.7. With no local player, me is 0.
    /// </summary>
    private static void OnKill(long sender, ZPackage pkg)
    {
        try
        {
            int count = pkg.ReadInt();
            var local = Player.m_localPlayer;
            long me = local != null ? local.GetPlayerID() : 0;
            float credit = 0f;
            for (int i = 0; i < count; i++)
            {
                long id = pkg.ReadLong();
                float w = pkg.ReadSingle();
                if (id == me && w > credit) credit = w;
            }
            int biome = pkg.ReadInt();
            int level = pkg.ReadInt();
            int boss = pkg.ReadInt();
            if (local == null) return;
            if (pkg.GetPos() < pkg.Size())
            {
                Vector3 killPos = pkg.ReadVector3();
                float assistShare = pkg.ReadSingle();
                // While Rewards.Active, a player within 30 m of the kill is paid at least the
                // assist share even when not listed, so credit 0 with share 0.25 becomes 0.25.
                if (Rewards.Active && (local.transform.position - killPos).sqrMagnitude < 30 * 30)
                    credit = Mathf.Max(credit, assistShare);
            }
            // A credit of 0 or less pays nothing.
            if (credit > 0) Rewards.OnKill(credit, biome, level, boss);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Kill: " + e.Message); }
    }

    /// <summary>
    /// Returns null for the default id, before the scene exists, when the object is not
    /// instantiated here, or when it has no Character component.
    /// </summary>
    public static Character FindCharacter(ZDOID id)
    {
        if (id == default || ZNetScene.instance == null) return null;
        var go = ZNetScene.instance.FindInstance(id);
        return go ? go.GetComponent<Character>() : null;
    }
}
