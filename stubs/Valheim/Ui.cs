// Stand-in for Valheim's interface: console, chat, messages, damage texts, tutorials, localisation, menus, HUD, inventory window.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

// Builds the plain UI objects the game's screens are made of.
public static class GameUi
{
    // The frame a window closed on its key, so the same press does not open the menu too.
    public static int m_closedFrame = -1;

    public static RectTransform Rect(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = go.GetComponent<RectTransform>();
        if (parent != null) rt.SetParent(parent, false);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    public static Canvas Canvas(string name, int order)
    {
        var rt = Rect(name, null, Vector2.zero, new Vector2(1920f, 1080f));
        var c = rt.gameObject.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = order;
        rt.gameObject.AddComponent<CanvasScaler>();
        rt.gameObject.AddComponent<GraphicRaycaster>();
        return c;
    }

    public static Text Label(string name, Transform parent, Vector2 pos, Vector2 size, string text, int fontSize = 18)
    {
        var t = Rect(name, parent, pos, size).gameObject.AddComponent<Text>();
        t.text = text;
        t.fontSize = fontSize;
        t.color = new Color(0.93f, 0.89f, 0.8f);
        return t;
    }

    public static Button Button(string name, Transform parent, Vector2 pos, string label)
    {
        var rt = Rect(name, parent, pos, new Vector2(240f, 40f));
        rt.gameObject.AddComponent<Image>().color = new Color(0.25f, 0.2f, 0.15f, 0.9f);
        var b = rt.gameObject.AddComponent<Button>();
        rt.gameObject.AddComponent<ButtonSfx>().m_sfxPrefab = Vanilla.Get("sfx_gui_button");
        Label("Text", rt, Vector2.zero, rt.sizeDelta, label, 20).alignment = TextAnchor.MiddleCenter;
        return b;
    }

    public static GuiBar Bar(string name, Transform parent, Vector2 pos, Color color, out Text value)
    {
        var root = Rect(name, parent, pos, new Vector2(200f, 20f));
        root.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
        var fill = Rect("bar", root, Vector2.zero, new Vector2(200f, 20f));
        fill.gameObject.AddComponent<Image>().color = color;
        var bar = root.gameObject.AddComponent<GuiBar>();
        bar.m_bar = fill;
        bar.m_width = 200f;
        bar.m_originalColor = color;
        value = Label("Text", root, Vector2.zero, root.sizeDelta, "", 16);
        return bar;
    }
}

public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat, OnlyServer, IsSecret;
        readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            commands[Command] = this;
        }

        public bool IsValid(Terminal context) { return (!IsCheat || m_cheat) && (!OnlyServer || ZNet.instance == null || ZNet.instance.IsServer()); }
        public void RunAction(ConsoleEventArgs args) { m_action(args); }
    }

    public static bool m_cheat;
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    static bool m_terminalInitialized;
    public readonly List<string> m_chatBuffer = new List<string>();
    protected bool m_focused;

    protected virtual void Awake() { InitTerminal(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the commands", a =>
        {
            foreach (var c in commands.Values) if (!c.IsSecret) a.Context.AddString(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("devcommands", "Toggles cheats", a =>
        {
            m_cheat = !m_cheat;
            a.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("god", "Toggles god mode", a =>
        {
            var p = Player.m_localPlayer;
            if (p != null) { p.m_godMode = !p.m_godMode; a.Context.AddString("God mode: " + p.m_godMode); }
        }, true);
        new ConsoleCommand("env", "[name] forces an environment", a =>
        {
            if (EnvMan.instance == null) return;
            EnvMan.instance.SetForceEnvironment(a.Length > 1 ? a[1] : "");
            a.Context.AddString("Environment: " + EnvMan.instance.GetCurrentEnvironment().m_name);
        }, true);
        new ConsoleCommand("skiptime", "[seconds] moves the world's clock on (240 if none)", a =>
        {
            if (ZNet.instance == null) return;
            double by = a.Length > 1 ? double.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture) : 240.0;
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + by);
            a.Context.AddString("Skipping " + by + "s");
        }, true);
        new ConsoleCommand("setkey", "[name] sets a global key", a =>
        {
            if (a.Length > 1 && ZoneSystem.instance != null) { ZoneSystem.instance.SetGlobalKey(a[1]); a.Context.AddString("Setting global key " + a[1]); }
        }, true);
        new ConsoleCommand("removedrops", "Removes the items lying on the ground", a =>
        {
            int n = 0;
            foreach (var d in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
                if (d.GetComponent<ZNetView>() is ZNetView v && v.IsValid()) { ZNetScene.instance.Destroy(d.gameObject); n++; }
            a.Context.AddString("Removed item drops: " + n);
        }, true);
    }

    public bool HasFocus() { return m_focused; }

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 200) m_chatBuffer.RemoveAt(0);
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        AddString(text);
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand cmd))
        {
            if (!silentFail) AddString("Unknown command " + args[0]);
            return;
        }
        if (!skipAllowedCheck && !cmd.IsValid(this)) { AddString("'" + text + "' is not valid in the current context."); return; }
        cmd.RunAction(args);
    }
}

