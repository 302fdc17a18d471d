/*
 * Registers the mod's Harmony hooks on game methods and holds most of their handlers. Each target
 * and handler is looked up by name, and a failed lookup or patch only logs a warning, so the rest
 * of the mod still loads with that part disabled. Most handlers catch their own exceptions and
 * then let the original method run: prefixes return true, and postfixes leave the result alone.
 * While InputBlocked is true, postfixes on the ZInput readers turn keys, buttons and axes into
 * false, zero or Vector2.zero, except for reads made by Pad. DamagePatch passes a DamageState from
 * RPC_Damage's prefix to its postfix through Harmony's __state.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// Hooks into existing methods with Harmony patches.
    /// </summary>
    public static class Patches
    {
        /// <summary>
        /// Expects one Harmony instance and runs once from Plugin.Awake. Each line names the target
        /// type and method, then the prefix class and method, then the postfix class and method,
        /// with null for a side that is not used.
        /// </summary>
        public static void Apply(Harmony h)
        {
            Patch(h, typeof(Game), "Start", null, null, typeof(Patches), "GameStartPostfix");
            Patch(h, typeof(ZNetScene), "Awake", null, null, typeof(Patches), "ZNetSceneAwakePostfix");
            Patch(h, typeof(ObjectDB), "Awake", null, null, typeof(Patches), "ObjectDBPostfix");
            // The same postfix goes on Awake and on CopyOtherDB, so ManaFoods registers with an
            // ObjectDB that is filled either way.
            Patch(h, typeof(ObjectDB), "CopyOtherDB", null, null, typeof(Patches), "ObjectDBPostfix");
            // Prefix and postfix sit on the same method, so Harmony hands the DamageState made by
            // the prefix to the postfix of that call.
            Patch(h, typeof(Character), "RPC_Damage", typeof(DamagePatch), "Prefix", typeof(DamagePatch), "Postfix");
            Patch(h, typeof(Character), "Damage", typeof(Patches), "WeaponHitPrefix", null, null);
            Patch(h, typeof(RuneStone), "Interact", null, null, typeof(Patches), "RuneStonePostfix");
            Patch(h, typeof(GameCamera), "UpdateMouseCapture", typeof(Patches), "MouseCapturePrefix", null, null);
            // Both PlayerController.TakeInput and Player.TakeInput get the same postfix, so both
            // report no input while the mod's UI is open.
            Patch(h, typeof(PlayerController), "TakeInput", null, null, typeof(Patches), "TakeInputPostfix");
            Patch(h, typeof(Player), "TakeInput", null, null, typeof(Patches), "TakeInputPostfix");
            Patch(h, typeof(Player), "ConsumeItem", typeof(Patches), "ConsumeItemPrefix", null, null);
            Patch(h, typeof(Humanoid), "EquipItem", typeof(Patches), "EquipItemPrefix", null, null);
            Patch(h, typeof(Humanoid), "StartAttack", typeof(Patches), "StartAttackPrefix", null, null);
            Patch(h, typeof(Terminal), "InitTerminal", null, null, typeof(GaldrConsole), "Register");
            Patch(h, typeof(Menu), "Start", null, null, typeof(MenuButtons), "MenuStartPostfix");
            Patch(h, typeof(Character), "Awake", null, null, typeof(RuneFoe), "OnCharacterAwake");
            Patch(h, typeof(Character), "GetHoverName", null, null, typeof(RuneFoe), "HoverNamePostfix");
            Patch(h, typeof(Character), "GetHoverText", null, null, typeof(Summons), "HoverTextPostfix");
            PatchIsEnemy(h);

            Patch(h, typeof(Player), "UseHotbarItem", typeof(MagicController), "UseHotbarPrefix", null, null);
            Patch(h, typeof(Settings), "Awake", null, null, typeof(MenuButtons), "SettingsAwakePostfix");
            Patch(h, typeof(Container), "AddDefaultItems", null, null, typeof(ManaFoods), "OnChestFilled");
            Patch(h, typeof(ItemDrop), "Load", null, null, typeof(GuideBook), "OnLoad");
            Patch(h, typeof(ItemDrop), "Save", null, null, typeof(GuideBook), "OnSave");
            Patch(h, typeof(ItemDrop), "Start", null, null, typeof(GuideBook), "OnStart");

            // Every ApplyDamage(HitData, ...) declared on Character gets the prefix that may swallow vanilla ticks.
            int patchedDamage = 0;
            // DeclaredOnly limits the scan to overloads written on Character itself. Every
            // instance overload whose first parameter is HitData gets the same prefix.
            foreach (var m in typeof(Character).GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name != "ApplyDamage") continue;
                var ps = m.GetParameters();
                if (ps.Length == 0 || ps[0].ParameterType != typeof(HitData)) continue;
                try
                {
                    // ApplyDamagePrefix reads its arguments through __args, so this one prefix
                    // fits every overload signature.
                    h.Patch(m, prefix: new HarmonyMethod(AccessTools.Method(typeof(Patches), "ApplyDamagePrefix")));
                    patchedDamage++;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Character.ApplyDamage patch failed: " + e.Message); }
            }
            // A zero count means no overload matched or every patch attempt threw.
            if (patchedDamage == 0)
                Plugin.Log.LogWarning("Character.ApplyDamage not found — burn ticks won't be suppressed");

            // The ZInput hooks are the last patches applied.
            BlockGameInput(h);
        }

        // ------------------------------------------------------------------
        // The game does not see keys, the mouse, or a pad while the window is open: the ZInput reading methods are hooked.
        /// True while nobody must see the mouse or a key: a window is open, or a casting animation is still inside its input-blind time.
        public static bool InputBlocked
        {
            // Returns false when no MagicController exists, which is the case on a headless run
            // where Plugin never creates one.
            get
            {
                var mc = MagicController.Instance;
                // The comparison is inclusive. For example, with BlockInputUntilFrame = 1000,
                // frames up to and including 1000 are blocked and frame 1001 reads input again.
                return mc != null && (mc.UiOpen || Time.frameCount <= mc.BlockInputUntilFrame);
            }
        }

        private static void BlockGameInput(Harmony h)
        {
            // ZInput is looked up by name at runtime, so a missing type disables only this
            // feature.
            Type zinput = AccessTools.TypeByName("ZInput");
            if (zinput == null)
            {
                Plugin.Log.LogWarning("ZInput not found — the game will receive keys while the mod's window is open");
                return;
            }
            int n = 0;
            foreach (var m in zinput.GetMethods(BindingFlags.Public |
                                                BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // Open generic methods and abstract methods have no concrete body for Harmony to
                // patch, so they are skipped.
                if (m.IsGenericMethod || m.IsAbstract) continue;
                string name = m.Name;
                // Only methods that read buttons, keys, mouse buttons, joystick values, mouse
                // delta or the scroll wheel are considered.
                if (!(name.StartsWith("GetButton") || name.StartsWith("GetKey") || name.StartsWith("GetMouseButton") ||
                      name.StartsWith("GetJoy") || name == "GetMouseDelta" || name == "GetMouseScrollWheel" ||
                      name == "GetScrollWheel")) continue;
                string post = m.ReturnType == typeof(bool) ? "BlockBool"
                            : m.ReturnType == typeof(float) ? "BlockFloat"
                            : m.ReturnType == typeof(Vector2) ? "BlockVector2" : null;
                if (post == null) continue;
                try
                {
                    // Every overload that passes the filters gets its own copy of the same
                    // postfix.
                    h.Patch(m, postfix: new HarmonyMethod(AccessTools.Method(typeof(Patches), post)));
                    n++;
                    // Buttons read by name also get the pad module's postfix.
                    var ps = m.GetParameters();
                    // Only the one-string-parameter overloads of GetButton, GetButtonDown and
                    // GetButtonUp get Pad.BlockNamed. That is a second postfix on the same method,
                    // so it runs in addition to BlockBool.
                    if (m.ReturnType == typeof(bool) && ps.Length == 1 && ps[0].ParameterType == typeof(string) && ps[0].Name == "name" &&
                        (name == "GetButton" || name == "GetButtonDown" || name == "GetButtonUp"))
                        h.Patch(m, postfix: new HarmonyMethod(AccessTools.Method(typeof(Pad), "BlockNamed")));
                }
                catch (Exception e) { Plugin.Log.LogWarning("ZInput patch " + name + " failed: " + e.Message); }
            }
            // The count n includes only the Block* postfixes, not the extra Pad.BlockNamed
            // patches.
            Plugin.Log.LogInfo("Game input block: ZInput methods hooked: " + n);
        }

        /// <summary>
        /// Pad.Reading is checked so that the pad module's own reads pass through while everyone
        /// else sees false.
        /// </summary>
        private static void BlockBool(ref bool __result) { if (InputBlocked && !Pad.Reading) __result = false; } // the pad module's own reads pass
        private static void BlockFloat(ref float __result) { if (InputBlocked && !Pad.Reading) __result = 0f; }
        private static void BlockVector2(ref Vector2 __result) { if (InputBlocked && !Pad.Reading) __result = Vector2.zero; }

        /// <summary>Every character damage runs through here: the hit statistics and, while weapon runes
        /// are active, the weapon's rune effect.</summary>
        private static void WeaponHitPrefix(Character __instance, object[] __args)
        {
            // The hit statistics have their own try block, and their errors are dropped silently,
            // so a failure there still lets the rune effect run. The prefix returns void, so the
            // original Damage always runs.
            try { if (__args != null && __args.Length > 0) Stats.OnHit(__instance, __args[0] as HitData); }
            catch (Exception) {}
            try
            {
                // The rune effect applies only while WeaponRunes.Active is set and a first
                // argument exists. A first argument that is not HitData reaches OnDamage as null.
                if (!WeaponRunes.Active || __args == null || __args.Length == 0) return;
                WeaponRunes.OnDamage(__instance, __args[0] as HitData);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Weapon rune hit: " + e.Message); }
        }

        /// <summary>The owner-damage rules decide whether a vanilla damage tick goes through; anything else passes.</summary>
        private static bool ApplyDamagePrefix(Character __instance, object[] __args)
        {
            try
            {
                // Returning true runs the vanilla tick and returning false skips it. Missing
                // arguments, and any exception (via the catch), fall back to true.
                if (__args == null || __args.Length == 0) return true;
                // If the first argument is not a HitData, the tick runs. Otherwise OwnerDamage
                // decides.
                return !(__args[0] is HitData hit) || OwnerDamage.AllowVanillaTick(__instance, hit);
            }
            catch (Exception) { return true; }
        }

        // ------------------------------------------------------------------
        /// <summary>BaseAI.IsEnemy(a, b) gets the summons' postfix.</summary>
        private static void PatchIsEnemy(Harmony h)
        {
            try
            {
                // The explicit (Character, Character) signature selects the two-argument overload
                // of IsEnemy only.
                var m = AccessTools.Method(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) });
                if (m == null) { Plugin.Log.LogWarning("BaseAI.IsEnemy(a, b) not found — summons stay friendly in PvP"); return; }
                h.Patch(m, postfix: new HarmonyMethod(AccessTools.Method(typeof(Summons), "IsEnemyPostfix")));
            }
            catch (Exception e) { Plugin.Log.LogWarning("BaseAI.IsEnemy patch failed: " + e.Message); }
        }

        /// <summary>
        /// Passing null for pre or post leaves that side unpatched.
        /// </summary>
        private static void Patch(Harmony h, Type type, string method, Type preType, string pre, Type postType, string post)
        {
            try
            {
                var orig = AccessTools.Method(type, method);
                // A missing target is logged and skipped instead of throwing.
                if (orig == null)
                {
                    Plugin.Log.LogWarning("Method not found: " + type.Name + "." + method + " — this part of the mod is disabled");
                    return;
                }
                var preM = pre != null ? new HarmonyMethod(AccessTools.Method(preType, pre)) : null;
                var postM = post != null ? new HarmonyMethod(AccessTools.Method(postType, post)) : null;
                h.Patch(orig, prefix: preM, postfix: postM);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch " + type.Name + "." + method + " failed: " + e.Message); }
        }

        // ------------------------------------------------------------------
        /// <summary>Consuming an item: the guide book, the mod's drinks, and scrolls, notes and tricks are handled here;
        /// everything else goes to vanilla.</summary>
        private static bool ConsumeItemPrefix(Player __instance, object[] __args, ref bool __result)
        {
            try
            {
                // The code expects __args[0] to be the Inventory and __args[1] to be the item.
                // With fewer than two arguments, vanilla handles the item.
                if (__args == null || __args.Length < 2) return true;
                var item = __args[1] as ItemDrop.ItemData;
                // The guide book is used, but consumption is reported as false, so the original
                // method is skipped.
                if (GuideBook.TryUse(__instance, item)) { __result = false; return false; }
                // For a mod drink, the original is skipped and __result is set from drinkUsed.
                if (ManaFoods.TryDrink(__instance, __args[0] as Inventory, item, out bool drinkUsed)) { __result = drinkUsed; return false; }
                var def = ManaFoods.Of(item);
                // Only mod items of kind Scroll, Notes or Trick continue past this point. Other
                // mod items and all vanilla items go to the original method.
                if (def == null || (def.Kind != ManaFoods.Kind.Scroll && def.Kind != ManaFoods.Kind.Notes && def.Kind != ManaFoods.Kind.Trick)) return true;
                ManaFoods.TryRead(__instance, __args[0] as Inventory, item);
                // __result is true whatever TryRead does.
                __result = true;
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Mead of wisdom: " + e.Message); return true; }
        }

        /// <summary>While vanilla magic is removed, a player can't equip a vanilla magic item: staves (converted or already ours)
        /// equip as usual, vanilla magic is refused with a line in chat, and everything else goes the same way it always did.</summary>
        private static bool EquipItemPrefix(Humanoid __instance, object[] __args, ref bool __result)
        {
            try
            {
                // The setting is a float read against a 0.5 threshold. For example, 0 means
                // vanilla magic stays allowed and 1 means it is removed. Non-player characters are
                // never affected.
                if (!(__instance is Player) || GaldrConfig.RemoveVanillaMagic.Value < 0.5f) return true;
                var item = __args != null && __args.Length > 0 ? __args[0] as ItemDrop.ItemData : null;
                if (item == null || item.m_shared == null) return true;
                // The order matters. A staff that converts, or one already known to Staves, equips
                // normally before the vanilla-magic check is reached.
                if (Staves.Convert(item)) return true;
                if (Staves.Of(item) != null) return true;
                if (!Staves.IsVanillaMagic(item.m_shared)) return true;
                // The chat line goes only to the local player. For every player the equip is still
                // refused, through __result = false and a skipped original.
                if (__instance == Player.m_localPlayer) MagicController.Msg(Lang.T("patches.the_staff_is_silent"));
                __result = false;
                return false;
            }
            catch (Exception) { return true; }
        }

        /// <summary>While vanilla magic is removed, a blocked weapon doesn't start its attack. The setting is read on every attack.</summary>
        private static bool StartAttackPrefix(Humanoid __instance, ref bool __result)
        {
            try
            {
                // Because the setting is read on every call, changing it takes effect from the
                // next attack.
                if (GaldrConfig.RemoveVanillaMagic.Value < 0.5f || !Staves.BlockAttack(__instance)) return true;
                __result = false;
                return false;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Runs the registrations for ManaFoods, Staves and Altar, in that order, against each
        /// ZNetScene as it wakes.
        /// </summary>
        private static void ZNetSceneAwakePostfix(ZNetScene __instance)
        {
            ManaFoods.RegisterScene(__instance);
            Staves.RegisterScene(__instance);
            Altar.Register(__instance);
        }

        private static void ObjectDBPostfix(ObjectDB __instance) { ManaFoods.RegisterObjectDB(__instance); }

        private static void GameStartPostfix()
        {
            // ConfigSync is reset before network registration on every Game.Start.
            ConfigSync.Reset();
            Net.Register();
        }

        private static void RuneStonePostfix(object __instance, object[] __args)
        {
            try
            {
                // A missing or wrong-typed argument reaches Rewards as null for user, and pillage
                // defaults to false.
                var obj = __instance as Component;
                var user = __args != null && __args.Length > 0 ? __args[0] as Humanoid : null;
                // Pillage is true only when a second argument exists and is a bool set to true.
                bool pillage = __args != null && __args.Length > 1 && __args[1] is bool b && b;
                Rewards.OnRuneStone(obj, user, pillage);
            }
            catch (Exception e) { Plugin.Log.LogWarning("RuneStone: " + e.Message); }
        }

        /// <summary>While anything of ours is open, the mouse stays in our hands.</summary>
        private static bool MouseCapturePrefix()
        {
            // With no controller or no open UI, the game's own mouse capture runs.
            var mc = MagicController.Instance;
            if (mc == null || !mc.UiOpen) return true;
            Cursor.lockState = CursorLockMode.None;
            // The system cursor is hidden while the pad cursor is shown.
            Cursor.visible = !PadCursor.Visible;
            return false; // the game must not lock the mouse
        }

        private static void TakeInputPostfix(ref bool __result)
        {
            var mc = MagicController.Instance;
            // If no controller exists, the game's result is left unchanged.
            if (mc != null && mc.UiOpen) __result = false; // the character must not turn while the mouse aims
        }
    }

    // Carried from RPC_Damage's prefix to its postfix
    public class DamageState
    {
        /// <summary>
        /// OwnerDamage.Capture fills these fields in the prefix. Level, Biome and Boss keep their
        /// defaults of 1, 1 and -1 unless Capture sets them.
        /// </summary>
        public Vector3 Pos;
        public bool Tamed;
        public bool Owner;
        public bool WasAlive;
        public float HpBefore;
        public bool IsPlayer;
        public int Level = 1;
        public int Biome = 1;
        public int Boss = -1;
    }

    /// <summary>RPC_Damage's prefix/postfix hand the synced hit to the owner-damage rules before and after it lands.</summary>
    public static class DamagePatch
    {
        public static void Prefix(Character __instance, object[] __args, out DamageState __state)
        {
            // The state is created before the try block, so the postfix receives a non-null object
            // even when Capture throws.
            __state = new DamageState();
            try
            {
                var hit = FindHit(__args);
                OwnerDamage.Capture(__instance, __state, hit);
                // Capture runs even when no HitData is found. Before runs only with a hit.
                if (hit != null) OwnerDamage.Before(__instance, hit);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Damage (before): " + e.Message); }
        }

        public static void Postfix(Character __instance, object[] __args, DamageState __state)
        {
            try
            {
                // The hit is found again by scanning the arguments, the same way the prefix found
                // it.
                var hit = FindHit(__args);
                // After is skipped when no HitData is present.
                if (hit != null && __state != null) OwnerDamage.After(__instance, hit, __state);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Damage (after): " + e.Message); }
        }

        private static HitData FindHit(object[] args)
        {
            if (args == null) return null;
            // The match is by type, not by position, and the first HitData argument wins.
            foreach (var a in args) if (a is HitData h) return h;
            return null;
        }
    }
}
