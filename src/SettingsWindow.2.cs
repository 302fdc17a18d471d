/*
 * Builds and runs a single settings overlay for choosing the microphone, rebinding two keys,
 * toggling three display options and testing speech recognition live. Open creates it on first
 * call and keeps it across scene loads. Show builds the UI once, reloads the device list and
 * matches the saved device by name. Every change writes straight to GaldrConfig, and Refresh then
 * redraws the labels from config. While the window is visible, Update either waits for a key to
 * bind or handles Esc, hold-to-listen, the status line, the level bar, recognized text and
 * warnings; Hide stops any test and briefly blocks game input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Galdr;

/// <summary>
/// Окно настроек: микрофон, кнопки и проверка микрофона.
/// Всё нарисовано кодом, никаких префабов из игры. Закрывается по Esc.
/// </summary>
public class SettingsWindow : MonoBehaviour
{
	/// <summary>
	/// The single instance: Open creates it on first call and every later call reuses it.
	/// </summary>
	static SettingsWindow _inst;

	/// <summary>
	/// Window width and height plus the inner margin; Build derives row widths and the Close
	/// position from them.
	/// </summary>
	const float W = 980f, H = 820f, Pad = 46f;

	GameObject _root;
	Transform _win;
	GameObject _micName, _castKey, _treeKey, _state, _heard, _silence;
	GameObject _showHeard, _hideWords, _spellBar;
	Image _levelFill;
	List<string> _devices = new();
	/// <summary>
	/// Index into _devices, where -1 means the system default microphone.
	/// </summary>
	int _micIndex = -1;
	/// <summary>
	/// While non-zero, Update does nothing but CatchKey.
	/// </summary>
	int _waitKey = 0;          // 0 — ничего; 1 — кнопка заклинания; 2 — окно
	bool _listen;
	/// <summary>
	/// _quietSince holds the last time sound was heard during a test; -1 means no timing has
	/// started.
	/// </summary>
	float _level, _quietSince = -1f;
	string _heardText = "";

	/// <summary>Клавиши, которые нельзя назначить.</summary>
	static readonly KeyCode[] Forbidden = { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.Space, KeyCode.LeftControl, KeyCode.Tab, KeyCode.Escape };

	/// <summary>
	/// True only when the instance exists, its canvas is built and active; Update returns early
	/// otherwise.
	/// </summary>
	public static bool IsOpen => _inst != null && _inst._root != null && _inst._root.activeSelf;

	public static void Open()
	{
		if (_inst == null)
		{
			var go = new GameObject("GaldrSettings");
			// Kept across scene loads so the window and its Update keep working after a level
			// change.
			DontDestroyOnLoad(go);
			_inst = go.AddComponent<SettingsWindow>();
		}
		_inst.Show();
	}

	public static void Close() { if (_inst != null) _inst.Hide(); }

	void Show()
	{
		// The UI is built once; later opens only reactivate it.
		if (_root == null) Build();
		_root.SetActive(true);
		_devices = VoiceEngine.Devices();
		// Выбираем текущий по имени, а не по номеру.
		string cur = GaldrConfig.MicDevice.Value;
		_micIndex = -1;
		// Case-insensitive substring match, first hit wins: a saved "USB Mic" selects "USB Mic
		// (2)". With no match the index stays -1 and shows as default, but the config value is
		// left unchanged.
		if (!string.IsNullOrEmpty(cur))
			for (int i = 0; i < _devices.Count; i++)
				if (_devices[i].IndexOf(cur, StringComparison.OrdinalIgnoreCase) >= 0) { _micIndex = i; break; }
		// Any pending key capture and old recognized text are dropped on reopen.
		_waitKey = 0;
		_heardText = "";
		Refresh();
	}

	void Hide()
	{
		StopTest();
		if (_root != null) _root.SetActive(false);
		// Блокируем ввод на два кадра, чтобы нажатие не ушло в игру.
		if (MagicController.Instance != null)
			MagicController.Instance.BlockInputUntilFrame = Time.frameCount + 2;
	}

	// --------------------------------------------------------------- сборка ---

	void Build()
	{
		_root = UiKit.Canvas("GaldrSettingsCanvas", 32500);
		_root.transform.SetParent(transform, false);

		// Затемнение на весь экран; raycastTarget включён, чтобы клики не проходили насквозь.
		var dim = UiKit.Box(_root.transform, 0, 0, 1920, 1080, new Color(0f, 0f, 0f, 0.55f), false);
		dim.raycastTarget = true;

		// Centered in the 1920×1080 layout of the dim box: (1920 − 980) / 2 = 470 and (1080 − 820)
		// / 2 = 130.
		_win = UiKit.Panel(_root.transform, 470, 130, W, H).transform;

		UiKit.Header(_win, Lang.T("Гальдр", "Galdr"), Pad, 26, 400, Pad, 34f, UiKit.Gold);
		UiKit.Text(_win, Lang.T("голос и кнопки", "voice and buttons"), 48, 70, 400, 26, 17f, UiKit.TextDim);
		UiKit.Divider(_win, Pad, 104, W - 2 * Pad);

		// Running vertical cursor; each row advances it by its height plus spacing.
		float y = 128;

		Label(Lang.T("Микрофон", "Microphone"), y);
		UiKit.Button(_win, "‹", 330, y - 4, 48, 44, 24f, () => StepMic(-1));
		_micName = UiKit.Text(_win, "", 388, y + 4, 470, 30, 18f, UiKit.TextLight, UiKit.Align.Center);
		UiKit.Button(_win, "›", 868, y - 4, 48, 44, 24f, () => StepMic(+1));
		y += 66;

		Label(Lang.T("Кнопка заклинания", "Cast button"), y);
		_castKey = UiKit.Text(_win, "", 330, y + 4, 400, 30);
		UiKit.Button(_win, Lang.T("Изменить", "Change"), 736, y - 4, 180, 44, 18f, () => { _waitKey = 1; Refresh(); });
		y += 60;

		Label(Lang.T("Окно гальдра", "Galdr window"), y);
		_treeKey = UiKit.Text(_win, "", 330, y + 4, 400, 30);
		UiKit.Button(_win, Lang.T("Изменить", "Change"), 736, y - 4, 180, 44, 18f, () => { _waitKey = 2; Refresh(); });
		y += 66;

		UiKit.Divider(_win, Pad, y, W - 2 * Pad);
		y += 22;

		UiKit.Header(_win, Lang.T("Проверка микрофона", "Microphone test"), Pad, y, 500, 34, 24f, UiKit.Gold);

		_state = UiKit.Text(_win, "", Pad, y + 38, W - 2 * Pad, 26, 16f, UiKit.TextDim);

		y += 74;
		UiKit.Frame(_win, Pad, y, 688, 26);
		// Starts with zero width; Update stretches it up to 680, which fits the 688-wide frame
		// with a 4-pixel inset on each side.
		_levelFill = UiKit.Box(_win, Pad + 4, y + 4, 0, 18, new Color(0.45f, 0.7f, 1f, 0.9f), false);
		UiKit.Button(_win, Lang.T("Слушать", "Listen"), W - Pad - 180, y - 9, 180, 44, 18f, ToggleTest);
		y += 40;

		_heard = UiKit.Text(_win, "", Pad, y, W - 2 * Pad, 60, 22f);
		_silence = UiKit.Text(_win, "", Pad, y + 62, W - 2 * Pad, 26, 16f, UiKit.Bad);

		y += 100;
		UiKit.Divider(_win, Pad, y, W - 2 * Pad);
		y += 20;

		Label(Lang.T("Показывать услышанное над головой", "Show what was heard above your head"), y);
		_showHeard = UiKit.Text(_win, "", 600, y + 4, 120, 30, 18f, UiKit.TextLight, UiKit.Align.Center);
		UiKit.Button(_win, Lang.T("Сменить", "Toggle"), 736, y - 4, 180, 44, 18f,
			() => { GaldrConfig.ShowHeard.Value = !GaldrConfig.ShowHeard.Value; Refresh(); });
		y += 54;

		Label(Lang.T("Прятать слова в окне (стрим, друзья рядом)", "Hide words in the window (streaming, friends nearby)"), y);
		_hideWords = UiKit.Text(_win, "", 600, y + 4, 120, 30, 18f, UiKit.TextLight, UiKit.Align.Center);
		UiKit.Button(_win, Lang.T("Сменить", "Toggle"), 736, y - 4, 180, 44, 18f,
			() => { GaldrConfig.HideWords.Value = !GaldrConfig.HideWords.Value; Refresh(); });
		y += 54;

		Label(Lang.T("Панель слов над полосой маны", "Word bar above the mana bar"), y);
		_spellBar = UiKit.Text(_win, "", 600, y + 4, 120, 30, 18f, UiKit.TextLight, UiKit.Align.Center);
		UiKit.Button(_win, Lang.T("Сменить", "Toggle"), 736, y - 4, 180, 44, 18f,
			() => { GaldrConfig.SpellBar.Value = !GaldrConfig.SpellBar.Value; Refresh(); });

		// Placed so its right edge is 734 + 200 = 934 = W − Pad, aligned with the row buttons.
		UiKit.Button(_win, Lang.T("Закрыть", "Close"), 734, 748, 200, 50, 20f, Hide);

		UiKit.Plain(_root);
	}

	void Label(string text, float y)
	{
		UiKit.Text(_win, text, Pad, y + 4, 520, 30, 19f);
	}

	/// <summary>
	/// Returns readable, localized names for a few mouse and modifier keys and the enum name for
	/// all others; Update also uses it in the status line.
	/// </summary>
	public static string KeyName(KeyCode k)
	{
		switch (k)
		{
			case KeyCode.Mouse2: return Lang.T("колесо мыши", "mouse wheel");
			case KeyCode.Mouse3: return Lang.T("задняя боковая кнопка мыши", "back side mouse button");
			case KeyCode.Mouse4: return Lang.T("передняя боковая кнопка мыши", "front side mouse button");
			case KeyCode.Mouse5: return Lang.T("кнопка мыши 6", "mouse button 6");
			case KeyCode.Mouse6: return Lang.T("кнопка мыши 7", "mouse button 7");
			case KeyCode.LeftAlt: return Lang.T("левый Alt", "left Alt");
			case KeyCode.LeftControl: return Lang.T("левый Ctrl", "left Ctrl");
			case KeyCode.LeftShift: return Lang.T("левый Shift", "left Shift");
			case KeyCode.CapsLock: return "Caps Lock";
			case KeyCode.BackQuote: return Lang.T("Ё", "`");
		}
		return k.ToString();
	}

	void Refresh()
	{
		if (_root == null) return;
		// An out-of-range index, for example after the device list shrank, is shown as the default
		// device.
		string mic = _micIndex < 0 || _micIndex >= _devices.Count
			? Lang.T("по умолчанию (как в Windows)", "default (as in Windows)")
			: _devices[_micIndex];
		UiKit.SetText(_micName, mic);
		// During capture the key label is replaced by a prompt until CatchKey clears _waitKey.
		UiKit.SetText(_castKey, _waitKey == 1 ? Lang.T("<color=orange>нажмите кнопку… (Esc — отмена)</color>", "<color=orange>press a button… (Esc to cancel)</color>") : KeyName(GaldrConfig.CastKey.Value));
		UiKit.SetText(_treeKey, _waitKey == 2 ? Lang.T("<color=orange>нажмите кнопку… (Esc — отмена)</color>", "<color=orange>press a button… (Esc to cancel)</color>") : KeyName(GaldrConfig.TreeKey.Value));
		UiKit.SetText(_showHeard, GaldrConfig.ShowHeard.Value ? Lang.T("да", "yes") : Lang.T("нет", "no"));
		UiKit.SetText(_hideWords, GaldrConfig.HideWords.Value ? Lang.T("да", "yes") : Lang.T("нет", "no"));
		UiKit.SetText(_spellBar, GaldrConfig.SpellBar.Value ? Lang.T("да", "yes") : Lang.T("нет", "no"));
	}

	void StepMic(int dir)
	{
		// Cycles through -1..n-1 with wraparound. With n = 3, stepping +1 from 2 gives -1, the
		// default, and stepping −1 from -1 gives 2. With n = 0 it stays at -1.
		int n = _devices.Count;
		_micIndex += dir;
		if (_micIndex < -1) _micIndex = n - 1;
		if (_micIndex >= n) _micIndex = -1;
		// The default device is stored as an empty string, which Show treats as no saved name.
		GaldrConfig.MicDevice.Value = _micIndex < 0 ? "" : _devices[_micIndex];
		VoiceEngine.ApplyMic();
		// Restarts silence timing so the new device is not judged by the old one's silence.
		_quietSince = -1f;
		Refresh();
	}

	// ------------------------------------------------------ тест микрофона ---

	void ToggleTest() { if (_listen) StopTest(); else StartTest(); }

	void StartTest()
	{
		var ve = VoiceEngine.Instance;
		// Does nothing while the engine is missing or not ready, so the Listen button is silently
		// ignored during model loading.
		if (ve == null || !ve.Ready) return;
		_listen = true;
		_heardText = "";
		// The silence warning counts from the moment listening starts.
		_quietSince = Time.unscaledTime;
		ve.StartListening();
	}

	void StopTest()
	{
		// Hide calls this unconditionally, so the guard keeps StopListening from running when no
		// test is active.
		if (!_listen) return;
		_listen = false;
		if (VoiceEngine.Instance != null) VoiceEngine.Instance.StopListening();
	}

	void Update()
	{
		if (!IsOpen) return;
		// Forced on every open frame so the cursor stays free and visible for the buttons.
		Cursor.lockState = CursorLockMode.None;
		Cursor.visible = true;

		// During capture the whole frame goes to CatchKey, so Esc cancels the capture instead of
		// closing the window.
		if (_waitKey != 0) { CatchKey(); return; }
		if (Input.GetKeyDown(KeyCode.Escape)) { Hide(); return; }

		// Проба кнопкой заклинания: зажми — слушаю, отпусти — слушать перестаю.
		KeyCode key = GaldrConfig.CastKey.Value;
		// Hold-to-test: pressing the cast key starts listening and releasing it stops, mirroring
		// in-game use.
		if (Input.GetKeyDown(key) && !_listen) StartTest();
		else if (Input.GetKeyUp(key) && _listen) StopTest();

		var ve = VoiceEngine.Instance;
		string state;
		if (ve == null) state = Lang.T("распознавание не запущено", "speech recognition isn't running");
		else if (ve.Loading) state = Lang.T("загружаю модель речи…", "loading the speech model…");
		else if (ve.Error != null) state = Lang.T("<color=#f05a45>не работает: ", "<color=#f05a45>not working: ") + ve.Error + "</color>";
		else if (ve.MicError != null) state = "<color=#f05a45>" + ve.MicError + "</color>";
		else state = _listen ? Lang.T("<color=#9be070>слушаю — говорите</color>", "<color=#9be070>listening — speak</color>")
			: Lang.T("готово. Зажмите «", "ready. Hold «") + KeyName(key) + Lang.T("» или нажмите «Слушать» и скажите что-нибудь", "» or press «Listen» and say something");
		UiKit.SetText(_state, state);

		// Уровень усиливаем и сглаживаем, чтобы полоса не дёргалась.
		float wantLvl = ve != null ? ve.MicLevel : 0f;
		// The raw level is amplified 2.2×, so 0.3 becomes 0.66, then clamped. The
		// frame-rate-independent factor 1 − e^(−14·dt) is about 0.21 at 60 FPS.
		_level = Mathf.Lerp(_level, Mathf.Clamp01(wantLvl * 2.2f), 1f - Mathf.Exp(-Time.unscaledDeltaTime * 14f));
		float w = 680f;
		_levelFill.rectTransform.sizeDelta = new Vector2(w * _level, 18);
		// The bar turns orange above 85% of its scaled range as a loudness hint.
		_levelFill.color = _level > 0.85f ? new Color(1f, 0.55f, 0.35f, 0.95f) : new Color(0.45f, 0.7f, 1f, 0.9f);

		VoiceEvent ev;
		int guard = 0;
		// Handles at most 16 events per frame. Empty events are skipped, and only the last
		// non-empty one stays displayed.
		while (ve != null && ve.TryDequeue(out ev) && guard++ < 16)
		{
			if (ev.Texts == null || ev.Texts.Length == 0) continue;
			// A partial result is shown in italics. A final one is shown in quotes, followed by up
			// to two alternative readings in smaller grey text.
			_heardText = ev.Partial
				? "<i>" + ev.Texts[0] + "</i>"
				: "«" + ev.Texts[0] + "»" + (ev.Texts.Length > 1
					? "  <size=70%><color=#a89c85>" + Lang.T("или ", "or ") + string.Join(", ", ev.Texts.Skip(1).Take(2)) + "</color></size>"
					: "");
		}
		UiKit.SetText(_heard, string.IsNullOrEmpty(_heardText) ? Lang.T("<color=#a89c85>Слышу: …</color>", "<color=#a89c85>Heard: …</color>") : Lang.T("Слышу: ", "Heard: ") + _heardText);

		string warn = "";
		if (_listen)
		{
			// Any raw level above 0.02 counts as sound and resets the silence timer.
			if (wantLvl > 0.02f) _quietSince = Time.unscaledTime;
			// Через две с половиной секунды тишины — скорее всего, выбран не тот микрофон.
			else if (_quietSince > 0 && Time.unscaledTime - _quietSince > 2.5f)
				warn = Lang.T("Микрофон молчит. Выберите другой выше или проверьте, не выключен ли он в Windows.", "The microphone is silent. Choose another one above or check that it isn't muted in Windows.");
		}
		// Слишком громко — микрофон уходит в насыщение.
		else if (wantLvl > 0.95f)
			warn = Lang.T("Слишком громко — микрофон хрипит. Убавьте чувствительность в Windows.", "Too loud — the microphone is clipping. Lower its level in Windows.");
		UiKit.SetText(_silence, warn);
	}

	void CatchKey()
	{
		// Esc leaves the current binding unchanged.
		if (Input.GetKeyDown(KeyCode.Escape)) { _waitKey = 0; Refresh(); return; }
		// Scans every key code each frame; the first pressed key not in Forbidden and below the
		// joystick range becomes the binding.
		foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
		{
			if (k == KeyCode.None || Array.IndexOf(Forbidden, k) >= 0) continue;
			if (k >= KeyCode.JoystickButton0) continue; // только клавиатура и кнопки мыши
			if (!Input.GetKeyDown(k)) continue;
			// _waitKey 1 sets the cast key; any other non-zero value sets the window key.
			if (_waitKey == 1) GaldrConfig.CastKey.Value = k;
			else GaldrConfig.TreeKey.Value = k;
			_waitKey = 0;
			Refresh();
			return;
		}
	}
}
