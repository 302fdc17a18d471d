/*
 * Shows a full-screen book UI. It is built once on the first Open, then only toggled on and off.
 * Pages are re-read from BookText.Pages on every Open. Spread n shows page 2n on the left and page
 * 2n+1 on the right. Tick must be called every frame: it closes the book, reads page-turn input,
 * or advances a running flip. Turn starts the flip, and Animate swaps the spread content at the
 * midpoint of the flip.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Galdr
{
    /// <summary>
    /// Гальдрабок — не окно, а книга на весь экран: кожаные доски, пергамент, два разворота.
    /// Листается по двум краям, перелистывание проигрывается зеркальным «сгибом» страницы.
    /// </summary>
    public static class BookWindow
    {
        private static GameObject _canvas;
        /// <summary>
        /// _left and _right are empty containers that ShowSpread refills. _flip is the single sheet
        /// that gets scaled during a page turn.
        /// </summary>
        private static RectTransform _left, _right, _flip;
        private static List<BookText.Page> _pages;
        private static int _spread;      // пара страниц: 0 → (стр. 0,1), 1 → (стр. 2,3), …
        /// <summary>
        /// The spread that the running flip will switch to at its midpoint.
        /// </summary>
        private static int _target = -1;
        private static float _anim = -1f; // прогресс перелистывания 0..1, -1 = без анимации
        /// <summary>
        /// Direction of the running flip. It decides which side the sheet is moved to at half-time.
        /// </summary>
        private static bool _forward;

        public static bool IsOpen => _canvas != null && _canvas.activeSelf;

        // Размер книги вместе с досками.
        private const float BW = 1500f, BH = 920f;
        private const float PageW = 700f, PageH = 840f;
        /// <summary>
        /// Book-space offsets. The left page spans x 44–744, the right page spans 756–1456, and
        /// both start 40 below the top edge.
        /// </summary>
        private const float LX = 44f, RX = 756f, PY = 40f;

        /// <summary>
        /// Flip length in seconds. Animate advances it with unscaled time.
        /// </summary>
        private const float FlipTime = 0.32f;

        // ---- показ ---------------------------------------------------------

        public static void Open()
        {
            if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            _pages = BookText.Pages();
            if (_canvas == null) Create();
            _canvas.SetActive(true);
            // The last-viewed spread is kept between openings. The clamp keeps it valid if the
            // page count has shrunk.
            _spread = Mathf.Clamp(_spread, 0, MaxSpread());
            // Drops any flip state left from a close in the middle of a turn.
            _anim = -1f;
            ShowSpread(_spread);
        }

        public static void Close()
        {
            if (_canvas == null || !_canvas.activeSelf) return;
            _canvas.SetActive(false);
            // Makes MagicController ignore input until two frames from now.
            if (MagicController.Instance != null) MagicController.Instance.BlockInputUntilFrame = Time.frameCount + 2;
        }

        private static int MaxSpread()
        {
            if (_pages == null) return 0;
            // With 5 pages: (5+1)/2−1 = 2, so spreads 0–2 exist and the last one has an empty
            // right page. With 0 pages the result is 0.
            return Mathf.Max(0, (_pages.Count + 1) / 2 - 1);
        }

        public static void Tick()
        {
            if (!IsOpen) return;
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) { Close(); return; }
            // While a flip runs, all input is ignored, Escape included.
            if (_anim >= 0f) { Animate(); return; }
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab)) { Close(); return; }
            float scroll = Input.mouseScrollDelta.y;
            // Scrolling down (a negative delta) turns forward, and scrolling up turns back.
            if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.D) || scroll < -0.01f) Turn(true);
            else if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.A) || scroll > 0.01f) Turn(false);
        }

        private static void Turn(bool forward)
        {
            int to = _spread + (forward ? 1 : -1);
            // Does nothing at either end of the book or while a flip is already running.
            if (to < 0 || to > MaxSpread() || _anim >= 0f) return;
            _target = to;
            _forward = forward;
            _anim = 0f;
            PlaceFlip(forward);
            _flip.gameObject.SetActive(true);
        }

        private static void PlaceFlip(bool rightSide)
        {
            // Going forward, the sheet pivots on its left edge at the right page's inner edge, so
            // scaling X folds it toward the spine. Going back, it pivots on its right edge at the
            // left page's inner edge.
            _flip.pivot = rightSide ? new Vector2(0f, 1f) : new Vector2(1f, 1f);
            _flip.anchoredPosition = new Vector2(rightSide ? RX : LX + PageW, -PY);
            _flip.localScale = Vector3.one;
        }

        private static void Animate()
        {
            _anim += Time.unscaledDeltaTime;
            // The first half shrinks the outgoing sheet from full width to zero. The second half
            // grows it back on the opposite side. For example, at t = 0.25, k = 1−Smooth(0.5) =
            // 0.5.
            float t = Mathf.Clamp01(_anim / FlipTime);
            if (t < 0.5f)
            {
                // выходит старый лист
                float k = 1f - Smooth(t * 2f);
                // The 0.001 floor keeps the scale from reaching exactly zero.
                _flip.localScale = new Vector3(Mathf.Max(0.001f, k), 1f, 1f);
                SetFlipShade(1f - k);
            }
            else
            {
                // Runs only once per flip, because _spread equals _target afterward. This swaps
                // the pages behind the sheet and moves the sheet to the opposite page.
                if (_spread != _target) { _spread = _target; ShowSpread(_spread); PlaceFlip(!_forward); }
                float k = Smooth((t - 0.5f) * 2f);
                _flip.localScale = new Vector3(Mathf.Max(0.001f, k), 1f, 1f);
                SetFlipShade(1f - k);
            }
            if (t >= 1f) { _anim = -1f; _flip.gameObject.SetActive(false); }
        }

        /// <summary>
        /// Smoothstep. It maps 0→0, 0.5→0.5 and 1→1, and is flat at both ends.
        /// </summary>
        private static float Smooth(float x) => x * x * (3f - 2f * x);

        private static void SetFlipShade(float dark)
        {
            var img = _flip.GetComponent<Image>();
            // dark = 0 gives white and dark = 1 gives 0.72 grey. So the sheet is darkest when it
            // is thinnest.
            float v = Mathf.Lerp(1f, 0.72f, dark);
            img.color = new Color(v, v, v, 1f);
        }

        private static readonly Color Ink = new Color(0.20f, 0.13f, 0.07f);
        private static readonly Color InkRed = new Color(0.42f, 0.12f, 0.05f);

        // ---- сборка --------------------------------------------------------

        private static Image Img(Transform parent, Sprite s, float x, float y, float w, float h, Color c, bool sliced = false)
        {
            var im = UiKit.Box(parent, x, y, w, h, c);
            im.sprite = s;
            // Sliced keeps the sprite's borders unstretched while the middle fills the rect.
            if (sliced) im.type = Image.Type.Sliced;
            return im;
        }

        private static void Create()
        {
            // Sort order 32000 draws the book over other canvases with a lower order.
            _canvas = UiKit.Canvas("GaldrBookCanvas", 32000);

            // занавес: книга — это действие, а не окошечка поверх сцены
            var shade = UiKit.Box(_canvas.transform, 0, 0, UiKit.W0, UiKit.H0, new Color(0, 0, 0, 0.62f));
            shade.raycastTarget = true;
            var sb = shade.gameObject.AddComponent<Button>();
            sb.transition = Selectable.Transition.None;
            // A click anywhere on the backdrop outside the book closes it. Transition None avoids
            // any tint on click.
            sb.onClick.AddListener(Close);

            // Centred horizontally and placed 66 units from the top.
            var book = UiKit.Place(new GameObject("GaldrBook"), _canvas.transform, (UiKit.W0 - BW) / 2f, 66f, BW, BH, false);

            // отсвет под книгой
            Img(book, GameArt.Glow(), -70f, -50f, 1640f, 1040f, new Color(0, 0, 0, 0.75f));

            // кожаные доски — за один спрайт, раздутый на края
            var cover = Img(book, BookArt.Leather(), 0f, 0f, BW, BH, Color.white, true);
            // The cover catches clicks on the book itself, so they never reach the backdrop's
            // Close button beneath it.
            cover.raycastTarget = true;

            // страницы с объёмом: вторая и третья лежат чуть «дальше», как стопка под обложкой
            for (int i = 3; i >= 1; i--)
            {
                // i = 3 is the farthest and darkest sheet (0.63, 0.55, 0.40). It is drawn first,
                // so nearer sheets cover it. Each step shifts 3 units outward and 2.5 units down.
                var depth = new Color(0.78f - i * 0.05f, 0.70f - i * 0.05f, 0.55f - i * 0.05f);
                Img(book, BookArt.Parchment(), LX - i * 3f, PY + i * 2.5f, PageW, PageH, depth);
                Img(book, BookArt.Parchment(), RX + i * 3f, PY + i * 2.5f, PageW, PageH, depth);
            }

            _left = Page(book, LX, true);
            _right = Page(book, RX, false);

            // корешок — по центру разворота
            Img(book, BookArt.Ribbon(), 786f, 22f, 22f, 900f, Color.white);

            // лист, который переворачивается при листании (поверх обеих страниц)
            var flip = Img(book, BookArt.Parchment(), RX, PY, PageW, PageH, Color.white);
            // The flip sheet is created after the pages, so it draws above both of them. It stays
            // hidden until Turn.
            _flip = flip.rectTransform;
            _flip.gameObject.SetActive(false);

            // перелистывание — и по уголкам страниц, и стрелками клавиатуры
            Corner(book, LX, false);
            // The left corner sits at the outer edge of the left page and turns back. The right
            // corner covers the last 150 units of the right page and turns forward.
            Corner(book, RX + PageW - 150, true);

            UiKit.Plain(UiKit.Text(_canvas.transform, Lang.T("← →  листать          Esc  закрыть",
                "← →  turn pages          Esc  close"),
                0, UiKit.H0 - 40f, UiKit.W0, 28f, 17f, new Color(0.9f, 0.85f, 0.75f, 0.8f), UiKit.Align.Center));
        }

        private static RectTransform Page(RectTransform book, float x, bool left)
        {
            Img(book, BookArt.Parchment(), x, PY, PageW, PageH, Color.white);
            // затенение у корешка
            var sh = Img(book, BookArt.GutterShade(), left ? x + PageW - 90f : x, PY, 90f, PageH, Color.white);
            // The left page's shade is mirrored so its dark side faces the spine. The pivot and
            // position are set again so the mirrored rect covers the same area.
            if (left) { sh.rectTransform.localScale = new Vector3(-1f, 1f, 1f); sh.rectTransform.pivot = new Vector2(1f, 1f); sh.rectTransform.anchoredPosition = new Vector2(x + PageW - 90f, -PY); }
            // The content container is created after the parchment and shade, so text draws over
            // them.
            return UiKit.Place(new GameObject(left ? "LeftPage" : "RightPage"), book, x, PY, PageW, PageH, false);
        }

        private static void Corner(RectTransform book, float x, bool next)
        {
            // A transparent hit area near the bottom of the page, which exists only to take
            // clicks.
            var img = UiKit.Box(book, x, PageH - 70f, 150f, 110f, new Color(0, 0, 0, 0));
            img.raycastTarget = true;
            var btn = img.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() => Turn(next));
            UiKit.Text(img.transform, next ? "›" : "‹", next ? 70f : 30f, PY, 50f, 60f, LX,
                new Color(Ink.r, Ink.g, Ink.b, 0.55f), UiKit.Align.Center);
        }

        private static void ShowSpread(int spread)
        {
            // The old text is cleared before filling, so spreads never stack on top of each other.
            UiKit.ClearChildren(_left);
            UiKit.ClearChildren(_right);
            Fill(_left, spread * 2, true);
            Fill(_right, spread * 2 + 1, false);
            UiKit.Plain(_left.gameObject);
            UiKit.Plain(_right.gameObject);
        }

        /// <summary>Наполнение одного листа.</summary>
        private static void Fill(RectTransform root, int index, bool left)
        {
            // An index past the end leaves the page blank. This is the right page of the last
            // spread when the page count is odd.
            if (_pages == null || index >= _pages.Count) return;
            var page = _pages[index];

            if (page.Frontispiece)
            {
                // обложка гимна: руна по центру и строка
                var sigil = UiKit.Icon(root, GameArt.Rune(3), PageW / 2f, 250f, 230f, true);
                sigil.color = new Color(0.42f, 0.14f, 0.06f, 0.92f);
                UiKit.Header(root, Lang.T("Гальдрабок", "Galdrabók"), 0, 400f, PageW, 70f, 58f, InkRed, UiKit.Align.Center);
                UiKit.Text(root, Lang.T("записи певца рун", "notes of a rune-singer"),
                    0, 476f, PageW, 32f, 22f, Ink, UiKit.Align.Center);
                UiKit.Divider(root, 200f, 528f, PageW - 400f).color = new Color(Ink.r, Ink.g, Ink.b, 0.5f);
                UiKit.Text(root, Lang.T("<i>Кто нашёл, тому и читать</i>", "<i>Whoever finds it shall read it</i>"),
                    0, PageH - 150f, PageW, 28f, 17f, new Color(Ink.r, Ink.g, Ink.b, 0.8f), UiKit.Align.Center);
                return;
            }

            const float M = 66f;
            // Vertical cursor. After a title, the body starts at 58+54+20 = 132.
            float y = 58f;
            if (!string.IsNullOrEmpty(page.Title))
            {
                UiKit.Header(root, page.Title, M, y, PageW - 2 * M, 50f, 36f, InkRed, UiKit.Align.TopLeft);
                y += 54f;
                UiKit.Divider(root, M, y, PageW - 2 * M).color = new Color(Ink.r, Ink.g, Ink.b, 0.45f);
                y += 20f;
            }
            // The body height stops 80 short of the page bottom, which leaves room for the number
            // at PageH−60. With a title that height is 840−132−80 = 628.
            if (!string.IsNullOrEmpty(page.Body))
                UiKit.Text(root, page.Body, M, y, PageW - 2 * M, PageH - y - 80f,
                    page.Small ? 18.5f : 21f, Ink, UiKit.Align.TopLeft);
            // номер страницы — книжек без номеров нет
            UiKit.Text(root, "— " + index + " —", 0, PageH - 60f, PageW, 26f, 15f,
                new Color(Ink.r, Ink.g, Ink.b, 0.6f), UiKit.Align.Center);
        }
    }
}
