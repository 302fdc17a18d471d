/*
 * Wraps the routed RPC system for the mod. Register binds each RPC name to its handler, each
 * sender packs its arguments into a ZPackage in a fixed order, and the matching On handler reads
 * them back in that same order. Every send targets 0L, which addresses every peer, so the same
 * handler path applies each effect everywhere. Handlers catch exceptions and log a warning, so a
 * malformed package is dropped. Trailing fields such as the effect's caster and the kill's
 * position and assist share are read only if bytes remain in the package.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// Routed RPCs for visual effects, status effects, kill credit and
    /// config sync, each sent to every peer.
    /// </summary>
    public static class Net
    {
        public const string RpcFx = "Galdr_Fx";
        public const string RpcEffect = "Galdr_Effect";
        public const string RpcKill = "Galdr_Kill";
        public const string RpcCfgReq = "Galdr_CfgReq";
        public const string RpcCfg = "Galdr_Cfg";

        public static void Register()
        {
            // Nothing is registered while ZRoutedRpc.instance is null, so a call made before it
            // exists has no effect.
            ZRoutedRpc r = ZRoutedRpc.instance;
            if (r == null) return;
            TryRegister(r, RpcFx, OnFx);
            TryRegister(r, RpcEffect, OnEffect);
            TryRegister(r, RpcKill, OnKill);
            TryRegister(r, RpcCfgReq, ConfigSync.OnRequest);
            TryRegister(r, RpcCfg, ConfigSync.OnConfig);
            TryRegister(r, Reactions.Rpc, Reactions.OnMark);
            TryRegister(r, "Galdr_Books", BookKeeper.OnReport);
            TryRegister(r, "Galdr_BookGift", BookKeeper.OnGift);
        }

        /// <summary>
        /// A failed registration is logged rather than thrown, so the remaining names are still
        /// registered.
        /// </summary>
        private static void TryRegister(ZRoutedRpc r, string name, System.Action<long, ZPackage> f)
        {
            try
            {
                r.Register<ZPackage>(name, f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("RPC " + name + ": " + e.Message);
            }
        }

        // ---------------- sending ----------------

        private static void Send(string rpc, ZPackage pkg)
        {
            if (ZRoutedRpc.instance == null) return;
            // A target of 0L sends the call to every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, rpc, pkg);
        }

        public static void Fx(FxType type, string spellId, Vector3 a, Vector3 b,
                              float f1 = 0f, float f2 = 0f, float f3 = 0f,
                              Character attach = null, int id = 0, Character attach2 = null)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((int)type);
            pkg.Write(spellId ?? "");
            pkg.Write(a);
            pkg.Write(b);
            pkg.Write(f1); pkg.Write(f2); pkg.Write(f3);
            // Attached characters travel as network IDs, with ZDOID.None meaning none. Receivers
            // resolve them through FindCharacter, which gives null for None.
            pkg.Write(attach != null ? attach.GetZDOID() : ZDOID.None);
            pkg.Write(attach2 != null ? attach2.GetZDOID() : ZDOID.None);
            pkg.Write(id);
            Send(RpcFx, pkg);
        }

        private static void OnFx(long sender, ZPackage pkg)
        {
            try
            {
                // Fields are read in exactly the order Fx wrote them. Changing one side without
                // the other misreads every later field.
                FxType type = (FxType)pkg.ReadInt();
                string spell = pkg.ReadString();
                Vector3 a = pkg.ReadVector3();
                Vector3 b = pkg.ReadVector3();
                float f1 = pkg.ReadSingle(), f2 = pkg.ReadSingle(), f3 = pkg.ReadSingle();
                ZDOID an = pkg.ReadZDOID();
                ZDOID an2 = pkg.ReadZDOID();
                int id = pkg.ReadInt();
                // The whole package is read before this check. When Plugin.IsHeadless() reports
                // true, nothing is played.
                if (Plugin.IsHeadless()) return;
                Character c = FindCharacter(an);
                Character c2 = FindCharacter(an2);
                Visuals.Play(type, SpellDefs.Get(spell), a, b, f1, f2, f3, c, id, c2);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Fx: " + e.Message); }
        }

        public static void Effect(Character target, EffectType type, float duration, float value)
        {
            if (target == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(target.GetZDOID());
            pkg.Write((int)type);
            pkg.Write(duration);
            pkg.Write(value);
            // Who applied it, so the target can count them as an attacker.
            pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
            Send(RpcEffect, pkg);
        }

        private static void OnEffect(long sender, ZPackage pkg)
        {
            try
            {
                ZDOID id = pkg.ReadZDOID();
                EffectType type = (EffectType)pkg.ReadInt();
                float duration = pkg.ReadSingle();
                float value = pkg.ReadSingle();
                // The caster field is optional. A package that ends after value yields 0, which
                // turns off attacker credit below.
                long caster = pkg.GetPos() < pkg.Size() ? pkg.ReadLong() : 0L;
                Character target = FindCharacter(id);
                if (target == null) return;
                ZNetView view = target.GetComponent<ZNetView>();
                // Only the owner of the target's network object applies the effect. Every peer
                // receives the RPC, but the effect is applied once.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                GaldrStatus st = GaldrStatus.Of(target);
                st.Apply(type, duration, value);
                // Attacker credit goes only to non-player targets, and only for curse,
                // damage-over-time and root effects, each with weight 1.
                if (caster != 0 && !target.IsPlayer())
                {
                    if (type == EffectType.Curse || type == EffectType.Dot || type == EffectType.Root)
                        st.AddAttacker(caster, 1f);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Effect: " + e.Message); }
        }

        /// <summary>
        /// Attackers maps player ID to damage share. It is written as a count followed by pairs, so
        /// the receiver knows how many pairs to read.
        /// </summary>
        public static void Kill(Dictionary<long, float> attackers, int biome, int level, int boss,
                                Vector3 pos, float assistShare)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(attackers.Count);
            foreach (KeyValuePair<long, float> kv in attackers)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            pkg.Write(biome);
            pkg.Write(level);
            pkg.Write(boss);
            pkg.Write(pos);
            pkg.Write(assistShare);
            Send(RpcKill, pkg);
        }

        private static void OnKill(long sender, ZPackage pkg)
        {
            try
            {
                int n = pkg.ReadInt();
                Player local = Player.m_localPlayer;
                long me = local != null ? local.GetPlayerID() : 0L;
                float share = 0f;
                for (int i = 0; i < n; i++)
                {
                    long pid = pkg.ReadLong();
                    float s = pkg.ReadSingle();
                    // Keeps the largest share among entries for the local player. Players who are
                    // not listed get 0 unless the assist rule below applies.
                    if (pid == me && s > share) share = s;
                }
                int biome = pkg.ReadInt();
                int level = pkg.ReadInt();
                int boss = pkg.ReadInt();
                // Returns only after biome, level and boss are read. With no local player there is
                // no one to reward.
                if (local == null) return;
                // Position and assist share are optional trailing fields. Example: with
                // Rewards.Active, an unlisted player 20 units from the kill has a squared distance
                // of 400, which is under 900, so they get the assist share. At 35 units they get
                // nothing.
                if (pkg.GetPos() < pkg.Size())
                {
                    Vector3 pos = pkg.ReadVector3();
                    float assist = pkg.ReadSingle();
                    if (Rewards.Active && (local.transform.position - pos).sqrMagnitude < 30f * 30f)
                        share = Mathf.Max(share, assist);
                }
                if (share > 0) Rewards.OnKill(share, biome, level, boss);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Kill: " + e.Message); }
        }

        /// <summary>
        /// Returns null for ZDOID.None, when no scene is loaded, or when the instance is not
        /// present locally or has no Character.
        /// </summary>
        public static Character FindCharacter(ZDOID id)
        {
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            GameObject go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }
    }
}
