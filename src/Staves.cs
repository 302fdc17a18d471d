/*
 * Makes Galdr copies of the game's magic staffs and keeps them in step with the game's databases
 * and the player's bag. RegisterObjectDB walks the recipes and has Build clone each vanilla staff
 * prefab and its shared data. Build takes an element from the prefab name or, failing that, from
 * the damage. RegisterObjectDB then adds a recipe for the copy, disables the vanilla one, and
 * RegisterScene makes the copies spawnable. Three dictionaries index each Def by vanilla name,
 * copy id and shared data; Of, Convert and Tick use them to recognise items or turn them into
 * copies, and InHand caches the held copy per frame for PowerMult and BlockAttack.
 */
namespace Galdr
{
    using System.Collections.Generic;
    using System.Linq;
    using HarmonyLib;
    using UnityEngine;

    // Galdr copies of the game's magic staffs. Each copy keeps the vanilla look and attacks but
    // loses the attack costs, and raises the power of spells of its element while held.
    public static class Staves
    {
        /// <summary>
        /// One registered copy. Power is a fraction: 0.10 or 0.20 for an elemental staff and
        /// AllPower for a versatile one, shown as a percent in the description.
        /// </summary>
        public class Def
        {
            public string Vanilla;                 // vanilla prefab name
            public string Id;
            public Element? El;                    // null = versatile: +AllPower on every element
            public float Power;
            public GameObject Prefab;
            /// <summary>
            /// The copy's own shared data; reference identity with it is how ByShared, and so Of
            /// and IsVanillaMagic, recognise a copy.
            /// </summary>
            public ItemDrop.ItemData.SharedData Shared;
        }

        /// <summary>
        /// Inactive, scene-persistent parent for every cloned prefab, created on the first Build;
        /// children under an inactive parent stay inactive in the hierarchy.
        /// </summary>
        static GameObject _holder;
        static readonly Dictionary<string, Def> ByVanilla = new Dictionary<string, Def>();
        static readonly Dictionary<string, Def> ById = new Dictionary<string, Def>();
        static readonly Dictionary<ItemDrop.ItemData.SharedData, Def> ByShared = new Dictionary<ItemDrop.ItemData.SharedData, Def>();
        /// <summary>
        /// Reflection handle to object.MemberwiseClone, which Build uses to take a shallow copy of
        /// a staff's shared data so field edits land on the copy; nested references stay shared.
        /// </summary>
        static readonly System.Reflection.MethodInfo Clone =
            typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        // Staffs that always get the higher bonus.
        static readonly HashSet<string> Advanced = new HashSet<string>
        {
            "StaffClusterbomb", "StaffLightning", "StaffGreenRoots", "StaffRedTroll",
            "StaffOrbofAhri", "StaffSpiritCaller", "StaffFrostOrbs", "StaffThunderBlood",
        };
        /// <summary>
        /// Bonus for a versatile staff; Build uses it for any staff without an element, whether or
        /// not it counts as advanced.
        /// </summary>
        public const float AllPower = 0.05f;

        public static IEnumerable<Def> All { get { return ById.Values; } }

        // Refresh the staff descriptions after a language change.
        public static void Relocalize()
        {
            // Only copies already built have Shared set, so only their descriptions are rewritten.
            foreach (var d in ById.Values)
                if (d.Shared != null) d.Shared.m_description = FullDesc(d);
        }
        static string FullDesc(Def d)
        {
            // The heading key is chosen by the element's integer value, or the shared "any" key
            // for a versatile staff.
            string mark = Lang.T(d.El.HasValue ? "staves.desc." + ((int)d.El.Value) : "staves.desc.any");
            return mark + "\n\n" + Describe(d);
        }

        // Element by prefab name only.
        public static Element? Classify(string name)
        {
            // Checks run in order and the first hit wins, with substrings matched anywhere in the
            // name, so "StaffThunderBlood" is Lightning, not Dark. A name with no hit, such as
            // "StaffOrbofAhri", returns null, and Build then falls back to ClassifyByDamage.
            string n = name.ToLowerInvariant();
            if (n.Contains("fire") || n.Contains("flame") || n.Contains("cluster") || n.Contains("ember")) return Element.Fire;
            if (n.Contains("ice") || n.Contains("frost")) return Element.Ice;
            if (n.Contains("lightning") || n.Contains("thunder") || n.Contains("storm")) return Element.Lightning;
            if (n.Contains("skeleton") || n.Contains("redtroll") || n.Contains("blood") || n.Contains("dead") || n.Contains("dark") || n.Contains("spirit")) return Element.Dark;
            if (n.Contains("shield") || n.Contains("green") || n.Contains("root") || n.Contains("heal")) return Element.Life;
            return null; // versatile
        }

