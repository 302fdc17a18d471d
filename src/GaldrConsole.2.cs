/*
 * Registers one console command, galdr, whose first argument picks either a test action on the
 * running MagicController or one of the FxCatalog tools. Run refuses every subcommand until a
 * world is loaded, then parses the optional numeric second argument once for the subcommands that
 * use it. Replies go back to the terminal through Lang.T, which is given a Russian and an English
 * string.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Galdr
{
    // Команды консоли для проверки мода:
    //   galdr mana          — восстановить ману до максимума
    //   galdr mana 50       — установить ману
    //   galdr infmana       — бесконечная мана
    //   galdr knowledge 100 — добавить знаний
    //   galdr cd            — сбросить все перезарядки
    //   galdr book          — открыть гримуар и заметки
    //   galdr fxdump / fx / fxfind — инструменты для казиса
    public static class GaldrConsole
    {
        private static void Register()
        {
            // Run is passed as the handler, and the description string shows the accepted forms.
            new Terminal.ConsoleCommand("galdr",
                "[mana N | infmana | knowledge N | cd | book | fxdump | fx name] — Galdr test commands", Run,
                true, false, false, false, false, false);
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            Terminal term = args.Context;
            MagicController mc = MagicController.Instance;
            if (mc == null || mc.Data == null || Player.m_localPlayer == null)
            {
                term.AddString(Lang.T("Гальдр: сначала войдите в мир", "Galdr: enter a world first"));
                return;
            }
            // Args[0] is the command name itself. A missing subcommand becomes "" and falls
            // through to the usage line.
            string sub = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "";
            float num = 0f;
            // Commas are turned into dots and parsing uses the invariant culture, so "2,5" and
            // "2.5" both give 2.5. A missing or unparseable value leaves hasNum false and num at
            // 0.
            bool hasNum = args.Args.Length > 2 && float.TryParse(args.Args[2].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out num);

            switch (sub)
            {
                case "mana":
                    // Without a number, mana is refilled to MaxMana. A negative number is raised
                    // to 0, and no upper cap is applied here.
                    mc.Mana = hasNum ? Mathf.Max(0f, num) : mc.MaxMana();
                    term.AddString(Lang.T("Мана: ", "Mana: ") + Mathf.FloorToInt(mc.Mana) + " / " + Mathf.FloorToInt(mc.MaxMana()));
                    break;
                case "infmana":
                    // Each call flips the flag, so running the subcommand twice switches it back
                    // off.
                    mc.InfiniteMana = !mc.InfiniteMana;
                    term.AddString(Lang.T("Бесконечная мана: ", "Infinite mana: ") + (mc.InfiniteMana ? Lang.T("вкл", "on") : Lang.T("выкл", "off")));
                    break;
                case "knowledge":
                    if (!hasNum) { term.AddString(Lang.T("Сколько? Например: galdr knowledge 500", "How much? For example: galdr knowledge 500")); break; }
                    // The number is added to the current knowledge, and the floored total is
                    // printed afterwards.
                    mc.DebugAddKnowledge(num);
                    term.AddString(Lang.T("Знаний: ", "Knowledge: ") + Mathf.FloorToInt(mc.Data.knowledge));
                    break;
                case "cd":
                    mc.ResetCooldowns();
                    term.AddString(Lang.T("Перезарядки сброшены", "Cooldowns reset"));
                    break;
                case "book":
                    GuideBook.Open(Player.m_localPlayer);
                    break;
                case "fxdump":
                    term.AddString(Lang.T("Список эффектов: ", "Effect list: ") + FxCatalog.Dump());
                    break;
                case "fxfind":
                    // The raw argument is passed on, and Find handles the lowercasing.
                    term.AddString(args.Args.Length > 2 ? FxCatalog.Find(args.Args[2]) : Lang.T("Что искать? Например: galdr fxfind fire", "Search for what? For example: galdr fxfind fire"));
                    break;
                case "fx":
                    if (args.Args.Length < 3) { term.AddString(Lang.T("Какой? Например: galdr fx fx_Lightning 1", "Which one? For example: galdr fx fx_Lightning 1")); break; }
                    float sc = 1f;
                    // A failed TryParse sets sc to 0, which the next line turns into 1. So "galdr
                    // fx name abc" shows the effect at normal size, and so does any negative
                    // scale.
                    if (args.Args.Length > 3) float.TryParse(args.Args[3].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out sc);
                    term.AddString(FxCatalog.Show(args.Args[2], sc <= 0f ? 1f : sc));
                    break;
                default:
                    // The usage line lists only the magic commands, not fxdump, fxfind or fx.
                    term.AddString("galdr mana [N] | galdr infmana | galdr knowledge N | galdr cd | galdr book");
                    break;
            }
        }
    }
}
