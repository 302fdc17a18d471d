/*
 * Builds and runs a Unity UI window for magic progression: a pannable, zoomable ring map of spell
 * nodes on the left and a detail page for the selected node, the core or the loadout on the right.
 * Tick runs every frame; it creates the canvas on first use, then compares a signature string of
 * everything the widgets show against the last one, and destroys and rebuilds all widgets only
 * when the two differ. Between rebuilds it handles map pan and zoom by mouse or gamepad, animates
 * glows on unlockable nodes and places a fallback tooltip. Button handlers mostly change selection
 * fields or call Progression and MagicController, and the next signature change redraws the
 * result.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Galdr
{
    /// <summary>
    /// The Tree of Galdr.
    ///
    /// Two columns under a top bar. Left: every power on a map, always whole.
    /// Right: one page and nothing else — a power's effect, what it costs,
    /// how far up it one has come and the word it is cast with. The core and
    /// the loadout have pages of their own.
    /// </summary>
    public class TreeWindow
    {
        // ------------------------------------------------------------------
        // Window state
        // ------------------------------------------------------------------

        private UnityEngine.GameObject _canvas;
        /// <summary>
        /// Parent of the top bar and the right page. Tick clears it and Build refills it whenever
        /// the signature changes.
        /// </summary>
        private Transform _root;
        private bool _open;
        /// <summary>
        /// Source of the player's data (D), the bind session, mana figures and test casting. It is
        /// set once by the constructor.
        /// </summary>
        private readonly MagicController _mc;

        /// <summary>What the right page is about. Null shows the overview.</summary>
        private SpellDef _sel;

        /// <summary>True while the right page is the core's.</summary>
        private bool _selCore;

        /// <summary>
        /// Size of the window panel in HUD pixels. The top-bar widgets and the chooser header span
        /// this width.
        /// </summary>
        private const float W = 1480f;
        private const float H = 880f;

        // ------------------------------------------------------------------
        // Map — the whole tree in one bounded viewport, pannable and zoomable.
        // ------------------------------------------------------------------

        private RectTransform _view;
        private RectTransform _ring;          // rune sheet + labels, scaled together
        private GameObject _labels;
        private GameObject _mapFrame;

        /// <summary>
        /// Last signature Build drew from. Setting it to null, as the Open setter does, forces a
        /// full rebuild on the next Tick.
        /// </summary>
        private string _sig;

        /// <summary>
        /// The map sheet is 1000 by 1000 sheet units, and the ring's centre is at (500, 500) in
        /// those units. Every node position from Pos is expressed in them.
        /// </summary>
        private const float SheetW = 1000f;
        private const float SheetH = 1000f;
        private const float RingCx = SheetW / 2f;
        private const float RingCy = 500f;

        // Viewport, in HUD pixels, top-left origin.
        private const float ViewX = 24f;
        /// <summary>
        /// Viewport frame inside the window. The masked view itself is inset 4 pixels on each side,
        /// so it is 908 by 748.
        /// </summary>
        private const float ViewY = 100f;
        private const float ViewW = 916f;
        private const float ViewH = 756f;

        /// <summary>
        /// Zoom is clamped to 0.6 to 2 sheet-to-screen. Element labels appear only from 1.2 upward,
        /// so the fitted view (about 0.78) starts with them hidden.
        /// </summary>
        private const float MinZoom = 0.6f;
        private const float MaxZoom = 2f;
        private const float LabelZoom = 1.2f;

        // ------------------------------------------------------------------
        // Layout. Where a node stands is where it is bought, which is what
        // makes the tree a tree rather than a list.
        // ------------------------------------------------------------------

        private const float UltRadius = 116f;
        /// <summary>
        /// Radius(tier) = 116 + 66·(5 − tier). Tier 5 sits at 116, tier 3 at 248, tier 2 at 314 and
        /// tier 1 at 380, so hybrids at 290 fall between tiers 3 and 2.
        /// </summary>
        private const float Step = 66f;
        private const float HybridRadius = 290f;
        private const float Slot = 50f;
        private const float UltSlot = 60f;
        private const float CoreSlot = 72f;

        /// <summary>
        /// A negative value means the view was never set, so the first CreateWindow fits the tree
        /// with ResetView; after that, zoom and pan carry over between openings.
        /// </summary>
        private float _zoom = -1f;            // sheet units → screen scale
        /// <summary>
        /// Written to the sheet's anchoredPosition. Its y is measured downward as negative,
        /// matching FromTopLeft's top-left coordinates.
        /// </summary>
        private Vector2 _pan;                 // map position in HUD pixels

        private bool _dragging;
        /// <summary>
        /// Latches true once a press has travelled more than 6 pixels and stays true after release
        /// until the next press. Node click handlers check it so a drag that ends on a node does
        /// not select it.
        /// </summary>
        private bool _dragMoved;
        private Vector2 _dragStartMouse;
        private Vector2 _dragStartPan;

        /// <summary>
        /// Glow images behind nodes that can be unlocked now. Pulse fades them each frame, and the
        /// list is cleared before every rebuild.
        /// </summary>
        private readonly List<Image> _pulse = new List<Image>();
        /// <summary>
        /// Nodes whose tooltip UiKit.SetTip would not attach; UpdateFallbackTip hit-tests these by
        /// hand against the pointer.
        /// </summary>
        private readonly List<KeyValuePair<RectTransform, SpellDef>> _hover = new List<KeyValuePair<RectTransform, SpellDef>>();

        private const float LabelW = 110f;
        /// <summary>
        /// Element names sit at 476 and the rune ring drawn into the sheet art at 468, both just
        /// outside the charm nodes at 432.
        /// </summary>
        private const float NameRadius = 476f;
        private const float RuneRadius = 468f;

        private const float BlessRadius = 432f;
        private const float BlessSlot = 40f;

        /// <summary>
        /// Rectangle of the right page, to the right of the map viewport, which ends at 940.
        /// </summary>
        private const float PanelX = 960f;
        private const float PanelY = 100f;
        private const float PanelW = 496f;
        private const float PanelH = 690f;

        private GameObject _tip;
        private SpellDef _tipFor;
        /// <summary>
        /// Node id plus the window signature the fallback tip was built for. When either changes,
        /// the tip is rebuilt.
        /// </summary>
        private string _tipSig;

        /// <summary>
        /// Parent of the right page currently being built. BuildOverview, BuildCore and BuildSpell
        /// set it first, because PanelHeader, SectionTitle, RankRow and the word and bind sections
        /// all draw into it.
        /// </summary>
        private Transform _p;
        private const float Pad = 24f;

        /// <summary>
        /// Index into SpellDefs.Ring of the element picked in the chooser but not yet confirmed; −1
        /// means none. It is part of the signature, so picking a card redraws the chooser.
        /// </summary>
        private int _pendingNative = -1;

        public TreeWindow(MagicController mc)
        {
            _mc = mc;
        }

        public bool Open
        {
            get { return _open; }
            set
            {
                // Only an open-to-closed transition hands the controller a frame number two frames
                // ahead to block input until. Any close also drops the bind session, and every
                // assignment voids the signature so reopening rebuilds.
                if (_open && !value)
                {
                    _mc.BlockInputUntilFrame = Time.frameCount + 2;
                }
                _open = value;
                if (!value)
                {
                    _mc.Bind = null;
                }
                _sig = null;
                if (_canvas != null)
                {
                    _canvas.SetActive(value);
                }
            }
        }

        public void Toggle()
        {
            Open = !_open;
        }

        private PlayerMagicData D
        {
            get { return _mc.Data; }
        }

        // ------------------------------------------------------------------
        // Per-frame
        // ------------------------------------------------------------------

        public void Tick()
        {
            // With the window shut or no player data there is nothing to draw, so the canvas is
            // only hidden; no rebuild or input handling runs.
            if (!_open || D == null)
            {
                if (_canvas != null && _canvas.activeSelf)
                {
                    _canvas.SetActive(false);
                }
                return;
            }
            if (_canvas == null)
            {
                CreateWindow();
            }
            if (!_canvas.activeSelf)
            {
                _canvas.SetActive(true);
            }
            PadCursor.Ensure();
            // The signature is rebuilt every frame, but widgets are destroyed and recreated only
            // when it differs from the stored one.
            string a = Signature();
            if (a != _sig)
            {
                _sig = a;
                // Both lists point at widgets about to be destroyed, so they are emptied before
                // ClearChildren. The _labels layer is a child of _ring and goes with it; the
                // fallback tip lives on the canvas and is not cleared here.
                _hover.Clear();
                _pulse.Clear();
                UiKit.ClearChildren(_root);
                UiKit.ClearChildren(_ring);
                Build();
            }
            // Map input and the glow animation run every open frame, after any rebuild, so they
            // act on the fresh widgets.
            HandleMap();
            Pulse();
            UpdateFallbackTip();
        }

        private void CreateWindow()
        {
            _canvas = UiKit.Canvas("GaldrTreeCanvas", 31000, 1520f, 920f);

            var t = UiKit.Panel(_canvas.transform, 220f, 100f, W, H, 1f).transform;

            _mapFrame = UiKit.Frame(t, ViewX, ViewY, ViewW, ViewH, 1f).gameObject;

            var viewObj = new UnityEngine.GameObject("GaldrMapView");
            // The view is inset 4 pixels inside the frame. RectMask2D clips the scaled and panned
            // sheet to this rectangle.
            _view = UiKit.Place(viewObj, t, ViewX + 4f, ViewY + 4f, ViewW - 8f, ViewH - 8f, false);
            viewObj.AddComponent<RectMask2D>();

            // The map sheet fills the viewport, zoom and pan aside.
            var ringObj = new UnityEngine.GameObject("GaldrMapSheet");
            _ring = UiKit.Place(ringObj, _view, 0f, 0f, SheetW, SheetH, false);

            var ui = new UnityEngine.GameObject("GaldrTop");
            // _root is created after the view, so as a later sibling it draws over the map.
            _root = UiKit.Place(ui, t, 0f, 0f, W, H, false);

            if (_zoom < 0)
            {
                ResetView();
            }
            ApplyView();
        }

        // ------------------------------------------------------------------
        // View
        // ------------------------------------------------------------------

        private void ResetView()
        {
            // Fit the whole tree, labels and all, in the viewport at once.
            float vw = ViewW - 8f;
            float vh = ViewH - 8f;
            // Fit by height: with vh = 748, zoom = 748 / 964 ≈ 0.776. Pan then puts the ring
            // centre at the view's middle: x = 454 − 500·0.776 ≈ 66, y = −(374 − 388) ≈ 14.
            _zoom = Mathf.Clamp(vh / (SheetH - 36f), MinZoom, MaxZoom);
            _pan = new Vector2(vw / 2f - RingCx * _zoom, -(vh / 2f - RingCy * _zoom));
        }

        private void ApplyView()
        {
            if (_ring == null)
            {
                return;
            }

            // Zoom is applied as a uniform scale on the sheet and pan as its anchored position, so
            // nodes, links and labels move together.
            _ring.localScale = new Vector3(_zoom, _zoom, 1f);
            _ring.anchoredPosition = _pan;

            // Labels are themselves text; filling the viewport with thirty of
            // them at once wrecks the contrast between the art and the words.
            if (_labels != null)
            {
                _labels.SetActive(_zoom >= LabelZoom);
            }
        }

        private void HandleMap()
        {
            // The view is deactivated until a native element is chosen, and the map takes no input
            // then.
            if (_view == null || !_view.gameObject.activeInHierarchy)
            {
                return;
            }

            // While the pad cursor is shown, the stick and bumpers drive the map and mouse input
            // is ignored this frame.
            if (PadCursor.Visible)
            {
                PadMap();
                return;
            }

            var mouse = Input.mousePosition;
            bool over = RectTransformUtility.RectangleContainsScreenPoint(_view, mouse, null);
            // Pointer position inside the view in top-left coordinates, the same space as _pan;
            // scroll zoom and drags both use it.
            var local = FromTopLeft(mouse);

            var scroll = Input.mouseScrollDelta.y;
            if (over && Mathf.Abs(scroll) > 0.01f)
            {
                // Each scroll notch multiplies zoom by 1.12 or divides it by 1.12, about the
                // pointer, and only while the pointer is over the view.
                ZoomAt(local, scroll > 0f ? 1.12f : 1f / 1.12f);
            }

            if (Input.GetMouseButtonDown(0) && over)
            {
                _dragging = true;
                _dragMoved = false;
                _dragStartMouse = local;
                _dragStartPan = _pan;
            }

            if (_dragging)
            {
                if (Input.GetMouseButton(0))
                {
                    var delta = local - _dragStartMouse;
                    // Movement counts as a drag after 6 pixels; after that the latch keeps panning
                    // even if the pointer returns near its start. Pan is always start pan plus
                    // total offset, so it does not drift.
                    if (_dragMoved || delta.magnitude > 6f)
                    {
                        _dragMoved = true;
                        _pan = _dragStartPan + delta;
                        ApplyView();
                    }
                }
                else
                {
                    // Releasing ends the drag but leaves _dragMoved set, which is what makes the
                    // release click on a node get ignored.
                    _dragging = false;
                }
            }
        }

        private Vector2 FromTopLeft(Vector2 screen)
        {
            Vector2 p;
            // Converts the screen point to the view's local space, then shifts by the pivot so x
            // grows right from the left edge and y is 0 at the top and negative below. With a
            // centre pivot on the 908 by 748 view, local (0, 0) becomes (454, −374).
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_view, screen, null, out p);
            return new Vector2(
                p.x + _view.rect.width * _view.pivot.x,
                p.y - _view.rect.height * (1f - _view.pivot.y));
        }

        private void ZoomAt(Vector2 fromTopLeft, float factor)
        {
            float old = _zoom;
            _zoom = Mathf.Clamp(_zoom * factor, MinZoom, MaxZoom);

            // Keep the ring point under the cursor where it was.
            var ringPoint = (fromTopLeft - _pan) / old;
            _pan = fromTopLeft - ringPoint * _zoom;
            ApplyView();
        }

        // ------------------------------------------------------------------
        // The pad's map: the stick pans it, the bumpers zoom it about the
        // cursor.
        // ------------------------------------------------------------------

        private void PadMap()
        {
            // Ends any mouse drag, so switching to the pad mid-drag leaves no drag hanging.
            _dragging = false;

            var stick = Galdr.Pad.Stick(true);
            var m = stick.magnitude;
            if (m > 0.2f)
            {
                // Dead zone of 0.2, rescaled so 0.2 maps to 0 and full tilt to 1; a tilt of 0.6
                // gives 0.5.
                stick = stick / m * Mathf.Clamp01((m - 0.2f) / 0.8f);
                // Up to 700 pixels per second against the stick direction. Frame time is capped at
                // 0.1 seconds, so one slow frame moves the map at most 70 pixels.
                _pan = _pan - stick * 700f * Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                ApplyView();
            }
            // The right bumper zooms in and the left zooms out; if both are pressed in one frame,
            // the right one wins.
            int wheel = Galdr.Pad.UiPressed("JoyRBumper") ? 1 : (Galdr.Pad.UiPressed("JoyLBumper") ? -1 : 0);
            if (wheel == 0)
            {
                return;
            }
            var cursor = PadCursor.Pointer;
            // Zooms about the pad pointer when it is over the view, otherwise about the view's
            // centre in top-left coordinates. 1.25 and 0.8 are reciprocals, so one press each way
            // returns to the same zoom unless clamped.
            var focus = RectTransformUtility.RectangleContainsScreenPoint(_view, cursor, null)
                ? FromTopLeft(cursor)
                : new Vector2(_view.rect.width / 2f, -_view.rect.height / 2f);
            ZoomAt(focus, wheel > 0 ? 1.25f : 0.8f);
        }

        // ------------------------------------------------------------------
        // Refresh
        // ------------------------------------------------------------------

        private string Signature()
        {
            var sb = new StringBuilder();
            // The leading P or M makes a switch of input device rebuild, because the bind hint
            // names a pad button or a key. Knowledge is floored so fractional gains do not rebuild
            // every frame.
            sb.Append(PadCursor.Visible ? 'P' : 'M')
              .Append(D.native).Append('|')
              .Append(Mathf.FloorToInt(D.knowledge)).Append('|')
              .Append(_sel == null ? "-" : _sel.Id).Append(_selCore)
              .Append(_pendingNative).Append('|')
              .Append(D.core[0]).Append(D.core[1]).Append(D.core[2])
              .Append('|').Append(VoiceLang.Current).Append('|');
            // Per spell: unlock state, the three ranks, form count and bound word. Any purchase,
            // unlock or rebinding therefore changes the string.
            foreach (var s in D.spells)
            {
                sb.Append(s.id)
                  .Append(s.unlocked ? '+' : '-')
                  .Append(s.ranks[0]).Append(s.ranks[1]).Append(s.ranks[2])
                  .Append(s.Forms.Count)
                  .Append(s.Word).Append(';');
            }
            // Loadout contents and slot count, active preset, altar proximity, language version
            // and worn passive all change what the top bar and pages show.
            sb.Append("L").Append(string.Join(",", Progression.Loadout().ToArray())).Append(Progression.LoadoutSlots)
              .Append(D.preset)
              .Append(Progression.NearAltar()).Append('|')
              .Append(Lang.Version).Append('|')
              .Append(D.passive).Append('|');
            // Altar distance, respec items, max mana and regen appear only on the core page, so only
            // that page rebuilds when they change.
            if (_selCore)
            {
                var p = Player.m_localPlayer;
                if (p != null)
                {
                    // These values are appended only while the core page is open, so moving near
                    // or away from the altar does not rebuild other pages.
                    sb.Append(Altar.Near(p.transform.position, Progression.AltarRadius))
                      .Append(CountItems(p, GaldrConfig.RespecItem.Value))
                      .Append(Mathf.FloorToInt(_mc.MaxMana())).Append('|')
                      .Append(GaldrConfig.Fmt(_mc.ManaRegen(p)));
                }
            }
            var bind = _mc.Bind;
            if (bind != null)
            {
                // Sample count, error, validity, listening state and the partial transcript keep
                // the bind page live while the player speaks.
                sb.Append("B").Append(bind.Spell.Id).Append(bind.Samples.Count).Append(bind.Error)
                  .Append(bind.Valid).Append(_mc.IsListening).Append(_mc.LastPartial);
            }
            return sb.ToString();
        }

        private void Build()
        {
            // Header emblem: the native element's art once one is chosen, the core art before
            // that. Its button is disabled so it is decoration only.
            var head = UiKit.Slot(_root, 62f, 52f, 64f, D.native >= 0 ? GameArt.Element((Element)D.native) : GameArt.Core(), null);
            if (head.Btn != null)
            {
                head.Btn.interactable = false;
            }
            UiKit.Header(_root, Lang.T("treewindow.galdr"), 108f, 18f, 400f, 44f, 34f, UiKit.Gold, UiKit.Align.TopLeft, false);
            if (D.native >= 0)
            {
                UiKit.Text(_root, Lang.F("treewindow.native_line",
                        Colored(SpellDefs.ElementName((Element)D.native), SpellDefs.UiColor((Element)D.native)),
                        GameArt.Hex(UiKit.TextDim)),
                    110f, 60f, 500f, 26f, 17f, UiKit.TextLight, UiKit.Align.TopLeft, false, false);
            }

            var knowledge = UiKit.Icon(_root, GameArt.Knowledge(), 1244f, 22f, 44f, false);
            knowledge.raycastTarget = true;
            UiKit.AddTip(knowledge.gameObject, Lang.T("treewindow.knowledge"), Lang.T("treewindow.from_casting_in_battle_kills"));
            UiKit.Text(_root, Mathf.FloorToInt(D.knowledge).ToString(), 1294f, 20f, 170f, 40f, 32f, UiKit.Gold, UiKit.Align.TopLeft, true, false);
            UiKit.Text(_root, Lang.T("treewindow.knowledge"), 1296f, 58f, 170f, 22f, 15f, UiKit.TextDim, UiKit.Align.TopLeft, false, false);

            // Debug button, present only when the cheat setting is on, that adds 1000 knowledge.
            if (GaldrConfig.DebugCheat.Value)
            {
                UiKit.Button(_root, "+1000", 540f, 30f, 120f, 44f, 18f, () => _mc.DebugAddKnowledge(1000f), false);
            }
            if (D.native >= 0)
            {
                // Clearing both selections and the bind session makes the next Build fall through
                // to the overview page, which shows the loadout.
                UiKit.Button(_root, Lang.F("treewindow.loadout_btn", Progression.LoadoutUsed(), Progression.LoadoutSlots),
                    670f, 28f, 180f, 48f, 17f, () =>
                    {
                        _sel = null;
                        _selCore = false;
                        _mc.Bind = null;
                    }, false);
            }
            UiKit.Button(_root, Lang.T("treewindow.voice_keys"), 860f, 28f, 180f, 48f, 17f, () =>
            {
                // This window is closed before the settings window opens, so the two are not shown
                // together.
                Open = false;
                SettingsWindow.Open();
            }, false);

            var player = Player.m_localPlayer;
            // The guide book button appears only for a player who has read the book or carries it.
            if (player != null && (GuideBook.HasRead(player) || GuideBook.Carries(player)))
            {
                var book = UiKit.Button(_root, "  " + Lang.T("treewindow.galdrab_k"), 1050f, 28f, 170f, 48f, 18f,
                    () => GuideBook.Open(Player.m_localPlayer), false);
                UiKit.Icon(book.transform, BookArt.Icon(), 8f, 6f, 36f, false);
            }

            // Before a native element exists, the map frame and viewport are hidden and the
            // chooser fills the window instead of the ring and page.
            if (_mapFrame != null)
            {
                _mapFrame.SetActive(D.native >= 0);
            }
            if (_view != null)
            {
                _view.gameObject.SetActive(D.native >= 0);
            }
            if (D.native < 0)
            {
                BuildChooser();
                return;
            }

            BuildRing();
            // Refits the whole tree with the same fit used on first open.
            UiKit.Button(_root, Lang.T("treewindow.view"), 38f, 802f, 96f, 40f, 17f, () =>
            {
                ResetView();
                ApplyView();
            }, false);

            var panel = UiKit.Frame(_root, PanelX, PanelY, PanelW, PanelH, 1f).transform;
            // The core page takes precedence over a selected spell; with neither, the overview is
            // shown.
            if (_selCore)
            {
                BuildCore(panel);
            }
            else if (_sel != null)
            {
                BuildSpell(panel, _sel);
            }
            else
            {
                BuildOverview(panel);
            }
            UiKit.Button(_root, Lang.T("treewindow.close"), 1256f, 808f, 200f, 50f, 20f, () => Open = false, false);
        }

        private static string Cap(string s)
        {
            // Null or empty input is returned unchanged; otherwise only the first character is
            // upper-cased.
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            return char.ToUpper(s[0]) + s.Substring(1);
        }

        private static string Colored(string text, Color c)
        {
            return "<color=#" + GameArt.Hex(c) + ">" + text + "</color>";
        }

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

        private static string Where(SpellDef d)
        {
            // Hybrids list both parent elements in their colours and never get the foreign suffix.
            // Other spells show element plus charm or tier numeral, with the suffix when the spell
            // is not of the native element.
            if (d.IsHybrid)
            {
                return Colored(SpellDefs.ElementName(d.HybA), SpellDefs.UiColor(d.HybA)) + " + "
                    + Colored(SpellDefs.ElementName(d.HybB), SpellDefs.UiColor(d.HybB));
            }
            string element = Colored(SpellDefs.ElementName(d.Element), SpellDefs.UiColor(d));
            string where = d.Tier == 0
                ? Lang.F("treewindow.where_charm", element)
                : Lang.F("treewindow.where_tier", element, Roman(d.Tier));
            if (!Progression.IsNative(d))
            {
                where += Lang.T("treewindow.foreign");
            }
            return where;
        }

        // ------------------------------------------------------------------
        // Choosing the native element
        // ------------------------------------------------------------------

        private void BuildChooser()
        {
            UiKit.Header(_root, Lang.T("treewindow.native_element_2"), 0f, 112f, W, 50f, 34f, UiKit.Gold, UiKit.Align.Center, false);
            UiKit.Divider(_root, 480f, 168f, 520f);
            float x0 = 75f;
            float y0 = 196f;
            // Five cards spaced 270 pixels apart from x = 75; the fifth spans 1155 to 1405, inside
            // the 1480-wide window.
            for (int i = 0; i < 5; i++)
            {
                // Copied per iteration because the click lambdas would otherwise all capture the
                // shared loop variable and see 5 after the loop.
                int idx = i;
                var el = SpellDefs.Ring[i];
                float x = x0 + i * 270f;
                var card = UiKit.Frame(_root, x, y0, 250f, 470f, 1f);
                card.raycastTarget = true;
                // The whole card is a button as well as its slot, so a click anywhere on it picks
                // the element.
                var btn = card.gameObject.AddComponent<Button>();
                btn.transition = Selectable.Transition.None;
                btn.onClick.AddListener(() => _pendingNative = idx);

                var slot = UiKit.Slot(card.transform, 125f, 78f, 96f, GameArt.Element(el), () => _pendingNative = idx);
                if (slot.Selected != null)
                {
                    slot.Selected.SetActive(_pendingNative == i);
                }
                UiKit.Header(card.transform, SpellDefs.ElementName(el), 0f, 140f, 250f, 40f, 30f, SpellDefs.UiColor(el), UiKit.Align.Center, false);
                UiKit.Text(card.transform, SpellDefs.ElementBlurb(el), 18f, 186f, 214f, 60f, 17f, UiKit.TextLight, UiKit.Align.Center, false, false);
                UiKit.Divider(card.transform, 24f, 262f, 202f);

                float ix = 18f;
                // Previews tiers 1 to 5 of the element as icons 44 pixels apart, each with its own
                // tooltip.
                for (int t = 1; t <= 5; t++)
                {
                    var s = SpellDefs.Get(el, t);
                    var icon = UiKit.Icon(card.transform, GameArt.Spell(s), ix + (t - 1) * 44f, 290f, 38f, false);
                    icon.raycastTarget = true;
                    UiKit.AddTip(icon.gameObject, s.Name, Where(s) + "\n" + s.Desc);
                }
                if (_pendingNative == i)
                {
                    // The glow is oversized by 10 pixels around the card and moved to first
                    // sibling so it draws behind the card's contents.
                    var glow = UiKit.Box(card.transform, -10f, -10f, 270f, 490f, new Color(1f, 0.6f, 0.15f, 0.22f), false);
                    glow.sprite = GameArt.Glow();
                    glow.transform.SetAsFirstSibling();
                }
            }

            var choose = UiKit.Button(_root,
                _pendingNative >= 0
                    ? Lang.F("treewindow.choose_n", SpellDefs.ElementName(SpellDefs.Ring[_pendingNative]))
                    : Lang.T("treewindow.choose_2"),
                570f, y0 + 470f + 34f, 340f, 58f, 24f, () =>
                {
                    // Nothing is committed without a pick; the button is also non-interactable
                    // then.
                    if (_pendingNative < 0)
                    {
                        return;
                    }
                    var el = SpellDefs.Ring[_pendingNative];
                    // After ChooseNative, D.native changes the signature, so the next Tick
                    // rebuilds as the ring, with that element's tier-1 spell already selected on
                    // the page.
                    Progression.ChooseNative(el);
                    _sel = SpellDefs.Get(el, 1);
                    _pendingNative = -1;
                }, false);
            choose.interactable = _pendingNative >= 0;

            UiKit.Text(_root, Lang.T("treewindow.your_native_element_costs_half"), 0f, y0 + 470f + 100f, W, 24f, 16f, UiKit.TextDim, UiKit.Align.Center, false, false);
            UiKit.Button(_root, Lang.T("treewindow.close"), 1250f, 808f, 200f, 50f, 20f, () => Open = false, false);
        }

        // ------------------------------------------------------------------
        // Layout — each element its own branch
        // ------------------------------------------------------------------

        private static Vector2 Pos(float angleDeg, float radius)
        {
            // Polar to sheet coordinates about the ring centre. Branch 0 at −90° and radius 380
            // gives (500, 120).
            float a = angleDeg * Mathf.Deg2Rad;
            return new Vector2(RingCx + radius * Mathf.Cos(a), RingCy + radius * Mathf.Sin(a));
        }

        // Element i sits at −90 + 72·i degrees.
        private static float BranchAngle(int i)
        {
            return -90f + 72f * i;
        }

        // Tier 5 sits innermost, next to the core; each lower tier steps one
        // ring further out.
        private static float Radius(int tier)
        {
            // Radius(5) = 116 + 0 = 116 for the ultimate; Radius(1) = 116 + 264 = 380.
            return UltRadius + Step * (5 - tier);
        }

        // A prerequisite reads as a line between its two nodes, lit once the
        // later node is unlocked.
        private void Link(Vector2 a, Vector2 b, Color c, bool lit)
        {
            // Lit links draw a 14-unit faint halo first and then a 5-unit core brightened 25%
            // toward white on top. Unlit links draw a dark 7-unit groove under a 3-unit faint
            // engraved line.
            if (lit)
            {
                UiKit.Line(_ring, a, b, 14f, new Color(c.r, c.g, c.b, 0.28f), GameArt.SoftLine());
                UiKit.Line(_ring, a, b, 5f, new Color(Mathf.Lerp(c.r, 1f, 0.25f), Mathf.Lerp(c.g, 1f, 0.25f), Mathf.Lerp(c.b, 1f, 0.25f), 0.95f), GameArt.SoftLine());
                return;
            }
            UiKit.Line(_ring, a, b, 7f, new Color(0f, 0f, 0f, 0.55f), GameArt.SoftLine());
            UiKit.Line(_ring, a, b, 3f, new Color(UiKit.Engrave.r, UiKit.Engrave.g, UiKit.Engrave.b, 0.22f), GameArt.SoftLine());
        }

        private void BuildRing()
        {
            // The background art is generated at 1000 pixels with the rune and hybrid radii so its
            // rings line up with the node layout.
            UiKit.Box(_ring, 0f, 0f, SheetW, SheetH, Color.white, false).sprite = GameArt.RingSheet(1000, RuneRadius, HybridRadius, 58f);
            var center = new Vector2(RingCx, RingCy);

            // All links are drawn before any node, so nodes, as later siblings, cover the line
            // ends.
            for (int i = 0; i < 5; i++)
            {
                var el = SpellDefs.Ring[i];
                var col = SpellDefs.UiColor(el);
                for (int t = 1; t < 5; t++)
                {
                    // Tier t joins tier t + 1 outward to inward, lit once the inner, later node is
                    // unlocked.
                    Link(Pos(BranchAngle(i), Radius(t)), Pos(BranchAngle(i), Radius(t + 1)), col, Progression.Unlocked(SpellDefs.Get(el, t + 1)));
                }
                Link(Pos(BranchAngle(i), Radius(5)), center, col, Progression.Unlocked(SpellDefs.Get(el, 5)));

                var charm = SpellDefs.Get(el, 0);
                if (charm != null)
                {
                    // The charm hangs outward from tier 1 at the charm radius, lit once the charm
                    // is unlocked.
                    Link(Pos(BranchAngle(i), Radius(1)), Pos(BranchAngle(i), BlessRadius), col, Progression.Unlocked(charm));
                }

                var hybrid = SpellDefs.Hybrid(i);
                bool lit = Progression.Unlocked(hybrid);
                // Hybrid i sits 36° past branch i, halfway to branch i + 1, and links to both
                // branches' tier-5 nodes; the modulo wraps branch 4 to branch 0, so hybrid 4 sits
                // at 234°.
                var hp = Pos(BranchAngle(i) + 36f, HybridRadius);
                Link(Pos(BranchAngle(i), Radius(5)), hp, SpellDefs.UiColor(hybrid), lit);
                Link(Pos(BranchAngle((i + 1) % 5), Radius(5)), hp, SpellDefs.UiColor(hybrid), lit);
            }

            var labels = new GameObject("GaldrLabels");
            // Labels get their own layer over the whole sheet so ApplyView can hide them all at
            // once while they scale with the map.
            UiKit.Place(labels, _ring, 0f, 0f, SheetW, SheetH, false);
            _labels = labels;

            for (int i = 0; i < 5; i++)
            {
                for (int t = 1; t <= 5; t++)
                {
                    var s = SpellDefs.Get(SpellDefs.Ring[i], t);
                    var p = Pos(BranchAngle(i), Radius(t));
                    Node(s, p, t == 5 ? UltSlot : Slot);
                    // Tier 5 nodes use the larger ultimate slot, and the label offset follows the
                    // slot size so labels clear the bigger icon.
                    Label(labels.transform, NodeName(s), p, t == 5 ? UltSlot : Slot, BranchLabel[i], BranchShift[i], LabelColor(s));
                }
                var hybrid = SpellDefs.Hybrid(i);
                var hp = Pos(BranchAngle(i) + 36f, HybridRadius);
                Node(hybrid, hp, Slot);
                Label(labels.transform, NodeName(hybrid), hp, Slot, HybridLabel[i], 0f, LabelColor(hybrid));
            }

            // Charms are placed after the label layer was created, so the layer is moved last
            // afterward to keep labels drawn above the charm nodes.
            for (int i = 0; i < 5; i++)
            {
                var charm = SpellDefs.Get(SpellDefs.Ring[i], 0);
                if (charm != null)
                {
                    Node(charm, Pos(BranchAngle(i), BlessRadius), BlessSlot);
                }
            }
            labels.transform.SetAsLastSibling();

            for (int i = 0; i < 5; i++)
            {
                var el = SpellDefs.Ring[i];
                // Branches 1 and 4 put their element name 42 units off the charm node instead of
                // at the outer name radius.
                var np = i == 1 || i == 4
                    ? Pos(BranchAngle(i), BlessRadius) + new Vector2(0f, -42f)
                    : Pos(BranchAngle(i), NameRadius);
                Shadowed(_ring, SpellDefs.ElementName(el), np.x, np.y, 160f, 34f, 26f, SpellDefs.UiColor(el), true);
            }

            // The core slot sits at the ring centre and shows the sum of the three core ranks,
            // turning orange from 30.
            int total = D.core[0] + D.core[1] + D.core[2];
            var core = UiKit.Slot(_ring, RingCx, RingCy, CoreSlot, GameArt.Core(), () =>
            {
                _selCore = true;
                _sel = null;
                _mc.Bind = null;
            });
            if (core.Selected != null)
            {
                core.Selected.SetActive(_selCore);
            }
            UiKit.SetText(core.Amount, total.ToString(), -1f, total >= 30 ? UiKit.Orange : UiKit.TextLight, null);
            string tip = "";
            for (int i = 0; i < 3; i++)
            {
                tip = tip + Progression.CoreNames[i] + ": <color=orange>" + D.core[i] + "/" + Progression.MaxRank + "</color>\n";
            }
            UiKit.SetTip(core, Lang.T("treewindow.core"), tip.TrimEnd('\n'));
            // A freshly built label layer starts active, so the view is reapplied to hide it when
            // the current zoom is below the label threshold.
            ApplyView();
        }

        private void Shadowed(Transform parent, string text, float cx, float cy, float w, float h, float size, Color c, bool header)
        {
            // Text is drawn twice: a dark copy offset by 2 units (headers) or 1.5 (labels), then
            // the coloured copy on top as a drop shadow.
            if (header)
            {
                UiKit.Header(parent, text, cx + 2f, cy + 2f, w, h, size, new Color(0f, 0f, 0f, 0.8f), UiKit.Align.Center, true);
                UiKit.Header(parent, text, cx, cy, w, h, size, c, UiKit.Align.Center, true);
                return;
            }
            UiKit.Text(parent, text, cx + 1.5f, cy + 1.5f, w, h, size, new Color(0f, 0f, 0f, 0.85f), UiKit.Align.Center, false, true);
            UiKit.Text(parent, text, cx, cy, w, h, size, c, UiKit.Align.Center, false, true);
        }

        private void Label(Transform parent, string text, Vector2 c, float slot, char side, float shift, Color color)
        {
            // R and L centre the label beside the node at half slot + 6 + 55; U and D centre it 12
            // units past the slot edge, plus a sideways shift. For a 50-unit slot, an R label's
            // centre is 86 units right of the node. Any other side letter falls to the D
            // placement.
            float half = slot / 2f;
            switch (side)
            {
                case 'R':
                    Shadowed(parent, text, c.x + half + 6f + LabelW / 2f, c.y, LabelW, 18f, 13f, color, false);
                    return;
                case 'L':
                    Shadowed(parent, text, c.x - half - 6f - LabelW / 2f, c.y, LabelW, 18f, 13f, color, false);
                    return;
                case 'U':
                    Shadowed(parent, text, c.x + shift, c.y - half - 12f, LabelW, 18f, 13f, color, false);
                    return;
                default:
                    Shadowed(parent, text, c.x + shift, c.y + half + 12f, LabelW, 18f, 13f, color, false);
                    return;
            }
        }

        private string NodeName(SpellDef d)
        {
            // Nodes the player cannot see yet get no label. Otherwise the controller's display
            // name is used unless HideWords is on, in which case the plain spell name is shown.
            if (!Progression.Visible(d))
            {
                return "";
            }
            if (!GaldrConfig.HideWords.Value)
            {
                return _mc.DisplayName(d);
            }
            return d.Name;
        }

        private Color LabelColor(SpellDef d)
        {
            // Checked in order: selected gold, unlocked light, blocked dim, and the warm tint for
            // nodes that can be opened now.
            if (_sel == d)
            {
                return UiKit.Gold;
            }
            if (Progression.Unlocked(d))
            {
                return UiKit.TextLight;
            }
            if (Progression.OpenBlocker(d) != null)
            {
                return UiKit.TextDim;
            }
            return new Color(1f, 0.85f, 0.5f);
        }

        // ------------------------------------------------------------------
        // Pulse — unlockable nodes shimmer; locked ones do not
        // ------------------------------------------------------------------

        private void Pulse()
        {
            // Alpha swings between 0.10 and 0.54 with a period of about 2.1 seconds. Unscaled time
            // keeps it moving when game time is slowed or paused.
            float alpha = 0.32f + 0.22f * Mathf.Sin(Time.unscaledTime * 3f);
            foreach (var img in _pulse)
            {
                if (img != null)
                {
                    img.color = new Color(1f, 0.62f, 0.18f, alpha);
                }
            }
        }

        // ------------------------------------------------------------------
        // Node rendering
        // ------------------------------------------------------------------

        private void Veiled(SpellDef d, Vector2 c, float size)
        {
            // Hidden nodes show rune art instead of the spell icon, darkened and with the button
            // disabled, so they cannot be selected.
            var sv = UiKit.Slot(_ring, c.x, c.y, size, GameArt.Rune(d.Tier + 4), null);
            if (sv.Btn != null)
            {
                sv.Btn.interactable = false;
            }
            if (sv.Icon != null)
            {
                sv.Icon.color = new Color(0.16f, 0.15f, 0.14f, 0.9f);
            }
            // A hybrid reads differently when one of its parents is the native element. Charms and
            // ordinary tiers get their own hint text.
            bool touchesNative = D != null && ((int)d.HybA == D.native || (int)d.HybB == D.native);
            string body = d.IsHybrid
                ? (touchesNative
                    ? Lang.T("treewindow.two_elements_meet_here_first")
                    : Lang.F("treewindow.two_foreign_meet", SpellDefs.ElementName(d.HybA), SpellDefs.ElementName(d.HybB)))
                : (d.Tier == 0
                    ? Lang.T("treewindow.something_hangs_at_the_end")
                    : Lang.T("treewindow.the_runes_here_cannot_be"));
            UiKit.SetTip(sv, Lang.T("treewindow.unreadable"), body);
        }

        private void Node(SpellDef d, Vector2 c, float size)
        {
            // A missing definition, such as an element with no charm, draws nothing.
            if (d == null)
            {
                return;
            }
            if (!Progression.Visible(d))
            {
                Veiled(d, c, size);
                return;
            }
            bool unlocked = Progression.Unlocked(d);
            string blocker = unlocked ? null : Progression.OpenBlocker(d);
            // Open means purchasable now: locked with no blocker. Only such nodes get the pulsing
            // glow, created before the slot so it sits behind it.
            bool open = !unlocked && blocker == null;
            if (open)
            {
                var glow = UiKit.Box(_ring, c.x, c.y, size * 1.9f, size * 1.9f, new Color(1f, 0.62f, 0.18f, 0.4f), true);
                glow.sprite = GameArt.Glow();
                _pulse.Add(glow);
            }
            var sv = UiKit.Slot(_ring, c.x, c.y, size, GameArt.Spell(d), () =>
            {
                // The release that ends a map drag is not a selection.
                if (_dragMoved)
                {
                    return;
                }
                _sel = d;
                if (Progression.Unlocked(d))
                {
                    // Selecting an unlocked spell also makes it the controller's test spell. An
                    // active bind session for a different spell is dropped so the page does not
                    // keep editing the old one.
                    _mc.TestSpell = d;
                }
                _selCore = false;
                if (_mc.Bind != null && _mc.Bind.Spell != d)
                {
                    _mc.Bind = null;
                }
            });
            if (sv.Icon != null)
            {
                // Tint by state: full colour for unlocked, grey for open, near black for blocked.
                sv.Icon.color = unlocked
                    ? Color.white
                    : (open ? new Color(0.72f, 0.72f, 0.72f, 1f) : new Color(0.22f, 0.22f, 0.24f, 1f));
            }
            if (sv.Selected != null)
            {
                sv.Selected.SetActive(_sel == d);
            }
            var st = Progression.State(d);
            if (sv.Equipped != null)
            {
                // The equipped marker means worn for a charm, and bound word plus loadout
                // membership for any other tier.
                sv.Equipped.gameObject.SetActive(unlocked && (d.Tier == 0
                    ? Progression.IsWorn(d)
                    : st != null && st.HasWord && Progression.InLoadout(d)));
            }
            if (unlocked && d.Tier > 0)
            {
                int ranks = Progression.Ranks(d);
                UiKit.SetText(sv.Amount, ranks.ToString(), -1f, ranks >= 30 ? UiKit.Orange : UiKit.TextLight, null);
            }
            string title = d.Name;
            if (!GaldrConfig.HideWords.Value && st != null && st.HasWord)
            {
                title = Lang.F("fmt.word", st.Word) + " — " + d.Name;
            }
            // When SetTip returns false, the node goes to the fallback list that UpdateFallbackTip
            // hit-tests each frame.
            if (!UiKit.SetTip(sv, title, TipText(d, unlocked, blocker)))
            {
                _hover.Add(new KeyValuePair<RectTransform, SpellDef>(sv.Rt, d));
            }
        }

        private static string Extras(SpellDef d)
        {
            // Collects armour-set, condition and known-technique notes; returns null when there
            // are none, otherwise joins them with a middle dot.
            var parts = new List<string>();
            string armor = ArmorSets.Summary(d);
            if (armor != null)
            {
                parts.Add(armor);
            }
            string conditions = Conditions.Summary(d);
            if (conditions != null)
            {
                parts.Add(conditions);
            }
            var trick = Tricks.For(d.Kind);
            if (trick != null && Tricks.Knows(trick.Id))
            {
                parts.Add(Lang.F("treewindow.technique_n", trick.Name));
            }
            if (parts.Count <= 0)
            {
                return null;
            }
            return string.Join(" · ", parts.ToArray());
        }

        private string TipText(SpellDef d, bool unlocked, string blocker)
        {
            var sb = new StringBuilder();
            // Location, description, then power, mana and cooldown in orange, then any extras in
            // dim text.
            sb.Append(Where(d)).Append('\n').Append(d.Desc).Append("\n\n");
            sb.Append(Cap(d.PowerLabel)).Append(": ").Append("<color=orange>").Append(GaldrConfig.Fmt(Progression.PowerOf(d))).Append("</color>\n");
            sb.Append(Lang.F("treewindow.stat_mana", "<color=orange>", GaldrConfig.Fmt(Progression.ManaOf(d)))).Append('\n');
            sb.Append(Lang.F("treewindow.stat_cooldown", "<color=orange>", GaldrConfig.Fmt(Progression.CooldownOf(d))));
            string extras = Extras(d);
            if (extras != null)
            {
                sb.Append("\n<color=#").Append(GameArt.Hex(UiKit.TextDim)).Append('>').Append(extras).Append("</color>");
            }
            // The closing part depends on state: ranks for an unlocked non-charm, the blocker in
            // red for a blocked node, or the unlock cost for an open one.
            if (unlocked)
            {
                if (d.Tier > 0)
                {
                    sb.Append(Lang.F("treewindow.stat_ranks", "<color=orange>", Progression.Ranks(d)));
                }
            }
            else if (blocker != null)
            {
                sb.Append("\n\n<color=#").Append(GameArt.Hex(UiKit.Bad)).Append('>').Append(blocker).Append("</color>");
            }
            else
            {
                sb.Append(Lang.F("treewindow.stat_unlock", "<color=orange>", Progression.OpenCost(d)));
            }
            return sb.ToString();
        }

        private void UpdateFallbackTip()
        {
            // With no fallback nodes there is nothing to hit-test, and any old tip is hidden.
            if (_hover.Count == 0)
            {
                if (_tip != null)
                {
                    _tip.SetActive(false);
                }
                return;
            }

            SpellDef over = null;
            // No node is hit-tested while a drag is moving the map, so no tip flickers over
            // passing nodes.
            if (!_dragging || !_dragMoved)
            {
                var pointer = PadCursor.Pointer;
                foreach (var h in _hover)
                {
                    // The first active node whose rectangle holds the pointer wins.
                    if (h.Key != null && h.Key.gameObject.activeInHierarchy
                        && RectTransformUtility.RectangleContainsScreenPoint(h.Key, pointer, null))
                    {
                        over = h.Value;
                        break;
                    }
                }
            }
            if (over == null)
            {
                if (_tip != null)
                {
                    _tip.SetActive(false);
                }
                _tipFor = null;
                return;
            }

            string sig = over.Id + "|" + _sig;
            // The tip is rebuilt when the node changes or the window signature does, so its
            // numbers follow purchases while it stays under the pointer.
            if (_tip == null || over != _tipFor || sig != _tipSig)
            {
                if (_tip != null)
                {
                    UnityEngine.Object.Destroy(_tip);
                }
                // Created at the canvas root as the last sibling so it draws above the window,
                // with a fixed size of 360 by 300.
                var panel = UiKit.Panel(_canvas.transform, 0f, 0f, 360f, 10f, 1f);
                bool unlocked = Progression.Unlocked(over);
                UiKit.Text(panel.transform, over.Name, 18f, 14f, 324f, 30f, 22f, UiKit.Gold, UiKit.Align.TopLeft, true, false);
                UiKit.Text(panel.transform, TipText(over, unlocked, unlocked ? null : Progression.OpenBlocker(over)),
                    18f, 48f, 324f, 240f, 16f, UiKit.TextLight, UiKit.Align.TopLeft, false, false);
                panel.rectTransform.sizeDelta = new Vector2(360f, 300f);
                panel.transform.SetAsLastSibling();
                _tip = panel.gameObject;
                _tipFor = over;
                _tipSig = sig;
            }
            _tip.SetActive(true);

            var canvasRt = _canvas.GetComponent<RectTransform>();
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRt, PadCursor.Pointer, null, out local);
            float cw = canvasRt.rect.width;
            float ch = canvasRt.rect.height;
            var rt = _tip.GetComponent<RectTransform>();
            // Canvas-local coordinates have a centred origin, so they are shifted to top-left with
            // a 22-pixel offset from the pointer.
            float x = local.x + cw / 2f + 22f;
            float y = ch / 2f - local.y + 22f;
            // Flips to the pointer's left near the right edge. On a 1520-wide canvas, pointer
            // local x 600 gives 1382, which overflows, so x becomes 978.
            if (x + rt.sizeDelta.x > cw - 8f)
            {
                x = local.x + cw / 2f - rt.sizeDelta.x - 22f;
            }
            // Near the bottom, the tip is pinned 8 pixels above the canvas edge instead of
            // flipping.
            if (y + rt.sizeDelta.y > ch - 8f)
            {
                y = ch - rt.sizeDelta.y - 8f;
            }
            rt.anchoredPosition = new Vector2(x, -y);
        }

        // ------------------------------------------------------------------
        // The right page
        // ------------------------------------------------------------------

        private void PanelHeader(Sprite icon, string title, string sub, Color titleColor)
        {
            // The page icon's button is disabled; titles start at 120 and the divider at 120
            // closes the header block.
            var sv = UiKit.Slot(_p, 64f, 62f, 80f, icon, null);
            if (sv.Btn != null)
            {
                sv.Btn.interactable = false;
            }
            UiKit.Header(_p, title, 120f, 20f, 352f, 40f, 28f, titleColor, UiKit.Align.TopLeft, false);
            if (!string.IsNullOrEmpty(sub))
            {
                UiKit.Text(_p, sub, 122f, 62f, 350f, 44f, 16f, UiKit.TextDim, UiKit.Align.TopLeft, false, false);
            }
            UiKit.Divider(_p, 24f, 120f, 448f);
        }

        private void SectionTitle(string text, float y, string right = null)
        {
            UiKit.Text(_p, text, 24f, y, 260f, 28f, 20f, UiKit.Gold, UiKit.Align.TopLeft, true, false);
            if (right != null)
            {
                UiKit.Text(_p, right, 272f, y + 2f, 200f, 26f, 18f, UiKit.TextLight, UiKit.Align.Right, false, false);
            }
        }

        private void RankRow(float y, string name, string hint, int rank, int cost, bool affordable, UnityEngine.Events.UnityAction buy)
        {
            UiKit.Text(_p, name, 24f, y + 2f, 190f, 26f, 18f, UiKit.TextLight, UiKit.Align.TopLeft, false, false);
            if (hint != null)
            {
                UiKit.Text(_p, hint, 24f, y + 26f, 220f, 20f, 14f, UiKit.TextDim, UiKit.Align.TopLeft, false, false);
            }
            float px = 220f;
            // One pip per possible rank, pip i centred at 227.5 + 17·i, lit for i below the
            // current rank.
            for (int i = 0; i < Progression.MaxRank; i++)
            {
                UiKit.Box(_p, px + i * 17f + 7.5f, y + 18f, 15f, 15f,
                    i < rank ? new Color(1f, 0.66f, 0.2f, 1f) : new Color(0.3f, 0.26f, 0.2f, 0.9f), true).sprite = GameArt.Pip();
            }
            float bx = 380f;
            // At max rank a label replaces the buy button; below it the button shows the cost and
            // is disabled and dimmed when knowledge falls short.
            if (rank >= Progression.MaxRank)
            {
                UiKit.Text(_p, Lang.T("treewindow.max"), bx, y + 6f, 92f, 26f, 17f, UiKit.Orange, UiKit.Align.Center, false, false);
                return;
            }
            var btn = UiKit.Button(_p, "  " + cost, bx, y, 92f, 38f, 18f, buy, false);
            btn.interactable = affordable;
            UiKit.Icon(btn.transform, GameArt.Knowledge(), 10f, 8f, 22f, false).color =
                affordable ? Color.white : new Color(1f, 1f, 1f, 0.45f);
        }

        private void BuildOverview(Transform panel)
        {
            _p = panel;
            var native = (Element)D.native;
            int unlockedCount = 0;
            foreach (var s in SpellDefs.All)
            {
                if (Progression.Unlocked(s))
                {
                    unlockedCount++;
                }
            }
            PanelHeader(GameArt.Element(native), SpellDefs.ElementName(native),
                Lang.F("treewindow.unlocked_n", unlockedCount, SpellDefs.All.Count), SpellDefs.UiColor(native));
            SectionTitle(Lang.T("loadout.title"), 140f, Progression.LoadoutUsed() + " / " + Progression.LoadoutSlots);

            // Three preset buttons, 144 pixels wide with 8-pixel gaps. Away from an altar, only
            // the current preset stays enabled.
            float y = 182f;
            float bw = 144f;
            bool near = Progression.NearAltar();
            for (int i = 0; i < 3; i++)
            {
                int idx = i;
                bool current = D.preset == i;
                var btn = UiKit.Button(_p, Lang.F(current ? "loadout.preset_cur" : "loadout.preset_n", i + 1),
                    24f + i * (bw + 8f), y, bw, 36f, 16f, () => Progression.SwitchPreset(idx), false);
                if (!near && !current)
                {
                    btn.interactable = false;
                }
                if (current)
                {
                    UiKit.AddTip(btn.gameObject, Lang.T("loadout.presets"), Lang.T("loadout.preset_tip_cur"));
                }
                else
                {
                    UiKit.AddTip(btn.gameObject, Lang.T("loadout.presets"), Lang.T(near ? "loadout.preset_tip" : "loadout.at_altar"));
                }
            }
            y += 42f;
            UiKit.Text(_p, Lang.T(near ? "loadout.presets_hint_near" : "loadout.presets_hint"), 24f, y, 448f, 58f, 14f, UiKit.TextDim, UiKit.Align.TopLeft, false, false);
            y += 62f;

            int number = 0;
            bool any = false;
            var passive = SpellDefs.Get(D.passive);
            // The worn passive is listed first, but only when the id resolves to an unlocked
            // charm.
            if (passive != null && passive.Tier == 0 && Progression.Unlocked(passive))
            {
                var icon = UiKit.Icon(_p, GameArt.Spell(passive), 24f, y, 34f, false);
                icon.raycastTarget = true;
                UiKit.AddTip(icon.gameObject, passive.Name, passive.Desc);
                UiKit.Text(_p, Lang.F("passive.overview", passive.Name), 70f, y + 6f, 402f, 28f, 17f, UiKit.TextLight, UiKit.Align.TopLeft, false, false);
                y += 44f;
            }

            var list = new List<SpellDef>();
            // Loadout entries come first in loadout order, deduplicated and filtered by InLoadout.
            // inSet marks where they end in the combined list.
            foreach (string id in Progression.Loadout())
            {
                var s = SpellDefs.Get(id);
                if (s != null && Progression.InLoadout(s) && !list.Contains(s))
                {
                    list.Add(s);
                }
            }
            int inSet = list.Count;
            // Every other non-charm spell follows, in Progression's order.
            var rest = new List<SpellDef>();
            foreach (var s in SpellDefs.All)
            {
                if (!list.Contains(s) && s.Tier != 0)
                {
                    rest.Add(s);
                }
            }
            rest.Sort(Progression.Order);
            list.AddRange(rest);

            bool outHeader = false;
            for (int i = 0; i < list.Count; i++)
            {
                var s = list[i];
                var st = Progression.State(s);
                bool inLoadout = i < inSet;
                // Locked spells are skipped, as are out-of-loadout spells with no word; loadout
                // spells are listed even without a word.
                if (st == null || !st.unlocked || (!st.HasWord && !inLoadout))
                {
                    continue;
                }
                // Rows stop once y passes 564 so they do not run into the hint text at 608.
                if (y > 564f)
                {
                    break;
                }
                if (!inLoadout && !outHeader)
                {
                    outHeader = true;
                    UiKit.Text(_p, Lang.T("loadout.not_in_set"), 24f, y + 4f, 448f, 24f, 15f, UiKit.TextDim, UiKit.Align.TopLeft, false, false);
                    y += 30f;
                }
                any = true;
                var icon = UiKit.Icon(_p, GameArt.Spell(s), 24f, y, 34f, false);
                icon.raycastTarget = true;
                if (!inLoadout)
                {
                    icon.color = new Color(1f, 1f, 1f, 0.45f);
                }
                UiKit.AddTip(icon.gameObject, s.Name, Where(s));
                string word = !st.HasWord
                    ? Lang.T("loadout.no_word")
                    : (GaldrConfig.HideWords.Value ? "…" : Lang.Word(st.Word));
                // With quick cast on, loadout rows are numbered in display order, counting only
                // rows actually shown.
                if (inLoadout && GaldrConfig.QuickCast.Value)
                {
                    number++;
                    word = "<color=#8a7a5c>" + number + "</color>  " + word;
                }
                UiKit.Text(_p, word, 70f, y + 4f, 220f, 28f, 19f, inLoadout ? UiKit.TextLight : UiKit.TextDim, UiKit.Align.TopLeft, false, false);
                UiKit.Text(_p, s.Name, 272f, y + 6f, 200f, 26f, 16f, UiKit.TextDim, UiKit.Align.Right, false, false);
                y += 42f;
            }
            if (!any)
            {
                UiKit.Text(_p, "—", 24f, y, 200f, 26f, 18f, UiKit.TextDim, UiKit.Align.TopLeft, false, false);
            }
            UiKit.Text(_p, Lang.T("loadout.hint"), 24f, 608f, 448f, 66f, 15f, UiKit.TextDim, UiKit.Align.TopLeft, false, false);
        }

        private void BuildCore(Transform panel)
        {
            _p = panel;
            var player = Player.m_localPlayer;
            string regen = Conditions.RegenSummary();
            PanelHeader(GameArt.Core(), Lang.T("treewindow.core"),
                Lang.F("treewindow.core_line", "<color=orange>", Mathf.FloorToInt(_mc.MaxMana()), GaldrConfig.Fmt(_mc.ManaRegen(player)))
                + (regen != null ? "\n<color=#" + GameArt.Hex(UiKit.Bad) + ">" + Conditions.RegenSummary() + "</color>" : ""),
                UiKit.Gold);

            string[] hints =
            {
                Lang.F("treewindow.mana_per_rank_n", GaldrConfig.Fmt(GaldrConfig.CoreManaPerRank.Value)),
                Lang.F("treewindow.regen_per_rank_n", GaldrConfig.Fmt(GaldrConfig.CoreRegenPerRank.Value * 100f)),
                Lang.F("treewindow.power_per_rank_n", GaldrConfig.Fmt(GaldrConfig.CoreMightPerRank.Value * 100f))
            };
            // Purchase totals across the three core stats, shown against a cap of 30.
            SectionTitle(Lang.T("treewindow.ranks_2"), 140f, (D.core[0] + D.core[1] + D.core[2]) + " / 30");

            float y = 182f;
            for (int i = 0; i < 3; i++)
            {
                int stat = i;
                // A maxed stat gets cost 0, so the affordability check passes but RankRow shows
                // the max label instead of a button.
                int cost = D.core[i] >= Progression.MaxRank ? 0 : Progression.CoreCost(i);
                RankRow(y, Progression.CoreNames[i], hints[i], D.core[i], cost, D.knowledge >= cost, () =>
                {
                    if (Progression.TryBuyCore(stat))
                    {
                        Sfx.Upgrade();
                    }
                });
                y += 62f;
            }
            UiKit.Divider(_p, 24f, y + 6f, 448f);
            y += 24f;
            SectionTitle(Lang.T("treewindow.reset_ranks"), y, Lang.F("treewindow.knowledge_n", Progression.RefundValue()));
            y += 38f;

            string token = GaldrConfig.RespecItem.Value;
            int need = Mathf.RoundToInt(GaldrConfig.RespecAmount.Value);
            // Without a local player, the item count is 0 and the altar counts as not near.
            int have = player != null ? CountItems(player, token) : 0;
            bool atAltar = player != null && Altar.Near(player.transform.position, Progression.AltarRadius);
            UiKit.Requirement(_p, 24f, y, ItemIconByToken(token), Localize(token), have + "/" + need, have >= need, null);
            UiKit.Requirement(_p, 144f, y, Altar.Icon(), Lang.T("treewindow.rune_altar"), atAltar ? "" : Lang.T("treewindow.too_far"), atAltar, null);
            // Reset is enabled only at an altar, with enough respec items and a non-zero refund.
            UiKit.Button(_p, Lang.T("treewindow.reset"), 322f, 620f, 150f, 50f, 20f, TryRespec, false).interactable =
                atAltar && have >= need && Progression.RefundValue() > 0;
        }

        private void BuildSpell(Transform panel, SpellDef d)
        {
            _p = panel;
            bool unlocked = Progression.Unlocked(d);
            var st = Progression.State(d);
            // The bound word becomes the title unless words are hidden, and the spell name moves
            // into the subtitle.
            bool showWord = st != null && st.HasWord && !GaldrConfig.HideWords.Value;
            string title = showWord ? Lang.Word(st.Word) : d.Name;
            string sub = (showWord ? d.Name + "  ·  " : "") + Where(d);
            PanelHeader(GameArt.Spell(d), title, sub, unlocked ? UiKit.Gold : UiKit.TextLight);
            UiKit.Text(_p, d.Desc, 24f, 134f, 448f, 52f, 17f, UiKit.TextLight, UiKit.Align.TopLeft, false, false);

            string stats = Cap(d.PowerLabel) + ": <color=orange>" + GaldrConfig.Fmt(Progression.PowerOf(d)) + "</color>\n"
                + Lang.F("treewindow.stat_mana", "<color=orange>", GaldrConfig.Fmt(Progression.ManaOf(d))) + "\n"
                + Lang.F("treewindow.stat_cooldown", "<color=orange>", GaldrConfig.Fmt(Progression.CooldownOf(d)));
            // Charms replace the numeric stats with fixed passive text and show no extras.
            if (d.Tier == 0)
            {
                stats = Lang.T("passive.stats");
            }
            string extras = d.Tier == 0 ? null : Extras(d);
            if (extras != null)
            {
                stats = stats + "\n<size=85%><color=#" + GameArt.Hex(UiKit.TextDim) + ">" + extras + "</color></size>";
            }
            UiKit.Text(_p, stats, 24f, 188f, 448f, 90f, 17f, UiKit.TextLight, UiKit.Align.TopLeft, false, false);
            UiKit.Divider(_p, 24f, 280f, 448f);

            // A charm's page ends either with its blocker in red or with the wear controls; rank
            // rows do not appear for charms.
            if (d.Tier == 0)
            {
                if (!unlocked)
                {
                    UiKit.Text(_p, Progression.OpenBlocker(d), 24f, 294f, 448f, 60f, 18f, UiKit.Bad, UiKit.Align.TopLeft, false, false);
                    return;
                }
                BuildPassive(d, 294f);
                return;
            }
            if (!unlocked)
            {
                BuildRequirements(d, 290f);
                return;
            }

            SectionTitle(Lang.T("treewindow.ranks_2"), 290f, Progression.Ranks(d) + " / 30");
            // Three stat rows 48 pixels apart, each buying a rank through Progression.TryBuyRank
            // and playing the upgrade sound on success.
            float y = 330f;
            for (int i = 0; i < 3; i++)
            {
                int stat = i;
                int rank = Progression.Rank(d, i);
                int cost = rank >= Progression.MaxRank ? 0 : Progression.RankCost(d, i);
                RankRow(y, Progression.StatNames[i], null, rank, cost, D.knowledge >= cost, () =>
                {
                    if (Progression.TryBuyRank(d, stat))
                    {
                        Sfx.Upgrade();
                    }
                });
                y += 48f;
            }
            UiKit.Divider(_p, 24f, y + 4f, 448f);
            y += 18f;
            // An active bind session for this spell replaces the word section with the recording
            // section.
            if (_mc.Bind != null && _mc.Bind.Spell == d)
            {
                BuildBind(_mc.Bind, y);
                return;
            }
            BuildWord(d, st, y);
        }

        private void BuildRequirements(SpellDef d, float y)
        {
            SectionTitle(Lang.T("treewindow.requires"), y, null);
            y += 40f;
            float x = 24f;
            int threshold = Progression.Threshold;
            int cost = Progression.OpenCost(d);
            // A knowledge requirement is shown only for a non-zero opening cost; each requirement
            // widget returns its width, which advances x.
            if (cost > 0)
            {
                x += UiKit.Requirement(_p, x, y, GameArt.Knowledge(), Lang.T("treewindow.knowledge"),
                    Mathf.FloorToInt(D.knowledge) + "/" + cost, D.knowledge >= cost, null) + 12f;
            }
            string gate = Progression.GateKey(d);
            if (!string.IsNullOrEmpty(gate))
            {
                x += UiKit.Requirement(_p, x, y, GameArt.Boss(gate), Progression.BossName(gate),
                    Progression.BossDefeated(gate) ? Lang.T("treewindow.defeated") : "—", Progression.BossDefeated(gate), null) + 12f;
            }

            var needs = new List<SpellDef>();
            // Prerequisites: a hybrid touching the native element needs native tier 5 and the
            // other element's tier 2; a foreign hybrid needs tier 4 of both parents. A foreign
            // tier 1 needs native tier 1, and any higher tier needs the previous tier of its own
            // element.
            if (d.IsHybrid)
            {
                var native = (Element)D.native;
                if (native == d.HybA || native == d.HybB)
                {
                    var other = native == d.HybA ? d.HybB : d.HybA;
                    needs.Add(SpellDefs.Get(native, 5));
                    needs.Add(SpellDefs.Get(other, 2));
                }
                else
                {
                    needs.Add(SpellDefs.Get(d.HybA, 4));
                    needs.Add(SpellDefs.Get(d.HybB, 4));
                }
            }
            else if (d.Tier == 1)
            {
                if (!Progression.IsNative(d))
                {
                    needs.Add(SpellDefs.Get((Element)D.native, 1));
                }
            }
            else
            {
                needs.Add(SpellDefs.Get(d.Element, d.Tier - 1));
            }

            foreach (var n in needs)
            {
                if (n == null)
                {
                    continue;
                }
                // Once x passes 386, the next requirement wraps to a new row 96 pixels lower.
                if (x > 386f)
                {
                    x = 24f;
                    y += 96f;
                }
                int ranks = Progression.Ranks(n);
                // A prerequisite counts as met when it is unlocked and has at least Threshold
                // ranks in total.
                x += UiKit.Requirement(_p, x, y, GameArt.Spell(n), n.Name, ranks + "/" + threshold,
                    Progression.Unlocked(n) && ranks >= threshold, null) + 12f;
            }

            string blocker = Progression.OpenBlocker(d);
            if (d.IsHybrid && needs.Count == 0 && blocker != null)
            {
                UiKit.Text(_p, blocker, 24f, y + 4f, 448f, 60f, 17f, UiKit.Bad, UiKit.Align.TopLeft, false, false);
            }
            // Unlock is enabled only when Progression reports no blocker and knowledge covers the
            // cost.
            UiKit.Button(_p, Lang.T("treewindow.unlock_2"), 24f, 614f, 448f, 56f, 24f, () => Progression.TryOpen(d), false).interactable =
                blocker == null && D.knowledge >= cost;
        }

        private void BuildPassive(SpellDef d, float y)
        {
            bool worn = Progression.IsWorn(d);
            SectionTitle(Lang.T("passive.title"), y, worn ? Lang.T("passive.worn") : null);
            UiKit.Text(_p, Lang.T(worn ? "passive.worn_note" : "passive.one_note"), 24f, y + 40f, 448f, 90f, 17f, UiKit.TextDim, UiKit.Align.TopLeft, false, false);
            // The button toggles the worn state: SetPassive(null) takes the charm off,
            // SetPassive(d) puts it on.
            UiKit.Button(_p, Lang.T(worn ? "passive.take_off" : "passive.put_on"), 24f, 614f, 448f, 56f, 22f,
                () => Progression.SetPassive(worn ? null : d), false);
        }

        private void BuildWord(SpellDef d, SpellState st, float y)
        {
            bool hasWord = st != null && st.HasWord;
            bool inSet = Progression.InLoadout(d);
            bool unlocked = st != null && st.unlocked;
            SectionTitle(Lang.T("treewindow.word"), y,
                unlocked ? Lang.F(inSet ? "loadout.in_set" : "loadout.out_of_set", Progression.LoadoutUsed(), Progression.LoadoutSlots) : null);
            if (hasWord)
            {
                UiKit.Header(_p, GaldrConfig.HideWords.Value ? "…" : Lang.Word(st.Word), 24f, y + 36f, 448f, 40f, 28f, UiKit.TextLight, UiKit.Align.TopLeft, false);
            }
            bool boundElsewhere = !hasWord && st != null && st.HasOtherWord;
            if (boundElsewhere)
            {
                UiKit.Text(_p, Lang.T("treewindow.the_word_is_bound_for"), 24f, y + 36f, 448f, 44f, 15f, UiKit.TextDim, UiKit.Align.TopLeft, false, false);
            }
            // The bottom row is shared: the cast button takes the rightmost 148 pixels when test
            // casting is on, and the rest is split between the word and loadout buttons.
            float width = 448f;
            if (GaldrConfig.TestCast.Value)
            {
                width -= 148f;
                UiKit.Button(_p, Lang.T("treewindow.cast"), 332f, 614f, 140f, 56f, 22f, () => _mc.QueueTestCast(d), false);
            }
            if (!hasWord && !boundElsewhere && unlocked)
            {
                UiKit.Text(_p, Lang.T("loadout.no_mic_note"), 24f, y + 36f, 448f, Mathf.Min(66f, 606f - (y + 36f)), 14f, UiKit.TextDim, UiKit.Align.TopLeft, false, false);
            }
            if (unlocked)
            {
                // Split of the remaining width: 448 gives half 220 and a toggle at 252, 220 wide;
                // with test casting, 300 gives 146 and a toggle at 178, leaving an 8-pixel gap
                // before the cast button at 332.
                float half = Mathf.Floor((width - 8f) / 2f);
                var toggle = UiKit.Button(_p, Lang.T(inSet ? "loadout.remove" : "loadout.add"), 24f + half + 8f, 614f, width - half - 8f, 56f, 20f,
                    () => Progression.ToggleLoadout(d), false);
                // When toggling is not allowed here, the button stays enabled but gets a tip that
                // points to the altar.
                if (!Progression.CanToggleHere(d))
                {
                    UiKit.AddTip(toggle.gameObject, Lang.T("loadout.title"), Lang.T("loadout.at_altar"));
                }
                width = half;
            }
            UiKit.Button(_p, hasWord ? Lang.T("treewindow.change_word") : Lang.T("treewindow.bind_word"), 24f, 614f, width, 56f, hasWord ? 20f : 22f,
                () => _mc.Bind = new BindSession(d), false);
        }

        private void BuildBind(BindSession b, float y)
        {
            // Shows the sample being recorded next, capped at Needed: with no samples it reads 1
            // of Needed.
            SectionTitle(Lang.T("treewindow.new_word"), y, Mathf.Min(b.Samples.Count + 1, BindSession.Needed) + " / " + BindSession.Needed);
            y += 38f;
            float cw = 144f;
            for (int i = 0; i < BindSession.Needed; i++)
            {
                float x = 24f + i * (cw + 8f);
                UiKit.Frame(_p, x, y, cw, 46f, 1f);
                // Recorded samples show in light text; the next empty box shows the live partial
                // transcript, or an ellipsis while listening with nothing heard yet.
                string text = i < b.Samples.Count
                    ? b.Samples[i]
                    : (i == b.Samples.Count && _mc.IsListening
                        ? (string.IsNullOrEmpty(_mc.LastPartial) ? "…" : _mc.LastPartial)
                        : "");
                var color = i < b.Samples.Count ? UiKit.TextLight : UiKit.TextDim;
                UiKit.Text(_p, text, x + 6f, y + 10f, cw - 12f, 28f, 18f, color, UiKit.Align.Center, false, false);
            }
            y += 56f;
            // An error replaces the speaking hint. The hint names the pad button or the keyboard
            // cast key by current input mode.
            if (b.Error != null)
            {
                UiKit.Text(_p, b.Error, 24f, y, 448f, 26f, 17f, UiKit.Bad, UiKit.Align.TopLeft, false, false);
            }
            else if (b.Samples.Count < BindSession.Needed)
            {
                UiKit.Text(_p, Lang.F("treewindow.hold_say", PadCursor.Visible ? Galdr.Pad.Name("JoyButtonY") : KeyName(GaldrConfig.CastKey.Value)),
                    24f, y, 448f, 26f, 16f, UiKit.TextDim, UiKit.Align.TopLeft, false, false);
            }
            float bw = 144f;
            UiKit.Button(_p, Lang.T("treewindow.save"), 24f, 614f, bw, 56f, 20f, () =>
            {
                // Save is enabled only for a valid session, and the session is closed only when
                // Save succeeds; retry keeps the session and resets it.
                if (b.Save())
                {
                    _mc.Bind = null;
                }
            }, false).interactable = b.Valid;
            UiKit.Button(_p, Lang.T("treewindow.retry"), 24f + bw + 8f, 614f, bw, 56f, 20f, () => b.Reset(), false);
            UiKit.Button(_p, Lang.T("treewindow.cancel"), 24f + (bw + 8f) * 2f, 614f, bw, 56f, 20f, () => _mc.Bind = null, false);
        }

        // ------------------------------------------------------------------
        // Items and respec
        // ------------------------------------------------------------------

        private static string KeyName(KeyCode k)
        {
            return BookText.Key(k);
        }

        private static string Localize(string token)
        {
            // Without a localisation instance, the raw token is shown as is.
            if (Localization.instance == null)
            {
                return token;
            }
            return Localization.instance.Localize(token);
        }

        private static Sprite ItemIconByToken(string token)
        {
            var db = ObjectDB.instance;
            if (db == null)
            {
                return null;
            }
            // Linear scan of the item database for a prefab whose shared name equals the token;
            // null when none matches or no database exists.
            foreach (var go in db.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData.m_shared.m_name == token)
                {
                    return drop.m_itemData.GetIcon();
                }
            }
            return null;
        }

        private static int CountItems(Player p, string token)
        {
            int count = 0;
            var inv = p.GetInventory();
            if (inv == null)
            {
                return 0;
            }
            foreach (var item in inv.GetAllItems())
            {
                // Sums stack sizes across every matching inventory entry; a missing inventory
                // counts as zero.
                if (item.m_shared != null && item.m_shared.m_name == token)
                {
                    count += item.m_stack;
                }
            }
            return count;
        }

        private void TryRespec()
        {
            var p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            // The altar and item checks are repeated here, so a click works from the current
            // state, not the state when the button was drawn.
            if (!Altar.Near(p.transform.position, Progression.AltarRadius))
            {
                MagicController.Msg(Lang.T("treewindow.you_need_a_rune_altar"));
                return;
            }
            string token = GaldrConfig.RespecItem.Value;
            int need = Mathf.RoundToInt(GaldrConfig.RespecAmount.Value);
            var inv = p.GetInventory();
            if (CountItems(p, token) < need)
            {
                MagicController.Msg(Lang.F("treewindow.needed_n", need, Localize(token)));
                return;
            }
            int left = need;
            // Removes items from a copy of the item list, so removals do not change the list being
            // enumerated; it stops once the needed amount is taken.
            foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (left <= 0)
                {
                    break;
                }
                if (item.m_shared != null && item.m_shared.m_name == token)
                {
                    int take = Mathf.Min(left, item.m_stack);
                    inv.RemoveItem(item, take);
                    left -= take;
                }
            }
            // The refund is read before Respec runs, and that value is what the message reports.
            int refund = Progression.RefundValue();
            Progression.Respec();
            MagicController.Msg(Lang.F("treewindow.knowledge_n", refund));
        }

        /// <summary>
        /// Label side per branch: R right, L left, D below. Branches 1 and 4 shift their below-node
        /// labels 20 units sideways in opposite directions. Hybrid labels use U for above.
        /// </summary>
        private static readonly char[] BranchLabel = { 'R', 'D', 'R', 'L', 'D' };
        private static readonly float[] BranchShift = { 0f, 20f, 0f, 0f, -20f };
        private static readonly char[] HybridLabel = { 'U', 'R', 'D', 'L', 'U' };
    }
}
