// Stand-in for Valheim's characters: HitData, Character, Humanoid, Player, SEMan, status effects, Skills, AI, drops.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Physical = 31, Elemental = 224 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Self }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifiers Clone() { return this; }

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        // Stronger resistances win over weaker ones, as the game's status effects do.
        public void Apply(List<DamageModPair> mods)
        {
            if (mods == null) return;
            foreach (var m in mods)
            {
                if ((m.m_type & DamageType.Blunt) != 0) Set(ref m_blunt, m.m_modifier);
                if ((m.m_type & DamageType.Slash) != 0) Set(ref m_slash, m.m_modifier);
                if ((m.m_type & DamageType.Pierce) != 0) Set(ref m_pierce, m.m_modifier);
                if ((m.m_type & DamageType.Chop) != 0) Set(ref m_chop, m.m_modifier);
                if ((m.m_type & DamageType.Pickaxe) != 0) Set(ref m_pickaxe, m.m_modifier);
                if ((m.m_type & DamageType.Fire) != 0) Set(ref m_fire, m.m_modifier);
                if ((m.m_type & DamageType.Frost) != 0) Set(ref m_frost, m.m_modifier);
                if ((m.m_type & DamageType.Lightning) != 0) Set(ref m_lightning, m.m_modifier);
                if ((m.m_type & DamageType.Poison) != 0) Set(ref m_poison, m.m_modifier);
                if ((m.m_type & DamageType.Spirit) != 0) Set(ref m_spirit, m.m_modifier);
            }
        }

        static void Set(ref DamageModifier cur, DamageModifier m)
        {
            if (cur == DamageModifier.Immune || cur == DamageModifier.Ignore) return;
            if (m == DamageModifier.Immune || Factor(m) < Factor(cur) || cur == DamageModifier.Normal) cur = m;
        }

        public static float Factor(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                default: return 1f;
            }
        }
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() { return this; }
        public float GetTotalPhysicalDamage() { return m_blunt + m_slash + m_pierce; }
        public float GetTotalElementalDamage() { return m_fire + m_frost + m_lightning; }
        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit; }

        public void Modify(float m)
        {
            m_damage *= m; m_blunt *= m; m_slash *= m; m_pierce *= m; m_chop *= m; m_pickaxe *= m;
            m_fire *= m; m_frost *= m; m_lightning *= m; m_poison *= m; m_spirit *= m;
        }

        public void Add(DamageTypes o, int multiplier = 1)
        {
            m_damage += o.m_damage * multiplier; m_blunt += o.m_blunt * multiplier; m_slash += o.m_slash * multiplier;
            m_pierce += o.m_pierce * multiplier; m_chop += o.m_chop * multiplier; m_pickaxe += o.m_pickaxe * multiplier;
            m_fire += o.m_fire * multiplier; m_frost += o.m_frost * multiplier; m_lightning += o.m_lightning * multiplier;
            m_poison += o.m_poison * multiplier; m_spirit += o.m_spirit * multiplier;
        }

        public static float ApplyArmor(float dmg, float ac)
        {
            float r = Mathf.Clamp01(dmg / (ac * 4f)) * dmg;
            return ac < dmg / 2f ? dmg - ac : r;
        }

        // Armour takes from the physical and elemental parts in proportion.
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = GetTotalPhysicalDamage() + GetTotalElementalDamage();
            if (total <= 0f) return;
            float left = ApplyArmor(total, ac) / total;
            m_blunt *= left; m_slash *= left; m_pierce *= left; m_fire *= left; m_frost *= left; m_lightning *= left;
        }

        public DamageModifier ApplyResistance(DamageModifiers mods)
        {
            var sig = DamageModifier.Normal;
            float most = 0f;
            Res(ref m_blunt, mods.m_blunt, ref sig, ref most);
            Res(ref m_slash, mods.m_slash, ref sig, ref most);
            Res(ref m_pierce, mods.m_pierce, ref sig, ref most);
            Res(ref m_chop, mods.m_chop, ref sig, ref most);
            Res(ref m_pickaxe, mods.m_pickaxe, ref sig, ref most);
            Res(ref m_fire, mods.m_fire, ref sig, ref most);
            Res(ref m_frost, mods.m_frost, ref sig, ref most);
            Res(ref m_lightning, mods.m_lightning, ref sig, ref most);
            Res(ref m_poison, mods.m_poison, ref sig, ref most);
            Res(ref m_spirit, mods.m_spirit, ref sig, ref most);
            return sig;
        }

        static void Res(ref float v, DamageModifier m, ref DamageModifier sig, ref float most)
        {
            if (v <= 0f) return;
            if (v > most) { most = v; sig = m; }
            v *= DamageModifiers.Factor(m);
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable, m_blockable, m_ranged;
    public short m_toolTier;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f, m_skillLevel, m_healthReturn;
    public Vector3 m_point, m_dir;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public HitType m_hitType;

    public HitData Clone() { return (HitData)MemberwiseClone(); }
    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
    public void ApplyArmor(float ac) { m_damage.ApplyArmor(ac); }
    public void ApplyResistance(DamageModifiers mods, out DamageModifier significant) { significant = m_damage.ApplyResistance(mods); }
    public void SetAttacker(Character attacker) { m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None; }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        var go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void Serialize(ZPackage p)
    {
        var d = m_damage;
        foreach (float f in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit }) p.Write(f);
        p.Write(m_toolTier); p.Write(m_pushForce); p.Write(m_backstabBonus); p.Write(m_staggerMultiplier);
        p.Write(m_dodgeable); p.Write(m_blockable); p.Write(m_ranged); p.Write(m_point); p.Write(m_dir);
        p.Write(m_statusEffectHash); p.Write(m_attacker); p.Write((int)m_skill); p.Write(m_skillLevel);
        p.Write(m_healthReturn); p.Write((int)m_hitType);
    }

    public void Deserialize(ZPackage p)
    {
        m_damage = new DamageTypes
        {
            m_damage = p.ReadSingle(), m_blunt = p.ReadSingle(), m_slash = p.ReadSingle(), m_pierce = p.ReadSingle(),
            m_chop = p.ReadSingle(), m_pickaxe = p.ReadSingle(), m_fire = p.ReadSingle(), m_frost = p.ReadSingle(),
            m_lightning = p.ReadSingle(), m_poison = p.ReadSingle(), m_spirit = p.ReadSingle()
        };
        m_toolTier = p.ReadShort(); m_pushForce = p.ReadSingle(); m_backstabBonus = p.ReadSingle(); m_staggerMultiplier = p.ReadSingle();
        m_dodgeable = p.ReadBool(); m_blockable = p.ReadBool(); m_ranged = p.ReadBool(); m_point = p.ReadVector3(); m_dir = p.ReadVector3();
        m_statusEffectHash = p.ReadInt(); m_attacker = p.ReadZDOID(); m_skill = (Skills.SkillType)p.ReadInt(); m_skillLevel = p.ReadSingle();
        m_healthReturn = p.ReadSingle(); m_hitType = (HitType)p.ReadInt();
    }
}

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public int m_bossOrder;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_walkSpeed = 1.6f, m_speed = 2f, m_runSpeed = 4f, m_swimSpeed = 2f, m_crouchSpeed = 2f;
    public Transform m_eye, m_head;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public bool m_tamed;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    ZSyncAnimation m_zanim;
    protected int m_level = 1;
    protected bool m_dead;
    protected Vector3 m_moveDir, m_lookDir = Vector3.forward;
    protected bool m_run;

    public static List<Character> GetAllCharacters() { return s_characters; }
    public static bool InInterior(Vector3 pos) { return pos.y > 3000f; }
    public bool InInterior() { return InInterior(transform.position); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        m_lookDir = transform.forward;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_level = m_nview.GetZDO().GetInt("level", 1);
        if (!IsPlayer() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat("max_health", 0f) <= 0f) SetupMaxHealth();
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
        m_nview.Register<bool>("RPC_SetTamed", RPC_SetTamed);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    protected virtual void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || IsDead()) return;
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (m_moveDir.sqrMagnitude > 0.0001f)
        {
            float speed = IsSwimming() ? m_swimSpeed : m_run ? m_runSpeed : m_speed;
            m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
            transform.position += m_moveDir.normalized * speed * dt;
            if (!IsPlayer()) transform.rotation = Quaternion.LookRotation(new Vector3(m_moveDir.x, 0f, m_moveDir.z).normalized);
        }
    }

    void SetupMaxHealth() { SetMaxHealth(m_health * m_level); }

    public ZNetView GetNview() { return m_nview; }
    public virtual bool IsPlayer() { return false; }
    public bool IsBoss() { return m_boss; }
    public virtual bool IsDead() { return m_dead; }
    public Faction GetFaction() { return m_faction; }
    public string GetGroup() { return m_group; }
    public int GetLevel() { return m_level; }
    public SEMan GetSEMan() { return m_seman; }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }
    public float GetRadius() { var c = GetComponent<CapsuleCollider>(); return c != null ? c.radius : 0.5f; }
    public float GetHeight() { var c = GetComponent<CapsuleCollider>(); return c != null ? c.height : 1.8f; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up * (GetHeight() * 0.5f); }
    public Vector3 GetTopPoint() { return transform.position + Vector3.up * GetHeight(); }
    public Vector3 GetHeadPoint() { return m_head != null ? m_head.position : transform.position + Vector3.up * (GetHeight() * 0.9f); }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    /// <summary>
    /// transitionTime is ignored here, so the new direction takes effect at once. The game's
    /// character turns toward the new direction over that time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized; }
    public Vector3 GetLookDir() { return m_lookDir; }
    public void AddNoise(float range) { }   // no creature here listens for noise
    public bool InWater() { return transform.position.y < (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -1f); }
    public bool IsSwimming() { return InWater(); }
    /// <summary>
    /// This stub always gives false. The game reports a character as staggering while its stagger
    /// animation plays.
    /// </summary>
    public bool IsStaggering() { return false; }
    public ZSyncAnimation GetZAnim() { return m_zanim; }

    public virtual float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", GetMaxHealth()) : GetMaxHealth();
    }

    public virtual void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("health", Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    public virtual float GetMaxHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("max_health", m_health) : m_health;
    }

    public virtual void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }

    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("level", m_level);
        SetupMaxHealth();
        SetHealth(GetMaxHealth());
    }

    public bool IsTamed()
    {
        if (m_nview != null && m_nview.IsValid()) m_tamed = m_nview.GetZDO().GetBool("tamed", m_tamed);
        return m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_SetTamed", tamed);
        else m_tamed = tamed;
    }

    void RPC_SetTamed(long sender, bool tamed)
    {
        if (!m_nview.IsOwner()) return;
        m_tamed = tamed;
        m_nview.GetZDO().Set("tamed", tamed);
    }

    public virtual HitData.DamageModifiers GetDamageModifiers()
    {
        var mods = m_damageModifiers.Clone();
        m_seman.ApplyDamageMods(ref mods);
        return mods;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText()
    {
        return GetHoverName();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    // The owner works the hit out: resistances, armour, burning/poison over time, then the damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead() || GetHealth() <= 0f) return;
        Character attacker = hit.GetAttacker();
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier mod);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        float fire = hit.m_damage.m_fire, spirit = hit.m_damage.m_spirit, poison = hit.m_damage.m_poison;
        hit.m_damage.m_fire = 0f;
        hit.m_damage.m_spirit = 0f;
        hit.m_damage.m_poison = 0f;
        ApplyDamage(hit, true, true, mod);
        if (IsDead()) return;
        if (fire > 0f) AddDot("Burning", fire, HitData.DamageType.Fire);
        if (spirit > 0f) AddDot("Spirit", spirit, HitData.DamageType.Spirit);
        if (poison > 0f) AddDot("Poison", poison, HitData.DamageType.Poison);
        if (hit.m_damage.m_frost > 0f) m_seman.AddStatusEffect("Frost".GetStableHashCode(), true);
        if (hit.m_damage.m_lightning > 0f) m_seman.AddStatusEffect("Lightning".GetStableHashCode(), true);
        if (m_baseAI != null && attacker != null) m_baseAI.OnDamaged(attacker);
    }

    void AddDot(string name, float damage, HitData.DamageType type)
    {
        if (m_seman.AddStatusEffect(name.GetStableHashCode()) is SE_Burning dot) dot.AddDamage(damage, type);
        else if (m_seman.GetStatusEffect(name.GetStableHashCode()) is SE_Burning old) old.AddDamage(damage, type);
    }

    public virtual float GetBodyArmor() { return 0f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || (this is Player p && p.InGodMode())) return;
        float total = hit.GetTotalDamage();
        if (showDamageText && DamageText.instance != null && (total > 0f || mod == HitData.DamageModifier.Immune))
            DamageText.instance.ShowText(mod, hit.m_point, total, IsPlayer());
        if (total <= 0f) return;
        SetHealth(GetHealth() - total);
        if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        if (GetHealth() <= 0f) OnDeath();
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Heal", hp, showText);
    }

    void RPC_Heal(long sender, float hp, bool showText)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        float before = GetHealth();
        SetHealth(before + hp);
        if (showText && DamageText.instance != null && GetHealth() > before)
            DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), GetHealth() - before, IsPlayer());
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, null);
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        var drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    public GameObject[] m_defaultItems = new GameObject[0];
    public EffectList m_consumeItemEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem;
    protected Attack m_currentAttack;
    protected float m_attackEnd;
    readonly List<StatusEffect> m_equipmentStatusEffects = new List<StatusEffect>();

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    protected virtual void Start()
    {
        if (m_nview == null || !m_nview.IsOwner() || IsPlayer()) return;
        foreach (var prefab in m_defaultItems)
        {
            var item = m_inventory.AddItem(prefab, 1);
            if (item != null) EquipItem(item, false);
        }
    }

    protected virtual void OnInventoryChanged() { }

    public Inventory GetInventory() { return m_inventory; }
    public bool InAttack() { return m_currentAttack != null && Time.time < m_attackEnd; }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && item.m_equipped; }

    public override float GetBodyArmor()
    {
        float a = 0f;
        foreach (var it in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }) if (it != null) a += it.GetArmor();
        return a;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return item != null;
        if (!m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            default:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false); m_rightItem = item; break;
        }
        item.m_equipped = true;
        if (triggerEquipEffects) m_equipEffects.Create(transform.position, Quaternion.identity, null);
        UpdateEquipmentStatusEffects();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        UpdateEquipmentStatusEffects();
    }

    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
        return true;
    }

    void UpdateEquipmentStatusEffects()
    {
        var want = new List<StatusEffect>();
        foreach (var it in m_inventory.GetEquippedItems())
            if (it.m_shared.m_equipStatusEffect != null) want.Add(it.m_shared.m_equipStatusEffect);
        foreach (var se in m_equipmentStatusEffects)
            if (!want.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash(), true);
        foreach (var se in want)
            if (!m_seman.HaveStatusEffect(se.NameHash())) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.AddRange(want);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        var weapon = GetCurrentWeapon();
        var attack = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null || !attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        m_attackEnd = Time.time + attack.m_attackDuration;
        return true;
    }

    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        var hover = this is Player p && !fromInventoryGui ? p.GetHoverObject() : null;
        var target = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (ConsumeItem(inventory, item)) m_consumeItemEffects.Create(transform.position, Quaternion.identity, null);
            return;
        }
        if (inventory == m_inventory) ToggleEquipped(item);
    }

    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        var se = item.m_shared.m_consumeStatusEffect;
        if (se != null) m_seman.AddStatusEffect(se, true);
        inventory.RemoveOneItem(item);
        return true;
    }

    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 1, bool autoequip = true)
    {
        var item = m_inventory.AddItem(prefab, stackSize);
        if (item != null && this is Player p) p.Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, stackSize, item.GetIcon());
        return item;
    }

    public bool Pickup(GameObject go)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup()) return false;
        if (!m_inventory.AddItem(drop.m_itemData)) return false;
        if (this is Player p) p.Message(MessageHud.MessageType.TopLeft, "$msg_added " + drop.m_itemData.m_shared.m_name, drop.m_itemData.m_stack, drop.m_itemData.GetIcon());
        var view = go.GetComponent<ZNetView>();
        if (view != null) view.ClaimOwnership();   // the item is taken over, so it goes for every peer
        ZNetScene.instance.Destroy(go);
        return true;
    }

    // Drops an item on the ground before the character, as the inventory's drop does.
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || !inventory.ContainsItem(item)) return false;
        if (item.m_equipped) UnequipItem(item);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }
}

