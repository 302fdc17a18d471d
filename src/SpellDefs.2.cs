/*
 * Builds and serves a fixed catalog of spell definitions and a short list of upgrade tricks.
 * SpellDefs maps each element to display names, blurbs and two colour sets. Its Init fills the
 * catalog once, adding every spell to both a list and an id dictionary and then copying English
 * text onto the same objects. Lookups go by string id or by element and tier. Hybrid spells sit
 * between neighbouring elements of the Ring array and take both of their colours. Tricks lists
 * upgrades tied to one spell kind each and records which ones the player has learned in the data
 * held by the current MagicController.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    public static class SpellDefs
    {
        /// <summary>
        /// Both languages are passed to Lang.T on every call. Any element outside the five named
        /// cases, Element.Hybrid included, falls to the default and is named Hybrid.
        /// </summary>
        public static string ElementName(Element e)
        {
            switch (e)
            {
                case Element.Fire:      return Lang.T("Огонь", "Fire");
                case Element.Lightning: return Lang.T("Молния", "Lightning");
                case Element.Ice:       return Lang.T("Лёд", "Ice");
                case Element.Dark:      return Lang.T("Тьма", "Dark");
                case Element.Life:      return Lang.T("Жизнь", "Life");
                default:                return Lang.T("Гибрид", "Hybrid");
            }
        }

        /// <summary>
        /// Only the five ring elements have a blurb; Hybrid and any other value get an empty string
        /// instead of translated text.
        /// </summary>
        public static string ElementBlurb(Element e)
        {
            switch (e)
            {
                case Element.Fire:      return Lang.T("Жжёт, взрывает, раскидывает", "Burns, blasts, scatters");
                case Element.Lightning: return Lang.T("Быстро, издалека и наверняка", "Fast, from afar, never misses");
                case Element.Ice:       return Lang.T("Держит врага на месте", "Holds the enemy in place");
                case Element.Dark:      return Lang.T("Проклятия, кровь и мертвецы", "Curses, blood and the dead");
                case Element.Life:      return Lang.T("Лечит и бережёт своих", "Heals and guards your own");
                default:                return "";
            }
        }

        /// <summary>
        /// Bright element colours made with Unity's three-argument Color constructor, so alpha is
        /// always 1. Anything outside the five elements is plain white.
        /// </summary>
        public static Color ElementColor(Element e)
        {
            switch (e)
            {
                case Element.Fire:      return new Color(1f, 0.45f, 0.15f);
                case Element.Lightning: return new Color(1f, 0.9f, 0.35f);
                case Element.Ice:       return new Color(0.45f, 0.8f, 1f);
                case Element.Dark:      return new Color(0.6f, 0.35f, 0.95f);
                case Element.Life:      return new Color(0.45f, 0.95f, 0.45f);
                default:                return Color.white;
            }
        }

        // Цвет для HUD посоха и иконок: приглушённые тона
        public static Color UiColor(Element e)
        {
            // Softer counterparts of ElementColor. The default case, a pale warm tone, covers
            // Hybrid and any other value. A hybrid spell avoids that default only when it is
            // passed as a SpellDef to the overload below.
            switch (e)
            {
                case Element.Fire:      return new Color(0.93f, 0.52f, 0.24f);
                case Element.Lightning: return new Color(0.94f, 0.83f, 0.50f);
                case Element.Ice:       return new Color(0.64f, 0.81f, 0.90f);
                case Element.Dark:      return new Color(0.68f, 0.55f, 0.80f);
                case Element.Life:      return new Color(0.63f, 0.79f, 0.45f);
                default:                return new Color(0.93f, 0.89f, 0.80f);
            }
        }

        // Гибрид окрашен в цвета обеих своих стихий, пополам
        public static Color UiColor(SpellDef d)
        {
            // A spell whose IsHybrid is false uses its own element's tone. For a hybrid, Lerp at
            // 0.5 averages each channel of its two parents. For example, index 0 mixes Fire (0.93,
            // 0.52, 0.24) with Lightning (0.94, 0.83, 0.50) into (0.935, 0.675, 0.37). This relies
            // on HybA and HybB, which AddHybrid fills from Ring.
            if (!d.IsHybrid) return UiColor(d.Element);
            return Color.Lerp(UiColor(d.HybA), UiColor(d.HybB), 0.5f);
        }

        // --- геометрия Круга: пять стихий, гибриды между соседями ---
        public static readonly Element[] Ring = { Element.Fire, Element.Lightning, Element.Ice, Element.Dark, Element.Life };

        // --- каталог ---
        public static readonly List<SpellDef> All = new List<SpellDef>();
        /// <summary>
        /// Mirror of All keyed by Id, filled in the same Add and AddHybrid calls; All keeps
        /// insertion order for listing. A repeated id would replace the dictionary entry but leave
        /// both objects in All.
        /// </summary>
        private static readonly Dictionary<string, SpellDef> ById = new Dictionary<string, SpellDef>();

        /// <summary>
        /// A tier spell key is the element's numeric enum value, an underscore and the tier, so
        /// tier 0 charms and tiers 1 to 5 share one scheme. The English table's keys, such as
        /// "2_3", only match if the enum values line up with them. Hybrid keys carry the h_ prefix
        /// and the ring index, so the two schemes cannot collide.
        /// </summary>
        public static string Id(Element e, int tier)  { return ((int)e) + "_" + tier; }
        public static string HybridId(int index)       { return "h_" + index; }

        /// <summary>
        /// Returns null for a null id, since TryGetValue would throw on a null key. It also returns
        /// null for any id never added, which means every id before Init has run.
        /// </summary>
        public static SpellDef Get(string id)
        {
            SpellDef d;
            return id != null && ById.TryGetValue(id, out d) ? d : null;
        }
        /// <summary>
        /// Build the key and defer to Get, so an unknown element, tier or hybrid index also gives
        /// null.
        /// </summary>
        public static SpellDef Get(Element e, int tier)  { return Get(Id(e, tier)); }
        public static SpellDef Hybrid(int index)          { return Get(HybridId(index)); }

        /// <summary>
        /// Only mana is changed: it is multiplied by ManaScale and rounded, while power and
        /// cooldown are stored as given. The new object goes into both All and ById so the two stay
        /// in step.
        /// </summary>
        private static void Add(Element e, int tier, SpellKind kind,
            string name, string desc, string powerLabel, float power, float mana, float cd)
        {
            // Worked example: base mana 8 becomes 10, and 7 becomes 8.75, which rounds to 9. 18
            // becomes 22.5, which Mathf.Round sends to the even 22, while 30 gives 37.5 and rounds
            // to 38.
            var d = new SpellDef
            {
                Id = Id(e, tier), Element = e, Tier = tier, Kind = kind,
                RuName = name, RuDesc = desc, RuLabel = powerLabel,
                Power = power, Mana = Mathf.Round(mana * ManaScale), Cooldown = cd
            };
            All.Add(d);
            ById[d.Id] = d;
        }

        // Вся магия на четверть «дороже по мане», цена округляется до целого.
        private const float ManaScale = 1.25f;

        // Цельный слот со своей маной и перезарядкой. В Кругу — между соседними стихиями.
        private static void AddHybrid(int index, SpellKind kind,
            string name, string desc, string powerLabel, float power, float mana, float cd)
        {
            // Hybrids always carry Element.Hybrid and tier 6. Their two parents come from Ring at
            // index and index + 1, with the modulo wrapping, so index 4 pairs Life with Fire. The
            // index must lie within 0 to 4, or Ring[index] throws.
            var d = new SpellDef
            {
                Id = HybridId(index), Element = Element.Hybrid, Tier = 6, Kind = kind,
                RuName = name, RuDesc = desc, RuLabel = powerLabel,
                Power = power, Mana = Mathf.Round(mana * ManaScale), Cooldown = cd,
                HybridIndex = index, HybA = Ring[index], HybB = Ring[(index + 1) % Ring.Length]
            };
            All.Add(d);
            ById[d.Id] = d;
        }

        // Повторный вызов задвоил бы каталог. Наполняем один раз, а `finally` ставит перевод в тех же объектах.
        public static void Init()
        {
            // The non-empty check makes repeated calls do nothing, so the catalog is built on the
            // first call only.
            if (All.Count > 0) return;
            // If InitDefs throws, the finally block still gives English text to the entries
            // already added before the exception leaves Init. A later call then returns early as
            // soon as All holds any entry.
            try { InitDefs(); }
            finally
            {
                // Each row holds, in order, the id, the English name, the description and the
                // power label.
                foreach (string[] s in English)
                {
                    SpellDef d = Get(s[0]);
                    // Rows whose id is not in the catalog are skipped. Spells with no row keep
                    // only their Russian fields.
                    if (d == null) continue;
                    d.EnName = s[1]; d.EnDesc = s[2]; d.EnLabel = s[3];
                }
            }
        }

        /// <summary>
        /// After the kind, the arguments are the Russian name, description and power label, then
        /// power, base mana and cooldown. What power means follows its label: damage for most
        /// spells, seconds for Freeze and the charms, a percentage for Curse. The call order fixes
        /// the order of All: five tiers per element in Ring order, then the five hybrids, then the
        /// tier 0 charms.
        /// </summary>
        private static void InitDefs()
        {
            // --- Огонь ---
            Add(Element.Fire, 1, SpellKind.FireBolt,
                "Снаряд",
                "Огненный шар летит прямо, метров на тридцать, и взрывается. Задевает всех в паре метров, цель ещё и загорается.",
                "урон", 6, 8, 1.5f);
            // Power here is the total damage over the whole burn, as its label says. Mana 15
            // scales to 18.75 and is stored as 19.
            Add(Element.Fire, 2, SpellKind.Ignite,
                "Поджог",
                "Поджигает того, на кого вы смотрите. Пламя горит 6 секунд.",
                "урон за 6 с", 14, 15, 6);
            Add(Element.Fire, 3, SpellKind.Explosion,
                "Взрыв",
                "Взрыв там, куда вы смотрите. Радиус 4 м, всех раскидывает в стороны.",
                "урон", 40, 30, 12);
            Add(Element.Fire, 4, SpellKind.FireWall,
                "Стена огня",
                "Стена огня шириной 8 м встаёт поперёк взгляда и горит 6 секунд. Сквозь неё лучше не ходить.",
                "урон в секунду", 15, 45, 25);
            Add(Element.Fire, 5, SpellKind.Meteor,
                "Метеор",
                "Через полторы секунды с неба падает горящий камень. Радиус 6 м, выживших поджигает.",
                "урон", 150, 80, 90);

            // --- Молния ---
            Add(Element.Lightning, 1, SpellKind.Spark,
                "Разряд",
                "Молния сразу бьёт в цель, до 15 м. Промахнуться почти невозможно.",
                "урон", 10, 7, 1.2f);
            Add(Element.Lightning, 2, SpellKind.Chain,
                "Цепь",
                "Молния бьёт в цель и перескакивает ещё на двоих. С каждым прыжком на 20% слабее.",
                "урон", 20, 18, 7);
            // For this spell, power is a range in metres, not damage.
            Add(Element.Lightning, 3, SpellKind.Blink,
                "Рывок",
                "Переносит вас вперёд, туда, куда вы смотрите. Выручает, когда тролль уже замахнулся.",
                "дальность, м", 10, 20, 10);
            Add(Element.Lightning, 4, SpellKind.ThunderNova,
                "Удар грома",
                "Гром вокруг вас на 5 м. Всех оглушает и отбрасывает.",
                "урон", 50, 40, 20);
            Add(Element.Lightning, 5, SpellKind.ThorsWrath,
                "Гнев Тора",
                "Тор бьёт с небес: 6 молний по врагам вокруг (15 м) за 4 секунды.",
                "урон за молнию", 60, 85, 90);

            // --- Лёд ---
            Add(Element.Ice, 1, SpellKind.IceShard,
                "Ледяная игла",
                "Ледяной осколок. Раненая цель 2 секунды движется на 15% медленнее.",
                "урон", 11, 8, 1.5f);
            Add(Element.Ice, 2, SpellKind.FrostCone,
                "Иней",
                "Стужа на 6 м перед вами. Всех, кого она коснётся, замедляет на 40% на 4 секунды.",
                "урон", 15, 15, 8);
            // Power 2.5 is a duration in seconds and the only fractional power in the catalog.
            Add(Element.Ice, 3, SpellKind.Freeze,
                "Заморозка",
                "Цель вмерзает в лёд. Павшие не вмерзают, а лишь сильно замедляются.",
                "длительность, с", 2.5f, 30, 15);
            Add(Element.Ice, 4, SpellKind.IceArmor,
                "Ледяной доспех",
                "Ледяной щит на 10 секунд. Принимает удары на себя, а того, кто бьёт, замедляет.",
                "поглощение", 60, 40, 30);
            Add(Element.Ice, 5, SpellKind.EternalWinter,
                "Вечная зима",
                "Метель вокруг вас на 10 м и 8 секунд. Всё внутри мёрзнет и вдвое замедляется.",
                "урон в секунду", 20, 90, 100);

            // --- Тьма ---
            Add(Element.Dark, 1, SpellKind.Curse,
                "Проклятие",
                "Проклятая цель 8 секунд получает больше урона. От всех, а не только от вас.",
                "% доп. урона", 15, 10, 4);
            Add(Element.Dark, 2, SpellKind.Drain,
                "Вампиризм",
                "Три секунды вы тянете жизнь из цели. Половина урона лечит вас.",
                "урон в секунду", 12, 20, 10);
            Add(Element.Dark, 3, SpellKind.Fear,
                "Страх",
                "Враги в 6 м отлетают, глохнут и разбегаются. На Павших не действует.",
                "длительность, с", 3, 30, 18);
            Add(Element.Dark, 4, SpellKind.SummonDraugr,
                "Драугр",
                "Поднимает драугра, который 30 секунд сражается за вас. Благодарности от него не ждите.",
                "здоровье призыва", 200, 50, 45);
            // Base mana 90 becomes 112.5 after scaling, and Mathf.Round takes it to the even 112.
            // The same holds for every other base of 90 here.
            Add(Element.Dark, 5, SpellKind.HelGate,
                "Врата Хель",
                "Врата открываются на 10 секунд. Из них выходят три скелета, а враги рядом (8 м) теряют здоровье.",
                "% здоровья в секунду", 4, 90, 120);

            // --- Жизнь ---
            Add(Element.Life, 1, SpellKind.Heal,
                "Лечение",
                "Лечит того, на кого вы смотрите. Если никого нет, лечит вас.",
                "лечение", 20, 10, 3);
            Add(Element.Life, 2, SpellKind.Regen,
                "Реген",
                "Вы и все рядом (5 м) понемногу исцеляетесь 10 секунд.",
                "лечение за 10 с", 40, 18, 10);
            Add(Element.Life, 3, SpellKind.Ward,
                "Щит",
                "Щит на союзника, на которого вы смотрите, или на вас. Держится 8 секунд.",
                "поглощение", 50, 25, 12);
            Add(Element.Life, 4, SpellKind.Cleanse,
                "Очищение",
                "Снимает огонь, яд, холод и замедления со всех рядом (8 м) и подлечивает.",
                "лечение", 30, 35, 20);
            Add(Element.Life, 5, SpellKind.Resurrect,
                "Воскрешение",
                "Метка на союзника на 20 секунд. Удар, который должен был его убить, не убьёт.",
                "% здоровья после спасения", 30, 90, 150);

            // Гибриды: по одному между соседними стихиями Круга
            AddHybrid(0, SpellKind.FireStorm,
                "Огненный шторм",
                "Огненный смерч ползёт вперёд 6 секунд и бьёт огнём и молнией.",
                "урон в секунду (каждой стихией)", 25, 100, 100);
            // Index 1 joins Lightning and Ice in Ring, index 2 joins Ice and Dark, and index 3
            // joins Dark and Life. Only the index decides the parents and colours; the kind passed
            // alongside is not matched against them.
            AddHybrid(1, SpellKind.IceStorm,
                "Ледяная буря",
                "Метель на 10 м и 8 секунд. Каждую секунду в кого-то бьёт молния, по замёрзшим вдвое сильнее.",
                "урон молнии", 45, 100, 100);
            AddHybrid(2, SpellKind.HelChains,
                "Цепи Хель",
                "Цепи хватают до пяти врагов в 12 м, держат их 3 секунды и тянут из них жизнь в вас.",
                "урон в секунду с цели", 15, 95, 90);
            AddHybrid(3, SpellKind.SoulHarvest,
                "Жатва душ",
                "12 секунд часть урона, который наносят свои в 15 м, лечит весь отряд.",
                "% урона в лечение", 20, 100, 120);
            // Index 4 wraps: its second parent is Ring[0], which is Fire.
            AddHybrid(4, SpellKind.Phoenix,
                "Феникс",
                "Огненная птица 10 секунд кружит рядом: жжёт врагов в 4 м, лечит своих и однажды не даст вам умереть.",
                "урон в секунду", 30, 110, 180);

            // Заговоры: у каждой стихии свой
            Add(Element.Fire, 0, SpellKind.BlessFire,
                "Заговор огня",
                "5 минут огонь жжёт вполовину слабее.",
                "длительность, с", 300, 24, 60);
            // Charms use tier 0, so their ids end in _0 and never clash with tiers 1 to 5. All
            // five share power 300 seconds, base mana 24 (stored as 30) and cooldown 60.
            Add(Element.Lightning, 0, SpellKind.BlessLightning,
                "Заговор молнии",
                "5 минут вы бегаете на 10% быстрее, выносливость восстанавливается быстрее, а молния бьёт слабее.",
                "длительность, с", 300, 24, 60);
            Add(Element.Ice, 0, SpellKind.BlessIce,
                "Заговор льда",
                "5 минут мороз вас не берёт: в горах нет замерзания, а лёд ранит вполовину слабее.",
                "длительность, с", 300, 24, 60);
            Add(Element.Dark, 0, SpellKind.BlessDark,
                "Заговор тьмы",
                "5 минут яд действует вполовину слабее.",
                "длительность, с", 300, 24, 60);
            Add(Element.Life, 0, SpellKind.BlessLife,
                "Заговор жизни",
                "5 минут здоровье восстанавливается в полтора раза быстрее.",
                "длительность, с", 300, 24, 60);
        }

        // Английский перевод. Заклинания без перевода остаются на русском.
        private static readonly string[][] English =
        {
            // id, EnName, EnDesc, EnLabel
            new[] {"0_1", "Firebolt", "A fireball flies straight for about thirty metres and bursts. Hits everyone within a couple of metres and sets the target alight.", "damage"},
            new[] {"0_2", "Ignite", "Sets whoever you look at on fire. Burns for 6 seconds.", "damage over 6 s"},
            new[] {"0_3", "Blast", "An explosion where you look. 4 m radius, throws everyone aside.", "damage"},
            new[] {"0_4", "Wall of Fire", "An 8 m wall of fire rises across your view and burns for 6 seconds. Better not walk through it.", "damage per second"},
            new[] {"0_5", "Meteor", "A second and a half later a burning rock falls from the sky. 6 m radius, survivors catch fire.", "damage"},
            new[] {"1_1", "Spark", "Lightning strikes the target at once, up to 15 m. Almost impossible to miss.", "damage"},
            new[] {"1_2", "Chain Lightning", "Strikes the target and jumps to two more. Each jump is 20% weaker.", "damage"},
            new[] {"1_3", "Blink", "Carries you forward to where you look. Handy when the troll is already swinging.", "range, m"},
            new[] {"1_4", "Thunderclap", "Thunder around you within 5 m. Stuns and knocks everyone back.", "damage"},
            new[] {"1_5", "Thor's Wrath", "Thor strikes from the heavens: 6 bolts at enemies around you (15 m) over 4 seconds.", "damage per bolt"},
            new[] {"2_1", "Ice Shard", "A shard of ice. On hit the target moves 15% slower for 2 seconds.", "damage"},
            new[] {"2_2", "Hoarfrost", "Blows cold 6 m ahead of you. Everyone in the cone is slowed by 40% for 4 seconds.", "damage"},
            new[] {"2_3", "Freeze", "The target is locked in ice. The Forsaken don't freeze, they only slow down a lot.", "duration, s"},
            new[] {"2_4", "Ice Armor", "An ice shield for 10 seconds. Takes the blows for you and slows whoever strikes.", "absorbs"},
            new[] {"2_5", "Fimbulwinter", "A blizzard around you, 10 m for 8 seconds. Everything inside freezes and moves at half speed.", "damage per second"},
            new[] {"3_1", "Curse", "A cursed target takes more damage for 8 seconds. From everyone, not just you.", "% extra damage"},
            new[] {"3_2", "Life Drain", "For three seconds you pull the life out of the target. Half the damage heals you.", "damage per second"},
            new[] {"3_3", "Dread", "Enemies within 6 m are thrown back, stunned and scatter. Doesn't work on the Forsaken.", "duration, s"},
            new[] {"3_4", "Raise Draugr", "Raises a draugr that fights for you for 30 seconds. Expect no gratitude.", "summon health"},
            new[] {"3_5", "Hel's Gate", "The gate opens for 10 seconds. Three skeletons walk out, and enemies nearby (8 m) lose health.", "% health per second"},
            new[] {"4_1", "Mend", "Heals whoever you look at. If nobody is there, heals you.", "healing"},
            new[] {"4_2", "Renewal", "You and everyone nearby (5 m) slowly heal for 10 seconds.", "healing over 10 s"},
            new[] {"4_3", "Shield", "A shield on the ally you look at, or on you. Lasts 8 seconds.", "absorbs"},
            new[] {"4_4", "Cleanse", "Removes fire, poison, frost and slows from everyone nearby (8 m) and heals a little.", "healing"},
            new[] {"4_5", "Second Life", "Marks an ally for 20 seconds. The blow that should have killed them won't.", "% health after rescue"},
            new[] {"h_0", "Firestorm", "A fiery whirlwind crawls forward for 6 seconds, striking with fire and lightning.", "damage per second (each element)"},
            new[] {"h_1", "Ice Storm", "A blizzard 10 m wide for 8 seconds. Every second lightning strikes someone, twice as hard on the frozen.", "lightning damage"},
            new[] {"h_2", "Hel's Chains", "Chains grab up to five enemies within 12 m, hold them for 3 seconds and pull their life into you.", "damage per second per target"},
            new[] {"h_3", "Soul Harvest", "For 12 seconds part of the damage your allies deal within 15 m heals the whole party.", "% damage to healing"},
            new[] {"h_4", "Phoenix", "A fire bird circles you for 10 seconds: burns enemies within 4 m, heals your own and once keeps you from dying.", "damage per second"},
            new[] {"0_0", "Charm of Fire", "For 5 minutes fire burns you half as much.", "duration, s"},
            new[] {"1_0", "Charm of Lightning", "For 5 minutes you run 10% faster, stamina comes back quicker and lightning hits softer.", "duration, s"},
            new[] {"2_0", "Charm of Ice", "For 5 minutes the cold can't touch you: no freezing in the mountains, frost hits half as hard.", "duration, s"},
            new[] {"3_0", "Charm of Darkness", "For 5 minutes poison works half as well on you.", "duration, s"},
            new[] {"4_0", "Charm of Life", "For 5 minutes your health comes back one and a half times faster.", "duration, s"},
        };
    }

    // Трюк — апгрейд, взятый из Круга. Сам по себе заклинаний не даёт, только меняет уже известное.
    public static class Tricks
    {
        /// <summary>
        /// One upgrade. Id is the key stored in the player's learned list and searched by ById,
        /// Name and Desc are paired texts, and Kind is the single spell it changes.
        /// </summary>
        public class Def
        {
            public string Id;
            public Tx Name;
            public Tx Desc;
            public SpellKind Kind;     // какое заклинание улучшает
        }

        /// <summary>
        /// Each kind appears once in this list. For returns the first match, so a second trick for
        /// the same kind could not be reached through For or Has.
        /// </summary>
        public static readonly List<Def> All = new List<Def>
        {
            new Def { Id = "meteor", Kind = SpellKind.Meteor,
                Name = new Tx("Расколотый метеор", "Shattered Meteor"),
                Desc = new Tx("Метеор раскалывается в небе: рядом падают ещё два осколка поменьше.",
                              "The meteor splits in the sky: two smaller shards fall beside it.") },
            new Def { Id = "chain", Kind = SpellKind.Chain,
                Name = new Tx("Ветвистая молния", "Forked Lightning"),
                Desc = new Tx("Цепь перескакивает на пятерых, а не на троих, и слабеет медленнее.",
                              "Chain Lightning jumps to five targets instead of three and weakens more slowly.") },
            new Def { Id = "drain", Kind = SpellKind.Drain,
                Name = new Tx("Голодная кровь", "Hungry Blood"),
                Desc = new Tx("Вампиризм лечит на весь урон, а не на половину.",
                              "Life Drain heals for all the damage, not half.") },
            new Def { Id = "shards", Kind = SpellKind.IceShard,
                Name = new Tx("Веер осколков", "Shard Fan"),
                Desc = new Tx("Ледяная игла летит веером из трёх осколков, каждый вполовину слабее.",
                              "Ice Shard flies as a fan of three shards, each half as strong.") },
            new Def { Id = "heal", Kind = SpellKind.Heal,
                Name = new Tx("Тёплые руки", "Warm Hands"),
                Desc = new Tx("Лечение задевает и тех, кто стоит рядом с целью, на треть силы.",
                              "Mend also touches those standing next to the target, at a third of its power.") },
            new Def { Id = "blast", Kind = SpellKind.Explosion,
                Name = new Tx("Сухой запал", "Dry Tinder"),
                Desc = new Tx("После взрыва все задетые ещё горят.",
                              "Everyone caught in the Blast keeps burning afterwards.") },
            new Def { Id = "freeze", Kind = SpellKind.Freeze,
                Name = new Tx("Долгая зима", "Long Winter"),
                Desc = new Tx("Заморозка цепляет и врагов рядом с целью, на половину времени.",
                              "Freeze also catches enemies next to the target, for half the time.") },
        };

        /// <summary>
        /// Linear search by id; returns null for an unknown or null id.
        /// </summary>
        public static Def ById(string id)
        {
            foreach (Def d in All) if (d.Id == id) return d;
            return null;
        }

        // Трюк, который улучшает данное заклинание
        public static Def For(SpellKind k)
        {
            // Stops at the first trick whose Kind matches and returns null for kinds with no
            // trick.
            foreach (Def d in All) if (d.Kind == k) return d;
            return null;
        }

        /// <summary>
        /// Read again on every access, so it follows whichever MagicController instance exists at
        /// that moment and is null when there is none. The methods below check it before touching
        /// tricks.
        /// </summary>
        private static PlayerMagicData D
        {
            get
            {
                return MagicController.Instance != null ? MagicController.Instance.Data : null;
            }
        }

        /// <summary>
        /// Without player data this answers false rather than throwing, and so does Has.
        /// </summary>
        public static bool Knows(string id) { return D != null && D.tricks.Contains(id); }
        public static bool Has(SpellKind k)
        {
            // Two lookups: first the trick for the kind, then whether its id was learned. A kind
            // with no trick, such as Blink, gives false.
            Def d = For(k);
            return d != null && Knows(d.Id);
        }

        public static bool Learn(string id)
        {
            // Returns false when there is no player data, when the id names no trick, or when it
            // is already learned, so no duplicate id is added here.
            if (D == null || ById(id) == null || D.tricks.Contains(id)) return false;
            D.tricks.Add(id);
            // MarkDirty runs only after an actual addition, never on a refused call.
            MagicController.Instance.MarkDirty();
            return true;
        }
    }
}
