/*
 * Draws and runs the magic school's window on a Unity canvas. The canvas is built the first time
 * Tick runs with the window open and player data present, and Tick then drives it every frame.
 * Tick builds a text signature of everything shown and compares it with the last one. Only when it
 * differs are all children of the top layer and the map sheet destroyed and rebuilt; between
 * rebuilds Tick handles pan and zoom, animates the glow on openable nodes and places a fallback
 * tooltip. Clicks either change selection fields (_sel, _selCore, _pendingNative, the bind
 * session) or call into progression, and the next Tick's changed signature redraws the window.
 * Until a native element is chosen, a five-card chooser replaces the ring and side panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Galdr
{
    /// <summary>
    /// The school's window: the ring of five elements with their hybrids and blessings, and a side
    /// panel for the selected spell, the core, or an overview of bound words.
    /// </summary>
    public class TreeWindow
    {
        /// <summary>
        /// Backing field for Open; assign through Open so the canvas, bind session and signature
        /// stay in step with it.
        /// </summary>
        private bool _open;

        /// <summary>
        /// Every assignment clears _sig, even one that leaves the value unchanged, so the next open
        /// Tick rebuilds; it also shows or hides the canvas if it exists yet.
        /// </summary>
        public bool Open
        {
            get => _open;
            set
            {
                // Only an open-to-closed transition sets the input floor; assigning false to an
                // already closed window leaves BlockInputUntilFrame alone.
                if (_open && !value)
                {
                    // Closing the window hands the keys back to the game, and Tab or Escape is still
                    // down for this frame; without a floor the character would open its skill panel on
                    // the next one.
                    _mc.BlockInputUntilFrame = Time.frameCount + 2;
                }
                _open = value;
                if (!value) _mc.Bind = null; // never leave a microphone open behind the door
                // A null signature never equals a computed one, so the first Tick after opening
                // always rebuilds instead of showing contents from before the close.
                _sig = null;
                // Before the first open Tick the canvas does not exist; Tick creates it then and
                // shows it itself.
                if (_canvas != null) _canvas.SetActive(value);
            }
        }

        /// <summary>
        /// Flips through the Open setter, so closing this way also sets the input floor and drops
        /// any bind session.
        /// </summary>
        public void Toggle() => Open = !_open;

        /// <summary>
        /// Set once in the constructor; supplies player data, the bind session, the input floor,
        /// test-cast state and mana figures.
        /// </summary>
        private readonly MagicController _mc;
        /// <summary>
        /// Chooses the side panel together with _selCore: core wins, then the selected spell,
        /// otherwise the word overview. A node click clears _selCore and the hub click clears _sel.
        /// </summary>
        private SpellDef _sel;
        private bool _selCore;
        /// <summary>
        /// Read through the controller on every use, so it always reflects the controller's current
        /// data; while it is null Tick keeps the canvas hidden.
        /// </summary>
        private PlayerMagicData D => _mc.Data;

        private GameObject _canvas;
        /// <summary>
        /// Fixed top layer for header, buttons and side panel; it is emptied on each rebuild, as is
        /// the sheet in _ring.
        /// </summary>
        private Transform _root;
        /// <summary>
        /// Masked viewport over the map. It and _mapFrame are children of the window panel, not of
        /// _root, so they survive rebuilds and are only hidden in chooser mode.
        /// </summary>
        private RectTransform _view;
        /// <summary>
        /// Pannable, scalable map sheet inside _view; ApplyView writes its scale and anchored
        /// position.
        /// </summary>
        private RectTransform _ring;
        /// <summary>
        /// Layer holding all spell-name labels, recreated on each BuildRing; ApplyView shows it
        /// only at or above LabelZoom.
        /// </summary>
        private GameObject _labels;
        private GameObject _mapFrame;
        /// <summary>
        /// Last signature built from; null forces a rebuild on the next open Tick.
        /// </summary>
        private string _sig;
        /// <summary>
        /// Anchored position of the sheet in view units, in the same frame HandleMap computes for
        /// the cursor (x right, y negative downward from the top edge).
        /// </summary>
        private Vector2 _pan;
        private bool _dragging;
        private bool _dragMoved;          // a drag changes what the next click on the ring means
        private Vector2 _dragStartMouse;
        private Vector2 _dragStartPan;

        /// <summary>
        /// Window size in canvas units; CreateWindow places the window panel at (220, 100).
        /// </summary>
        private const float W = 1480f, H = 880f;
        /// <summary>
        /// The map sheet is a 1000 by 1000 square with the ring centred in it.
        /// </summary>
        private const float SheetW = 1000f, SheetH = 1000f;
        private const float RingCx = 500f, RingCy = 500f;
        /// <summary>
        /// Map viewport inside the window; its inner area, after a 4-unit inset on each side, is
        /// 908 by 748.
        /// </summary>
        private const float ViewX = 24f, ViewY = 100f, ViewW = 916f, ViewH = 756f;
        /// <summary>
        /// Zoom is clamped to 0.6–2; spell names appear from 1.2 upward.
        /// </summary>
        private const float MinZoom = 0.6f, MaxZoom = 2f, LabelZoom = 1.2f;

        /// <summary>
        /// Glow images behind openable nodes; emptied on rebuild, refilled by Node, and recoloured
        /// every frame by Pulse.
        /// </summary>
        private readonly List<Image> _pulse = new List<Image>();
        /// <summary>
        /// Nodes whose tooltip UiKit.SetTip did not accept, with their rects; UpdateFallbackTip
        /// hit-tests these against the cursor.
        /// </summary>
        private readonly List<KeyValuePair<RectTransform, SpellDef>> _hover =
            new List<KeyValuePair<RectTransform, SpellDef>>();

        /// <summary>
        /// Ring geometry used by Radius: tier t sits at 116 + 66 × (5 − t), so tier 5 is innermost
        /// at 116 and tier 1 outermost at 380.
        /// </summary>
        private const float UltRadius = 116f;
        private const float Step = 66f;
        /// <summary>
        /// Hybrids sit at 290, between tier 3 (248) and tier 2 (314).
        /// </summary>
        private const float HybridRadius = 290f;

        /// <summary>
        /// Node diameters: ordinary spells 50, tier-5 spells 60, the central core 72.
        /// </summary>
        private const float Slot = 50f;
        private const float UltSlot = 60f;
        private const float CoreSlot = 72f;
        /// <summary>
        /// Width of a spell-name label box; Label centres side labels half this width beyond the
        /// node's edge.
        /// </summary>
        private const float LabelW = 110f;

        private const float NameRadius = 476f;   // where an element's name sits on the rune circle
        private const float RuneRadius = 468f;
        private const float BlessRadius = 432f;  // between the rune circle and the spell ring, clear of both
        private const float BlessSlot = 40f;

        /// <summary>
        /// Side panel to the right of the map view, which ends at x 940.
        /// </summary>
        private const float PanelX = 960f, PanelY = 100f, PanelW = 496f, PanelH = 690f;

        /// <summary>One fallback tooltip for the whole window.</summary>
        private GameObject _tip;
        /// <summary>
        /// Spell and signature the current fallback tip was built for; a change in either makes
        /// UpdateFallbackTip rebuild it.
        /// </summary>
        private SpellDef _tipFor;
        private string _tipSig;
        /// <summary>
        /// Target for PanelHeader, SectionTitle and RankRow; each panel builder sets it first, so
        /// those helpers must only be called from inside one.
        /// </summary>
        private Transform _p;
        private const float Pad = 24f;

        /// <summary>
        /// No UI is created here; the canvas appears on the first Tick that finds the window open
        /// with data present.
        /// </summary>
        public TreeWindow(MagicController mc) { _mc = mc; }

        /// <summary>
        /// Runs every frame. The order matters: the rebuild refills _hover and _labels before
        /// HandleMap and the tooltip use them, and the tooltip runs last so it sees this frame's
        /// drag state.
        /// </summary>
        public void Tick()
        {
            // The canvas is only hidden, not destroyed, and _sig is kept, so if data returns with
            // an unchanged signature nothing is rebuilt.
            if (!_open || D == null)
            {
                if (_canvas != null && _canvas.activeSelf) _canvas.SetActive(false);
                return;
            }

            if (_canvas == null) CreateWindow();
            if (!_canvas.activeSelf) _canvas.SetActive(true);

            // Recomputed each open frame; a string comparison is cheap next to destroying and
            // recreating every child.
            var signature = Signature();
            if (signature != _sig)
            {
                _sig = signature;
                // Both lists refer to objects under _root and _ring, which are about to be
                // cleared, so they are emptied here and refilled by Build.
                _hover.Clear(); _pulse.Clear();
                UiKit.ClearChildren(_root);
                UiKit.ClearChildren(_ring);
                Build();
            }
            // Runs after any rebuild, so the ApplyView calls inside it act on the current label
            // layer.
            HandleMap();
            Pulse();
            // Reads _hover filled by Build and the _dragging/_dragMoved state HandleMap just
            // updated.
            UpdateFallbackTip();
        }

        /// <summary>
        /// Builds the persistent hierarchy: canvas, window panel, map frame, masked view holding
        /// the sheet, and top layer. The top layer is created after the view, so as a later sibling
        /// it draws over the map.
        /// </summary>
        private void CreateWindow()
        {
            _canvas = UiKit.Canvas("GaldrTreeCanvas", 31000);

            var root = UiKit.Panel(_canvas.transform, 220f, 100f, W, H, 1f).transform;

            _mapFrame = UiKit.Frame(root, ViewX, ViewY, ViewW, ViewH, 1f).gameObject;

            var viewObj = new GameObject("GaldrMapView");
            // Inset 4 units inside the frame on each side, so the frame's border stays visible
            // around the clipped map.
            _view = UiKit.Place(viewObj, root, ViewX + 4f, ViewY + 4f, ViewW - 8f, ViewH - 8f);
            // Clips the scaled and panned sheet to the view rectangle.
            viewObj.AddComponent<RectMask2D>();

            var sheetObj = new GameObject("GaldrMapSheet");
            _ring = UiKit.Place(sheetObj, _view, 0, 0, SheetW, SheetH);

            var topObj = new GameObject("GaldrTop");
            // Covers the whole window; header, buttons and side panel go here so they never move
            // with the map.
            _root = UiKit.Place(topObj, root, 0, 0, W, H);

            // _zoom starts at −1, so only the very first creation centres the map; later rebuilds
            // and reopens keep the player's pan and zoom.
            if (_zoom < 0) ResetView();
            ApplyView();
        }

        private float _zoom = -1f;

        /// <summary>
        /// Fits and centres the ring. With the 908 × 748 inner view: zoom = 748 / 964 ≈ 0.776,
        /// pan.x = 454 − 500 × 0.776 ≈ 66, pan.y = −(374 − 388) ≈ 14.
        /// </summary>
        private void ResetView()
        {
            float viewW = ViewW - 8f, viewH = ViewH - 8f;
            _zoom = Mathf.Clamp(viewH / 964f, MinZoom, MaxZoom);
            // Puts the scaled ring centre (500 × zoom, 500 × zoom from the sheet's top-left) at
            // the view's centre; y is negated because positions below the top edge are negative in
            // this frame.
            _pan = new Vector2(viewW / 2f - RingCx * _zoom, -(viewH / 2f - RingCy * _zoom));
        }

        /// <summary>
        /// The only place the sheet's scale and position are written; it returns early if called
        /// before CreateWindow has made the sheet.
        /// </summary>
        private void ApplyView()
        {
            if (_ring == null) return;
            _ring.localScale = new Vector3(_zoom, _zoom, 1f);
            _ring.anchoredPosition = _pan;
            // At the default zoom of about 0.78 names are hidden until the player zooms in past
            // 1.2.
            if (_labels != null) _labels.SetActive(_zoom >= LabelZoom);
        }

        private void HandleMap()
        {
            // The view is hidden in chooser mode, so there is no panning or zooming there.
            if (_view == null || !_view.gameObject.activeInHierarchy) return;

            Vector2 mouse = Input.mousePosition;
            // A null camera is used, as for an overlay canvas, both here and in the local-point
            // conversion below.
            bool over = RectTransformUtility.RectangleContainsScreenPoint(_view, mouse, null);

            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_view, mouse, null, out local);
            // Turns the pivot-relative local point into one measured from the view's top-left (x
            // right, y negative downward), the frame _pan uses.
            Vector2 p = new Vector2(local.x + _view.rect.width * _view.pivot.x,
                local.y - _view.rect.height * (1f - _view.pivot.y));

            float wheel = Input.mouseScrollDelta.y;
            // Zooms around the cursor. world is the sheet point under the cursor before the
            // change; the new pan keeps it there. Example: p = (400, −300), pan = (66, 14), zoom
            // 0.776 → 0.869 gives world ≈ (430.4, −404.6) and new pan ≈ (26, 51.6).
            if (over && Mathf.Abs(wheel) > 0.01f)
            {
                float before = _zoom;
                // One notch scales by 1.12 in or out; at a limit the clamp leaves zoom unchanged,
                // and then the new pan equals the old one.
                _zoom = Mathf.Clamp(_zoom * (wheel > 0 ? 1.12f : 1f / 1.12f), MinZoom, MaxZoom);
                Vector2 world = (p - _pan) / before;
                _pan = p - world * _zoom;
                ApplyView();
            }

            // Only a press inside the view starts a drag; this is also the only place _dragMoved
            // is cleared.
            if (Input.GetMouseButtonDown(0) && over)
            {
                _dragging = true; _dragMoved = false; _dragStartMouse = p; _dragStartPan = _pan;
            }
            if (_dragging)
            {
                // Releasing ends the drag but leaves _dragMoved as it was, so the node click fired
                // on that release still sees a drag and is ignored.
                if (!Input.GetMouseButton(0)) { _dragging = false; return; }
                Vector2 delta = p - _dragStartMouse;
                // Moves under 6 units stay a click. Once past that the drag stays a drag even if
                // the mouse comes back, and the pan follows the mouse 1:1 in view units whatever
                // the zoom.
                if (_dragMoved || delta.magnitude > 6f) { _dragMoved = true; _pan = _dragStartPan + delta; ApplyView(); }
            }
        }

        /// <summary>Everything the window is built from.</summary>
        private string Signature()
        {
            // Any difference in this string rebuilds the whole window, so every value the UI shows
            // must appear here.
            var s = new System.Text.StringBuilder();
            // Knowledge is floored, so fractional gains rebuild only when the displayed whole
            // number changes; _pendingNative is included so the chooser highlight redraws.
            s.Append(D.native).Append('|').Append(Mathf.FloorToInt(D.knowledge)).Append('|')
             .Append(_sel != null ? _sel.Id : "-").Append(_selCore).Append(_pendingNative).Append('|')
             .Append(D.core[0]).Append(D.core[1]).Append(D.core[2]).Append('|');
            // Per-spell unlock state, three ranks, form count and bound word; rebinding, buying a
            // rank or unlocking each change this part.
            foreach (var st in D.spells)
                s.Append(st.id).Append(st.unlocked ? '+' : '-')
                 .Append(st.ranks[0]).Append(st.ranks[1]).Append(st.ranks[2])
                 .Append(st.forms.Count).Append(st.name).Append(';');

            // Altar proximity, respec item count and max mana appear only on the core card, so
            // they are added only while it is selected.
            if (_selCore)
            {
                var p = Player.m_localPlayer;
                // Altar is checked per frame, and only here because the core card is the one place that shows it
                if (p != null) s.Append(Altar.Near(p.transform.position, 6f)).Append(CountItems(p, GaldrConfig.RespecItem.Value))
                                 .Append(Mathf.FloorToInt(_mc.MaxMana()));
            }
            // While binding, the sample count, error, validity, listening flag and partial
            // transcript are included, so the sample cells update as speech arrives.
            var bind = _mc.Bind;
            if (bind != null) s.Append("B").Append(bind.Spell.Id).Append(bind.Samples.Count)
                                .Append(bind.Error).Append(bind.Valid)
                                .Append(_mc.IsListening).Append(_mc.LastPartial);
            return s.ToString();
        }

        // ------------------------------------------------------------------
        // Building
        // ------------------------------------------------------------------

        private void Build()
        {
            // Shows the native element's icon, or the core icon before a native element is chosen.
            var logo = UiKit.Slot(_root, 62f, 52f, 64f, D.native >= 0 ? GameArt.Element((Element)D.native) : GameArt.Core(), null);
            // The logo is display-only.
            if (logo.Btn != null) logo.Btn.interactable = false;
            UiKit.Header(_root, Lang.T("Гальдр", "Galdr"), 108f, 18f, 400f, 44f, 34f, UiKit.Gold);
            // The native-element line appears only after a choice has been made.
            if (D.native >= 0)
                UiKit.Text(_root,
                    Colored(SpellDefs.ElementName((Element)D.native), SpellDefs.UiColor((Element)D.native)) +
                    "<color=#" + GameArt.Hex(UiKit.TextDim) + ">" +
                       Lang.T(" — родная стихия", " — native element") + "</color>",
                    110f, 60f, 500f, 26f, 17f, UiKit.TextLight);

            // Knowledge earned, beside the name it is spent on
            var kn = UiKit.Icon(_root, GameArt.Knowledge(), 1244f, 22f, 44f);
            // Without a raycast target the icon would never receive the hover that shows its tip.
            kn.raycastTarget = true;
            UiKit.AddTip(kn.gameObject, Lang.T("Знания", "Knowledge"),
                Lang.T("За колдовство в бою, убийства рядом, рунные камни, трофеи и мёд мудрости.",
                       "From casting in battle, kills nearby, runestones, trophies and mead of wisdom."));
            UiKit.Text(_root, Mathf.FloorToInt(D.knowledge).ToString(),
                1294f, 20f, 170f, BlessSlot, 32f, UiKit.Gold, UiKit.Align.TopLeft, true);
            UiKit.Text(_root, Lang.T("Знания", "Knowledge"), 1296f, 58f, 170f, 22f, 15f, UiKit.TextDim);

            // The knowledge cheat button exists only while the debug config flag is on.
            if (GaldrConfig.DebugCheat.Value)
                UiKit.Button(_root, "+1000", 720f, 30f, 120f, 44f, 18f, () => _mc.DebugAddKnowledge(1000f));

            // Closes this window first, which sets the input floor and drops any bind session,
            // then opens the settings window.
            UiKit.Button(_root, Lang.T("Голос и кнопки", "Voice & keys"), 860f, 28f, 180f, 48f, 17f,
                () => { Open = false; SettingsWindow.Open(); });
            var caster = Player.m_localPlayer;
            // The guide button appears only if the local player has read the book or carries it.
            if (caster != null && (GuideBook.HasRead(caster) || GuideBook.Carries(caster)))
            {
                var guide = UiKit.Button(_root, "  " + Lang.T("Гальдрабок", "Galdrabók"),
                    1050f, 28f, 170f, 48f, 18f, () => GuideBook.Open(Player.m_localPlayer));
                UiKit.Icon(guide.transform, BookArt.Icon(), 8f, 6f, 36f);
            }

            // With no native element the map frame and view are hidden, which also makes HandleMap
            // return early.
            var chooser = D.native < 0;
            if (_mapFrame != null) _mapFrame.SetActive(!chooser);
            if (_view != null) _view.gameObject.SetActive(!chooser);

            if (chooser)
            {
                // The chooser brings its own close button, so neither the ring nor the side panel
                // is built.
                BuildChooser();
                return;
            }

            BuildRing();
            // Recentres through ResetView and applies it at once, without waiting for a rebuild.
            UiKit.Button(_root, Lang.T("Вид", "View"), 38f, 802f, 96f, 40f, 17f, () => { ResetView(); ApplyView(); });

            // Side panel priority: core, then the selected spell, otherwise the overview of bound
            // words.
            var panel = UiKit.Frame(_root, PanelX, PanelY, PanelW, PanelH, 1f).transform;
            if (_selCore) BuildCore(panel);
            else if (_sel != null) BuildSpell(panel, _sel);
            else BuildOverview(panel);

            UiKit.Button(_root, Lang.T("Закрыть", "Close"), 1256f, 808f, 200f, 50f, 20f, () => Open = false);
        }

        /// <summary>
        /// Returns null or empty input unchanged; otherwise upper-cases only the first character.
        /// </summary>
        private static string Cap(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return char.ToUpper(s[0]) + s.Substring(1);
        }

        private static string Colored(string text, Color c)
        {
            return "<color=#" + GameArt.Hex(c) + ">" + text + "</color>";
        }

        /// <summary>
        /// Any value outside 1–4, including 0 and 5, gives "V"; Where reaches this only for tiers
        /// above 0.
        /// </summary>
        private static string Roman(int t)
        {
            switch (t)
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                case 4: return "IV";
                default: return "V";
            }
        }

        /// <summary>
        /// Hybrids show their two elements; other spells show their element and charm or tier, plus
        /// a foreign tag when it is not the native element.
        /// </summary>
        private static string Where(SpellDef d)
        {
            if (d.IsHybrid)
                return Colored(SpellDefs.ElementName(d.HybA), SpellDefs.UiColor(d.HybA)) + " + " +
                       Colored(SpellDefs.ElementName(d.HybB), SpellDefs.UiColor(d.HybB));
            string where = Colored(SpellDefs.ElementName(d.Element), SpellDefs.UiColor(d)) + " · " +
                (d.Tier == 0 ? Lang.T("заговор", "charm") : Lang.T("ступень ", "tier ") + Roman(d.Tier));
            if (!Progression.IsNative(d)) where += Lang.T(" · чужая", " · foreign");
            return where;
        }

        // ------------------------------------------------------------------
        // The native element choice
        // ------------------------------------------------------------------

        private int _pendingNative = -1;

        /// <summary>
        /// Five element cards. Clicking a card or its icon sets _pendingNative, which is part of
        /// the signature, so the next Tick redraws the highlight; the Choose button commits the
        /// choice.
        /// </summary>
        private void BuildChooser()
        {
            UiKit.Header(_root, Lang.T("Родная стихия", "Native element"), 0, 112f, W, 50f, 34f, UiKit.Gold, UiKit.Align.Center);
            UiKit.Divider(_root, 480, 168f, 520);

            // Cards start at x 75 + i × 270 (75, 345, 615, 885, 1155); the last ends at 1405,
            // inside the 1480-wide window.
            float x0 = 75f, y = 196f, colW = 250f, gap = 20f;
            for (int i = 0; i < 5; i++)
            {
                // A copy of the loop index for the click lambdas; C# for-loop closures share one
                // variable, so capturing i would give 5 in every handler.
                int idx = i;
                var e = SpellDefs.Ring[i];
                float cx = x0 + i * (colW + gap);
                var cardImg = UiKit.Frame(_root, cx, y, colW, 470f, 1f);
                cardImg.raycastTarget = true;
                var hit = cardImg.gameObject.AddComponent<Button>();
                hit.transition = Selectable.Transition.None;
                hit.onClick.AddListener(() => _pendingNative = idx);
                var card = cardImg.transform;

                var logo = UiKit.Slot(card, colW / 2f, 78f, 96f, GameArt.Element(e),
                    () => _pendingNative = idx);
                if (logo.Selected != null) logo.Selected.SetActive(_pendingNative == i);

                UiKit.Header(card, SpellDefs.ElementName(e), 0, 140f, colW, 40f, 30f,
                    SpellDefs.UiColor(e), UiKit.Align.Center);
                UiKit.Text(card, SpellDefs.ElementBlurb(e), 18f, 186f, 214f, 60f, 17f,
                    UiKit.TextLight, UiKit.Align.Center);

                UiKit.Divider(card, 24f, 262f, colW - 48f);

                float ix = 18f, step = 44f;
                // Tier 1 to 5 spells of the element in a row 44 units apart, each with its own
                // hover tip.
                for (int k = 1; k <= 5; k++)
                {
                    var d = SpellDefs.Get(e, k);
                    var ic = UiKit.Icon(card, GameArt.Spell(d), ix + (k - 1) * step, HybridRadius, 38f);
                    ic.raycastTarget = true;
                    UiKit.AddTip(ic.gameObject, d.Name, Where(d) + "\n" + d.Desc);
                }

                // A glow drawn behind the pending card; moving it to the first sibling puts it
                // under the card's contents.
                if (_pendingNative == i)
                {
                    var frame = UiKit.Box(card, -10, -10, colW + 20f, 490f,
                        new Color(1f, 0.60f, 0.15f, 0.22f));
                    frame.sprite = GameArt.Glow();
                    frame.transform.SetAsFirstSibling();
                }
            }

            // The label names the pending element; the button stays disabled until one is picked.
            var choose = UiKit.Button(_root, _pendingNative >= 0
                    ? Lang.T("Выбрать: ", "Choose: ") + SpellDefs.ElementName(SpellDefs.Ring[_pendingNative]) : Lang.T("Выбрать", "Choose"),
                570f, y + 470f + 34f, 340f, 58f, 24f, () =>
                {
                    // Guards against a click landing before any card was picked.
                    if (_pendingNative < 0) return;
                    var native = SpellDefs.Ring[_pendingNative];
                    // Committing changes D.native, so the next signature differs and the rebuild
                    // shows the ring with the element's tier 1 spell selected.
                    Progression.ChooseNative(native);
                    _sel = SpellDefs.Get(native, 1);
                    _pendingNative = -1;
                });
            choose.interactable = _pendingNative >= 0;

            UiKit.Text(_root, Lang.T("Своя стихия стоит вдвое дешевле", "Your native element costs half as much"),
                0, y + 470f + 100f, W, 24f, 16f, UiKit.TextDim, UiKit.Align.Center);

            UiKit.Button(_root, Lang.T("Закрыть", "Close"), 1250f, 808f, 200f, 50f, 20f, () => Open = false);
        }

        // ------------------------------------------------------------------
        // The circle
        // ------------------------------------------------------------------

        private static Vector2 Pos(float angleDeg, float radius)
        {
            // Angles are in degrees around the sheet centre (500, 500); for example BranchAngle(0)
            // = −90 gives (500, 500 − r).
            float a = angleDeg * Mathf.Deg2Rad;
            return new Vector2(RingCx + radius * Mathf.Cos(a), RingCy + radius * Mathf.Sin(a));
        }

        /// <summary>
        /// The five branches are 72° apart at −90, −18, 54, 126 and 198; a hybrid sits 36° past
        /// branch i, midway to branch i + 1.
        /// </summary>
        private static float BranchAngle(int i)
        {
            return -90f + 72f * i;
        }

        /// <summary>
        /// Tier 5 maps to 116 and tier 1 to 380; Radius(0) would be 446, so blessings use
        /// BlessRadius instead.
        /// </summary>
        private static float Radius(int tier)
        {
            return UltRadius + Step * (5 - tier);
        }

        /// <summary>
        /// Each link is two stacked lines, the wider drawn first so the narrow one sits on top.
        /// Lit: a soft 14-wide halo and a 5-wide core blended 25% toward white. Unlit: a dark
        /// 7-wide groove under a faint 3-wide engraving.
        /// </summary>
        private void Link(Vector2 a, Vector2 b, Color c, bool lit)
        {
            if (lit)
            {
                UiKit.Line(_ring, a, b, 14f, new Color(c.r, c.g, c.b, 0.28f), GameArt.SoftLine());
                UiKit.Line(_ring, a, b, 5f, new Color(Mathf.Lerp(c.r, 1f, 0.25f), Mathf.Lerp(c.g, 1f, 0.25f),
                    Mathf.Lerp(c.b, 1f, 0.25f), 0.95f), GameArt.SoftLine());
                return;
            }
            UiKit.Line(_ring, a, b, 7f, new Color(0f, 0f, 0f, 0.55f), GameArt.SoftLine());
            UiKit.Line(_ring, a, b, 3f, new Color(UiKit.Engrave.r, UiKit.Engrave.g, UiKit.Engrave.b, 0.22f), GameArt.SoftLine());
        }

        /// <summary>
        /// Draw order follows sibling order: background sheet, links, label layer, nodes, blessing
        /// nodes; then the labels are moved to the top, element names are added, and the core hub
        /// is added last.
        /// </summary>
        private void BuildRing()
        {
            // The background art: one cached texture, one Image
            var sheet = UiKit.Box(_ring, 0f, 0f, SheetW, SheetH, Color.white);
            sheet.sprite = GameArt.RingSheet((int)SheetW, RuneRadius, HybridRadius, 58f);

            var hub = new Vector2(RingCx, RingCy);
            for (int i = 0; i < 5; i++)
            {
                var e = SpellDefs.Ring[i];
                var color = SpellDefs.UiColor(e);

                // The link from tier k to k + 1 lights when tier k + 1 is unlocked; the
                // tier-5-to-hub link lights with tier 5.
                for (int k = 1; k < 5; k++)
                    Link(Pos(BranchAngle(i), Radius(k)), Pos(BranchAngle(i), Radius(k + 1)),
                        color, Progression.Unlocked(SpellDefs.Get(e, k + 1)));
                Link(Pos(BranchAngle(i), Radius(5)), hub, color,
                    Progression.Unlocked(SpellDefs.Get(e, 5)));

                // A blessing hangs outward from tier 1 out to BlessRadius, and only for elements
                // that define one.
                var bless = SpellDefs.Get(e, 0);
                if (bless != null)
                    Link(Pos(BranchAngle(i), Radius(1)), Pos(BranchAngle(i), BlessRadius), color,
                        Progression.Unlocked(bless));

                // Hybrid i joins tier 5 of branch i and tier 5 of branch (i + 1) % 5, so hybrid 4
                // wraps back to branch 0.
                var hybrid = SpellDefs.Hybrid(i);
                bool open = Progression.Unlocked(hybrid);
                var at = Pos(BranchAngle(i) + 36f, HybridRadius);
                Link(Pos(BranchAngle(i), Radius(5)), at, SpellDefs.UiColor(hybrid), open);
                Link(Pos(BranchAngle((i + 1) % 5), Radius(5)), at, SpellDefs.UiColor(hybrid), open);
            }

            // The spell names get their own layer, so zooming out can hide them all at once
            var labelsObj = new GameObject("GaldrLabels");
            UiKit.Place(labelsObj, _ring, 0f, 0f, SheetW, SheetH);
            // Kept so ApplyView can show or hide every name at once.
            _labels = labelsObj;

            for (int i = 0; i < 5; i++)
            {
                for (int k = 1; k <= 5; k++)
                {
                    var d = SpellDefs.Get(SpellDefs.Ring[i], k);
                    var at = Pos(BranchAngle(i), Radius(k));
                    // Tier 5 gets the larger slot; the label offset uses the same size, so it
                    // clears the bigger node.
                    float slot = k == 5 ? UltSlot : Slot;
                    Node(d, at, slot);
                    // Side and horizontal shift come from the per-branch tables at the end of the
                    // class.
                    Label(labelsObj.transform, NodeName(d), at, slot, BranchLabel[i], BranchShift[i], LabelColor(d));
                }
                var hy = SpellDefs.Hybrid(i);
                var hat = Pos(BranchAngle(i) + 36f, HybridRadius);
                Node(hy, hat, Slot);
                Label(labelsObj.transform, NodeName(hy), hat, Slot, HybridLabel[i], 0f, LabelColor(hy));
            }
            // Blessing nodes get no name labels, only their tooltips.
            for (int i = 0; i < 5; i++)
            {
                var bl = SpellDefs.Get(SpellDefs.Ring[i], 0);
                if (bl != null) Node(bl, Pos(BranchAngle(i), BlessRadius), BlessSlot);
            }

            // After the nodes, so the words are written over them
            labelsObj.transform.SetAsLastSibling();
            // Element names normally sit at NameRadius; for branches 1 and 4 the name goes 42
            // units off the blessing position instead.
            for (int i = 0; i < 5; i++)
            {
                var e = SpellDefs.Ring[i];
                var nameAt = (i == 1 || i == 4) ? Pos(BranchAngle(i), BlessRadius) + new Vector2(0, -42f) : Pos(BranchAngle(i), NameRadius);
                Shadowed(_ring, SpellDefs.ElementName(e), nameAt.x, nameAt.y, 160f, 34f, 26f, SpellDefs.UiColor(e), true);
            }

            // Total core ranks; the count turns orange at 30, three stats at 10 each.
            int total = D.core[0] + D.core[1] + D.core[2];
            // Selecting the core clears the selected spell and cancels any bind session.
            var hubSlot = UiKit.Slot(_ring, RingCx, RingCy, CoreSlot, GameArt.Core(), () => { _selCore = true; _sel = null; _mc.Bind = null; });
            if (hubSlot.Selected != null) hubSlot.Selected.SetActive(_selCore);
            UiKit.SetText(hubSlot.Amount, total.ToString(), -1, total >= 30 ? UiKit.Orange : UiKit.TextLight);
            string coreTip = "";
            for (int i = 0; i < 3; i++)
                coreTip += (string)Progression.CoreNames[i] + ": <color=orange>" + D.core[i] + "/10</color>\n";
            UiKit.SetTip(hubSlot, Lang.T("Ядро", "Core"), coreTip.TrimEnd('\n'));
            // Re-applies the current zoom so the newly built label layer is shown or hidden
            // correctly.
            ApplyView();
        }

        private void Shadowed(Transform parent, string text, float cx, float cy, float w, float h,
            float size, Color c, bool header)
        {
            // A darker copy underneath so the words never sit lost in the paper
            if (header) UiKit.Header(parent, text, cx + 2, cy + 2, w, h, size, new Color(0f, 0f, 0f, 0.8f), UiKit.Align.Center, true);
            else UiKit.Text(parent, text, cx + 1.5f, cy + 1.5f, w, h, size, new Color(0f, 0f, 0f, 0.85f), UiKit.Align.Center, false, true);
            // The coloured copy is created after the shadow, so it draws on top and the shadow
            // peeks out 1.5–2 units down-right.
            if (header) UiKit.Header(parent, text, cx, cy, w, h, size, c, UiKit.Align.Center, true);
            else UiKit.Text(parent, text, cx, cy, w, h, size, c, UiKit.Align.Center, false, true);
        }

        /// <summary>
        /// Places the label by side. 'R'/'L': centre r + 6 + 55 beyond the node's edge (86 for a 50
        /// slot). 'U': r + 12 above, moved by shift. Anything else goes the same distance below.
        /// </summary>
        private void Label(Transform parent, string text, Vector2 c, float slot, char side, float shift, Color color)
        {
            float r = slot / 2f;
            if (side == 'R')
                Shadowed(parent, text, c.x + r + 6f + LabelW / 2f, c.y, LabelW, 18f, 13f, color, false);
            else if (side == 'L')
                Shadowed(parent, text, c.x - r - 6f - LabelW / 2f, c.y, LabelW, 18f, 13f, color, false);
            else if (side == 'U')
                Shadowed(parent, text, c.x + shift, c.y - r - 9f - 3f, LabelW, 18f, 13f, color, false);
            else
                Shadowed(parent, text, c.x + shift, c.y + r + 9f + 3f, LabelW, 18f, 13f, color, false);
        }

        /// <summary>
        /// Spells not yet visible get an empty label; with HideWords on, the definition name is
        /// shown instead of the controller's display name.
        /// </summary>
        private string NodeName(SpellDef d)
        {
            if (!Progression.Visible(d)) return "";
            return GaldrConfig.HideWords.Value ? d.Name : _mc.DisplayName(d);
        }

        /// <summary>
        /// Gold when selected, light when unlocked, dim when a blocker remains, warm when it can be
        /// opened now (the same case Node marks with a pulse).
        /// </summary>
        private Color LabelColor(SpellDef d)
        {
            if (_sel == d) return UiKit.Gold;
            if (Progression.Unlocked(d)) return UiKit.TextLight;
            if (Progression.OpenBlocker(d) != null) return UiKit.TextDim;
            return new Color(1f, 0.85f, 0.50f);
        }

        // ------------------------------------------------------------------
        // Nodes
        // ------------------------------------------------------------------

        private void Pulse()
        {
            // Alpha swings between 0.10 and 0.54 with a period of about 2.1 s; unscaled time keeps
            // it moving when the game's time scale is 0.
            float a = 0.32f + 0.22f * Mathf.Sin(Time.unscaledTime * 3.0f);
            foreach (var pulse in _pulse)
                if (pulse != null) pulse.color = new Color(1f, 0.62f, 0.18f, a);
        }

        /// <summary>
        /// Hidden spells appear as dark, non-clickable rune slots with a hint that depends on kind;
        /// they are never added to _hover.
        /// </summary>
        private void Veiled(SpellDef d, Vector2 c, float size)
        {
            var slot = UiKit.Slot(_ring, c.x, c.y, size, GameArt.Rune(d.Tier + 4), null);
            if (slot.Btn != null) slot.Btn.interactable = false;
            if (slot.Icon != null) slot.Icon.color = new Color(0.16f, 0.15f, 0.14f, 0.9f);
            string hint = d.IsHybrid
                ? Lang.T("Здесь сходятся две стихии. Сперва доведите свою до четвёртой ступени.",
                         "Two elements meet here. First raise your own to the fourth tier.")
                : d.Tier == 0
                    ? Lang.T("На краю ветви что-то висит. Откроется вместе со второй ступенью.",
                             "Something hangs at the end of the branch. It opens with the second tier.")
                    : Lang.T("Руны здесь пока не читаются. Ступайте дальше по ветви.",
                             "The runes here cannot be read yet. Go further along the branch.");
            UiKit.SetTip(slot, Lang.T("Не разобрать", "Unreadable"), hint);
        }

        /// <summary>
        /// Three visible states: unlocked (full colour), open (grey with pulsing glow), blocked
        /// (dark). A null definition draws nothing.
        /// </summary>
        private void Node(SpellDef d, Vector2 c, float size)
        {
            if (d == null) return;

            if (!Progression.Visible(d)) { Veiled(d, c, size); return; }

            bool unlocked = Progression.Unlocked(d);
            string blocker = unlocked ? null : Progression.OpenBlocker(d);
            bool open = !unlocked && blocker == null;

            // The glow is 1.9 times the slot size and is registered in _pulse for Pulse to
            // animate.
            if (open)
            {
                var pulse = UiKit.Box(_ring, c.x, c.y, size * 1.9f, size * 1.9f,
                    new Color(1f, 0.62f, 0.18f, 0.40f), true);
                pulse.sprite = GameArt.Glow();
                _pulse.Add(pulse);
            }

            var slot = UiKit.Slot(_ring, c.x, c.y, size, GameArt.Spell(d),
                () =>
                {
                    if (_dragMoved) return;   // a drag that ended over the node is not a click on it
                    _sel = d;
                    // Only an unlocked spell becomes the controller's test spell; selecting a
                    // locked one just shows its requirements.
                    if (Progression.Unlocked(d)) _mc.TestSpell = d;
                    _selCore = false;
                    // A bind session for a different spell is cancelled; one for this same spell
                    // is kept.
                    if (_mc.Bind != null && _mc.Bind.Spell != d) _mc.Bind = null;
                });
            if (slot.Icon != null)
                slot.Icon.color = unlocked ? Color.white
                    : open ? new Color(0.72f, 0.72f, 0.72f, 1f)
                    : new Color(0.22f, 0.22f, 0.24f, 1f);
            if (slot.Selected != null) slot.Selected.SetActive(_sel == d);

            var st = Progression.State(d);
            // The equipped marker shows only for an unlocked spell that has a bound word.
            if (slot.Equipped != null) slot.Equipped.gameObject.SetActive(unlocked && st != null && st.HasWord);

            // Rank counts appear only on tiered spells; blessings (tier 0) have none. The count
            // turns orange at 30.
            if (unlocked && d.Tier > 0)
            {
                int ranks = Progression.Ranks(d);
                UiKit.SetText(slot.Amount, ranks.ToString(), -1,
                    ranks >= 30 ? UiKit.Orange : UiKit.TextLight);
            }

            string title = d.Name;
            // The tooltip title leads with the bound word unless words are hidden.
            if (!GaldrConfig.HideWords.Value && st != null && st.HasWord)
                title = "«" + st.name + "» — " + d.Name;
            // When SetTip does not take the tooltip, the node is registered for the fallback tip
            // instead.
            if (!UiKit.SetTip(slot, title, TipText(d, unlocked, blocker))) _hover.Add(
                new KeyValuePair<RectTransform, SpellDef>(slot.Rt, d));
        }

        // ------------------------------------------------------------------
        // The cursor-follower tooltip: name, description, stats, gate
        // ------------------------------------------------------------------

        private static string Extras(SpellDef d)
        {
            // Joins armour-set, condition and known-technique notes with " · "; returns null when
            // none apply, and callers then skip the line.
            var parts = new List<string>();
            string armor = ArmorSets.Summary(d);
            if (armor != null) parts.Add(armor);
            string conditions = Conditions.Summary(d);
            if (conditions != null) parts.Add(conditions);
            var trick = Tricks.For(d.Kind);
            if (trick != null && Tricks.Knows(trick.Id))
                parts.Add(Lang.T("приём «", "technique «") + (string)trick.Name + "»");
            if (parts.Count <= 0) return null;
            return string.Join(" · ", parts.ToArray());
        }

        private string TipText(SpellDef d, bool unlocked, string blocker)
        {
            // Location, description, then power, mana and cooldown. The ending depends on state:
            // ranks out of 30 for unlocked tiered spells, the blocker in red, or the knowledge
            // cost to open.
            var sb = new System.Text.StringBuilder();
            sb.Append(Where(d)).Append('\n').Append(d.Desc).Append("\n\n");
            sb.Append(Cap(d.PowerLabel)).Append(": ").Append("<color=orange>")
                .Append(GaldrConfig.Fmt(Progression.PowerOf(d))).Append("</color>\n");
            sb.Append(Lang.T("Мана: ", "Mana: ")).Append("<color=orange>")
                .Append(GaldrConfig.Fmt(Progression.ManaOf(d))).Append("</color>\n");
            sb.Append(Lang.T("Перезарядка: ", "Cooldown: ")).Append("<color=orange>")
                .Append(GaldrConfig.Fmt(Progression.CooldownOf(d))).Append(Lang.T(" с</color>", " s</color>"));
            var extras = Extras(d);
            if (extras != null)
                sb.Append("\n<color=#").Append(GameArt.Hex(UiKit.TextDim)).Append('>')
                    .Append(extras).Append("</color>");
            if (unlocked)
            {
                if (d.Tier > 0)
                    sb.Append(Lang.T("\nРанги: ", "\nRanks: ")).Append("<color=orange>")
                        .Append(Progression.Ranks(d)).Append("/30</color>");
            }
            else if (blocker != null)
            {
                sb.Append("\n\n<color=#").Append(GameArt.Hex(UiKit.Bad)).Append('>').Append(blocker).Append("</color>");
            }
            else
            {
                sb.Append(Lang.T("\n\nОткрыть: ", "\n\nUnlock: ")).Append("<color=orange>")
                    .Append(Progression.OpenCost(d)).Append(Lang.T("</color> Знаний", "</color> Knowledge"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shows one shared tooltip panel for the registered nodes. It is rebuilt only when the
        /// hovered spell or the window signature changes, otherwise only moved to follow the
        /// cursor.
        /// </summary>
        private void UpdateFallbackTip()
        {
            if (_hover.Count == 0)
            {
                if (_tip != null) _tip.SetActive(false);
                return;
            }

            SpellDef over = null;
            // No hit-test during an active drag, so the tip hides while the map is being moved.
            if (!_dragging || !_dragMoved)
            {
                Vector2 mouse = Input.mousePosition;
                // The first registered rect containing the cursor wins; inactive ones are skipped.
                foreach (var h in _hover)
                {
                    if (h.Key != null && h.Key.gameObject.activeInHierarchy &&
                        RectTransformUtility.RectangleContainsScreenPoint(h.Key, mouse, null))
                    {
                        over = h.Value;
                        break;
                    }
                }
            }

            if (over == null)
            {
                if (_tip != null) _tip.SetActive(false);
                _tipFor = null;
                return;
            }

            // Including the window signature rebuilds the tip whenever anything the window shows
            // changes, such as a rank bought while hovering.
            string sig = over.Id + "|" + _sig;
            if (_tip == null || over != _tipFor || sig != _tipSig)
            {
                if (_tip != null) UnityEngine.Object.Destroy(_tip);
                var plate = UiKit.Panel(_canvas.transform, 0f, 0f, 360f, 10f, 1f);
                bool unlocked = Progression.Unlocked(over);
                UiKit.Text(plate.transform, over.Name, 18f, 14f, 324f, 30f, 22f, UiKit.Gold, UiKit.Align.TopLeft, true);
                UiKit.Text(plate.transform, TipText(over, unlocked, unlocked ? null : Progression.OpenBlocker(over)),
                    18f, 48f, 324f, 240f, 16f, UiKit.TextLight);
                // Fixed 360 × 300 plate; the text box inside is 240 high.
                plate.rectTransform.sizeDelta = new Vector2(360f, 300f);
                // Last sibling of the canvas, so it draws over the window panel.
                plate.transform.SetAsLastSibling();
                _tip = plate.gameObject;
                _tipFor = over;
                _tipSig = sig;
            }
            _tip.SetActive(true);

            var canvasRt = _canvas.GetComponent<RectTransform>();
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRt, Input.mousePosition, null, out local);
            float cw = canvasRt.rect.width, ch = canvasRt.rect.height;
            var tipRt = _tip.GetComponent<RectTransform>();
            // x is measured from the canvas left and y from its top: 22 units right of and below
            // the cursor. Example, canvas 1920 × 1080 with the cursor at local (800, 0): x = 1782
            // overflows 1912, so it flips to 1378; y = 562 fits, so the position is (1378, −562).
            float x = local.x + cw / 2f + 22f;
            float y = ch / 2f - local.y + 22f;
            if (x + tipRt.sizeDelta.x > cw - 8f) x = local.x + cw / 2f - tipRt.sizeDelta.x - 22f;
            if (y + tipRt.sizeDelta.y > ch - 8f) y = ch - tipRt.sizeDelta.y - 8f;
            tipRt.anchoredPosition = new Vector2(x, -y);
        }

        // ------------------------------------------------------------------
        // The side panel
        // ------------------------------------------------------------------

        private void PanelHeader(Sprite icon, string title, string sub, Color titleColor)
        {
            // Icon slot, title, optional subtitle and a divider at y 120; sections below start at
            // 140.
            var slot = UiKit.Slot(_p, 64f, 62f, 80f, icon, null);
            if (slot.Btn != null) slot.Btn.interactable = false;
            UiKit.Header(_p, title, 120f, 20f, 352f, 40f, 28f, titleColor);
            if (!string.IsNullOrEmpty(sub))
                UiKit.Text(_p, sub, 122f, 62f, 350f, 44f, 16f, UiKit.TextDim);
            UiKit.Divider(_p, 24f, 120f, 448f);
        }

        /// <summary>
        /// Optional right-aligned text on the same row, used for totals such as "n / 30".
        /// </summary>
        private void SectionTitle(string text, float y, string right = null)
        {
            UiKit.Text(_p, text, 24f, y, 260f, 28f, 20f, UiKit.Gold, UiKit.Align.TopLeft, true);
            if (right != null)
                UiKit.Text(_p, right, 272f, y + 2f, 200f, 26f, 18f, UiKit.TextLight, UiKit.Align.Right);
        }

        /// <summary>
        /// Ten pips, lit while i &lt; rank; from rank 10 the buy button is replaced by "max".
        /// Example: rank 3 lights pips 0–2 at x 227.5, 244.5 and 261.5.
        /// </summary>
        private void RankRow(float y, string name, string hint, int rank, int cost, bool affordable, UnityAction buy)
        {
            UiKit.Text(_p, name, 24f, y + 2f, 190f, 26f, 18f, UiKit.TextLight);
            if (hint != null)
                UiKit.Text(_p, hint, 24f, y + 26f, 220f, 20f, 14f, UiKit.TextDim);

            float pipX = 220f;
            for (int i = 0; i < 10; i++)
            {
                UiKit.Box(_p, pipX + i * 17f + 7.5f, y + 18f, 15f, 15f,
                    i < rank ? new Color(1f, 0.66f, 0.2f, 1f) : new Color(0.3f, 0.26f, 0.2f, 0.9f), true).sprite = GameArt.Pip();
            }

            float buyX = 380f;
            if (rank >= 10)
            {
                UiKit.Text(_p, Lang.T("макс.", "max"), buyX, y + 6f, 92f, 26f, 17f, UiKit.Orange, UiKit.Align.Center);
                return;
            }
            var button = UiKit.Button(_p, "  " + cost, buyX, y, 92f, 38f, 18f, buy);
            // The button is disabled and its knowledge icon faded when the player cannot pay.
            button.interactable = affordable;
            UiKit.Icon(button.transform, GameArt.Knowledge(), 10f, 8f, 22f).color =
                affordable ? Color.white : new Color(1f, 1f, 1f, 0.45f);
        }

        /// <summary>
        /// Counts every unlocked spell and lists each spell with a bound word.
        /// </summary>
        private void BuildOverview(Transform panel)
        {
            _p = panel;
            var e = (Element)D.native;

            int unlockedCount = 0;
            foreach (var d in SpellDefs.All) if (Progression.Unlocked(d)) unlockedCount++;
            PanelHeader(GameArt.Element(e), SpellDefs.ElementName(e),
                Lang.T("Открыто ", "Unlocked ") + unlockedCount + Lang.T(" из ", " of ") + SpellDefs.All.Count,
                SpellDefs.UiColor(e));

            SectionTitle(Lang.T("Слова", "Words"), 140f);
            float y = 178f;
            bool any = false;
            foreach (var d in SpellDefs.All)
            {
                var st = Progression.State(d);
                if (st == null || !st.unlocked || !st.HasWord) continue;
                // Rows start at 178 and are 42 apart, so the twelfth sits at 640 and a thirteenth
                // (682) would stop the list.
                if (y > 640f) break;
                any = true;
                var icon = UiKit.Icon(_p, GameArt.Spell(d), 24f, y, 34f);
                icon.raycastTarget = true;
                UiKit.AddTip(icon.gameObject, d.Name, Where(d));
                string word = GaldrConfig.HideWords.Value ? "…" : "«" + st.name + "»";
                UiKit.Text(_p, word, 70f, y + 4f, 220f, 28f, 19f, UiKit.TextLight);
                UiKit.Text(_p, d.Name, 272f, y + 6f, 200f, 26f, 16f, UiKit.TextDim, UiKit.Align.Right);
                y += 42f;
            }
            // A dash stands in when no word is bound.
            if (!any) UiKit.Text(_p, "—", 24f, y, 200f, 26f, 18f, UiKit.TextDim);
        }

        /// <summary>
        /// Core card: header with max mana and regen, three core stat rows, then the respec section
        /// with its item and altar requirements.
        /// </summary>
        private void BuildCore(Transform panel)
        {
            _p = panel;
            var p = Player.m_localPlayer;
            // A red line is added under the regen when the conditions module reports a regen
            // summary.
            PanelHeader(GameArt.Core(), Lang.T("Ядро", "Core"),
                Lang.T("Мана ", "Mana ") + "<color=orange>" + Mathf.FloorToInt(_mc.MaxMana()) + "</color>   ·   " +
                Lang.T("восстановление ", "regen ") + "<color=orange>" + GaldrConfig.Fmt(_mc.ManaRegen(p)) +
                Lang.T("/с</color>", "/s</color>") +
                (Conditions.RegenSummary() != null ? "\n<color=#" + GameArt.Hex(UiKit.Bad) + ">" + Conditions.RegenSummary() + "</color>" : ""),
                UiKit.Gold);

            // Per-rank effect lines, in the same order as the core stat indices; regen and might
            // are shown as percentages.
            string[] perLevel = new string[]
            {
                "+" + GaldrConfig.Fmt(GaldrConfig.CoreManaPerRank.Value) + Lang.T(" маны за ранг", " mana per rank"),
                "+" + GaldrConfig.Fmt(GaldrConfig.CoreRegenPerRank.Value * 100f) + Lang.T("% за ранг", "% per rank"),
                "+" + GaldrConfig.Fmt(GaldrConfig.CoreMightPerRank.Value * 100f) + Lang.T("% силы за ранг", "% power per rank")
            };
            SectionTitle(Lang.T("Ранги", "Ranks"), 140f, (D.core[0] + D.core[1] + D.core[2]) + " / 30");
            float y = 182f;
            for (int i = 0; i < 3; i++)
            {
                // Copies the loop index for the buy lambda, since for-loop closures share one
                // variable.
                int stat = i;
                // Cost is 0 at max, which makes the affordability test true, but RankRow shows
                // "max" and no button in that case.
                int cost = D.core[i] >= 10
                    ? 0
                    : Progression.CoreCost(i);
                RankRow(y, (string)Progression.CoreNames[i], perLevel[i], D.core[i], cost, D.knowledge >= cost,
                    () => Progression.TryBuyCore(stat));
                y += 62f;
            }

            UiKit.Divider(_p, 24f, y + 6f, 448f);
            y += 24f;
            SectionTitle(Lang.T("Сброс рангов", "Reset ranks"), y,
                "+" + Progression.RefundValue() + Lang.T(" Знаний", " Knowledge"));
            y += 38f;

            var needItem = GaldrConfig.RespecItem.Value;
            int needed = Mathf.RoundToInt(GaldrConfig.RespecAmount.Value);
            int have = p != null ? CountItems(p, needItem) : 0;
            // Uses the same 6-unit radius as Signature and TryRespec, so the shown altar state
            // matches what the reset checks.
            bool near = p != null && Altar.Near(p.transform.position, 6f);

            UiKit.Requirement(_p, 24f, y, ItemIconByToken(needItem),
                Localize(needItem), have + "/" + needed, have >= needed);
            UiKit.Requirement(_p, 144f, y, Altar.Icon(), Lang.T("Рунный алтарь", "Rune Altar"),
                near ? "" : Lang.T("далеко", "too far"), near);

            var reset = UiKit.Button(_p, Lang.T("Сбросить", "Reset"), 322f, 620f, 150f, 50f, 20f, TryRespec);
            // Enabled only near an altar, with enough items and a positive refund; TryRespec
            // checks the altar and items again itself.
            reset.interactable = near && have >= needed && Progression.RefundValue() > 0;
        }

        /// <summary>
        /// Spell card: header, description and stats, then one of: blessing word or blocker,
        /// requirements for a locked spell, or ranks followed by the word or bind section.
        /// </summary>
        private void BuildSpell(Transform panel, SpellDef d)
        {
            _p = panel;
            bool unlocked = Progression.Unlocked(d);
            var st = Progression.State(d);

            // With a bound visible word the title is the word and the spell name moves into the
            // subtitle.
            bool named = st != null && st.HasWord && !GaldrConfig.HideWords.Value;
            string title = named ? "«" + st.name + "»" : d.Name;
            string sub = (named ? d.Name + "  ·  " : "") + Where(d);
            PanelHeader(GameArt.Spell(d), title, sub, unlocked ? UiKit.Gold : UiKit.TextLight);
            UiKit.Text(_p, d.Desc, 24f, 134f, 448f, 52f, 17f, UiKit.TextLight);

            string stats = Cap(d.PowerLabel) + ": <color=orange>" + GaldrConfig.Fmt(Progression.PowerOf(d)) + "</color>\n" +
                Lang.T("Мана: ", "Mana: ") + "<color=orange>" + GaldrConfig.Fmt(Progression.ManaOf(d)) + "</color>\n" +
                Lang.T("Перезарядка: ", "Cooldown: ") + "<color=orange>" + GaldrConfig.Fmt(Progression.CooldownOf(d)) +
                Lang.T(" с</color>", " s</color>");
            string extras = Extras(d);
            if (extras != null)
                stats += "\n<size=85%><color=#" + GameArt.Hex(UiKit.TextDim) + ">" + extras + "</color></size>";
            UiKit.Text(_p, stats, 24f, 188f, 448f, 90f, 17f, UiKit.TextLight);
            UiKit.Divider(_p, 24f, 280f, 448f);

            // Blessings have no ranks: a locked one shows only its blocker, an unlocked one only
            // its word.
            if (d.Tier == 0)
            {
                if (!unlocked) UiKit.Text(_p, Progression.OpenBlocker(d), 24f, 294f, 448f, 60f, 18f, UiKit.Bad);
                else BuildWord(d, st, 294f);
                return;
            }
            if (!unlocked)
            {
                BuildRequirements(d, 290f);
                return;
            }

            // Three stats, each up to 10, for a total of 30.
            SectionTitle(Lang.T("Ранги", "Ranks"), 290f, Progression.Ranks(d) + " / 30");
            float ry = 330f;
            for (int s = 0; s < 3; s++)
            {
                // Copies the loop index for the buy lambda.
                int stat = s;
                int rank = Progression.Rank(d, s);
                int cost = rank >= 10 ? 0 : Progression.RankCost(d, s);
                RankRow(ry, (string)Progression.StatNames[s], null, rank, cost, D.knowledge >= cost,
                    () => Progression.TryBuyRank(d, stat));
                ry += 48f;
            }

            UiKit.Divider(_p, 24f, ry + 4f, 448f);
            ry += 18f;

            // The bind section replaces the word section only when the current session is for this
            // spell.
            if (_mc.Bind != null && _mc.Bind.Spell == d) BuildBind(_mc.Bind, ry);
            else BuildWord(d, st, ry);
        }

        /// <summary>
        /// Lists what opening needs: knowledge if the cost is above 0, a boss gate if any, and
        /// prerequisite spells. Each prerequisite must be unlocked and reach the threshold of
        /// ranks.
        /// </summary>
        private void BuildRequirements(SpellDef d, float y)
        {
            SectionTitle(Lang.T("Требуется", "Requires"), y);
            y += 40f;
            float x = 24f;
            int threshold = Progression.Threshold;
            int cost = Progression.OpenCost(d);
            if (cost > 0)
                x += UiKit.Requirement(_p, x, y, GameArt.Knowledge(), Lang.T("Знания", "Knowledge"),
                    Mathf.FloorToInt(D.knowledge) + "/" + cost, D.knowledge >= cost) + 12f;

            string gate = Progression.GateKey(d);
            if (!string.IsNullOrEmpty(gate))
                x += UiKit.Requirement(_p, x, y, GameArt.Boss(gate), Progression.BossName(gate),
                    Progression.BossDefeated(gate) ? Lang.T("побеждён", "defeated") : "—",
                    Progression.BossDefeated(gate)) + 12f;

            var needs = new List<SpellDef>();
            // A hybrid touching the native element needs native tier 5 and the other element's
            // tier 2; a hybrid without it adds no spell needs.
            if (d.IsHybrid)
            {
                var native = (Element)D.native;
                if (native == d.HybA || native == d.HybB)
                {
                    var other = native == d.HybA ? d.HybB : d.HybA;
                    needs.Add(SpellDefs.Get(native, 5));
                    needs.Add(SpellDefs.Get(other, 2));
                }
            }
            else if (d.Tier == 1)
            {
                // A foreign tier 1 needs native tier 1; a native tier 1 needs no spell.
                if (!Progression.IsNative(d)) needs.Add(SpellDefs.Get((Element)D.native, 1));
            }
            else
            {
                // Tiers 2–5 need the previous tier of the same element.
                needs.Add(SpellDefs.Get(d.Element, d.Tier - 1));
            }

            foreach (var need in needs)
            {
                if (need == null) continue;
                // Once x passes 386 the next requirement wraps to a new row 96 lower.
                if (x > 386f)
                {
                    x = 24f;
                    y += 96f;
                }
                int ranks = Progression.Ranks(need);
                x += UiKit.Requirement(_p, x, y, GameArt.Spell(need), need.Name, ranks + "/" + threshold,
                    Progression.Unlocked(need) && ranks >= threshold) + 12f;
            }

            string blocker = Progression.OpenBlocker(d);
            // A hybrid with no spell requirements listed shows the blocker text instead, so the
            // player still sees why it is closed.
            if (d.IsHybrid && needs.Count == 0 && blocker != null)
                UiKit.Text(_p, blocker, 24f, y + 4f, 448f, 60f, 17f, UiKit.Bad);

            var unlock = UiKit.Button(_p, Lang.T("Открыть", "Unlock"), 24f, 614f, 448f, 56f, 24f, () => Progression.TryOpen(d));
            // Enabled only with no blocker and enough knowledge for the cost.
            unlock.interactable = blocker == null && D.knowledge >= cost;
        }

        /// <summary>
        /// Shows the bound word, "…" when hidden, or a dash. The bind button starts a session,
        /// which the next signature picks up so BuildSpell switches to BuildBind.
        /// </summary>
        private void BuildWord(SpellDef d, SpellState st, float y)
        {
            SectionTitle(Lang.T("Слово", "Word"), y);
            bool bound = st != null && st.HasWord;
            string text = !bound ? "—" : GaldrConfig.HideWords.Value ? "…" : "«" + st.name + "»";
            UiKit.Header(_p, text, 24f, y + 36f, 448f, 40f, 28f,
                bound ? UiKit.TextLight : UiKit.TextDim);

            float width = 448f;
            // With test casting enabled, a Cast button takes 148 units from the bind button's
            // width.
            if (GaldrConfig.TestCast.Value)
            {
                width -= 148f;
                UiKit.Button(_p, Lang.T("Пуск", "Cast"), 332f, 614f, 140f, 56f, 22f, () => _mc.QueueTestCast(d));
            }
            UiKit.Button(_p, bound ? Lang.T("Сменить слово", "Change word") : Lang.T("Привязать слово", "Bind word"),
                24f, 614f, width, 56f, 22f, () => _mc.Bind = new BindSession(d));
        }

        private void BuildBind(BindSession b, float y)
        {
            // The counter shows the sample being recorded, capped at 3: 0 samples gives "1 / 3", 2
            // or 3 give "3 / 3".
            SectionTitle(Lang.T("Новое слово", "New word"), y, Mathf.Min(b.Samples.Count + 1, 3) + " / 3");
            y += 38f;

            float cellW = 144f;
            for (int i = 0; i < 3; i++)
            {
                float cellX = 24f + i * (cellW + 8f);
                UiKit.Frame(_p, cellX, y, cellW, 46f, 1f);

                string cell;
                // Recorded samples fill the cells in order; the next cell shows the live partial
                // text, or "…", while listening.
                if (i < b.Samples.Count) cell = b.Samples[i];
                else if (i == b.Samples.Count && _mc.IsListening) cell = string.IsNullOrEmpty(_mc.LastPartial) ? "…" : _mc.LastPartial;
                else cell = "";
                Color col = i < b.Samples.Count ? UiKit.TextLight : UiKit.TextDim;
                UiKit.Text(_p, cell, cellX + 6f, y + 10f, cellW - 12f, 28f, 18f, col, UiKit.Align.Center);
            }
            y += 56f;

            // An error message takes the place of the instruction line.
            if (b.Error != null)
            {
                UiKit.Text(_p, b.Error, 24f, y, 448f, 26f, 17f, UiKit.Bad);
            }
            else if (b.Samples.Count < 3)
            {
                UiKit.Text(_p, Lang.T("Зажмите ", "Hold ") + KeyName(GaldrConfig.CastKey.Value) +
                               Lang.T(" и скажите слово", " and say the word"), 24f, y, 448f, 26f, 16f, UiKit.TextDim);
            }

            float width = 144f;
            // The session is dropped only when Save reports success; otherwise it stays open
            // showing its error.
            var save = UiKit.Button(_p, Lang.T("Сохранить", "Save"), 24f, 614f, width, 56f, 20f, () => { if (b.Save()) _mc.Bind = null; });
            save.interactable = b.Valid;
            // Retry resets the same session; Cancel drops it.
            UiKit.Button(_p, Lang.T("Заново", "Retry"), 24f + width + 8f, 614f, width, 56f, 20f, () => b.Reset());
            UiKit.Button(_p, Lang.T("Отмена", "Cancel"), 24f + (width + 8f) * 2f, 614f, width, 56f, 20f, () => _mc.Bind = null);
        }

        private static string KeyName(UnityEngine.KeyCode k) => BookText.Key(k);

        private static string Localize(string token)
        {
            // Falls back to the raw token when no localization instance exists.
            if (Localization.instance == null) return token;
            return Localization.instance.Localize(token);
        }

        /// <summary>
        /// Linear scan of the item database for the first prefab whose shared name equals the
        /// token; null when the database is missing or nothing matches.
        /// </summary>
        private static Sprite ItemIconByToken(string token)
        {
            var db = ObjectDB.instance;
            if (db == null) return null;
            foreach (var prefab in db.m_items)
            {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData.m_shared.m_name == token)
                    return drop.m_itemData.GetIcon();
            }
            return null;
        }

        /// <summary>
        /// Sums stack sizes over every slot holding the item, so split stacks count together.
        /// </summary>
        private static int CountItems(Player p, string token)
        {
            int count = 0;
            var inv = p.GetInventory();
            if (inv == null) return 0;
            foreach (var item in inv.GetAllItems())
                if (item.m_shared != null && item.m_shared.m_name == token)
                    count += item.m_stack;
            return count;
        }

        /// <summary>
        /// Rechecks the altar and item count at click time, since the button's state came from the
        /// last rebuild.
        /// </summary>
        private void TryRespec()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            if (!Altar.Near(p.transform.position, 6f))
            {
                MagicController.Msg(Lang.T("Нужен рунный алтарь", "You need a rune altar"));
                return;
            }

            string item = GaldrConfig.RespecItem.Value;
            int needed = Mathf.RoundToInt(GaldrConfig.RespecAmount.Value);
            var inv = p.GetInventory();
            if (CountItems(p, item) < needed)
            {
                MagicController.Msg(Lang.T("Нужно: ", "Needed: ") + needed + " " + Localize(item));
                return;
            }

            int left = needed;
            // Iterates a copy, so the loop is unaffected if RemoveItem changes the inventory's own
            // list.
            foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (left <= 0) break;
                if (it.m_shared != null && it.m_shared.m_name == item)
                {
                    // Takes across stacks until the need is met. Example: need 5 with stacks of 3
                    // and 4 takes 3, then 2.
                    int take = Mathf.Min(left, it.m_stack);
                    inv.RemoveItem(it, take);
                    left -= take;
                }
            }

            // Read before Respec, so the message reports the refund computed from the ranks as
            // they were before the reset.
            int refund = Progression.RefundValue();
            Progression.Respec();
            MagicController.Msg("+" + refund + Lang.T(" Знаний", " Knowledge"));
        }

        /// <summary>
        /// Label side for each branch's spells: 'R' right, 'L' left, 'D' below.
        /// </summary>
        private static readonly char[] BranchLabel = new char[] { 'R', 'D', 'R', 'L', 'D' };
        /// <summary>
        /// Horizontal shift, used only by above or below labels; side labels ignore it.
        /// </summary>
        private static readonly float[] BranchShift = new float[] { 0f, 20f, 0f, 0f, -20f };
        /// <summary>
        /// Label side for each hybrid node, indexed like the branches; 'U' places the label above.
        /// </summary>
        private static readonly char[] HybridLabel = new char[] { 'U', 'R', 'D', 'L', 'U' };
    }
}
