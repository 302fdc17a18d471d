using UnityEngine;
using UnityEngine.UI;

namespace Galdr;

/// <summary>Follows the game's UI-scale setting across resolutions.</summary>
public class UiScaleFollow : MonoBehaviour
{
    public CanvasScaler Scaler;
    public float FitW = 1920f, FitH = 1080f;
    private float _next;

    private void Update()
    {
        if (Time.unscaledTime < _next) return;
        // Re-applied at most every half second, on unscaled time so it still follows the setting
        // while the game is paused.
        _next = Time.unscaledTime + 0.5f;
        Apply();
    }

    public void Apply()
    {
        if (Scaler == null || Screen.height <= 0) return;
        float basis = Screen.height / 1080f;
        float target = UiKit.GameGuiScale() * Mathf.Max(0.5f, GaldrConfig.UiScale?.Value ?? 1f);
        // Shrink-only fit for our home-made dialogs (design size FitW/FitH):
        // without this, the same % of a smaller screen = a bigger dialog.
        float fit = Mathf.Min(Screen.width / basis / FitW, 1080f / FitH);
        float s = Mathf.Clamp(Mathf.Min(target, fit), 0.4f, 3f);
        // Example: a 1440-pixel-tall screen gives basis 1.333, so s = 1 yields a scale factor of
        // 1.333.
        float sf = basis * s;
        if (Mathf.Abs(Scaler.scaleFactor - sf) > 0.001f) Scaler.scaleFactor = sf;
    }
}
