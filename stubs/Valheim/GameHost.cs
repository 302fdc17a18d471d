// Stand-in for the game's start-up: what Valheim's scenes hold, made in code for the example and the tests.
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds in code a menu scene and then a game scene. Boot must run before StartWorld. Boot creates
/// ObjectDB and ZNetScene on inactive objects so that Vanilla.Build can fill them before
/// SetActive(true) lets Unity run their Awake. The slot and settings templates sit under inactive
/// holders, so their components never wake. The HUD root starts hidden and is kept in s_hud until
/// StartWorld shows it and hides the menu. StartWorld then gives the player a fixed kit and equips
/// the club, and on a server spawns nearby objects. Spawn returns null when there is no ZNetScene
/// instance, the prefab is unknown or it has no Character. Kill deals 1e10 damage, credited to the
/// local player.
/// </summary>
public static class GameHost
{
    static GameObject s_hud;

    // The menu scene: prefabs in ObjectDB and ZNetScene, the console, the HUD parts and the main menu shown.
    public static void Boot()
    {
        // A game that starts has its dev commands off.
        Terminal.m_cheat = false;
        Vanilla.Build(Make<ObjectDB>("_ObjectDB", out GameObject dbGo), Make<ZNetScene>("_NetScene", out GameObject sceneGo));
        dbGo.SetActive(true);
        sceneGo.SetActive(true);
        new GameObject("_AudioMan").AddComponent<AudioMan>();
        new GameObject("_Console").AddComponent<global::Console>();
        new GameObject("_Chat").AddComponent<Chat>();
        new GameObject("_DamageText").AddComponent<DamageText>();
        new GameObject("_Tutorial").AddComponent<Tutorial>();
        BuildGui();
        BuildMenu();
    }

    static T Make<T>(string name, out GameObject go) where T : Component
    {
        go = new GameObject(name);
        go.SetActive(false);
        return go.AddComponent<T>();
    }

