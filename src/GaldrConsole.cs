/*
 * Registers the "galdr" cheat command, along with the separate scan command, and carries out its
 * subcommands. Run first requires a world with magic data and a local player, then reads the
 * subcommand and an optional number. It marks the world as tainted for the subcommands that hand
 * out resources, then switches on the subcommand. Give delivers items in stack-sized chunks, into
 * the inventory when they fit and dropped in front of the player otherwise.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// cheat commands for testing: galdr mana, galdr infmana, galdr knowledge 50, galdr cd,
    /// galdr staves, galdr food, galdr upgrade, galdr book, galdr fxdump, galdr fxfind, galdr fx.
    /// the commands that hand out free mana, knowledge, cooldowns or items taint the world.
    /// </summary>
    public static class GaldrConsole
    {
        /// <summary>
        /// splits amount into chunks of at most one stack; amount 120 with a stack of 50 goes as
        /// 50, 50, 20. False only when player or prefab is missing; zero or negative amount gives
        /// nothing and returns true.
        /// </summary>
        static bool Give(GameObject prefab, int amount)
        {
            var pl = Player.m_localPlayer;
            if (pl == null || prefab == null) return false;
            var it = prefab.GetComponent<ItemDrop>();
            // at least 1, because a zero stack size would make take zero and the loop would never
            // end.
            int stack = it != null ? Mathf.Max(1, it.m_itemData.m_shared.m_maxStackSize) : 1;
            var inv = pl.GetInventory();
            while (amount > 0)
            {
                int take = Mathf.Min(amount, stack);
                if (inv != null && inv.CanAddItem(prefab, take))
                    pl.PickupPrefab(prefab, take);
                else
                {
                    var drop = UnityEngine.Object.Instantiate(prefab,
                        pl.transform.position + pl.transform.forward + Vector3.up,
                        Quaternion.identity).GetComponent<ItemDrop>();
                    // the dropped object is spawned even without an ItemDrop; it is simply not
                    // resized then.
                    if (drop != null) drop.SetStack(take);
                }
                amount -= take;
            }
            return true;
        }

        static void Register()
        {
            // registered as a cheat, unlike the scan command, which is registered with isCheat
            // false.
            new Terminal.ConsoleCommand("galdr", Lang.T("galdrconsole.help"),
                Run, isCheat: true, onlyServer: false);
            GaldrScan.Register();
        }

        static void Run(Terminal.ConsoleEventArgs args)
        {
            var t = args.Context;
            var mc = MagicController.Instance;
            if (mc == null || mc.Data == null || Player.m_localPlayer == null)
            {
                t.AddString(Lang.T("galdrconsole.galdr_enter_a_world_first"));
                return;
            }
            // a missing subcommand becomes an empty string and falls through to the usage text.
            string sub = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "";
            float num = 0f;
            // the number comes only from the third token; a comma is turned into a dot so "2,5"
            // parses as 2.5 under the invariant culture.
            bool hasNum = args.Args.Length > 2
                && float.TryParse(args.Args[2].Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out num);
            if (!hasNum) num = 0f;
            // only the commands that hand out free mana, knowledge or items cost anything.
            // opening a gui or scanning is none of these.
            if (sub == "mana" || sub == "infmana" || sub == "knowledge" || sub == "cd" || sub == "staves" || sub == "food")
                Stats.Taint(Stats.TaintGaldr);

            // the taint above has already happened by now, so for example "knowledge" without a
            // number still taints the world.
            switch (sub)
            {
                case "mana":
                    // a given number is floored at zero but not capped at the maximum; with no
                    // number the mana is filled to the maximum.
                    mc.Mana = hasNum ? Mathf.Max(0f, num) : mc.MaxMana();
                    t.AddString(Lang.F("galdrconsole.mana_n", Mathf.FloorToInt(mc.Mana), Mathf.FloorToInt(mc.MaxMana())));
                    break;
                case "infmana":
                    mc.InfiniteMana = !mc.InfiniteMana;
                    t.AddString(Lang.F("galdrconsole.infmana_n", (mc.InfiniteMana ? Lang.T("galdrconsole.on") : Lang.T("galdrconsole.off"))));
                    break;
                case "knowledge":
                    if (!hasNum) { t.AddString(Lang.T("galdrconsole.how_much_for_example_galdr")); break; }
                    mc.DebugAddKnowledge(num);
                    t.AddString(Lang.F("galdrconsole.knowledge_n", Mathf.FloorToInt(mc.Data.knowledge)));
                    break;
                case "cd":
                    mc.ResetCooldowns();
                    t.AddString(Lang.T("galdrconsole.cooldowns_reset"));
                    break;
                case "staves":
                    // counts only staves with a created prefab that Give accepted.
                    int n = 0;
                    foreach (var d in Staves.All)
                        if (d.Prefab != null && Give(d.Prefab, 1)) n++;
                    t.AddString(Lang.F("galdrconsole.given", n));
                    break;
                case "food":
                    // galdr food 5 gives five of each food, potion and scroll.
                    int take = hasNum ? Mathf.Clamp(Mathf.RoundToInt(num), 1, 50) : 5;
                    // the amount is rounded and clamped to 1..50, so 0.4 becomes 1, 80 becomes 50,
                    // and no number gives 5.
                    int fn = 0;
                    foreach (var d in ManaFoods.All)
                        if (d.Prefab != null && (d.Kind == ManaFoods.Kind.Food
                            || d.Kind == ManaFoods.Kind.Potion || d.Kind == ManaFoods.Kind.Scroll)
                            && Give(d.Prefab, take)) fn++;
                    t.AddString(Lang.F("galdrconsole.given", fn));
                    break;
                case "upgrade":
                    // the little fanfare at the moment of the breakthrough. if it plays
                    // nothing, this line shows which sound was tried.
                    Sfx.Upgrade();
                    t.AddString("upgrade: " + Sfx.LastUpgrade);
                    break;
                case "book":
                    GuideBook.Open(Player.m_localPlayer);
                    break;
                case "fxdump":
                    t.AddString(Lang.F("galdrconsole.fxdump_n", FxCatalog.Dump()));
                    break;
                case "fxfind":
                    // the raw token is passed on; Find does its own lowercasing.
                    t.AddString(args.Args.Length > 2 ? FxCatalog.Find(args.Args[2]) : Lang.T("galdrconsole.search_for_what_for_example"));
                    break;
                case "fx":
                    if (args.Args.Length < 3) { t.AddString(Lang.T("galdrconsole.which_one_for_example_galdr")); break; }
                    // a scale that fails to parse leaves sc at 0, which the call below turns back
                    // into 1.
                    float sc = 1f;
                    if (args.Args.Length > 3)
                        float.TryParse(args.Args[3].Replace(',', '.'),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out sc);
                    t.AddString(FxCatalog.Show(args.Args[2], sc <= 0f ? 1f : sc));
                    break;
                default:
                    t.AddString(Lang.T("galdrconsole.usage"));
                    break;
            }
        }
    }
}
