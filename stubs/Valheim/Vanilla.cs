// Stand-in for Valheim's prefab assets: the vanilla items, creatures, pieces, status effects and effects, built as GameObjects.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public static class Vanilla
{
    // name type [key=value ...]; type: M material, C consumable, T trophy, 1/2 one/two-handed, H helmet, A chest, L legs, P cape, U utility, K trinket, O tool.
    // f=health/stamina/eitr/seconds/regen, se=consume effect, a=armour, mv=movement, d=type:amount/..., sk=skill, p=projectile, anim, s=start, h=hit, e=eitr cost.
    static readonly string[] Items =
    {
        "Dandelion M", "Thistle M", "Bloodbag M", "FreezeGland M", "BarleyFlour M", "Barley M", "Sap M", "MushroomJotunPuffs M", "MushroomMagecap M",
        "MushroomSmokePuff M", "Kale M", "Turnip M", "Onion M", "LeatherScraps M", "Resin M", "Bronze M", "Copper M", "Tin M", "SurtlingCore M",
        "Coal M", "Obsidian M", "BlackMetal M", "HardAntler M", "DragonTear M", "Silver M", "Crystal M", "WolfFang M", "Ooze M", "Iron M",
        "Wishbone M", "AncientSeed M", "FineWood M", "YggdrasilWood M", "Stone M", "Flint M", "Wood M", "GreydwarfEye M", "DeerHide M", "TrollHide M",
        "SilverNecklace M", "Coins M",
        "Raspberry C f=7/20/0/600/1", "Blueberries C f=8/25/0/600/1", "Cloudberry C f=13/40/0/900/1", "Honey C f=8/35/0/900/1",
        "Mushroom C f=15/15/0/900/1", "MushroomYellow C f=10/30/0/600/1", "Vineberry C f=30/30/0/1500/2", "Lingonberry C f=20/30/0/900/1",
        "QueensJam C f=14/40/0/1200/2", "CarrotSoup C f=15/45/0/1500/2", "BlackSoup C f=50/17/0/1200/3", "OnionSoup C f=20/60/0/1200/1",
        "Bread C f=23/70/0/1800/2", "TurnipStew C f=18/55/0/1500/2", "Eyescream C f=21/65/0/1500/1", "BloodPudding C f=25/75/0/1800/2",
        "MagicallyStuffedShroom C f=25/12/60/1800/3", "FierySvinstew C f=30/30/85/2400/4",
        "MeadHealthMinor C se=Potion_health_minor", "MeadHealthMedium C se=Potion_health_medium", "MeadHealthMajor C se=Potion_health_major",
        "MeadTasty C se=Potion_tasty", "MeadFrostResist C se=Potion_frostresist",
        "TrophyEikthyr T", "TrophyTheElder T", "TrophyBonemass T", "TrophyDragonQueen T", "TrophyGoblinKing T", "TrophySeekerQueen T", "TrophyFader T",
        "TrophyGreydwarf T", "TrophyDraugr T", "TrophySkeleton T", "TrophyGoblin T", "TrophyFenring T", "TrophyTroll T", "TrophyNeck T", "TrophyDeer T",
        "TrophyWolf T", "TrophySurtling T", "TrophyBlob T", "TrophyWraith T",
        "HelmetLeather H a=2", "ArmorLeatherChest A a=2", "ArmorLeatherLegs L a=2", "CapeDeerHide P a=1",
        "ArmorRagsChest A a=1", "ArmorRagsLegs L a=1",
        "HelmetBronze H a=8 mv=-0.05", "ArmorBronzeChest A a=8 mv=-0.05", "ArmorBronzeLegs L a=8 mv=-0.05",
        "HelmetTrollLeather H a=6", "ArmorTrollLeatherChest A a=6", "ArmorTrollLeatherLegs L a=6", "CapeTrollHide P a=1",
        "HelmetRoot H a=10", "ArmorRootChest A a=10", "ArmorRootLegs L a=10",
        "HelmetIron H a=14 mv=-0.05", "ArmorIronChest A a=14 mv=-0.05", "ArmorIronLegs L a=14 mv=-0.05",
        "HelmetDrake H a=20", "ArmorWolfChest A a=20", "ArmorWolfLegs L a=20", "CapeWolf P a=1",
        "HelmetMage H a=6", "ArmorMageChest A a=6", "ArmorMageLegs L a=6", "CapeFeather P a=1",
        "Club 1 d=blunt:12 sk=Clubs anim=swing_club", "SwordBronze 1 d=slash:35 sk=Swords anim=swing_longsword",
        "AxeStone 1 d=slash:10/chop:15 sk=Axes anim=swing_axe", "PlayerUnarmed 1 d=blunt:6 sk=Unarmed anim=punch",
        "StaffFireball 2 d=fire:60/blunt:20 sk=ElementalMagic e=25 p=staff_fireball_projectile anim=staff_fireball s=sfx_firestaff_launch h=fx_fireball_staff_explosion",
        "StaffIceShards 2 d=frost:12/pierce:12 sk=ElementalMagic e=5 p=staff_iceshard_projectile anim=staff_rapidfire s=sfx_icestaff_start h=fx_iceshard_hit",
        "StaffLightning 2 d=lightning:40 sk=ElementalMagic e=20 p=staff_lightning_projectile anim=staff_lightningshot s=sfx_staff_lightning_charge h=vfx_ColdBall_Hit",
        "StaffClusterbomb 2 d=fire:40/blunt:40 sk=ElementalMagic e=30 p=staff_clusterbomb_projectile anim=staff_fireball s=sfx_staff_grenade_cast h=fx_fireball_staff_explosion",
        "StaffGreenRoots 2 sk=ElementalMagic e=40 anim=staff_summon s=sfx_staff_elder_root_swing",
        "StaffSkeleton 2 sk=BloodMagic e=60 anim=staff_summon s=sfx_skull_summon_skeleton",
        "StaffShield 2 sk=BloodMagic e=40 anim=staff_shield s=vfx_StaffShield",
        "StaffRedTroll 2 sk=BloodMagic e=60 anim=staff_summon s=sfx_staffspiritcaller_summon",
        "Hammer O sk=Clubs", "BeltStrength U", "TrinketBronzeStamina K", "TrinketIronHealth K",
    };

    // name faction health attack-damage height [drop:amount:chance ...] [mods=type:Modifier/...] [boss=key:order:token:Title] [tamed]
    static readonly string[] Creatures =
    {
        "Greyling ForestMonsters 20 slash:5 1 Resin:1:1",
        "Greydwarf ForestMonsters 40 slash:10 1.6 GreydwarfEye:1:1 Resin:1:0.5 TrophyGreydwarf:1:0.05 mods=fire:Weak",
        "Greydwarf_Shaman ForestMonsters 60 poison:8 1.6 GreydwarfEye:1:1 Resin:1:0.5 mods=fire:Weak",
        "Troll ForestMonsters 600 blunt:50 4.5 TrollHide:5:1 TrophyTroll:1:0.5 mods=pierce:Resistant",
        "Neck ForestMonsters 10 slash:5 0.5 TrophyNeck:1:0.1",
        "Deer AnimalsVeg 10 - 1.4 DeerHide:1:1 TrophyDeer:1:0.5",
        "Skeleton Undead 40 slash:20 1.8 TrophySkeleton:1:0.1 mods=blunt:Weak/pierce:Resistant/poison:Immune/spirit:Weak",
        "Skeleton_Friendly Undead 40 slash:20 1.8 mods=blunt:Weak/pierce:Resistant/poison:Immune/spirit:Weak tamed",
        "Draugr Undead 100 slash:30 1.9 TrophyDraugr:1:0.1 mods=poison:Immune/fire:Weak/spirit:Weak",
        "Blob Undead 50 poison:10 1 Ooze:2:1 TrophyBlob:1:0.1 mods=poison:Immune/blunt:Resistant",
        "Wraith Undead 200 slash:40 2.2 TrophyWraith:1:0.05 mods=spirit:Weak/poison:Immune",
        "Surtling Demon 20 fire:20 1 SurtlingCore:1:1 TrophySurtling:1:0.1 mods=fire:Immune/frost:Weak",
        "Wolf MountainMonsters 80 slash:25 1.2 WolfFang:1:1 TrophyWolf:1:0.1 mods=frost:Resistant",
        "Fenring MountainMonsters 300 slash:45 2.4 TrophyFenring:1:0.1 mods=frost:Immune/fire:Weak",
        "Goblin PlainsMonsters 175 slash:50 1.7 TrophyGoblin:1:0.1",
        "Eikthyr Boss 500 lightning:20/pierce:20 3 TrophyEikthyr:1:1 HardAntler:3:1 boss=defeated_eikthyr:1:$enemy_eikthyr:Eikthyr",
        "gd_king Boss 2500 blunt:70 8 TrophyTheElder:1:1 AncientSeed:3:1 mods=fire:Weak boss=defeated_gdking:2:$enemy_gdking:The Elder",
        "Bonemass Boss 5000 blunt:90/poison:40 6 TrophyBonemass:1:1 Wishbone:1:1 mods=poison:Immune/blunt:Weak boss=defeated_bonemass:3:$enemy_bonemass:Bonemass",
        "Dragon Boss 7500 frost:100 6 TrophyDragonQueen:1:1 DragonTear:10:1 mods=frost:Immune boss=defeated_dragon:4:$enemy_dragon:Moder",
        "GoblinKing Boss 10000 fire:120 8 TrophyGoblinKing:1:1 mods=fire:Immune boss=defeated_goblinking:5:$enemy_goblinking:Yagluth",
        "SeekerQueen Boss 12500 pierce:130 5 TrophySeekerQueen:1:1 boss=defeated_queen:6:$enemy_seekerqueen:The Queen",
        "Fader Boss 15000 fire:150 8 TrophyFader:1:1 mods=fire:Immune boss=defeated_fader:7:$enemy_fader:Fader",
    };

    // name class seconds [hr=health regen] [sr=stamina regen] [spd=speed] [mods=type:Modifier] [fx=start effect]
    static readonly string[] Effects =
    {
        "Rested SE_Stats 600 hr=1.5 sr=1.5", "Wet SE_Stats 120 sr=0.85", "Cold SE_Stats 0 sr=0.75", "Freezing SE_Stats 0 hr=0.5 sr=0.5",
        "Burning SE_Burning 5 fx=vfx_Burning", "Poison SE_Burning 10 fx=vfx_Poison", "Spirit SE_Burning 3", "Frost SE_Stats 3 spd=-0.5 fx=vfx_Freezing",
        "Lightning SE_Stats 1", "Smoked SE_Stats 5", "Tared SE_Stats 10 spd=-0.3",
        "Potion_health_minor SE_Stats 10 hr=2", "Potion_health_medium SE_Stats 10 hr=3", "Potion_health_major SE_Stats 10 hr=4",
        "Potion_tasty SE_Stats 600 sr=1.5", "Potion_frostresist SE_Stats 600 mods=frost:Resistant fx=fx_Potion_frostresist",
    };

    // Effect prefabs: the code's vfx_/sfx_/fx_ names and the staffs' projectiles.
    static readonly string Fx =
        "fx_Potion_fireresist fx_Potion_frostresist fx_fenring_icenova fx_fireball_staff_explosion fx_fireskeleton_nova fx_iceshard_hit fx_shaman_protect "
        + "fx_summon_spirit_spawn sfx_FireAddFuel sfx_Frost_Start sfx_OpenPortal sfx_Potion_eitr_minor sfx_Potion_fireresist_Start sfx_Potion_frostresist_Start "
        + "sfx_Potion_health_Start sfx_Potion_health_large sfx_StaffLightning_charge sfx_StaffLightning_fire sfx_WishbonePing_near sfx_bombdynamite_explosion "
        + "sfx_bomblava_fail sfx_dragon_coldbreath_start sfx_dverger_heal_finish sfx_dverger_heal_start sfx_dverger_ice_aoe_start sfx_fader_firebreath_in "
        + "sfx_fader_firewall_fireburst sfx_fader_firewall_start sfx_fader_spawn_meteor_ambience sfx_fader_spawn_meteor_impact sfx_firestaff_launch "
        + "sfx_frozenking_chainflurry_coldvortex sfx_frozenking_frozentwirl_coldvortex sfx_frozenking_spirit_summon sfx_ghost_alert sfx_ghost_attack "
        + "sfx_ghost_idle sfx_greydwarf_shaman_heal sfx_gui_craftitem_workbench_end sfx_ice_destroyed sfx_icestaff_start sfx_imp_fireball_launch "
        + "sfx_malicious_ice_break sfx_offering sfx_shieldgenerator_startup sfx_skull_summon_skeleton sfx_staff_elder_root_swing sfx_staff_grenade_cast "
        + "sfx_staff_lightning_charge sfx_staff_lightning_fire sfx_stafffrostorbs_cast sfx_stafffrostorbs_shield_spawn sfx_staffspiritcaller_cast "
        + "sfx_staffspiritcaller_summon sfx_staffthunderblood_cast sfx_staffthunderblood_thunder sfx_tick_attack_drain sfx_weapons_nature_root "
        + "sfx_wraith_alerted sfx_wraith_attack sfx_wraith_idle sfx_writhan_fizz sfx_skillup sfx_gui_button sfx_build_hammer_wood sfx_hit sfx_death "
        + "vfx_Burning vfx_ColdBall_Hit vfx_Freezing vfx_FrostOrbs vfx_HealthUpgrade vfx_MeadHasty vfx_Poison vfx_Potion_eitr_minor vfx_Potion_health_medium "
        + "vfx_StaffShield vfx_blob_attack vfx_dragon_ice_hit vfx_firetree_regrow vfx_frostarrow_hit vfx_skillup vfx_hit vfx_death DvergerStaffHeal_aoe";

    static GameObject s_root;
    static ObjectDB s_db;
    static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();

    public static GameObject Get(string name) { return name != null && s_prefabs.TryGetValue(name, out GameObject g) ? g : null; }

    static GameObject Make(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        s_prefabs[name] = go;
        return go;
    }

    // "QueensJam" → "Queens jam": the English name the translations give the token.
    static string Pretty(string name) { return Regex.Replace(name.Replace("_", " "), "(?<=[a-z])([A-Z])", m => " " + m.Value.ToLowerInvariant()); }

    static Dictionary<string, string> Args(string[] parts, int from)
    {
        var d = new Dictionary<string, string>();
        for (int i = from; i < parts.Length; i++)
        {
            int eq = parts[i].IndexOf('=');
            d[eq > 0 ? parts[i].Substring(0, eq) : parts[i]] = eq > 0 ? parts[i].Substring(eq + 1) : "";
        }
        return d;
    }

    static HitData.DamageTypes Damage(string spec)
    {
        object boxed = new HitData.DamageTypes();
        if (string.IsNullOrEmpty(spec) || spec == "-") return (HitData.DamageTypes)boxed;
        foreach (var part in spec.Split('/'))
        {
            var kv = part.Split(':');
            typeof(HitData.DamageTypes).GetField("m_" + kv[0]).SetValue(boxed, F(kv[1]));
        }
        return (HitData.DamageTypes)boxed;
    }

    static HitData.DamageModifiers Mods(string spec)
    {
        var m = new HitData.DamageModifiers();
        if (string.IsNullOrEmpty(spec)) return m;
        object boxed = m;
        foreach (var part in spec.Split('/'))
        {
            var kv = part.Split(':');
            typeof(HitData.DamageModifiers).GetField("m_" + kv[0]).SetValue(boxed, Enum.Parse(typeof(HitData.DamageModifier), kv[1]));
        }
        return (HitData.DamageModifiers)boxed;
    }

    static float F(string s) { return float.Parse(s, System.Globalization.CultureInfo.InvariantCulture); }

    static EffectList List(params string[] names)
    {
        var l = new List<EffectList.EffectData>();
        foreach (var n in names) if (Get(n) != null) l.Add(new EffectList.EffectData { m_prefab = Get(n) });
        return new EffectList { m_effectPrefabs = l.ToArray() };
    }

    static string Arg(Dictionary<string, string> a, string key) { return a.TryGetValue(key, out string v) ? v : null; }

    // Builds every prefab under one inactive root and fills the ObjectDB and ZNetScene lists.
    public static void Build(ObjectDB db, ZNetScene scene)
    {
        s_db = db;
        s_root = new GameObject("_VanillaPrefabs");
        s_root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_root);
        var loc = Localization.instance;

        foreach (var n in Fx.Split(' '))
        {
            var go = Make(n);
            if (!n.StartsWith("sfx_")) go.AddComponent<ParticleSystem>();
            if (!n.StartsWith("vfx_")) { go.AddComponent<AudioSource>(); go.AddComponent<ZSFX>(); }
            // These effect prefabs get an AudioSource with no clip and a ParticleSystem with no
            // setup of their own. The game's effect prefabs carry their own sounds and particle
            // designs.
            if (!Regex.IsMatch(n, "^vfx_(Burning|Freezing|Poison|FrostOrbs|StaffShield)$")) go.AddComponent<TimedDestruction>().m_timeout = 3f;
        }
        foreach (var p in new[] { "staff_fireball_projectile:fire:60:fx_fireball_staff_explosion", "staff_iceshard_projectile:frost:12:fx_iceshard_hit",
            "staff_lightning_projectile:lightning:40:vfx_ColdBall_Hit", "staff_clusterbomb_projectile:fire:40:fx_fireball_staff_explosion" })
        {
            var a = p.Split(':');
            var go = Make(a[0]);
            go.AddComponent<ParticleSystem>();
            go.AddComponent<Light>();
            var pr = go.AddComponent<Projectile>();
            pr.m_hitEffects = List(a[3]);
            pr.m_damage = Damage(a[1] + ":" + a[2]);
        }

        foreach (var line in Effects)
        {
            var parts = line.Split(' ');
            var a = Args(parts, 3);
            var se = (StatusEffect)ScriptableObject.CreateInstance(parts[1] == "SE_Burning" ? typeof(SE_Burning) : typeof(SE_Stats));
            se.name = parts[0];
            se.m_name = "$se_" + parts[0].ToLowerInvariant() + "_name";
            loc.AddWord("se_" + parts[0].ToLowerInvariant() + "_name", Pretty(parts[0]));
            se.m_ttl = F(parts[2]);
            if (Arg(a, "fx") != null) se.m_startEffects = List(a["fx"]);
            if (parts[0].StartsWith("Potion")) se.m_category = "potion";
            if (se is SE_Stats st)
            {
                if (Arg(a, "hr") != null) st.m_healthRegenMultiplier = F(a["hr"]);
                if (Arg(a, "sr") != null) st.m_staminaRegenMultiplier = F(a["sr"]);
                if (Arg(a, "spd") != null) st.m_speedModifier = F(a["spd"]);
                if (Arg(a, "mods") != null)
                    foreach (var m in a["mods"].Split('/'))
                    {
                        var kv = m.Split(':');
                        st.m_mods.Add(new HitData.DamageModPair
                        {
                            m_type = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), kv[0], true),
                            m_modifier = (HitData.DamageModifier)Enum.Parse(typeof(HitData.DamageModifier), kv[1])
                        });
                    }
            }
            db.m_StatusEffects.Add(se);
        }

        var types = new Dictionary<char, ItemDrop.ItemData.ItemType>
        {
            ['M'] = ItemDrop.ItemData.ItemType.Material, ['C'] = ItemDrop.ItemData.ItemType.Consumable, ['T'] = ItemDrop.ItemData.ItemType.Trophy,
            ['1'] = ItemDrop.ItemData.ItemType.OneHandedWeapon, ['2'] = ItemDrop.ItemData.ItemType.TwoHandedWeapon, ['H'] = ItemDrop.ItemData.ItemType.Helmet,
            ['A'] = ItemDrop.ItemData.ItemType.Chest, ['L'] = ItemDrop.ItemData.ItemType.Legs, ['P'] = ItemDrop.ItemData.ItemType.Shoulder,
            ['U'] = ItemDrop.ItemData.ItemType.Utility, ['K'] = ItemDrop.ItemData.ItemType.Trinket, ['O'] = ItemDrop.ItemData.ItemType.Tool,
        };
        foreach (var line in Items) db.m_items.Add(Item(line, types));

        foreach (var line in Creatures) Creature(line, db);
        Player();
        Pieces(db);

        foreach (var go in s_prefabs.Values) scene.m_prefabs.Add(go);
        foreach (var go in db.m_items) if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
    }

    static GameObject Item(string line, Dictionary<char, ItemDrop.ItemData.ItemType> types)
    {
        var parts = line.Split(' ');
        var a = Args(parts, 2);
        string name = parts[0], token = "item_" + name.ToLowerInvariant();
        Localization.instance.AddWord(token, Pretty(name));
        Localization.instance.AddWord(token + "_description", "A " + Pretty(name).ToLowerInvariant() + ".");
        var go = Make(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<SphereCollider>().radius = 0.3f;
        var drop = go.AddComponent<ItemDrop>();
        var sh = drop.m_itemData.m_shared;
        sh.m_name = "$" + token;
        sh.m_description = "$" + token + "_description";
        sh.m_itemType = types[parts[1][0]];
        // Every icon is a blank 32 by 32 texture, unlike the game's drawn item icons.
        sh.m_icons = new[] { Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) };
        sh.m_icons[0].name = name;
        bool stacks = sh.m_itemType == ItemDrop.ItemData.ItemType.Material || sh.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        // Stack size, weight and maximum quality come from the item type alone. For example, Coins
        // stack only to 50 and every trophy to 1. In the game, these values are set item by item.
        sh.m_maxStackSize = stacks ? 50 : 1;
        sh.m_weight = stacks ? 0.5f : 2f;
        sh.m_maxQuality = stacks || sh.m_itemType == ItemDrop.ItemData.ItemType.Trophy ? 1 : 4;
        if (Arg(a, "f") != null)
        {
            var f = a["f"].Split('/');
            sh.m_food = F(f[0]); sh.m_foodStamina = F(f[1]); sh.m_foodEitr = F(f[2]); sh.m_foodBurnTime = F(f[3]); sh.m_foodRegen = F(f[4]);
            sh.m_maxStackSize = 10;
        }
        if (Arg(a, "se") != null) { sh.m_consumeStatusEffect = s_db.m_StatusEffects.Find(e => e.name == a["se"]); sh.m_maxStackSize = 10; }
        if (Arg(a, "a") != null) sh.m_armor = F(a["a"]);
        if (Arg(a, "mv") != null) sh.m_movementModifier = F(a["mv"]);
        if (sh.m_itemType == ItemDrop.ItemData.ItemType.Helmet || sh.m_itemType == ItemDrop.ItemData.ItemType.Chest || sh.m_itemType == ItemDrop.ItemData.ItemType.Legs)
            sh.m_setName = Regex.Replace(name, "^(Helmet|Armor)|(Chest|Legs)$", "").ToLowerInvariant();
        sh.m_damages = Damage(Arg(a, "d"));
        sh.m_damagesPerLevel = Damage(Arg(a, "d"));
        sh.m_damagesPerLevel.Modify(0.2f);
        if (Arg(a, "sk") != null) sh.m_skillType = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), a["sk"]);
        sh.m_attack = new Attack
        {
            m_attackAnimation = Arg(a, "anim") ?? "", m_attackEitr = Arg(a, "e") != null ? F(a["e"]) : 0f,
            m_attackStamina = Arg(a, "e") != null ? 0f : 8f, m_attackProjectile = Get(Arg(a, "p")),
            m_startEffect = List(Arg(a, "s") ?? ""), m_hitEffect = List(Arg(a, "h") ?? "")
        };
        sh.m_secondaryAttack = new Attack { m_attackAnimation = sh.m_attack.m_attackAnimation + "_secondary", m_attackStamina = 15f, m_damageMultiplier = 1.5f };
        return go;
    }

    static GameObject Body(string name, float height)
    {
        var go = Make(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncAnimation>();
        var col = go.AddComponent<CapsuleCollider>();
        col.height = height;
        col.radius = Mathf.Clamp(height * 0.3f, 0.3f, 1.5f);
        col.center = new Vector3(0f, height / 2f, 0f);
        var eye = new GameObject("Eye").transform;
        eye.SetParent(go.transform, false);
        eye.localPosition = new Vector3(0f, height * 0.9f, 0f);
        var hand = new GameObject("RightHand").transform;
        hand.SetParent(go.transform, false);
        hand.localPosition = new Vector3(0.35f, height * 0.6f, 0.3f);
        go.AddComponent<VisEquipment>().m_rightHand = hand;
        return go;
    }

    static void Creature(string line, ObjectDB db)
    {
        var parts = line.Split(' ');
        string name = parts[0];
        var go = Body(name, F(parts[4]));
        var h = go.AddComponent<Humanoid>();
        h.m_faction = (Character.Faction)Enum.Parse(typeof(Character.Faction), parts[1]);
        h.m_health = F(parts[2]);
        h.m_name = "$enemy_" + name.ToLowerInvariant();
        h.m_eye = go.transform.Find("Eye");
        h.m_hitEffects = List("vfx_hit", "sfx_hit");
        h.m_deathEffects = List("vfx_death", "sfx_death");
        string title = Pretty(name);
        var drops = go.AddComponent<CharacterDrop>();
        for (int i = 5; i < parts.Length; i++)
        {
            var p = parts[i];
            if (p == "tamed") h.m_tamed = true;
            else if (p.StartsWith("mods=")) h.m_damageModifiers = Mods(p.Substring(5));
            else if (p.StartsWith("boss="))
            {
                var b = string.Join(" ", parts, i, parts.Length - i).Substring(5).Split(':');
                h.m_boss = true;
                h.m_defeatSetGlobalKey = b[0];
                h.m_bossOrder = int.Parse(b[1]);
                h.m_name = b[2];
                title = b[3];
                break;
            }
            else
            {
                var d = p.Split(':');
                drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get(d[0]), m_amountMin = int.Parse(d[1]), m_amountMax = int.Parse(d[1]), m_chance = F(d[2]) });
            }
        }
        Localization.instance.AddWord(h.m_name.Substring(1), title);
        var ai = go.AddComponent<MonsterAI>();
        ai.m_attackRange = 1.5f + go.GetComponent<CapsuleCollider>().radius;
        if (parts[3] == "-") return;
        var weapon = Make(name + "_attack");
        weapon.AddComponent<ZNetView>();
        var wd = weapon.AddComponent<ItemDrop>();
        wd.m_itemData.m_shared.m_name = name + " attack";
        wd.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        wd.m_itemData.m_shared.m_damages = Damage(parts[3]);
        wd.m_itemData.m_shared.m_attack = new Attack { m_attackAnimation = "attack", m_attackRange = ai.m_attackRange + 0.5f, m_hitEffect = List("vfx_hit") };
        db.m_items.Add(weapon);
        h.m_defaultItems = new[] { weapon };
    }

    static void Player()
    {
        var go = Body("Player", 1.8f);
        var p = go.AddComponent<global::Player>();
        go.AddComponent<Skills>();
        go.AddComponent<PlayerController>();
        p.m_name = "Human";
        p.m_eye = go.transform.Find("Eye");
        p.m_unarmedWeapon = Get("PlayerUnarmed").GetComponent<ItemDrop>();
        p.m_skillLevelupEffects = List("vfx_skillup", "sfx_skillup");
        p.m_hitEffects = List("vfx_hit", "sfx_hit");
        p.m_consumeItemEffects = List("sfx_Potion_health_Start");
    }

    static GameObject Piece(string name, string station, string res, Vector3 size)
    {
        var go = Make(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>().size = size;
        go.GetComponent<BoxCollider>().center = new Vector3(0f, size.y / 2f, 0f);
        var piece = go.AddComponent<global::Piece>();
        piece.m_name = "$piece_" + name.Replace("piece_", "").ToLowerInvariant();
        Localization.instance.AddWord(piece.m_name.Substring(1), Pretty(name.Replace("piece_", "")));
        piece.m_icon = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        piece.m_placeEffect = List("sfx_build_hammer_wood");
        var reqs = new List<global::Piece.Requirement>();
        foreach (var r in res.Split(' '))
        {
            var kv = r.Split(':');
            reqs.Add(new global::Piece.Requirement { m_resItem = Get(kv[0]).GetComponent<ItemDrop>(), m_amount = int.Parse(kv[1]) });
        }
        piece.m_resources = reqs.ToArray();
        if (station != null) piece.m_craftingStation = Get(station).GetComponent<CraftingStation>();
        return go;
    }

    static void Pieces(ObjectDB db)
    {
        foreach (var s in new[] { "piece_workbench", "forge", "piece_cauldron" })
        {
            var go = Piece(s, s == "piece_workbench" ? null : "piece_workbench", s == "forge" ? "Stone:6 Wood:4 Copper:6" : "Wood:10", new Vector3(2f, 1f, 1f));
            go.AddComponent<CraftingStation>().m_name = go.GetComponent<global::Piece>().m_name;
        }
        // The workbench's extensions (chopping block, tanning rack, adze): each kind near it is a level more.
        for (int i = 1; i <= 3; i++)
            Piece("piece_workbench_ext" + i, "piece_workbench", "Wood:5 Flint:2", Vector3.one).AddComponent<StationExtension>().m_craftingStation = Get("piece_workbench").GetComponent<CraftingStation>();
        var ward = Piece("guard_stone", "piece_workbench", "Wood:5 Stone:5 SurtlingCore:1", new Vector3(0.6f, 2f, 0.6f));
        ward.AddComponent<PrivateArea>();
        var chest = Piece("piece_chest_wood", "piece_workbench", "Wood:10", new Vector3(1.2f, 0.8f, 0.8f));
        chest.AddComponent<Container>().m_name = "$piece_chest_wood";
        var loot = Piece("TreasureChest_meadows", null, "Wood:1", new Vector3(1.2f, 0.8f, 0.8f));
        var lc = loot.AddComponent<Container>();
        lc.m_name = "$piece_chest";
        Localization.instance.AddWord("piece_chest", "Chest");
        lc.m_defaultItems = new DropTable { m_dropMin = 2, m_dropMax = 3, m_oneOfEach = true };
        foreach (var i in new[] { "Raspberry", "Flint", "Coins", "LeatherScraps", "Resin" })
            lc.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = Get(i), m_stackMin = 1, m_stackMax = 5, m_weight = 1f });
        var stone = Piece("RuneStone_Meadows", null, "Stone:1", new Vector3(1f, 2f, 0.4f));
        var rs = stone.AddComponent<RuneStone>();
        rs.m_topic = "$lore_meadows_topic";
        rs.m_text = "$lore_meadows_text";
        Localization.instance.AddWord("lore_meadows_topic", "The first age");
        Localization.instance.AddWord("lore_meadows_text", "Here the first runes were carved, when the world tree was young.");

        var table = Make("_HammerPieceTable").AddComponent<PieceTable>();
        foreach (var n in new[] { "piece_workbench", "piece_workbench_ext1", "piece_workbench_ext2", "piece_workbench_ext3", "forge", "piece_cauldron", "guard_stone", "piece_chest_wood" })
            table.m_pieces.Add(Get(n));
        // The hammer here builds only these eight pieces, far fewer than the game's hammer offers.
        Get("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        foreach (var it in new[] { "StaffFireball:forge", "StaffIceShards:forge", "StaffLightning:forge", "StaffClusterbomb:forge", "StaffGreenRoots:piece_workbench",
            "StaffSkeleton:piece_workbench", "StaffShield:piece_workbench", "StaffRedTroll:forge", "MeadHealthMinor:piece_cauldron", "MeadTasty:piece_cauldron",
            "QueensJam:piece_cauldron", "Club:piece_workbench", "SwordBronze:forge", "HelmetLeather:piece_workbench", "ArmorBronzeChest:forge" })
        {
            var kv = it.Split(':');
            var r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + kv[0];
            r.m_item = Get(kv[0]).GetComponent<ItemDrop>();
            r.m_craftingStation = Get(kv[1]).GetComponent<CraftingStation>();
            // Only these fifteen items can be crafted, and each recipe costs just 5 Wood. The
            // game's recipes list each item's own materials.
            r.m_resources = new[] { new global::Piece.Requirement { m_resItem = Get("Wood").GetComponent<ItemDrop>(), m_amount = 5 } };
            db.m_recipes.Add(r);
        }
    }
}
