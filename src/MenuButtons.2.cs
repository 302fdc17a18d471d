using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Galdr
{
    // Кнопки входа в окно настроек мода:
    // 1) в меню паузы игры — клоном кнопки «Настройки», сразу после неё;
    // 2) в меню настроек самой игры — клоном кнопки «Назад», левее неё.
    public static class MenuButtons
    {
        // Копия кнопки: клонируем её саму, убираем с копии игровой перевод
        // (иначе он возвращает оригинальную надпись), вешаем свой обработчик.
        private static GameObject CloneButton(Button src, string text, Action onClick)
        {
            // A null source yields null, and callers check for it.
            if (src == null) return null;
            // The clone goes under the same parent, so it inherits the source's look and layout.
            GameObject go = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent);
            // Both postfixes look up this name to avoid adding a second button.
            go.name = "GaldrButton";
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c != null && c.GetType().Name == "Localize") UnityEngine.Object.DestroyImmediate(c);
            }
            // Текст ищем по всему ребёнку, а не по одному локализованному полю:
            // у кнопки «Назад» надпись лежит в отдельном TMP_Text, которого в
            // списке локализации нет.
            UiKit.SetText(go, text, -1f, null, null);
            Button b = go.GetComponent<Button>();
            // A fresh event drops the listeners copied from the source, so a click no longer runs
            // the original button's action.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(() =>
            {
                // Errors from the handler are logged and do not escape into the UI event.
                try { onClick(); }
                catch (Exception e) { Plugin.Log.LogWarning("Кнопка Гальдра: " + e.Message); }
            });
            return go;
        }

        public static void MenuStartPostfix(Menu __instance)
        {
            try
            {
                Button settings = Traverse.Create(__instance).Field("m_settingsButton").GetValue<Button>();
                // The name check makes repeated runs of this postfix add only one button.
                if (settings == null || settings.transform.parent.Find("GaldrButton") != null) return;
                GameObject go = CloneButton(settings, Lang.T("Гальдр", "Galdr"), () =>
                {
                    // The pause menu is hidden before the settings window opens.
                    if (Menu.instance != null) Menu.instance.Hide();
                    SettingsWindow.Open();
                });
                if (go != null) go.transform.SetSiblingIndex(settings.transform.GetSiblingIndex() + 1);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Меню: " + e.Message); }
        }

        public static void SettingsAwakePostfix(Settings __instance)
        {
            try
            {
                Button back = Traverse.Create(__instance).Field("m_backButton").GetValue<Button>();
                if (back == null || back.transform.parent.Find("GaldrButton") != null) return;
                GameObject go = CloneButton(back, Lang.T("Гальдр", "Galdr"), SettingsWindow.Open);
                if (go == null) return;
                // Without a layout group the copy is placed by hand one button width plus 24 units
                // to the left. For example, a back button 200 wide puts it 224 units left.
                if (back.transform.parent.GetComponent<LayoutGroup>() == null)
                {
                    // Без раскладки ставим копию вручную, левее «Назад».
                    RectTransform rt = go.GetComponent<RectTransform>();
                    RectTransform backRt = back.GetComponent<RectTransform>();
                    rt.anchoredPosition = backRt.anchoredPosition - new Vector2(backRt.rect.width + 24f, 0f);
                }
                else
                {
                    // Taking back's index puts the copy just before it in the layout order.
                    go.transform.SetSiblingIndex(back.transform.GetSiblingIndex());
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Настройки игры: " + e.Message); }
        }
    }
}