public class Player : Humanoid
{
    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public EffectList m_skillLevelupEffects = new EffectList();
    public float m_baseHP = 25f, m_baseStamina = 50f, m_staminaRegen = 5f, m_eitrRegen = 2f, m_maxInteractDistance = 3f;
    public bool m_godMode, m_ghostMode, m_debugFly, m_noPlacementCost, m_placeMode;
    List<Food> m_foods = new List<Food>();
    HashSet<string> m_shownTutorials, m_uniques;
    Skills m_skills;
    GameObject m_hovering;
    float m_stamina = 50f, m_eitr, m_regenTimer;

    public static List<Player> GetAllPlayers() { return s_players; }

    public static int GetPlayersInRangeXZ(Vector3 point, float range)
    {
        int n = 0;
        foreach (var p in s_players)
        {
            var d = p.transform.position - point;
            d.y = 0f;
            if (d.magnitude < range) n++;
        }
        return n;
    }

    protected override void Awake()
    {
        base.Awake();
        m_foods = new List<Food>();
        m_shownTutorials = new HashSet<string>();
        m_uniques = new HashSet<string>();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<int, string, int>("Message", RPC_Message);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() { return true; }
    public bool InGodMode() { return m_godMode; }
    public bool InGhostMode() { return m_ghostMode; }
    public bool InDebugFlyMode() { return m_debugFly; }
    public bool NoCostCheat() { return m_noPlacementCost; }
    public bool InPlaceMode() { return m_placeMode; }
    /// <summary>
    /// This stub always gives false. The game's player counts as dodging while its dodge roll
    /// plays.
    /// </summary>
    public bool InDodge() { return false; }
    public Skills GetSkills() { return m_skills; }
    public List<Food> GetFoods() { return m_foods; }
    public GameObject GetHoverObject() { return m_hovering; }
    public Heightmap.Biome GetCurrentBiome() { return Heightmap.FindBiome(transform.position); }
    public long GetPlayerID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", 0L) : 0L; }
    public string GetPlayerName() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", "...") : "..."; }
    public bool IsPVPEnabled() { return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("pvp", false); }
    public void SetPVP(bool enabled) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("pvp", enabled); }
    public bool HaveSeenTutorial(string name) { return m_shownTutorials.Contains(name); }
    bool HaveUniqueKey(string name) { return m_uniques.Contains(name); }

