/*
 * Builds the pages of the in-game spell book as localized rich text, tailored to the reading
 * player's progress. Pages() reads key bindings, the respec cost and boss gates from GaldrConfig,
 * finds the player's native element through MagicController, and derives flags from Progression
 * that decide which optional chapters appear. Fixed chapters come first, then one page per element
 * listing only the spells the reader may see, an optional page of two-element spells, and a
 * closing page. Every string passes through T, which hands a Russian and an English variant to
 * Lang.T, so edits must change both variants together. Before it is returned, the list is padded
 * to an even number of pages.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// The book's text, gathered in one place. Numbers are read from their config entries.
    /// </summary>
    public static class BookText
    {
        /// <summary>
        /// Opening rich-text color tag for spell headings on the element and hybrid pages. The
        /// fixed chapters write the same color inline as literal tags, so changing the color here
        /// does not recolor them.
        /// </summary>
        private const string Red = "<color=#6b1d0c>";
        /// <summary>
        /// Closes the tag opened by Red. Every heading that appends Red also appends End before its
        /// newline, so the markup stays balanced.
        /// </summary>
        private const string End = "</color>";

        /// <summary>
        /// Shorthand for Lang.T with the Russian text first and the English text second. Every
        /// user-facing string in this class goes through it.
        /// </summary>
        private static string T(string ru, string en) { return Lang.T(ru, en); }

        /// <summary>
        /// Turns a key binding into the phrase that is inserted after "Hold" on the casting page.
        /// The Russian texts are in the accusative case.
        /// </summary>
        public static string Key(KeyCode k)
        {
            // Only the three mouse buttons get descriptive names. Every other KeyCode falls
            // through to its enum name.
            switch (k)
            {
                // Mouse3 and Mouse4 are described as the back and front side buttons.
                case KeyCode.Mouse3: return T("заднюю боковую кнопку мыши", "the back side mouse button");
                case KeyCode.Mouse4: return T("переднюю боковую кнопку мыши", "the front side mouse button");
                // Mouse2 is the middle button, and it is named as the wheel.
                case KeyCode.Mouse2: return T("колесо мыши", "the mouse wheel");
                // Uses the enum name wrapped in an article and a noun. For example, KeyCode.V
                // gives "the V key" in English and "клавишу V" in Russian, where the trailing part
                // is empty.
                default: return T("клавишу ", "the ") + k + T("", " key");
            }
        }
        /// <summary>
        /// Returns the display name of the boss whose defeat gates the given tier, or null when the
        /// BossGate entry is null or its value is empty. Pages() asks for tiers 3 to 6. It falls
        /// back to "a strong foe" for 3 to 5, and it drops the sentence that mentions tier 6 when
        /// this returns null.
        /// </summary>
        private static string Boss(int tier)
        { var gate = GaldrConfig.BossGate[tier]; string n = gate != null ? gate.Value : ""; return string.IsNullOrEmpty(n) ? null : Progression.BossName(n); }

        /// <summary>
        /// Gives each element its italic flavour line, which opens that element's page.
        /// </summary>
        private static string Lore(Element e)
        {
            switch (e)
            {
                case Element.Fire: return T("Огонь кусается. С него проще всего начать, и на нём же проще всего сгореть.", "Fire bites. It is the easiest to begin with, and the easiest to be burned by.");
                case Element.Lightning: return T("Молния быстра. Она ударит прежде, чем враг поймёт, откуда.", "Lightning is swift. It strikes before the foe knows where from.");
                case Element.Ice: return T("Лёд почти не убивает. Зато замёрзший тролль не убьёт никого.", "Ice rarely kills. But a frozen troll kills no one either.");
                case Element.Dark: return T("Тьму я не люблю. Но мёртвые слушаются только её.", "I have no love for the dark. But the dead heed nothing else.");
                // The default branch covers Life, and also any Element value not listed above.
                default: return T("Жизнь исцеляет. Если странствуете не один, выбирайте её.", "Life heals. If you do not travel alone, choose it.");
            }
        }

        /// <summary>
        /// Gives the Roman numeral used in spell headings. Only 1 to 4 are mapped explicitly, so
        /// any other value, including 5, yields "V". Pages() only passes tiers 1 to 5.
        /// </summary>
        private static string Roman(int t) { return t == 1 ? "I" : t == 2 ? "II" : t == 3 ? "III" : t == 4 ? "IV" : "V"; }

        /// <summary>Food lines: two lands always, then one more per boss defeated.</summary>
        private static string FoodLines()
        {
            // Shows two lands plus one for each defeated boss, capped at the six Foods entries.
            // For example, 0 bosses shows 2 lines, 3 bosses shows 5, and 4 or more shows all 6.
            // FloorToInt drops any fraction before the +2.
            int n = Mathf.Clamp(Mathf.FloorToInt(Progression.BossesDefeated()) + 2, 2, Foods.Length);
            var s = new StringBuilder();
            // Foods is read as a prefix, so the order of the array decides which lands are
            // revealed first.
            for (int i = 0; i < n; i++) s.Append(Foods[i]).Append('\n');
            // The note about far lands is appended only while some entries are still hidden.
            if (n < Foods.Length) s.Append(T("<i>О дальних землях я допишу, когда вы туда доберётесь.</i>\n", "<i>I will write of the far lands once you reach them.</i>\n"));
            return s.ToString();
        }

        /// <summary>
        /// Builds the complete, ordered page list anew on each call from current config and
        /// progress. Nothing is cached, so the book reflects bosses defeated and tiers learned
        /// since the last call.
        /// </summary>
        public static List<Page> Pages()
        {
            // The cast key is phrased through Key(). The tree key below is shown as its raw enum
            // name.
            string key = Key(GaldrConfig.CastKey.Value);
            string tree = GaldrConfig.TreeKey.Value.ToString();
            // The rank threshold is read once and inserted twice into the Circle page.
            int thr = Progression.Threshold;
            string foe = T("сильный враг", "a strong foe");
            // Tiers 3, 4 and 5 fall back to a generic foe, so the Higher tiers page always has a
            // name to show.
            string armorBoss = Boss(3) ?? foe;
            string magesBoss = Boss(4) ?? foe;
            string backfire = Boss(5) ?? foe;
            // No fallback here: a null value removes the whole clause about the extra boss from
            // the Higher tiers page.
            string summoner = Boss(6);
            // The respec amount is rounded to a whole number for display. For example, 2.5 becomes
            // 2, because RoundToInt rounds halves to the even number.
            int respec = Mathf.RoundToInt(GaldrConfig.RespecAmount.Value);
            // When no Localization instance exists, a fixed greydwarf-eye text is used instead of
            // localizing the configured item. Either way, the result is lowercased to fit
            // mid-sentence.
            string item = Localization.instance != null ? Localization.instance.Localize(GaldrConfig.RespecItem.Value).ToLowerInvariant() : T("глаз грейдворфа", "greydwarf eye");

            // With no controller or no data, element stays -1. That means "no native element yet",
            // and the rest of this method branches on it.
            var n0 = MagicController.Instance != null ? MagicController.Instance.Data : null;
            int element = n0 != null ? n0.native : -1;
            // top is the highest tier reached in the native element. It is 0 when there is no
            // native element.
            int top = element >= 0 ? Progression.TopTier((Element)element) : 0;
            // learning unlocks the Higher tiers, Armor and charms, and Elements together chapters
            // once tier 2 of the native element is reached.
            bool learning = top >= 2;
            // The Weather and gear chapter appears at native tier 3, or as soon as one boss is
            // defeated, even without a native element.
            bool armorHelps = top >= 3 || Progression.BossesDefeated() >= 1;
            // The two-element page needs native tier 4.
            bool mastered = top >= 4;

            var p = new List<Page>();
            // The first page carries no title or body. The Frontispiece flag alone marks it.
            p.Add(new Page { Frontispiece = true });
            p.Add(new Page { Title = T("Слово", "The Word"), Body =
                T("Посох здесь ни при чём. Колдуют голосом, и зовётся это <color=#6b1d0c>гальдр</color>.\n\nУ каждого заклинания должно быть своё слово, и придумываете его вы сами. Хоть «гром», хоть кличка любимой козы. Руны запоминают голос, а не смысл.\n\nЗаписывать слова не советую. Мои однажды прочёл сосед. Сарай я потом отстраивал неделю.",
                  "The staff has nothing to do with it. Magic is cast with the voice, and it is called <color=#6b1d0c>galdr</color>.\n\nEvery spell needs a word of its own, and you make it up yourself. \"Thunder\", or the name of your favourite goat. The runes remember the voice, not the meaning.\n\nI would not write your words down. A neighbour once read mine. It took me a week to rebuild the shed.") });
            // Both variants build the text by concatenating key and tree, so the bound keys appear
            // in colored markup inside the prose.
            p.Add(new Page { Title = T("Как колдовать", "How to cast"), Body =
                T("Зажмите <color=#6b1d0c>" + key + "</color> и произнесите слово. Заклинание полетит туда, куда вы смотрите.\n\nСлово привязывают в окне гальдра (<color=#6b1d0c>" + tree +
                  "</color>). Выберите заклинание, нажмите «Привязать слово» и произнесите его трижды, держа ту же кнопку.\n\nКороткие слова руны путают. Похожие тоже: если одно слово «гром», другое не стоит делать «гроб».\n\nПробормочете слово — выйдет <color=#6b1d0c>осечка</color>. Мана уйдёт, а удар придётся по вам самим. Брови отрастут, я проверял.",
                  "Hold <color=#6b1d0c>" + key + "</color> and speak the word. The spell flies where you look.\n\nWords are bound in the galdr window (<color=#6b1d0c>" + tree +
                  "</color>). Choose a spell, press «Bind word» and speak it three times while holding the same button.\n\nThe runes confuse short words. Similar ones too: if one word is \"bolt\", do not make the next one \"boat\".\n\nMumble the word and you get a <color=#6b1d0c>misfire</color>. The mana is spent, and the blow falls on you. Eyebrows grow back. I checked.") });
            // The closing sentence of both variants names the localized respec item and its
            // rounded count, for example "greydwarf eye ×3".
            p.Add(new Page { Title = T("Знания", "Knowledge"), Body =
                T("Сильнее делают не годы, а <color=#6b1d0c>Знания</color>. Вот откуда они берутся:\n\n" +
                  "• колдовство в бою: попадание во врага или помощь своим. Чем больше маны вложено, тем больше Знаний;\n" +
                  "• гибель врага, которого вы ранили или рядом с которым колдовали. Чем дальше от Лугов он водится, тем щедрее награда;\n" +
                  "• рунные камни;\n" +
                  "• мёд мудрости. Его варят в котле из мёда и трофеев;\n" +
                  "• записи колдунов. Их находят в сундуках заброшенных домов и деревень;\n" +
                  "• трофеи, возложенные на рунный алтарь. Новое существо — много, знакомое — немного.\n\n" +
                  "Знания тратят на новые заклинания и ранги. Если потратили не туда, рунный алтарь вернёт всё обратно. В уплату он берёт " + item + " ×" + respec + ".",
                  "It is not years that make you stronger, but <color=#6b1d0c>Knowledge</color>. This is where it comes from:\n\n" +
                  "• casting in battle: striking a foe or aiding your own. The more mana spent, the more Knowledge;\n" +
                  "• the death of a foe you wounded or cast near. The farther from the Meadows it dwells, the richer the reward;\n" +
                  "• runestones;\n" +
                  "• mead of wisdom. It is brewed in a cauldron from honey and trophies;\n" +
                  "• sorcerers' notes. They lie in chests of abandoned houses and villages;\n" +
                  "• trophies laid upon the rune altar. A new creature is worth much, a familiar one little.\n\n" +
                  "Knowledge is spent on new spells and on ranks. If you spent it poorly, the rune altar will return it all. As payment it takes " + item + " ×" + respec + ".") });
            // Both variants insert thr twice: once for the rank needed before learning other
            // elements, and once for the rank needed to open the next tier.
            p.Add(new Page { Title = T("Круг", "The Circle"), Body =
                T("Стихий пять: огонь, молния, лёд, тьма и жизнь. У каждой пять ступеней, от края круга к середине.\n\n" +
                  "Одну стихию вы выбираете <color=#6b1d0c>родной</color>. Она обходится вдвое дешевле. " +
                  "Можно учить и чужие, но сперва наберите " + thr + " рангов в первом заклинании родной.\n\n" +
                  "У каждого заклинания улучшаются три вещи: сила, расход маны и перезарядка. На каждую по десять рангов. " +
                  "Следующая ступень откроется, когда в предыдущей наберётся " + thr + " рангов.\n\n" +
                  "В середине круга лежит ядро: запас маны, её восстановление и сила всех заклинаний разом.",
                  "There are five elements: fire, lightning, ice, dark and life. Each has five tiers, from the rim of the circle to its heart.\n\n" +
                  "You choose one element as your <color=#6b1d0c>native</color>. It costs half as much. You may learn the others too, " +
                  "but first gain " + thr + " ranks in your native element's first spell.\n\n" +
                  "Every spell improves in three ways: power, mana cost and cooldown. Ten ranks each. " +
                  "The next tier opens once the previous one holds " + thr + " ranks.\n\n" +
                  "At the heart of the circle lies the core: your mana, its regeneration and the power of every spell at once.") });
            // This chapter is added only when learning is true. The if applies to the single p.Add
            // statement on the next line.
            if (learning)
            p.Add(new Page { Title = T("Высокие ступени", "Higher tiers"), Body =
                T("Высокие ступени открываются победами над Павшими. Третья ждёт, когда падёт <color=#6b1d0c>" + armorBoss +
                  "</color>, четвёртая — <color=#6b1d0c>" + magesBoss + "</color>, пятая — <color=#6b1d0c>" + backfire + "</color>. Пятая ступень — самое сильное заклинание стихии.\n\n" +
                  "Между соседними стихиями есть заклинания двух стихий сразу: огненный шторм, ледяная буря, цепи Хель, жатва душ и феникс. " +
                  "Взять такое может лишь тот, чья родная стихия — одна из двух. Нужны пятая ступень родной и вторая соседней" +
                  (summoner != null ? ". И должен быть сражён ещё один Павший — " + summoner : "") + ".\n\n" +
                  "Каждый Павший, сражённый в этом мире, делает гальдр сильнее. Для всех, кто здесь живёт.",
                  "The third tier will not open while <color=#6b1d0c>" + armorBoss + "</color> lives. The fourth waits for <color=#6b1d0c>" + magesBoss +
                  "</color> to fall, the fifth for <color=#6b1d0c>" + backfire + "</color>. The fifth tier is the element's mightiest spell.\n\n" +
                  "Between neighbouring elements lie spells of two elements at once: firestorm, ice storm, Hel's chains, soul harvest and phoenix. " +
                  "Only one whose native element is one of the two may take them. They need your native fifth tier and the neighbour's second" +
                  (summoner != null ? ", and " + summoner + " slain as well" : "") + ".\n\nEvery Forsaken slain in this world makes galdr stronger. For everyone who lives here.") });
            // The food list is built between two translated fragments. The first fragment ends in
            // a newline, so FoodLines starts on its own line.
            p.Add(new Page { Title = T("Мана", "Mana"), Small = true,
                Body = T("Колдовство берёт силы из вас самих. Синяя полоса рядом со здоровьем — это мана. Она восстанавливается сама, а после хорошей еды быстрее.\n\nВ каждой земле есть два блюда: одно даёт много маны, другое быстрее её возвращает. Ешьте оба или одно, смотря что нужнее.\n",
                         "Magic draws its strength from you. The blue bar beside your health is mana. It returns on its own, and faster after a good meal.\n\nEvery land has two dishes: one gives much mana, the other returns it faster. Eat both, or whichever you need.\n") +
                  FoodLines() +
                  T("Отвар и малину делают на верстаке, остальное варят в котле.\n\nЕсли мана иссякла посреди боя, выручит <color=#6b1d0c>зелье маны</color>. Пить его можно раз в минуту.\n\nЭйтр из еды и медовух тоже идёт в ману. <color=#6b1d0c>Рунный амулет</color> носят как аксессуар: за каждый уровень +5% к силе и +10% к восстановлению маны.",
                    "The brew and the raspberries are made at the workbench, the rest is cooked in the cauldron.\n\nIf your mana runs dry mid-battle, a <color=#6b1d0c>mana potion</color> will save you. One per minute.\n\nEitr from food and meads counts as mana too. The <color=#6b1d0c>rune amulet</color> is worn as an accessory: +5% power and +10% mana regen per level.") });
            // This chapter is always present, whatever the reader's progress.
            p.Add(new Page { Title = T("Алтарь", "The Altar"), Body =
                T("Рунный алтарь строят молотом у верстака. Нужно 20 камня, 5 кремня, 10 смолы и трофей Эйктюра.\n\nУ алтаря тоже открывается окно гальдра. И только здесь можно отречься от выученного и вернуть Знания.\n\n" +
                  "На алтарь возлагают трофеи: подойдите и нажмите цифру ячейки, в которой лежит трофей. " +
                  "За первый трофей каждого существа руны платят щедро, за повторные — скупо. Трофеи Павших алтарь не принимает.\n\n" +
                  "Посохи со стола гальдров здесь бессильны. Двергры вложили в них чужие голоса, а чужой голос рунам не указ.",
                  "The rune altar is built with the hammer near a workbench. It takes 20 stone, 5 flint, 10 resin and Eikthyr's trophy.\n\nThe galdr window opens at the altar too. And only here may you renounce what you have learned and regain your Knowledge.\n\n" +
                  "Trophies are laid upon the altar: approach it and press the number of the hotbar slot that holds one. " +
                  "The runes pay generously for the first trophy of each creature, sparingly for the rest. The altar will not accept the trophies of the Forsaken.\n\n" +
                  "Staffs from the galdr table are powerless here. The dvergr bound other voices into them, and the runes heed no borrowed voice.") });
            // This chapter is gated on learning, like Higher tiers.
            if (learning)
            p.Add(new Page { Title = T("Броня и заговоры", "Armor and charms"), Small = true, Body =
                T("Броня тоже помогает, если подобрать её под стихию. Каждая вещь набора — шлем, нагрудник, поножи, плащ — даёт своей стихии +5% к силе. " +
                  "Наденьте три вещи, и заклинания стихии станут ещё и на 15% дешевле.\n\n" +
                  "• огонь — бронзовая и огнеметаллическая броня;\n• молния — броня из кожи тролля и броня Фенриса;\n• лёд — железная и волчья броня;\n• тьма — холщовая и панцирная броня;\n• жизнь — кожаная и корневая броня.\n" +
                  "Сшитый из Эйтра набор и набор Эмблы понемногу помогают всем стихиям и мане.\n\n" +
                  "У каждой стихии есть <color=#6b1d0c>заговор</color>: ему тоже дают слово, и пять минут он вас бережёт. " +
                  "Лёд — от мороза, огонь — от огня, тьма — от яда, молния даёт быстрые ноги, жизнь исцеляет. Заговор открывается вместе со второй ступенью стихии. Медовухи больше не нужны.",
                  "Armor helps too, if it suits the element. Each piece of a set — helmet, chest, legs, cape — gives its element +5% power. " +
                  "Wear three pieces and that element's spells also cost 15% less.\n\n" +
                  "• fire — bronze and flametal armor;\n• lightning — troll leather and Fenris armor;\n• ice — iron and wolf armor;\n• dark — rag and carapace armor;\n• life — leather and root armor.\n" +
                  "The eitr-weave set and the Embla set aid every element and your mana a little.\n\n" +
                  "Every element has a <color=#6b1d0c>charm</color>: it is given a word too, and for five minutes it guards you. " +
                  "Ice against frost, fire against fire, dark against poison, lightning lends swift feet, life heals. The charm opens with the element's second tier. You will need no more meads.") });
            // This chapter is also gated on learning. It follows Armor and charms when both
            // appear.
            if (learning)
            p.Add(new Page { Title = T("Стихии вместе", "Elements together"), Body =
                T("Стихии оставляют на враге след: горит, замёрз, под током. Ударьте по следу другой стихией — будет больнее.\n\n" +
                  "• огонь по замёрзшему — <color=#6b1d0c>раскол</color>: по вмороженному Заморозкой вдвое сильнее, по просто замёрзшему на треть, лёд слетает;\n" +
                  "• лёд по горящему — <color=#6b1d0c>пар</color>, пламя гаснет;\n" +
                  "• молния по горящему — <color=#6b1d0c>перегрузка</color>, огонь задевает всех рядом;\n" +
                  "• молния по промокшему — <color=#6b1d0c>электрошок</color>. В воде сильнее, чем под дождём;\n" +
                  "• тьма по тому, кто под током, — <color=#6b1d0c>порча</color>.\n\n" +
                  "Одну цель реакция берёт не чаще раза в полторы секунды, а Павших не сокрушает: с ними она вдвое слабее.\n\n" +
                  "Следы общие: спутник замораживает, вы раскалываете. Вдвоём колдовать веселее.",
                  "The elements leave a mark upon a foe: burning, frozen, charged. Strike the mark with another element and it hurts more.\n\n" +
                  "• fire on the frozen — <color=#6b1d0c>shatter</color>: twice as strong on one locked by Freeze, a third stronger on the merely chilled, and the ice falls away;\n" +
                  "• ice on the burning — <color=#6b1d0c>steam</color>, the flames die;\n" +
                  "• lightning on the burning — <color=#6b1d0c>overload</color>, fire strikes everyone nearby;\n" +
                  "• lightning on the wet — <color=#6b1d0c>electrocute</color>. Stronger in water than in rain;\n" +
                  "• dark on the charged — <color=#6b1d0c>blight</color>.\n\n" +
                  "A reaction strikes the same foe no more than once every second and a half, and it does not break the Forsaken: against them it is half as strong.\n\n" +
                  "Marks are shared: your companion freezes, you shatter. Casting together is merrier.") });
            // This chapter is gated on armorHelps, not on learning. It can therefore appear
            // without the chapters before it, for example when a boss has been defeated at native
            // tier 1.
            if (armorHelps)
            p.Add(new Page { Title = T("Погода и вещи", "Weather and gear"), Small = true, Body =
                T("Стихии не живут сами по себе. Молния любит грозу, лёд — горы и ночь, тьма — ночь и болото, жизнь — день и родной лес. " +
                  "Огонь в дождь чадит, а промокший колдун и вовсе плохо горит. Зато в Пепельных землях огонь злее, а лёд тает на лету.\n\n" +
                  "Промокнув, молнию лучше не звать: бывает, она бьёт и по вам.\n\n" +
                  "Тяжёлое железо глушит руны. Если броня не из набора вашей стихии, каждая тяжёлая вещь немного замедляет восстановление маны.\n\n" +
                  "<color=#6b1d0c>Фокус</color> носят вместо оберега. Он щедро помогает одной стихии и всегда что-то берёт взамен: " +
                  "уголь студит лёд, рог грозы тянет ману, череп драугра не даёт ранам затягиваться. Меняйте фокус под задачу.\n\n" +
                  "В склепах и пещерах попадаются обрывки чужих записей — <color=#6b1d0c>приёмы</color>. Каждый навсегда меняет одно заклинание.",
                  "The elements do not live on their own. Lightning loves the storm, ice the mountains and the night, dark the night and the swamp, life the day and the home woods. " +
                  "Fire smokes in the rain, and a wet caster hardly burns at all. In the Ashlands, though, fire is fiercer and ice melts in flight.\n\n" +
                  "Do not call lightning while wet: at times it strikes you as well.\n\n" +
                  "Heavy iron dulls the runes. If your armor is not your element's set, every heavy piece slows your mana regen a little.\n\n" +
                  "A <color=#6b1d0c>focus</color> is worn in place of a trinket. It aids one element generously and always takes something back: " +
                  "the coal chills your ice, the storm horn drains mana, the draugr skull keeps wounds from closing. Change it to suit the task.\n\n" +
                  "In crypts and caves lie scraps of other people's notes — <color=#6b1d0c>techniques</color>. Each one changes a spell for good.") });
            // The diary page is always added. It sits between the fixed chapters and the element
            // pages.
            p.Add(new Page { Title = T("Из дневника", "From the diary"), Body =
                T("<i>Валькирии принесли нас в десятый мир задолго до вас. Нас, певцов рун, было человек двадцать. Мы пели над горнами, и железо плавилось без угля. " +
                  "Пели над полем, и рожь вставала через неделю после снега.\n\nПотом в Туманных землях нашли эйтр, а с ним пришли посохи. Посоху не нужен голос, и со временем мы разучились петь.\n\n" +
                  "Я переписал эту книгу столько раз, сколько успел, и отдал списки воронам Всеотца. Если она у вас, значит, один из них донёс.\n\nКолдуйте вслух.</i>",
                  "<i>The valkyries brought us to the tenth world long before you. We rune-singers were some twenty strong. We sang over the forges, and iron melted without coal. " +
                  "We sang over the fields, and rye rose a week after the snow.\n\nThen eitr was found in the Mistlands, and the staffs came with it. A staff needs no voice, and in time we forgot how to sing.\n\n" +
                  "I copied this book as many times as I could and gave the copies to the All-Father's ravens. If you hold one, one of them made it.\n\nCast out loud.</i>") });
            // Only what the reader knows.
            foreach (Element e in SpellDefs.Ring)
            {
                // Once a native element exists, elements the reader does not know are left out
                // entirely. With no native element, every element in the ring gets a page.
                if (element >= 0 && !Progression.ElementKnown(e)) continue;
                // Each element page begins with its italic lore line and a blank line.
                var b = new StringBuilder().Append("<i>").Append(Lore(e)).Append("</i>\n\n");
                // more records whether any spell of this element was held back. In that case a
                // note about stuck pages closes the element's page.
                bool more = false;
                // Tiers 1 to 5 are the element's own spells. Tier 0 is read separately below as
                // the charm.
                for (int t = 1; t <= 5; t++)
                {
                    SpellDef s = SpellDefs.Get(e, t);
                    if (s == null) continue;
                    if (element < 0 ? t > 1 : !Progression.Visible(s)) { more = true; continue; }
                    // The heading reads as the Roman tier, then the name in the heading color. The
                    // description follows on the next line, and a blank line separates entries.
                    b.Append(Red).Append(Roman(t)).Append(". ").Append(s.Name).Append(End).Append('\n').Append(s.Desc).Append("\n\n");
                }
                SpellDef c0 = SpellDefs.Get(e, 0);
                // The charm is listed only when a native element exists and the charm is visible.
                // A hidden charm does not set more.
                if (c0 != null && element >= 0 && Progression.Visible(c0))
                    b.Append(Red).Append(T("Заговор", "Charm")).Append(End).Append('\n').Append(c0.Desc).Append("\n\n");
                if (more) b.Append(T("<i>Дальше страницы слиплись. Они разлепятся, когда вы будете готовы.</i>",
                                     "<i>The next pages are stuck together. They will part when you are ready.</i>"));
                // TrimEnd removes the trailing blank lines left by the last entry. All element
                // pages use the small layout.
                p.Add(new Page { Title = SpellDefs.ElementName(e), Body = b.ToString().TrimEnd(), Small = true });
            }
            // The hybrid page text is always built, but it is added to the book only when mastered
            // is true.
            var hy = new StringBuilder().Append(
                T("<i>Заклинания двух стихий. Дорогие, но они того стоят.</i>\n\n", "<i>Spells of two elements. Costly, but worth it.</i>\n\n"));
            // SpellDefs.Hybrid is queried for indices 0 to 4, and a null result is skipped.
            for (int i = 0; i < 5; i++)
            {
                SpellDef h = SpellDefs.Hybrid(i);
                if (h == null) continue;
                // Each hybrid heading is followed by its two element names, lowercased, in smaller
                // type.
                hy.Append(Red).Append(h.Name).Append(End)
                  .Append(" <size=85%>(").Append(SpellDefs.ElementName(h.HybA).ToLowerInvariant())
                  .Append(T(" и ", " and ")).Append(SpellDefs.ElementName(h.HybB).ToLowerInvariant()).Append(")</size>\n")
                  .Append(h.Desc).Append("\n\n");
            }
            // Without mastery the hybrid page is left out, and Last words follows the element
            // pages directly.
            if (mastered) p.Add(new Page { Title = T("Две стихии", "Two elements"), Body = hy.ToString().TrimEnd() });
            // The closing page also names the tree key through its raw enum name.
            p.Add(new Page { Title = T("Напоследок", "Last words"), Body =
                T("Не выкрикивайте свои слова при чужих.\n\n" +
                  "Списков этой книги ровно столько, сколько воинов пришло в этот мир. Сгорит книга или пропадёт вместе с хозяином — " +
                  "руны перепишут её заново. Тогда ворон отнесёт её тому, кто ещё не читал, или оставит где-нибудь на Лугах.\n\n" +
                  "Книгу открывают из инвентаря. Кто прочёл её хоть раз, откроет её и из окна гальдра (" + tree + ").\n\n" +
                  "<i>Говорите громче. Стихии туговаты на ухо.</i>",
                  "Do not shout your words before strangers.\n\n" +
                  "There are exactly as many copies of this book as there are warriors who came to this world. Should a book burn or be lost with its owner, " +
                  "the runes will write it anew. Then a raven carries it to one who has not yet read it, or leaves it somewhere in the Meadows.\n\n" +
                  "The book is opened from your inventory. Whoever has read it once may open it from the galdr window too (" + tree + ").\n\n" +
                  "<i>Speak up. The elements are hard of hearing.</i>") });
            // If the page count is odd, a page with a null title and an empty body is added, so
            // the count is always even. For example, 13 pages become 14.
            if (p.Count % 2 == 1) p.Add(new Page { Title = null, Body = "" });
            return p;
        }

        /// <summary>
        /// Lists food by land, one entry per land, as Russian and English pairs. FoodLines reveals
        /// a prefix of this array, so entries must stay in the order the lands are reached.
        /// </summary>
        private static readonly Tx[] Foods = new Tx[] {
            new Tx("• Луга — одуванчиковый отвар, засахаренная малина;",  "• Meadows — dandelion brew, candied raspberries;"),
            new Tx("• Черный лес — похлёбка провидца, грибной взвар;",    "• Black Forest — seer's stew, mushroom broth;"),
            new Tx("• Болото — кровяной настой, репная похлёбка;",       "• Swamp — blood infusion, turnip pottage;"),
            new Tx("• Гора — морозный мёд, ледяные сливки;",             "• Mountain — frost mead, iced cream;"),
            new Tx("• Равнины — хлеб видений, морошковый кисель;",       "• Plains — bread of visions, cloudberry kissel;"),
            new Tx("• Туманные земли — похлёбка из тумана.",              "• Mistlands — mist soup."),
        };

        /// <summary>
        /// Holds the content of one book page. Pages() fills its fields directly.
        /// </summary>
        public class Page
        {
            /// <summary>
            /// Null on the frontispiece and on the padding page.
            /// </summary>
            public string Title;
            /// <summary>
            /// Rich text with color, italic and size tags. It is empty on the padding page and
            /// unset on the frontispiece.
            /// </summary>
            public string Body;
            /// <summary>
            /// Set only on the first page, which has no title or body.
            /// </summary>
            public bool Frontispiece;
            /// <summary>
            /// Set on the denser pages: Mana, Armor and charms, Weather and gear, and every element
            /// page.
            /// </summary>
            public bool Small;
        }
    }
}