public class Console : Terminal
{
    public static Console instance;
    bool m_visible;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    /// <summary>
    /// Nothing in this stub ever sets m_visible to true, so this always returns false and the
    /// console never counts as open. In the game, the console can be opened and this reports
    /// whether it is showing.
    /// </summary>
    public static bool IsVisible() { return instance != null && instance.m_visible; }
}

public class Chat : Terminal
{
    public static Chat instance;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }
}

public static class TextInput
{
    /// <summary>
    /// This always returns false in this stub, so no text-input dialog ever counts as open. In the
    /// game, it reports whether that dialog is currently shown.
    /// </summary>
    public static bool IsVisible() { return false; }
}

public static class Minimap
{
    public static bool m_largeOpen;
    /// <summary>
    /// Here the open state is only the m_largeOpen flag, which other code sets. The game's minimap
    /// tracks its own large-map window instead.
    /// </summary>
    public static bool IsOpen() { return m_largeOpen; }
}

public class Localization
{
    static Localization s_instance;
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    static readonly Regex Word = new Regex(@"\$[A-Za-z0-9_]+");
    string m_language = "English";

    public static Localization instance { get { if (s_instance == null) s_instance = new Localization(); return s_instance; } }

    Localization()
    {
        // The translations here are this fixed English list, the skill names and any words added
        // later through AddWord. The game reads its words from language files instead.
        foreach (var kv in new[] { "KEY_Use=E", "KEY_AltPlace=Shift", "KEY_Attack=Mouse 1", "msg_added=Added", "msg_youdied=You died",
            "msg_skillup=Skill improved", "msg_isfull=You can't eat any more", "msg_nomore=You can't eat more", "msg_cantconsume=You can't consume this now",
            "msg_stamina=Not enough stamina", "hud_eitrrequired=Not enough eitr", "msg_missingstation=Requires a crafting station",
            "msg_missingrequirement=Missing requirements", "piece_lore=Runestone", "piece_rune_read=Read", "piece_container_open=Open",
            "inventory_pickup=Pick up" })
        {
            int i = kv.IndexOf('=');
            m_translations[kv.Substring(0, i)] = kv.Substring(i + 1);
        }
        foreach (Skills.SkillType t in Enum.GetValues(typeof(Skills.SkillType))) m_translations["skill_" + t.ToString().ToLowerInvariant()] = t.ToString();
    }

    public string GetSelectedLanguage() { return m_language; }
    /// <summary>
    /// This only stores the name and does not reload the table. Text therefore stays in the
    /// built-in English whatever language is chosen. In the game, changing the language loads that
    /// language's words.
    /// </summary>
    public void SetLanguage(string language) { m_language = language; }
    public void AddWord(string key, string value) { m_translations[key] = value; }
    public bool TryTranslate(string word, out string translated) { return m_translations.TryGetValue(word.TrimStart('$'), out translated); }
    public string Translate(string word) { return TryTranslate(word, out string t) ? t : "[" + word + "]"; }

