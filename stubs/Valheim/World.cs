// Stand-in for Valheim's world: Game, biomes, weather, global keys, locations, rune stones, camera and input.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates Valheim's world layer with simplified state so the rest of the program can run without
/// the game. Game, ZoneSystem, EnvMan, GameCamera and AudioMan each set a static instance in Awake,
/// and the others read it. Biomes depend only on the distance from the world centre. EnvMan maps
/// the biome under the local player to a weather entry, unless a forced environment name is set.
/// Global keys go through ZRoutedRpc to the server, which sends the whole list back to every peer;
/// with no ZRoutedRpc they are stored locally in lower case. PlayerController and GameCamera read
/// ZInput, a table of fixed key names over Unity's legacy Input.
/// </summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public enum GlobalKeys
{
    PlayerDamage, EnemyDamage, ResourceRate, StaminaRate, MoveStaminaRate, StaminaRegenRate, SkillGainRate, SkillReductionRate,
    EnemySpeedSize, EnemyLevelUpRate, PlayerEvents, Fire, DeathPenalty, NoPortals, NoBossPortals, DungeonBuild, TeleportAll,
    PassiveMobs, NoMap, NoCraftCost, NoBuildCost, NoWorkbench, AllPiecesUnlocked, AllRecipesUnlocked, WorldLevel, WorldLevelLockedTools,
    Preset, NonServerOption, EnemyLevelUpRateStep
}

public struct GameVersion
{
    public int m_major, m_minor, m_patch;
    public GameVersion(int major, int minor, int patch) { m_major = major; m_minor = minor; m_patch = patch; }
    public override string ToString() { return m_major + "." + m_minor + "." + m_patch; }
}

public static class Version
{
    public static GameVersion CurrentVersion { get; } = new GameVersion(0, 220, 5);
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) { return GetPrefabName(go.name); }

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOfAny(new[] { '(', ' ' });
        return i >= 0 ? name.Substring(0, i) : name;
    }
}

public class PlayerProfile
{
    readonly string m_playerName;
    readonly long m_playerID;

    public PlayerProfile(string name)
    {
        m_playerName = name;
        m_playerID = ((long)name.GetStableHashCode() & 0x7fffffffL) + 1L;
    }

    public string GetName() { return m_playerName; }
    public long GetPlayerID() { return m_playerID; }

    // The character file, characters/<name>.fch under the game's save folder: the player's data as a package.
    byte[] m_playerData;
    string FilePath() { return System.IO.Path.Combine(Application.persistentDataPath, "characters", m_playerName + ".fch"); }

    public bool Load()
    {
        if (!System.IO.File.Exists(FilePath())) return false;
        m_playerData = System.IO.File.ReadAllBytes(FilePath());
        return true;
    }

    public void Save()
    {
        if (m_playerData == null) return;
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath()));
        System.IO.File.WriteAllBytes(FilePath(), m_playerData);
    }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static string m_playerName = "Viking";
    PlayerProfile m_playerProfile;

    void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(m_playerName);
        m_playerProfile.Load();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    // Quitting saves the character into its profile file, as the game's shutdown does.
    void OnApplicationQuit() { SavePlayerProfile(); }

    public void SavePlayerProfile()
    {
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (ZoneSystem.instance == null) new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
    }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    public Player SpawnPlayer(Vector3 pos)
    {
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), pos, Quaternion.identity);
        var p = go.GetComponent<Player>();
        p.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        m_playerProfile.LoadPlayerData(p);
        Player.m_localPlayer = p;
        ZNet.instance.SetCharacterID(p.GetZDOID());
        return p;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }

    public static Biome FindBiome(Vector3 point) { return (WorldGenerator.instance ?? new WorldGenerator()).GetBiome(point); }
}

// The world is flat ground (y = 0) in rings around the centre: the farther out, the harder the biome.
public class WorldGenerator
{
    public static WorldGenerator instance;

    public Heightmap.Biome GetBiome(Vector3 p) { return GetBiome(p.x, p.z); }

    /// <summary>
    /// Biomes here are plain rings by radius alone, unlike Valheim, whose biome map varies with
    /// noise. For example (0, 1500) gives r = 1500 and Black Forest, while (0, 7000) gives Deep
    /// North and (0, -7000) gives Ash Lands, because only the sign of the z coordinate splits the
    /// outer ring.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        if (r > 10000f) return Heightmap.Biome.Ocean;
        if (r > 6000f) return wy > 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
        if (r > 5000f) return Heightmap.Biome.Mistlands;
        if (r > 4000f) return Heightmap.Biome.Plains;
        if (r > 3000f) return Heightmap.Biome.Mountain;
        if (r > 2000f) return Heightmap.Biome.Swamp;
        if (r > 1000f) return Heightmap.Biome.BlackForest;
        return Heightmap.Biome.Meadows;
    }

    /// <summary>
    /// Ground height is always zero in this stub and ignores both coordinates, unlike Valheim,
    /// which computes terrain height from the world seed.
    /// </summary>
    public float GetHeight(float wx, float wy) { return 0f; }
}

