/*
 * Draws a mana bar into Valheim's HUD by cloning the vanilla health bar, recolouring it blue and
 * driving its fill, number, status line and spell tiles from the MagicController every frame. Tick
 * is the per-frame entry point: it hides everything while there is no magic data, builds the clone
 * lazily with Build, retrying every two seconds until a built HUD refuses, then places the bar,
 * updates the tiles, resizes for the mana pool and writes the fill and texts. Build resets the
 * caches that SetBars, Tick and UpdateTiles fill lazily, so it must run before them. Once building
 * has failed for good, DrawFallback paints a plain IMGUI bar instead.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Galdr
{
    // Mana bar cloned from Valheim's health bar and recoloured blue, with a status
    // line beside it and a row of spell tiles above it.
    public class Hud
    {
        /// <summary>
        /// Source of mana, spell state, cooldowns and listening state for everything drawn here.
        /// </summary>
        private readonly MagicController _mc;
        /// <summary>
        /// Root of the cloned bar; stays null until Build succeeds, and Tick does nothing past that
        /// check while it is null.
        /// </summary>
        private GameObject _bar;
        /// <summary>
        /// Bar components found in the clone by UiKit.Bars; Build configures them and Tick resizes
        /// them when the pool changes.
        /// </summary>
        private List<Component> _bars;
        /// <summary>
        /// First text component found in the clone; it shows the whole number of current mana.
        /// </summary>
        private GameObject _barText;
        /// <summary>
        /// Copy of _barText placed at the bar's right end for the voice and regen status.
        /// </summary>
        private GameObject _status;
        /// <summary>
        /// Static, so a colour borrowed from the Eitr bar in Build also reaches DrawFallback and
        /// TintBars.
        /// </summary>
        private static Color ManaColor = new Color(0.33f, 0.55f, 1f);
        /// <summary>
        /// Health bar root and vanilla Eitr bar root; Place measures both to keep the clone clear
        /// of them.
        /// </summary>
        private RectTransform _src, _eitrSrc;

        /// <summary>
        /// Horizontal distance between tiles; replaced by the HUD's status effect spacing when that
        /// is above 1.
        /// </summary>
        private float _tileStep = 60f;
        /// <summary>
        /// Vanilla status effect template cloned for each tile; when it is null StatusText lists
        /// cooldowns as text instead.
        /// </summary>
        private RectTransform _tileTpl;
        /// <summary>
        /// _tiles and _parts are parallel: index i of one always belongs to index i of the other.
        /// </summary>
        private readonly List<GameObject> _tiles = new List<GameObject>();
        private readonly List<TileParts> _parts = new List<TileParts>();
        /// <summary>
        /// Each fill RectTransform with its full width; an empty list tells SetBars to discover the
        /// fills again.
        /// </summary>
        private readonly List<KeyValuePair<RectTransform, float>> _fills = new List<KeyValuePair<RectTransform, float>>();
        /// <summary>
        /// -1 guarantees the first Tick takes the resize branch, since MaxMana is clamped to at
        /// least 1.
        /// </summary>
        private float _lastMax = -1f;

        // _fromEitr: true when the bar was cloned from the Eitr bar
        private bool _failed, _fromEitr;
        /// <summary>
        /// _nextTry is the earliest time of the next Build attempt, _flashUntil the end of the red
        /// flash, and _quietSince the last time the microphone was heard, or -1 when not listening.
        /// </summary>
        private float _nextTry, _flashUntil, _quietSince = -1f;
        /// <summary>
        /// int.MinValue can never equal a floored mana value, so the first Tick always writes the
        /// number.
        /// </summary>
        private int _shownMana = int.MinValue;
        /// <summary>
        /// Last text written to _status; null forces the first write.
        /// </summary>
        private string _lastStatus;
        // cached second counts for the tiles
        private static readonly string[] SecText = new string[121];
        /// <summary>
        /// Whether HideEitr has scaled the Eitr bar to zero, so it is only touched when the setting
        /// changes.
        /// </summary>
        private bool _eitrHidden;
        /// <summary>
        /// Created on the first DrawFallback call from the current GUI skin.
        /// </summary>
        private GUIStyle _small;

        /// <summary>
        /// Per-tile references found once when the tile is created; Name and Left hold the last
        /// texts written so unchanged text is skipped.
        /// </summary>
        private class TileParts
        {
            public RectTransform Rt;
            public Image Icon;
            public GameObject Time;
            public string Name;
            public string Left;
            public readonly List<GameObject> Texts = new List<GameObject>();
        }

        /// <summary>
        /// Nothing is built here; the UI appears lazily from Tick.
        /// </summary>
        public Hud(MagicController mc) { _mc = mc; }

        /// <summary>
        /// Example: (0.8, 0.2, 0.2) passes since 0.8 beats 0.35 and both 0.32 limits, while an
        /// orange (0.8, 0.6, 0.2) fails because 0.8 is below 0.96.
        /// </summary>
        private static bool Reddish(Color c)
        {
            return c.r > 0.35f && c.r > c.g * 1.6f && c.r > c.b * 1.6f;
        }

        // keep the vanilla bar's value and glow, only shift its hue to blue
        private static Color ToBlue(Color c)
        {
            // Example: (0.8, 0.2, 0.1, 1) gives v = 0.8 and returns (0.28, 0.48, 0.8, 1).
            float v = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            return new Color(v * 0.35f, v * 0.6f, v, c.a);
        }

        /// <summary>
        /// Returns false with no HUD instance yet, or with a warning when the health bar root
        /// cannot be read; Tick treats the second case as final.
        /// </summary>
        private bool Build()
        {
            global::Hud hud = global::Hud.instance;
            if (hud == null) return false;
            // The health bar root is read by reflection through its field name.
            FieldInfo f = AccessTools.Field(typeof(global::Hud), "m_healthBarRoot");
            RectTransform src = f != null ? f.GetValue(hud) as RectTransform : null;
            if (src == null)
            {
                Plugin.Log.LogWarning("UI: health bar not found, mana will be a plain bar");
                return false;
            }
            _src = src;
            _eitrSrc = hud.m_eitrBarRoot;
            _tileTpl = hud.m_statusEffectTemplate;
            // A spacing of 1 or less keeps the default step of 60.
            if (hud.m_statusEffectSpacing > 1f) _tileStep = hud.m_statusEffectSpacing;
            // a rebuilt HUD (a new world session) invalidates everything cached from the old bar
            _fills.Clear();
            _lastMax = -1f;
            _shownMana = int.MinValue;
            _lastStatus = null;
            _eitrHidden = false;

            bool useEitr = false;
            _fromEitr = useEitr;
            // The clone always goes under the health bar's parent, so Bounds measures it in the
            // same space as _src.
            RectTransform source = useEitr ? _eitrSrc : src;
            _bar = Object.Instantiate(source.gameObject, src.parent);
            _bar.name = "GaldrManaBar";

            // An Animator on the clone keeps driving its parts and can erase the mana bar.
            foreach (Behaviour b in _bar.GetComponentsInChildren<Behaviour>(true))
            {
                if (b != null && b.GetType().Name == "Animator")
                    Object.DestroyImmediate(b);
            }
            // park every fade at full alpha so the clone never fades out
            foreach (CanvasGroup cg in _bar.GetComponentsInChildren<CanvasGroup>(true)) cg.alpha = 1f;
            // Activated before measuring, in case the copied root was inactive.
            _bar.SetActive(true);
            // Collects the graphic names for the log line below, marking inactive ones with (off).
            StringBuilder kids = new StringBuilder();
            foreach (Graphic g in _bar.GetComponentsInChildren<Graphic>(true))
            {
                kids.Append(g.name).Append(g.gameObject.activeSelf ? "" : "(off)").Append(' ');
                // only the flash is meant to be invisible; every other near-transparent graphic is made opaque
                if (!g.name.ToLowerInvariant().Contains("flash") && g.color.a < 0.05f)
                {
                    Color fixedAlpha = g.color; fixedAlpha.a = 1f; g.color = fixedAlpha;
                }
            }
            Plugin.Log.LogInfo("UI: mana bar from " + (useEitr ? "eitr" : "health") + ": " + kids);
            // Kept for placing the status text further down; Place positions the clone before it
            // is recoloured.
            RectTransform rt = _bar.GetComponent<RectTransform>();
            Place();
            if (!useEitr)
            {
                // recolour the health bar's red to blue
                foreach (Image img in _bar.GetComponentsInChildren<Image>(true))
                {
                    if (Reddish(img.color)) img.color = ToBlue(img.color);
                }
            }

            // The bar components are gathered once here and reused by SetBars and Tick.
            _bars = UiKit.Bars(_bar);
            // borrow the Eitr bar's own colour for mana, made opaque
            try
            {
                // Prefers the fast Eitr bar and falls back to the slow one.
                GuiBar orig = hud.m_eitrBarFast != null ? hud.m_eitrBarFast : hud.m_eitrBarSlow;
                FieldInfo ofo = orig != null ? AccessTools.Field(orig.GetType(), "m_originalColor") : null;
                if (ofo != null)
                {
                    Color c = (Color)ofo.GetValue(orig);
                    // the stock colour is translucent, so only its hue is taken
                    if (c.a > 0.1f && c.r + c.g + c.b > 0.3f) { c.a = 1f; ManaColor = c; }
                }
            }
            catch (System.Exception) { }
            foreach (Component b in _bars)
            {
                if (!useEitr) UiKit.CallBar(b, "SetColor", ManaColor);
                // Smoothing and the change delay are switched off so the fill follows mana at
                // once; SetField ignores fields that are absent.
                SetField(b, "m_smoothDrain", false);
                SetField(b, "m_smoothFill", false);
                SetField(b, "m_changeDelay", 0f);
            }

            // the clone's own value read-out
            foreach (Component t in _bar.GetComponentsInChildren<Component>(true))
            {
                // Only the first text component found is used.
                if (UiKit.IsTextComponent(t)) { _barText = t.gameObject; break; }
            }
            if (_barText != null)
            {
                // a sibling at the bar's far end, so Valheim's health number
                // can never land on ours.
                Vector2 hMin, hMax;
                // Bar bounds in the parent's space anchor the status text.
                Bounds(rt, out hMin, out hMax);
                _status = Object.Instantiate(_barText, src.parent);
                _status.name = "GaldrStatus";
                RectTransform srt = _status.GetComponent<RectTransform>();
                srt.localRotation = Quaternion.identity;
                srt.localScale = Vector3.one;
                // A bottom-left pivot at the bar's right end plus 12 units, bottoms aligned, makes
                // extra lines grow upward and rightward within the 520 by 160 box.
                srt.pivot = new Vector2(0f, 0f);
                srt.sizeDelta = new Vector2(520f, 160f);
                srt.localPosition = new Vector3(hMax.x + 12f, hMin.y, 0f);
                UiKit.SetText(_status, "", 20f, UiKit.TextLight, UiKit.Align.BottomLeft);
                // Keeps the status text from catching pointer clicks.
                foreach (Graphic og in _status.GetComponents<Graphic>()) og.raycastTarget = false;
            }
            Plugin.Log.LogInfo("UI: mana bar created (" + _bars.Count + " bars in the clone)");
            return true;
        }

        public void FlashNoMana()
        {
            // Opens a half-second window that SetBars and TintBars read on each Tick.
            _flashUntil = Time.time + 0.5f;
        }

        // Tints the bar's fill images directly, fading from a flickering red back to the mana colour.
        private void TintBars()
        {
            // k falls from 1 to 0 over the half second; with 0.25 s left k is 0.5, and the sine
            // flicker swings the red share between 0.1 and 0.5.
            float k = Mathf.Clamp01((_flashUntil - Time.time) / 0.5f);
            Color red = new Color(1f, 0.25f, 0.2f);
            Color c = Color.Lerp(ManaColor, red, k * (0.6f + 0.4f * Mathf.Sin(Time.time * 40f)));
            foreach (KeyValuePair<RectTransform, float> f in _fills)
            {
                // Entries whose fill was destroyed compare equal to null and are skipped.
                if (f.Key == null) continue;
                Image img = f.Key.GetComponent<Image>();
                if (img != null) img.color = c;
            }
        }

        // size the fills directly; the clone's GuiBars are disabled so they cannot
        // overwrite them. Without any fill, fall back to the bars' own SetValue.
        private void SetBars(float frac)
        {
            // The first call after Build finds each bar's m_bar fill and remembers its width.
            if (_fills.Count == 0 && _bars != null)
            {
                foreach (Component b in _bars)
                {
                    FieldInfo of = AccessTools.Field(b.GetType(), "m_bar");
                    RectTransform rtb = of != null ? of.GetValue(b) as RectTransform : null;
                    if (rtb == null) continue;
                    FieldInfo wf = AccessTools.Field(b.GetType(), "m_width");
                    float width = wf != null ? (float)wf.GetValue(b) : 0f;
                    // A width of 1 or less from m_width is replaced by the fill's measured width.
                    if (width <= 1f) width = rtb.rect.width;
                    ((Behaviour)b).enabled = false;
                    _fills.Add(new KeyValuePair<RectTransform, float>(rtb, width));
                }
                if (_fills.Count == 0)
                {
                    // With no fill found, the bars get the raw mana and rely on the maximum set in
                    // Tick.
                    foreach (Component b in _bars) UiKit.CallBar(b, "SetValue", _mc.Mana);
                    return;
                }
            }
            foreach (KeyValuePair<RectTransform, float> fill in _fills)
            {
                if (fill.Key != null)
                    fill.Key.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, fill.Value * frac);
            }
            // the flash, plus a short tail that restores the mana colour
            if (_flashUntil > Time.time - 0.1f) TintBars();
        }

        // Hides the vanilla Eitr bar when configured. It is only scaled to zero,
        // never deactivated, since vanilla toggles its active state itself.
        private void HideEitr()
        {
            if (_eitrSrc == null) return;
            // The setting is a float, read as on above 0.5.
            bool want = GaldrConfig.UseEitr.Value > 0.5f;
            if (want == _eitrHidden) return;
            _eitrHidden = want;
            _eitrSrc.localScale = want ? Vector3.zero : Vector3.one;
        }

        /// <summary>
        /// Shared scratch buffer that every Bounds call overwrites.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        // keep the bar just right of the health bar, bottoms aligned. Bounds
        // measures everything in the parent's space.
        private void Place()
        {
            if (_bar == null || _src == null) return;
            RectTransform rt = _bar.GetComponent<RectTransform>();
            Vector2 gMin, gMax;
            Bounds(_src, out gMin, out gMax);
            float rightEdge = gMax.x;
            // clear the Eitr bar too while it is visible
            Player lp = Player.m_localPlayer;
            // The Eitr bar counts only when not hidden, active, the player has an Eitr pool, and
            // it shares the health bar's parent so both bounds are in one space.
            if (!_eitrHidden && _eitrSrc != null && _eitrSrc.gameObject.activeInHierarchy &&
                lp != null && lp.GetMaxEitr() > 0f && _eitrSrc.parent == _src.parent)
            {
                Vector2 eMin, eMax;
                Bounds(_eitrSrc, out eMin, out eMax);
                rightEdge = Mathf.Max(rightEdge, eMax.x);
            }
            Vector2 mMin, mMax;
            Bounds(rt, out mMin, out mMax);
            // Example: a right edge at 300 with the clone's left at 250 gives dx 58, leaving an
            // 8-unit gap.
            float dx = rightEdge + 8f - mMin.x;
            float dy = gMin.y - mMin.y;
            // The half-unit dead band avoids rewriting the position on every frame.
            if (Mathf.Abs(dx) > 0.5f || Mathf.Abs(dy) > 0.5f)
                rt.localPosition += new Vector3(dx, dy, 0f);
            // Runs after the move so the overlap test sees the bar's new position.
            MakeRoomForPower(rt);
        }

        // Pushes the guardian power icon right when it overlaps the mana bar
        // vertically and starts within a third of the bar's width past its right
        // edge. Corner ordering: 0 bottom-left, 1 top-left, 2 top-right, 3 bottom-right.
        private void MakeRoomForPower(RectTransform bar)
        {
            global::Hud hud = global::Hud.instance;
            RectTransform power = hud != null ? hud.m_gpRoot : null;
            if (power == null || !power.gameObject.activeInHierarchy) return;
            Vector3[] barCorners = _bc;
            Vector3[] powerCorners = _gc;
            bar.GetWorldCorners(barCorners);
            power.GetWorldCorners(powerCorners);
            // Taking min and max of corner pairs keeps the edges right even if a rect is flipped.
            float barRight = Mathf.Max(barCorners[2].x, barCorners[3].x);
            float barTop = Mathf.Max(barCorners[1].y, barCorners[2].y);
            float barBottom = Mathf.Min(barCorners[0].y, barCorners[3].y);
            float powerLeft = Mathf.Min(powerCorners[0].x, powerCorners[1].x);
            float powerTop = Mathf.Max(powerCorners[1].y, powerCorners[2].y);
            // The power icon counts only when its vertical span overlaps the bar's.
            bool nearby = Mathf.Min(powerCorners[0].y, powerCorners[3].y) < barTop &&
                powerTop > barBottom;
            // Example: a bar spanning x 100 to 300 gives a width of 200 and a desired left edge of
            // 300 + 70 = 370.
            float desiredLeft = barRight + (barRight - Mathf.Min(barCorners[0].x, barCorners[1].x)) * 0.35f;
            if (nearby && powerLeft < desiredLeft)
                power.position += new Vector3(desiredLeft - powerLeft, 0f, 0f);
        }

        /// <summary>
        /// Buffers separate from Corners, used only by MakeRoomForPower.
        /// </summary>
        private readonly Vector3[] _bc = new Vector3[4], _gc = new Vector3[4];

        private static string Secs(int n)
        {
            // Values outside 0 to 120 are formatted anew on each call.
            if (n < 0 || n >= SecText.Length) return n.ToString();
            return SecText[n] ?? (SecText[n] = n.ToString());
        }

        /// <summary>
        /// Sets a field by name if it exists and swallows any exception.
        /// </summary>
        private static void SetField(object o, string name, object v)
        {
            try
            {
                FieldInfo f = AccessTools.Field(o.GetType(), name);
                if (f != null) f.SetValue(o, v);
            }
            catch { }
        }

        /// <summary>
        /// Returns the rect's box in its parent's local space by converting all four world corners;
        /// with no parent the world values are used.
        /// </summary>
        private static void Bounds(RectTransform rt, out Vector2 min, out Vector2 max)
        {
            Vector3[] c = Corners;
            rt.GetWorldCorners(c);
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            Transform parent = rt.parent;
            foreach (Vector3 w in c)
            {
                Vector3 p = parent != null ? parent.InverseTransformPoint(w) : w;
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
        }

        /// <summary>
        /// Reused every frame so UpdateTiles allocates no new list.
        /// </summary>
        private readonly List<KeyValuePair<SpellDef, float>> _tileList = new List<KeyValuePair<SpellDef, float>>();

        // One tile per active spell (spell bar mode, at most ten) or per cooling
        // spell, packed left to right above the mana bar.
        private void UpdateTiles()
        {
            if (_tileTpl == null || _bar == null) return;
            // Destroyed Unity objects compare equal to null, so a null first tile means all cached
            // tiles are gone.
            if (_tiles.Count > 0 && _tiles[0] == null) { _tiles.Clear(); _parts.Clear(); }   // scene was replaced

            List<KeyValuePair<SpellDef, float>> shown = _tileList;
            shown.Clear();
            // While the spell UI or the book is open the list stays empty, and every tile is
            // destroyed below.
            if (!_mc.UiOpen && !BookWindow.IsOpen)
            {
                if (GaldrConfig.SpellBar.Value)
                {
                    foreach (SpellState s in Progression.ActiveSpells())
                    {
                        SpellDef def = SpellDefs.Get(s.id);
                        if (def == null) continue;
                        // The spell bar shows at most ten spells.
                        if (shown.Count >= 10) break;
                        shown.Add(new KeyValuePair<SpellDef, float>(def, _mc.CooldownLeft(def)));
                    }
                }
                else
                {
                    foreach (KeyValuePair<SpellDef, float> c in _mc.ActiveCooldowns())
                    {
                        if (c.Key != null) shown.Add(c);
                    }
                }
            }

            // Creates tiles until there is one per shown entry, each with its parts found once.
            while (_tiles.Count < shown.Count)
            {
                GameObject go = Object.Instantiate(_tileTpl.gameObject, _bar.transform.parent);
                go.name = "GaldrCooldown";
                go.SetActive(true);   // the template is pooled inactive
                RectTransform rt = go.GetComponent<RectTransform>();
                rt.localRotation = Quaternion.identity;
                // the template's cooldown child would flood every tile at a uniform fill
                Transform cd = go.transform.Find("Cooldown");
                // The template's cooldown overlay is switched off on every new tile.
                if (cd != null) cd.gameObject.SetActive(false);
                foreach (Graphic g in go.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
                _tiles.Add(go);
                TileParts parts = new TileParts { Rt = rt };
                Transform icon = go.transform.Find("Icon");
                parts.Icon = icon != null ? icon.GetComponent<Image>() : null;
                Transform time = go.transform.Find("TimeText");
                parts.Time = time != null ? time.gameObject : null;
                foreach (Component t in go.GetComponentsInChildren<Component>(true))
                {
                    // Every text except the time text receives the spell name.
                    if (UiKit.IsTextComponent(t) && (time == null || t.transform != time))
                        parts.Texts.Add(t.gameObject);
                }
                _parts.Add(parts);
            }
            // Removes from the end so _parts stays aligned with _tiles.
            while (_tiles.Count > shown.Count)
            {
                Object.Destroy(_tiles[_tiles.Count - 1]);
                _tiles.RemoveAt(_tiles.Count - 1);
                _parts.RemoveAt(_parts.Count - 1);
            }
            if (shown.Count == 0) return;

            // anchored to the mana bar, so the row follows it
            Vector2 barMin, barMax;
            Bounds(_bar.GetComponent<RectTransform>(), out barMin, out barMax);
            for (int i = 0; i < shown.Count; i++)
            {
                TileParts tile = _parts[i];
                SpellDef def = shown[i].Key;
                RectTransform rt = tile.Rt;
                rt.localScale = _tileTpl.localScale;
                // measure the tile at the origin, then hang its corner off the bar's
                rt.localPosition = Vector3.zero;
                Vector2 tileMin, tileMax;
                Bounds(rt, out tileMin, out tileMax);
                // Example: barMin.x 100, tileMin.x -20, i = 2 and step 60 give x = 240; the row's
                // bottom sits 14 units above the bar's top.
                rt.localPosition = new Vector3(barMin.x - tileMin.x + i * _tileStep, barMax.y + 14f - tileMin.y, 0f);

                Image icon = tile.Icon;
                float cd = shown[i].Value;
                // True when current mana is below the spell's cost.
                bool short_ = _mc.Mana < Progression.ManaOf(def);
                float ready = _mc.ReadyGlow(def);
                if (icon != null)
                {
                    Sprite sprite = GameArt.Spell(def);
                    if (icon.sprite != sprite) icon.sprite = sprite;
                    // Grey for cooling down takes priority over blue for short of mana; otherwise
                    // white.
                    Color tint = cd > 0f ? new Color(0.38f, 0.38f, 0.38f, 1f) :
                        short_ ? new Color(0.45f, 0.55f, 0.9f, 0.9f) : Color.white;
                    if (ready > 0f)
                        tint = Color.Lerp(tint, new Color(1f, 0.85f, 0.4f), ready * (0.6f + 0.4f * Mathf.Sin(Time.time * 18f)));
                    icon.color = tint;
                }
                if (ready > 0f) rt.localScale = _tileTpl.localScale * (1f + 0.18f * ready);

                string word = GaldrConfig.HideWords.Value ? def.Name : _mc.DisplayName(def);
                // The first nine tiles get their key number 1 to 9 as a prefix.
                if (GaldrConfig.QuickCast.Value && i < 9) word = (i + 1) + " " + word;   // the key to press
                if (word != tile.Name)
                {
                    tile.Name = word;
                    foreach (GameObject text in tile.Texts) UiKit.SetText(text, word);
                }
                // Rounded up, so 2.1 seconds left shows as 3.
                int left = cd > 0f ? Mathf.CeilToInt(cd) : 0;
                string secs = left > 0 ? Secs(left) : "";
                if (tile.Time != null && secs != tile.Left)
                {
                    tile.Left = secs;
                    UiKit.SetText(tile.Time, secs);
                    // The time text is hidden once no seconds remain.
                    tile.Time.SetActive(left > 0);
                }
            }
        }

        public void Tick()
        {
            // With no data or a negative native value the bar and status are hidden and the tiles
            // destroyed, while the bar is kept for later reuse.
            if (_mc.Data == null || _mc.Data.native < 0)
            {
                if (_bar != null) _bar.SetActive(false);
                if (_status != null) _status.SetActive(false);
                foreach (GameObject tg in _tiles)
                {
                    if (tg != null) Object.Destroy(tg);
                }
                _tiles.Clear();
                _parts.Clear();
                return;
            }
            if (_bar == null && !_failed && Time.time > _nextTry)
            {
                // Attempts are spaced at least two seconds apart.
                _nextTry = Time.time + 2f;
                try
                {
                    // False with no HUD yet means retry later; false on a built HUD or any
                    // exception stops further attempts and enables DrawFallback.
                    if (!Build() && global::Hud.instance != null) _failed = true;  // tried on a built HUD
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("Mana UI: " + e.Message);
                    _failed = true;
                }
            }
            if (_bar == null) return;
            // Shows the bar again after it was hidden by the no-data branch.
            if (!_bar.activeSelf) _bar.SetActive(true);
            HideEitr();
            Place();
            UpdateTiles();

            // A floor of 1 keeps the division below from hitting zero.
            float max = Mathf.Max(1f, _mc.MaxMana());
            if (Mathf.Abs(max - _lastMax) > 0.01f)
            {
                // width grows with the pool, within fixed limits
                float w = Mathf.Clamp(max * 0.8f, 64f, 300f);
                RectTransform rt = _bar.GetComponent<RectTransform>();
                float border = 0f;
                if (_fromEitr && global::Hud.instance != null)
                {
                    FieldInfo fi = AccessTools.Field(typeof(global::Hud), "m_staminaBarBorderBuffer");
                    if (fi != null) border = (float)fi.GetValue(global::Hud.instance);
                }
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w + border);
                foreach (Component b in _bars)
                {
                    UiKit.CallBar(b, "SetWidth", w);
                    UiKit.CallBar(b, "SetMaxValue", max);
                }
                // the fills were measured at the old width
                for (int i = 0; i < _fills.Count; i++)
                    _fills[i] = new KeyValuePair<RectTransform, float>(_fills[i].Key, w);
                _lastMax = max;
                // Placed again because the bar's width changed.
                Place();
            }
            SetBars(Mathf.Clamp01(_mc.Mana / max));
            // Floored, so 42.9 shows as 42.
            int shownN = Mathf.FloorToInt(_mc.Mana);
            if (_barText != null && shownN != _shownMana)
            {
                _shownMana = shownN;
                UiKit.SetText(_barText, shownN.ToString());
            }
            if (_status != null)
            {
                if (!_status.activeSelf) _status.SetActive(true);
                string txt = StatusText();
                // Text is only written when it differs from the last written.
                if (txt != _lastStatus) { UiKit.SetText(_status, txt); _lastStatus = txt; }
            }
        }

        // segmented level bar: '|' is the tick glyph, one per ten percent
        private static string Meter(float level)
        {
            // Example: level 0.2 gives 4 bright ticks and 6 dim ones; any level of about 0.46 or
            // more fills all ten.
            int n = Mathf.Clamp(Mathf.RoundToInt(level * 2.2f * 10f), 0, 10);
            return "<color=#7fb4ff>" + new string('|', n) + "</color>" +
                   "<color=#4a4238>" + new string('|', 10 - n) + "</color>";
        }

        private string StatusText()
        {
            StringBuilder sb = new StringBuilder();
            VoiceEngine ven = VoiceEngine.Instance;
            if (_mc.IsListening)
            {
                float level = ven != null ? ven.MicLevel : 0f;
                sb.Append(Meter(level)).Append("  ");
                sb.Append(string.IsNullOrEmpty(_mc.LastPartial) ? "…" : "<i>" + _mc.LastPartial + "</i>");
                // Reset while the level is above 0.02 or on first listening, so it marks the last
                // time sound was heard.
                if (level > 0.02f || _quietSince < 0f) _quietSince = Time.time;
                // says why nothing is being recognised instead of standing by silently
                if (ven != null && ven.Error != null) sb.Append(Lang.T("hud.voice_isn_t_working_esc"));
                else if (_mc.HoldListening && Time.time - _quietSince > 1.5f)
                    sb.Append(Lang.T("hud.microphone_is_silent_esc_galdr"));
            }
            else
            {
                _quietSince = -1f;
                if (ven != null && ven.Loading) sb.Append("…");
                else if (_mc.Mana < _mc.MaxMana() - 0.5f)
                {
                    if (_mc.AtAltar || _mc.Rested)
                        sb.Append("<color=#7fb4ff>").Append(Lang.T(_mc.AtAltar ? "hud.regen_altar" : "hud.regen_rest")).Append("</color>");
                }
            }
            // the tile row shows cooldowns; without it they are listed here
            if (_tileTpl != null) return sb.ToString();
            sb.Append('\n');
            foreach (KeyValuePair<SpellDef, float> c in _mc.ActiveCooldowns())
            {
                if (c.Key == null) continue;
                string w = GaldrConfig.HideWords.Value ? c.Key.Name : _mc.DisplayName(c.Key);
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(SpellDefs.UiColor(c.Key))).Append('>');
                // Seconds are rounded up, matching the tile timers.
                sb.Append(w).Append("</color>  ").Append(Lang.F("fmt.seconds", Mathf.CeilToInt(c.Value))).Append('\n');
            }
            return sb.ToString();
        }

        public static void Rect(Rect r, Color c)
        {
            // The previous GUI colour is restored so later IMGUI drawing is not tinted.
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        public void DrawFallback(float w, float h)
        {
            // Draws only after building has failed and while magic data is present.
            if (!_failed || _mc.Data == null || _mc.Data.native < 0) return;
            if (_small == null)
            {
                _small = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true };
                _small.normal.textColor = Color.white;
            }
            float x = GaldrConfig.HudX.Value;
            // HudY counts up from the screen's bottom, while IMGUI y runs downward.
            float y = h - GaldrConfig.HudY.Value;
            float frac = Mathf.Clamp01(_mc.Mana / Mathf.Max(1f, _mc.MaxMana()));
            // A dark backing rect two units larger on each side frames the 220-wide fill.
            Rect(new Rect(x - 2f, y - 2f, 224f, 18f), new Color(0f, 0f, 0f, 0.6f));
            Rect(new Rect(x, y, 220f * frac, 14f), ManaColor);
            GUI.Label(new Rect(x + 6f, y - 3f, 220f, 20f), Mathf.FloorToInt(_mc.Mana) + " / " + Mathf.FloorToInt(_mc.MaxMana()), _small);
            // The status text sits in a 136-tall area directly above the fallback bar.
            GUI.Label(new Rect(x, y - 140f, 600f, 136f), StatusText(), _small);
        }
    }
}