    // What the player profile keeps of the character: custom data, tutorials seen, skills.
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_shownTutorials.Count);
        foreach (string t in m_shownTutorials) pkg.Write(t);
        var skills = m_skills != null ? m_skills.GetSkillList() : new List<Skills.Skill>();
        pkg.Write(skills.Count);
        foreach (var sk in skills) { pkg.Write((int)sk.m_type); pkg.Write(sk.m_level); }
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_customData[pkg.ReadString()] = pkg.ReadString();
        for (int i = pkg.ReadInt(); i > 0; i--) m_shownTutorials.Add(pkg.ReadString());
        for (int i = pkg.ReadInt(); i > 0; i--) { var t = (Skills.SkillType)pkg.ReadInt(); float lv = pkg.ReadSingle(); m_skills?.CheatRaiseSkill(t, lv); }
    }

    public void SetPlayerID(long id, string name)
    {
        m_nview.GetZDO().Set("playerID", id);
        m_nview.GetZDO().Set("playerName", name);
    }

    public void ShowTutorial(string name, bool force = false)
    {
        if (HaveSeenTutorial(name) && !force) return;
        if (Tutorial.instance != null) Tutorial.instance.ShowText(name, force);
        m_shownTutorials.Add(name);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon); }
        else m_nview.InvokeRPC("Message", (int)type, msg, amount);
    }

    void RPC_Message(long sender, int type, string msg, int amount)
    {
        if (m_nview.IsOwner() && MessageHud.instance != null) MessageHud.instance.ShowMessage((MessageHud.MessageType)type, msg, amount, null);
    }

    public override float GetMaxHealth()
    {
        float h = m_baseHP;
        foreach (var f in m_foods) h += f.m_health;
        return h;
    }

    public override void SetMaxHealth(float health) { }

    public float GetMaxStamina()
    {
        float s = m_baseStamina;
        foreach (var f in m_foods) s += f.m_stamina;
        return s;
    }

    public float GetMaxEitr()
    {
        float e = 0f;
        foreach (var f in m_foods) e += f.m_eitr;
        return e;
    }

    public float GetStamina() { return m_stamina; }
    public bool HaveStamina(float amount = 0f) { return m_stamina > amount || m_godMode; }
    public void UseStamina(float v) { if (!m_godMode) m_stamina = Mathf.Max(0f, m_stamina - v); }
    public void AddStamina(float v) { m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + v); }
    public float GetEitr() { return m_eitr; }
    public bool HaveEitr(float amount = 0f) { return m_eitr > amount || m_godMode; }
    public void UseEitr(float v) { if (!m_godMode) m_eitr = Mathf.Max(0f, m_eitr - v); }
    public void AddEitr(float v) { m_eitr = Mathf.Min(GetMaxEitr(), m_eitr + v); }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null && m_skills.RaiseSkill(skill, value)) OnSkillLevelup(skill, m_skills.GetSkillLevel(skill));
    }

    public float GetSkillFactor(Skills.SkillType skill) { return m_skills != null ? m_skills.GetSkillFactor(skill) : 0f; }

    void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        m_skillLevelupEffects.Create(GetHeadPoint(), transform.rotation, transform);
        Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skill.ToString().ToLower() + ": " + (int)level, 0, null);
    }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (var f in m_foods)
            if (f.m_item.m_shared.m_name == item.m_shared.m_name && f.m_time > item.m_shared.m_foodBurnTime * 0.5f)
            {
                if (showMessages) Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name);
                return false;
            }
        if (m_foods.Count < 3 || m_foods.Exists(f => f.m_item.m_shared.m_name == item.m_shared.m_name)) return true;
        if (showMessages) Message(MessageHud.MessageType.Center, "$msg_isfull");
        return false;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, true)) return false;
        m_foods.RemoveAll(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        var sh = item.m_shared;
        m_foods.Add(new Food
        {
            m_item = item.Clone(),
            m_time = sh.m_foodBurnTime, m_health = sh.m_food, m_stamina = sh.m_foodStamina, m_eitr = sh.m_foodEitr
        });
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        var sh = item.m_shared;
        if (sh.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        bool food = sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f;
        if (food && !CanEat(item, true)) return false;
        if (sh.m_consumeStatusEffect != null)
        {
            var have = m_seman.GetStatusEffect(sh.m_consumeStatusEffect.NameHash());
            if (have != null && have.m_category.Length > 0 && have.GetRemaningTime() > 0f)
            {
                Message(MessageHud.MessageType.Center, "$msg_cantconsume");
                return false;
            }
            m_seman.AddStatusEffect(sh.m_consumeStatusEffect, true);
        }
        if (food) EatFood(item);
        inventory.RemoveOneItem(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TakeInput()
    {
        return (Chat.instance == null || !Chat.instance.HasFocus()) && !global::Console.IsVisible() && !InventoryGui.IsVisible()
            && !Menu.IsVisible() && (TextViewer.instance == null || !TextViewer.instance.IsVisible()) && !Minimap.IsOpen();
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead()) return false;
        var i = go.GetComponentInParent<Interactable>();
        if (i != null) return i.Interact(this, hold, alt);
        return go.GetComponentInParent<ItemDrop>() != null && Pickup(go.GetComponentInParent<ItemDrop>().gameObject);
    }

    // What the crosshair rests on: the first collider along the look ray within reach.
    void UpdateHover()
    {
        m_hovering = null;
        var from = m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
        float best = float.MaxValue;
        foreach (var h in Physics.RaycastAll(from, m_lookDir, m_maxInteractDistance))
        {
            if (h.collider == null || h.collider.GetComponentInParent<Player>() == this || h.distance >= best) continue;
            best = h.distance;
            m_hovering = h.collider.gameObject;
        }
    }

    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (piece == null) return false;
        if (piece.m_craftingStation != null && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, pos))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        if (!m_noPlacementCost)
        {
            foreach (var r in piece.m_resources)
                if (r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)
                {
                    Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                    return false;
                }
            foreach (var r in piece.m_resources)
                if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        }
        var go = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        var placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        piece.m_placeEffect.Create(pos, rot, go.transform);
        return true;
    }

    protected override void Update()
    {
        base.Update();
        if (m_nview == null || !m_nview.IsOwner() || IsDead()) return;
        float dt = Time.deltaTime;
        UpdateFood(dt);
        UpdateEnvStatusEffects();
        UpdateHover();
        if (this == m_localPlayer && TakeInput())
            for (int i = 1; i <= 8; i++) if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
    }

    void UpdateFood(float dt)
    {
        foreach (var f in m_foods) f.m_time -= dt;
        m_foods.RemoveAll(f => f.m_time <= 0f);
        if (GetHealth() > GetMaxHealth()) SetHealth(GetMaxHealth());
        float sr = 1f, er = 1f, hr = 1f;
        m_seman.ModifyStaminaRegen(ref sr);
        m_seman.ModifyEitrRegen(ref er);
        m_seman.ModifyHealthRegen(ref hr);
        if (!InAttack()) AddStamina(m_staminaRegen * sr * dt);
        AddEitr(m_eitrRegen * er * dt);
        m_regenTimer += dt;
        if (m_regenTimer < 10f) return;
        m_regenTimer = 0f;
        float heal = 0f;
        foreach (var f in m_foods) heal += f.m_item.m_shared.m_foodRegen;
        if (heal > 0f) Heal(heal * hr, false);
    }

    void UpdateEnvStatusEffects()
    {
        bool wet = EnvMan.IsWet() && !InInterior(), cold = EnvMan.IsCold();
        int wetHash = "Wet".GetStableHashCode(), coldHash = "Cold".GetStableHashCode();
        if (wet) m_seman.AddStatusEffect(wetHash, true);
        if (cold && !m_seman.HaveStatusEffect(coldHash)) m_seman.AddStatusEffect(coldHash);
        else if (!cold && m_seman.HaveStatusEffect(coldHash)) m_seman.RemoveStatusEffect(coldHash, true);
    }

    protected override void OnDeath()
    {
        m_dead = true;
        m_nview.GetZDO().Set("dead", true);
        m_foods.Clear();
        m_deathEffects.Create(transform.position, transform.rotation, null);
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }
}

