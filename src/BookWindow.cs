using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx;

namespace Galdr
{
    // ── Galdra-bókin ────────────────────────────────────────────────────────
    public static class BookWindow
    {
        private static GameObject _canvas;
        private static GameObject _hint;
        private static RectTransform _book, _left, _right, _flip, _flipContent;
        private static CanvasGroup _bookGroup;
        private static Image _flipShade, _castShadow;
        private static List<BookText.Page> _pages;
        private static int _spread, _target = -1;
        private static bool _forward, _midDone, _art;
        private static float _anim = -1f, _openAnim = -1f;
        private const float FlipTime = 0.46f, OpenTime = 0.18f;

        /// <summary>Handskriftsfonten är laddad.</summary>
        private static bool Hand => BookFont.Ready;

        private static float BW = 1500, BH = 920, M = 66;     // foliobok + marginal
        private static float PageW = 700, PageH = 840;
        private static float LX = 44, RX = 756, PY = 40;      // sidornas vänsterkant + topp
        private static readonly Color Ink = new Color(0.20f, 0.13f, 0.07f);
        private static readonly Color InkRed = new Color(0.42f, 0.12f, 0.05f);
        private static readonly Color InkFaint = new Color(0.45f, 0.36f, 0.24f);
        private static readonly Color InkSoft = new Color(0.32f, 0.24f, 0.15f);

        // ── Öppnad / stängd ──
        public static bool IsOpen => _canvas != null && _canvas.activeSelf;

        public static void Open()
        {
            if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            _pages = BookText.Pages(); // språket kan ha bytts sedan sist

            // Bygget bakar in valt språk. Har språket bytts sedan boken byggdes
            // förstörs den och byggs om.
            if (_canvas != null && _builtLang != Lang.Version)
            {
                // The canvas's parent is destroyed with it when there is one, so nothing built
                // above the canvas outlives the rebuild.
                UnityEngine.Object.Destroy(_canvas.transform.parent != null ? _canvas.transform.parent.gameObject : _canvas);
                _canvas = null;
            }
            if (_canvas == null) { Create(); _builtLang = Lang.Version; }
            else if (_hint != null) UiKit.SetText(_hint, HintText());

            _canvas.SetActive(true);
            // The page count can change with the language, so the remembered spread is pulled back
            // into range. With no pages it becomes 0.
            _spread = Mathf.Clamp(_spread, 0, MaxSpread());
            // A flip cut short by Close is dropped, not resumed. The leaf and its shadow are
            // hidden and the spread is drawn fresh.
            _anim = -1f;
            if (_flip != null) _flip.gameObject.SetActive(false);
            if (_castShadow != null) _castShadow.gameObject.SetActive(false);
            ShowSpread(_spread);

            // Boken tonas och skalas in i stället för att poppa in.
            _openAnim = 0f;
            // Applied at once so the first visible frame is already transparent and scaled down,
            // before Tick advances it.
            ApplyOpen(0f);
            PaperSound.Play(0.30f);
        }

        public static void Close()
        {
            if (_canvas == null || !_canvas.activeSelf) return;
            _canvas.SetActive(false);
            // Blockera inmatning ett par bildrutor efter stängningen.
            if (MagicController.Instance != null)
                MagicController.Instance.BlockInputUntilFrame = UnityEngine.Time.frameCount + 2;
        }

        /// <summary>
        /// Last spread index. Five pages give (5 + 1) / 2 - 1 = 2, so spread 2 shows page 4 and an
        /// empty back page. Zero pages give -1, which is held at 0.
        /// </summary>
        private static int MaxSpread()
        {
            if (_pages == null) return 0;
            // Två sidor per uppslag.
            return Mathf.Max(0, (_pages.Count + 1) / 2 - 1);
        }

        // ── Per-frame ──
        public static void Tick()
        {
            if (!IsOpen) return;
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) { Close(); return; }

            // The book fades and scales in after opening.
            if (_openAnim >= 0f)
            {
                // Unscaled time keeps the open and flip animations running when the game's time
                // scale is zero.
                _openAnim += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(_openAnim / OpenTime);
                ApplyOpen(Smooth(t));
                if (t >= 1f) _openAnim = -1f;
            }

