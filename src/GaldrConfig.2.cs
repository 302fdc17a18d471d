/*
 * Holds every setting of the mod and a client-server channel that lets the server's balance values
 * replace a client's own config. GaldrConfig.Init binds all entries against one BepInEx
 * ConfigFile. Balance values are wrapped in SyncedFloat or SyncedString, and their constructors
 * register them with ConfigSync. A client calls RequestFromServer; the server answers from
 * OnRequest with the serialized value of every registered entry; OnConfig on the client stores the
 * result in Overrides. From then on each wrapper's Value returns the server's text, parsed where
 * needed, instead of the local entry, until Reset clears it.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// Баланс сервера: значения, синхронизируемые клиентам. Менять может только сервер.
    /// </summary>
    public static class ConfigSync
    {
        /// <summary>
        /// Registered entries, in registration order, which is the order of the constructor calls
        /// in GaldrConfig.Init. A duplicate Register adds the entry twice, so its pair is sent
        /// twice; the second copy overwrites the first on the client with the same value.
        /// </summary>
        private static readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
        /// <summary>
        /// Server values keyed by "Section/Key", stored as the raw serialized strings. An empty map
        /// means no server values, and every getter then falls back to the local entry.
        /// </summary>
        private static readonly Dictionary<string, string> Overrides = new Dictionary<string, string>();
        /// <summary>
        /// Parsed floats per key, filled lazily by TryGetFloat. It is only valid for the current
        /// Overrides, so the two maps must always be cleared together.
        /// </summary>
        private static readonly Dictionary<string, float> FloatCache = new Dictionary<string, float>();

        /// <summary>Пришёл баланс с сервера (мы клиент на сервере).</summary>
        public static bool HasServerValues { get => Overrides.Count > 0; }

        /// <summary>
        /// Builds the wire key from the section and key of the entry definition; section "4. Цены"
        /// with key "Порог" gives "4. Цены/Порог". Server and client build keys the same way, so
        /// both sides must bind identical sections and keys.
        /// </summary>
        private static string Key(ConfigEntryBase e) => $"{e.Definition.Section}/{e.Definition.Key}";

        public static void Register(ConfigEntryBase e) => Entries.Add(e);

        /// <summary>
        /// Returns true with the server's number when one was received for this entry; false tells
        /// the caller to use its local value.
        /// </summary>
        public static bool TryGetFloat(ConfigEntryBase e, out float v)
        {
            v = 0;
            // The count check skips building the key string on every read in single-player or on
            // the server, where Overrides stays empty.
            if (Overrides.Count == 0) return false;
            string k = Key(e);
            if (FloatCache.TryGetValue(k, out v)) return true;
            if (!Overrides.TryGetValue(k, out string s)) return false;
            // Invariant culture reads "0.72" as 0.72 even on a client whose locale uses a comma as
            // the decimal separator. A string that fails to parse is not cached, so it is parsed
            // again on every read and keeps falling back to the local value.
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
            FloatCache[k] = v;
            return true;
        }

        /// <summary>
        /// Returns the server's raw string for the entry, or false with null when none arrived; it
        /// uses no cache because no conversion is needed.
        /// </summary>
        public static bool TryGetString(ConfigEntryBase e, out string v)
        {
            v = null;
            return Overrides.Count > 0 && Overrides.TryGetValue(Key(e), out v);
        }

        /// <summary>
        /// Drops all server values, so every wrapper reverts to its local entry. OnConfig also
        /// calls it before filling, so keys the server no longer sends do not linger.
        /// </summary>
        public static void Reset()
        {
            Overrides.Clear();
            FloatCache.Clear();
        }

        /// <summary>Клиент просит у сервера баланс (при входе в мир).</summary>
        public static void RequestFromServer()
        {
            // Without a network or RPC layer there is no server to ask, and the call does nothing.
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            // The server reads its own entries directly and never sends itself a request.
            if (ZNet.instance.IsServer()) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "Galdr_CfgReq", new ZPackage());
        }

        /// <summary>Сервер отвечает всем балансом целиком.</summary>
        public static void OnRequest(long sender, ZPackage _)
        {
            // Only the server answers; on a client this handler returns without sending anything.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZPackage p = new ZPackage();
            // Packet layout is an int count followed by key and value string pairs; OnConfig reads
            // them back in the same order. The values are a snapshot taken at the time of the
            // request.
            p.Write(Entries.Count);
            foreach (ConfigEntryBase e in Entries)
            {
                p.Write(Key(e));
                p.Write(e.GetSerializedValue());
            }
            // The reply goes only to the peer that asked, not to every client.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Galdr_Cfg", p);
        }

        public static void OnConfig(long sender, ZPackage pkg)
        {
            // The server would otherwise overwrite its own authority with copies of its own
            // values.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return; // сервер и так знает
            // Packets from any peer other than the server are ignored, so another client cannot
            // inject balance values.
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
            Reset();
            int n = pkg.ReadInt();
            // With a duplicate key in the packet, the last pair wins.
            for (int i = 0; i < n; i++) Overrides[pkg.ReadString()] = pkg.ReadString();
            Plugin.Log.LogInfo($"Получен баланс с сервера: {n} значений");
        }
    }

    /// <summary>Число с синхронизируемым значением: клиент видит и считает то, что задал сервер.</summary>
    public class SyncedFloat
    {
        /// <summary>
        /// Local BepInEx entry, read as the fallback and left exposed for code that binds to the
        /// config file itself.
        /// </summary>
        public readonly ConfigEntry<float> Entry;

        /// <summary>
        /// Registering in the constructor is what puts the entry into the server's reply; an entry
        /// that is not wrapped is never sent.
        /// </summary>
        public SyncedFloat(ConfigEntry<float> entry)
        {
            Entry = entry;
            ConfigSync.Register(entry);
        }

        public float Value
        {
            // Prefers the server's number while one is present, otherwise uses the player's own
            // config value.
            get => ConfigSync.TryGetFloat(Entry, out float v) ? v : Entry.Value;
        }
    }

    /// <summary>
    /// String counterpart of SyncedFloat: the server's raw text replaces the local value while a
    /// server value exists.
    /// </summary>
    public class SyncedString
    {
        public readonly ConfigEntry<string> Entry;

        public SyncedString(ConfigEntry<string> entry)
        {
            Entry = entry;
            ConfigSync.Register(entry);
        }

        public string Value
        {
            // Falls back to the local entry when no server value exists for this key.
            get => ConfigSync.TryGetString(Entry, out string v) ? v : Entry.Value;
        }
    }

    /// <summary>Все настройки мода.</summary>
    public static class GaldrConfig
    {
        /// <summary>
        /// Kept for the F helper, so Init must assign it before the first F call.
        /// </summary>
        private static ConfigFile _cfg;

        // ---------------------------------------------------------------- Управление
        public static ConfigEntry<KeyCode> CastKey;
        /// <summary>
        /// Entries declared as plain ConfigEntry are never registered with ConfigSync and are
        /// always read from the local config file.
        /// </summary>
        public static ConfigEntry<KeyCode> TreeKey;
        public static ConfigEntry<string> ModelPath;
        public static ConfigEntry<string> MicDevice;
        /// <summary>
        /// The voice thresholds are similarity scores in the 0..1 range, according to their
        /// descriptions in Init.
        /// </summary>
        public static ConfigEntry<float> MatchThreshold;
        public static ConfigEntry<float> InstantThreshold;
        public static ConfigEntry<float> BindConsistency;
        public static ConfigEntry<float> BindConflict;
        public static ConfigEntry<string> StopWords;
        public static ConfigEntry<bool> ShowHeard;
        public static ConfigEntry<bool> HideWords;
        public static ConfigEntry<bool> SpellBar;

        // ---------------------------------------------------------------- Враги
        public static SyncedFloat RuneFoes;

        public static ConfigEntry<bool> RequireStaff;
        public static ConfigEntry<float> UiScale;
        public static ConfigEntry<float> HudX;
        public static ConfigEntry<float> HudY;
        public static ConfigEntry<bool> DebugCheat;
        public static ConfigEntry<bool> TestCast;

        // ---------------------------------------------------------------- Гальдрабок
        public static ConfigEntry<bool> BookEnabled;
        public static ConfigEntry<float> BookCheckSeconds;
        public static ConfigEntry<float> BookLeaseHours;
        public static ConfigEntry<float> BookExtra;
        /// <summary>
        /// Fields declared as SyncedFloat are registered with ConfigSync and take the server's
        /// value on a connected client.
        /// </summary>
        public static SyncedFloat NotesChance;
        public static SyncedFloat TrickChance;
        public static SyncedFloat TrophyFirstMult;
        public static SyncedFloat TrophyRepeatMult;

        public static ConfigEntry<KeyCode> TestCastKey;

        // ---------------------------------------------------------------- Знания
        public static SyncedFloat Star1Mult;

        public static SyncedFloat Star2Mult;
        public static SyncedFloat HealPerKnowledge;

        /// <summary>За первое прочтение рунного камня.</summary>
        public static SyncedFloat RuneStoneReward;

        public static SyncedFloat SummonShare;

        /// <summary>Знания за каждые 10 маны каста, умноженные на это число. Одинаково для всех стихий.</summary>
        public static SyncedFloat CastPerTier;

        public static SyncedFloat ForeignMult;
        public static SyncedFloat Threshold;
        public static SyncedFloat CoreRankBase;
        public static SyncedFloat PowerPerRank;
        public static SyncedFloat ManaPerRank;
        public static SyncedFloat CooldownPerRank;
        public static SyncedFloat ManaBase;
        public static SyncedFloat ManaRegen;
        public static SyncedFloat CoreManaPerRank;
        public static SyncedFloat CoreRegenPerRank;
        public static SyncedFloat CoreMightPerRank;
        public static SyncedFloat UseEitr;
        public static SyncedFloat Resonance;
        public static SyncedFloat BossPercentMult;
        public static SyncedFloat AllowPvp;
        public static SyncedFloat UseWeakness;
        public static SyncedFloat SkillBonus;
        public static SyncedFloat ProjectileSpeed;
        public static SyncedFloat Misfires;
        /// <summary>Сброс рангов у алтаря.</summary>
        public static SyncedString RespecItem;

        public static SyncedFloat RespecAmount;
        public static SyncedFloat RemoveVanillaMagic;

        // ---------------------------------------------------------------- Доход Знаний

        /// <summary>Знания за убийство в каждом биоме.</summary>
        public static readonly Dictionary<int, SyncedFloat> KillByBiome = new Dictionary<int, SyncedFloat>();

        // ---------------------------------------------------------------- Боссы и ранги
        public static SyncedFloat[] BossFirst = new SyncedFloat[7];
        public static SyncedFloat[] BossRepeat = new SyncedFloat[7];
        /// <summary>
        /// RankBase and OpenPrice are indexed by tier 1..6, with index 6 being the hybrid tier;
        /// slot 0 stays null.
        /// </summary>
        public static SyncedFloat[] RankBase = new SyncedFloat[7];
        public static SyncedFloat[] OpenPrice = new SyncedFloat[7];
        /// <summary>
        /// Only tiers 3..6 are bound, so slots 0..2 stay null and must not be read.
        /// </summary>
        public static SyncedString[] BossGate = new SyncedString[7];

        public static readonly string[] BossTokens = {
        "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass", "$enemy_dragon",
        "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader" };
        public static readonly string[] BossNames =
            { "Эйктюр", "Древний", "Масса костей", "Матерь", "Яглут", "Королева", "Прародитель" };
        public static readonly string[] BossNamesEn =
            { "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader" };

        /// <summary>
        /// The index must be 0..6, the same index used for the boss arrays.
        /// </summary>
        public static string BossTitle(int i) => Lang.T(BossNames[i], BossNamesEn[i]);

        /// <summary>
        /// Binds a float entry and wraps it at once, so every entry created through F is registered
        /// for syncing.
        /// </summary>
        private static SyncedFloat F(string section, string key, float def, string desc)
            => new SyncedFloat(_cfg.Bind(section, key, def, desc));

        public static void Init(ConfigFile cfg)
        {
            // Assigned first because F reads _cfg.
            _cfg = cfg;
            CastKey = cfg.Bind("1. Управление", "КлавишаКаста", KeyCode.Mouse3,
                "Держите эту клавишу и произносите слово заклинания. Mouse3 = боковая кнопка мыши «назад».");
            TreeKey = cfg.Bind("1. Управление", "КлавишаДрева", KeyCode.K, "Открыть/закрыть древо магии.");
            RequireStaff = cfg.Bind("1. Управление", "НуженПосох", false,
                "Если true, колдовать можно только с любым посохом в руках.");
            UiScale = cfg.Bind("1. Управление", "МасштабИнтерфейса", 1.0f, "Множитель размера окон и HUD.");
            HudX = cfg.Bind("1. Управление", "HudX", 30f, "Отступ полосы маны от левого края (пиксели при 1080p).");
            HudY = cfg.Bind("1. Управление", "HudY", 175f, "Отступ полосы маны от нижнего края (пиксели при 1080p).");

            ModelPath = cfg.Bind("2. Голос", "ПапкаМодели", "",
                "Путь к модели Vosk. Пусто = папка model рядом с Galdr.dll. Путь лучше без кириллицы.");
            MicDevice = cfg.Bind("2. Голос", "Микрофон", "",
                "Часть названия микрофона. Пусто = микрофон Windows по умолчанию. Список микрофонов пишется в лог при запуске.");
            MatchThreshold = cfg.Bind("2. Голос", "ПорогСовпадения", 0.72f,
                "Насколько услышанное должно быть похоже на слово заклинания (0..1).");
            InstantThreshold = cfg.Bind("2. Голос", "ПорогМгновенногоКаста", 0.90f,
                "Если промежуточный результат уже настолько похож, заклинание срабатывает не дожидаясь конца фразы.");
            BindConsistency = cfg.Bind("2. Голос", "СтабильностьПривязки", 0.6f,
                "Насколько 3 записи слова при привязке должны совпадать между собой.");
            BindConflict = cfg.Bind("2. Голос", "ПорогКонфликта", 0.75f,
                "Если новое слово настолько похоже на слово другого заклинания, привязка запрещается.");
            StopWords = cfg.Bind("2. Голос", "СтопСлова",
                "да,нет,ага,ок,окей,давай,пошли,идём,стой,привет,пока,ну,так,это,вот,там,тут,сюда,туда,бежим,помоги,спасибо",
                "Слова, которые нельзя назначить заклинанию (через запятую).");
            // Misfires is bound in the effects section and is synced, unlike the voice entries
            // around it.
            Misfires = new SyncedFloat(cfg.Bind("5. Эффекты", "Осечки", 1f,
                "1 = если слово распознано почти, но неуверенно, заклинание срывается (полмана, немного урона себе). 0 = выключить"));
            SpellBar = cfg.Bind("1. Управление", "ПанельСлов", true,
                "Показывать над полосой маны все привязанные заклинания: тёмные — на перезарядке, синеватые — не хватает маны.");
            ShowHeard = cfg.Bind("2. Голос", "ПоказыватьНепонятое", true,
                "Писать в углу экрана, что было услышано, если заклинание не узнано.");
            HideWords = cfg.Bind("2. Голос", "ХардкорСкрытьСлова", false,
                "Хардкор: древо не показывает привязанные слова, их надо помнить.");
            DebugCheat = cfg.Bind("9. Отладка", "КнопкаЗнаний", false,
                "Показывать в древе кнопку «+1000 Знаний» для тестов.");

            BookEnabled = cfg.Bind("7. Гальдрабок", "Включена", true,
                "Книги древних магов лежат на лугах: столько, сколько игроков заходило в мир.");
            BookCheckSeconds = cfg.Bind("7. Гальдрабок", "ПроверкаСекунд", 180f,
                "Как часто сервер пересчитывает книги и кладёт недостающие.");
            BookLeaseHours = cfg.Bind("7. Гальдрабок", "ПотерянаЧерезЧасов", 168f,
                "Книга, о которой нет вестей столько часов (не лежит в мире, ни у кого в сумке), считается потерянной — появится новая.");
            NotesChance = new SyncedFloat(cfg.Bind("7. Гальдрабок", "ШансЗаписейВСундуке", 0.12f,
                "Шанс, что в сундуке поселения (заброшенный дом, деревня драугров, лагерь фулингов) лежат записи колдуна со Знаниями. 0.12 = 12%."));
            TrophyFirstMult = new SyncedFloat(cfg.Bind("7. Гальдрабок", "ТрофейПервый", 10f,
                "Знания за первый трофей каждого вида на алтаре: столько убийств в его краю."));
            TrophyRepeatMult = new SyncedFloat(cfg.Bind("7. Гальдрабок", "ТрофейПовторный", 1f,
                "Знания за повторный трофей того же вида: столько убийств в его краю."));
            // RuneFoes goes through F while nearby balance entries wrap Bind directly; the result
            // is the same registered SyncedFloat.
            RuneFoes = F("8. Враги", "ВрагиСРунами", 1f,
                "Множитель шанса появления врагов с рунами (рунные, глушители, пожиратели маны). 0 = выключить, 2 = вдвое чаще.");
            TrickChance = new SyncedFloat(cfg.Bind("7. Гальдрабок", "ШансПриёмаВПодземелье", 0.05f,
                "Шанс, что в сундуке склепа или пещеры лежит свиток приёма. 0.05 = 5%."));
            BookExtra = cfg.Bind("7. Гальдрабок", "ЛишнихКниг", 0f,
                "Сколько книг добавить сверх числа игроков (можно и отрицательное).");
            TestCast = cfg.Bind("9. Отладка", "ПускБезГолоса", false,
                "Проверка заклинаний без микрофона: кнопка «Пуск» в древе и клавиша пуска выбранного заклинания.");
            TestCastKey = cfg.Bind("9. Отладка", "КлавишаПуска", KeyCode.Mouse4,
                "Пуск заклинания, выбранного в древе, без голоса (Mouse4 — передняя боковая кнопка мыши).");
            // Keys match the biome constants below: 1 is Meadows, 8 is BlackForest, and so on.
            KillByBiome[1] = F("3. Доход Знаний", "Луга", 2f, "Знания за убийство в Лугах");
            KillByBiome[8] = F("3. Доход Знаний", "ЧёрныйЛес", 4f, "Знания за убийство в Черном лесу");
            KillByBiome[2] = F("3. Доход Знаний", "Болото", 7f, "Знания за убийство на Болоте");
            KillByBiome[4] = F("3. Доход Знаний", "Горы", 10f, "Знания за убийство в горах");
            KillByBiome[16] = F("3. Доход Знаний", "Равнины", 14f, "Знания за убийство на Равнинах");
            KillByBiome[512] = F("3. Доход Знаний", "ТуманныеЗемли", 18f, "Знания за убийство в Туманных землях");
            KillByBiome[32] = F("3. Доход Знаний", "ПепельныеЗемли", 24f, "Знания за убийство в Пепельных землях");
            KillByBiome[64] = F("3. Доход Знаний", "ГлубокийСевер", 24f, "Знания за убийство в Дальнем севере");
            KillByBiome[256] = F("3. Доход Знаний", "Океан", 10f, "Знания за убийство в Океане");
            Star1Mult = F("3. Доход Знаний", "МножительЗвезда1", 2f, "Множитель за монстра с 1 звездой");
            Star2Mult = F("3. Доход Знаний", "МножительЗвезда2", 3f, "Множитель за монстра с 2 звёздами");
            HealPerKnowledge = F("3. Доход Знаний", "ЛечениеЗа1Знание", 0f,
                "Сколько HP лечения союзников дают 1 дополнительное Знание. 0 = выключено: иначе жизнь в отряде качается быстрее остальных стихий");
            RuneStoneReward = F("3. Доход Знаний", "РунныйКамень", 10f,
                "Знания за первое прочтение рунного камня");
            SummonShare = F("3. Доход Знаний", "ДоляПризыва", 0.5f,
                "Доля награды за убийства призванных существ");
            CastPerTier = F("3. Доход Знаний", "ЗаКастЗаТир", 1f,
                "Знания за заклинание, которое попало во врага (или поддержка в бою): 1 Знание за каждые 10 потраченной маны, умноженное на это число. Одинаково для всех стихий. 0 = выключить");

            // Defaults per boss index: i = 0 binds key "Босс1Первый" with 80 and "Босс1Повтор"
            // with 20.
            float[] bf = {80, 150, 250, 400, 600, 800, 1000};
            float[] br = {20, 40, 60, 100, 150, 200, 250};
            // The loop runs to 7 because each boss array and both default arrays hold seven
            // values.
            for (int i = 0; i < 7; i++)
            {
                BossFirst[i] = F("3. Доход Знаний", $"Босс{i + 1}Первый", bf[i], BossNames[i] + ": первое убийство");
                BossRepeat[i] = F("3. Доход Знаний", $"Босс{i + 1}Повтор", br[i], BossNames[i] + ": повторное убийство");
            }
            // ---------------------------------------------------------------- Цены (ранг N стоит база x N)
            float[] rb = { 0, 5, 8, 12, 18, 25, 35 };
            float[] op = { 0, 60, 60, 120, 200, 350, 700 };
            for (int t = 1; t <= 6; t++)
            {
                // Tier 6 is named "Гибрид"; the others are "T" plus the number. For t = 3 the key
                // is "БазаРангаT3" with default 12, so by the description rank 3 costs 12 × 3 =
                // 36.
                string name = t == 6 ? "Гибрид" : "T" + t;
                RankBase[t] = F("4. Цены", "БазаРанга" + name, rb[t], $"Ранг N стоит база x N. Тир {name}");
                OpenPrice[t] = F("4. Цены", "Открытие" + name, op[t],
                    t == 1 ? "Открытие T1 чужой стихии (до множителя чужой стихии). Родной T1 бесплатен." : $"Цена открытия {name}");
            }
            // Defaults for indexes 0..2 are never read, because the gate loop starts at tier 3; an
            // empty value means no boss is required.
            string[] def = { "", "", "", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking" };
            for (int t = 3; t <= 6; t++)
            {
                string name = t == 6 ? "Гибрид" : "T" + t;
                BossGate[t] = new SyncedString(cfg.Bind("4. Цены", "БоссДля" + name, def[t], $"Какой босс должен быть побеждён, чтобы открывать {name} (ключ мира, пусто = без условия)"));
            }
            ForeignMult = F("4. Цены", "МножительЧужой", 2f, "Во сколько раз дороже всё в чужой стихии");
            Threshold = F("4. Цены", "Порог", 9f, "Сколько рангов из 30 нужно в заклинании, чтобы открыть следующее");
            CoreRankBase = F("4. Цены", "БазаРангаЯдра", 10f, "Ранг ядра N стоит база x N");
            RespecItem = new SyncedString(cfg.Bind("4. Цены", "СбросРангов_Предмет", "$item_greydwarfeye", "Предмет для сброса рангов у алтаря (внутреннее имя, $item_...)"));
            RespecAmount = F("4. Цены", "СбросРангов_Количество", 10f, "Сколько предметов стоит сброс");

            PowerPerRank = F("5. Эффекты", "СилаЗаРанг", 0.06f, "+ к силе за ранг (0.06 = 6%)");
            ManaPerRank = F("5. Эффекты", "МанаЗаРанг", 0.04f, "- к цене маны за ранг");
            CooldownPerRank = F("5. Эффекты", "ПерезарядкаЗаРанг", 0.04f, "- к перезарядке за ранг");
            ManaBase = F("5. Эффекты", "БазоваяМана", 40f, "Базовый запас маны");
            ManaRegen = F("5. Эффекты", "МанаВСекунду", 0.6f, "Сколько маны восстанавливается в секунду без еды");
            CoreManaPerRank = F("5. Эффекты", "ЯдроМанаЗаРанг", 8f, "Ядро: + к запасу маны за ранг");
            CoreRegenPerRank = F("5. Эффекты", "ЯдроРегенЗаРанг", 0.1f, "Ядро: + к восстановлению за ранг (0.1 = 10%)");
            CoreMightPerRank = F("5. Эффекты", "ЯдроМощьЗаРанг", 0.02f, "Ядро: + к силе всех заклинаний за ранг");
            RemoveVanillaMagic = F("5. Эффекты", "МагияИгрыВырезана", 1f, "1 = посохи и прочая магия игры не крафтятся и не берутся в руки (сами модели и эффекты остаются — их использует мод)");
            UseEitr = F("5. Эффекты", "ЭйтрВМану", 1f, "1 = максимальный эйтр от еды прибавляется к запасу маны");
            Resonance = F("5. Эффекты", "МировойРезонанс", 0.25f, "+ к силе за каждого побеждённого в мире босса");
            BossPercentMult = F("5. Эффекты", "БоссыПроцентУрона", 0.2f, "Множитель урона «% здоровья» по боссам");
            AllowPvp = F("5. Эффекты", "PvP", 1f, "1 = заклинания бьют игроков, если у обоих включён PvP");
            ProjectileSpeed = F("5. Эффекты", "СкоростьСнаряда", 15f, "Скорость полёта снарядов (м/с). Ледяная игла летит на 15% быстрее");
            UseWeakness = F("5. Эффекты", "СлабостиМобов", 1f, "1 = учитывать слабости и стойкости мобов к огню, льду, молнии (тьма — только бонус по нежити)");
            SkillBonus = F("5. Эффекты", "БонусНавыкаМагии", 0.25f, "Сила заклинаний растёт с навыком «Магия стихий»: +это значение на уровне 100 (0.25 = +25%)");

            // Adds a section per spell and stores its three synced values on the spell definition
            // itself, with the spell's built-in numbers as defaults.
            foreach (SpellDef s in SpellDefs.All)
            {
                // The section name includes the spell id, which keeps keys unique across spells
                // that share the same key names.
                string sec = "6. Заклинание " + s.Id + " " + s.RuName;
                s.CfgPower = F(sec, "Сила", s.Power, "Базовая сила: " + s.PowerLabel);
                s.CfgMana = F(sec, "ЦенаМаны", s.Mana, "Базовая цена в мане");
                s.CfgCooldown = F(sec, "Перезарядка", s.Cooldown, "Базовая перезарядка, секунды");
            }
        }

        /// <summary>
        /// An unknown biome code falls back to the Meadows reward; with the defaults, code 128
        /// yields 2. Before Init the dictionary is empty, and the fallback lookup throws.
        /// </summary>
        public static float KillReward(int biome) =>
            KillByBiome.TryGetValue(biome, out SyncedFloat v) ? v.Value : KillByBiome[1].Value;

        /// <summary>
        /// Builds a new set from the current value on every call, so an edited list takes effect on
        /// the next call.
        /// </summary>
        public static HashSet<string> StopWordSet()
        {
            HashSet<string> set = new HashSet<string>();
            foreach (string part in StopWords.Value.Split(','))
            {
                // Each part is normalized the same way recognized words are, so comparisons match;
                // parts that normalize to an empty string are skipped, and duplicates collapse in
                // the set.
                string w = WordMatcher.Normalize(part);
                if (w.Length > 0) set.Add(w);
            }
            return set;
        }

        /// <summary>
        /// Whole numbers print without decimals and others with one rounded decimal, always with a
        /// dot: 2 gives "2", 0.72 gives "0.7", and 0.04 gives "0".
        /// </summary>
        public static string Fmt(float v) => v.ToString(v % 1f == 0 ? "0" : "0.#", CultureInfo.InvariantCulture);

        // ---------------------------------------------------------------- Биомы (коды — из Heightmap.Biome)
        public const int Meadows = 1;

        /// <summary>
        /// The codes are powers of two, and Ocean and Mistlands skip 128.
        /// </summary>
        public const int Swamp = 2;
        public const int Mountain = 4;
        public const int BlackForest = 8;
        public const int Plains = 16;
        public const int AshLands = 32;
        public const int DeepNorth = 64;
        public const int Ocean = 256;
        public const int Mistlands = 512;
    }
}