public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    readonly Character m_character;

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }
    public StatusEffect GetStatusEffect(int nameHash) { return m_statusEffects.Find(s => s.NameHash() == nameHash); }
    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se != null ? AddStatusEffect(se, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (statusEffect == null) return null;
        var have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return null;
        }
        var se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        return se != null && RemoveStatusEffect(se, quiet);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        se.Stop();
        return true;
    }

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }

    public void ModifyHealthRegen(ref float m) { foreach (var se in m_statusEffects) se.ModifyHealthRegen(ref m); }
    public void ModifyStaminaRegen(ref float m) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref m); }
    public void ModifyEitrRegen(ref float m) { foreach (var se in m_statusEffects) se.ModifyEitrRegen(ref m); }
    public void ApplyDamageMods(ref HitData.DamageModifiers mods) { foreach (var se in m_statusEffects) se.ModifyDamageMods(ref mods); }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float add = 0f;
        foreach (var se in m_statusEffects) se.ModifySpeed(speed, ref add);
        speed = Mathf.Max(0f, speed + add);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    protected Character m_character;
    protected float m_time;
    GameObject[] m_startEffectInstances;

    public StatusEffect Clone() { return (StatusEffect)MemberwiseClone(); }
    public int NameHash() { return name.GetStableHashCode(); }
    public void ResetTime() { m_time = 0f; }
    public float GetRemaningTime() { return m_ttl - m_time; }
    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage) && character is Player p) p.Message(m_startMessageType, m_startMessage);
        m_startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }

    public virtual void Stop()
    {
        if (m_startEffectInstances != null)
            foreach (var go in m_startEffectInstances) if (go != null) UnityEngine.Object.Destroy(go);
        if (m_character == null) return;
        if (!string.IsNullOrEmpty(m_stopMessage) && m_character is Player p) p.Message(m_stopMessageType, m_stopMessage);
        m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation, null);
    }

    public virtual void ModifyHealthRegen(ref float m) { }
    public virtual void ModifyStaminaRegen(ref float m) { }
    public virtual void ModifyEitrRegen(ref float m) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers mods) { }
}