    static void BuildGui()
    {
        var canvas = GameUi.Canvas("GUI", 0).transform;
        var msg = canvas.gameObject.AddComponent<MessageHud>();
        msg.m_messageText = GameUi.Label("TopLeftMessage", canvas, new Vector2(-700f, 450f), new Vector2(500f, 40f), "");
        msg.m_messageCenterText = GameUi.Label("CenterMessage", canvas, new Vector2(0f, 200f), new Vector2(800f, 60f), "", 24);

        var hudRoot = GameUi.Rect("hudroot", canvas, Vector2.zero, new Vector2(1920f, 1080f));
        hudRoot.gameObject.SetActive(false);
        s_hud = hudRoot.gameObject;
        var hud = hudRoot.gameObject.AddComponent<Hud>();
        var health = GameUi.Bar("healthbar", hudRoot, new Vector2(-800f, -450f), new Color(0.8f, 0.15f, 0.1f), out hud.m_healthText);
        hud.m_healthBarFast = health;
        hud.SetHealthBarRoot(health.GetComponent<RectTransform>());
        hud.m_staminaBar = GameUi.Bar("staminabar", hudRoot, new Vector2(0f, -450f), new Color(1f, 0.8f, 0.1f), out hud.m_staminaText);
        hud.m_eitrBarFast = GameUi.Bar("eitrbar", hudRoot, new Vector2(-800f, -420f), new Color(0.6f, 0.3f, 1f, 0.6f), out hud.m_eitrText);
        hud.m_eitrBarRoot = hud.m_eitrBarFast.GetComponent<RectTransform>();
        hud.m_statusEffectTemplate = GameUi.Rect("StatusEffectTemplate", hudRoot, new Vector2(700f, 450f), new Vector2(48f, 48f));
        GameUi.Rect("Icon", hud.m_statusEffectTemplate, Vector2.zero, new Vector2(48f, 48f)).gameObject.AddComponent<Image>();
        GameUi.Label("Name", hud.m_statusEffectTemplate, new Vector2(0f, 34f), new Vector2(120f, 20f), "", 14);
        GameUi.Label("TimeText", hud.m_statusEffectTemplate, new Vector2(0f, -30f), new Vector2(60f, 20f), "", 14);
        hud.m_statusEffectTemplate.gameObject.SetActive(false);
        hud.m_statusEffects = GameUi.Label("StatusEffects", hudRoot, new Vector2(600f, 400f), new Vector2(600f, 40f), "");
        hud.m_gpRoot = GameUi.Rect("GuardianPower", hudRoot, new Vector2(-600f, -450f), new Vector2(64f, 64f));
        hud.m_hoverName = GameUi.Label("HoverName", hudRoot, new Vector2(0f, -60f), new Vector2(600f, 60f), "");

        var invRoot = GameUi.Rect("Inventory_screen", canvas, Vector2.zero, new Vector2(1200f, 700f));
        invRoot.gameObject.SetActive(false);
        var inv = canvas.gameObject.AddComponent<InventoryGui>();
        inv.m_root = invRoot.gameObject;
        inv.m_contents = GameUi.Label("Contents", invRoot, new Vector2(0f, 200f), new Vector2(1100f, 200f), "");
        inv.m_recipeName = GameUi.Label("RecipeName", invRoot, new Vector2(300f, 0f), new Vector2(400f, 40f), "", 22);
        inv.m_recipeDecription = GameUi.Label("RecipeDescription", invRoot, new Vector2(300f, -60f), new Vector2(400f, 120f), "");
        inv.m_craftingStationName = GameUi.Label("StationName", invRoot, new Vector2(-300f, 300f), new Vector2(400f, 40f), "", 24);
        inv.m_craftButton = GameUi.Button("CraftButton", invRoot, new Vector2(300f, -200f), "Craft");
        inv.m_playerGrid = GameUi.Rect("PlayerGrid", invRoot, new Vector2(-300f, -100f), new Vector2(560f, 280f)).gameObject.AddComponent<InventoryGrid>();
        inv.m_playerGrid.m_elementPrefab = SlotPrefab();
        var res = GameUi.Rect("res_0", invRoot, new Vector2(300f, -140f), new Vector2(64f, 64f));
        GameUi.Rect("res_icon", res, new Vector2(0f, 8f), new Vector2(40f, 40f)).gameObject.AddComponent<Image>();
        GameUi.Label("res_name", res, new Vector2(0f, -20f), new Vector2(64f, 16f), "", 12);
        GameUi.Label("res_amount", res, new Vector2(0f, -34f), new Vector2(64f, 16f), "", 14);
        inv.m_recipeRequirementList = new[] { res.gameObject };

        var viewer = GameUi.Rect("TextViewer", canvas, Vector2.zero, new Vector2(900f, 500f)).gameObject.AddComponent<TextViewer>();
        viewer.m_topic = GameUi.Label("Topic", viewer.transform, new Vector2(0f, 200f), new Vector2(800f, 50f), "", 28);
        viewer.m_text = GameUi.Label("Text", viewer.transform, Vector2.zero, new Vector2(800f, 300f), "");
    }

    // The inventory grid's slot: icon, amount and quality texts, selection frame, equipped mark, hover tooltip, button.
    static GameObject SlotPrefab()
    {
        var holder = new GameObject("_GridPrefabs");
        holder.SetActive(false);
        var slot = GameUi.Rect("InventoryElement", holder.transform, Vector2.zero, new Vector2(64f, 64f));
        slot.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
        var e = slot.gameObject.AddComponent<InventoryElement>();
        e.m_button = slot.gameObject.AddComponent<Button>();
        e.m_selected = GameUi.Rect("selected", slot, Vector2.zero, new Vector2(70f, 70f)).gameObject;
        e.m_icon = GameUi.Rect("icon", slot, Vector2.zero, new Vector2(56f, 56f)).gameObject.AddComponent<Image>();
        e.m_equiped = GameUi.Rect("equiped", slot, Vector2.zero, new Vector2(64f, 64f)).gameObject.AddComponent<Image>();
        e.m_amount = GameUi.Label("amount", slot, new Vector2(0f, -22f), new Vector2(60f, 20f), "", 14);
        e.m_quality = GameUi.Label("quality", slot, new Vector2(22f, 22f), new Vector2(20f, 20f), "", 14);
        e.m_tooltip = slot.gameObject.AddComponent<UITooltip>();
        e.m_tooltip.m_tooltipPrefab = GameUi.Rect("InventoryTooltip", holder.transform, Vector2.zero, new Vector2(300f, 200f)).gameObject;
        return slot.gameObject;
    }

