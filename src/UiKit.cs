/*
 * Builds the mod's windows out of pieces copied from the game's live interface so they match its
 * look. Find runs on demand from many of the builders. It scans the inventory window once per
 * inventory window and the settings menu prefab through FindNative, and keeps templates, sprites
 * and colours in static fields. Builders such as Panel, Frame, Slot, Requirement, Text, Header and
 * Button clone those templates when they exist and fall back to plain Unity UI objects otherwise.
 * They position everything with Place in top-left coordinates on the stage that Canvas returns.
 * Text is written through reflection so UnityEngine.UI.Text and TextMeshPro behave alike, with
 * SetText caching the target component per object and SetProp caching property lookups.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Galdr
{
    /// <summary>
    /// Parts taken from the real game, so every window fits in. The game has several
    /// text kinds (Text, TMP), so texts are handled by reflection. A row is taken from
    /// its inventory, text and buttons from its own windows, and the panel and section
    /// frame from its own settings window.
    /// </summary>
    public static class UiKit
    {
        /// <summary>
        /// Paired with _searchedGui: the search counts as done only while the remembered inventory
        /// window is still alive. Unity's overloaded null check makes a destroyed window compare
        /// equal to null, so a new inventory window triggers a fresh search.
        /// </summary>
        private static bool _searched;
        private static InventoryGui _searchedGui;

        /// <summary>Colour tag for highlighted words.</summary>
        public const string OrangeTag = "<color=orange>";
        /// <summary>
        /// Background sprite taken from the settings menu prefab. While it is null, Panel uses the
        /// art pack or the wood panel, and Frame skips its dark-fill branch.
        /// </summary>
        private static Sprite _nativePanel;
        /// <summary>
        /// Defaults for the type, tint and pixels-per-unit multiplier, replaced together with the
        /// sprite when FindNative finds a panel.
        /// </summary>
        private static Image.Type _nativePanelType = Image.Type.Sliced;
        private static Color _nativePanelColor = Color.white;
        private static float _nativePanelPpum = 1f;

        /// <summary>Fallback tint for the settings panel when the game draws it plain white.</summary>
        private static readonly Color NativePanelTint = new Color(0.36f, 0.49f, 0.75f, 1f);
        /// <summary>
        /// Section frame sprite from the settings prefab. Its presence selects which of Frame's
        /// branches draws, and whether Frame overlays the carved border.
        /// </summary>
        private static Sprite _nativeFrame;
        private static Image.Type _nativeFrameType = Image.Type.Sliced;
        private static Color _nativeFrameColor = Color.white;
        private static float _nativeFramePpum = 1f;

        /// <summary>The settings window's section line, carved in dark bronze; the warm colour used for small text in the game.</summary>
        private static readonly Color SectionLine = new Color(0.62f, 0.38f, 0.05f, 1f);
        /// <summary>
        /// Public and writable: FindNative overwrites it with the colour of the first orange label
        /// it finds, with alpha forced to 1. Label uses it for every label.
        /// </summary>
        public static Color LabelColor = new Color(0.93f, 0.62f, 0.2f);
        /// <summary>
        /// Find does not clear these settings-menu objects, so a value from an earlier search stays
        /// until FindNative replaces it. The label, once set, is never replaced, because FindNative
        /// only fills it while it is null.
        /// </summary>
        private static GameObject _nativeTitle;
        private static GameObject _nativeLabel;
        private static GameObject _nativeButton;
        private static GameObject _nativeButtonText;
        /// <summary>
        /// Defaults that hold unless a copied button's text has a colour with alpha above 0.5. The
        /// first is used for settings-menu buttons, the second for crafting-button copies.
        /// </summary>
        private static Color _nativeButtonTextColor = new Color(0.98f, 0.66f, 0.18f);
        private static Color _buttonTextColor = new Color(1f, 0.82f, 0.55f);
        /// <summary>
        /// Generated once by Outline and reused for every carved section line.
        /// </summary>
        private static Sprite _outline;
        /// <summary>
        /// Templates from the inventory window. Find sets each of them back to null at the start of
        /// every new search, so parts of a destroyed window are never cloned.
        /// </summary>
        private static GameObject _buttonTemplate;
        private static GameObject _textTemplate;
        private static GameObject _titleTemplate;
        private static GameObject _headerTemplate;
        private static GameObject _slotPrefab;
        private static GameObject _reqTemplate;
        private static GameObject _tooltipPrefab;
        /// <summary>
        /// Cached by LegacyFont, which only retries while this is still null.
        /// </summary>
        private static Font _legacyFont;
        /// <summary>
        /// Resolved once by GameGuiScale and reused on later calls.
        /// </summary>
        private static FieldInfo _guiScaleField;
        private static Type _guiBarType;
        /// <summary>
        /// Set on the first GuiBarType call even when nothing is found, so a missing type is cached
        /// as null rather than searched again.
        /// </summary>
        private static bool _guiBarSearched;

        /// <summary>
        /// True once a body text template exists. This can still be false while no inventory window
        /// is open, because Find then returns before searching.
        /// </summary>
        public static bool HasTemplates
        {
            get
            {
                // Asking triggers the template search; only the body text template is
                // checked.
                Find();
                return _textTemplate != null;
            }
        }

        /// <summary>
        /// Reads an instance field by name through Harmony's AccessTools, which also reaches
        /// non-public fields. It returns null for a null object or an unknown field, so callers can
        /// chain fallbacks with "as" casts.
        /// </summary>
        private static object GetField(object obj, string name)
        {
            if (obj == null) return null;
            FieldInfo fi = AccessTools.Field(obj.GetType(), name);
            if (fi == null) return null;
            return fi.GetValue(obj);
        }

        /// <summary>Takes the templates from the game's inventory window and settings menu, once for each inventory window.</summary>
        public static void Find()
        {
            // Both conditions are needed: the first call after a window change finds _searchedGui
            // destroyed and searches again, even though _searched is already true.
            if (_searched && _searchedGui != null) return;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            _searchedGui = gui;
            _buttonTemplate = _textTemplate = _titleTemplate = _headerTemplate = null;
            _slotPrefab = _reqTemplate = _tooltipPrefab = null;
            // The search is marked done only after the inventory window exists, so calls made
            // before then return early and try again later. After this line a failed lookup is
            // not repeated while this inventory window lives, and any template not found stays null.
            _searched = true;

            try
            {
                // Prefers the crafting button by field name. Failing that, it takes the first
                // Button anywhere under the inventory window, inactive ones included.
                Button button = GetField(gui, "m_craftButton") as Button;
                if (button == null)
                {
                    Button[] all = gui.GetComponentsInChildren<Button>(true);
                    // The loop stops at its first element, so this simply takes the first button
                    // when there is one.
                    for (int i = 0; i < all.Length; i++) { button = all[i]; break; }
                }
                if (button != null) _buttonTemplate = button.gameObject;

                // Both spellings of the description field are tried, and the first one found wins.
                Component recipe = GetField(gui, "m_recipeDecription") as Component
                                   ?? GetField(gui, "m_recipeDescription") as Component;
                Component recipeName = GetField(gui, "m_recipeName") as Component;
                // If either field is missing, the first text component under the window becomes
                // the body template and the second becomes the title. Whichever field was found is
                // kept.
                if (recipe == null || recipeName == null)
                {
                    Component[] all = gui.GetComponentsInChildren<Component>(true);
                    for (int i = 0; i < all.Length; i++)
                    {
                        Component c = all[i];
                        if (c == null || !IsTextComponent(c)) continue;
                        if (recipe == null) recipe = c;
                        else if (recipeName == null) { recipeName = c; break; }
                    }
                }
                if (recipe != null) _textTemplate = recipe.gameObject;
                if (recipeName != null) _titleTemplate = recipeName.gameObject;
                Component craftTitle = GetField(gui, "m_craftingStationName") as Component;
                // The header template falls back to the title template when the crafting station
                // name field is absent.
                _headerTemplate = craftTitle != null ? craftTitle.gameObject : _titleTemplate;

                // Text colour of the chosen button - real windows vary in colour.
                if (_buttonTemplate != null)
                {
                    // Only the first text component inside the button is read. Its colour replaces
                    // the default only when alpha exceeds 0.5, so a faded or hidden label leaves
                    // the default in place.
                    Component[] bc = _buttonTemplate.GetComponentsInChildren<Component>(true);
                    for (int i = 0; i < bc.Length; i++)
                    {
                        Component c = bc[i];
                        if (!IsTextComponent(c)) continue;
                        PropertyInfo pi = c.GetType().GetProperty("color");
                        if (pi == null) break;
                        Color col = (Color)pi.GetValue(c, null);
                        if (col.a > 0.5f) _buttonTextColor = col;
                        break;
                    }
                }

                // The element prefab of the player's grid supplies the slot. Without it, Slot
                // builds its own framed box.
                InventoryGrid grid = GetField(gui, "m_playerGrid") as InventoryGrid;
                if (grid != null) _slotPrefab = grid.m_elementPrefab;

                // Only the first requirement row is kept as the template. An empty array leaves
                // the requirement template null, and Requirement then draws its slot fallback.
                GameObject[] reqs = GetField(gui, "m_recipeRequirementList") as GameObject[];
                if (reqs != null && reqs.Length > 0) _reqTemplate = reqs[0];

                // The first tooltip under the inventory window that has a prefab wins. The slot
                // prefab's own tooltip serves as a second source.
                UITooltip[] tips = gui.GetComponentsInChildren<UITooltip>(true);
                for (int i = 0; i < tips.Length; i++)
                    if (tips[i].m_tooltipPrefab != null) { _tooltipPrefab = tips[i].m_tooltipPrefab; break; }
                if (_tooltipPrefab == null && _slotPrefab != null)
                {
                    UITooltip inSlot = _slotPrefab.GetComponentInChildren<UITooltip>(true);
                    if (inSlot != null) _tooltipPrefab = inSlot.m_tooltipPrefab;
                }
            }
            catch (Exception ex)
            {
                // One exception ends the inventory scan, but templates already assigned before it
                // stay usable.
                Plugin.Log.LogWarning("UI: couldn't take parts from the game: " + ex.Message);
            }

            // The settings scan has its own try, so a failure there keeps the inventory templates
            // and the reverse.
            try { FindNative(); }
            catch (Exception ex) { Plugin.Log.LogWarning("UI: settings window of the game: " + ex.Message); }

            // Logs which of the inventory templates were found, as true or false flags.
            Plugin.Log.LogInfo("UI: button " + (_buttonTemplate != null) + ", text " + (_textTemplate != null)
                               + ", header " + (_titleTemplate != null) + ", slot " + (_slotPrefab != null)
                               + ", requirement " + (_reqTemplate != null) + ", tooltip " + (_tooltipPrefab != null));
        }

        /// <summary>
        /// Accepts warm orange tones. For example, (0.93, 0.62, 0.2, 1) passes every test, while
        /// white (1, 1, 1, 1) fails because green is not below 0.85. The default LabelColor passes.
        /// </summary>
        private static bool Orangeish(Color c)
        {
            return c.a > 0.3f && c.r > 0.6f && c.g > 0.3f && c.g < 0.85f && c.b < 0.45f && c.r > c.g;
        }

        private static void FindNative()
        {
            // The settings window's own background and button come from the game's own menu and are looked for between its pieces.
            Menu menu = Menu.instance;
            // Works on the settings menu prefab rather than a live window, so the rects read below
            // come from the prefab's own layout.
            GameObject settings = menu != null ? menu.m_settingsPrefab : null;
            if (settings == null) return;
            // Picks the largest image that has a sprite, alpha of at least 0.5, is smaller than
            // 1700 by 1060, has luminance of at least 0.12 and carries no block, dim or shadow
            // name.
            Image best = null;
            float bestArea = 0f;
            Image[] imgs = settings.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < imgs.Length; i++)
            {
                Image im = imgs[i];
                if (im.sprite == null || im.color.a < 0.5f) continue;
                Rect r = im.rectTransform.rect;
                // Weighted luminance. For example, a tint of (0.1, 0.1, 0.1) gives 0.1, which
                // falls below 0.12, so that image is skipped as too dark.
                float lum = im.color.r * 0.3f + im.color.g * 0.59f + im.color.b * 0.11f;
                if (r.width >= 1700f || r.height >= 1060f || lum < 0.12f) continue;
                string n = im.name.ToLowerInvariant();
                if (n.Contains("block") || n.Contains("dim") || n.Contains("shadow")) continue;
                float area = r.width * r.height;
                // A sprite named like a wood panel counts four times its area. A 500 by 400 wood
                // panel (800000) therefore beats an 800 by 600 plain image (480000).
                if (im.sprite.name.ToLowerInvariant().Contains("woodpanel")) area *= 4f;
                if (area > bestArea) { bestArea = area; best = im; }
            }
            if (best != null)
            {
                _nativePanel = best.sprite;
                _nativePanelType = best.type;
                _nativePanelColor = best.color;
                _nativePanelPpum = best.pixelsPerUnitMultiplier;
                // The material is read only for the log line below.
                Material panelMat = best.material;
                // A panel drawn plain white takes its colour from another image with the same sprite;
                // if there is none, a fixed tint is used.
                bool plainWhite = best.color.r > 0.9f && best.color.g > 0.9f && best.color.b > 0.9f;
                // The chosen panel is near white (every channel above 0.9), so its own colour says
                // nothing about the intended tint.
                if (plainWhite)
                {
                    // Looks for another image with the same sprite whose colour is not near white
                    // and whose alpha is above 0.5. The first such image supplies the panel
                    // colour.
                    Image[] all2 = settings.GetComponentsInChildren<Image>(true);
                    for (int i = 0; i < all2.Length; i++)
                    {
                        Image p = all2[i];
                        if (p == best || p.sprite != best.sprite) continue;
                        if (p.color.r >= 0.9f && p.color.g >= 0.9f && p.color.b >= 0.9f) continue;
                        if (p.color.a <= 0.5f) continue;
                        _nativePanelColor = p.color;
                        plainWhite = false;
                        break;
                    }
                }
                // The fixed tint replaces only the colour channels, and the panel keeps the found
                // image's alpha.
                if (plainWhite) _nativePanelColor = new Color(NativePanelTint.r, NativePanelTint.g, NativePanelTint.b, best.color.a);
                Plugin.Log.LogInfo("UI: settings background " + best.name + " color " + best.color
                                   + " material " + (panelMat != null ? panelMat.name : "-") + " → color " + _nativePanelColor);
            }

            // OK button: not the bar graphics but a button holding a text.
            Button btn = null;
            // A candidate button needs an Image with a sprite and a text component somewhere
            // beneath it. The first candidate is kept until one whose name contains ok, back,
            // close or apply replaces it and ends the loop.
            Button[] bs = settings.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < bs.Length; i++)
            {
                Image bi = bs[i].GetComponent<Image>();
                if (bi == null || bi.sprite == null) continue;
                Component t = null;
                Component[] ts = bs[i].GetComponentsInChildren<Component>(true);
                for (int j = 0; j < ts.Length; j++) if (IsTextComponent(ts[j])) { t = ts[j]; break; }
                if (t == null) continue;
                string n = bs[i].name.ToLowerInvariant();
                bool okBtn = n.Contains("ok") || n.Contains("back") || n.Contains("close") || n.Contains("apply");
                if (btn == null || okBtn) { btn = bs[i]; _nativeButtonText = t.gameObject; }
                if (okBtn) break;
            }
            if (btn != null)
            {
                _nativeButton = btn.gameObject;
                // The colour is read from components on the label object itself, not from its
                // children. Alpha is forced to 1, and the default stays unless alpha exceeds 0.5.
                Component[] cs = _nativeButtonText.GetComponents<Component>();
                for (int i = 0; i < cs.Length; i++)
                {
                    if (!IsTextComponent(cs[i])) continue;
                    PropertyInfo pi = cs[i].GetType().GetProperty("color");
                    if (pi == null) break;
                    Color c = (Color)pi.GetValue(cs[i], null);
                    if (c.a > 0.5f) _nativeButtonTextColor = new Color(c.r, c.g, c.b, 1f);
                    break;
                }
                Plugin.Log.LogInfo("UI: settings button " + btn.name + ", text color " + _nativeButtonTextColor);
            }

            // Section frame: the simple orange carved border around each settings section, if the game has one.
            for (int i = 0; i < imgs.Length; i++)
            {
                Image im = imgs[i];
                if (im == best || im.sprite == null) continue;
                if (im.type != Image.Type.Sliced) continue;
                string sn = im.sprite.name.ToLowerInvariant();
                if (!(Orangeish(im.color) || sn.Contains("border") || sn.Contains("frame") || sn.Contains("outline"))) continue;
                Rect r = im.rectTransform.rect;
                if (r.width < 300f || r.height < 200f) continue;
                _nativeFrame = im.sprite;
                _nativeFrameType = im.type;
                _nativeFrameColor = im.color;
                _nativeFramePpum = im.pixelsPerUnitMultiplier;
                break;
            }

            // Headings and section names: the largest text, and a smaller orange one for small headings.
            float bestSize = 0f;
            Component[] texts = settings.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                Component c = texts[i];
                if (!IsTextComponent(c)) continue;
                Type t = c.GetType();
                PropertyInfo pSize = t.GetProperty("fontSize");
                PropertyInfo pCol = t.GetProperty("color");
                float size = pSize != null ? Convert.ToSingle(pSize.GetValue(c, null)) : 0f;
                Color col = pCol != null ? (Color)pCol.GetValue(c, null) : Color.white;
                if (size > bestSize) { bestSize = size; _nativeTitle = c.gameObject; }
                // The label is taken only while none is set yet, so the first orange text between
                // 14 and 30 points wins.
                if (_nativeLabel == null && Orangeish(col) && size >= 14f && size <= 30f)
                {
                    _nativeLabel = c.gameObject;
                    LabelColor = new Color(col.r, col.g, col.b, 1f);
                }
            }
            Plugin.Log.LogInfo("UI: game settings window — background " + (_nativePanel != null ? _nativePanel.name : "-")
                               + ", section frame " + (_nativeFrame != null ? _nativeFrame.name : "-")
                               + ", title " + (_nativeTitle != null ? _nativeTitle.name : "-")
                               + ", label " + (_nativeLabel != null ? _nativeLabel.name : "-"));
        }

        /// <summary>The game draws text with UnityEngine.UI.Text or TextMeshPro.</summary>
        public static bool IsTextComponent(Component c)
        {
            // Matches on the exact runtime type name. A text class with another name is not
            // treated as text, and null is rejected.
            if (c == null) return false;
            string name = c.GetType().Name;
            return name == "TextMeshProUGUI" || name == "TMP_Text" || name == "Text";
        }

        /// <summary>
        /// Tries the built-in font names in order. A name that throws or returns nothing moves on
        /// to the next, and the result is null when none loads.
        /// </summary>
        private static Font LegacyFont()
        {
            if (_legacyFont != null) return _legacyFont;
            string[] fonts = { "LegacyRuntime.ttf", "Arial.ttf" };
            for (int i = 0; i < fonts.Length; i++)
            {
                try { _legacyFont = Resources.GetBuiltinResource<Font>(fonts[i]); }
                catch { }
                if (_legacyFont != null) break;
            }
            return _legacyFont;
        }

        /// <summary>
        /// Returns the centred 1920 by 1080 stage child, not the canvas object, and callers place
        /// their content under it. The scaler is handed to UiScaleFollow together with the fit
        /// size. Calling Apply straight away means the scale is set before the first frame.
        /// </summary>
        public static GameObject Canvas(string name, int order, float fitW = 1920f, float fitH = 1080f)
        {
            GameObject go = new GameObject(name);
            // Survives scene loads, so the caller is responsible for destroying it.
            Object.DontDestroyOnLoad(go);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            CanvasScaler sc = go.AddComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            go.AddComponent<GraphicRaycaster>();
            // Follows the game's own interface scale.
            UiScaleFollow follow = go.AddComponent<UiScaleFollow>();
            follow.Scaler = sc;
            follow.FitW = fitW;
            follow.FitH = fitH;
            follow.Apply();

            // Every coordinate is written against a 1920x1080 stage in the canvas centre.
            GameObject stage = new GameObject(name + "_Stage");
            stage.transform.SetParent(go.transform, false);
            RectTransform rt = stage.AddComponent<RectTransform>();
            // Anchors and pivot sit at the canvas centre with a fixed size, so stage coordinates
            // do not depend on screen resolution.
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(1920f, 1080f);
            return stage;
        }


        /// <summary>The game's own "larger/smaller UI" scale, clamped to 0.5-2; 1 if it can't be read.</summary>
        public static float GameGuiScale()
        {
            // Reads a static field, hence GetValue(null). A stored 2.5 is clamped to 2, and a
            // missing field or a failed cast returns 1.
            try
            {
                if (_guiScaleField == null)
                    _guiScaleField = AccessTools.Field(typeof(GuiScaler), "m_largeGuiScale");
                if (_guiScaleField != null)
                    return Mathf.Clamp((float)_guiScaleField.GetValue(null), 0.5f, 2f);
            }
            catch { }
            return 1f;
        }

        /// <summary>
        /// Returns the existing RectTransform or adds one.
        /// </summary>
        public static RectTransform Rect(GameObject go)
        {
            RectTransform rt = go.GetComponent<RectTransform>();
            if (rt == null) rt = go.AddComponent<RectTransform>();
            return rt;
        }

        /// <summary>Top-left positioned (y grows downwards like in Valheim's own windows).</summary>
        public static RectTransform Place(GameObject go, Transform parent, float x, float y, float w, float h, bool centered = false)
        {
            go.transform.SetParent(parent, false);
            RectTransform rt = Rect(go);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = centered ? new Vector2(0.5f, 0.5f) : new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
            return rt;
        }

        /// <summary>Window background in the style of the game's own popups.</summary>
        public static Image Panel(Transform parent, float x, float y, float w, float h, float alpha = 1f)
        {
            // Place runs before Find, but nothing in Place depends on the templates.
            GameObject go = new GameObject("GaldrPanel");
            Place(go, parent, x, y, w, h);
            Image img = go.AddComponent<Image>();
            // Only large windows get the settings window's panel; smaller ones use the wood panel.
            bool large = w >= 400f && h >= 300f;
            Find();
            if (large && _nativePanel != null)
            {
                img.sprite = _nativePanel;
                img.type = _nativePanelType;
                img.pixelsPerUnitMultiplier = _nativePanelPpum;
                // The stored panel colour's alpha is multiplied by the requested alpha, so 0.5
                // halves whatever opacity the game used.
                img.color = new Color(_nativePanelColor.r, _nativePanelColor.g, _nativePanelColor.b, _nativePanelColor.a * alpha);
            }
            else
            {
                // Small panels always get the wood panel. Large ones get it only when the art pack
                // returns no sprite.
                Sprite pop = large ? ArtPack.Panel() : null;
                img.sprite = pop != null ? pop : GameArt.WoodPanel();
                img.type = Image.Type.Sliced;
                img.color = new Color(1f, 1f, 1f, alpha);
            }

            // Large panels pop onto the screen.
            if (large) go.AddComponent<UiPop>();
            return img;
        }

        /// <summary>Inlaid box without its own background - the game uses these around menu sections.</summary>
        public static Image Frame(Transform parent, float x, float y, float w, float h, float alpha = 1f)
        {
            // Draws one of three ways. With the game's panel but no section frame, it uses a dark
            // translucent fill plus the generated carved line. Otherwise it uses the inset sprite,
            // dimmed to 0.55 alpha when the game's own frame is overlaid on windows of at least
            // 120 by 80.
            Find();
            GameObject go = new GameObject("GaldrInset");
            Place(go, parent, x, y, w, h);
            Image img = go.AddComponent<Image>();
            img.raycastTarget = false;
            // With the game's panel but no section frame from it: a dark fill with a thin carved line.
            if (_nativePanel != null && _nativeFrame == null)
            {
                img.color = new Color(0f, 0f, 0f, 0.18f * alpha);
                // Smaller insets get only the dark fill, with no line.
                if (w >= 60f && h >= 40f)
                {
                    Image line = Box(go.transform, 0f, 0f, w, h, new Color(SectionLine.r, SectionLine.g, SectionLine.b, alpha));
                    line.sprite = Outline();
                    line.type = Image.Type.Sliced;
                    line.fillCenter = false;
                    line.raycastTarget = false;
                }
                return img;
            }
            img.sprite = GameArt.Inset();
            img.type = Image.Type.Sliced;
            img.color = new Color(1f, 1f, 1f, alpha * (_nativeFrame != null ? 0.55f : 1f));
            if (_nativeFrame != null && w >= 120f && h >= 80f)
            {
                Image frame = Box(go.transform, 0f, 0f, w, h, _nativeFrameColor);
                frame.sprite = _nativeFrame;
                frame.type = _nativeFrameType;
                frame.pixelsPerUnitMultiplier = _nativeFramePpum;
                frame.fillCenter = false;
                frame.raycastTarget = false;
            }
            return img;
        }

        /// <summary>Thin line around the edge of a window (Sliced: 16x16 pixels with 4-pixel borders).</summary>
        private static Sprite Outline()
        {
            // Builds a 16 by 16 white texture whose alpha depends on the distance to the nearest
            // edge. Tinting the Image colours the line.
            if (_outline != null) return _outline;
            const int s = 16;
            Texture2D tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "GaldrOutline";
            Color32[] px = new Color32[s * s];
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    // Distance to the nearest edge: a solid 2 px line with a softer third pixel.
                    int band = Mathf.Min(Mathf.Min(x, y), Mathf.Min(s - 1 - x, s - 1 - y));
                    byte a = band < 2 ? (byte)255 : band == 2 ? (byte)90 : (byte)0;
                    px[y * s + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(px);
            // The second argument releases the CPU copy of the pixels, so the texture cannot be
            // read back afterwards.
            tex.Apply(false, true);
            // Four-pixel borders keep the three edge pixels unstretched when sliced, and the 100
            // pixels-per-unit setting fixes the line's drawn thickness.
            _outline = Sprite.Create(tex, new Rect(0f, 0f, s, s), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(4f, 4f, 4f, 4f));
            _outline.name = "GaldrOutline";
            return _outline;
        }

        /// <summary>
        /// The 12-pixel strip is centred on y, running from y - 6 to y + 6, and tinted Engrave at
        /// 0.38 alpha.
        /// </summary>
        public static Image Divider(Transform parent, float x, float y, float w)
        {
            Image img = Box(parent, x, y - 6f, w, 12f, new Color(Engrave.r, Engrave.g, Engrave.b, 0.38f));
            img.sprite = GameArt.Divider();
            return img;
        }

        /// <summary>
        /// Draws a white-tinted square at full sprite colour with its aspect preserved, so
        /// non-square icons are letterboxed inside it.
        /// </summary>
        public static Image Icon(Transform parent, Sprite s, float x, float y, float size, bool centered = false)
        {
            Image img = Box(parent, x, y, size, size, Color.white, centered);
            img.sprite = s;
            img.preserveAspect = true;
            return img;
        }

        /// <summary>Inventory slot with icon, stack count and click.</summary>
        public class SlotView
        {
            /// <summary>
            /// Fields the source does not provide stay null. The fallback box leaves Quality,
            /// Equipped, Tip and Bar unset.
            /// </summary>
            public GameObject Go;
            public RectTransform Rt;
            public Image Icon;       // swap the item with .sprite
            public GameObject Amount;
            public GameObject Quality;
            public GameObject Selected; // orange selection border
            public Image Equipped; // the game's equipped marker
            public UITooltip Tip; // the game's own hover text: topic and body separately
            public Button Btn;
            public Component Bar; // condition bar of the game itself
            public float Size;
        }

        /// <summary>
        /// Mapped to text anchors in SetAlign. TopLeft and any unmatched value use the top-left
        /// default.
        /// </summary>
        public enum Align { Left, Center, Right, TopLeft, BottomLeft }

        /// <summary>Slot in the game's own inventory element when one is available (the game's own indicators and tooltip); otherwise a box of its own.</summary>
        public static SlotView Slot(Transform parent, float cx, float cy, float size, Sprite icon, UnityEngine.Events.UnityAction onClick)
        {
            Find();
            SlotView v = new SlotView { Size = size };
            InventoryElement live = null;

            if (_slotPrefab != null)
            {
                v.Go = UnityEngine.Object.Instantiate(_slotPrefab);
                v.Go.name = "GaldrSlot";
                v.Go.SetActive(true);
                live = v.Go.GetComponent<InventoryElement>();
            }

            if (live != null)
            {
                RectTransform rt = Rect(v.Go);
                // The prefab is kept at its own size and scaled to the wanted size.
                float native = Mathf.Max(32f, rt.rect.width > 1f ? rt.rect.width : rt.sizeDelta.x);
                v.Rt = Place(v.Go, parent, cx, cy, native, native, true);
                v.Rt.localScale = Vector3.one * (size / native);
                v.Icon = live.m_icon;
                var amt = GetField(live, "m_amount") as Component;
                var qly = GetField(live, "m_quality") as Component;
                v.Amount = amt != null ? amt.gameObject : null;
                v.Quality = qly != null ? qly.gameObject : null;
                v.Selected = live.m_selected;
                v.Equipped = live.m_equiped;
                v.Tip = live.m_tooltip;
                v.Btn = live.m_button;
                v.Bar = live.m_durability;
                // All of the game's markers start hidden.
                if (live.m_queued != null) live.m_queued.gameObject.SetActive(false);
                if (live.m_noteleport != null) live.m_noteleport.gameObject.SetActive(false);
                if (live.m_food != null) live.m_food.gameObject.SetActive(false);
                if (live.m_dropFocus != null) live.m_dropFocus.gameObject.SetActive(false);
                if (v.Bar != null) v.Bar.gameObject.SetActive(false);
                if (v.Quality != null) v.Quality.SetActive(false);
                if (v.Equipped != null) v.Equipped.gameObject.SetActive(false);
                if (v.Selected != null) v.Selected.SetActive(false);
                if (v.Amount != null)
                {
                    // The amount text is emptied but left active, so callers only need to write a
                    // number.
                    SetText(v.Amount, "");
                    v.Amount.SetActive(true);
                }
                // Durability numbers and other texts the game has left in go.
                Component[] extras = v.Go.GetComponentsInChildren<Component>(true);
                for (int i = 0; i < extras.Length; i++)
                {
                    Component c = extras[i];
                    if (IsTextComponent(c) && c.gameObject != v.Amount && c.gameObject != v.Quality)
                        c.gameObject.SetActive(false);
                }
            }
            else
            {
                // A prefab copy without an InventoryElement is discarded, and the framed box is
                // built instead.
                if (v.Go != null) Object.Destroy(v.Go);
                // Frame takes a top-left corner, so the centre is shifted by half the size.
                Image frame = Frame(parent, cx - size / 2f, cy - size / 2f, size, size, 1f);
                frame.raycastTarget = true;
                v.Go = frame.gameObject;
                v.Rt = frame.rectTransform;
                v.Btn = v.Go.AddComponent<Button>();
                // The icon fills the middle 80 percent. For a 56 slot, that is a 44.8 square
                // starting 5.6 in from the top-left.
                v.Icon = Box(v.Go.transform, size * 0.1f, size * 0.1f, size * 0.8f, size * 0.8f, Color.white);
                v.Amount = Text(v.Go.transform, "", 0f, size - 22f, size - 4f, 20f, 15f, TextLight, Align.Right);
                // In orange: tint is multiplied into a white picture.
                Image sel = Box(v.Go.transform, -3f, -3f, size + 6f, size + 6f, new Color(1f, 0.6f, 0.15f, 0.9f));
                sel.sprite = GameArt.Inset();
                sel.type = Image.Type.Sliced;
                // Moved to the first child position so it draws behind the frame's children and
                // shows as a border around the slot.
                sel.transform.SetAsFirstSibling();
                v.Selected = sel.gameObject;
                v.Selected.SetActive(false);
            }

            if (v.Icon != null)
            {
                v.Icon.sprite = icon;
                v.Icon.enabled = icon != null;
                v.Icon.preserveAspect = true;
                v.Icon.raycastTarget = false;
            }
            if (v.Btn != null)
            {
                v.Btn.interactable = true;
                // A fresh event drops any listeners copied from the game's prefab before the
                // caller's handler is added.
                v.Btn.onClick = new Button.ButtonClickedEvent();
                if (onClick != null) v.Btn.onClick.AddListener(onClick);
            }
            return v;
        }

        /// <summary>The game's own hover text for a slot: writes topic and body into its own UITooltip.</summary>
        public static bool SetTip(SlotView v, string topic, string text)
        {
            // Returns false for fallback slots, which have no UITooltip, and when no tooltip
            // prefab is known. This method does not call Find itself, so it relies on the prefab
            // found by an earlier call.
            if (v == null || v.Tip == null) return false;
            if (v.Tip.m_tooltipPrefab == null) v.Tip.m_tooltipPrefab = _tooltipPrefab;
            if (v.Tip.m_tooltipPrefab == null) return false;
            v.Tip.Set(topic, text, null, Vector2.zero);
            return true;
        }

        /// <summary>Own UITooltip on any object, using the game's tooltip prefab.</summary>
        public static UITooltip AddTip(GameObject go, string topic, string text)
        {
            // An existing UITooltip on the object is reused instead of adding a second one.
            Find();
            if (go == null || _tooltipPrefab == null) return null;
            UITooltip t = go.GetComponent<UITooltip>();
            if (t == null) t = go.AddComponent<UITooltip>();
            t.m_tooltipPrefab = _tooltipPrefab;
            t.Set(topic, text, null, Vector2.zero);
            return t;
        }

        /// <summary>Requirement in the game's own list layout: icon with name and amount, amount light/red; returns the row's width.</summary>
        public static float Requirement(Transform parent, float x, float y, Sprite icon, string name, string amount, bool ok, string tipTopic = null)
        {
            // Returns how far the caller should advance horizontally for the next requirement.
            Find();
            GameObject row = null;
            if (_reqTemplate != null)
            {
                row = Object.Instantiate(_reqTemplate);
                row.name = "GaldrReq";
                row.SetActive(true);
                StripExtras(row);
            }

            if (row != null)
            {
                RectTransform rt = Rect(row);
                // The template's size is clamped: a 150 by 50 row becomes 120 by 64.
                float w = Mathf.Clamp(rt.rect.width > 1f ? rt.rect.width : rt.sizeDelta.x, 64f, 120f);
                float h = Mathf.Clamp(rt.rect.height > 1f ? rt.rect.height : rt.sizeDelta.y, 64f, 110f);
                Place(row, parent, x, y, w, h);

                Image icImg = null;
                GameObject nameObj = null, amountObj = null;
                Image[] imgs = row.GetComponentsInChildren<Image>(true);
                // The icon is the first child Image whose name contains "icon"; the row's own
                // Image is excluded.
                for (int i = 0; i < imgs.Length; i++)
                    if (imgs[i].gameObject != row && imgs[i].name.ToLowerInvariant().Contains("icon")) { icImg = imgs[i]; break; }
                Component[] texts = row.GetComponentsInChildren<Component>(true);
                for (int i = 0; i < texts.Length; i++)
                {
                    Component c = texts[i];
                    if (!IsTextComponent(c)) continue;
                    // "amount" is tested before "name", so an object whose name contains both
                    // becomes the amount. Later matches overwrite earlier ones.
                    string n = c.gameObject.name.ToLowerInvariant();
                    if (n.Contains("amount")) amountObj = c.gameObject;
                    else if (n.Contains("name")) nameObj = c.gameObject;
                }

                if (icImg != null) icImg.gameObject.SetActive(icon != null);
                if (nameObj != null) nameObj.SetActive(true);
                if (amountObj != null) amountObj.SetActive(true);

                if (icImg != null)
                {
                    icImg.sprite = icon;
                    icImg.enabled = icon != null;
                    icImg.preserveAspect = true;
                }
                // Name and amount are shrunk to fit, down to 9 points. The amount uses TextLight
                // when ok and Bad otherwise.
                if (nameObj != null) { SetText(nameObj, name, 0f, TextLight, null); Fit(nameObj, 9f); }
                if (amountObj != null) { SetText(amountObj, amount, 0f, ok ? TextLight : Bad, null); Fit(amountObj, 9f); }
                // Adds a hover tooltip with the given topic and an empty body, and only when a
                // topic is passed.
                if (tipTopic != null) AddTip(row, tipTopic, "");
                return Mathf.Max(w, 60f);
            }

            // The game's list is not there: one slot, number at the corner and a name below it.
            SlotView slot = Slot(parent, x + 28f, y + 28f, 56f, icon, null);
            SetText(slot.Amount, amount, 16f, ok ? TextLight : Bad, Align.Right);
            Text(parent, name, x - 10f, y + 58f, 76f, 36f, 13f, TextLight);
            return 80f;
        }

        /// <summary>Plain colour box for bars, dots, dividers and armour plates.</summary>
        public static Image Box(Transform parent, float x, float y, float w, float h, Color c, bool centered = false)
        {
            // Raycasts are off, so boxes never block clicks on what lies beneath them.
            GameObject go = new GameObject("GaldrBox");
            Place(go, parent, x, y, w, h, centered);
            Image img = go.AddComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Line between two points (top-left coordinates), turned and thickened.</summary>
        public static void Line(Transform parent, Vector2 a, Vector2 b, float width, Color c, Sprite sprite = null)
        {
            // Positions a rotated rectangle at the midpoint of the two points. For example, a =
            // (0, 0) and b = (100, 100) give points (0, 0) and (100, -100), a centre of (50, -50),
            // a length of about 141.4 and an angle of -45 degrees. The width becomes the
            // rectangle's height.
            GameObject go = new GameObject("GaldrLine");
            go.transform.SetParent(parent, false);
            RectTransform rt = Rect(go);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            Vector2 p0 = new Vector2(a.x, -a.y);
            Vector2 p1 = new Vector2(b.x, -b.y);
            rt.anchoredPosition = (p0 + p1) * 0.5f;
            rt.sizeDelta = new Vector2(Vector2.Distance(p0, p1), width);
            float angle = Mathf.Atan2(p1.y - p0.y, p1.x - p0.x) * Mathf.Rad2Deg;
            rt.localRotation = Quaternion.Euler(0f, 0f, angle);
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.color = c;
            img.raycastTarget = false;
        }

        /// <summary>Heading in the type of the game's crafting station name.</summary>
        public static GameObject RunicHeader(Transform parent, string text, float x, float y, float w, float h, float size, Color color, Align align = Align.TopLeft)
        {
            Find();
            // Falls back from header to title to body template, and MakeText builds plain Text if
            // all three are missing.
            GameObject tpl = _headerTemplate ?? _titleTemplate ?? _textTemplate;
            return MakeText(tpl, parent, text, x, y, w, h, size, color, align, false);
        }

        /// <summary>Heading of a window in the game's own type.</summary>
        public static GameObject Header(Transform parent, string text, float x, float y, float w, float h, float size, Color color, Align align = Align.TopLeft, bool centered = false)
        {
            Find();
            // Prefers the settings menu's largest text, then the same chain RunicHeader uses.
            return MakeText(_nativeTitle ?? _headerTemplate ?? _titleTemplate ?? _textTemplate, parent, text, x, y, w, h, size, color, align, centered);
        }

        public static GameObject Label(Transform parent, string text, float x, float y, float w, float h, float size, Align align = Align.TopLeft)
        {
            Find();
            // The colour is always LabelColor, which FindNative may have set to the game's orange
            // label colour.
            return MakeText(_nativeLabel ?? _textTemplate, parent, text, x, y, w, h, size, LabelColor, align, false);
        }

        public static GameObject Text(Transform parent, string text, float x, float y, float w, float h, float size, Color color, Align align = Align.TopLeft, bool title = false, bool centered = false)
        {
            Find();
            // The title template is used only when requested and available; otherwise the body
            // template is used.
            GameObject tpl = title && _titleTemplate != null ? _titleTemplate : _textTemplate;
            return MakeText(tpl, parent, text, x, y, w, h, size, color, align, centered);
        }

        /// <summary>Game text: a copy of the given template when there is one, otherwise plain UnityEngine Text.</summary>
        private static GameObject MakeText(GameObject tpl, Transform parent, string text, float x, float y, float w, float h, float size, Color color, Align align, bool centered)
        {
            GameObject go;
            if (tpl != null)
            {
                // The clone keeps the template's font, material and effects. Its children are
                // removed and copied extras stripped, so only the text component itself remains.
                go = Object.Instantiate(tpl);
                go.name = "GaldrText";
                go.SetActive(true);
                for (int i = go.transform.childCount - 1; i >= 0; i--)
                    Object.Destroy(go.transform.GetChild(i).gameObject);
                StripExtras(go);
            }
            else
            {
                go = new GameObject("GaldrText");
                Text t = go.AddComponent<Text>();
                t.font = LegacyFont();
                // The fallback text wraps horizontally and may spill past its rect vertically.
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.verticalOverflow = VerticalWrapMode.Overflow;
            }
            Place(go, parent, x, y, w, h, centered);
            SetText(go, text, size, color, align);
            Graphic[] gs = go.GetComponents<Graphic>();
            // Raycasts are disabled only on graphics attached to the text object itself.
            for (int i = 0; i < gs.Length; i++) gs[i].raycastTarget = false;
            return go;
        }

        /// <summary>
        /// Arguments left at their defaults are not touched, so a call with only a text keeps the
        /// size, colour and alignment already set.
        /// </summary>
        public static void SetText(GameObject go, string text, float size = -1f, Color? color = null, Align? align = null)
        {
            if (go == null) return;
            // This runs every frame: a plain text change goes straight to the cached component, and an unchanged text is skipped.
            int key = go.GetInstanceID();
            bool plain = size <= 0f && color == null && align == null;
            Component last;
            // Fast path for text-only calls on an object seen before. If the last written value
            // equals the new one, nothing is done: a counter set to "12" on consecutive frames
            // costs two dictionary lookups.
            if (plain && TextOf.TryGetValue(key, out last) && last != null)
            {
                string prev;
                if (LastText.TryGetValue(key, out prev) && prev == text) return;
                SetProp(last, last.GetType(), "text", text);
                LastText[key] = text;
                return;
            }
            // Both caches are keyed by instance ID and cleared together once over 4000 entries, so
            // destroyed objects do not pile up. The next call per object takes the slow path
            // again.
            if (LastText.Count > 4000) { LastText.Clear(); TextOf.Clear(); }

            // Only the first text component under the object is written, and it becomes the cached
            // target.
            Component[] comps = go.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < comps.Length; i++)
            {
                Component c = comps[i];
                if (!IsTextComponent(c)) continue;
                Type t = c.GetType();
                SetProp(c, t, "text", text);
                LastText[key] = text;
                TextOf[key] = c;
                if (size > 0f)
                {
                    // TextMeshPro takes a float size and legacy Text an int. The float attempt
                    // fails the type check on Text, so 15.6 is retried as 16.
                    if (!SetProp(c, t, "fontSize", size)) SetProp(c, t, "fontSize", Mathf.RoundToInt(size));
                    // The size given is the size wanted: the template's auto-sizing is turned off.
                    SetProp(c, t, "enableAutoSizing", false);
                    SetProp(c, t, "resizeTextForBestFit", false);
                }
                if (color.HasValue) SetProp(c, t, "color", color.Value);
                // Colour tags (<color=orange>) work everywhere, and long text wraps.
                SetProp(c, t, "richText", true);
                SetProp(c, t, "enableWordWrapping", true);
                if (align.HasValue) SetAlign(c, t, align.Value);
                return;
            }
        }

        /// <summary>A caption that fits: turns off word wrap and lets auto-sizing shrink the text down to the given minimum.</summary>
        public static void Fit(GameObject go, float minSize)
        {
            if (go == null) return;
            Component[] comps = go.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < comps.Length; i++)
            {
                Component c = comps[i];
                if (!IsTextComponent(c)) continue;
                Type t = c.GetType();
                SetProp(c, t, "enableWordWrapping", false);
                SetEnum(c, t, "overflowMode", "Overflow");
                PropertyInfo pi = t.GetProperty("fontSize");
                if (pi != null && pi.PropertyType == typeof(float))
                {
                    float now = (float)pi.GetValue(c, null);
                    SetProp(c, t, "fontSizeMax", Mathf.Max(now, minSize));
                    SetProp(c, t, "fontSizeMin", minSize);
                    SetProp(c, t, "enableAutoSizing", true);
                }
                else
                {
                    SetProp(c, t, "resizeTextMinSize", Mathf.RoundToInt(minSize));
                    SetProp(c, t, "resizeTextForBestFit", true);
                }
                return;
            }
        }

        /// <summary>Measured height a prepared text will need. 0 if the underlying type does not offer it.</summary>
        public static float PreferredHeight(GameObject go)
        {
            if (go == null) return 0f;
            Component[] comps = go.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < comps.Length; i++)
            {
                if (!IsTextComponent(comps[i])) continue;
                try
                {
                    PropertyInfo pi = comps[i].GetType().GetProperty("preferredHeight");
                    if (pi != null) return Convert.ToSingle(pi.GetValue(comps[i], null));
                }
                catch { }
                return 0f;
            }
            return 0f;
        }

        /// <summary>A caption that fits keeps the size it is given; a long one is auto-sized down to the minimum (TextMeshPro only).</summary>
        public static void Shrink(GameObject go, float minSize)
        {
            if (go == null) return;
            Component[] comps = go.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < comps.Length; i++)
            {
                Component c = comps[i];
                if (!IsTextComponent(c)) continue;
                Type t = c.GetType();
                PropertyInfo pi = t.GetProperty("fontSize");
                if (pi != null && pi.PropertyType == typeof(float))
                {
                    float now = (float)pi.GetValue(c, null);
                    SetProp(c, t, "fontSizeMax", Mathf.Max(now, minSize));
                    SetProp(c, t, "fontSizeMin", minSize);
                    SetProp(c, t, "enableAutoSizing", true);
                }
                return;
            }
        }

        /// <summary>
        /// Sets an enum property by member name. A missing, read-only or non-enum property, or an
        /// unknown name, changes nothing.
        /// </summary>
        private static void SetEnum(Component c, Type type, string prop, string value)
        {
            PropertyInfo pi = type.GetProperty(prop);
            if (pi == null || !pi.CanWrite || !pi.PropertyType.IsEnum) return;
            try { pi.SetValue(c, Enum.Parse(pi.PropertyType, value), null); }
            catch { }
        }

        /// <summary>
        /// A TextAnchor property means legacy Text. Any other alignment type is given
        /// TextMeshPro-style names, and an unknown name is silently ignored.
        /// </summary>
        private static void SetAlign(Component c, Type type, Align a)
        {
            PropertyInfo pi = type.GetProperty("alignment");
            if (pi == null || !pi.CanWrite) return;
            string v;
            if (pi.PropertyType.Name == "TextAnchor")
            {
                switch (a)
                {
                    case Align.Right: v = "MiddleRight"; break;
                    case Align.Center: v = "MiddleCenter"; break;
                    case Align.BottomLeft: v = "LowerLeft"; break;
                    case Align.Left: v = "MiddleLeft"; break;
                    default: v = "UpperLeft"; break;
                }
            }
            else
            {
                switch (a)
                {
                    case Align.Right: v = "MidlineRight"; break;
                    case Align.Center: v = "Center"; break;
                    case Align.BottomLeft: v = "BottomLeft"; break;
                    case Align.Left: v = "MidlineLeft"; break;
                    default: v = "TopLeft"; break;
                }
            }
            try { pi.SetValue(c, Enum.Parse(pi.PropertyType, v), null); }
            catch { }
        }

        // Properties are looked up once per type and name and cached, as this runs for every text each frame.
        private static readonly Dictionary<int, string> LastText = new Dictionary<int, string>();
        /// <summary>
        /// Maps an object's instance ID to the text component SetText last wrote. Unity's null
        /// check lets the fast path skip entries whose component was destroyed.
        /// </summary>
        private static readonly Dictionary<int, Component> TextOf = new Dictionary<int, Component>();
        /// <summary>
        /// Lookups that find nothing are cached as null too, so a missing property is not searched
        /// for again on that type.
        /// </summary>
        private static readonly Dictionary<KeyValuePair<Type, string>, PropertyInfo> Props = new Dictionary<KeyValuePair<Type, string>, PropertyInfo>();

        /// <summary>
        /// Returns false for a missing, read-only or type-mismatched property and for any
        /// exception. A null value throws on GetType and ends in false, so a null text is never
        /// written.
        /// </summary>
        private static bool SetProp(object obj, Type type, string name, object value)
        {
            try
            {
                var key = new KeyValuePair<Type, string>(type, name);
                PropertyInfo pi;
                if (!Props.TryGetValue(key, out pi))
                {
                    pi = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                    Props[key] = pi;
                }
                if (pi == null || !pi.CanWrite) return false;
                if (!pi.PropertyType.IsAssignableFrom(value.GetType())) return false;
                pi.SetValue(obj, value, null);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Takes out everything copied from the game that is not the text or the picture itself: tooltips, gamepad, localisation, animation and layout sizing.</summary>
        private static void StripExtras(GameObject go)
        {
            // Destroyed immediately, so code right after the call, such as GetComponent or
            // SetText, no longer sees these components.
            Component[] all = go.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Component c = all[i];
                if (c == null) continue;
                string n = c.GetType().Name;
                if (n == "UIGamePad" || n == "Localize" || n == "UITooltip" || n == "Animator"
                    || n == "ContentSizeFitter" || n == "LayoutElement")
                    Object.DestroyImmediate(c);
            }
            // Copies may come from hidden or faded parts of the game's window.
            Wake(go);
        }

        /// <summary>Puts the font's own material onto each text and clears any outline width set on top of it.</summary>
        public static void Plain(GameObject go)
        {
            // Looks for the font's material as a public field first, then as a property. It writes
            // it only where the text type has a writable fontSharedMaterial. Texts without a font
            // are skipped, and errors are ignored per component.
            if (go == null) return;
            Component[] comps = go.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < comps.Length; i++)
            {
                Component c = comps[i];
                if (!IsTextComponent(c)) continue;
                try
                {
                    Type t = c.GetType();
                    PropertyInfo fontProp = t.GetProperty("font");
                    object font = fontProp != null ? fontProp.GetValue(c, null) : null;
                    if (font == null) continue;
                    object mat = null;
                    FieldInfo mf = font.GetType().GetField("material");
                    if (mf != null) mat = mf.GetValue(font);
                    if (mat == null)
                    {
                        PropertyInfo mp = font.GetType().GetProperty("material");
                        if (mp != null) mat = mp.GetValue(font, null);
                    }
                    PropertyInfo sharedMat = t.GetProperty("fontSharedMaterial");
                    if (mat != null && sharedMat != null && sharedMat.CanWrite)
                        sharedMat.SetValue(c, mat, null);
                    SetProp(c, t, "outlineWidth", 0f);
                }
                catch (Exception) { }
            }
        }

        /// <summary>Turns every graphic of a copy on and sets its canvas groups fully opaque.</summary>
        public static void Wake(GameObject go)
        {
            // Inactive child objects are included, but only component enabled flags and group
            // alpha change; no object is activated here.
            if (go == null) return;
            Graphic[] gs = go.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < gs.Length; i++) gs[i].enabled = true;
            CanvasGroup[] groups = go.GetComponentsInChildren<CanvasGroup>(true);
            for (int i = 0; i < groups.Length; i++) groups[i].alpha = 1f;
        }

        /// <summary>A real button in the game's own style: a copy of the settings window's or crafting button with a new label.</summary>
        public static Button Button(Transform parent, string text, float x, float y, float w, float h, float size, UnityEngine.Events.UnityAction onClick, bool centered = false)
        {
            // Prefers the settings menu's button over the crafting button. With neither available,
            // it builds a dark Image with a Button and a Gold label.
            Find();
            GameObject template = _nativeButton ?? _buttonTemplate;
            GameObject go;
            Button btn;

            if (template != null)
            {
                go = Object.Instantiate(template);
                go.name = "GaldrButton";
                go.SetActive(true);
                StripExtras(go);
                btn = go.GetComponent<Button>();
                // The copy's children (its old label) go; a new text is put in.
                for (int i = go.transform.childCount - 1; i >= 0; i--)
                    Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
                // Settings-menu copies get their label from the settings button's own text in its
                // colour. Crafting-button copies use the body text template in the colour read
                // from the crafting button.
                StretchFull(_nativeButton != null
                    ? MakeText(_nativeButtonText ?? _nativeLabel ?? _textTemplate, go.transform, text, 0f, 0f, w, h, size, _nativeButtonTextColor, Align.Center, false)
                    : Text(go.transform, text, 0f, 0f, w, h, size, _buttonTextColor, Align.Center));
            }
            else
            {
                go = new GameObject("GaldrButton");
                Image img = go.AddComponent<Image>();
                img.color = new Color(0.25f, 0.2f, 0.15f, 0.95f);
                btn = go.AddComponent<Button>();
                StretchFull(Text(go.transform, text, 0f, 0f, w, h, size, Gold, Align.Center));
            }

            // Placed after the label exists; StretchFull already ties the label to the button's
            // final size.
            Place(go, parent, x, y, w, h, centered);
            btn.interactable = true;
            btn.enabled = true;
            // A new click event drops listeners copied with the template, so only the caller's
            // handler runs.
            btn.onClick = new Button.ButtonClickedEvent();
            if (onClick != null) btn.onClick.AddListener(onClick);

            // The game's own click sound on copied buttons is re-enabled so it picks up the copy.
            ButtonSfx sfx = go.GetComponent<ButtonSfx>();
            if (sfx != null) { sfx.enabled = false; sfx.enabled = true; }
            return btn;
        }

        /// <summary>
        /// Fills the parent with a 4-pixel inset left and right and 2 pixels top and bottom: a 200
        /// by 40 button gets a 192 by 36 label.
        /// </summary>
        public static void StretchFull(GameObject go)
        {
            RectTransform rt = Rect(go);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(4f, 2f);
            rt.offsetMax = new Vector2(-4f, -2f);
            rt.localRotation = Quaternion.identity;
            rt.localScale = Vector3.one;
        }

        /// <summary>Button colour: the game's button picture is multiplied by the tint.</summary>
        public static void Tint(Button b, Color c)
        {
            // Only the button's own Image is tinted, not its label.
            if (b == null) return;
            Image img = b.GetComponent<Image>();
            if (img != null) img.color = c;
        }

        /// <summary>
        /// Destroy is deferred, so the children are still counted until the end of the frame.
        /// Counting down keeps the indices valid either way.
        /// </summary>
        public static void ClearChildren(Transform t)
        {
            for (int i = t.childCount - 1; i >= 0; i--)
                Object.Destroy(t.GetChild(i).gameObject);
        }

        /// <summary>The game's GuiBar type, looked up once by name in the loaded assemblies.</summary>
        public static Type GuiBarType()
        {
            // Searches every loaded assembly by the exact type name and stops at the first hit. An
            // assembly that throws is skipped.
            if (_guiBarSearched) return _guiBarType;
            _guiBarSearched = true;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Type t = null;
                try { t = assemblies[i].GetType("GuiBar"); }
                catch { }
                if (t != null) { _guiBarType = t; break; }
            }
            return _guiBarType;
        }

        /// <summary>Calls one of the game's GuiBar methods (SetValue, SetColor, ...) by name with one argument.</summary>
        public static void CallBar(Component bar, string method, object arg)
        {
            // The method is matched against the argument's runtime type, so a float argument finds
            // a method taking a float. A null argument, a missing method or a failing call is
            // ignored.
            if (bar == null) return;
            try
            {
                MethodInfo mi = AccessTools.Method(bar.GetType(), method, new Type[] { arg.GetType() });
                if (mi != null) mi.Invoke(bar, new[] { arg });
            }
            catch { }
        }

        /// <summary>The game's bars under a root.</summary>
        public static List<Component> Bars(GameObject root)
        {
            // Returns an empty list when the bar type is unknown or the root is null, with
            // inactive children included.
            List<Component> list = new List<Component>();
            var t = GuiBarType();
            if (t == null || root == null) return list;
            Component[] comps = root.GetComponentsInChildren(t, true);
            for (int i = 0; i < comps.Length; i++) list.Add(comps[i]);
            return list;
        }

        public static readonly Color Gold = new Color(1f, 0.79f, 0.37f);
        public static readonly Color Orange = new Color(1f, 0.647f, 0f); // #FFA500

        /// <summary>
        /// Requirement uses TextLight for amounts that are met and Bad for amounts that are not.
        /// </summary>
        public static readonly Color TextLight = new Color(0.93f, 0.89f, 0.8f);
        public static readonly Color TextDim = new Color(0.66f, 0.61f, 0.52f);
        public static readonly Color Bad = new Color(0.95f, 0.36f, 0.27f);
        public static readonly Color Good = new Color(0.6f, 0.88f, 0.45f);

        /// <summary>
        /// Divider draws with this colour at 0.38 alpha.
        /// </summary>
        public static readonly Color Engrave = new Color(0.86f, 0.76f, 0.58f);
    }
}