public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f, m_speedModifier;

    public override void ModifyHealthRegen(ref float m) { m *= m_healthRegenMultiplier; }
    public override void ModifyStaminaRegen(ref float m) { m *= m_staminaRegenMultiplier; }
    public override void ModifyEitrRegen(ref float m) { m *= m_eitrRegenMultiplier; }
    public override void ModifySpeed(float baseSpeed, ref float speed) { speed += baseSpeed * m_speedModifier; }
    public override void ModifyDamageMods(ref HitData.DamageModifiers mods) { mods.Apply(m_mods); }
}

// Damage over time (burning, poison, spirit): the damage is spread over the effect's ticks.
public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    HitData.DamageTypes m_tick;
    float m_timer;

    public void AddDamage(float damage, HitData.DamageType type)
    {
        float per = damage / Mathf.Max(1f, Mathf.Floor(m_ttl / m_damageInterval));
        if (type == HitData.DamageType.Fire) m_tick.m_fire = Mathf.Max(m_tick.m_fire, per);
        else if (type == HitData.DamageType.Spirit) m_tick.m_spirit = Mathf.Max(m_tick.m_spirit, per);
        else m_tick.m_poison = Mathf.Max(m_tick.m_poison, per);
        ResetTime();
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_character == null) return;
        m_timer -= m_damageInterval;
        var hit = new HitData { m_damage = m_tick, m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Burning };
        m_character.ApplyDamage(hit, true, false);
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999
    }

    public class Skill
    {
        public SkillType m_type;
        public float m_level, m_accumulator;

        public float GetNextLevelRequirement() { return Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f; }

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Min(100f, m_level + 1f);
            m_accumulator = 0f;
            return true;
        }
    }

    readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    Skill Get(SkillType t)
    {
        if (!m_skillData.TryGetValue(t, out Skill s)) m_skillData[t] = s = new Skill { m_type = t };
        return s;
    }

    public bool RaiseSkill(SkillType t, float factor = 1f) { return t != SkillType.None && Get(t).Raise(factor); }
    public float GetSkillLevel(SkillType t) { return m_skillData.TryGetValue(t, out Skill s) ? s.m_level : 0f; }
    public float GetSkillFactor(SkillType t) { return GetSkillLevel(t) / 100f; }
    public List<Skill> GetSkillList() { return new List<Skill>(m_skillData.Values); }
    public void CheatRaiseSkill(SkillType t, float value) { Get(t).m_level = Mathf.Clamp(Get(t).m_level + value, 0f, 100f); }

    public float GetTotalSkill()
    {
        float n = 0f;
        foreach (var s in m_skillData.Values) n += s.m_level;
        return n;
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 12f;
    protected Character m_character;
    protected ZNetView m_nview;
    protected Character m_targetCreature;

    protected virtual void Awake() { m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.GetGroup().Length > 0 && a.GetGroup() == b.GetGroup()) return false;
        bool ta = a.IsTamed(), tb = b.IsTamed();
        var fa = a.GetFaction();
        var fb = b.GetFaction();
        if (ta || tb)
        {
            if (ta && tb) return false;
            if ((ta && fb == Character.Faction.Players) || (tb && fa == Character.Faction.Players)) return false;
            return fa != Character.Faction.AnimalsVeg && fb != Character.Faction.AnimalsVeg || ta != tb;
        }
        if (a.IsPlayer() && b.IsPlayer()) return ((Player)a).IsPVPEnabled() && ((Player)b).IsPVPEnabled();
        if (fa == fb || fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        return fa == Character.Faction.Players || fb == Character.Faction.Players || fa == Character.Faction.PlayerSpawned || fb == Character.Faction.PlayerSpawned;
    }

    public virtual void OnDamaged(Character attacker) { if (IsEnemy(m_character, attacker)) m_targetCreature = attacker; }

    protected Character FindEnemy()
    {
        Character best = null;
        float bestDist = m_viewRange;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDist) { best = c; bestDist = d; }
        }
        return best;
    }
}