    public string Localize(string text)
    {
        return string.IsNullOrEmpty(text) ? text : Word.Replace(text, m => Translate(m.Value.Substring(1)));
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_log = new List<string>();
    public Text m_messageText, m_messageCenterText;
    float m_centerUntil, m_topUntil;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// The icon is ignored. A top-left message replaces the current one at once and clears after
    /// four seconds. In the game, top-left messages wait in a queue and are shown with their icon.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string msg = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        m_log.Add(type + ": " + msg);
        var target = type == MessageType.Center ? m_messageCenterText : m_messageText;
        if (target != null) target.text = msg;
        if (type == MessageType.Center) m_centerUntil = Time.time + 4f;
        else m_topUntil = Time.time + 4f;
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_log.Add("Unlock: " + Localization.instance.Localize(topic) + " - " + Localization.instance.Localize(description));
        // The unlock text is shown in the centre at once and logged, with the icon ignored and
        // nothing queued. In the game, unlock messages wait in a queue and take their turn.
        if (m_messageCenterText != null) m_messageCenterText.text = Localization.instance.Localize(topic + "\n" + description);
        m_centerUntil = Time.time + 4f;
    }

    void Update()
    {
        if (m_messageCenterText != null && Time.time > m_centerUntil) m_messageCenterText.text = "";
        if (m_messageText != null && Time.time > m_topUntil) m_messageText.text = "";
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public struct WorldTextInstance
    {
        public TextType m_type;
        public Vector3 m_worldPos;
        public string m_text;
        public float m_time;
    }

    public static DamageText instance;
    public readonly List<WorldTextInstance> m_log = new List<WorldTextInstance>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        var t = TextType.Normal;
        switch (type)
        {
            case HitData.DamageModifier.Immune: case HitData.DamageModifier.Ignore: t = TextType.Immune; break;
            case HitData.DamageModifier.Resistant: case HitData.DamageModifier.VeryResistant: case HitData.DamageModifier.SlightlyResistant: t = TextType.Resistant; break;
            case HitData.DamageModifier.Weak: case HitData.DamageModifier.VeryWeak: case HitData.DamageModifier.SlightlyWeak: t = TextType.Weak; break;
        }
        ShowText(t, pos, dmg, player);
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        ShowText(type, pos, type == TextType.Immune ? "$msg_immune" : Mathf.CeilToInt(dmg).ToString(), player);
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        // Nothing is drawn in the world here; each text is only kept in m_log, up to the last 200.
        // The game shows floating numbers at the position, which then fade.
        m_log.Add(new WorldTextInstance { m_type = type, m_worldPos = pos, m_text = Localization.instance.Localize(text), m_time = Time.time });
        if (m_log.Count > 200) m_log.RemoveAt(0);
    }
}

public class Tutorial : MonoBehaviour
{
    [Serializable]
    public class TutorialText
    {
        public string m_name = "", m_topic = "", m_label = "", m_text = "";
    }

    public static Tutorial instance;
    public List<TutorialText> m_texts = new List<TutorialText>();
    public readonly List<TutorialText> m_shown = new List<TutorialText>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    // Hugin brings the text: it is kept until the example reads it.
    public void ShowText(string name, bool force)
    {
        // The force argument is ignored and no raven appears. A name not found in m_texts is
        // dropped without any message.
        var t = m_texts.Find(x => x.m_name == name);
        if (t != null) m_shown.Add(t);
    }
}

public class TextViewer : MonoBehaviour
{
    public enum Style { Rune, Intro, Raven }

    public static TextViewer instance;
    public Text m_topic, m_text;
    public readonly List<string> m_log = new List<string>();
    bool m_visible;
    int m_openFrame;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public bool IsVisible() { return m_visible; }

