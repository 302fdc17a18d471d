using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Galdr
{
    /// <summary>The main menu and the settings window get a Galdr button.</summary>
    public static class MenuButtons
    {
        /// <summary>Clone a vanilla button: same size, same style, same sounds.
        /// The label follows Lang.</summary>
        private static GameObject CloneButton(Button src, string text, Action onClick)
        {
            if (src == null) return null;
            // The clone sits under the same parent, so it takes the original's layout and style.
            // Instantiate also copies the original's saved click listeners.
            var go = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent);
            // Both postfixes look up this name, so a repeated Start or Awake never adds a second
            // button.
            go.name = "GaldrButton";

            // Components made for the original's fixed text (Localize) rewrite it on language change — off with them.
            foreach (var c in go.GetComponentsInChildren<Component>(true))
                if (c != null && c.GetType().Name == "Localize") UnityEngine.Object.DestroyImmediate(c);
            // The text is set only after the Localize components are gone, or they would write the
            // original label back.
            UiKit.SetText(go, Lang.T(text));
            // The text set above covers the current language only; LangLabel rewrites it after
            // each later language change.
            go.AddComponent<LangLabel>().Key = text;

            var b = go.GetComponent<Button>();
            // A fresh event drops the listeners copied from the original, so a click runs only
            // this button's action.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(() =>
            {
                // A failing action only logs a warning and does not break the menu's click
                // handling.
                try { onClick(); }
                catch (Exception e) { Plugin.Log.LogWarning("Galdr button: " + e.Message); }
            });
            return go;
        }

        /// <summary>The vanilla menu uses explicit navigation (gamepad): the 
        /// clone is linked in next to the button it was cloned from, and the 
        /// neighbours are rewired to point at it.</summary>
        private static void Link(Button after, GameObject go, bool vertical, bool before)
        {
            try
            {
                var nb = go != null ? go.GetComponent<Button>() : null;
                if (after == null || nb == null) return;

                var nav = after.navigation;
                // Links are rewired only under explicit navigation; with any other mode Unity
                // handles them itself.
                if (nav.mode != Navigation.Mode.Explicit) return;
                var myNav = nb.navigation;

                if (vertical)
                {
                    // The neighbour below links back here from now on.
                    var next = nav.selectOnDown;
                    myNav.selectOnUp = after;
                    myNav.selectOnDown = next;
                    nav.selectOnDown = nb;
                    if (next != null)
                    {
                        var nn = next.navigation;
                        // The neighbour is repointed only if it led back to the source button, so
                        // links set up some other way stay as they are.
                        if (nn.mode == Navigation.Mode.Explicit && nn.selectOnUp == after)
                        { nn.selectOnUp = nb; next.navigation = nn; }
                    }
                }
                else if (before)
                {
                    var prev = nav.selectOnLeft;
                    myNav.selectOnRight = after;
                    myNav.selectOnLeft = prev;
                    nav.selectOnLeft = nb;
                    if (prev != null)
                    {
                        var pn = prev.navigation;
                        if (pn.mode == Navigation.Mode.Explicit && pn.selectOnRight == after)
                        { pn.selectOnRight = nb; prev.navigation = pn; }
                    }
                }

                // Navigation is a struct: the edited copies take effect only once they are
                // assigned back.
                nb.navigation = myNav;
                after.navigation = nav;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Menu navigation: " + e.Message); }
        }

        /// <summary>The main menu: a clone of the settings button, placed
        /// right after it (vertical navigation runs through it).</summary>
        public static void MenuStartPostfix(Menu __instance)
        {
            try
            {
                var src = Traverse.Create(__instance).Field("m_settingsButton").GetValue<Button>();
                if (src == null || src.transform.parent.Find("GaldrButton") != null) return;

                var go = CloneButton(src, "treewindow.galdr", () =>
                {
                    // The main menu hides first so it does not stay open under the settings
                    // window.
                    if (Menu.instance != null) Menu.instance.Hide();
                    SettingsWindow.Open();
                });
                // Index + 1 puts the clone right after the settings button in the sibling order.
                if (go != null) go.transform.SetSiblingIndex(src.transform.GetSiblingIndex() + 1);
                Link(src, go, true, false);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Menu: " + e.Message); }
        }

        /// <summary>The game settings menu: a clone of the "back" button at the bottom — placed left of it,
        /// or, if that belongs to a layout group, queued in front of it.</summary>
        public static void SettingsAwakePostfix(Settings __instance)
        {
            try
            {
                var src = Traverse.Create(__instance).Field("m_backButton").GetValue<Button>();
                if (src == null || src.transform.parent.Find("GaldrButton") != null) return;

                var go = CloneButton(src, "treewindow.galdr", SettingsWindow.Open);
                if (go == null) return;
                Link(src, go, false, true);

                if (src.transform.parent.GetComponent<LayoutGroup>() == null)
                {
                    // No group: place it to the left of the back button.
                    var rt = go.GetComponent<RectTransform>();
                    var srt = src.GetComponent<RectTransform>();
                    // The clone sits one button width plus a 24 gap to the left; a back button 160
                    // wide at x = 0 puts the clone at x = -184.
                    rt.anchoredPosition = srt.anchoredPosition - new Vector2(srt.rect.width + 24f, 0f);
                }
                else
                {
                    // In a group: just queue next to it, the layout will find a place.
                    go.transform.SetSiblingIndex(src.transform.GetSiblingIndex());
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Game settings: " + e.Message); }
        }
    }
}
