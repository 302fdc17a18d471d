/*
 * Each time the object is enabled, fades its CanvasGroup from 0 to 1 and slides it up 10 units to
 * its home position. This takes 0.14 s of unscaled time with an ease-out curve, and disabling
 * snaps it to the finished state.
 */
using UnityEngine;

namespace Galdr;

/// <summary>Comes in like the game's menus: fade + slide up + settle, on every open.</summary>
public class UiPop : MonoBehaviour
{
    private const float Time = 0.14f, Drop = 10f;
    private CanvasGroup _group;
    private RectTransform _rt;
    private Vector2 _home;
    /// <summary>
    /// -1 means idle, and Update does nothing.
    /// </summary>
    private float _t = -1f;

    private void Awake()
    {
        _rt = GetComponent<RectTransform>();
        _group = GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>();
        if (_rt != null) _home = _rt.anchoredPosition;
    }

    private void OnEnable() { _t = 0f; Apply(0f); }
    private void OnDisable() { Apply(1f); }

    private void Update()
    {
        if (_t < 0f) return;
        _t += UnityEngine.Time.unscaledDeltaTime;
        float k = Mathf.Clamp01(_t / Time);
        Apply(1f - (1f - k) * (1f - k));        // ease-out
        if (k >= 1f) _t = -1f;
    }

    private void Apply(float k)
    {
        if (_group != null) _group.alpha = k;
        if (_rt != null) _rt.anchoredPosition = _home + new Vector2(0f, Drop * (1f - k));
    }
}
