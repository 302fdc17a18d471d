// Stand-in for Valheim's items and crafting: ItemDrop, Inventory, ObjectDB, Recipe, Piece, Container, Attack, Projectile, effects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates Valheim's item and crafting classes. In Awake, an ItemDrop takes its shared data from
/// the ObjectDB prefab with the same prefab name. It then loads its state from its ZDO if the
/// "saved" flag is set, or saves it when it is the owner. An Inventory keeps a flat list on a
/// width×height grid. AddItem first tops up stacks with the same name and quality, then fills free
/// slots row by row, and the first new slot holds the passed item itself. For example, with a
/// maximum stack of 50 and an existing stack of 40, adding 25 fills that stack to 50 and puts 15 in
/// a new slot. Attack.Start pays its costs, then either launches a Projectile, which steps along
/// its velocity each frame and tests that segment against characters, or hits every enemy inside
/// its range and cone. A Container fills from its DropTable once, and a ZDO flag stops it from
/// filling again.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
            Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17,
            Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value, m_toolTier;
            public float m_weight = 1f, m_movementModifier, m_armor, m_armorPerLevel = 1f;
            public bool m_teleportable = true;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
            public StatusEffect m_consumeStatusEffect, m_equipStatusEffect, m_fullAdrenalineSE;
            public string m_setName = "";
            public float m_maxAdrenaline, m_blockAdrenaline, m_perfectBlockAdrenaline;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public Sprite GetIcon() { return m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null; }
        public float GetArmor() { return m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel; }

        public HitData.DamageTypes GetDamage()
        {
            var d = m_shared.m_damages.Clone();
            if (m_quality > 1) d.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            return d;
        }

        public bool IsWeapon()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public bool IsEquipable()
        {
            var t = m_shared.m_itemType;
            return IsWeapon() || t == ItemType.Tool || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs
                || t == ItemType.Shoulder || t == ItemType.Ammo || t == ItemType.Utility || t == ItemType.Trinket || t == ItemType.Attach_Atgeir;
        }
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoDestroy = true;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null)
        {
            m_itemData.m_dropPrefab = prefab;
            m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        }
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetBool("saved")) Load();
        else if (m_nview.IsOwner()) Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (m_nview != null && m_nview.IsOwner()) Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var z = m_nview.GetZDO();
        z.Set("saved", true);
        z.Set("stack", m_itemData.m_stack);
        z.Set("quality", m_itemData.m_quality);
        z.Set("variant", m_itemData.m_variant);
        z.Set("durability", m_itemData.m_durability);
        z.Set("crafterID", m_itemData.m_crafterID);
        z.Set("crafterName", m_itemData.m_crafterName);
        z.Set("dataCount", m_itemData.m_customData.Count);
        int i = 0;
        foreach (var kv in m_itemData.m_customData)
        {
            z.Set("data_" + i, kv.Key);
            z.Set("data__" + i, kv.Value);
            i++;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        var z = m_nview.GetZDO();
        m_itemData.m_stack = z.GetInt("stack", m_itemData.m_stack);
        m_itemData.m_quality = z.GetInt("quality", 1);
        m_itemData.m_variant = z.GetInt("variant", 0);
        m_itemData.m_durability = z.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_crafterID = z.GetLong("crafterID", 0L);
        m_itemData.m_crafterName = z.GetString("crafterName", "");
        m_itemData.m_customData = new Dictionary<string, string>();
        int n = z.GetInt("dataCount", 0);
        for (int i = 0; i < n; i++) m_itemData.m_customData[z.GetString("data_" + i, "")] = z.GetString("data__" + i, "");
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public bool CanPickup() { return m_nview == null || m_nview.IsValid(); }
    public string GetHoverName() { return m_itemData.m_shared.m_name; }

    public string GetHoverText()
    {
        string n = Localization.instance != null ? Localization.instance.Localize(m_itemData.m_shared.m_name) : m_itemData.m_shared.m_name;
        return (m_itemData.m_stack > 1 ? n + " x" + m_itemData.m_stack : n) + "\n[E] $inventory_pickup";
    }

    public bool Interact(Humanoid character, bool repeat, bool alt) { return !repeat && character.Pickup(gameObject); }
    public bool UseItem(Humanoid user, ItemData item) { return false; }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

public class Inventory
{
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public List<ItemDrop.ItemData> GetEquippedItems() { return m_inventory.FindAll(i => i.m_equipped); }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public ItemDrop.ItemData GetItem(string name) { return m_inventory.Find(i => i.m_shared.m_name == name); }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y); }
    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }

    void Changed() { m_onChanged?.Invoke(); }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var i in m_inventory) if (i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)) n += i.m_stack;
        return n;
    }

    // Room left: free space in the matching stacks plus whole free slots.
    int Room(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize), room = GetEmptySlots() * max;
        foreach (var i in m_inventory)
            if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality) room += Mathf.Max(0, max - i.m_stack);
        return room;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) { return Room(item) >= (stack < 0 ? item.m_stack : stack); }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    Vector2i? FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize), left = item.m_stack;
        foreach (var i in m_inventory)
        {
            if (left <= 0) break;
            if (i.m_shared.m_name != item.m_shared.m_name || i.m_quality != item.m_quality || i.m_stack >= max) continue;
            int take = Mathf.Min(left, max - i.m_stack);
            i.m_stack += take;
            left -= take;
        }
        bool first = true;
        while (left > 0)
        {
            var slot = FreeSlot();
            if (!slot.HasValue) break;
            var part = first ? item : item.Clone();
            first = false;
            part.m_stack = Mathf.Min(left, max);
            part.m_gridPos = slot.Value;
            left -= part.m_stack;
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Max(1, amount);
        item.m_equipped = false;
        if (!AddItem(item)) return null;
        return m_inventory.Contains(item) ? item : m_inventory.FindLast(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality);
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (i.m_shared.m_name != name || (itemQuality >= 0 && i.m_quality != itemQuality)) continue;
            int take = Mathf.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) { return RemoveItem(item, 1); }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void UpdateRegisters()
    {
        m_itemByHash = new Dictionary<int, GameObject>();
        foreach (var go in m_items) if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items;
        m_recipes = other.m_recipes;
        m_StatusEffects = other.m_StatusEffects;
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) { return GetItemPrefab(name.GetStableHashCode()); }
    public GameObject GetItemPrefab(int hash) { return m_itemByHash.TryGetValue(hash, out GameObject g) ? g : null; }
    public StatusEffect GetStatusEffect(int nameHash) { return m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash); }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation, m_repairStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); }

    public long GetCreator() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", 0L) : 0L; }
    public void SetCreator(long uid) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("creator", uid); }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    static readonly List<CraftingStation> s_all = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;

    void Awake() { s_all.Add(this); }
    void OnDestroy() { s_all.Remove(this); }

    // One level more for each kind of extension near enough (a chopping block, a tanning rack...).
    public int GetLevel()
    {
        var kinds = new HashSet<string>();
        foreach (var e in StationExtension.s_all)
            if (e.m_craftingStation != null && e.m_craftingStation.m_name == m_name && Vector3.Distance(e.transform.position, transform.position) < e.m_maxStationDistance)
                kinds.Add(Utils.GetPrefabName(e.gameObject));
        return 1 + kinds.Count;
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        return s_all.Find(s => s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
    }
}

