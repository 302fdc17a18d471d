/*
 * Adds a blue mana bar, a status line and a row of spell tiles to the game's HUD by cloning the
 * HUD's own health bar, the bar's number text and its status-effect template. Tick is the
 * per-frame entry point. It hides everything while there is no magic data and retries Build every
 * two seconds until Build succeeds or fails for good. After that it repositions the bar, refreshes
 * the tiles, resizes the bar when max mana changes and sets the fill widths itself through
 * SetBars. SetBars and TintBars share the fill list that SetBars captures on its first call. When
 * building fails for good, _failed lets DrawFallback draw a plain IMGUI bar instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Galdr
{
    /// <summary>
    /// HUD: the mana bar is the vanilla health bar cloned and recoloured blue,
    /// placed to the right of the health and eitr bars. The spells sit above it
    /// as icon tiles cloned from the status effect template.
    /// </summary>
    public class Hud
    {
        /// <summary>
        /// Supplies mana, max mana, cooldowns, display names and the listening state for every part
        /// of the HUD.
        /// </summary>
        readonly MagicController _mc;
        GameObject _bar;        // mana: the health bar cloned, recoloured
        /// <summary>
        /// Bar components UiKit.Bars found in the clone; SetBars reads m_bar and m_width from them
        /// once, and Tick sends them max values.
        /// </summary>
        List<Component> _bars;
        GameObject _barText;    // the number on the cloned bar
        GameObject _status;     // status line beside the bar
        RectTransform _src;     // health bar we clone geometry from
        RectTransform _eitrSrc; // eitr bar: we line up with right edge of the widest
        RectTransform _tileTpl;  // status effect template used for the spell tiles
        /// <summary>
        /// Set when Build returns false while the game HUD exists, or when it throws; it stops
        /// further attempts and enables DrawFallback.
        /// </summary>
        bool _failed;
        /// <summary>
        /// Records which vanilla bar was cloned; Tick uses it to choose between SetMaxValue alone
        /// and the width-resizing branch.
        /// </summary>
        bool _fromEitr;
        /// <summary>
        /// Time.time before which Tick will not call Build again; each attempt pushes it 2 seconds
        /// ahead.
        /// </summary>
        float _nextTry;

        /// <summary>
        /// Spell icon cooldown tiles, cloned from Hud.m_statusEffectTemplate.
        /// The clone is activated with SetActive(true) to show it.
        /// </summary>
        readonly List<GameObject> _tiles = new List<GameObject>();
        /// <summary>
        /// Horizontal distance between tile origins; replaced by the HUD's status effect spacing
        /// when that is above 1.
        /// </summary>
        float _tileStep = 60f;

        /// <summary>
        /// Max mana the bars were last sized for; -1 makes the first Tick apply it, because MaxMana
        /// is clamped to at least 1 there.
        /// </summary>
        float _lastMax = -1f;

        // Per-component fill RectTransforms and the width the component was
        // set up for. Driving these ourselves disables animation, smoothing
        // and drain — all of which would otherwise snap the bar back to full.
        readonly List<KeyValuePair<RectTransform, float>> _fills = new List<KeyValuePair<RectTransform, float>>();
        /// <summary>
        /// Time.time until which the no-mana flash lasts; FlashNoMana sets it and TintBars reads
        /// it.
        /// </summary>
        float _flashUntil;

        public Hud(MagicController mc)
        {
            _mc = mc;
        }

        /// <summary>
        /// True when red dominates: above 0.35 and more than 1.6 times both green and blue. For
        /// example, (0.8, 0.2, 0.2) passes because 0.8 &gt; 0.32, while (0.5, 0.4, 0.1) fails
        /// because 0.5 &lt; 0.64.
        /// </summary>
        static bool Reddish(Color c)
        {
            return c.r > 0.35f && c.r > c.g * 1.6f && c.r > c.b * 1.6f;
        }

        /// <summary>Same luminance, push it to blue.</summary>
        static Color ToBlue(Color c)
        {
            // Keeps the brightest channel as blue, with green at 0.6 of it and red at 0.35 of it,
            // and keeps alpha: (0.8, 0.2, 0.2, 1) becomes (0.28, 0.48, 0.8, 1).
            float l = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            return new Color(l * 0.35f, l * 0.6f, l, c.a);
        }

        /// <summary>
        /// Colour of the fill, the resting colour the flash returns to, and the fill of the IMGUI
        /// fallback.
        /// </summary>
        static readonly Color ManaColor = new Color(0.33f, 0.55f, 1f);

        // -------------------------------------------------------- build --

        bool Build()
        {
            // A missing HUD instance returns false, and Tick treats that as "not yet" rather than
            // failure, so the build is retried later.
            global::Hud hud = global::Hud.instance;
            if (hud == (UnityEngine.Object)null) return false;

            // The vanilla HUD keeps its health bar root in a private field.
            FieldInfo rootField = AccessTools.Field(typeof(global::Hud), "m_healthBarRoot");
            // A missing field or a value of the wrong type both end in the warning and a false
            // result.
            RectTransform hpRoot = rootField != (FieldInfo)null ? rootField.GetValue(hud) as RectTransform : null;
            if (hpRoot == (UnityEngine.Object)null)
            {
                Plugin.Log.LogWarning("Интерфейс: полоса здоровья не найдена, мана будет простой полосой");
                return false;
            }

            RectTransform eitrRoot = hud.m_eitrBarRoot;
            _src = hpRoot;
            _eitrSrc = eitrRoot;
            _tileTpl = hud.m_statusEffectTemplate;
            // The HUD's spacing is adopted only above 1; otherwise tiles keep the default step of
            // 60.
            if (hud.m_statusEffectSpacing > 1f)
            {
                _tileStep = hud.m_statusEffectSpacing;
            }

            // Clone the vanilla health bar (the eitr bar is the alternative source)
            bool fromEitr = false;
            _fromEitr = fromEitr;
            RectTransform model = fromEitr ? eitrRoot : hpRoot;
            // The clone goes under the health bar's parent, so the parent-space coordinates from
            // Bounds for it and for _src can be compared directly.
            _bar = UnityEngine.Object.Instantiate(((Component)model).gameObject,
                ((Transform)hpRoot).parent);
            ((UnityEngine.Object)_bar).name = "GaldrManaBar";

            // the clone may be mid-animation and transparent/hidden —
            // make it fully ours to drive.
            foreach (Behaviour a in _bar.GetComponentsInChildren<Behaviour>(true))
            {
                // Animators are matched by type name and destroyed immediately, so none can replay
                // a fade or hide state on the clone.
                if ((UnityEngine.Object)a != (UnityEngine.Object)null && ((object)a).GetType().Name == "Animator")
                    UnityEngine.Object.DestroyImmediate((UnityEngine.Object)a);
            }
            foreach (CanvasGroup cg in _bar.GetComponentsInChildren<CanvasGroup>(true))
                cg.alpha = 1f;
            _bar.SetActive(true);

            StringBuilder parts = new StringBuilder();
            // Collects child names for the log line and makes nearly invisible graphics (alpha
            // below 0.05) opaque; graphics named like "flash" are left hidden.
            foreach (Graphic g in _bar.GetComponentsInChildren<Graphic>(true))
            {
                parts.Append(g.name).Append(g.gameObject.activeSelf ? "" : "(off)").Append(' ');
                if (!g.name.ToLowerInvariant().Contains("flash") && g.color.a < 0.05f)
                {
                    Color c = g.color; c.a = 1f; g.color = c;
                }
            }
            Plugin.Log.LogInfo("Интерфейс: полоса маны из " + (fromEitr ? "эйтра" : "здоровья") + ": " + parts);

            RectTransform mine = _bar.GetComponent<RectTransform>();
            Place();  // before the bars capture m_width

            // reddish images of the cloned bar turn blue
            if (!fromEitr)
            {
                // Only images judged reddish are recoloured, so frames and backgrounds keep their
                // original colours.
                foreach (Image gradient in _bar.GetComponentsInChildren<Image>(true))
                {
                    if (Reddish(gradient.color))
                        gradient.color = ToBlue(gradient.color);
                }
            }
            // Each bar gets the mana colour and has its smooth drain, smooth fill and change delay
            // turned off; SetField skips any field a bar type lacks.
            _bars = UiKit.Bars(_bar);
            foreach (Component bar in _bars)
            {
                if (!fromEitr)
                    UiKit.CallBar(bar, "SetColor", ManaColor);
                SetField(bar, "m_smoothDrain", false);
                SetField(bar, "m_smoothFill", false);
                SetField(bar, "m_changeDelay", 0f);
            }

            // The first text component in the clone becomes the number display; the break keeps it
            // to one.
            foreach (Component c in _bar.GetComponentsInChildren<Component>(true))
            {
                if (UiKit.IsTextComponent(c)) { _barText = c.gameObject; break; }
            }

            // status text beside the bar, cloned from the bar's number
            if (_barText != (UnityEngine.Object)null)
            {
                // The bar's bounds in its parent's space give the status anchor: 12 units right of
                // the bar's right edge, level with its bottom.
                Vector2 sMin, sMax;
                Bounds(mine, out sMin, out sMax);
                _status = UnityEngine.Object.Instantiate(_barText, ((Transform)hpRoot).parent);
                ((UnityEngine.Object)_status).name = "GaldrStatus";
                RectTransform srt = _status.GetComponent<RectTransform>();
                ((Transform)srt).localRotation = Quaternion.identity;
                ((Transform)srt).localScale = Vector3.one;
                // A bottom-left pivot makes the 520 by 160 text box grow up and to the right from
                // that anchor.
                srt.pivot = new Vector2(0f, 0f);
                srt.sizeDelta = new Vector2(520f, 160f);
                ((Transform)srt).localPosition = new Vector3(sMax.x + 12f, sMin.y, 0f);
                UiKit.SetText(_status, "", 20f, UiKit.TextLight, UiKit.Align.BottomLeft);
                // Raycasting is turned off so the status text does not catch clicks meant for the
                // game.
                foreach (Graphic g in _status.GetComponents<Graphic>())
                    g.raycastTarget = false;
            }
            Plugin.Log.LogInfo("Интерфейс: полоса маны создана (" + _bars.Count + " полос в клоне)");
            return true;
        }

        /// <summary>
        /// Starts a 0.5 second flash; TintBars renders it on each SetBars call.
        /// </summary>
        public void FlashNoMana()
        {
            _flashUntil = Time.time + 0.5f;
        }

        void TintBars()
        {
            // mix our blue with red and blink a little
            float t = Mathf.Clamp01((_flashUntil - Time.time) / 0.5f);
            Color mix = Color.Lerp(ManaColor, new Color(1f, 0.25f, 0.2f),
                t * (0.6f + 0.4f * Mathf.Sin(Time.time * 40f)));
            foreach (KeyValuePair<RectTransform, float> pair in _fills)
            {
                // Fills destroyed along with their objects are skipped.
                if ((UnityEngine.Object)pair.Key == (UnityEngine.Object)null) continue;
                Image img = ((Component)pair.Key).GetComponent<Image>();
                if (img != (UnityEngine.Object)null) img.color = mix;
            }
        }

        /// <summary>
        /// frac is the filled share, 0 to 1. The first call captures every bar's fill rect and full
        /// width into _fills, then disables the bar so it no longer resizes the fill.
        /// </summary>
        void SetBars(float frac)
        {
            // Runs only while nothing is captured; _bars is null until Build has run.
            if (_fills.Count == 0 && _bars != null)
            {
                foreach (Component bar in _bars)
                {
                    FieldInfo mf = AccessTools.Field(((object)bar).GetType(), "m_bar");
                    RectTransform mbar = mf != (FieldInfo)null ? mf.GetValue(bar) as RectTransform : null;
                    if (mbar == (UnityEngine.Object)null) continue;
                    FieldInfo wf = AccessTools.Field(((object)bar).GetType(), "m_width");
                    // When m_width is absent or not yet set (1 or below), the fill's current rect
                    // width counts as full width.
                    float width = wf != (FieldInfo)null ? (float)wf.GetValue(bar) : 0f;
                    if (width <= 1f) width = mbar.rect.width;
                    ((Behaviour)(object)bar).enabled = false;  // we drive the sizes now
                    // Full width is stored with the fill, so each frame sets width × frac; a
                    // 200-wide fill at frac 0.25 becomes 50.
                    _fills.Add(new KeyValuePair<RectTransform, float>(mbar, width));
                }
                // If no bar exposed m_bar, the bars receive the raw mana through SetValue instead,
                // and capture is tried again on the next call.
                if (_fills.Count == 0)
                {
                    foreach (Component bar in _bars) UiKit.CallBar(bar, "SetValue", _mc.Mana);
                    return;
                }
            }
            foreach (KeyValuePair<RectTransform, float> pair in _fills)
            {
                if ((UnityEngine.Object)pair.Key != (UnityEngine.Object)null)
                    pair.Key.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, pair.Value * frac);
            }
            // Tinting continues for 0.1 s after the flash ends, so a final call with t at 0 resets
            // the fill to ManaColor.
            if (_flashUntil > Time.time - 0.1f) TintBars();
        }

        /// <summary>
        /// Moves the bar so its left edge sits 8 units right of the health bar, or of the eitr bar
        /// when that reaches further, with its bottom level with the health bar's bottom.
        /// </summary>
        void Place()
        {
            if (_bar == (UnityEngine.Object)null || _src == (UnityEngine.Object)null) return;
            RectTransform mine = _bar.GetComponent<RectTransform>();
            Vector2 hpMin, hpMax;
            Bounds(_src, out hpMin, out hpMax);
            float right = hpMax.x;
            Player pl = Player.m_localPlayer;
            // The eitr bar counts only when it is active, the player has eitr and it shares the
            // health bar's parent, because Bounds returns each rect's coordinates in its own
            // parent space.
            if ((UnityEngine.Object)_eitrSrc != (UnityEngine.Object)null
                && ((Component)_eitrSrc).gameObject.activeInHierarchy
                && (UnityEngine.Object)pl != (UnityEngine.Object)null
                && ((Character)pl).GetMaxEitr() > 0f
                && (UnityEngine.Object)((Transform)_eitrSrc).parent == (UnityEngine.Object)((Transform)_src).parent)
            {
                Vector2 eMin, eMax;
                Bounds(_eitrSrc, out eMin, out eMax);
                right = Mathf.Max(right, eMax.x);
            }
            Vector2 mMin, mMax;
            Bounds(mine, out mMin, out mMax);
            const float Gap = 8f;
            // Example: health right edge 300, eitr right edge 350, bar left edge 100, so dx = 358
            // - 100 = 258. Moves under half a unit are skipped, so the bar is not rewritten every
            // frame.
            float dx = (right + Gap) - mMin.x;
            float dy = (hpMin.y) - mMin.y;
            if (Mathf.Abs(dx) > 0.5f || Mathf.Abs(dy) > 0.5f)
                ((Transform)mine).localPosition += new Vector3(dx, dy, 0f);
        }

        // --------------------------------------------------- icon tiles --

        void UpdateTiles()
        {
            // Without a template or a bar there is nowhere to place tiles.
            if (_tileTpl == (UnityEngine.Object)null || _bar == (UnityEngine.Object)null) return;
            // chosen spells first — what the player actually has in hand
            List<KeyValuePair<SpellDef, float>> shown = new List<KeyValuePair<SpellDef, float>>();
            // With SpellBar on, the bound spells are shown up to 10, each with its cooldown, which
            // may be 0; otherwise only spells currently on cooldown are shown.
            if (GaldrConfig.SpellBar.Value)
            {
                List<SpellDef> chosen = new List<SpellDef>();
                foreach (SpellState st in Progression.BoundSpells())
                {
                    SpellDef d = SpellDefs.Get(st.id);
                    if (d != null) chosen.Add(d);
                }
                // Sorts by element, then by tier, with tier 0 ranked as 9 so it comes last: tiers
                // 2, 0, 1 within one element sort to 1, 2, 0.
                chosen.Sort(delegate (SpellDef a, SpellDef b)
                {
                    if (a.Element != b.Element) return a.Element.CompareTo(b.Element);
                    int ta = a.Tier == 0 ? 9 : a.Tier, tb = b.Tier == 0 ? 9 : b.Tier;
                    return ta.CompareTo(tb);
                });
                foreach (SpellDef d in chosen)
                {
                    if (shown.Count >= 10) break;
                    shown.Add(new KeyValuePair<SpellDef, float>(d, _mc.CooldownLeft(d)));
                }
            }
            else
            {
                foreach (KeyValuePair<SpellDef, float> pair in _mc.ActiveCooldowns())
                {
                    if (pair.Key != null) shown.Add(pair);
                }
            }
            // The tile pool grows or shrinks to the shown count, and tiles are reused by index, so
            // tile i always displays entry i.
            while (_tiles.Count < shown.Count)
            {
                GameObject t = UnityEngine.Object.Instantiate(((Component)_tileTpl).gameObject,
                    _bar.transform.parent);
                ((UnityEngine.Object)t).name = "GaldrCooldown";
                t.SetActive(true);
                t.GetComponent<RectTransform>().localRotation = Quaternion.identity;
                // the template's cooldown dial would cover the spell icon
                Transform dial = t.transform.Find("Cooldown");
                if (dial != (UnityEngine.Object)null) dial.gameObject.SetActive(false);
                // Tiles ignore raycasts, like the status text.
                foreach (Graphic g in t.GetComponentsInChildren<Graphic>(true))
                    g.raycastTarget = false;
                _tiles.Add(t);
            }
            while (_tiles.Count > shown.Count)
            {
                UnityEngine.Object.Destroy(_tiles[_tiles.Count - 1]);
                _tiles.RemoveAt(_tiles.Count - 1);
            }
            // No tiles remain to lay out.
            if (shown.Count == 0) return;

            // row above the mana bar, starting at its left edge
            Vector2 barMin, barMax;
            Bounds(_bar.GetComponent<RectTransform>(), out barMin, out barMax);
            for (int i = 0; i < shown.Count; i++)
            {
                GameObject t = _tiles[i];
                SpellDef d = shown[i].Key;
                RectTransform rt = t.GetComponent<RectTransform>();
                ((Transform)rt).localPosition = Vector3.zero;
                Vector2 tMin, tMax;
                Bounds(rt, out tMin, out tMax);
                ((Transform)rt).localPosition = new Vector3(
                    barMin.x - tMin.x + i * _tileStep,
                    barMax.y + 14f - tMin.y,
                    0f);

                Transform iconT = t.transform.Find("Icon");
                Image icon = iconT != (UnityEngine.Object)null ? iconT.GetComponent<Image>() : null;
                float cd = shown[i].Value;
                // A spell counts as unaffordable when current mana is below Progression.ManaOf for
                // that spell.
                bool noMana = _mc.Mana < Progression.ManaOf(d);
                if (icon != (UnityEngine.Object)null)
                {
                    // the spell's own icon, greyed on cooldown, bluish without mana
                    icon.sprite = GameArt.Spell(d);
                    // Cooldown grey takes precedence over the bluish no-mana tint; a ready,
                    // affordable spell is drawn untinted.
                    icon.color = cd > 0f ? new Color(0.38f, 0.38f, 0.38f, 1f)
                        : noMana ? new Color(0.45f, 0.55f, 0.9f, 0.9f)
                        : Color.white;
                }
                // The TimeText child shows the cooldown in whole seconds rounded up (2.1 shows 3);
                // every other text in the tile gets the spell's name.
                Transform ammount = t.transform.Find("TimeText");
                string name = GaldrConfig.HideWords.Value ? d.Name : _mc.DisplayName(d);
                foreach (Component c in t.GetComponentsInChildren<Component>(true))
                {
                    if (!UiKit.IsTextComponent(c)) continue;
                    if (ammount != (UnityEngine.Object)null && c.transform == ammount)
                        UiKit.SetText(c.gameObject, cd > 0f ? Mathf.CeilToInt(cd).ToString() : "");
                    else
                        UiKit.SetText(c.gameObject, name);
                }
                // The timer text is hidden whenever the spell is off cooldown.
                if (ammount != (UnityEngine.Object)null)
                    ammount.gameObject.SetActive(cd > 0f);
            }
        }

        /// <summary>
        /// Sets a possibly private field by name; a missing field is skipped and any exception from
        /// SetValue is swallowed.
        /// </summary>
        static void SetField(object o, string name, object v)
        {
            try
            {
                FieldInfo f = AccessTools.Field(o.GetType(), name);
                if (f != (FieldInfo)null) f.SetValue(o, v);
            }
            catch { }
        }

        /// <summary>
        /// Returns the axis-aligned box around the rect's four world corners in its parent's local
        /// space, or in world space when it has no parent; a rotated rect yields the box that
        /// encloses it.
        /// </summary>
        static void Bounds(RectTransform rt, out Vector2 min, out Vector2 max)
        {
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            Transform parent = ((Transform)rt).parent;
            foreach (Vector3 c in corners)
            {
                Vector3 p = (UnityEngine.Object)parent != (UnityEngine.Object)null
                    ? parent.InverseTransformPoint(c) : c;
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
        }

        // -------------------------------------------------------- update --

        public void Tick()
        {
            // With no data, or a negative native value, the bar and status are hidden and the
            // tiles destroyed; the bar object itself is kept for reuse.
            if (_mc.Data == null || _mc.Data.native < 0)
            {
                if (_bar != (UnityEngine.Object)null) _bar.SetActive(false);
                if (_status != (UnityEngine.Object)null) _status.SetActive(false);
                foreach (GameObject t in _tiles)
                    if ((UnityEngine.Object)t != (UnityEngine.Object)null) UnityEngine.Object.Destroy(t);
                _tiles.Clear();
                return;
            }

            if (_bar == (UnityEngine.Object)null && !_failed && Time.time > _nextTry)
            {
                _nextTry = Time.time + 2f;
                try
                {
                    // A false result while no HUD instance exists is retried after 2 seconds; a
                    // false result with the HUD present, or an exception, is final.
                    if (!Build() && global::Hud.instance != (UnityEngine.Object)null) _failed = true;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Интерфейс маны: " + e.Message); _failed = true; }
            }

            if (_bar == (UnityEngine.Object)null) return;
            // Shows the bar again after the no-data branch hid it.
            if (!_bar.activeSelf) _bar.SetActive(true);
            Place();
            UpdateTiles();

            // Max is at least 1, so the fill fraction below never divides by zero.
            float max = Mathf.Max(1f, _mc.MaxMana());
            if (Mathf.Abs(max - _lastMax) > 0.01f)
            {
                if (!_fromEitr)
                {
                    foreach (Component bar in _bars) UiKit.CallBar(bar, "SetMaxValue", max);
                    _lastMax = max;
                }
                else
                {
                    // the eitr bar grows 32 units per 25 points, at least 48 wide
                    float unit = 32f, pctSize = 48f;
                    // Example: max 100 gives 100/25*32 = 128 wide; max 20 gives 25.6, raised to
                    // 48. The border buffer widens only the outer rect, not the bar width.
                    float w = Mathf.Max(pctSize, max / 25f * unit);
                    RectTransform mr = _bar.GetComponent<RectTransform>();
                    float border = 0f;
                    if (_fromEitr && global::Hud.instance != (UnityEngine.Object)null)
                    {
                        FieldInfo bf = AccessTools.Field(typeof(global::Hud), "m_staminaBarBorderBuffer");
                        if (bf != (FieldInfo)null) border = (float)bf.GetValue(global::Hud.instance);
                    }
                    mr.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w + border);
                    foreach (Component bar in _bars)
                    {
                        UiKit.CallBar(bar, "SetWidth", w);
                        UiKit.CallBar(bar, "SetMaxValue", max);
                    }
                    _lastMax = max;
                }
                // A resize moves the bar's edges, so it is placed again.
                Place();
            }
            // Example: 30 mana of 120 gives a fill of 0.25; mana above max is clamped to a full
            // bar.
            SetBars(Mathf.Clamp01(_mc.Mana / max));

            if (_barText != (UnityEngine.Object)null)
            {
                // The number is floored, so 29.9 mana shows 29.
                UiKit.SetText(_barText, Mathf.FloorToInt(_mc.Mana).ToString());
            }
            if (_status != (UnityEngine.Object)null)
            {
                if (!_status.activeSelf) _status.SetActive(true);
                string txt = StatusText();
                // The status text is written only when it changes, not every frame.
                if (txt != _lastStatus)
                {
                    UiKit.SetText(_status, txt);
                    _lastStatus = txt;
                }
            }
        }

        /// <summary>
        /// Microphone level meter: ten little strokes, lit in proportion to the level.
        /// </summary>
        static string Meter(float level)
        {
            // Lights round(level × 22) strokes, clamped to 0..10: level 0.2 gives 4.4, so 4 lit,
            // and any level from about 0.46 lights all ten.
            int lit = Mathf.Clamp(Mathf.RoundToInt(level * 2.2f * 10f), 0, 10);
            return "<color=#7fb4ff>" + new string('|', lit)
                 + "</color><color=#4a4238>" + new string('|', 10 - lit) + "</color>";
        }

        /// <summary>
        /// The last status string written, compared in Tick to skip identical writes.
        /// </summary>
        string _lastStatus;
        // after a moment of silence while listening, warn in the status line
        float _quietSince = -1f;

        /// <summary>
        /// While listening: a level meter, the partial transcript in italics or an ellipsis, and at
        /// most one warning. Otherwise the silence timer is reset, and an ellipsis shows while the
        /// voice engine is loading.
        /// </summary>
        string StatusText()
        {
            StringBuilder sb = new StringBuilder();
            VoiceEngine ve = VoiceEngine.Instance;
            if (_mc.IsListening)
            {
                float level = ve != null ? ve.MicLevel : 0f;
                sb.Append(Meter(level)).Append("  ");
                sb.Append(string.IsNullOrEmpty(_mc.LastPartial)
                    ? "…" : "<i>" + _mc.LastPartial + "</i>");
                // The timestamp is renewed while the level is above 0.02 or the timer is unset, so
                // the silence warning appears only after 1.5 s at or below that level; a voice
                // engine error takes precedence over it.
                if (level > 0.02f || _quietSince < 0f) _quietSince = Time.time;
                if (ve != null && ve.Error != null)
                    sb.Append(Lang.T("  <color=#f05a45>голос не работает (Esc → Гальдр)</color>",
                                     "  <color=#f05a45>voice isn't working (Esc → Galdr)</color>"));
                else if (Time.time - _quietSince > 1.5f)
                    sb.Append(Lang.T("  <color=#f05a45>микрофон молчит (Esc → Гальдр)</color>",
                                     "  <color=#f05a45>microphone is silent (Esc → Galdr)</color>"));
            }
            else
            {
                _quietSince = -1f;
                if (ve != null && ve.Loading) sb.Append("…");
            }
            // the icon row already shows cooldowns
            if (_tileTpl != (UnityEngine.Object)null) return sb.ToString();
            sb.Append('\n');
            foreach (KeyValuePair<SpellDef, float> e in _mc.ActiveCooldowns())
            {
                if (e.Key == null) continue;
                string name = GaldrConfig.HideWords.Value ? e.Key.Name : _mc.DisplayName(e.Key);
                // Each cooldown line shows the name in the spell's UI colour and the remaining
                // seconds rounded up.
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(SpellDefs.UiColor(e.Key)))
                  .Append('>').Append(name).Append("</color>  ")
                  .Append(Mathf.CeilToInt(e.Value)).Append(Lang.T(" с\n", " s\n"));
            }
            return sb.ToString();
        }

        // --------------------------------------------------- IMGUI fallback --

        GUIStyle _small;

        /// <summary>
        /// Fills r with colour c by tinting the white texture, then restores the previous GUI
        /// colour.
        /// </summary>
        public static void Rect(Rect r, Color c)
        {
            Color o = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = o;
        }

        public void DrawFallback(float w, float h)
        {
            // Draws only once Build has failed for good and magic data is present.
            if (!_failed || _mc.Data == null || _mc.Data.native < 0) return;
            if (_small == null)
            {
                // The label style is created on the first call and reused afterwards.
                _small = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true };
                _small.normal.textColor = Color.white;
            }
            float x = GaldrConfig.HudX.Value;
            // HudY is measured up from the screen bottom because GUI y grows downward: with h 1080
            // and HudY 100, y is 980.
            float y = h - GaldrConfig.HudY.Value;
            float frac = Mathf.Clamp01(_mc.Mana / Mathf.Max(1f, _mc.MaxMana()));
            // A dark frame 2 units wider on each side surrounds a 220-wide fill; a frac of 0.5
            // draws 110.
            Rect(new Rect(x - 2, y - 2, 224, 18), new Color(0f, 0f, 0f, 0.6f));
            Rect(new Rect(x, y, 220f * frac, 14f), ManaColor);
            GUI.Label(new Rect(x + 6, y - 3, 220, 20),
                Mathf.FloorToInt(_mc.Mana) + " / " + Mathf.FloorToInt(_mc.MaxMana()), _small);
            // The status text sits in a 136-high box just above the bar.
            GUI.Label(new Rect(x, y - 140, 600, 136), StatusText(), _small);
        }
    }
}
