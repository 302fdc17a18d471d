/*
 * Installs every Harmony hook of the mod and holds the small hook bodies. Apply patches named game
 * methods through Patch, which logs and skips a missing or failing target, so only that feature is
 * lost. It then patches each Character.ApplyDamage overload whose first parameter is HitData.
 * Last, it patches ZInput read methods so that, while MagicController's window is open or its
 * input block lasts, the game reads no keys, buttons, mouse or scroll. TakeInput and mouse capture
 * are also overridden while the window is open. Consume and equip prefixes divert mod items and
 * can refuse vanilla magic staffs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    public static class Patches
    {
        /// <summary>Пока окно мода открыто, игра не получает ввода: иначе пробел прыгает, а WASD двигает героя.</summary>
        public static bool InputBlocked
        {
            get
            {
                var m = MagicController.Instance;
                // A null controller means nothing is blocked; Plugin creates none on headless
                // instances. The frame check is inclusive: with BlockInputUntilFrame = 500, input
                // stays blocked through frame 500 and returns at frame 501.
                return m != null && (m.UiOpen || Time.frameCount <= m.BlockInputUntilFrame);
            }
        }

        public static void Apply(Harmony h)
        {
            Patch(h, typeof(Game), "Start", null, null, typeof(Patches), "GameStartPostfix");
            Patch(h, typeof(ZNetScene), "Awake", null, null, typeof(Patches), "ZNetSceneAwakePostfix");
            Patch(h, typeof(ObjectDB), "Awake", null, null, typeof(Patches), "ObjectDBPostfix");
            // The same postfix runs for both ways ObjectDB gets filled.
            Patch(h, typeof(ObjectDB), "CopyOtherDB", null, null, typeof(Patches), "ObjectDBPostfix");
            // The prefix and postfix must sit on the same method so Harmony can carry __state from
            // one to the other.
            Patch(h, typeof(Character), "RPC_Damage", typeof(DamagePatch), "Prefix", typeof(DamagePatch), "Postfix");
            Patch(h, typeof(RuneStone), "Interact", null, null, typeof(Patches), "RuneStonePostfix");
            // пока окно мода открыто, игра не должна освобождать мышь и курсор — иначе клики прыгают сквозь окно в мир
            Patch(h, typeof(GameCamera), "UpdateMouseCapture", typeof(Patches), "MouseCapturePrefix", null, null);
            // пока окно мода открыто, игра не получает ввода: иначе пробел прыгает, мышь бьёт, WASD двигает героя
            Patch(h, typeof(PlayerController), "TakeInput", null, null, typeof(Patches), "TakeInputPostfix");
            // Both TakeInput methods share one postfix that forces false while the window is open.
            Patch(h, typeof(Player), "TakeInput", null, null, typeof(Patches), "TakeInputPostfix");
            Patch(h, typeof(Player), "ConsumeItem", typeof(Patches), "ConsumeItemPrefix", null, null);
            Patch(h, typeof(Humanoid), "EquipItem", typeof(Patches), "EquipItemPrefix", null, null);
            Patch(h, typeof(Terminal), "InitTerminal", null, null, typeof(GaldrConsole), "Register");
            Patch(h, typeof(Menu), "Start", null, null, typeof(MenuButtons), "MenuStartPostfix");
            Patch(h, typeof(Character), "Awake", null, null, typeof(RuneFoe), "OnCharacterAwake");
            Patch(h, typeof(Character), "GetHoverName", null, null, typeof(RuneFoe), "HoverNamePostfix");
            Patch(h, typeof(Settings), "Awake", null, null, typeof(MenuButtons), "SettingsAwakePostfix");
            Patch(h, typeof(Container), "AddDefaultItems", null, null, typeof(ManaFoods), "OnChestFilled");
            Patch(h, typeof(ItemDrop), "Load", null, null, typeof(GuideBook), "OnLoad");
            Patch(h, typeof(ItemDrop), "Save", null, null, typeof(GuideBook), "OnSave");
            Patch(h, typeof(ItemDrop), "Start", null, null, typeof(GuideBook), "OnStart");
            // тики горения и яда идут через ApplyDamage в обход RPC_Damage — патчим все его перегрузки у Character
            int patchedApply = 0;
            // DeclaredOnly limits the search to methods declared on Character itself, not
            // inherited ones. Each overload with HitData as first parameter gets the same prefix.
            foreach (MethodInfo m in typeof(Character).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (m.Name != "ApplyDamage") continue;
                ParameterInfo[] pp = m.GetParameters();
                if (pp.Length == 0 || pp[0].ParameterType != typeof(HitData)) continue;
                try { h.Patch(m, prefix: new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(ApplyDamagePrefix)))); patchedApply++; }
                catch (Exception ex) { Plugin.Log.LogWarning("Патч Character.ApplyDamage не встал: " + ex.Message); }
            }
            // A warning is logged only when no overload at all could be patched.
            if (patchedApply == 0) Plugin.Log.LogWarning("Не найден Character.ApplyDamage — тики горения не будут гаситься");

            BlockGameInput(h);
        }

        // пока окно мода открыто, игра не должна получать ввода: иначе пробел прыгает, мышь бьёт, WASD двигает героя
        // — перехватываем методы чтения ввода в ZInput
        private static void BlockGameInput(Harmony h)
        {
            // ZInput is looked up by name at runtime. If it is absent, input blocking is skipped
            // with a warning and the other patches remain.
            Type zinput = AccessTools.TypeByName("ZInput");
            if (zinput == null) { Plugin.Log.LogWarning("ZInput не найден — игра будет получать клавиши при открытом окне мода"); return; }
            int patched = 0;
            foreach (MethodInfo m in zinput.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                // Open generic definitions and abstract methods have no single concrete body to
                // patch.
                if (m.IsGenericMethod || m.IsAbstract) continue;
                string name = m.Name;
                // Matches every method whose name starts with one of three prefixes, plus three
                // exact names.
                bool isInput = name.StartsWith("GetButton") || name.StartsWith("GetKey") || name.StartsWith("GetMouseButton")
                    || name == "GetMouseDelta" || name == "GetMouseScrollWheel" || name == "GetScrollWheel";
                if (!isInput) continue;
                string post = null;
                // The postfix is picked by return type. Matching methods with any other return
                // type stay unpatched.
                if (m.ReturnType == typeof(bool)) post = nameof(BlockBool);
                else if (m.ReturnType == typeof(float)) post = nameof(BlockFloat);
                else if (m.ReturnType == typeof(Vector2)) post = nameof(BlockVector2);
                if (post == null) continue;
                try { h.Patch(m, postfix: new HarmonyMethod(AccessTools.Method(typeof(Patches), post))); patched++; }
                catch (Exception ex) { Plugin.Log.LogWarning("Патч ZInput." + name + " не встал: " + ex.Message); }
            }
            Plugin.Log.LogInfo("Блокировка ввода игры: перехвачено методов ZInput: " + patched);
        }

        /// <summary>
        /// While Pad.Reading is true, the real value passes through even when input is blocked.
        /// </summary>
        private static void BlockBool(ref bool __result) { if (InputBlocked && !Pad.Reading) __result = false; }
        private static void BlockFloat(ref float __result) { if (InputBlocked && !Pad.Reading) __result = 0f; }
        private static void BlockVector2(ref Vector2 __result) { if (InputBlocked && !Pad.Reading) __result = Vector2.zero; }

        /// <summary>Решает, пропускать ли ванильный тик урона через ApplyDamage.</summary>
        private static bool ApplyDamagePrefix(Character __instance, object[] __args)
        {
            try
            {
                // A missing or non-HitData first argument lets the original run.
                if (__args == null || __args.Length == 0) return true;
                HitData hit = __args[0] as HitData;
                // Returning false from this prefix makes Harmony skip the original ApplyDamage
                // call for that tick.
                return hit == null || OwnerDamage.AllowVanillaTick(__instance, hit);
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// A null hook name means no hook of that kind. Any failure is logged and only this one
        /// patch is skipped.
        /// </summary>
        private static void Patch(Harmony h, Type type, string method, Type preType, string pre, Type postType, string post)
        {
            try
            {
                MethodInfo target = AccessTools.Method(type, method);
                if (target == null)
                {
                    Plugin.Log.LogWarning("Не найден метод " + type.Name + "." + method + " — эта часть мода отключена");
                    return;
                }
                HarmonyMethod hp = pre != null ? new HarmonyMethod(AccessTools.Method(preType, pre)) : null;
                HarmonyMethod hs = post != null ? new HarmonyMethod(AccessTools.Method(postType, post)) : null;
                h.Patch(target, prefix: hp, postfix: hs);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Патч " + type.Name + "." + method + " не встал: " + ex.Message);
            }
        }

        // книги, напитки и свитки мода используются своим путём вместо ванильного ConsumeItem
        private static bool ConsumeItemPrefix(Player __instance, object[] __args, ref bool __result)
        {
            try
            {
                // Argument 0 is taken as the Inventory and argument 1 as the item.
                if (__args == null || __args.Length < 2) return true;
                var item = __args[1] as ItemDrop.ItemData;
                // A book handled by GuideBook skips vanilla consumption and reports that nothing
                // was consumed.
                if (GuideBook.TryUse(__instance, item)) { __result = false; return false; }

                // For a mod drink, the reported result follows usedMead.
                if (ManaFoods.TryDrink(__instance, __args[0] as Inventory, item, out bool usedMead)) { __result = usedMead; return false; }

                ManaFoods.Def food = ManaFoods.Of(item);
                // Scrolls, notes and tricks always take the mod's reading path. They report
                // success without checking what TryRead returned.
                if (food != null && (food.Kind == ManaFoods.Kind.Scroll || food.Kind == ManaFoods.Kind.Notes || food.Kind == ManaFoods.Kind.Trick))
                {
                    ManaFoods.TryRead(__instance, __args[0] as Inventory, item);
                    __result = true;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Мёд мудрости: " + ex.Message);
                return true;
            }
        }

        // при включённой настройке игрок не может экипировать посохи ванильной магии (стихийной и кровавой)
        private static bool EquipItemPrefix(Humanoid __instance, object[] __args, ref bool __result)
        {
            try
            {
                // The setting works as a toggle: 0.5 or more turns blocking on. Non-player
                // characters are never affected.
                if (!(__instance is Player) || GaldrConfig.RemoveVanillaMagic.Value < 0.5f) return true;
                ItemDrop.ItemData item = __args != null && __args.Length > 0 ? __args[0] as ItemDrop.ItemData : null;
                if (item == null || item.m_shared == null) return true;
                Skills.SkillType st = item.m_shared.m_skillType;
                if (st != Skills.SkillType.ElementalMagic && st != Skills.SkillType.BloodMagic) return true;
                // Only the local player sees the message, but any Player is refused the staff.
                if (__instance == Player.m_localPlayer) MagicController.Msg(Lang.T("Посох молчит", "The staff is silent"));
                __result = false;
                return false;
            }
            catch (Exception) { return true; }
        }

        private static void ZNetSceneAwakePostfix(ZNetScene __instance) { ManaFoods.RegisterScene(__instance); Altar.Register(__instance); }
        private static void ObjectDBPostfix(ObjectDB __instance) { ManaFoods.RegisterObjectDB(__instance); }

        private static void GameStartPostfix() { ConfigSync.Reset(); Net.Register(); }

        private static void RuneStonePostfix(object __instance, object[] __args)
        {
            try
            {
                Component comp = __instance as Component;
                Humanoid user = __args != null && __args.Length > 0 ? __args[0] as Humanoid : null;
                // Hold is true only when a second argument exists and is a boxed true. It is false
                // when that argument is missing or of another type.
                bool hold = __args != null && __args.Length > 1 && __args[1] is bool && (bool)__args[1];
                Rewards.OnRuneStone(comp, user, hold);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("RuneStone: " + ex.Message); }
        }

        private static bool MouseCapturePrefix()
        {
            var m = MagicController.Instance;
            if (m == null || !m.UiOpen) return true;
            // The cursor is freed and the original capture logic is skipped each frame the window
            // is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false; // с окном мода открытым камера не решает за нас, отпускать ли курсор
        }

        private static void TakeInputPostfix(ref bool __result)
        {
            var m = MagicController.Instance;
            // Unlike InputBlocked, this checks only UiOpen and ignores BlockInputUntilFrame.
            if (m != null && m.UiOpen) __result = false;
        }
    }
}
