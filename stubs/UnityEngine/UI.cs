// Stand-in for Unity's UI: RectTransform with its rect worked out from anchors, Canvas, the uGUI components and UnityEvents.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft }
    public enum HorizontalWrapMode { Wrap }
    public enum VerticalWrapMode { Overflow }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal }

        Vector2 _amin = new Vector2(0.5f, 0.5f), _amax = new Vector2(0.5f, 0.5f), _ap, _sd = new Vector2(100f, 100f), _pv = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => _amin; set => _amin = value; }
        public Vector2 anchorMax { get => _amax; set => _amax = value; }
        public Vector2 anchoredPosition { get => _ap; set => _ap = value; }
        public Vector2 sizeDelta { get => _sd; set => _sd = value; }
        public Vector2 pivot { get => _pv; set => _pv = value; }
        public Vector2 offsetMin
        {
            get => _ap - Vector2.Scale(_sd, _pv);
            set { var d = value - offsetMin; _sd -= d; _ap += Vector2.Scale(d, Vector2.one - _pv); }
        }
        public Vector2 offsetMax
        {
            get => _ap + Vector2.Scale(_sd, Vector2.one - _pv);
            set { var d = value - offsetMax; _sd += d; _ap += Vector2.Scale(d, _pv); }
        }

        // A root canvas on the screen covers the screen: centred, scaled by its scale factor.
        Canvas ScreenCanvas
        {
            get
            {
                var c = _go != null ? _go.GetComponent<Canvas>() : null;
                return c && c.renderMode != RenderMode.WorldSpace && c.isRootCanvas ? c : null;
            }
        }
        Rect ParentRect => _parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        public Rect rect
        {
            get
            {
                var sc = ScreenCanvas;
                Vector2 size = sc ? new Vector2(Screen.width, Screen.height) / sc.scaleFactor : Vector2.Scale(ParentRect.size, _amax - _amin) + _sd;
                Vector2 pv = sc ? new Vector2(0.5f, 0.5f) : _pv;
                return new Rect(-pv.x * size.x, -pv.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorPoint { get { var pr = ParentRect; return pr.min + Vector2.Scale(pr.size, _amin + Vector2.Scale(_amax - _amin, _pv)); } }

        internal override Vector3 LP
        {
            get => ScreenCanvas ? new Vector3(Screen.width / 2f, Screen.height / 2f, 0f) : new Vector3(AnchorPoint.x + _ap.x, AnchorPoint.y + _ap.y, _lp.z);
            set { _ap = (Vector2)value - AnchorPoint; _lp.z = value.z; }
        }
        internal override Vector3 LS { get { var sc = ScreenCanvas; return sc ? Vector3.one * sc.scaleFactor : _ls; } }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var sd = _sd;
            sd[i] = size - ParentRect.size[i] * (_amax[i] - _amin[i]);
            _sd = sd;
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] c)
        {
            var r = rect;
            c[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); c[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            c[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); c[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public static class RectTransformUtility
    {
        // Screen-space canvases put world space on screen pixels.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera argument is ignored and this stub always returns true, using the screen
            // point as a world point. Unity's version projects the point through the camera for
            // canvases that are not screen-space overlay, and returns false when the ray misses
            // the rectangle's plane.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p);
            var r = rect.rect;
            return p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool isRootCanvas { get { for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>()) return false; return true; } }
        public float scaleFactor { get; set; } = 1f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        // Nothing takes keyboard focus in the stand-in.
        public GameObject currentSelectedGameObject => null;
        private void OnEnable() { if (current == null) current = this; }
        private void OnDisable() { if (current == this) current = null; }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize }
        public ScaleMode uiScaleMode { get; set; }
        float _sf = 1f;
        public float scaleFactor
        {
            get => _sf;
            set { _sf = value; var c = GetComponent<Canvas>(); if (c) c.scaleFactor = value; }
        }
    }

    public class GraphicRaycaster : UIBehaviour { }

    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }

        // Plain line layout: glyphs half the font size wide, rich-text tags not counted.
        public float preferredHeight
        {
            get
            {
                float w = rectTransform ? rectTransform.rect.width : 0f;
                int per = w > 0 ? Math.Max(1, (int)(w / (fontSize * 0.5f))) : int.MaxValue, lines = 0;
                foreach (var para in System.Text.RegularExpressions.Regex.Replace(_text, "<[^>]*>", "").Split('\n'))
                {
                    string rest = para;
                    for (; rest.Length > per; lines++)
                    {
                        int cut = rest.LastIndexOf(' ', per);
                        rest = rest.Substring(cut <= 0 ? per : cut).TrimStart(' ');
                    }
                    lines++;
                }
                return lines * fontSize * 1.15f;
            }
        }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        // Interactable unless a canvas group above says otherwise.
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g && g.enabled && !g.interactable) return false;
            }
            return true;
        }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        /// <summary>
        /// This stub always gives false because currentSelectedGameObject is always null. In Unity,
        /// a field that is being edited reports true.
        /// </summary>
        public bool isFocused => EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject;
    }

    public abstract class LayoutGroup : UIBehaviour { }
    public class RectMask2D : UIBehaviour { }
}