public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet, m_isCold, m_alwaysDark;
}

// Weather: a forced environment (console "env"), else the biome's own around the local player; days of 30 minutes.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800L;
    public List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear" },
        new EnvSetup { m_name = "Rain", m_isWet = true },
        new EnvSetup { m_name = "LightRain", m_isWet = true },
        new EnvSetup { m_name = "ThunderStorm", m_isWet = true },
        new EnvSetup { m_name = "Misty" },
        new EnvSetup { m_name = "SwampRain", m_isWet = true },
        new EnvSetup { m_name = "Snow", m_isCold = true },
        new EnvSetup { m_name = "SnowStorm", m_isCold = true },
        new EnvSetup { m_name = "Mistlands_clear", m_alwaysDark = false },
        new EnvSetup { m_name = "Ashlands_ashrain" },
        new EnvSetup { m_name = "Twilight_Snow", m_isCold = true },
    };
    public string m_forceEnv = "";

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void SetForceEnvironment(string env) { m_forceEnv = env ?? ""; }
    public EnvSetup GetEnv(string name) { return m_environments.Find(e => e.m_name.Equals(name, StringComparison.OrdinalIgnoreCase)); }

    public EnvSetup GetCurrentEnvironment()
    {
        var forced = m_forceEnv.Length > 0 ? GetEnv(m_forceEnv) : null;
        if (forced != null) return forced;
        var p = Player.m_localPlayer;
        switch (p != null ? Heightmap.FindBiome(p.transform.position) : Heightmap.Biome.Meadows)
        {
            case Heightmap.Biome.Swamp: return GetEnv("SwampRain");
            case Heightmap.Biome.Mountain: return GetEnv("Snow");
            case Heightmap.Biome.Mistlands: return GetEnv("Mistlands_clear");
            case Heightmap.Biome.AshLands: return GetEnv("Ashlands_ashrain");
            case Heightmap.Biome.DeepNorth: return GetEnv("Twilight_Snow");
            default: return GetEnv("Clear");
        }
    }

    public float GetDayFraction()
    {
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        return (float)(t % m_dayLengthSec / m_dayLengthSec);
    }

    public static bool IsWet() { return instance != null && instance.GetCurrentEnvironment().m_isWet; }
    public static bool IsCold() { return instance != null && instance.GetCurrentEnvironment().m_isCold; }
    public static bool IsDaylight() { return instance != null && !instance.GetCurrentEnvironment().m_alwaysDark && !IsNight(); }

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public string m_prefabName = "";
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;
    /// <summary>
    /// This stub puts the water level at -1, below the flat ground at 0, so no ground is under
    /// water; Valheim's ZoneSystem uses a water level of 30.
    /// </summary>
    public float m_waterLevel = -1f;
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    readonly HashSet<string> m_globalKeys = new HashSet<string>();

    void Awake()
    {
        instance = this;
        if (WorldGenerator.instance == null) WorldGenerator.instance = new WorldGenerator();
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Register<string>("SetGlobalKey", RPC_SetGlobalKey);
        ZRoutedRpc.instance.Register<string>("RemoveGlobalKey", RPC_RemoveGlobalKey);
        ZRoutedRpc.instance.Register<ZPackage>("GlobalKeys", RPC_GlobalKeys);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public void AddLocation(string prefabName, Vector3 pos)
    {
        var key = new Vector2i(Mathf.FloorToInt(pos.x / 64f), Mathf.FloorToInt(pos.z / 64f));
        m_locationInstances[key] = new LocationInstance { m_location = new ZoneLocation { m_prefabName = prefabName }, m_position = pos };
    }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name.ToLowerInvariant()); }
    public bool GetGlobalKey(GlobalKeys key) { return GetGlobalKey(key.ToString()); }
    public void SetGlobalKey(GlobalKeys key) { SetGlobalKey(key.ToString()); }

    // Keys live on the server, which tells every peer the new list.
    public void SetGlobalKey(string name)
    {
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC("SetGlobalKey", name);
        else m_globalKeys.Add(name.ToLowerInvariant());
    }

    public void RemoveGlobalKey(string name)
    {
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC("RemoveGlobalKey", name);
        else m_globalKeys.Remove(name.ToLowerInvariant());
    }

    void RPC_SetGlobalKey(long sender, string name)
    {
        if (!ZNet.instance.IsServer()) return;
        m_globalKeys.Add(name.ToLowerInvariant());
        SendGlobalKeys();
    }

    void RPC_RemoveGlobalKey(long sender, string name)
    {
        if (!ZNet.instance.IsServer()) return;
        m_globalKeys.Remove(name.ToLowerInvariant());
        SendGlobalKeys();
    }

    void SendGlobalKeys()
    {
        var pkg = new ZPackage();
        pkg.Write(m_globalKeys.Count);
        foreach (var k in m_globalKeys) pkg.Write(k);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "GlobalKeys", pkg);
    }

    void RPC_GlobalKeys(long sender, ZPackage pkg)
    {
        if (ZNet.instance.IsServer()) return;
        m_globalKeys.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_globalKeys.Add(pkg.ReadString());
    }
}