public class StationExtension : MonoBehaviour
{
    internal static readonly List<StationExtension> s_all = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    void Awake() { s_all.Add(this); }
    void OnDestroy() { s_all.Remove(this); }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var list = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        var pool = new List<DropData>(m_drops);
        int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < n && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (var d in pool) total += d.m_weight;
            float r = UnityEngine.Random.Range(0f, total);
            var pick = pool[pool.Count - 1];
            foreach (var d in pool) { if (r <= d.m_weight) { pick = d; break; } r -= d.m_weight; }
            if (m_oneOfEach) pool.Remove(pick);
            var drop = pick.m_item != null ? pick.m_item.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = pick.m_item;
            item.m_stack = UnityEngine.Random.Range(Mathf.Max(1, pick.m_stackMin), Mathf.Max(1, pick.m_stackMax) + 1);
            list.Add(item);
        }
        return list;
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public DropTable m_defaultItems = new DropTable();
    Inventory m_inventory;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        if (m_nview != null && m_nview.IsOwner() && !m_nview.GetZDO().GetBool("addedDefaultItems"))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set("addedDefaultItems", true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void AddDefaultItems()
    {
        foreach (var item in m_defaultItems.GetDropListItems()) m_inventory.AddItem(item);
    }

    public Inventory GetInventory() { return m_inventory; }
    public string GetHoverName() { return m_name; }
    public string GetHoverText() { return m_name + "\n[E] $piece_container_open"; }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player) || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

