/*
 * A Harmony prefix and postfix pair for Character.RPC_Damage, attached in Patches.Apply. The
 * prefix creates a DamageState before damage lands. It hands that state and the hit to
 * OwnerDamage.Capture and Before. Harmony then passes the same state to the postfix, which calls
 * OwnerDamage.After. Exceptions are only logged, and the original method always runs.
 */
using System;
using HarmonyLib;

namespace Galdr
{
    /// <summary>Состояние удара, снятое ДО нанесения урона.</summary>
    public class DamageState
    {
        public UnityEngine.Vector3 Pos;
        public bool Tamed, Owner, WasAlive;
        public float HpBefore;
        public bool IsPlayer;
        /// <summary>
        /// Any field that Capture does not set keeps these defaults.
        /// </summary>
        public int Level = 1, Biome = 1, Boss = -1;
    }

    public static class DamagePatch
    {
        public static void Prefix(Character __instance, object[] __args, out DamageState __state)
        {
            // The state is created before the try, so the postfix receives an object even if
            // capture throws.
            __state = new DamageState();
            try
            {
                HitData hit = FindHit(__args);
                // Capture runs even with a null hit, while Before and After need one.
                OwnerDamage.Capture(__instance, __state, hit);
                if (hit != null) OwnerDamage.Before(__instance, hit);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Урон (до): " + ex.Message); }
        }

        public static void Postfix(Character __instance, object[] __args, DamageState __state)
        {
            try
            {
                HitData hit = FindHit(__args);
                if (hit != null && __state != null) OwnerDamage.After(__instance, hit, __state);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Урон (после): " + ex.Message); }
        }

        private static HitData FindHit(object[] args)
        {
            if (args == null) return null;
            // The arguments arrive as object[], so the first HitData found by type is used.
            foreach (object a in args) if (a is HitData h) return h;
            return null;
        }
    }
}