/// <summary>
/// This stub has no members, unlike Valheim's ward component of this name, which protects an area
/// around it.
/// </summary>
public class PrivateArea : MonoBehaviour
{
}

public class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class RandomRuneText
    {
        public string m_topic = "", m_text = "";
    }

    public string m_name = "$piece_lore";
    public string m_topic = "", m_text = "";
    public List<RandomRuneText> m_randomTexts = new List<RandomRuneText>();

    public string GetHoverText() { return GetHoverName() + "\n[E] $piece_rune_read"; }
    public string GetHoverName() { return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        string topic = m_topic, text = m_text;
        if (m_randomTexts.Count > 0)
        {
            var t = m_randomTexts[UnityEngine.Random.Range(0, m_randomTexts.Count)];
            topic = t.m_topic;
            text = t.m_text;
        }
        if (TextViewer.instance != null) TextViewer.instance.ShowText(TextViewer.Style.Rune, topic, text, true);
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixerGroup m_guiMixer;

    void Awake() { instance = this; }
}

// The camera sits at the local player's eye and looks where the player looks.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_shake;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void AddShake(Vector3 point, float range, float strength, bool continous = false)
    {
        var p = Player.m_localPlayer;
        float d = p != null ? Vector3.Distance(point, p.transform.position) : 0f;
        if (d > range) return;
        m_shake = Mathf.Max(m_shake, strength * (1f - d / range));
    }

    void LateUpdate()
    {
        m_shake = Mathf.Max(0f, m_shake - Time.deltaTime * 2f);
        var p = Player.m_localPlayer;
        if (p != null)
        {
            transform.position = p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;
            transform.rotation = Quaternion.LookRotation(p.GetLookDir());
        }
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || InventoryGui.IsVisible() || global::Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
            || (TextViewer.instance != null && TextViewer.instance.IsVisible()) || Player.m_localPlayer == null;
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

// Moves and turns the local player from ZInput, attacks and uses what the crosshair rests on.
public class PlayerController : MonoBehaviour
{
    public float m_mouseSens = 2f;
    Player m_character;
    float m_yaw, m_pitch;

    void Awake() { m_character = GetComponent<Player>(); m_yaw = transform.eulerAngles.y; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TakeInput()
    {
        return (Chat.instance == null || !Chat.instance.HasFocus()) && !global::Console.IsVisible() && !Menu.IsVisible()
            && !InventoryGui.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen() && (TextViewer.instance == null || !TextViewer.instance.IsVisible());
    }

    void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer || m_character.IsDead()) return;
        if (!TakeInput())
        {
            m_character.SetMoveDir(Vector3.zero);
            return;
        }
        var look = ZInput.GetMouseDelta() * m_mouseSens + ZInput.GetJoyRightStick() * 110f * Time.deltaTime;
        m_yaw += look.x;
        m_pitch = Mathf.Clamp(m_pitch - look.y, -80f, 80f);
        var rot = Quaternion.Euler(m_pitch, m_yaw, 0f);
        m_character.SetLookDir(rot * Vector3.forward);
        m_character.transform.rotation = Quaternion.Euler(0f, m_yaw, 0f);
        var stick = ZInput.GetJoyLeftStick();
        float fwd = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f) + stick.y;
        float side = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f) + stick.x;
        var flat = Quaternion.Euler(0f, m_yaw, 0f);
        var move = flat * new Vector3(side, 0f, fwd);
        m_character.SetMoveDir(move.sqrMagnitude > 1f ? move.normalized : move);
        m_character.SetRun(ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"));
        if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack")) m_character.StartAttack(null, false);
        if (ZInput.GetButtonDown("SecondaryAttack") || ZInput.GetButtonDown("JoySecondaryAttack")) m_character.StartAttack(null, true);
        if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
            m_character.Interact(m_character.GetHoverObject(), false, ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace"));
    }
}

public enum GamepadType { None, Xbox, PS4, PS5, SteamDeck }

// The game's input layer over Unity's Input: named buttons bound to keys, mouse and pad buttons.
public class ZInput
{
    public class ButtonDef
    {
        public KeyCode m_key;
        public string m_path, m_padPath;
        public string GetActionPath(bool gamepad) { return gamepad ? m_padPath : m_path; }
    }

