using System;
using UnityEngine;
using UnityEngine.UI;

namespace Galdr;

// The gamepad's pointer in the plug-in's windows. An open window calls Ensure each frame; the
// pointer shows while the pad is in use (not the mouse), the right stick moves it (the left one
// pans the tree's map) and A clicks what it points at. Moving the mouse or closing the window
// hides it.
public class PadCursor : MonoBehaviour
{
    const int Order = 32700;        // above every window
    const int FirstWindow = 31000;  // the tree's canvas, the lowest of the windows
    const float Speed = 900f;       // screen pixels per second at full deflection
    static RectTransform _dot;
    static Vector2 _pos;
    static int _frame = -10;
    static bool _shown, _failed;

    // Shown only while a window called Ensure this frame or the last.
    public static bool Visible => _shown && Time.frameCount - _frame <= 1;
    public static Vector2 Pointer => Visible ? _pos : (Vector2)Input.mousePosition;

    public static void Ensure()
    {
        if (_frame == Time.frameCount || _failed) return;
        bool was = Visible;
        _frame = Time.frameCount;
        try
        {
            _shown = Pad.CursorEnabled && Pad.Exclusive;
            if (!_shown) return;
            // It appears where the mouse was left.
            if (!was) _pos = Input.mousePosition;
            if (_dot == null) Make();
            Vector2 s = Pad.Stick(false);
            float m = s.magnitude;
            // The same dead zone as the tree's map: 0.2, the rest rescaled to 0..1.
            if (m > 0.2f)
                _pos += s / m * Mathf.Clamp01((m - 0.2f) / 0.8f) * Speed * Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _pos = new Vector2(Mathf.Clamp(_pos.x, 0f, Screen.width), Mathf.Clamp(_pos.y, 0f, Screen.height));
            if (Pad.UiPressed(Pad.A)) Click(_pos);
        }
        catch (Exception e)
        {
            _failed = true;
            _shown = false;
            Plugin.Log.LogWarning("Gamepad cursor: " + e.Message);
        }
    }

    static void Make()
    {
        var go = new GameObject("GaldrPadCursor");
        DontDestroyOnLoad(go);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = Order;
        go.AddComponent<PadCursor>();
        var dot = new GameObject("GaldrPadPointer");
        dot.transform.SetParent(go.transform, false);
        var img = dot.AddComponent<Image>();
        img.color = UiKit.Gold;
        img.raycastTarget = false;
        // A small diamond centred on the point; without a scaler one canvas unit is one pixel.
        _dot = img.rectTransform;
        _dot.anchorMin = _dot.anchorMax = Vector2.zero;
        _dot.sizeDelta = new Vector2(16f, 16f);
        _dot.localRotation = Quaternion.Euler(0f, 0f, 45f);
    }

    // From the topmost window down: the last button drawn under the point is pressed; a
    // window's own panel there ends the search, so nothing behind it is clicked.
    static void Click(Vector2 at)
    {
        var canvases = FindObjectsOfType<Canvas>();
        Array.Sort(canvases, (a, b) => b.sortingOrder.CompareTo(a.sortingOrder));
        foreach (var c in canvases)
        {
            if (c.sortingOrder < FirstWindow || c.sortingOrder >= Order) continue;
            var bs = c.GetComponentsInChildren<Button>();
            for (int i = bs.Length - 1; i >= 0; i--)
                if (bs[i].interactable && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)bs[i].transform, at, null))
                {
                    bs[i].onClick.Invoke();
                    return;
                }
            foreach (var g in c.GetComponentsInChildren<Graphic>())
                if (g.raycastTarget && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, at, null)) return;
        }
    }

    void LateUpdate()
    {
        bool v = Visible;
        if (_dot.gameObject.activeSelf != v) _dot.gameObject.SetActive(v);
        if (v) _dot.anchoredPosition = _pos;
    }
}