// One swing: costs paid, then a projectile launched or every enemy in reach in front hit.
[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public GameObject m_attackProjectile;
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public float m_attackStamina, m_attackEitr, m_attackHealth, m_attackHealthPercentage, m_reloadEitrDrain, m_drawEitrDrain;
    public int m_attackChainLevels;
    public float m_lastChainDamageMultiplier = 2f, m_damageMultiplier = 1f, m_attackRange = 2f, m_attackAngle = 90f;
    public float m_projectileVel = 20f, m_attackDuration = 0.6f;

    public Attack Clone() { return (Attack)MemberwiseClone(); }

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        var player = character as Player;
        if (player != null)
        {
            if (!player.HaveStamina(m_attackStamina)) { player.Message(MessageHud.MessageType.Center, "$msg_stamina"); return false; }
            if (m_attackEitr > 0f && !player.HaveEitr(m_attackEitr)) { player.Message(MessageHud.MessageType.Center, "$hud_eitrrequired"); return false; }
            player.UseStamina(m_attackStamina);
            player.UseEitr(m_attackEitr);
        }
        float hpCost = m_attackHealth + character.GetHealth() * m_attackHealthPercentage / 100f;
        if (hpCost > 0f) character.SetHealth(Mathf.Max(1f, character.GetHealth() - hpCost));
        if (character.GetZAnim() != null && m_attackAnimation.Length > 0) character.GetZAnim().SetTrigger(m_attackAnimation);
        var dir = player != null ? player.GetLookDir() : character.transform.forward;
        var hand = character.GetCenterPoint() + dir * 0.5f;
        m_startEffect.Create(hand, Quaternion.LookRotation(dir), character.transform);
        m_triggerEffect.Create(hand, Quaternion.LookRotation(dir), null);
        var hit = new HitData
        {
            m_damage = weapon.GetDamage(), m_skill = weapon.m_shared.m_skillType, m_toolTier = (short)weapon.m_shared.m_toolTier,
            m_dir = dir, m_pushForce = 10f
        };
        hit.m_damage.Modify(m_damageMultiplier);
        hit.SetAttacker(character);
        if (m_attackProjectile != null)
        {
            var go = UnityEngine.Object.Instantiate(m_attackProjectile, hand, Quaternion.LookRotation(dir));
            var p = go.GetComponent<Projectile>();
            if (p != null) p.Setup(character, dir * m_projectileVel, -1f, hit, weapon, null);
            return true;
        }
        bool any = false;
        foreach (var c in Character.GetAllCharacters().ToArray())
        {
            if (c == character || c.IsDead() || !BaseAI.IsEnemy(character, c)) continue;
            var to = c.GetCenterPoint() - character.GetCenterPoint();
            if (to.magnitude > m_attackRange + c.GetRadius() || Vector3.Angle(dir, new Vector3(to.x, dir.y * to.magnitude, to.z)) > m_attackAngle / 2f) continue;
            var h = hit.Clone();
            h.m_point = c.GetCenterPoint();
            m_hitEffect.Create(h.m_point, Quaternion.identity, null);
            c.Damage(h);
            any = true;
        }
        if (any && player != null) player.RaiseSkill(weapon.m_shared.m_skillType, 1f);
        return true;
    }
}

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public GameObject m_spawnOnHit;
    public float m_ttl = 4f, m_gravity, m_rayRadius = 0.2f;
    Character m_owner;
    Vector3 m_vel;
    HitData m_hitData;
    bool m_didHit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitData = hitData ?? new HitData();
        m_hitData.m_damage.Add(m_damage);
        m_hitData.m_ranged = true;
        if (owner != null) m_hitData.SetAttacker(owner);
    }

    void Update()
    {
        if (m_didHit) return;
        float dt = Time.deltaTime;
        m_ttl -= dt;
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position, to = from + m_vel * dt;
        transform.position = to;
        foreach (var c in Character.GetAllCharacters().ToArray())
        {
            if (c == m_owner || c.IsDead()) continue;
            var center = c.GetCenterPoint();
            var seg = to - from;
            float t = seg.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(center - from, seg) / seg.sqrMagnitude) : 0f;
            if (Vector3.Distance(from + seg * t, center) > c.GetRadius() + m_rayRadius) continue;
            var h = m_hitData != null ? m_hitData.Clone() : new HitData { m_damage = m_damage };
            h.m_point = center;
            h.m_dir = m_vel.normalized;
            c.Damage(h);
            OnHit(center);
            return;
        }
        if (to.y <= 0f || m_ttl <= 0f) OnHit(to);
    }

    void OnHit(Vector3 at)
    {
        m_didHit = true;
        m_hitEffects.Create(at, Quaternion.identity, null);
        if (m_spawnOnHit != null) UnityEngine.Object.Instantiate(m_spawnOnHit, at, Quaternion.identity);
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public EffectList m_hitEffects = new EffectList();

    void Start()
    {
        foreach (var c in Character.GetAllCharacters().ToArray())
        {
            if (c.IsDead() || Vector3.Distance(c.GetCenterPoint(), transform.position) > m_radius + c.GetRadius()) continue;
            var hit = new HitData { m_damage = m_damage, m_point = c.GetCenterPoint(), m_dir = (c.transform.position - transform.position).normalized };
            m_hitEffects.Create(hit.m_point, Quaternion.identity, null);
            c.Damage(hit);
        }
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true, m_attach, m_inheritParentRotation, m_randomRotation, m_scale;
        public int m_variant = -1;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID? source = null)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || (e.m_variant >= 0 && variant >= 0 && e.m_variant != variant)) continue;
            var rot = e.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : e.m_inheritParentRotation ? baseRot : e.m_prefab.transform.rotation;
            var go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, rot);
            if (e.m_scale) go.transform.localScale = e.m_prefab.transform.localScale * scale;
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f, m_maxVol = 1f, m_minPitch = 1f, m_maxPitch = 1f;
    public int m_maxConcurrentSources;
    public bool m_playOnAwake = true;

    void Start() { if (m_playOnAwake) Play(); }

    public void Play()
    {
        var src = GetComponent<AudioSource>();
        if (src == null) return;
        if (m_audioClips.Length > 0) src.clip = m_audioClips[UnityEngine.Random.Range(0, m_audioClips.Length)];
        src.volume = UnityEngine.Random.Range(m_minVol, m_maxVol);
        src.pitch = UnityEngine.Random.Range(m_minPitch, m_maxPitch);
        src.Play();
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;

    void Awake() { if (m_triggerOnAwake) Trigger(); }
    public void Trigger() { UnityEngine.Object.Destroy(gameObject, m_timeout); }
}