    static ZInput s_instance;
    readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    static int s_frame = -1;
    static bool s_gamepad;

    public static ZInput instance { get { if (s_instance == null) s_instance = new ZInput(); return s_instance; } }

    ZInput()
    {
        // The key bindings are fixed in this string, and buttons are read only through
        // Input.GetKey, unlike Valheim, whose settings let players rebind keys.
        foreach (var b in ("Forward=W Backward=S Left=A Right=D Run=LeftShift Jump=Space Crouch=LeftControl Use=E AltPlace=LeftShift "
            + "Attack=Mouse0 SecondaryAttack=Mouse2 Block=Mouse1 Inventory=Tab Hide=R Map=M Menu=Escape Chat=Return "
            + "Hotbar1=Alpha1 Hotbar2=Alpha2 Hotbar3=Alpha3 Hotbar4=Alpha4 Hotbar5=Alpha5 Hotbar6=Alpha6 Hotbar7=Alpha7 Hotbar8=Alpha8").Split(' '))
        {
            var kv = b.Split('=');
            Add(kv[0], (KeyCode)Enum.Parse(typeof(KeyCode), kv[1]), "<Keyboard>/" + kv[1].ToLowerInvariant(), null);
        }
        foreach (var b in ("JoyButtonA=0=buttonSouth JoyButtonB=1=buttonEast JoyButtonX=2=buttonWest JoyButtonY=3=buttonNorth "
            + "JoyLBumper=4=leftShoulder JoyRBumper=5=rightShoulder JoyBack=6=select JoyStart=7=start JoyLStick=8=leftStickPress "
            + "JoyRStick=9=rightStickPress JoyDPadUp=10=dpad/up JoyDPadDown=11=dpad/down JoyDPadLeft=12=dpad/left JoyDPadRight=13=dpad/right "
            + "JoyLTrigger=14=leftTrigger JoyRTrigger=15=rightTrigger JoyAltKeys=4=leftShoulder JoyUse=2=buttonWest JoyAttack=15=rightTrigger "
            + "JoySecondaryAttack=5=rightShoulder JoyRun=8=leftStickPress JoyAltPlace=4=leftShoulder").Split(' '))
        {
            var p = b.Split('=');
            Add(p[0], KeyCode.JoystickButton0 + int.Parse(p[1]), null, "<Gamepad>/" + p[2]);
        }
    }

    void Add(string name, KeyCode key, string path, string padPath)
    {
        m_buttons[name] = new ButtonDef { m_key = key, m_path = path ?? "", m_padPath = padPath ?? "" };
    }

    public ButtonDef GetButtonDef(string name) { return m_buttons.TryGetValue(name, out ButtonDef d) ? d : null; }

    static KeyCode Key(string name)
    {
        var d = instance.GetButtonDef(name);
        return d != null ? d.m_key : KeyCode.None;
    }

    // The last device used decides whether the pad is active.
    static void Track()
    {
        if (s_frame == Time.frameCount) return;
        s_frame = Time.frameCount;
        bool pad = RawStick("JoyLStick").sqrMagnitude > 0.01f || RawStick("JoyRStick").sqrMagnitude > 0.01f;
        for (var k = KeyCode.JoystickButton0; k <= KeyCode.JoystickButton19 && !pad; k++) pad = Input.GetKey(k);
        if (pad) s_gamepad = true;
        else if (Input.anyKey || Input.GetAxis("Mouse X") != 0f || Input.GetAxis("Mouse Y") != 0f) s_gamepad = false;
    }

    static Vector2 RawStick(string stick) { return new Vector2(Input.GetAxis(stick + "X"), Input.GetAxis(stick + "Y")); }

    public static GamepadType ConnectedGamepadType
    {
        get
        {
            foreach (var n in Input.GetJoystickNames())
            {
                if (string.IsNullOrEmpty(n)) continue;
                if (n.Contains("DualSense")) return GamepadType.PS5;
                if (n.Contains("DualShock") || n.Contains("Wireless Controller")) return GamepadType.PS4;
                return GamepadType.Xbox;
            }
            return GamepadType.None;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsGamepadActive() { Track(); return s_gamepad; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsMouseActive() { Track(); return !s_gamepad; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) { Track(); return Input.GetKey(Key(name)); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) { Track(); return Input.GetKeyDown(Key(name)); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) { Track(); return Input.GetKeyUp(Key(name)); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) { return Input.GetKey(key); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButton(int button) { return Input.GetMouseButton(button); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseDelta() { return new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() { return Input.mouseScrollDelta.y; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetJoyLeftStick() { Track(); return RawStick("JoyLStick"); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetJoyRightStick() { Track(); return RawStick("JoyRStick"); }
}