// Chases the nearest enemy in view and swings at it; a tamed follower walks after its leader.
public class MonsterAI : BaseAI
{
    public float m_attackRange = 2f, m_attackInterval = 2f;
    GameObject m_follow;
    Vector3 m_patrolPoint;
    bool m_patrol;
    float m_nextAttack;

    public GameObject GetFollowTarget() { return m_follow; }
    public void SetFollowTarget(GameObject go) { m_follow = go; if (go != null) m_patrol = false; }
    public void SetPatrolPoint() { m_patrol = true; m_patrolPoint = transform.position; }

    void Update()
    {
        if (m_character == null || m_nview == null || !m_nview.IsOwner() || m_character.IsDead()) return;
        if (m_targetCreature == null || m_targetCreature.IsDead() || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 1.5f)
            m_targetCreature = FindEnemy();
        if (m_targetCreature != null && (m_follow == null || Vector3.Distance(m_follow.transform.position, transform.position) < 15f))
        {
            var to = m_targetCreature.transform.position - transform.position;
            if (to.magnitude > m_attackRange) { m_character.SetMoveDir(to.normalized); return; }
            m_character.SetMoveDir(Vector3.zero);
            m_character.SetLookDir(to);
            transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.z).normalized);
            if (Time.time >= m_nextAttack && m_character is Humanoid h && h.StartAttack(m_targetCreature, false)) m_nextAttack = Time.time + m_attackInterval;
            return;
        }
        Vector3 goal = m_follow != null ? m_follow.transform.position : m_patrol ? m_patrolPoint : transform.position;
        var d = goal - transform.position;
        d.y = 0f;
        m_character.SetMoveDir(d.magnitude > (m_follow != null ? 3f : 0.5f) ? d.normalized : Vector3.zero);
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    public void OnDeath()
    {
        var c = GetComponent<Character>();
        int level = c != null ? c.GetLevel() : 1;
        foreach (var d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int n = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1) * (d.m_levelMultiplier ? level : 1);
            for (int i = 0; i < n; i++)
                UnityEngine.Object.Instantiate(d.m_prefab, transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
        }
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
}

public class ZSyncAnimation : MonoBehaviour
{
    public readonly List<string> m_triggers = new List<string>();

    /// <summary>
    /// This stub only records the trigger name. The game's component fires the trigger on the
    /// animator and syncs it to other peers.
    /// </summary>
    public void SetTrigger(string name) { m_triggers.Add(name); }
}