        // A vanilla magic item that is not one of our copies.
        public static bool IsVanillaMagic(ItemDrop.ItemData.SharedData sh)
        {
            // Copies are excluded by their shared data, so their own recipes are never cloned
            // again.
            if (sh == null || ByShared.ContainsKey(sh)) return false;
            return sh.m_skillType == Skills.SkillType.ElementalMagic || sh.m_skillType == Skills.SkillType.BloodMagic;
        }

        public static Def Of(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return null;
            Def d;
            if (ByShared.TryGetValue(item.m_shared, out d)) return d;
            // Loaded item with its own shared data: reattach ours by drop prefab name.
            Skills.SkillType mst = item.m_shared.m_skillType;
            // Only a magic item with a drop prefab is matched, by comparing its prefab name with
            // copy ids, which are the "Galdr_" clone names.
            if (item.m_dropPrefab == null || (mst != Skills.SkillType.ElementalMagic && mst != Skills.SkillType.BloodMagic)) return null;
            if (!ById.TryGetValue(item.m_dropPrefab.name, out d) || d.Shared == null) return null;
            // Reattaches the registered shared data so later lookups take the fast path above; Of
            // therefore changes the item it is given.
            item.m_shared = d.Shared;
            return d;
        }

        public static void RegisterObjectDB(ObjectDB db)
        {
            if (db == null || db.m_recipes == null) return;
            try
            {
                bool added = false;
                // Iterates a snapshot because the loop appends recipes to m_recipes.
                foreach (var rc in db.m_recipes.ToArray())
                {
                    if (rc == null || rc.m_item == null || rc.m_item.m_itemData == null || !IsVanillaMagic(rc.m_item.m_itemData.m_shared)) continue;
                    var staff = Build(rc.m_item.gameObject);
                    // Build returns null when the prefab has no ItemDrop; that vanilla recipe is
                    // then left enabled.
                    if (staff == null) continue;
                    if (!db.m_items.Contains(staff.Prefab)) { db.m_items.Add(staff.Prefab); added = true; }
                    string rn = "Recipe_" + staff.Id;
                    // The name check keeps repeated calls from adding a second recipe for the same
                    // copy.
                    if (!db.m_recipes.Exists(x => x != null && x.name == rn))
                    {
                        var g = ScriptableObject.CreateInstance<Recipe>();
                        g.name = rn;
                        g.m_item = staff.Prefab.GetComponent<ItemDrop>();
                        g.m_amount = rc.m_amount;
                        g.m_enabled = true;
                        g.m_craftingStation = rc.m_craftingStation;
                        // Falls back to the crafting station when the vanilla recipe has no repair
                        // station.
                        g.m_repairStation = rc.m_repairStation != null ? rc.m_repairStation : rc.m_craftingStation;
                        g.m_minStationLevel = rc.m_minStationLevel;
                        // The new recipe is given the same resource array as the vanilla one, so
                        // both cost the same.
                        g.m_resources = rc.m_resources;
                        db.m_recipes.Add(g);
                        added = true;
                    }
                    rc.m_enabled = false;   // the Galdr recipe replaces the vanilla one
                }
                if (added)
                {
                    // The private registry refresh is looked up by name and skipped if absent; it
                    // runs only when an item or recipe was actually added.
                    var ur = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
                    if (ur != null) ur.Invoke(db, null);
                    Plugin.Log.LogInfo("Staves: " + ById.Count + " game staves now listen to the voice");
                }
                // When no scene exists yet, the copies are not added to one here.
                if (ZNetScene.instance != null) RegisterScene(ZNetScene.instance);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Staves: " + e); }
        }

        // Make the copies spawnable by name through the ZNetScene lists.
        public static void RegisterScene(ZNetScene zs)
        {
            if (zs == null) return;
            try
            {
                // m_namedPrefabs is private and read by reflection; when it cannot be read, copies
                // are only appended to m_prefabs.
                var namedF = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
                var namedD = namedF != null ? namedF.GetValue(zs) as Dictionary<int, GameObject> : null;
                foreach (var d in ById.Values)
                {
                    if (d.Prefab == null) continue;
                    if (!zs.m_prefabs.Contains(d.Prefab)) zs.m_prefabs.Add(d.Prefab);
                    // Keyed by the stable hash of the copy's name, so an existing entry with the
                    // same hash is overwritten.
                    if (namedD != null) namedD[d.Id.GetStableHashCode()] = d.Prefab;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Staves (scene): " + e.Message); }
        }

        // A second call for the same prefab returns the existing copy.
        static Def Build(GameObject src)
        {
            Def d;
            // Cached by vanilla prefab name, so repeated ObjectDB registrations reuse one copy per
            // staff.
            if (ByVanilla.TryGetValue(src.name, out d)) return d;
            if (_holder == null)
            {
                _holder = new GameObject("GaldrStaves");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }
            var dup = Object.Instantiate(src, _holder.transform);
            dup.name = "Galdr_" + src.name;
            var drop = dup.GetComponent<ItemDrop>();
            // A prefab with no ItemDrop is discarded and not cached, so it is tried again on the
            // next call.
            if (drop == null) { Object.Destroy(dup); return null; }

            var sh = (ItemDrop.ItemData.SharedData)Clone.Invoke(drop.m_itemData.m_shared, null);
            float dmg;
            // Classification reads the vanilla shared data, before the copy's attack costs are
            // cleared.
            Element? byDmg = ClassifyByDamage(drop.m_itemData.m_shared, out dmg);
            Element? el = Classify(src.name) ?? byDmg;
            // A Fire staff listed in Advanced, or one whose total damage is 120 or more, gets
            // +20%; other elemental staffs get +10%, and a versatile one gets +5%.
            bool adv = Advanced.Contains(src.name) || dmg >= 120f;
            d = new Def { Vanilla = src.name, Id = dup.name, El = el, Power = el.HasValue ? (adv ? 0.20f : 0.10f) : AllPower };
            Plugin.Log.LogInfo("Staff " + src.name + ": " + (el.HasValue ? el.Value.ToString() : "all elements")
                + ", +" + Mathf.RoundToInt(d.Power * 100f) + "%" + (dmg > 0f ? " (damage " + Mathf.RoundToInt(dmg) + ")" : ""));

            sh.m_attack = Quiet(sh.m_attack);
            sh.m_secondaryAttack = Quiet(sh.m_secondaryAttack);
            // Dark and Life copies train blood magic; every other copy, versatile ones included,
            // trains elemental magic, whatever the vanilla skill was.
            sh.m_skillType = el == Element.Dark || el == Element.Life ? Skills.SkillType.BloodMagic : Skills.SkillType.ElementalMagic;
            sh.m_description = FullDesc(d);

            // The copy's ItemDrop gets item data that points at the new shared data and names the
            // copy as drop prefab; Of matches loaded items by that prefab name.
            drop.m_itemData = drop.m_itemData.Clone();
            drop.m_itemData.m_shared = sh;
            drop.m_itemData.m_dropPrefab = dup;

            d.Prefab = dup; d.Shared = sh;
            // Indexing happens only once the copy is complete, so an exception above leaves no
            // half-built entry.
            ByVanilla[src.name] = d;
            ById[d.Id] = d;
            ByShared[sh] = d;
            return d;
        }

        // Attack-side costs are removed.
        static Attack Quiet(Attack a)
        {
            if (a == null) return null;
            // Costs are zeroed on the value Clone returns, and that value replaces the attack in
            // the copy's shared data.
            a = a.Clone();
            a.m_attackEitr = 0f;
            a.m_attackHealth = 0f;
            a.m_attackHealthPercentage = 0f;
            a.m_reloadEitrDrain = 0f;
            a.m_drawEitrDrain = 0f;
            return a;
        }

        static string Describe(Def d)
        {
            string p = d.El.HasValue
                ? Lang.F("staves.power", SpellDefs.ElementName(d.El.Value), Mathf.RoundToInt(d.Power * 100f))
                : Lang.F("staves.power_all", Mathf.RoundToInt(d.Power * 100f));
            // A colored mark line, the bonus as a percent (0.20 shows as 20), and a line naming
            // the configured cast key.
            return "<color=#ffca5e>" + Lang.T("armor.mark") + "</color> " + p + "\n" +
                Lang.F("staves.voice", BookText.Key(GaldrConfig.CastKey.Value));
        }

        // Attack animation of the Galdr staff in hand.
        public static string Anim(Player p)
        {
            Def d = InHand(p);
            // Null when no copy is held or the copy has no primary attack.
            return d != null && d.Shared.m_attack != null ? d.Shared.m_attack.m_attackAnimation : null;
        }

        /// <summary>
        /// Single-entry cache for InHand: one player and the frame it was computed on.
        /// </summary>
        static int _inHandFrame = -1;
        static Player _inHandFor;
        static Def _inHand;

        // Turn one vanilla item into its Galdr staff in place.
        public static bool Convert(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null || !IsVanillaMagic(item.m_shared)) return false;
            Def d;
            // Only items whose drop prefab name matches a staff already built are converted;
            // nothing but the shared data and drop prefab changes.
            if (!ByVanilla.TryGetValue(item.m_dropPrefab.name, out d) || d.Prefab == null) return false;
            item.m_shared = d.Shared;
            item.m_dropPrefab = d.Prefab;
            return true;
        }

        /// <summary>
        /// Static, so one throttle is shared by every player passed to Tick.
        /// </summary>
        static float _next;

        public static void Tick(Player p)
        {
            // Runs at most every three seconds of game time, and only once copies exist.
            if (p == null || Time.time < _next || ByVanilla.Count == 0) return;
            // The config value acts as a switch: below 0.5, nothing is converted.
            if (GaldrConfig.RemoveVanillaMagic.Value < 0.5f) return;
            _next = Time.time + 3f;
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            bool any = false;
            foreach (var it in inv.GetAllItems())
                if (Convert(it)) any = true;
            if (any)
            {
                // The private change notification is invoked by reflection; any failure is ignored
                // and the conversion still stands.
                try { AccessTools.Method(typeof(Inventory), "Changed")?.Invoke(inv, null); } catch { }
                Plugin.Log.LogInfo("Staves: game staves in the bag became Galdr staves");
            }
        }

        // A held Galdr staff does not attack; the local player gets a hint to use the cast key.
        public static bool BlockAttack(Humanoid h)
        {
            // Only players are blocked; other humanoids keep their attacks.
            var p = h as Player;
            if (p == null || InHand(p) == null) return false;
            // The hint shows at most every six seconds; _lastHint starts at -99, so the first
            // blocked attack shows it at once.
            if (p == Player.m_localPlayer && Time.time - _lastHint > 6f)
            {
                _lastHint = Time.time;
                MagicController.Msg(Lang.F("staves.listens", BookText.Key(GaldrConfig.CastKey.Value)));
            }
            return true;
        }
        static float _lastHint = -99f;

        public static Def InHand(Player p)
        {
            if (p == null) return null;
            // Calls within one frame for the same player return the cached result; a call for
            // another player replaces the cache.
            if (p == _inHandFor && _inHandFrame == Time.frameCount) return _inHand;
            _inHandFor = p; _inHandFrame = Time.frameCount;
            var d = Of(p.GetCurrentWeapon());
            // Falls back to the first equipped item that is a copy.
            if (d == null)
            {
                Inventory inv = p.GetInventory();
                if (inv != null)
                    foreach (var it in inv.GetEquippedItems())
                    { d = Of(it); if (d != null) break; }
            }
            _inHand = d;
            return d;
        }

        // Element by the damage the game staff deals, including its projectile.
        public static Element? ClassifyByDamage(ItemDrop.ItemData.SharedData sh, out float total)
        {
            // Set first so total is zero on every early return.
            total = 0f;
            if (sh == null) return null;
            HitData.DamageTypes d = sh.m_damages;
            try
            {
                var proj = sh.m_attack != null && sh.m_attack.m_attackProjectile != null
                    ? sh.m_attack.m_attackProjectile.GetComponent<Projectile>() : null;
                // Projectile damage is added at weight one; any exception while reading it is
                // swallowed, leaving the item's own damages.
                if (proj != null) d.Add(proj.m_damage, 1);
            }
            catch { }
            // Poison counts as spirit, and only these four decide the element; physical types
            // count towards total alone.
            float fire = d.m_fire, frost = d.m_frost, lightning = d.m_lightning, spirit = d.m_spirit + d.m_poison;
            total = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + fire + frost + lightning + spirit;
            float best = Mathf.Max(Mathf.Max(fire, frost), Mathf.Max(lightning, spirit));
            // With no elemental damage, blood magic staffs read as Dark and all others as
            // versatile.
            if (best <= 0f) return sh.m_skillType == Skills.SkillType.BloodMagic ? (Element?)Element.Dark : null;
            // Ties go to fire, then frost, then lightning, so frost 30 with lightning 30 gives
            // Ice; spirit wins only when it alone is highest.
            if (best == fire) return (Element?)Element.Fire;
            if (best == frost) return (Element?)Element.Ice;
            if (best == lightning) return (Element?)Element.Lightning;
            return (Element?)Element.Dark;
        }

        static bool Touches(SpellDef s, Element e)
        {
            // A hybrid touches both of its ring elements.
            return s.IsHybrid ? (s.HybA == e || s.HybB == e) : s.Element == e;
        }

        public static float PowerMult(SpellDef s)
        {
            // Always reads the local player's staff.
            Def d = InHand(Player.m_localPlayer);
            if (d == null || s == null || s.Tier == 0) return 1f;
            if (!d.El.HasValue) return 1f + d.Power;                                // versatile: every element
            // An advanced Ice staff (0.20) gives 1.2 for Frost Cone and for the Lightning and Ice
            // hybrid, and 1.0 for Fire Bolt.
            return Touches(s, d.El.Value) ? 1f + d.Power : 1f;
        }
    }
}
