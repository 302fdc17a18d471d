/*
 * Builds uGUI elements for screen overlays. Where it can, it clones pieces of the game's own
 * inventory window; otherwise it draws plain fallbacks. Find reads the live InventoryGui, partly
 * through reflection on its fields, and caches templates for buttons, text, headers, inventory
 * slots, requirement rows and tooltips. The builders call Find first and then copy whatever was
 * cached. Most builders position through Place, which uses a top-left, y-down layout. Text is
 * written by reflection so the same calls work for legacy Text and TextMeshPro, and GuiBar is
 * reached by type name without a compile-time reference.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Galdr
{
    public static class UiKit
    {
        /// <summary>
        /// Reading this property triggers a search if one is due, and it is true only when a
        /// body-text template was found; other templates may still be missing.
        /// </summary>
        public static bool HasTemplates { get { Find(); return _textTemplate != null; } }

        /// <summary>
        /// Shared palette used by the builders below and available to callers for their own tints.
        /// </summary>
        public static readonly Color Gold = new Color(1f, 0.79f, 0.37f);
        // тот же оранжевый, что и в теге <color=orange>
        public static readonly Color Orange = new Color(1f, 0.647f, 0f);
        public const string OrangeTag = "<color=orange>";
        public static readonly Color TextLight = new Color(0.93f, 0.89f, 0.8f);
        public static readonly Color TextDim = new Color(0.66f, 0.61f, 0.52f);
        public static readonly Color Bad = new Color(0.95f, 0.36f, 0.27f);
        public static readonly Color Good = new Color(0.6f, 0.88f, 0.45f);
        public static readonly Color Engrave = new Color(0.86f, 0.76f, 0.58f);

        /// <summary>
        /// The search state: _searched with _searchedGui lets Find run once per InventoryGui
        /// instance, and a destroyed window compares equal to null under Unity's rules, which makes
        /// the next call search again.
        /// </summary>
        private static bool _searched;
        private static InventoryGui _searchedGui;
        private static Sprite _panelSprite;
        /// <summary>
        /// These defaults stand until Find accepts a panel image that is dark enough.
        /// </summary>
        private static Image.Type _panelType = Image.Type.Sliced;
        private static Color _panelColor = Color.white;
        private static GameObject _buttonTemplate;
        private static GameObject _textTemplate;
        private static GameObject _titleTemplate;
        private static GameObject _headerTemplate;
        private static GameObject _slotPrefab;
        private static GameObject _reqTemplate;
        private static GameObject _tooltipPrefab;
        private static Sprite _insetSprite;
        private static Color _insetColor = Color.white;
        /// <summary>
        /// The default button label colour, kept when the template's first label has no readable
        /// colour or is mostly transparent.
        /// </summary>
        private static Color _buttonTextColor = new Color(1f, 0.82f, 0.55f);

        // средняя яркость видимых пикселей спрайта с учётом оттенка
        private static float Brightness(Sprite sp, Color tint)
        {
            // Any failure, such as a sprite that cannot be read, yields 0, which counts as dark
            // for the panel check in Find.
            try
            {
                Texture2D c = GameArt.Readable(sp); if (c == null) return 0f;
                // The texture handed back by GameArt.Readable is destroyed as soon as its pixels
                // are copied, so each call cleans up its own copy.
                Color32[] px = c.GetPixels32(); UnityEngine.Object.Destroy(c);
                double s = 0; int n = 0;
                // Only every seventh pixel is sampled to keep the cost low, and pixels with alpha
                // below 128 are skipped. Each sample adds its luma, 0.3 R + 0.59 G + 0.11 B,
                // scaled to 0..1.
                for (int i = 0; i < px.Length; i += 7)
                    if (px[i].a >= 128) { s += (px[i].r * 0.3 + px[i].g * 0.59 + px[i].b * 0.11) / 255.0; n++; }
                // The average luma is multiplied by the tint's luma. For example, grey pixels of
                // 128 under a white tint give about 0.50, which passes the 0.55 limit in Find; the
                // same pixels under a tint of luma 0.5 give about 0.25.
                return (n > 0 ? (float)(s / n) : 0f) * (tint.r * 0.3f + tint.g * 0.59f + tint.b * 0.11f);
            }
            catch (Exception) { return 0f; }
        }
        private static Font _legacyFont;
        private static Type _guiBarType;
        private static bool _guiBarSearched;

        /// <summary>
        /// AccessTools.Field also finds non-public fields. A null object or a missing field both
        /// give null, so callers chain their `as` casts without checks.
        /// </summary>
        private static object GetField(object obj, string name)
        {
            if (obj == null) return null;
            FieldInfo f = AccessTools.Field(obj.GetType(), name);
            return f == null ? null : f.GetValue(obj);
        }

        // Запоминаем вид и шаблоны Valheim: его спрайты, его кнопку и надписи,
        // его ячейку и его строку требований.
        public static void Find()
        {
            // Nothing is marked as searched until InventoryGui exists, so calls made before the
            // inventory window is created simply return and the search runs again on a later call.
            // Once the flag is set, the search does not repeat while this inventory window lives,
            // even if it failed partway with an exception.
            if (_searched && _searchedGui != null) return;
            // Before the inventory window exists this returns without marking anything as
            // searched, so the next builder call tries again.
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            _searchedGui = gui;
            _buttonTemplate = _textTemplate = _titleTemplate = _headerTemplate = null;
            _slotPrefab = _reqTemplate = _tooltipPrefab = null;
            // The flag is set before any lookup runs. A lookup that throws is logged but is not
            // retried while the same window lives.
            _searched = true;
            try
            {
                // панель окна крафта, иначе первая крупная нарезанная картинка
                Component panel = GetField(gui, "m_crafting") as Component;
                // The crafting panel's own image is tried first. If it has no sprite, the first
                // sliced image wider than 300 units, in hierarchy order and including inactive
                // children, is used instead.
                Image pi = panel != null ? panel.GetComponent<Image>() : null;
                if (pi == null || pi.sprite == null)
                    foreach (Image im in gui.GetComponentsInChildren<Image>(true))
                        if (im.sprite != null && im.type == Image.Type.Sliced &&
                            im.rectTransform.rect.width > 300f) { pi = im; break; }
                // берём только достаточно тёмную
                if (pi != null && pi.sprite != null && Brightness(pi.sprite, pi.color) < 0.55f)
                {
                    _panelSprite = pi.sprite; _panelType = pi.type; _panelColor = pi.color;
                }

                // кнопка «Создать» или первая попавшаяся
                Button button = GetField(gui, "m_craftButton") as Button;
                // Without the named craft button, any button in the window serves as the template,
                // including an inactive one.
                if (button == null)
                    foreach (Button b in gui.GetComponentsInChildren<Button>(true)) { button = b; break; }
                if (button != null) _buttonTemplate = button.gameObject;

                // Both spellings of the description field are tried; the first that holds a
                // component wins.
                Component textTpl = GetField(gui, "m_recipeDecription") as Component
                                    ?? GetField(gui, "m_recipeDescription") as Component;
                Component titleTpl = GetField(gui, "m_recipeName") as Component;
                // When either named field is missing, the first two text components in hierarchy
                // order fill the empty slots, in order: body text first, then title.
                if (textTpl == null || titleTpl == null)
                {
                    foreach (Component c in gui.GetComponentsInChildren<Component>(true))
                    {
                        if (c == null || !IsTextComponent(c)) continue;
                        if (textTpl == null) textTpl = c;
                        else if (titleTpl == null) { titleTpl = c; break; }
                    }
                }
                if (textTpl != null) _textTemplate = textTpl.gameObject;
                if (titleTpl != null) _titleTemplate = titleTpl.gameObject;
                Component headTpl = GetField(gui, "m_craftingStationName") as Component;
                // The header falls back to the title template, which may itself be null; Header
                // adds further fallbacks.
                _headerTemplate = headTpl != null ? headTpl.gameObject : _titleTemplate;

                // цвет надписи первой текстовой детали кнопки
                if (_buttonTemplate != null)
                    foreach (Component c in _buttonTemplate.GetComponentsInChildren<Component>(true))
                    {
                        // Only the button's first text component is examined. The loop always
                        // stops there, whether or not a colour was taken.
                        if (!IsTextComponent(c)) continue;
                        PropertyInfo cp = c.GetType().GetProperty("color");
                        if (cp == null) break;
                        Color col = (Color)cp.GetValue(c, null);
                        // A label with alpha of 0.5 or below is treated as hidden, and the default
                        // gold-ish colour is kept.
                        if (col.a > 0.5f) _buttonTextColor = col;
                        break;
                    }

                InventoryGrid pg = GetField(gui, "m_playerGrid") as InventoryGrid;
                if (pg != null) _slotPrefab = pg.m_elementPrefab;
                GameObject[] rl = GetField(gui, "m_recipeRequirementList") as GameObject[];
                if (rl != null && rl.Length > 0) _reqTemplate = rl[0];

                // образец подсказки игры
                foreach (UITooltip ut in gui.GetComponentsInChildren<UITooltip>(true))
                    if (ut.m_tooltipPrefab != null) { _tooltipPrefab = ut.m_tooltipPrefab; break; }
                if (_tooltipPrefab == null && _slotPrefab != null)
                {
                    UITooltip ut = _slotPrefab.GetComponentInChildren<UITooltip>(true);
                    if (ut != null) _tooltipPrefab = ut.m_tooltipPrefab;
                }

                // подложка списка рецептов: первый нарезанный спрайт среди его родителей
                RectTransform recipeList = GetField(gui, "m_recipeListRoot") as RectTransform;
                // The walk climbs from the recipe list's parent toward the root and stops before
                // the crafting panel's transform. When there is no panel, it can go all the way to
                // the root.
                for (Transform t = recipeList != null ? recipeList.parent : null; t != null &&
                         t != (panel != null ? panel.transform : null); t = t.parent)
                {
                    Image hi = t.GetComponent<Image>();
                    // Images with no sprite, or with the panel's own sprite, are passed over so
                    // the walk keeps climbing.
                    if (hi == null || hi.sprite == null || hi.sprite == _panelSprite) continue;
                    if (hi.type != Image.Type.Sliced) continue;
                    Color c = hi.color;
                    // годится только тёмная и непрозрачная
                    if (c.r * 0.3f + c.g * 0.59f + c.b * 0.11f < 0.5f && c.a > 0.2f)
                    { _insetSprite = hi.sprite; _insetColor = c; }
                    break;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Интерфейс: не удалось взять детали игры: " + ex.Message); }

            // One summary line reports which parts were found, so a missing template shows up in
            // the log after each search.
            Plugin.Log.LogInfo("Интерфейс: панель " + (_panelSprite != null) +
                ", кнопка " + (_buttonTemplate != null) + ", текст " + (_textTemplate != null) +
                ", заголовок " + (_titleTemplate != null) + ", ячейка " + (_slotPrefab != null) +
                ", требование " + (_reqTemplate != null) + ", подсказка " + (_tooltipPrefab != null) +
                ", вставка " + (_insetSprite != null));
        }

        /// <summary>
        /// Matching is by exact type name, so TextMeshPro needs no compile-time reference.
        /// Subclasses with other names are not matched.
        /// </summary>
        public static bool IsTextComponent(Component c)
        {
            if (c == null) return false;
            string n = c.GetType().Name;
            return n == "TextMeshProUGUI" || n == "TMP_Text" || n == "Text";
        }

        private static Font LegacyFont()
        {
            if (_legacyFont != null) return _legacyFont;
            // Both built-in font names are tried in turn, and a load that throws is ignored. A
            // found font is cached, while a total failure is retried on the next call.
            string[] names = { "LegacyRuntime.ttf", "Arial.ttf" };
            foreach (string s in names)
            {
                try { _legacyFont = Resources.GetBuiltinResource<Font>(s); } catch { }
                if (_legacyFont != null) break;
            }
            return _legacyFont;
        }

        public static GameObject Canvas(string name, int order)
        {
            GameObject go = new GameObject(name);
            // The canvas survives scene loads, so the caller owns its lifetime and must destroy
            // it.
            UnityEngine.Object.DontDestroyOnLoad(go);
            Canvas c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = order;
            CanvasScaler s = go.AddComponent<CanvasScaler>();
            // Scaling follows screen height only, because the match value is 1. At 2560×1440 the
            // scale factor is 1440 / 1080 = 1.33, whatever the width.
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920f, 1080f);
            s.matchWidthOrHeight = 1f;
            go.AddComponent<GraphicRaycaster>();
            return go;
        }

        public static RectTransform Rect(GameObject go)
        {
            RectTransform rt = go.GetComponent<RectTransform>();
            if (rt == null) rt = go.AddComponent<RectTransform>();
            return rt;
        }

        // Левый верхний угол - проще думать как экран: Place(go, parent, x, y, w, h).
        // centered - опорная точка в центре.
        public static RectTransform Place(GameObject go, Transform parent, float x, float y, float w, float h, bool centered = false)
        {
            // SetParent with false keeps the local values set below, rather than preserving the
            // world position.
            go.transform.SetParent(parent, false);
            RectTransform rt = Rect(go);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = centered ? new Vector2(0.5f, 0.5f) : new Vector2(0f, 1f);
            // The y argument grows downward from the parent's top-left corner. For example, x = 10
            // and y = 20 put the pivot 10 units right of and 20 units below that corner.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
            return rt;
        }

        // Деревянная панель окна
        public static Image Panel(Transform parent, float x, float y, float w, float h, float alpha = 1f)
        {
            // Each call creates a new object. The sprite comes from GameArt, not from the panel
            // sprite captured by Find.
            GameObject go = new GameObject("GaldrPanel");
            Place(go, parent, x, y, w, h);
            Image img = go.AddComponent<Image>();
            img.sprite = GameArt.WoodPanel();
            img.type = Image.Type.Sliced;
            img.color = new Color(1f, 1f, 1f, alpha);
            return img;
        }

        // Углублённая рамка-вставка: ячейки, требования, ингредиенты.
        public static Image Frame(Transform parent, float x, float y, float w, float h, float alpha = 1f)
        {
            Find();
            GameObject go = new GameObject("GaldrInset");
            Place(go, parent, x, y, w, h);
            Image img = go.AddComponent<Image>();
            img.sprite = GameArt.Inset();
            img.type = Image.Type.Sliced;
            img.color = new Color(1f, 1f, 1f, alpha);
            // The frame does not block clicks. Slot turns raycasting back on when it uses a frame
            // as its clickable body.
            img.raycastTarget = false;
            return img;
        }

        // Резная разделительная полоса
        public static Image Divider(Transform parent, float x, float y, float w)
        {
            // The strip is 12 units tall and starts 6 above y, so it is centred on y. It is tinted
            // with Engrave at 0.38 alpha.
            Image im = Box(parent, x, y - 6f, w, 12f, new Color(Engrave.r, Engrave.g, Engrave.b, 0.38f), false);
            im.sprite = GameArt.Divider();
            return im;
        }

        // Картинка с сохранением пропорций
        public static Image Icon(Transform parent, Sprite s, float x, float y, float size, bool centered = false)
        {
            // The box is square, and preserveAspect fits non-square sprites inside it without
            // stretching.
            Image im = Box(parent, x, y, size, size, Color.white, centered);
            im.sprite = s;
            im.preserveAspect = true;
            return im;
        }

        // Своя ячейка игры со своей подсказкой
        public class SlotView
        {
            /// <summary>
            /// Each field holds a part of the slot: either the parts of a cloned game inventory
            /// cell, or the objects built by the fallback. Any of them may be null when the clone
            /// lacks that part.
            /// </summary>
            public GameObject Go;
            public RectTransform Rt;
            public Image Icon;
            public GameObject Amount;
            public GameObject Quality;
            public GameObject Selected;
            public Image Equipped;
            public UITooltip Tip;
            public Button Btn;
            public Component Bar;            // полоса прочности (GuiBar)
            public float Size;
        }

        // Ячейка на основе ячейки инвентаря игры, иначе своя рамка с иконкой.
        public static SlotView Slot(Transform parent, float cx, float cy, float size, Sprite icon, UnityEngine.Events.UnityAction onClick)
        {
            Find();
            SlotView sv = new SlotView { Size = size };
            InventoryElement ie = null;
            if (_slotPrefab != null)
            {
                // The clone is created without a parent and placed below only if it carries an
                // InventoryElement.
                sv.Go = UnityEngine.Object.Instantiate(_slotPrefab);
                sv.Go.name = "GaldrSlot";
                sv.Go.SetActive(true);
                ie = sv.Go.GetComponent<InventoryElement>();
            }
            if (ie != null)
            {
                // у ячейки игры гасим лишние детали, оставляем иконку и число
                RectTransform iert = Rect(sv.Go);
                // The clone is laid out at its own width, at least 32, and then scaled. For
                // example, a 70-unit cell asked for size 56 gets scale 0.8, so its inner layout
                // stays proportional.
                float iw = Mathf.Max(32f, iert.rect.width > 1f ? iert.rect.width : iert.sizeDelta.x);
                // The slot is centred on (cx, cy), unlike most builders here, which take a
                // top-left corner.
                sv.Rt = Place(sv.Go, parent, cx, cy, iw, iw, true);
                sv.Rt.localScale = Vector3.one * (size / iw);   // масштаб под нужный размер
                sv.Icon = ie.m_icon;
                Component amount = GetField(ie, "m_amount") as Component;
                Component quality = GetField(ie, "m_quality") as Component;
                sv.Amount = amount != null ? amount.gameObject : null;
                sv.Quality = quality != null ? quality.gameObject : null;
                sv.Selected = ie.m_selected;
                sv.Equipped = ie.m_equiped;
                sv.Tip = ie.m_tooltip;
                sv.Btn = ie.m_button;
                sv.Bar = ie.m_durability;
                // Queue, no-teleport, food and drop-focus markers, the durability bar, the quality
                // text, and the equipped and selected highlights all start hidden. Callers switch
                // on only what they need through the SlotView fields.
                if (ie.m_queued != null) ie.m_queued.gameObject.SetActive(false);
                if (ie.m_noteleport != null) ie.m_noteleport.gameObject.SetActive(false);
                if (ie.m_food != null) ie.m_food.gameObject.SetActive(false);
                if (ie.m_dropFocus != null) ie.m_dropFocus.gameObject.SetActive(false);
                if (sv.Bar != null) sv.Bar.gameObject.SetActive(false);
                if (sv.Quality != null) sv.Quality.SetActive(false);
                if (sv.Equipped != null) sv.Equipped.gameObject.SetActive(false);
                if (sv.Selected != null) sv.Selected.SetActive(false);
                if (sv.Amount != null)
                {
                    // The amount text starts empty but visible, so callers only need to set its
                    // text.
                    SetText(sv.Amount, "");
                    sv.Amount.SetActive(true);
                }
                // Any other text in the cell is hidden, so only the amount label and the quality
                // label remain under caller control.
                foreach (Component c in sv.Go.GetComponentsInChildren<Component>(true))
                    if (IsTextComponent(c) && c.gameObject != sv.Amount && c.gameObject != sv.Quality)
                        c.gameObject.SetActive(false);
            }
            else
            {
                // A clone without InventoryElement is discarded, and a frame-based slot is built
                // in its place.
                if (sv.Go != null) UnityEngine.Object.Destroy(sv.Go);
                // The frame's top-left is offset by half the size, so this slot is also centred on
                // (cx, cy).
                Image fr = Frame(parent, cx - size / 2f, cy - size / 2f, size, size, 1f);
                fr.raycastTarget = true;
                sv.Go = fr.gameObject;
                sv.Rt = fr.rectTransform;
                sv.Btn = sv.Go.AddComponent<Button>();
                // иконка внутри рамки
                sv.Icon = Box(sv.Go.transform, size * 0.1f, size * 0.1f, size * 0.8f, size * 0.8f, Color.white);
                // The amount label sits in the bottom 22 units of the cell, right-aligned, with 4
                // units of margin.
                sv.Amount = Text(sv.Go.transform, "", 0f, size - 22f, size - 4f, 20f, 15f, TextLight, Align.Right);
                // The highlight extends 3 units past each edge. Because it is moved to the first
                // sibling position, it draws under the icon and the amount text.
                Image sel = Box(sv.Go.transform, -3f, -3f, size + 6f, size + 6f, new Color(1f, 0.6f, 0.15f, 0.9f));
                sel.sprite = GameArt.Inset(); sel.type = Image.Type.Sliced;
                sel.transform.SetAsFirstSibling();              // под иконкой
                sv.Selected = sel.gameObject;
                sv.Selected.SetActive(false);
            }

            if (sv.Icon != null)
            {
                sv.Icon.sprite = icon;
                // A null icon disables the image rather than showing a blank white square.
                sv.Icon.enabled = icon != null;
                sv.Icon.preserveAspect = true;
                sv.Icon.raycastTarget = false;
            }
            if (sv.Btn != null)
            {
                sv.Btn.interactable = true;
                // A fresh event replaces any listeners that came with the game prefab, so clicks
                // run only the supplied handler.
                sv.Btn.onClick = new Button.ButtonClickedEvent();      // свой обработчик вместо игрового
                if (onClick != null) sv.Btn.onClick.AddListener(onClick);
            }
            return sv;
        }

        // Подсказка ячейки игры
        public static bool SetTip(SlotView v, string topic, string text)
        {
            if (v == null || v.Tip == null) return false;
            // A slot whose tooltip has no prefab borrows the one found by Find. It returns false
            // when neither exists, letting the caller fall back to AddTip or skip the tooltip.
            if (v.Tip.m_tooltipPrefab == null) v.Tip.m_tooltipPrefab = _tooltipPrefab;
            if (v.Tip.m_tooltipPrefab == null) return false;
            v.Tip.Set(topic, text);
            return true;
        }

        // Подсказка игры на любой наш объект (ячейку, карточку, надпись).
        public static UITooltip AddTip(GameObject go, string topic, string text)
        {
            Find();
            if (go == null || _tooltipPrefab == null) return null;
            // An existing UITooltip is reused, so repeated calls update the text instead of
            // stacking components.
            UITooltip ut = go.GetComponent<UITooltip>() ?? go.AddComponent<UITooltip>();
            ut.m_tooltipPrefab = _tooltipPrefab;
            ut.Set(topic, text);
            return ut;
        }

        // Строка требований Valheim: иконка предмета, его имя и количество,
        // при желании с подсказкой. Возвращает занятую ширину.
        public static float Requirement(Transform parent, float x, float y,
            Sprite icon, string name, string amount, bool ok, string tipTopic = null)
        {
            Find();
            GameObject go = null;
            if (_reqTemplate != null)
            {
                go = UnityEngine.Object.Instantiate(_reqTemplate);
                go.name = "GaldrReq";
                go.SetActive(true);
                // Behaviours copied with the template are stripped right after cloning, before
                // sizes and text are written.
                StripExtras(go);
            }
            if (go != null)
            {
                RectTransform rt = Rect(go);
                // The template's size is clamped. For example, a width of 200 becomes 120 and a
                // height of 40 becomes 64, so the returned width is always between 64 and 120.
                float w = Mathf.Clamp(rt.rect.width > 1f ? rt.rect.width : rt.sizeDelta.x, 64f, 120f);
                float h = Mathf.Clamp(rt.rect.height > 1f ? rt.rect.height : rt.sizeDelta.y, 64f, 110f);
                Place(go, parent, x, y, w, h);
                Image i = null; GameObject nameGo = null, amountGo = null;
                foreach (Image im in go.GetComponentsInChildren<Image>(true))
                    if (im.gameObject != go && im.name.ToLowerInvariant().Contains("icon")) { i = im; break; }
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                {
                    if (!IsTextComponent(c)) continue;
                    string n = c.gameObject.name.ToLowerInvariant();
                    // The name test for "amount" runs first, so an object whose name contains both
                    // words is treated as the amount. When several objects match, the last one
                    // found wins.
                    if (n.Contains("amount")) amountGo = c.gameObject;
                    else if (n.Contains("name")) nameGo = c.gameObject;
                }
                if (i != null) { i.sprite = icon; i.enabled = icon != null; i.preserveAspect = true; }
                if (nameGo != null) SetText(nameGo, name, color: TextLight);
                if (amountGo != null) SetText(amountGo, amount, color: ok ? TextLight : Bad);
                // The tooltip is attached with empty text. It is added only when a shared tooltip
                // prefab exists.
                if (tipTopic != null) AddTip(go, tipTopic, "");
                return Mathf.Max(w, 60f);
            }
            // fallback
            GameObject cell = Slot(parent, x + 28f, y + 28f, 56f, icon, null).Amount;
            SetText(cell, amount, 16f, ok ? TextLight : Bad, Align.Right);
            Text(parent, name, x - 10f, y + 58f, 76f, 36f, 13f, TextLight);
            return 80f;
        }

        public static Image Box(Transform parent, float x, float y, float w, float h, Color c, bool centered = false)
        {
            GameObject go = new GameObject("GaldrBox");
            Place(go, parent, x, y, w, h, centered);
            Image img = go.AddComponent<Image>();
            img.color = c;
            // Plain boxes ignore clicks so they never shadow buttons beneath them.
            img.raycastTarget = false;
            return img;
        }

        // Прямая линия между двумя точками
        public static void Line(Transform parent, Vector2 a, Vector2 b, float width, Color c, Sprite sprite = null)
        {
            GameObject go = new GameObject("GaldrLine");
            go.transform.SetParent(parent, false);
            RectTransform rt = Rect(go);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // перевод из системы экрана (y вниз) в систему Unity
            Vector2 ua = new Vector2(a.x, -a.y), ub = new Vector2(b.x, -b.y);
            // The rectangle is centred between the points, as long as their distance and as tall
            // as width, then rotated. For example, (0,0) to (100,100) gives centre (50,-50),
            // length 141.4 and angle -45°.
            rt.anchoredPosition = (ua + ub) * 0.5f;
            rt.sizeDelta = new Vector2(Vector2.Distance(ua, ub), width);
            float angle = Mathf.Atan2(ub.y - ua.y, ub.x - ua.x) * Mathf.Rad2Deg;
            rt.localRotation = Quaternion.Euler(0f, 0f, angle);
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.color = c;
            img.raycastTarget = false;
        }

        /// <summary>
        /// Left, Center and Right are vertically centred; TopLeft and BottomLeft pin to the top or
        /// the bottom. SetAlign maps each value for both text systems.
        /// </summary>
        public enum Align { Left, Center, Right, TopLeft, BottomLeft }

        public static GameObject Header(Transform parent, string text, float x, float y, float w, float h, float size, Color color, Align align = Align.TopLeft, bool centered = false)
        {
            Find();
            // Header tries the header template first, then the title and finally body text; with
            // none found, MakeText builds a legacy Text.
            return MakeText(_headerTemplate ?? _titleTemplate ?? _textTemplate, parent, text, x, y, w, h, size, color, align, centered);
        }

        // Текст: шаблон игры или свой
        public static GameObject Text(Transform parent, string text, float x, float y, float w, float h, float size, Color color, Align align = Align.TopLeft, bool title = false, bool centered = false)
        {
            Find();
            // The title template is used only when asked for and when it exists; otherwise body
            // text is used.
            GameObject tpl = title && _titleTemplate != null ? _titleTemplate : _textTemplate;
            return MakeText(tpl, parent, text, x, y, w, h, size, color, align, centered);
        }

        private static GameObject MakeText(GameObject tpl, Transform parent, string text, float x, float y, float w, float h, float size, Color color, Align align, bool centered)
        {
            GameObject go;
            if (tpl != null)
            {
                go = UnityEngine.Object.Instantiate(tpl);
                go.name = "GaldrText";
                go.SetActive(true);
                // The clone's children are removed so only its root text remains; Destroy removes
                // them at the end of the frame.
                for (int i = go.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(go.transform.GetChild(i).gameObject);
                StripExtras(go);
            }
            else
            {
                go = new GameObject("GaldrText");
                // With no template, a legacy Text is made. It wraps horizontally and may overflow
                // vertically, so long text runs past the height instead of being cut.
                UnityEngine.UI.Text t = go.AddComponent<UnityEngine.UI.Text>();
                t.font = LegacyFont();
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.verticalOverflow = VerticalWrapMode.Overflow;
            }
            Place(go, parent, x, y, w, h, centered);
            SetText(go, text, size, color, align);
            // Only graphics on the root object stop catching clicks; children added later by the
            // caller are left as they are.
            foreach (Graphic g in go.GetComponents<Graphic>()) g.raycastTarget = false;
            return go;
        }

        // Текст, размер, цвет и выравнивание первой текстовой детали - через рефлексию,
        // чтобы работать и с Text, и с TextMeshPro.
        public static void SetText(GameObject go, string text, float size = -1f, Color? color = null, Align? align = null)
        {
            if (go == null) return;
            // Only the first text component in the subtree is changed, with the object itself
            // checked before its children; the method returns right after it.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (!IsTextComponent(c)) continue;
                Type t = c.GetType();
                SetProp(c, t, "text", text);
                if (size > 0)
                {
                    // A float is tried first, which fits TextMeshPro's fontSize. SetProp rejects a
                    // float for the int property of legacy Text, so the rounded value follows, for
                    // example 15.6 becomes 16.
                    if (!SetProp(c, t, "fontSize", size)) SetProp(c, t, "fontSize", Mathf.RoundToInt(size));
                    SetProp(c, t, "enableAutoSizing", false);   // иначе он жмёт шрифт под заданный размер
                    SetProp(c, t, "resizeTextForBestFit", false);
                }
                if (color.HasValue) SetProp(c, t, "color", color.Value);
                // Rich text stays on so tags like OrangeTag render as colour. Properties that a
                // component lacks are simply skipped by SetProp.
                SetProp(c, t, "richText", true);
                SetProp(c, t, "enableWordWrapping", true);
                if (align.HasValue) SetAlign(c, t, align.Value);
                return;
            }
        }

        private static void SetAlign(Component c, Type type, Align a)
        {
            PropertyInfo pr = type.GetProperty("alignment");
            if (pr == null || !pr.CanWrite) return;
            string value;
            // A TextAnchor property means legacy Text. Any other alignment type is assumed to use
            // TextMeshPro's names, and a name that fails to parse leaves the alignment unchanged.
            if (pr.PropertyType.Name == "TextAnchor")
                switch (a)
                {
                    case Align.Center: value = "MiddleCenter"; break;
                    case Align.Right: value = "MiddleRight"; break;
                    case Align.BottomLeft: value = "LowerLeft"; break;
                    case Align.Left: value = "MiddleLeft"; break;
                    default: value = "UpperLeft"; break;
                }
            else
                switch (a)
                {
                    case Align.Center: value = "Center"; break;
                    case Align.Right: value = "MidlineRight"; break;
                    case Align.BottomLeft: value = "BottomLeft"; break;
                    case Align.Left: value = "MidlineLeft"; break;
                    default: value = "TopLeft"; break;
                }
            try { pr.SetValue(c, Enum.Parse(pr.PropertyType, value), null); } catch { }
        }

        private static bool SetProp(object obj, Type type, string name, object value)
        {
            try
            {
                PropertyInfo pr = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (pr == null || !pr.CanWrite) return false;
                // The value must already be of an assignable type; no conversion is attempted, and
                // the caller tries a second form itself. A null value throws here, and the catch
                // turns that into false.
                if (!pr.PropertyType.IsAssignableFrom(value.GetType())) return false;
                pr.SetValue(obj, value, null);
                return true;
            }
            catch { return false; }
        }

        // С копии шаблона снимаем чужое поведение: управление с геймпада, перевод,
        // подсказку, анимацию и раскладку - иначе они перепишут наши надписи и размеры.
        private static void StripExtras(GameObject go)
        {
            // DestroyImmediate removes these components at once, so they cannot run on the clone
            // or overwrite the text and sizes set right after.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string n = c.GetType().Name;
                if (n == "UIGamePad" || n == "Localize" || n == "UITooltip" || n == "Animator" ||
                    n == "ContentSizeFitter" || n == "LayoutElement")
                    UnityEngine.Object.DestroyImmediate(c);
            }
            // After stripping, every graphic is switched on and made fully opaque, in case the
            // template was captured while hidden or faded.
            Wake(go);
        }

        // Надпись без обводки: ставим общий материал самого шрифта.
        public static void Plain(GameObject go)
        {
            if (go == null) return;
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (!IsTextComponent(c)) continue;
                try
                {
                    Type t = c.GetType();
                    // The material is read from the font as a field first, then as a property.
                    // Where the component has no writable fontSharedMaterial, nothing is assigned.
                    PropertyInfo fp = t.GetProperty("font");
                    object font = fp != null ? fp.GetValue(c, null) : null;
                    if (font == null) continue;
                    object source = null;
                    FieldInfo mf = font.GetType().GetField("material");
                    if (mf != null) source = mf.GetValue(font);
                    if (source == null)
                    {
                        PropertyInfo mp = font.GetType().GetProperty("material");
                        if (mp != null) source = mp.GetValue(font, null);
                    }
                    PropertyInfo sp = t.GetProperty("fontSharedMaterial");
                    if (source != null && sp != null && sp.CanWrite) sp.SetValue(c, source, null);
                    // и обводку в ноль
                    SetProp(c, t, "outlineWidth", 0f);
                }
                catch (Exception) { }
            }
        }

        // Включает все графические детали поддерева и делает их видимыми.
        public static void Wake(GameObject go)
        {
            if (go == null) return;
            // Inactive children are included, but inactive GameObjects stay inactive; only the
            // components and group alpha change.
            foreach (Graphic g in go.GetComponentsInChildren<Graphic>(true)) g.enabled = true;
            foreach (CanvasGroup g in go.GetComponentsInChildren<CanvasGroup>(true)) g.alpha = 1f;
        }

        public static Button Button(Transform parent, string text, float x, float y, float w, float h, float size, UnityEngine.Events.UnityAction onClick, bool centered = false)
        {
            Find();
            GameObject go;
            Button b;
            if (_buttonTemplate != null)
            {
                go = UnityEngine.Object.Instantiate(_buttonTemplate);
                go.name = "GaldrButton";
                go.SetActive(true);
                StripExtras(go);
                b = go.GetComponent<Button>();
                // The template's own children are removed immediately, so the new label built next
                // is the only child left.
                for (int i = go.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
                GameObject txt = Text(go.transform, text, 0f, 0f, w, h, size, _buttonTextColor, Align.Center);
                StretchFull(txt);
            }
            else
            {
                go = new GameObject("GaldrButton");
                Image img = go.AddComponent<Image>();
                img.color = new Color(0.25f, 0.2f, 0.15f, 0.95f);
                b = go.AddComponent<Button>();
                GameObject txt = Text(go.transform, text, 0f, 0f, w, h, size, Gold, Align.Center);
                StretchFull(txt);
            }
            // Placement happens after the label is built; the label is stretched to the button's
            // rect and does not depend on it.
            Place(go, parent, x, y, w, h, centered);
            b.interactable = true;
            b.enabled = true;
            // A fresh event drops listeners copied from the game's craft button, so only the
            // supplied handler runs.
            b.onClick = new Button.ButtonClickedEvent();    // своё событие на своё нажатие
            if (onClick != null) b.onClick.AddListener(onClick);
            return b;
        }

        public static void StretchFull(GameObject go)
        {
            RectTransform rt = Rect(go);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // небольшие отступы от краёв
            rt.offsetMin = new Vector2(4f, 2f);
            rt.offsetMax = new Vector2(-4f, -2f);
            rt.localRotation = Quaternion.identity;
            rt.localScale = Vector3.one;
        }

        public static void Tint(Button b, Color c)
        {
            if (b == null) return;
            // Only the Image on the button's own object is tinted; child images keep their
            // colours.
            Image img = b.GetComponent<Image>();
            if (img != null) img.color = c;
        }

        public static void ClearChildren(Transform t)
        {
            // Children are destroyed from last to first. Destroy waits until the end of the frame,
            // so childCount is unchanged right after the call.
            for (int i = t.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
        }

        // тип GuiBar игры ищем по сборкам, без прямой ссылки
        public static Type GuiBarType()
        {
            if (_guiBarSearched) return _guiBarType;
            // The search runs once. A null result is cached too, so an assembly loaded later is
            // not seen.
            _guiBarSearched = true;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                try { t = a.GetType("GuiBar"); } catch { }
                if (t != null) { _guiBarType = t; break; }
            }
            return _guiBarType;
        }

        public static void CallBar(Component bar, string method, object arg)
        {
            if (bar == null) return;
            try
            {
                // The method is matched by name and by the argument's runtime type. A missing
                // method or a failed call does nothing; a null argument throws and is swallowed as
                // well.
                MethodInfo m = AccessTools.Method(bar.GetType(), method, new Type[] { arg.GetType() });
                if (m != null) m.Invoke(bar, new object[] { arg });
            }
            catch { }
        }

        // все GuiBar внутри дерева
        public static List<Component> Bars(GameObject root)
        {
            List<Component> r = new List<Component>();
            Type t = GuiBarType();
            if (t == null || root == null) return r;
            // Inactive objects are included. An empty list comes back when the root is null or the
            // GuiBar type was not found.
            foreach (Component c in root.GetComponentsInChildren(t, true)) r.Add(c);
            return r;
        }
    }
}