            // While a leaf is turning, the close keys and further turns are not read at all.
            if (_anim >= 0f) { Animate(); return; } // bläddring pågår

            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab) || Pad.AnyPressed("JoyButtonB"))
            { Close(); return; }

            // Pilar, A/D, scrollhjul samt handkontrollens bumpers och styrkors.
            float scroll = Input.mouseScrollDelta.y;
            bool nextPad = Pad.AnyPressed("JoyRBumper") || Pad.AnyPressed("JoyDPadRight");
            bool prevPad = Pad.AnyPressed("JoyLBumper") || Pad.AnyPressed("JoyDPadLeft");
            // Scrolling down (a negative delta) turns forward, and the 0.01 threshold ignores tiny
            // wheel deltas. Forward wins when both directions come in one frame.
            if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.D) || scroll < -0.01f || nextPad) Turn(true);
            else if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.A) || scroll > 0.01f || prevPad) Turn(false);
        }

        private static void ApplyOpen(float k)
        {
            if (_bookGroup != null) _bookGroup.alpha = k;
            if (_book != null) _book.localScale = Vector3.one * Mathf.Lerp(0.955f, 1f, k);
        }

        private static void Turn(bool forward)
        {
            int n = _spread + (forward ? 1 : -1);
            // Turns past either end, or during a running flip, are ignored, so a corner click in
            // mid-flip does nothing.
            if (n < 0 || n > MaxSpread() || _anim >= 0f) return;
            _target = n; _forward = forward; _anim = 0f; _midDone = false;

            if (forward)
            {
                // Nästa uppslag redan under: högersidan bär ett nytt blad,
                // medan det gamla viker sig över. Vänstersidan vänder inte blad.
                Fill(_right, n * 2 + 1, false);
                // The leaf starts as a copy of the current right page and covers the new right
                // page filled just above.
                SetFlip(true, _spread * 2 + 1);
            }
            else
            {
                // Föregående uppslag redan under: vänstersidans blad vänds och bär
                // de gamla sidorna, medan högersidan reser sig från det gamla.
                Fill(_left, n * 2, true);
                // This mirrors the forward case: the leaf carries the current left page over the
                // new left page.
                SetFlip(false, _spread * 2);
            }
            _flip.gameObject.SetActive(true);
            _castShadow.gameObject.SetActive(true);
            PaperSound.Play(0.45f);
        }

        private static void SetFlip(bool rightSide, int index)
        {
            // The pivot sits on the leaf's spine edge, so scaling x folds the leaf toward the
            // spine. The y position is negated because positions count down from the top.
            _flip.pivot = rightSide ? new Vector2(0f, 1f) : new Vector2(1f, 1f);
            _flip.anchoredPosition = new Vector2(rightSide ? RX : LX + PageW, -PY);
            _flip.localScale = Vector3.one;
            var img = _flip.GetComponent<Image>();
            // With the art pack the leaf takes the page sprite of the side it shows.
            if (_art) img.sprite = ArtPack.Page(!rightSide);
            Fill(_flipContent, index, !rightSide);
        }

        private static void Animate()
        {
            _anim += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(_anim / FlipTime);

            // Halfway through, the leaf is edge-on, so the spread and the leaf's side and page can
            // switch without a visible jump. Going forward, the leaf moves left and shows the new
            // left page; going back, it moves right and shows the new right page.
            if (t >= 0.5f && !_midDone)
            {
                _midDone = true;
                _spread = _target;
                // Bytet synligt: det nya uppslaget under, bladet viker mot motsatt sida.
                SetFlip(!_forward, _forward ? _spread * 2 : _spread * 2 + 1);
            }

            bool firstHalf = t < 0.5f;
            // s is the leaf's x scale. It runs from 1 down to 0 over the first half and from 0
            // back up to 1 over the second.
            float s = firstHalf ? 1f - Smooth(t * 2f) : Smooth((t - 0.5f) * 2f);
            // This keeps the scale from reaching exactly zero.
            s = Mathf.Max(0.001f, s);

            // A slight vertical swell that peaks at 1.03 halfway through.
            float lift = 1f + 0.03f * Mathf.Sin(t * Mathf.PI);
            _flip.localScale = new Vector3(s, lift, 1f);

            // The leaf darkens as it narrows, up to 0.85 alpha when it is edge-on.
            _flipShade.color = new Color(1, 1, 1, (1f - s) * 0.85f);

            // Skuggan följer bladets kant: smal i början och slutet,
            // bred mitt i slaget.
            bool rightSide = _forward == firstHalf;
            // rightSide is true for the first half going forward and the second half going back.
            // The edge is the leaf's free edge: with RX 756, PageW 700 and s 0.5 it sits at 1106.
            float edgeX = rightSide ? RX + PageW * s : LX + PageW - PageW * s;
            // The shadow is 70 wide when the leaf lies flat and 160 when it is edge-on.
            float castW = 70f + 90f * (1f - s);
            var rt = _castShadow.rectTransform;
            // The shadow is mirrored on the left, so it always falls outward from the free edge
            // onto the part of the page the leaf has uncovered.
            rt.localScale = new Vector3(rightSide ? 1f : -1f, 1f, 1f);
            rt.anchoredPosition = new Vector2(edgeX, -PY);
            rt.sizeDelta = new Vector2(castW, PageH);
            // The shadow's alpha is 0 at the start and end and peaks at 0.55 halfway.
            _castShadow.color = new Color(1, 1, 1, 0.55f * Mathf.Sin(t * Mathf.PI));

            if (t >= 1f)
            {
                // The page under the leaf still held the old content until now.
                _anim = -1f;
                // Landa bladet exakt som innehållet som nu syns under.
                if (_forward) Fill(_left, _spread * 2, true);
                else Fill(_right, _spread * 2 + 1, false);
                if (_pages != null)
                    for (int i = _spread * 2; i <= _spread * 2 + 1 && i < _pages.Count; i++)
                        if (_pages[i].Key != null) Stats.OnSeen("b", _pages[i].Key);
                _flip.gameObject.SetActive(false);
                _castShadow.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Smoothstep: 0, 0.5 and 1 map to themselves, with zero slope at both ends.
        /// </summary>
        private static float Smooth(float x) => x * x * (3f - 2f * x);

        // ── Uppbyggnad ──
        private static Image Img(Transform parent, Sprite s, float x, float y, float w, float h, Color c, bool sliced = false)
        {
            var i = UiKit.Box(parent, x, y, w, h, c);
            i.sprite = s;
            if (sliced) i.type = Image.Type.Sliced;
            return i;
        }

        /// <summary>With the art pack the book is a 1500x1000 board and the page
        /// rectangles are taken from the pack, scaled by 1500/1536; without it the
        /// book uses fixed sizes.</summary>
        private static void Layout()
        {
            _art = ArtPack.Spread() != null;
            if (_art)
            {
                // Pack coordinates are scaled from 1536 to 1500 wide, so an x of 768 becomes 750.
                const float k = 1500f / 1536f;
                BW = 1500f;
                BH = 1000f;
                LX = ArtPack.LeftPage.x * k;
                RX = ArtPack.RightPage.x * k;
                PY = ArtPack.LeftPage.y * k;
                PageW = ArtPack.LeftPage.width * k;
                PageH = ArtPack.LeftPage.height * k;
            }
            else
            {
                // The sizes are reset here because an earlier build may have left the pack's sizes
                // in these statics.
                BW = 1500; BH = 920; PageW = 700; PageH = 840; LX = 44; RX = 756; PY = 40;
            }
        }

        private static void Create()
        {
            Layout();

            _canvas = UiKit.Canvas("GaldrBookCanvas", 32000, BW + 40, BH + 80);

            // Helskärmsdimma som tar klick — klick utanför stänger boken.
            var dim = UiKit.Box(_canvas.transform, -2000, -1500, 5920, 4080, new Color(0, 0, 0, 0.62f));
            // The dim spans -2000..3920 by -1500..2580, well past the 1920x1080 layout, so any
            // click outside the book reaches it.
            dim.raycastTarget = true;
            var dimBtn = dim.gameObject.AddComponent<Button>();
            dimBtn.transition = Selectable.Transition.None;
            dimBtn.onClick.AddListener(Close);

            // Bokgruppen centreras med pivot i mitten, så att öppningsskalan utgår från mitten.
            var bookGo = new GameObject("GaldrBook");
            var book = UiKit.Place(bookGo, _canvas.transform,
                (1920f - BW) / 2f, (1080f - BH) / 2f - 14f, BW, BH);
            // Moving the pivot to the centre means the position shifts by half the size. With BW
            // 1500 and BH 920 the centre lands at (960, -526), which is 14 above the middle of
            // 1080.
            book.pivot = new Vector2(0.5f, 0.5f);
            book.anchoredPosition = new Vector2((1920f - BW) / 2f + BW / 2f, -((1080f - BH) / 2f - 14f) - BH / 2f);
            _book = book;
            _bookGroup = bookGo.AddComponent<CanvasGroup>();

            var inner = UiKit.Place(new GameObject("GaldrBookInner"), book, 0, 0, BW, BH);

            // Children draw in creation order, so the glow goes first and sits behind everything.
            Img(inner, GameArt.Glow(), -70, -50, BW + 140, BH + 120, new Color(0, 0, 0, 0.75f));

            if (_art)
            {
                // The illustrated spread is one sheet; nothing is redrawn over it.
                var board = Img(inner, ArtPack.Spread(), 0, 0, BW, BH, Color.white);
                // The board takes raycasts, so clicks on the book stop there and never reach the
                // closing dim.
                board.raycastTarget = true;

                _left = UiKit.Place(new GameObject("LeftPage"), inner, LX, PY, PageW, PageH);
                _right = UiKit.Place(new GameObject("RightPage"), inner, RX, PY, PageW, PageH);
            }
            else
            {
                var board = Img(inner, BookArt.Leather(), 0, 0, BW, BH, Color.white, true);
                // As with the pack's board, this stops clicks from reaching the dim.
                board.raycastTarget = true;

                // Bladen bakom den översta sidan — bokens tjocklek.
                for (int k = 3; k >= 1; k--)
                {
                    // k counts down so the farthest, darkest sheet is drawn first. k = 3 gives
                    // (0.63, 0.55, 0.40), offset 9 outward and 7.5 down.
                    var c = new Color(0.78f - k * 0.05f, 0.70f - k * 0.05f, 0.55f - k * 0.05f, 1f);
                    Img(inner, BookArt.Parchment(), LX - k * 3f, PY + k * 2.5f, PageW, PageH, c);
                    Img(inner, BookArt.Parchment(), RX + k * 3f, PY + k * 2.5f, PageW, PageH, c);
                }

                _left = Page(inner, LX, true);
                _right = Page(inner, RX, false);
                Img(inner, BookArt.Ribbon(), RX + 30, PY - 18, 22, PageH + 60, Color.white);
            }

            // Skuggan under det vikande bladet och själva bladet.
            _castShadow = Img(inner, BookArt.GutterShade(), RX, PY, 80, PageH, Color.white);
            // With a left-edge pivot, the x position is the leaf edge, and Animate's mirroring
            // flips the shadow around that edge.
            _castShadow.rectTransform.pivot = new Vector2(0f, 1f);
            _castShadow.gameObject.SetActive(false);

            // The leaf is created after the shadow so it draws over it. With the art pack, it
            // starts on the right page's sprite.
            _flip = Img(inner, _art ? ArtPack.Page(false) : BookArt.Parchment(), RX, PY, PageW, PageH, Color.white).rectTransform;
            _flipContent = UiKit.Place(new GameObject("FlipPage"), _flip, 0, 0, PageW, PageH);
            // Skuggan på bladet börjar osynlig.
            _flipShade = Img(_flip, BookArt.GutterShade(), 0, 0, PageW, PageH, new Color(1, 1, 1, 0f));
            _flip.gameObject.SetActive(false);

            // Nedre hörn: vänster = föregående, höger = nästa.
            Corner(inner, LX, next: false);
            // The corners are built after the leaf and draw above it. At 150 wide, the next-page
            // corner ends flush with the right page's outer edge.
            Corner(inner, RX + PageW - 150, next: true);

            _hint = UiKit.Text(_canvas.transform, HintText(), 0, 1040, 1920, 28, 17, new Color(0.90f, 0.85f, 0.75f, 0.8f), UiKit.Align.Center);
            UiKit.Plain(_hint);
        }

        private static string HintText()
            => Pad.Active
                ? Lang.F("bookwindow.pad_hint", Pad.Name("JoyLBumper"), Pad.Name("JoyRBumper"), Pad.Name("JoyButtonB"))
                : Lang.T("bookwindow.turn_pages_esc_close");

        /// <summary>En tom sida: pergament och vikskugga vid ryggen; returnerar sidans container.</summary>
        private static RectTransform Page(RectTransform book, float x, bool left)
        {
            Img(book, BookArt.Parchment(), x, PY, PageW, PageH, Color.white);
            // The left shade is mirrored about its right edge so its gradient faces the spine. Its
            // position is set again after the pivot change.
            var shade = Img(book, BookArt.GutterShade(), left ? x + PageW - 90f : x, PY, 90f, PageH, Color.white);
            if (left) shade.rectTransform.localScale = new Vector3(-1f, 1f, 1f);
            if (left) shade.rectTransform.pivot = new Vector2(1f, 1f);
            if (left) shade.rectTransform.anchoredPosition = new Vector2(x + PageW - 90f, -PY);
            return UiKit.Place(new GameObject(left ? "LeftPage" : "RightPage"), book, x, PY, PageW, PageH);
        }

        private static void Corner(RectTransform book, float x, bool next)
        {
            // Nedre yttre hörn, generöst träffbart.
            var btn = UiKit.Box(book, x, PY + PageH - 110f, 150f, 110f, new Color(0, 0, 0, 0));
            btn.raycastTarget = true;
            var b = btn.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(() => Turn(next));
            UiKit.Text(btn.transform, next ? "›" : "‹", next ? 70f : 30f, 40f, 50f, 60f, 44f, InkFaint, UiKit.Align.Center);
        }

        // ── Innehåll ──
        private static void ShowSpread(int spread)
        {
            Fill(_left, spread * 2, true);
            Fill(_right, spread * 2 + 1, false);

            if (_pages != null)
                for (int i = spread * 2; i <= spread * 2 + 1 && i < _pages.Count; i++)
                    if (_pages[i].Key != null) Stats.OnSeen("b", _pages[i].Key);
        }

        /// <summary>Sidor renderas helt färska varje gång: innehåll och marker.
        /// En bläddring startar därför alltid från den givna grunden — sidan som syns nu.</summary>
        private static void Fill(RectTransform root, int index, bool left)
        {
            // The old children are removed first, so a redraw never stacks on the previous one.
            UiKit.ClearChildren(root);
            FillPage(root, index, left);
            UiKit.Plain(root.gameObject);
        }

        private static void FillPage(RectTransform root, int index, bool left)
        {
            if (_pages == null) return;
            // Past the last page, index 0 stays blank and later indices get only wear and marks.
            if (index >= _pages.Count) // tom baksida
            {
                if (index > 0) { Marks.DrawWear(root, index, PageW, PageH); Marks.Draw(root, null, left, index, PageW, PageH, 0, false); }
                return;
            }
            var p = _pages[index];

            Marks.DrawWear(root, index, PageW, PageH);

            if (p.Frontispiece)
            {
                UiKit.Icon(root, GameArt.Rune(3), PageW / 2f, PageH * 0.3f, 230f, true).color = new Color(0.42f, 0.14f, 0.06f, 0.92f);
                float top = PageH * 0.3f + 150f;
                UiKit.RunicHeader(root, Lang.T("treewindow.galdrab_k"), 0, top, PageW, 70, 58, InkRed, UiKit.Align.Center);
                BookFont.Apply(UiKit.Text(root, Lang.T("bookwindow.notes_of_a_rune_singer"), 0, top + 72, PageW, 40,
                    Hand ? 30f : 22f, Ink, UiKit.Align.Center));
                UiKit.Divider(root, PageW / 2f - 150f, top + 128f, 300f).color = new Color(Ink.r, Ink.g, Ink.b, 0.5f);
                BookFont.Apply(UiKit.Text(root, Lang.T("bookwindow.whoever_finds_it_shall_read"), 0, PageH * 0.82f, PageW, 36,
                    Hand ? 24f : 17f, InkSoft, UiKit.Align.Center));
                // The frontispiece returns before the page number, so it carries none.
                return;
            }

            // Title and body must not overlap: the body starts below the divider,
            // whatever the size of the title.
            float y = 58;
            if (!string.IsNullOrEmpty(p.Title))
            {
                UiKit.RunicHeader(root, p.Title, M, y, PageW - M * 2f, 50, 36, InkRed, UiKit.Align.TopLeft);
                // With a title, the body starts at 132: 58, plus 54 for the header, plus 20 past
                // the divider.
                y += 54;
                UiKit.Divider(root, M, y, PageW - M * 2f).color = new Color(Ink.r, Ink.g, Ink.b, 0.45f);
                y += 20;
            }

            float marksAt = y;   // Where the marks may begin — measured from the text actually shown.
            bool wrapped = false;   // Whether the text was wrapped again around the wider obstacles.
            if (!string.IsNullOrEmpty(p.Body))
            {
                // 80 is kept clear at the bottom for the page number at PageH - 62. With PageH 840
                // and a title, bodyH is 628.
                float bodyH = PageH - y - 80;
                // Every body carries the same size; the small pages only dial it down a step.
                float fitSize = Hand ? (p.Small ? 23f : 26f) : (p.Small ? 18.5f : 21f);
                float minSize = Hand ? 18f : 14f;
                float textW = PageW - M * 2f;   // The whole width, ragged right.

                var body = UiKit.Text(root, p.Body, M, y, textW, bodyH, fitSize, Ink);
                BookFont.Apply(body);

                // The text flows around the obstacles of the page's marks.
                var obstacles = Marks.Obstacles(p.Key, left, index, PageW, PageH, false);
                bool fits = false;
                // Wrapping is tried only when there are obstacles. If it throws, the body is reset
                // to the plain text so no margin tags from a half-done pass remain.
                if (obstacles.Count > 0)
                    try { fits = BookWrap.Fit(body, p.Body, obstacles, M, y, textW, bodyH, fitSize, minSize); }
                    catch (Exception e) { Plugin.Log.LogWarning("Galdrabok wrap: " + e.Message); UiKit.SetText(body, p.Body); }
                if (!fits) UiKit.Shrink(body, minSize);

                float prefH = UiKit.PreferredHeight(body);
                // A preferred height of zero or less counts as the whole body area, and the text
                // is never taken as taller than bodyH.
                float used = prefH > 0f ? Mathf.Min(bodyH, prefH) : bodyH;

                marksAt = y + used;
                if (Marks.Misses(p.Key, index, PageH, marksAt))
                {
                    // The text reaches into the marks' space: wrap again around
                    // the wider obstacles with the same sizes.
                    wrapped = true;
                    obstacles = Marks.Obstacles(p.Key, left, index, PageW, PageH, true);
                    fits = false;
                    try { fits = BookWrap.Fit(body, p.Body, obstacles, M, y, textW, bodyH, fitSize, minSize); }
                    catch (Exception e) { Plugin.Log.LogWarning("Galdrabok wrap: " + e.Message); UiKit.SetText(body, p.Body); }
                    if (!fits) UiKit.Shrink(body, minSize);

                    prefH = UiKit.PreferredHeight(body);
                    used = prefH > 0f ? Mathf.Min(bodyH, prefH) : bodyH;
                    marksAt = y + used;
                }
            }

            Marks.Draw(root, p.Key, left, index, PageW, PageH, marksAt, wrapped);

            // The number shown is the page's index, counting from 0.
            BookFont.Apply(UiKit.Text(root, "— " + index + " —", 0, PageH - 62, PageW, 30, Hand ? 21f : 16f, InkSoft, UiKit.Align.Center));
        }

        // Språkversionen som boken byggdes med; Open bygger om boken när den ändrats.
        private static int _builtLang = -1;
    }
}
