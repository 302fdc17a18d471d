/*
 * Defines the book item. SetupPrefab makes it a single-stack consumable with zero food values and
 * replaces its visuals with a model built from cubes. An item counts as the book by its prefab
 * name or its current display name. Each copy carries a short id in its custom data. While the
 * book lies in the world, OnStart, OnSave and OnLoad copy that id between the item and the network
 * object's ZDO. TryUse opens BookWindow for the local player, and Open marks that player as having
 * read the book.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// Гальдрабок — кожаная книга в кармане певца рун: прямо из инвентаря
    /// раскрывается на руках.
    /// </summary>
    public static class GuideBook
    {
        public const string PrefabName = "GaldrBook";
        public const string IdKey = "galdr_book";
        // Отметка о прочтении хранится у персонажа.
        public const string ReadKey = "galdr_book_read";

        public static string ItemName => Lang.T("Гальдрабок", "Galdrabók");
        /// <summary>
        /// The stable hash stays the same across runs, unlike string.GetHashCode.
        /// </summary>
        public static int Hash => StringExtensionMethods.GetStableHashCode(PrefabName);

        public static bool IsBook(ItemDrop.ItemData it)
        {
            if (it == null) return false;
            // Matches the prefab name first. Otherwise it compares against the display name in the
            // current language.
            if (it.m_dropPrefab != null && it.m_dropPrefab.name == PrefabName) return true;
            return it.m_shared != null && it.m_shared.m_name == ItemName;
        }

        public static string IdOf(ItemDrop.ItemData it)
            => it?.m_customData != null && it.m_customData.TryGetValue(IdKey, out var v) ? v : null;

        /// <summary>
        /// The first 12 hex characters of a GUID without dashes.
        /// </summary>
        public static string NewId() => System.Guid.NewGuid().ToString("N").Substring(0, 12);

        public static void SetupPrefab(GameObject go, ItemDrop drop, ItemDrop.ItemData.SharedData sh)
        {
            sh.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            sh.m_maxStackSize = 1;
            sh.m_weight = 1f;
            sh.m_value = 0;          // не продаётся
            sh.m_teleportable = true;
            // чтобы книга не могла стать едой при ошибочном потреблении
            sh.m_food = 0f;
            sh.m_foodStamina = 0f;
            sh.m_foodEitr = 0f;
            sh.m_consumeStatusEffect = null;
            sh.m_icons = new[] { BookArt.Icon() };
            // Turns off automatic removal for the dropped book.
            drop.m_autoDestroy = false;
            // A failure while building the model is only logged. The item settings above still
            // apply.
            try { BuildModel(go); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Гальдрабок: модель: " + e.Message); }
        }

        /// <summary>
        /// Своя модель книги: кожаные доски, страницы и золотой корешок,
        /// чуть тёплый отсвет. Отрисовка и коллайдеры префаба выключаются.
        /// </summary>
        private static void BuildModel(GameObject go)
        {
            Material baseMat = null;
            // The first shared material found becomes the base for every part. All original
            // renderers and colliders are turned off, so only the new model is seen.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (baseMat == null && r.sharedMaterial != null) baseMat = r.sharedMaterial;
                r.enabled = false;
            }
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;

            var model = new GameObject("GaldrBookModel");
            model.transform.SetParent(go.transform, false);
            model.transform.localPosition = new Vector3(0, 0.04f, 0);

            // масштаб префаба компенсируется, чтобы модель вышла задуманного размера
            var ps = go.transform.localScale;
            // Cancels the prefab's scale. For example, a scale of 0.5 gives the model 2, for a net
            // size of 1. Near-zero axes are skipped to avoid dividing by them.
            if (ps.x > 0.01f && ps.y > 0.01f && ps.z > 0.01f)
                model.transform.localScale = new Vector3(1 / ps.x, 1 / ps.y, 1 / ps.z);

            // A single box replaces the disabled colliders. It matches the 0.34 × 0.46 outline of
            // the boards.
            var hit = model.AddComponent<BoxCollider>();
            hit.size = new Vector3(0.34f, 0.08f, 0.46f);

            var leather = new Color(0.36f, 0.20f, 0.10f);
            var parchment = new Color(0.88f, 0.80f, 0.62f);
            var gold = new Color(0.85f, 0.64f, 0.28f);

            // These are the bottom board, the page block (nudged toward +X), the top board, and
            // the spine at the −X edge. The spine spans the full 0.078 thickness.
            Part(model, baseMat, true, leather * 0.9f, new Vector3(0, -0.030f, 0), new Vector3(0.34f, 0.016f, 0.46f));
            Part(model, baseMat, false, parchment, new Vector3(0.008f, 0.000f, 0), new Vector3(0.31f, 0.046f, 0.43f));
            Part(model, baseMat, true, leather, new Vector3(0, 0.031f, 0), new Vector3(0.34f, 0.016f, 0.46f));
            Part(model, baseMat, true, leather * 0.75f, new Vector3(-0.165f, 0.000f, 0), new Vector3(0.03f, 0.078f, 0.46f));

            // золотые уголки крышки
            foreach (var sx in new[] { -1f, 1f }) foreach (var sz in new[] { -1f, 1f })
                    Part(model, baseMat, false, gold, new Vector3(sx * 0.15f, 0.041f, sz * 0.205f),
                        new Vector3(0.05f, 0.006f, 0.05f), 45f);

            // три строчки рун на крышке
            Part(model, baseMat, false, gold, new Vector3(-0.02f, 0.041f, 0f), new Vector3(0.012f, 0.005f, 0.20f));
            Part(model, baseMat, false, gold, new Vector3(0.025f, 0.041f, 0.065f), new Vector3(0.012f, 0.005f, 0.10f), -55f);
            Part(model, baseMat, false, gold, new Vector3(0.025f, 0.041f, 0.005f), new Vector3(0.012f, 0.005f, 0.10f), -55f);

            // A clasp on the edge opposite the spine.
            Part(model, baseMat, false, gold * 0.9f, new Vector3(0.172f, 0, 0), new Vector3(0.012f, 0.06f, 0.06f));

            var lgo = new GameObject("GaldrBookLight");
            lgo.transform.SetParent(model.transform, false);
            lgo.transform.localPosition = new Vector3(0, 0.3f, 0);
            var l = lgo.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.68f, 0.32f);
            l.range = 2.6f;
            l.intensity = 1.1f;
            l.shadows = LightShadows.None;
        }

        private static void Part(GameObject parent, Material baseMat, bool keepTexture, Color color,
            Vector3 pos, Vector3 size, float yaw = 0f)
        {
            var p = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var col = p.GetComponent<Collider>();
            // Drops the cube's own collider, so the single box above is the only one.
            if (col != null) Object.DestroyImmediate(col);
            p.name = "part";
            p.transform.SetParent(parent.transform, false);
            p.transform.localPosition = pos;
            p.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            p.transform.localScale = size;
            var mr = p.GetComponent<MeshRenderer>();
            // Each part gets its own copy, so setting its colour leaves the base material
            // untouched. Without a base material, the part falls back to Standard.
            var m = baseMat != null ? new Material(baseMat) : new Material(Shader.Find("Standard"));
            if (!keepTexture && m.HasProperty("_MainTex")) m.mainTexture = null;  // без текстуры — чистый цвет
            if (m.HasProperty("_Color")) m.color = color;
            mr.sharedMaterial = m;
        }

        // ---- сохранение ----------------------------------------------------

        private static ZDO Zdo(ItemDrop d)
            => d != null && d.GetComponent<ZNetView>() is ZNetView v && v.IsValid() ? v.GetZDO() : null;

        private static bool IsBookDrop(ItemDrop d) => d != null && d.m_itemData != null && IsBook(d.m_itemData);

        public static void OnLoad(ItemDrop __instance)
        {
            try
            {
                if (!IsBookDrop(__instance)) return;
                var zdo = Zdo(__instance);
                if (zdo == null) return;
                // Restores the id from the ZDO into the item only when the ZDO holds one.
                var id = zdo.GetString(IdKey, "");
                if (!string.IsNullOrEmpty(id)) __instance.m_itemData.m_customData[IdKey] = id;
            }
            catch (System.Exception) { /* защитно */ }
        }

        public static void OnSave(ItemDrop __instance)
        {
            try
            {
                if (!IsBookDrop(__instance)) return;
                var zdo = Zdo(__instance);
                var id = IdOf(__instance.m_itemData);
                // Writes only when the value differs, so an unchanged id is not set again.
                if (zdo != null && !string.IsNullOrEmpty(id) && zdo.GetString(IdKey, "") != id)
                    zdo.Set(IdKey, id);
            }
            catch (System.Exception) { /* защитно */ }
        }

        public static void OnStart(ItemDrop __instance)
        {
            try
            {
                if (!IsBookDrop(__instance)) return;
                var view = __instance.GetComponent<ZNetView>();
                // Only the owner assigns the id, so a single client decides it.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                var id = IdOf(__instance.m_itemData);
                // The id comes from the item first, then from the ZDO, and a new one is made only
                // when both are empty.
                if (string.IsNullOrEmpty(id)) id = view.GetZDO().GetString(IdKey, "");
                if (string.IsNullOrEmpty(id)) id = NewId();
                __instance.m_itemData.m_customData[IdKey] = id;
                // Written to both places, so the save and load paths agree.
                view.GetZDO().Set(IdKey, id);
            }
            catch (System.Exception) { /* защитно */ }
        }

        // ---- чтение --------------------------------------------------------

        public static bool HasRead(Player p)
            => p != null && p.m_customData != null && p.m_customData.TryGetValue(ReadKey, out var v) && v == "1";

        /// <summary>
        /// Scans every inventory slot and stops at the first book.
        /// </summary>
        public static bool Carries(Player p)
        {
            if (p == null || p.GetInventory() == null) return false;
            foreach (var it in p.GetInventory().GetAllItems()) if (IsBook(it)) return true;
            return false;
        }

        public static void Open(Player p)
        {
            // Marks the book as read before the window opens.
            if (p != null && p.m_customData != null) p.m_customData[ReadKey] = "1";
            BookWindow.Open();
        }

        public static bool TryUse(Player p, ItemDrop.ItemData item)
        {
            if (!IsBook(item)) return false;
            // Only the local player gets a window and an id. Other players still return true.
            if (p == Player.m_localPlayer)
            {
                if (string.IsNullOrEmpty(IdOf(item))) item.m_customData[IdKey] = NewId();
                Open(p);
            }
            return true;
        }
    }
}