    public void ShowText(Style style, string topic, string text, bool autoHide)
    {
        var loc = Localization.instance;
        m_log.Add(style + ": " + loc.Localize(topic) + " - " + loc.Localize(text));
        if (m_topic != null) m_topic.text = loc.Localize(topic);
        if (m_text != null) m_text.text = loc.Localize(text);
        m_visible = true;
        m_openFrame = Time.frameCount;
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        m_visible = false;
        if (m_topic != null) m_topic.text = "";
        if (m_text != null) m_text.text = "";
    }

    void Update()
    {
        if (m_visible && Time.frameCount > m_openFrame && (ZInput.GetButtonDown("Menu") || ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyButtonB")))
        {
            Hide();
            GameUi.m_closedFrame = Time.frameCount;
        }
    }
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";

    /// <summary>
    /// Only the topic is kept; the text, anchor and fixed position are ignored, so no tooltip is
    /// ever shown. The game's tooltip displays the text near the element.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default) { m_topic = topic; }
}

public class GuiScaler : MonoBehaviour
{
    static float m_largeGuiScale = 1f;
}

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_width = 100f, m_changeDelay = 0.5f;
    public bool m_smoothDrain = true, m_smoothFill;
    public Color m_originalColor = Color.white;
    float m_value = 1f, m_maxValue = 1f;

    /// <summary>
    /// The bar jumps to the new width at once. m_smoothDrain, m_smoothFill and m_changeDelay are
    /// never read here, unlike the game's bar, which eases toward the new value.
    /// </summary>
    public void SetValue(float value) { m_value = value; Apply(); }
    public void SetMaxValue(float max) { m_maxValue = Mathf.Max(0.001f, max); Apply(); }
    public void SetWidth(float width) { m_width = width; Apply(); }

    public void SetColor(Color c)
    {
        var img = m_bar != null ? m_bar.GetComponent<Image>() : null;
        if (img != null) img.color = c;
    }

    void Apply()
    {
        if (m_bar != null) m_bar.sizeDelta = new Vector2(m_width * Mathf.Clamp01(m_value / m_maxValue), m_bar.sizeDelta.y);
    }
}

// Plays the click sound of a button.
public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;

    void OnEnable()
    {
        var b = GetComponent<Button>();
        if (b == null) return;
        b.onClick.RemoveListener(OnClick);
        b.onClick.AddListener(OnClick);
    }

    void OnClick() { if (m_sfxPrefab != null) UnityEngine.Object.Instantiate(m_sfxPrefab, transform.position, Quaternion.identity); }
}

public class TombStone : MonoBehaviour
{
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon, m_equiped, m_queued, m_noteleport, m_food, m_dropFocus;
    public Text m_amount, m_quality;
    public GameObject m_selected;
    public UITooltip m_tooltip;
    public Button m_button;
    public GuiBar m_durability;
}