    static void BuildMenu()
    {
        var root = GameUi.Canvas("Menu", 10).transform;
        var menu = root.gameObject.AddComponent<Menu>();
        var dialog = GameUi.Rect("MenuRoot", root, Vector2.zero, new Vector2(400f, 400f));
        menu.m_root = dialog.gameObject;
        menu.m_continueButton = GameUi.Button("Continue", dialog, new Vector2(0f, 100f), "Continue");
        menu.SetSettingsButton(GameUi.Button("Settings", dialog, new Vector2(0f, 50f), "Settings"));
        GameUi.Button("Logout", dialog, new Vector2(0f, 0f), "Logout");

        var holder = new GameObject("_MenuPrefabs");
        holder.SetActive(false);
        var settings = GameUi.Rect("Settings", holder.transform, Vector2.zero, new Vector2(1000f, 700f));
        settings.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.08f, 0.06f, 0.95f);
        GameUi.Label("Title", settings, new Vector2(0f, 300f), new Vector2(400f, 50f), "Settings", 30);
        var bottom = GameUi.Rect("Bottom", settings, new Vector2(0f, -300f), new Vector2(1000f, 60f));
        var s = settings.gameObject.AddComponent<Settings>();
        s.SetBackButton(GameUi.Button("Back", bottom, new Vector2(300f, 0f), "Back"));
        menu.m_settingsPrefab = settings.gameObject;
    }

    // The game scene: network, weather, zones, the local player and a few things nearby.
    public static Player StartWorld(string playerName, bool server = true)
    {
        ZNet.m_isServer = server;
        Game.m_playerName = playerName;
        new GameObject("_ZNet").AddComponent<ZNet>();
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        new GameObject("_GameCamera").AddComponent<GameCamera>();
        var game = new GameObject("_Game").AddComponent<Game>();
        if (Menu.instance != null) Menu.instance.Hide();
        if (s_hud != null) s_hud.SetActive(true);
        var player = game.SpawnPlayer(Vector3.zero);
        foreach (var kv in new[] { "Club:1", "Hammer:1", "HelmetLeather:1", "ArmorLeatherChest:1", "StaffFireball:1", "Raspberry:5", "QueensJam:3",
            "MeadHealthMinor:2", "Wood:30", "Stone:30", "Flint:10", "Resin:20", "GreydwarfEye:6", "TrophyEikthyr:1", "TrophyGreydwarf:2" })
        {
            var p = kv.Split(':');
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(p[0]), int.Parse(p[1]));
        }
        player.EquipItem(player.GetInventory().GetItem("$item_club"));
        ZoneSystem.instance.AddLocation("WoodHouse1", new Vector3(60f, 0f, 40f));
        if (!server) return player;   // a client gets the world's things from the server
        Spawn("piece_workbench", new Vector3(-4f, 0f, 0f));
        Spawn("RuneStone_Meadows", new Vector3(0f, 0f, 2.5f));
        Spawn("TreasureChest_meadows", new Vector3(3f, 0f, 1.5f));
        Spawn("Greydwarf", new Vector3(14f, 0f, 12f));
        Spawn("Skeleton", new Vector3(-16f, 0f, 10f));
        Spawn("Draugr", new Vector3(0f, 0f, -20f), 2);
        Spawn("Deer", new Vector3(20f, 0f, -6f));
        return player;
    }

    public static GameObject SpawnObject(string prefab, Vector3 pos)
    {
        var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        return pf != null ? Object.Instantiate(pf, pos, Quaternion.identity) : null;
    }

    public static Character Spawn(string prefab, Vector3 pos, int level = 1)
    {
        var go = SpawnObject(prefab, pos);
        var c = go != null ? go.GetComponent<Character>() : null;
        if (c != null && level > 1) c.SetLevel(level);
        return c;
    }

    // A blow past any health, dealt by the local player, so the game's death and the plug-in's kill credit both run.
    public static void Kill(Character c)
    {
        if (c == null || c.IsDead()) return;
        var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = Vector3.forward };
        hit.m_damage.m_damage = 1e10f;
        hit.SetAttacker(Player.m_localPlayer);
        c.Damage(hit);
    }
}