// The inventory window (Tab): the player's items and, when a chest is open, the chest's.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Button m_craftButton;
    public Text m_recipeName, m_recipeDecription, m_craftingStationName, m_contents;
    public InventoryGrid m_playerGrid;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public GameObject m_root;
    Container m_currentContainer;
    bool m_visible;
    int m_openFrame;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    /// <summary>
    /// activeGroup is ignored, and the window shows only a text list of items. The game's item
    /// grids, crafting panel and item dragging do not exist here.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_visible = true;
        m_openFrame = Time.frameCount;
        if (m_root != null) m_root.SetActive(true);
        Refresh();
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        if (m_root != null) m_root.SetActive(false);
    }

    void Refresh()
    {
        if (m_contents == null) return;
        var p = Player.m_localPlayer;
        string s = p != null ? List("$inventory", p.GetInventory()) : "";
        if (m_currentContainer != null) s += "\n" + List(m_currentContainer.GetHoverName(), m_currentContainer.GetInventory());
        m_contents.text = Localization.instance.Localize(s);
    }

    static string List(string title, Inventory inv)
    {
        var parts = new List<string>();
        foreach (var i in inv.GetAllItems()) parts.Add(i.m_shared.m_name + (i.m_stack > 1 ? " x" + i.m_stack : "") + (i.m_equipped ? " (E)" : ""));
        return title + ": " + string.Join(", ", parts);
    }

    void Update()
    {
        if (m_visible)
        {
            Refresh();
            if (Time.frameCount > m_openFrame && (ZInput.GetButtonDown("Menu") || ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonB")))
            {
                Hide();
                GameUi.m_closedFrame = Time.frameCount;
            }
        }
        else if (Player.m_localPlayer != null && !Menu.IsVisible() && !global::Console.IsVisible() && ZInput.GetButtonDown("Inventory")) Show(null);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public RectTransform m_eitrBarRoot, m_statusEffectTemplate, m_gpRoot;
    public GuiBar m_healthBarFast, m_staminaBar, m_eitrBarFast, m_eitrBarSlow;
    public Text m_healthText, m_staminaText, m_eitrText, m_hoverName, m_statusEffects;
    public float m_statusEffectSpacing = 55f;
    RectTransform m_healthBarRoot;
    float m_staminaBarBorderBuffer = 16f;
    static bool s_pieceSelection;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void SetHealthBarRoot(RectTransform rt) { m_healthBarRoot = rt; }
    public static bool IsPieceSelectionVisible() { return s_pieceSelection; }

    void Update()
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        Set(m_healthBarFast, m_healthText, p.GetHealth(), p.GetMaxHealth());
        Set(m_staminaBar, m_staminaText, p.GetStamina(), p.GetMaxStamina());
        Set(m_eitrBarFast, m_eitrText, p.GetEitr(), p.GetMaxEitr());
        if (m_eitrBarRoot != null) m_eitrBarRoot.gameObject.SetActive(p.GetMaxEitr() > 0f);
        var hover = p.GetHoverObject();
        var h = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        if (m_hoverName != null) m_hoverName.text = h != null ? Localization.instance.Localize(h.GetHoverText()) : "";
        if (m_statusEffects != null)
        {
            var names = new List<string>();
            foreach (var se in p.GetSEMan().GetStatusEffects())
                names.Add(Localization.instance.Localize(se.m_name) + (se.m_ttl > 0f ? " " + Mathf.CeilToInt(se.GetRemaningTime()) + "s" : ""));
            m_statusEffects.text = string.Join(", ", names);
        }
    }

    static void Set(GuiBar bar, Text text, float v, float max)
    {
        if (bar != null) { bar.SetMaxValue(max); bar.SetValue(v); }
        if (text != null) text.text = Mathf.CeilToInt(v) + "/" + Mathf.CeilToInt(max);
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root, m_settingsPrefab;
    public Button m_continueButton;
    Button m_settingsButton;
    GameObject m_settingsInstance;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void SetSettingsButton(Button b) { m_settingsButton = b; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (m_settingsButton != null) m_settingsButton.onClick.AddListener(OnSettings);
        if (m_continueButton != null) m_continueButton.onClick.AddListener(Hide);
    }

    public static bool IsVisible() { return instance != null && instance.m_root != null && instance.m_root.activeSelf; }
    public void Show() { if (m_root != null) m_root.SetActive(true); }
    public void Hide() { if (m_root != null) m_root.SetActive(false); }

    public void OnSettings()
    {
        if (m_settingsPrefab == null || m_settingsInstance != null) return;
        m_settingsInstance = UnityEngine.Object.Instantiate(m_settingsPrefab, transform);
        m_settingsInstance.SetActive(true);
    }

    void Update()
    {
        if (ZInput.GetButtonDown("Menu") && GameUi.m_closedFrame != Time.frameCount && m_settingsInstance == null && Player.m_localPlayer != null
            && !InventoryGui.IsVisible() && (TextViewer.instance == null || !TextViewer.instance.IsVisible()))
        {
            if (IsVisible()) Hide();
            else Show();
        }
    }
}

public class Settings : MonoBehaviour
{
    public static Settings instance;
    Button m_backButton;

    public void SetBackButton(Button b) { m_backButton = b; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        if (m_backButton != null) m_backButton.onClick.AddListener(OnBack);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public void OnBack() { UnityEngine.Object.Destroy(gameObject); }
}
