/*
 * Collects anonymous play statistics for the local player, keeps them on disk and posts them as
 * hand-built JSON to a configured address. OnLaunch runs once per process: it posts a small launch
 * record, hooks a BepInEx log listener that counts errors, and forwards any sitting file an
 * earlier run left behind. Game hooks such as OnCast, OnHit and OnVoice add to static counters and
 * set _dirty. Tick drives TickSession, which adds up play time, looks at the player once a second,
 * saves the sitting file each minute and posts it after every thirty minutes of play, clearing the
 * per-sitting counters once the body is built. A separate pace file keeps, for each milestone, the
 * play minutes and taint bits at which it was first reached, and it outlives every sitting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// All state is static, so counters grow for the life of the process until Reset clears the
    /// per-sitting part after a send; Book, Settings, Words, the pace data and _everTaint are not
    /// cleared by Reset.
    /// </summary>
    public static class Stats
    {
        /// <summary>
        /// Used when the StatsUrl config entry is missing or empty; BaseUrl cuts the address at
        /// "/v1/" to build the session endpoint from the same value.
        /// </summary>
        public const string DefaultUrl = "https://telemetry.example/v1/launch";

        /// <summary>
        /// Launch post state for display: "off", "off (config)", "off (no address)", "sending",
        /// "sent (code)", "not sent: ExceptionName" or "error: ExceptionName". Post writes it from
        /// a thread-pool thread.
        /// </summary>
        public static string Status = "off";
        /// <summary>
        /// Set before the config is checked, so OnLaunch does its work at most once per process;
        /// switching SendStats on later in the same run does not send a launch record.
        /// </summary>
        private static bool _sent;
        /// <summary>
        /// Cached install id, filled on first use by InstallId.
        /// </summary>
        private static string _id;

        // ---- The sitting history -----------------------------------------

        // Gathered while the game runs, kept on disk, and sent every half hour
        // of play. Whatever a previous sitting could not send goes at the next start.
        public static string SessionStatus = "-";
        /// <summary>
        /// -1 means no tick yet, so the first TickSession adds zero real time instead of the whole
        /// time since startup.
        /// </summary>
        private static float _lastTick = -1f;
        /// <summary>
        /// Both in realtimeSinceStartup seconds. _lastSave starts at 0, so the first save comes
        /// once a player exists and more than a minute has passed since startup; a zero _lastSend
        /// is replaced by the current time on the first tick, so the first session post comes
        /// thirty minutes after that.
        /// </summary>
        private static float _lastSave, _lastSend;
        /// <summary>
        /// 1800 seconds, that is thirty minutes of real time with a player present.
        /// </summary>
        private const float SendEvery = 1800f;
        /// <summary>
        /// Play minutes in this sitting, and total magic and weapon damage dealt by the local
        /// player.
        /// </summary>
        private static float _minutes, _magic, _weapon;
        /// <summary>
        /// Keyed by the biome's name, or "None" when the biome could not be read.
        /// </summary>
        private static readonly Dictionary<string, float[]> Biomes = new Dictionary<string, float[]>();   // magic, weapon
        /// <summary>
        /// Slots are indexed by OnCast's how, clamped to 0..2; slot 0 is the one that also marks
        /// the "voice" milestone.
        /// </summary>
        private static readonly Dictionary<string, int[]> Casts = new Dictionary<string, int[]>();         // self, target, spell
        /// <summary>
        /// Keyed by the miss reason with any leading "log." removed.
        /// </summary>
        private static readonly Dictionary<string, int> Misses = new Dictionary<string, int>();
        /// <summary>
        /// -1 means Snapshot has not yet run with a player present; Body leaves out the "prog"
        /// block until then.
        /// </summary>
        private static int _bosses = -1;
        /// <summary>
        /// Copied from the player's magic data by Snapshot; -1 until then.
        /// </summary>
        private static int _native = -1;
        /// <summary>
        /// Rebuilt on every Snapshot from the unlocked spells, each as [ranks, 1 if in the loadout
        /// else 0].
        /// </summary>
        private static readonly Dictionary<string, int[]> Book = new Dictionary<string, int[]>();          // ranks, in the loadout
        /// <summary>
        /// Slot 0 counts heard casts, slot 1 misfires and ambiguous hearings (both from OnVoice),
        /// slots 2..5 come from OnWord.
        /// </summary>
        private static readonly Dictionary<string, int[]> Vox = new Dictionary<string, int[]>();           // cast, mishear, l1..l4
        /// <summary>
        /// Keys look like "e:area" or "w:area"; at most 40 distinct names plus "other". Every read
        /// and write goes under ErrLock.
        /// </summary>
        private static readonly Dictionary<string, int> Errors = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> Reactions = new Dictionary<string, int>();
        /// <summary>
        /// Cleared and refilled by SnapshotSettings, then extended by SnapshotGear and PutMods in
        /// that order inside Snapshot, so every key set after the Clear survives until the next
        /// Snapshot.
        /// </summary>
        private static readonly Dictionary<string, int> Settings = new Dictionary<string, int>();
        /// <summary>
        /// At most 64 entries; each is "kind.key" with the key passed through Esc.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();
        /// <summary>
        /// Guards Errors, which CountError can reach from threads other than the game's.
        /// </summary>
        private static readonly object ErrLock = new object();
        /// <summary>
        /// If ZoneSystem reports any one of these global keys as set, CheckSetup sets TaintWorld.
        /// </summary>
        private static readonly GlobalKeys[] WorldKeys = new[]
        {
            (GlobalKeys)0, (GlobalKeys)1, (GlobalKeys)14, (GlobalKeys)15, (GlobalKeys)2,
            (GlobalKeys)7, (GlobalKeys)12, (GlobalKeys)4, (GlobalKeys)25, (GlobalKeys)28
        };
        /// <summary>
        /// Per-sitting counts of deaths, respecs, runes and reactions flagged as together; all are
        /// cleared by Reset.
        /// </summary>
        private static int _deaths, _respecs, _runes, _combos;
        /// <summary>
        /// _fight is seconds in combat once a native element is chosen, _dry the part of those
        /// seconds with mana below the cheapest loadout spell, and _together minutes spent with
        /// another mod user nearby, at 1/60 per once-a-second look.
        /// </summary>
        private static float _fight, _dry, _together;
        /// <summary>
        /// Holds last tick's death state so a death is counted once, on the frame it begins.
        /// </summary>
        private static bool _wasDead;
        /// <summary>
        /// Largest count of mod users seen together and largest count of players seen, over the
        /// sitting.
        /// </summary>
        private static int _groupMax, _playersMax;
        /// <summary>
        /// Null until OnRate; then [score 0..5, why -1..4].
        /// </summary>
        private static int[] _rate;
        /// <summary>
        /// Know, Spend and Acts are float sums keyed by name, each limited to 60 keys by AddTo.
        /// </summary>
        private static readonly Dictionary<string, float> Know = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> Spend = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> Acts = new Dictionary<string, float>();
        /// <summary>
        /// Per spell [damage sum, number of damage reports].
        /// </summary>
        private static readonly Dictionary<string, float[]> Dmg = new Dictionary<string, float[]>();     // damage, casts
        /// <summary>
        /// Per spell [sum of hearing scores on a 0..100 scale, number of scores].
        /// </summary>
        private static readonly Dictionary<string, float[]> Score = new Dictionary<string, float[]>();    // sum, n
        /// <summary>
        /// Rebuilt by SnapshotWords; per bound spell [letters, vowels, 0 starter or 1 own word,
        /// score sum, score count].
        /// </summary>
        private static readonly Dictionary<string, int[]> Words = new Dictionary<string, int[]>();        // letters, vowels, origin, score, n
        /// <summary>
        /// Starts far in the past so the "died within 5 s of hurting yourself" test in TickPlay is
        /// false until OnSelfHurt runs.
        /// </summary>
        private static float _selfHurtAt = -100f;
        /// <summary>
        /// Set by every hook that changes a counter; cleared by Save and Reset. The minute save
        /// also runs when only _minutes has grown.
        /// </summary>
        private static bool _dirty;

        /// <summary>
        /// While true, OnHit ignores damage, leaving it to be counted through OnSpellHit.
        /// </summary>
        internal static bool InSpell;

        // One number says how far the installation has left its original form.
        // Bits 1..8, so a value is "cheated" or "cheated and the world's been bent".
        public const int TaintCheats = 1;      // something only an admin does, in this world
        /// <summary>
        /// Each constant is a separate bit, so several reasons combine with OR; for example cheats
        /// plus a bent world give 1 | 8 = 9.
        /// </summary>
        public const int TaintGaldr = 2;       // the player's own forcing of mana or loadout
        public const int TaintBalance = 4;     // a config value the server doesn't hold
        public const int TaintWorld = 8;       // one of the watched world keys is set
        /// <summary>
        /// _taint covers the current sitting only, is cleared by Reset and sent as "dirty";
        /// _everTaint keeps every bit this install has ever had and is stored in the pace file
        /// under "taint".
        /// </summary>
        private static int _taint, _everTaint;

        /// <summary>
        /// Trims the configured address; an empty or missing entry falls back to DefaultUrl. A
        /// value of only spaces passes the empty check and then trims to "", which turns Active
        /// off.
        /// </summary>
        private static string Url
        {
            // Read on every call, so a changed StatsUrl takes effect on the next post.
            get
            {
                string v = GaldrConfig.StatsUrl == null ? "" : GaldrConfig.StatsUrl.Value;
                return string.IsNullOrEmpty(v) ? DefaultUrl : v.Trim();
            }
        }

        /// <summary>
        /// The gate checked by every hook: sending enabled in the config and an address present.
        /// </summary>
        public static bool Active => GaldrConfig.SendStats != null && GaldrConfig.SendStats.Value && !string.IsNullOrEmpty(Url);

        public static void OnLaunch()
        {
            // Only the first call goes on; later calls return at once, even if the first one
            // stopped at a config check.
            if (_sent) return;
            _sent = true;
            try
            {
                // Status records why nothing is sent, so the state can be shown without a log
                // line.
                if (GaldrConfig.SendStats == null || !GaldrConfig.SendStats.Value) { Status = "off (config)"; return; }
                string url = Url;
                if (string.IsNullOrEmpty(url)) { Status = "off (no address)"; return; }
                string gameVer = "?";
                // Falls back to "?" if the game's version cannot be read.
                try { gameVer = Version.CurrentVersion.ToString(); } catch {}
                string lang = Lang.Ui != null ? Lang.Ui.Code : "-";
                // JSON is built by hand; every value except the id goes through Esc, which keeps
                // only letters, digits, '.', '-' and '_', so no value can break the quoting.
                string body = "{\"id\":\"" + InstallId() + "\",\"v\":\"" + Esc(Plugin.Version) + "\",\"lang\":\"" + Esc(lang) + "\",\"game\":\"" + Esc(gameVer) + "\"}";
                Status = "sending";
                // The log listener is hooked only when statistics are on, so errors are counted
                // only from this point on.
                WatchErrors();
                Plugin.Log.LogInfo("Anonymous launch statistics are on (SendStats in the config turns them off).");
                // Posted on a pool thread so the game frame never waits on the network's 8-second
                // timeouts.
                ThreadPool.QueueUserWorkItem(_ => Post(url, body));
                // After the launch record, a sitting left on disk by an earlier run is sent as
                // well.
                SendPending();
            }
            catch (Exception ex) { Status = "error: " + ex.GetType().Name; }
        }

        // Best-effort, never blocking, never throwing: a console line on a
        // stranger's install must not become a crash or a hang, and a network
        // that is off or firewalled must fail silently.
        private static void Post(string url, string body, bool launch = true)
        {
            try
            {
                // Adds TLS 1.2 to the allowed protocols without removing the others; if the
                // runtime refuses, the post still goes ahead with its defaults.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch {}
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                // Eight seconds for connecting and for each read or write, so a pool thread is not
                // held indefinitely.
                req.Timeout = 8000; req.ReadWriteTimeout = 8000;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                // The length is the UTF-8 byte count, not the character count, which differ once
                // the body holds non-ASCII text.
                req.ContentLength = bytes.Length;
                using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                // Only a response that GetResponse returns reaches here; HttpWebRequest throws
                // WebException for error statuses, so those end in the catch as "not sent:
                // WebException". The launch flag picks which status string is written.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    { if (launch) Status = "sent (" + (int)resp.StatusCode + ")"; else SessionStatus = "sent (" + (int)resp.StatusCode + ")"; }
            }
            catch (Exception ex) { if (launch) Status = "not sent: " + ex.GetType().Name; else SessionStatus = "not sent: " + ex.GetType().Name; }
        }

        /// <summary>
        /// Reads the id once and reuses it for every later body in the process.
        /// </summary>
        private static string InstallId()
        {
            if (_id != null) return _id;
            _id = ReadId();
            return _id;
        }

        /// <summary>
        /// The id lives in install.id under BepInEx's config folder in a "Galdr" subfolder. Any
        /// stored text that is exactly 32 characters after trimming is taken as is.
        /// </summary>
        private static string ReadId()
        {
            string dir = Path.Combine(Paths.ConfigPath, "Galdr");
            string path = Path.Combine(dir, "install.id");
            try
            {
                // A missing file, a read error or a wrong length all fall through to making a new
                // id.
                if (File.Exists(path))
                {
                    string cur = File.ReadAllText(path).Trim();
                    if (cur.Length == 32) return cur;
                }
            }
            catch {}
            // The "N" format gives 32 hex digits without dashes, matching the length check above.
            string fresh = Guid.NewGuid().ToString("N");
            // If the write fails, the new id still serves this process through _id but a new one
            // is made at the next start.
            try { Directory.CreateDirectory(dir); File.WriteAllText(path, fresh); } catch {}
            return fresh;
        }

        /// <summary>
        /// Keeps letters, digits, '.', '-' and '_' and cuts the result to 32 characters; null gives
        /// "". For example "1.2.3 beta!" becomes "1.2.3beta". char.IsLetterOrDigit accepts
        /// non-Latin letters, so Cyrillic keys survive.
        /// </summary>
        private static string Esc(string s)
        {
            StringBuilder b = new StringBuilder();
            string v = s ?? "";
            for (int i = 0; i < v.Length; i++)
            {
                char ch = v[i];
                if (char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_') b.Append(ch);
            }
            return b.Length > 32 ? b.ToString(0, 32) : b.ToString();
        }


        // ============================================================
        // How a person's day is spent
        // ============================================================

        public static void Tick()
        {
            // The single per-frame entry point; everything time-based hangs off TickSession.
            TickSession();
        }

        // Where an unsent day survives the window being closed. One file, rewritten
        // often, read once at the next start, deleted once it has been handed over.
        private static string SessionPath => Path.Combine(Path.Combine(Paths.ConfigPath, "Galdr"), "stats-session.txt");

        // ---- What reacts to a word ------------------------------------------

        public static void OnHit(Character target, HitData hit)
        {
            // Damage dealt while a spell is running is left to OnSpellHit, so it is not counted
            // twice.
            if (InSpell) return;   // that damage is attributed, once, to the spell that did it
            if (hit == null || Combat.IsOurs(hit)) return;
            // Hits arriving here are counted as weapon damage.
            Count(target, hit, false);
        }

        // Counts the damage of a thrown spell once, from its hit.
        public static void OnSpellHit(Player caster, Character target, HitData hit)
        {
            // Only spells cast by the local player are counted.
            if (!Active || hit == null || caster == null || caster != Player.m_localPlayer) return;
            // Spell hits on players, including the caster, are not counted.
            if (target == null || target is Player) return;
            Add(caster, hit.m_damage.GetTotalDamage(), true);
        }

        private static void Count(Character target, HitData hit, bool magic)
        {
            // Any null in the hit or target, or statistics turned off, means no count.
            if (!Active || hit == null || target == null) return;
            if (target is Player) return;   // this mod is about what a player fights, not who else fights what
            Player me = Player.m_localPlayer;
            // Only damage whose attacker is the local player is counted, so other players' hits in
            // a shared world are ignored.
            if (me == null || hit.GetAttacker() != me) return;
            Add(me, hit.GetTotalDamage(), magic);
        }

        /// <summary>
        /// Rounded totals for display, e.g. "magic 1520, weapon 300, casts 12, minutes 45".
        /// </summary>
        public static string Counters => "magic " + Mathf.RoundToInt(_magic) +
            ", weapon " + Mathf.RoundToInt(_weapon) + ", casts " + CastCount() +
            ", minutes " + Mathf.RoundToInt(_minutes);

        private static int CastCount()
        {
            int n = 0;
            // Voice, key and pad casts (slots 0, 1, 2) all count.
            foreach (KeyValuePair<string, int[]> kv in Casts) n += kv.Value[0] + kv.Value[1] + kv.Value[2];
            return n;
        }

        private static void Add(Player p, float dmg, bool magic)
        {
            // Rejects zero, negative, NaN and anything above 100000 per hit; infinity fails the
            // upper bound too.
            if (dmg <= 0f || float.IsNaN(dmg) || dmg > 100000f) return;
            string biome = "None";
            try { biome = p.GetCurrentBiome().ToString(); } catch {}   // a method this build does not have, or a state that throws, both mean "unknown", not a day lost
            float[] b;
            // A biome's bucket is created on its first damage, as [magic, weapon].
            if (!Biomes.TryGetValue(biome, out b)) { b = new float[2]; Biomes[biome] = b; }
            if (magic) { _magic += dmg; b[0] += dmg; } else { _weapon += dmg; b[1] += dmg; }
            _dirty = true;
        }

        // ---- What was cast, aimed at what, and how -------------------------

        public static void OnCast(string spell, int how)
        {
            // Empty or null spell names are dropped before any bucket is made.
            if (!Active || string.IsNullOrEmpty(spell)) return;
            int[] c;
            if (!Casts.TryGetValue(spell, out c)) { c = new int[3]; Casts[spell] = c; }
            // Out-of-range values are clamped, so -1 lands in slot 0 and 7 in slot 2, but only an
            // exact 0 marks "voice" below.
            c[Mathf.Clamp(how, 0, 2)]++;
            _dirty = true;
            // Mark records a pace milestone only the first time it is reached per install.
            Mark("cast");
            if (how == 0) Mark("voice");
        }

        // Why a cast that was attempted did not leave: nobody nearby, the safety
        // gate refused, there was no mana, the shot found nothing once it landed.
        public static void OnMiss(string reason)
        {
            if (!Active || string.IsNullOrEmpty(reason)) return;
            // "log.x" and "x" are counted under the same key "x".
            if (reason.StartsWith("log.")) reason = reason.Substring(4);
            int n;
            // TryGetValue leaves n at 0 for a new reason, so the first miss stores 1.
            Misses.TryGetValue(reason, out n);
            Misses[reason] = n + 1;
            _dirty = true;
        }

        /// <summary>
        /// Creates the six-slot record the first time a spell is heard or misheard.
        /// </summary>
        private static int[] VoxOf(string spell)
        {
            int[] v;
            if (!Vox.TryGetValue(spell, out v)) { v = new int[6]; Vox[spell] = v; }
            return v;
        }

        public static void OnVoice(string spell, string outcome, float score = -1f)
        {
            if (!Active || string.IsNullOrEmpty(outcome)) return;
            // An unrecognised phrase has no spell, so it is counted as an "unheard" miss instead,
            // before the spell check.
            if (outcome == "log.unknown") { OnMiss("unheard"); return; }
            if (string.IsNullOrEmpty(spell)) return;
            if (outcome == "log.cast") { VoxOf(spell)[0]++;
                // Only scores given with a heard cast are kept, clamped to 0..1 and scaled; for
                // example 0.83 adds 83 to the sum and 1 to the count. The default of -1 records
                // nothing.
                if (score >= 0f) { float[] s2; if (!Score.TryGetValue(spell, out s2)) { s2 = new float[2]; Score[spell] = s2; } s2[0] += Mathf.Clamp01(score) * 100f; s2[1]++; }
            }
            else if (outcome == "log.misfire" || outcome == "log.ambiguous") VoxOf(spell)[1]++;
            else return;
            // Outcomes other than cast, misfire and ambiguous leave the counters and _dirty
            // untouched.
            _dirty = true;
        }

        public static void OnWord(string spell, int what)
        {
            // Only 2..5 are accepted, since slots 0 and 1 belong to OnVoice.
            if (!Active || string.IsNullOrEmpty(spell) || what < 2 || what > 5) return;
            VoxOf(spell)[what]++;
            _dirty = true;
        }

        // ---- The world reacts: who was near, and together or apart -----------

        public static void OnReaction(string name, bool together)
        {
            if (!Active || string.IsNullOrEmpty(name)) return;
            int n;
            Reactions.TryGetValue(name, out n);
            Reactions[name] = n + 1;
            // Every reaction counts by name; those flagged together also add to _combos.
            if (together) _combos++;
            _dirty = true;
        }

        /// <summary>
        /// A known element adds to "rune.&lt;element&gt;" in Acts; -1 only bumps the total and the
        /// milestone.
        /// </summary>
        public static void OnRune(int element = -1) { if (!Active) return; _runes++; if (element >= 0) Act("rune." + element, 1); Mark("rune"); _dirty = true; }
        public static void OnRespec() { if (Active) { _respecs++; _dirty = true; } }

        public static void OnSeen(string kind, string key)
        {
            if (!Active || string.IsNullOrEmpty(key)) return;
            // "booktext.x" and "x" are stored alike under the given kind.
            if (key.StartsWith("booktext.")) key = key.Substring(9);
            // Set.Add returns false for a duplicate, so seeing the same thing again does not dirty
            // the sitting. Esc truncates keys to 32 characters, so keys that only differ later
            // collapse into one entry.
            if (Seen.Count < 64 && Seen.Add(kind + "." + Esc(key))) _dirty = true;
        }

        public static void OnRate(int score, int why)
        {
            if (!Active) return;
            // Out-of-range input is clamped; a score of 9 becomes 5 and a reason of -3 becomes -1.
            // A new rating replaces the old one.
            _rate = new[] { Mathf.Clamp(score, 0, 5), Mathf.Clamp(why, -1, 4) };
            _dirty = true;
            // Written to disk at once instead of waiting for the minute save.
            Save();
        }

        // The settings that are read on a device, not uploaded by one. Taken once
        // a minute is enough: they change by hand, and doing it every frame is how
        // a mod turns its own statistics into the visible load.
        private static void SnapshotSettings()
        {
            try
            {
                // Clearing first drops keys from an earlier snapshot; SnapshotGear and PutMods add
                // theirs again afterwards in Snapshot.
                Settings.Clear();
                // Stores a boolean setting as 1 or 0.
                System.Action<string, bool> on = (k, v) => Settings[k] = (v ? 1 : 0);
                Settings["ListenMode"] = MagicController.ListenMode();
                on("QuickCast", GaldrConfig.QuickCast.Value);
                on("WordBar", GaldrConfig.SpellBar.Value);
                on("WordAtCrosshair", GaldrConfig.CrosshairWord.Value);
                on("ListeningGlow", GaldrConfig.HandGlow.Value);
                on("ReadyChime", GaldrConfig.ReadyChime.Value);
                on("RequireStaff", GaldrConfig.RequireStaff.Value);
                on("GamepadMagic", GaldrConfig.GamepadMagic.Value);
                on("GamepadCursor", GaldrConfig.GamepadCursor.Value);
                on("WhisperAndShout", GaldrConfig.Loudness.Value);
                on("LearnWords", GaldrConfig.LearnWords.Value);
                on("SuggestWords", GaldrConfig.SuggestWords.Value);
                on("ShowHeard", GaldrConfig.ShowHeard.Value);
                on("HideWords", GaldrConfig.HideWords.Value);
                on("WeaponRunes", GaldrConfig.WeaponRunes.Value);
                on("Book", GaldrConfig.BookEnabled.Value);
                // Reported as on only when the value is above 0.5.
                on("Misfires", GaldrConfig.Misfires.Value > 0.5f);
                on("NoiseGate", GaldrConfig.NoiseGate.Value > 0f);
                // 1 when the cast key has been changed from Mouse3.
                on("OwnCastKey", GaldrConfig.CastKey.Value != KeyCode.Mouse3);
                on("OwnMic", !string.IsNullOrEmpty(GaldrConfig.MicDevice.Value));
                // "auto" gives 0, "ru" 1, "en" 2 and any other code 3.
                Settings["VoiceLanguage"] = GaldrConfig.VoiceLanguage.Value == "auto" ? 0 :
                                            GaldrConfig.VoiceLanguage.Value == "ru" ? 1 :
                                            GaldrConfig.VoiceLanguage.Value == "en" ? 2 : 3;
                // Stored in tenths; a scale of 1.3 gives 13.
                Settings["UiScale"] = Mathf.RoundToInt(GaldrConfig.UiScale.Value * 10f);
                // Stored in hundredths; a threshold of 0.65 gives 65.
                Settings["MatchThreshold"] = Mathf.RoundToInt(GaldrConfig.MatchThreshold.Value * 100f);
            }
            catch { }
        }
        // ---- What reshaped the world ----------------------------------------

        public static void Taint(int why)
        {
            // Zero bits do nothing; neither does anything while statistics are off.
            if (!Active || why == 0) return;
            // Nothing to do once every bit of why is already set both for this sitting and for the
            // install.
            if ((_taint & why) == why && (_everTaint & why) == why) return;
            _taint |= why;
            // Loading first merges the stored taint into _everTaint, so a bit already on disk does
            // not mark the pace file for rewriting.
            PaceLoad();
            // A bit new to the install is written with the next pace save. For example, with 1
            // stored and why 1, only _taint changes.
            if ((_everTaint & why) != why) { _everTaint |= why; _paceDirty = true; }
            _dirty = true;
        }

        /// <summary>
        /// Settings["Focus"] reports the index into this array, or -1 when the current focus is not
        /// one of these ids.
        /// </summary>
        private static readonly string[] FocusIds = { "GaldrFocus_Fire1", "GaldrFocus_Fire2", "GaldrFocus_Lightning1", "GaldrFocus_Lightning2", "GaldrFocus_Ice1", "GaldrFocus_Ice2", "GaldrFocus_Dark1", "GaldrFocus_Dark2", "GaldrFocus_Life1", "GaldrFocus_Life2" };

        /// <summary>
        /// Called once a second from TickPlay. Any admin state on the player or the console's cheat
        /// flag sets TaintCheats; infinite mana sets TaintGaldr.
        /// </summary>
        private static void CheckCheats(Player p)
        {
            try
            {
                if (Terminal.m_cheat || p.InGodMode() || p.InGhostMode() || p.InDebugFlyMode() || p.NoCostCheat())
                    Taint(TaintCheats);
                MagicController mc = MagicController.Instance;
                if (mc != null && mc.InfiniteMana) Taint(TaintGaldr);
            }
            catch { }
        }

        private static void CheckSetup()
        {
            // Any config value changed from its default sets TaintBalance.
            try { if (ConfigSync.ChangedFromDefault() > 0) Taint(TaintBalance); } catch { }
            try
            {
                ZoneSystem z = ZoneSystem.instance;
                if (z != null)
                    foreach (GlobalKeys k in WorldKeys) if (z.GetGlobalKey(k)) { Taint(TaintWorld); break; }
            }
            catch { }
        }

        // ---- Where the mana came from ---------------------------------------

        private static void AddTo(Dictionary<string, float> d, string key, float n)
        {
            // Empty keys, zero, negative, NaN and infinite amounts are dropped.
            if (string.IsNullOrEmpty(key) || n <= 0f || float.IsNaN(n) || float.IsInfinity(n)) return;
            // Past 60 keys only existing keys keep growing; new names are dropped.
            if (d.Count >= 60 && !d.ContainsKey(key)) return;
            float c;
            d.TryGetValue(key, out c);
            d[key] = c + n;
            _dirty = true;
        }

        /// <summary>
        /// A null source is counted as "other"; an empty one is dropped by AddTo.
        /// </summary>
        public static void OnKnow(string source, float amount) { if (Active) AddTo(Know, source ?? "other", amount); }
        public static void OnSpend(string kind, float amount) { if (Active) AddTo(Spend, kind, amount); }
        public static void Act(string name, float n = 1f) { if (Active) AddTo(Acts, name, n); }

        public static void OnSpellDamage(string spell, float amount)
        {
            // Same per-report limits as Add: positive, not NaN and at most 100000.
            if (!Active || string.IsNullOrEmpty(spell) || amount <= 0f || float.IsNaN(amount) || amount > 100000f) return;
            float[] d;
            if (!Dmg.TryGetValue(spell, out d)) { d = new float[2]; Dmg[spell] = d; }
            // Adds the amount and one to the count, so the average per report is d[0] / d[1].
            d[0] += amount; d[1]++;
            _dirty = true;
        }

        // Purely: did the player hurt themselves, and with what.

        public static void OnSelfHurt(string why) { if (!Active) return; _selfHurtAt = Time.time; Act("hurt." + why, 1f); }
        public static void OnLoud(MagicController.Loud loud)
        {
            // Act checks Active itself; speech at normal loudness records nothing.
            if (loud == MagicController.Loud.Shout) Act("shout", 1f);
            else if (loud == MagicController.Loud.Whisper) Act("whisper", 1f);
        }

        // ---- What the word was worth ----------------------------------------

        private const string Vowels = "аеёиоуыэюяaeiouy";

        // One record per bound spell: the length of its word, its vowels, whether
        // it is a starter word, and how well it was heard.
        private static void SnapshotWords()
        {
            // Cleared first, so spells no longer bound drop out of the record.
            Words.Clear();
            foreach (SpellState s in Progression.BoundSpells())
            {
                List<string> f = s.Forms;
                // Only the first form of a spell's word is measured; spells with no usable form
                // are skipped.
                if (f == null || f.Count == 0 || string.IsNullOrEmpty(f[0])) continue;
                string w = f[0];
                int letters = 0, vowels = 0;
                foreach (char ch in w)
                {
                    // Only letters count; for example "fire-2" has 4 letters and 2 vowels.
                    if (!char.IsLetter(ch)) continue;
                    letters++;
                    // Matching is on the lowercased letter against Cyrillic and Latin vowels.
                    if (Vowels.IndexOf(char.ToLowerInvariant(ch)) >= 0) vowels++;
                }
                // sc stays null for a spell never heard with a score, giving 0 for both score
                // fields.
                float[] sc; Score.TryGetValue(s.id, out sc);
                // The score field is the rounded sum, not an average: scores of 80 and 86 give
                // [.., 166, 2].
                Words[s.id] = new[] { letters, vowels, IsStarter(s.id, w) ? 0 : 1,
                    sc != null ? Mathf.RoundToInt(sc[0]) : 0, sc != null ? Mathf.RoundToInt(sc[1]) : 0 };
            }
        }

        /// <summary>
        /// Only tier-1, non-hybrid spells can have a starter word. The aliases come from the
        /// current voice language pack under "starter.&lt;element number&gt;" as a comma-separated
        /// list.
        /// </summary>
        internal static bool IsStarter(string spellId, string word)
        {
            SpellDef def = SpellDefs.Get(spellId);
            if (def == null || def.IsHybrid || def.Tier != 1) return false;
            Lang.Pack pack = Lang.Find(VoiceLang.Current);
            string list;
            if (pack == null || !pack.S.TryGetValue("starter." + (int)def.Element, out list) || string.IsNullOrEmpty(list)) return false;
            foreach (string alias in list.Split(','))
            {
                // Each alias is trimmed and lowercased, then every Fold replacement runs in
                // dictionary order, then everything but letters and digits is removed.
                string a = alias.Trim().ToLowerInvariant();
                foreach (KeyValuePair<string, string> r in pack.Fold)
                { if (r.Key.Length > 0) a = a.Replace(r.Key, r.Value); }
                StringBuilder sb = new StringBuilder();
                foreach (char ch in a) if (char.IsLetterOrDigit(ch)) sb.Append(ch);
                // The word is compared as given, with no folding of its own; " Fire " as an alias
                // matches the word "fire".
                if (sb.ToString() == word) return true;
            }
            return false;
        }

        // ---- How long it took -----------------------------------------------

        // How many minutes of play this install needed to reach each step,
        // kept across sittings in a file of its own.
        private static Dictionary<string, int[]> _pace;
        /// <summary>
        /// Play minutes over all sittings, counted only once the install is no longer fresh.
        /// </summary>
        private static float _paceMin;
        /// <summary>
        /// _paceFresh means no pace file existed at load; until the first PaceTick clears it,
        /// minutes do not grow and marks store -1. _paceDirty means the pace file needs rewriting.
        /// </summary>
        private static bool _paceFresh, _paceDirty;
        /// <summary>
        /// Time of the next milestone check, five seconds apart.
        /// </summary>
        private static float _paceCheckAt;

        private static string PacePath => Path.Combine(Path.Combine(Paths.ConfigPath, "Galdr"), "stats-pace.txt");

        /// <summary>
        /// Loads once per process. Lines are "key=minutes" or "key=minutes,taint"; "minutes" and
        /// "taint" are special keys. For example "t3=125,1" becomes _pace["t3"] = [125, 1].
        /// </summary>
        private static void PaceLoad()
        {
            if (_pace != null) return;
            _pace = new Dictionary<string, int[]>();
            try
            {
                // No file means a new install; the flag keeps the catch-up marks in PaceTick from
                // claiming times.
                if (!File.Exists(PacePath)) { _paceFresh = true; return; }
                foreach (string line in File.ReadAllLines(PacePath))
                {
                    int eq = line.IndexOf('=');
                    // Lines without '=' or with nothing before it are skipped.
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string v = line.Substring(eq + 1).Trim();
                    float min;
                    int comma = v.IndexOf(',');
                    // The first number is read with the invariant culture; a line whose number
                    // does not parse is skipped.
                    if (!float.TryParse(comma > 0 ? v.Substring(0, comma) : v, NumberStyles.Float, CultureInfo.InvariantCulture, out min)) continue;
                    if (key == "minutes") _paceMin = Mathf.Max(0f, min);
                    else if (key == "taint") _everTaint |= Mathf.RoundToInt(min);   // what this install has ever done
                    else if (_pace.Count < 40) { int c2 = v.IndexOf(','); int tt = 0; if (c2 > 0) int.TryParse(v.Substring(c2 + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out tt); _pace[Esc(key)] = new[] { Mathf.RoundToInt(min), tt }; }
                }
            }
            catch {}
        }

        /// <summary>
        /// Rewrites the whole file from memory; nothing happens until PaceLoad has run.
        /// </summary>
        private static void PaceSave()
        {
            if (_pace == null) return;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("minutes=").Append(Mathf.RoundToInt(_paceMin).ToString(CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("taint=").Append(_everTaint.ToString(CultureInfo.InvariantCulture)).Append('\n');   // what this install has ever done
                foreach (KeyValuePair<string, int[]> kv in _pace) sb.Append(kv.Key).Append('=').Append(kv.Value[0].ToString(CultureInfo.InvariantCulture)).Append(',').Append(kv.Value[1].ToString(CultureInfo.InvariantCulture)).Append('\n');
                Directory.CreateDirectory(Path.GetDirectoryName(PacePath));
                File.WriteAllText(PacePath, sb.ToString());
                // Cleared only after a successful write, so a failed save is retried at the next
                // minute save.
                _paceDirty = false;
            }
            catch {}
        }

        /// <summary>
        /// Records the first time each step happens, up to 40 steps. The value is [minutes so far,
        /// or -1 while fresh, and _everTaint at that moment].
        /// </summary>
        private static void Mark(string step)
        {
            if (!Active) return;
            PaceLoad();
            // A step already known keeps its first value; repeats change nothing.
            if (_pace.ContainsKey(step) || _pace.Count >= 40) return;
            _pace[step] = new[] { _paceFresh ? -1 : Mathf.RoundToInt(_paceMin), _everTaint };  // -1: first day we saw it done, so it carries no time
            _paceDirty = true; _dirty = true;
        }

        // The same questions, answered the other way round, so the present day is
        // answered even where a skill was learnt before this counter existed.
        private static void PaceTick(float dt, float now)
        {
            // Loaded here because this is often the first caller each process.
            PaceLoad();
            // dt is seconds, so a 5-second step adds 5/60 of a minute.
            if (!_paceFresh) _paceMin += dt / 60f;
            // The checks below are throttled to once every five seconds.
            if (now < _paceCheckAt) return;
            _paceCheckAt = now + 5f;
            MagicController mc = MagicController.Instance;
            if (mc == null || mc.Data == null) return;
            try
            {
                PlayerMagicData d = mc.Data;
                // A chosen native element gives the "native" milestone.
                if (d.native >= 0) Mark("native");
                int top = 0; bool hyb = false, own = false;
                foreach (SpellDef def in SpellDefs.All)
                {
                    // Only unlocked spells with a tier above 0 count; hybrids only set a flag.
                    if (def.Tier <= 0 || !Progression.Unlocked(def)) continue;
                    if (def.IsHybrid) hyb = true;
                    else if (def.Tier > top) top = def.Tier;
                }
                // Each tier reached marks all tiers below it too; a top tier of 4 marks t2, t3 and
                // t4.
                for (int t = 2; t <= 5; t++) if (top >= t) Mark("t" + t);
                if (hyb) Mark("hyb");
                foreach (SpellState s in Progression.BoundSpells())
                {
                    List<string> f = s.Forms;
                    // One bound spell whose first form is not a starter word is enough for the
                    // "word" milestone.
                    if (f != null && f.Count > 0 && !IsStarter(s.id, f[0])) { own = true; break; }
                }
                if (own) Mark("word");
                // Up to eight bosses, each as b1..bN; 3.7 bosses floor to 3.
                int b = Mathf.FloorToInt(Progression.BossesDefeated());
                for (int i = 1; i <= Mathf.Min(b, 8); i++) Mark("b" + i);
                // On a fresh install these come from saved data and so carry -1. Clearing the flag
                // afterwards lets later marks carry real minutes.
                if (_paceFresh)   // the doings that carry no waiting
                {
                    if (d.casts != null && d.casts.Count > 0) { Mark("cast"); Mark("voice"); }
                    if (d.runes > 0) Mark("rune");
                    _paceFresh = false; _paceDirty = true;
                }
            }
            catch {}
        }

        // ---- Clock, rates, inputs, place ------------------------------------

        private static bool _wTree, _wSettings, _wBook;

        /// <summary>
        /// opened counts each closed-to-open change once; seconds adds dt for every tick the window
        /// stays open. was carries the previous state between calls.
        /// </summary>
        private static void Window(string opened, string seconds, bool open, ref bool was, float dt)
        {
            if (open && !was) Act(opened, 1f);
            if (open) Act(seconds, dt);
            was = open;
        }

        /// <summary>
        /// False until the first scan, so meals already active at load are recorded without being
        /// counted as eaten.
        /// </summary>
        private static bool _foodScanned;
        private static float _foodAt, _cheapAt;
        private static readonly Dictionary<string, float> FoodSeen = new Dictionary<string, float>();

        // Which mana-carrying meals were eaten and how often.
        private static void ScanFood(Player p, float now)
        {
            // Foods are looked at every two seconds, not every frame.
            if (now < _foodAt) return;
            _foodAt = now + 2f;
            try
            {
                HashSet<string> now2 = new HashSet<string>();
                foreach (Player.Food f in p.GetFoods())
                {
                    if (f == null || f.m_item == null || f.m_item.m_dropPrefab == null) continue;
                    string pf = f.m_item.m_dropPrefab.name;
                    // Only meals ManaFoods knows are tracked.
                    if (ManaFoods.Get(pf) == null) continue;   // a mead or a meat without the mana in it says nothing about this mod
                    now2.Add(pf);
                    float prev;
                    bool seen = FoodSeen.TryGetValue(pf, out prev);
                    // a timer that went up again means the meal was eaten again
                    if (_foodScanned && (!seen || f.m_time > prev + 3f)) Act("eat." + pf, 1f);
                    FoodSeen[pf] = f.m_time;
                }
                List<string> gone = new List<string>();
                // Meals no longer active are forgotten, so eating one again later counts as new.
                foreach (string k in FoodSeen.Keys) if (!now2.Contains(k)) gone.Add(k);
                foreach (string k in gone) FoodSeen.Remove(k);
                _foodScanned = true;
            }
            catch {}   // reflection over the game's own lists; if one moves again use nothing, never a fault
        }

        /// <summary>
        /// Element 0 of each row is the key written as "mod.&lt;key&gt;"; the rest are lowercase
        /// fragments matched against plugin ids and names. The first element is not itself matched,
        /// as matching starts at index 1.
        /// </summary>
        private static readonly string[][] KnownMods =
        {
            new[] { "vplus", "valheim_plus", "valheimplus", "valheim plus" }, new[] { "epicloot", "epicloot", "epic loot" }, new[] { "jotunn", "jotunn" },
            new[] { "legends", "valheimlegends", "valheim legends" }, new[] { "magic", "magic", "mage", "wizard", "spell", "sorcer" },
            new[] { "voice", "voice", "proximity" }, new[] { "cll", "creaturelevel", "creature level" }, new[] { "rpg", "rpg" },
            new[] { "devcmd", "devcommands" }
        };

        /// <summary>
        /// -1 until Mods has run; PutMods writes nothing before then.
        /// </summary>
        private static int _modCount = -1;

        // Known beginnings of this mod's own log lines, so an error is counted
        // under a fixed key, never under the text of the line.

        internal static readonly string[] KnownLog = new[]
        {
            "Weapon rune hit", "Weapon rune", "Voice cleanup", "Voice", "Visual shader not found", "UI", "The progress file",
            "Summon prefab not found", "Staves", "Spell icons", "Speech models", "Sound", "RuneStone", "Report", "RPC",
            "Progress backup", "Patch", "Notes in chest", "Microphone", "Method not found", "Menu navigation", "Menu",
            "Mead of wisdom", "Mana UI", "Language packs", "Language pack", "Kill", "Icon", "Gamepad cursor", "Gamepad",
            "Game settings", "Game projectile", "Game effects", "Game effect", "Galdrabok", "Galdr version differs",
            "Galdr items", "Galdr button", "Fx", "Effect sound", "Effect", "Damage", "Couldn't write progress",
            "Couldn't save the progress", "Couldn't read the progress", "Couldn't read progress", "Corrupted magic data",
            "Character.ApplyDamage", "Cast animation", "Built-in texts", "Bosses", "BaseAI.IsEnemy",
            "Balance from a non-server peer", "Altar", "ZInput", "galdrscan"
        };

        /// <summary>
        /// One listener per process; WatchErrors adds it to BepInEx's listeners once.
        /// </summary>
        private static Stats.ErrorCounter _errors;
        /// <summary>
        /// Time of the next once-a-second look in TickPlay.
        /// </summary>
        private static float _nextLook;
        /// <summary>
        /// Refreshed once a second; read by death checks and fight time.
        /// </summary>
        private static bool _inFight;
        /// <summary>
        /// -1 means not yet computed.
        /// </summary>
        private static float _cheap = -1f;

        private static void WatchErrors()
        {
            // A second call does not add a second listener.
            if (_errors != null) return;
            try { _errors = new ErrorCounter(); BepInEx.Logging.Logger.Listeners.Add(_errors); }
            catch {}
        }

        // Reached from ANY thread (native voice exit callbacks can be one), so the same key can be
        // counted at the same instant on two of them; unsynchronized, that threw and the cleanup
        // that follows it never ran.
        internal static void CountError(string area)
        {
            // The area comes from AreaOf, so it is already one of a fixed set of key shapes.
            if (!Active || string.IsNullOrEmpty(area)) return;
            lock (ErrLock)
            {
                // no new names past 40, so the file cannot grow without limit.
                if (Errors.Count >= 40 && !Errors.ContainsKey(area)) area = "other";
                int n;
                Errors.TryGetValue(area, out n);
                Errors[area] = n + 1;
            }
            // Set outside the lock; it only asks for the next save.
            _dirty = true;
        }

        // The area is taken from where the message came from, never from what it
        // says: a count keyed by the free text of a log line could carry the place
        // a person's files live.
        internal static string AreaOf(bool ours, string msg)
        {
            // Empty messages are not counted.
            if (string.IsNullOrEmpty(msg)) return null;
            if (ours)
            {
                // Takes the text inside "Failure (...)", up to 20 characters; for example "Failure
                // (Patch X) ..." gives "step_Patch_X". A message with ")" too early, as in
                // "Failure ()", gives "step_".
                if (msg.StartsWith("Failure (")) { int e = msg.IndexOf(')'); string what = e > 9 ? msg.Substring(9, Math.Min(e - 9, 20)) : ""; return "step_" + Esc(what.Replace(' ', '_')); }
                // Takes the three characters after "Spell error "; for example "Spell error 042:
                // ..." gives "spell_042". Shorter messages give "spell_".
                if (msg.StartsWith("Spell error ")) return "spell_" + Esc(msg.Length >= 15 ? msg.Substring(12, 3) : "");
                // The first prefix that matches wins, so longer prefixes come before shorter ones
                // that start alike, as "Weapon rune hit" before "Weapon rune". Spaces become '_'
                // and apostrophes are removed: "Couldn't write progress" gives
                // "Couldnt_write_progress".
                foreach (string k in KnownLog)
                    if (msg.StartsWith(k, StringComparison.Ordinal)) return Esc(k.Replace(' ', '_').Replace("'", ""));
                // Messages of this mod that match nothing share one key.
                return "other";
            }
            // another mod's line: the first member of this mod it named, if any,
            // and nothing of the line itself
            int i = msg.IndexOf("Galdr.", StringComparison.Ordinal);
            if (i < 0) return null;
            int j = i + 6;
            StringBuilder sb = new StringBuilder("x_");
            while (j < msg.Length && sb.Length < 30 && (char.IsLetterOrDigit(msg[j]) || msg[j] == '_')) sb.Append(msg[j++]);
            // "Galdr." followed by no identifier leaves only "x_", which is not counted.
            return sb.Length > 2 ? sb.ToString() : null;
        }

        // ---- Keeping it ----------------------------------------------------

        private static int _frames, _slowFrames;
        /// <summary>
        /// Frame counters for the performance block; cleared by Reset.
        /// </summary>
        private static float _frameTime;

        private static void TickSession()
        {
            // Statistics off means no time, no saves and no posts.
            if (!Active) return;
            // Real time since startup, so the game's time scale does not stretch or shrink the
            // numbers.
            float now = Time.realtimeSinceStartup;

            // Real time, and a big step clamped: a pause, a long load and an alt-tab
            // do not count, and the plugin's own load time is not charged either.
            Player p = Player.m_localPlayer;
            // A gap above 5 s, from a load or alt-tab, is clamped to 5 s; a 30-second gap adds 5
            // s.
            float real = _lastTick >= 0f ? Mathf.Min(now - _lastTick, 5f) : 0f;
            if (p != null)
            {
                // Minutes count only while a local player exists, not in menus.
                _minutes += real / 60f;
                float dt = Time.unscaledDeltaTime;
                // Frames longer than 0.05 s, below 20 per second, are counted as slow; a dt of 2 s
                // or more is ignored.
                if (dt > 0f && dt < 2f) { _frames++; _frameTime += dt; if (dt > 0.05f) _slowFrames++; }  // unscaled, so a pause is not a second drawing of the same image
            }
            // Kept up to date even without a player, so entering the world does not add the menu
            // time.
            _lastTick = now;

            // TickPlay gets the clamped real step as its dt.
            if (p != null) TickPlay(p, real, now);

            // A sitting is saved once a minute while someone is in one, so a
            // window that is closed without the game going through a clean exit
            // does not take the whole afternoon with it.
            if (p != null && now - _lastSave > 60f)
            {
                // Snapshot runs before saving so the file holds current settings, gear and
                // progress.
                _lastSave = now;
                Snapshot();
                // Save also skips an empty sitting, so a few idle seconds leave no file.
                if (_dirty || _minutes > 0f) Save();
                if (_paceDirty) PaceSave();
            }

            // The first tick sets the baseline for the thirty-minute interval.
            if (_lastSend <= 0f) _lastSend = now;
            if (p != null && now - _lastSend > SendEvery)
            {
                _lastSend = now;
                Snapshot();
                // Builds the body, clears the counters and posts, after a fresh snapshot.
                SendCurrent();
            }
        }

        private static void TickPlay(Player p, float dt, float now)
        {
            MagicController mc = MagicController.Instance;
            // Runs before the death check, so pace minutes keep growing while dead.
            PaceTick(dt, now);

            Window("win.tree", "win_s.tree", mc != null && mc.TreeOpen, ref _wTree, dt);
            Window("win.settings", "win_s.settings", SettingsWindow.IsOpen, ref _wSettings, dt);
            Window("win.book", "win_s.book", BookWindow.IsOpen, ref _wBook, dt);
            // Time with the gamepad cursor shown is counted, without an open count.
            if (PadCursor.Visible) Act("win_s.pad", dt);

            bool dead = p.IsDead();
            // Counted only on the first frame of death, thanks to _wasDead.
            if (dead && !_wasDead)
            {
                _deaths++; _dirty = true;
                // A death within 5 s of the player hurting themselves counts as their own.
                if (Time.time - _selfHurtAt < 5f) Act("death.own", 1f);
                if (_inFight)
                {
                    Act("death.fight", 1f);
                    // A fight death with a native element and less mana than the cheapest loadout
                    // spell also counts as a dry death.
                    if (mc != null && mc.Data != null && mc.Data.native >= 0 && mc.Mana < CheapestCost()) Act("death.dry", 1f);
                }
            }
            _wasDead = dead;
            // While dead, food, the once-a-second look and fight time are all skipped.
            if (dead) return;

            ScanFood(p, now);

            // The once a second look at who is around.
            if (now >= _nextLook)
            {
                _nextLook = now + 1f;
                // Combat state is read once a second and reused by death checks until the next
                // look.
                _inFight = MagicController.InCombat(p);
                CheckCheats(p);

                // Who is near, and how many of them run this mod.
                int here = 0, total = 0;
                foreach (Player q in Player.GetAllPlayers())
                {
                    if (q == null) continue;
                    total++;
                    ZNetView zv = q.GetComponent<ZNetView>();
                    // The local player always counts; others count when their network object
                    // carries a non-empty "galdr_ver" value.
                    if (q == p || (zv != null && zv.IsValid() && zv.GetZDO().GetString("galdr_ver", "").Length > 0)) here++;
                }
                if (here > _groupMax) _groupMax = here;
                if (total > _playersMax) _playersMax = total;
                // Added once a second, so each second adds 1/60 of a minute.
                if (here > 1) _together += 1f / 60f;

                // Players in the world next to players within 50 m.
                try
                {
                    // Both counts are at least 1 and capped at 5 in the key; 7 players in the
                    // world add to "party.w5".
                    int inWorld = ZNet.instance != null ? Mathf.Max(1, ZNet.instance.GetNrOfPlayers()) : 1;
                    int inRange = Mathf.Max(1, Player.GetPlayersInRangeXZ(p.transform.position, 50f));
                    Act("party.w" + Mathf.Min(inWorld, 5), 1f / 60f);
                    Act("party.n" + Mathf.Min(inRange, 5), 1f / 60f);
                }
                catch { }
            }

            // Fight time counts only once a native element is chosen.
            if (_inFight && mc != null && mc.Data != null && mc.Data.native >= 0)
            {
                _fight += dt;
                if (mc.Mana < CheapestCost()) _dry += dt;
            }
        }

        // Cached: this is read for every burst of damage.
        private static float CheapestCost()
        {
            // Recomputed at most every 10 s of game time.
            if (_cheap >= 0f && Time.time - _cheapAt < 10f) return _cheap;
            _cheapAt = Time.time;
            float c = float.MaxValue;
            try
            {
                foreach (string id in Progression.Loadout())
                {
                    SpellDef d = SpellDefs.Get(id);
                    // Only unlocked spells in the loadout are considered.
                    if (d != null && Progression.Unlocked(d)) c = Mathf.Min(c, Progression.ManaOf(d));
                }
            }
            catch { }
            // With no usable spell the cost is 0, so mana is never below it and no time counts as
            // dry.
            _cheap = c == float.MaxValue ? 0f : c;
            return _cheap;
        }

        // Read from what the game already keeps, rather than hooked.
        private static int _ranks, _tier, _opened, _ownBosses;

        private static void Snapshot()
        {
            try
            {
                // Returning here also skips the settings, words, gear and mod steps below.
                if (Player.m_localPlayer == null) return;
                _bosses = Mathf.RoundToInt(Progression.BossesDefeated());
        // Totals start over on each snapshot, since they describe the present state.
        _ranks = 0; _tier = 0; _opened = 0;
                Book.Clear();
                foreach (SpellDef d in SpellDefs.All)
        {
            // Spells with tier 0 or less are ignored throughout.
            if (d.Tier <= 0) continue;
            if (!Progression.Unlocked(d)) continue;
            _opened++;
            int r = Progression.Ranks(d);
            _ranks += r;
            if (d.Tier > _tier) _tier = d.Tier;
            // For example, an unlocked spell at rank 3 in the loadout gives [3, 1].
            Book[d.Id] = new[] { r, Progression.InLoadout(d) ? 1 : 0 };
        }
                MagicController mc = MagicController.Instance;
                if (mc != null && mc.Data != null)
                {
                    _native = mc.Data.native;
                    // Number of entries in the player's own boss list, or 0 when there is none.
                    _ownBosses = mc.Data.bosses != null ? mc.Data.bosses.Count : 0;
                }
            }
            catch { }
            // The order matters: SnapshotSettings clears Settings, then gear and mods add their
            // keys.
            SnapshotSettings();
            try { SnapshotWords(); } catch { }
            SnapshotGear();
            PutMods();
            CheckSetup();
        }

        /// <summary>
        /// Five numbers: voice load time, FeedUs per AudioMs, FinalMs per FinalN, frame rate in
        /// tenths, and slow frames per thousand. Any ratio whose divisor is zero gives -1.
        /// </summary>
        private static int[] Perf()
        {
            // Interlocked reads keep the 64-bit totals whole when other threads write them.
            long au = Interlocked.Read(ref VoiceEngine.AudioMs), feed = Interlocked.Read(ref VoiceEngine.FeedUs);
            long fm = Interlocked.Read(ref VoiceEngine.FinalMs), fn = Interlocked.Read(ref VoiceEngine.FinalN);
            return new[]
            {
                VoiceEngine.LoadMs,
                au > 0 ? (int)Math.Min(100000L, feed / au) : -1,
                fn > 0 ? (int)Math.Min(100000L, fm / fn) : -1,
                _frameTime > 0f ? Mathf.RoundToInt(_frames * 10f / _frameTime) : -1,
                _frames > 0 ? _slowFrames * 1000 / _frames : -1
            };
        }

        private static void SnapshotGear()
        {
            try
            {
                Player p = Player.m_localPlayer;
                MagicController mc = MagicController.Instance;
                if (p == null || mc == null || mc.Data == null) return;
                PlayerMagicData d = mc.Data;
                // The element number of the passive spell, or -1 when there is none or it is
                // unknown.
                Settings["Charm"] = string.IsNullOrEmpty(d.passive) ? -1 : (SpellDefs.Get(d.passive) != null ? (int)SpellDefs.Get(d.passive).Element : -1);
                Foci.Fx fx = Foci.Current();
                int fIdx = -1;
                // Finds the id of the current focus by comparing values, then its place in
                // FocusIds.
                if (fx != null) foreach (KeyValuePair<string, Foci.Fx> kv in Foci.ById) if (kv.Value == fx) { fIdx = System.Array.IndexOf(FocusIds, kv.Key); break; }
                Settings["Focus"] = fIdx;
                int cov;
                // FullSetElement also reports coverage through cov, stored as ArmorMage.
                Settings["ArmorSet"] = ArmorSets.FullSetElement(p, out cov);
                Settings["ArmorMage"] = cov;
                Settings["Amulet"] = ManaFoods.CharmLevel(p);
                // Which tricks are held, drawn from the installation itself so a new trick never needs this list to change.
                int tricks = 0;
                // One key per trick, plus the total known.
                foreach (Tricks.Def td in Tricks.All) { bool on = Tricks.Knows(td.Id); if (on) tricks++; Settings["trick." + Esc(td.Id)] = on ? 1 : 0; }
                Settings["Tricks"] = tricks;
                Settings["Preset"] = d.preset;
                // Which kind of world hosts it, never whose.
                ZNet zn = ZNet.instance;
                // -1 without a network; a server gives 1 with peers or 0 alone; a client gives 3
                // when server values arrived, else 2.
                Settings["World"] = zn == null ? -1 : (zn.IsServer() ? (zn.GetPeers().Count > 0 ? 1 : 0) : (ConfigSync.HasServerValues ? 3 : 2));
                // Mods runs once per process; later calls return at once.
                Mods();
            }
            catch { }
        }

        // Scanned once, never per write.
        private static bool _modsDone;
        /// <summary>
        /// One flag per KnownMods row, set when any fragment of that row matched any plugin.
        /// </summary>
        private static bool[] _modHits;

        private static void Mods()
        {
            // Marked done before scanning, so a failure is not retried.
            if (_modsDone) return;
            _modsDone = true;
            try
            {
                int n = 0;
                bool[] hit = new bool[KnownMods.Length];
                foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
                {
                    // The mod's own plugin is neither counted nor matched.
                    if (kv.Key == "com.galdr.voicemagic") continue;
                    n++;
                    // Matching is on the lowercased id and display name together; an id containing
                    // "spell" sets the "magic" row.
                    string lc = (kv.Key + " " + (kv.Value != null && kv.Value.Metadata != null ? kv.Value.Metadata.Name : "")).ToLowerInvariant();
                    for (int i = 0; i < KnownMods.Length; i++)
                        for (int j = 1; j < KnownMods[i].Length; j++)
                            if (lc.Contains(KnownMods[i][j])) hit[i] = true;
                }
                _modCount = n; _modHits = hit;
            }
            catch { }
        }

        private static void PutMods()
        {
            if (_modCount < 0 || _modHits == null) return;
            // Counts go into bands: 0 gives 0, 1-5 gives 1, 6-15 gives 2, 16-40 gives 3, more
            // gives 4; 12 plugins give 2.
            Settings["Mods"] = _modCount == 0 ? 0 : _modCount <= 5 ? 1 : _modCount <= 15 ? 2 : _modCount <= 40 ? 3 : 4;
            for (int i = 0; i < KnownMods.Length; i++) Settings["mod." + KnownMods[i][0]] = _modHits[i] ? 1 : 0;
        }

        // ---- Through the night: one day, one file --------------------------

        private static bool Empty => _minutes < 0.5f && Casts.Count == 0 && _magic <= 0f && _weapon <= 0f && _rate == null && Errors.Count == 0;

        /// <summary>
        /// Clears what belongs to one sitting and the voice timing totals, leaving progress,
        /// settings and pace data in place.
        /// </summary>
        private static void Reset()
        {
            _minutes = 0f; _magic = 0f; _weapon = 0f;
            Biomes.Clear(); Casts.Clear(); Misses.Clear(); Vox.Clear();
            Reactions.Clear(); Seen.Clear(); lock (ErrLock) { Errors.Clear(); }
            _deaths = 0; _respecs = 0; _runes = 0; _combos = 0;
            _fight = 0f; _dry = 0f; _together = 0f; _groupMax = 0; _playersMax = 0; _rate = null;
            Know.Clear(); Spend.Clear(); Acts.Clear(); Dmg.Clear(); Score.Clear(); _taint = 0;
            _frames = 0; _slowFrames = 0; _frameTime = 0f;
            // Exchanged with Interlocked, as these totals are written from elsewhere.
            Interlocked.Exchange(ref VoiceEngine.AudioMs, 0L);
            Interlocked.Exchange(ref VoiceEngine.FeedUs, 0L); Interlocked.Exchange(ref VoiceEngine.FinalMs, 0L); Interlocked.Exchange(ref VoiceEngine.FinalN, 0L);
            _dirty = false;
        }

        private static void Save()
        {
            try
            {
                // An empty sitting leaves any older file as it is.
                if (Empty) return;
                Directory.CreateDirectory(Path.GetDirectoryName(SessionPath));
                // The whole body replaces the file each time; it is read back only by SendPending.
                File.WriteAllText(SessionPath, Body());
                _dirty = false;
            }
            catch { }
        }

        // The next start also takes whatever a previous day could not send.

        private static void SendCurrent()
        {
            try
            {
                // An empty sitting sends nothing.
                if (Empty) return;
                // Built before Reset, since Reset clears the counters it reads.
                string body = Body();
                Reset();
                // The file is deleted so the next start does not send the same sitting again.
                try { File.Delete(SessionPath); } catch { }
                SessionStatus = "sending";
                string url = BaseUrl + "/v1/session";
                // Posted on a pool thread; the outcome lands in SessionStatus.
                ThreadPool.QueueUserWorkItem(_ => Post(url, body, false));
            }
            catch { }
        }

        private static void SendPending()
        {
            try
            {
                // Only a file left by an earlier run, read once at launch.
                if (!File.Exists(SessionPath)) return;
                string body = File.ReadAllText(SessionPath);
                // Removed before the post, so each file gets one attempt.
                File.Delete(SessionPath);
                // Bodies shorter than 10 or longer than 20000 characters are dropped.
                if (body.Length < 10 || body.Length > 20000) return;
                SessionStatus = "sending previous";
                string url = BaseUrl + "/v1/session";
                ThreadPool.QueueUserWorkItem(_ => Post(url, body, false));
            }
            catch { }
        }
        /// <summary>
        /// The session address is built from the same setting as the launch address.
        /// </summary>
        private static string BaseUrl
        {
            get
            {
                string u = Url;
                int i = u.IndexOf("/v1/", StringComparison.Ordinal);
                // "X/v1/launch" gives "X"; without "/v1/" trailing slashes are trimmed. A match at
                // position 0 is ignored.
                return i > 0 ? u.Substring(0, i) : u.TrimEnd('/');
            }
        }

        private static string Body()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            // Every key written below passes through Esc, and numbers use the invariant culture,
            // so a comma decimal culture cannot break the JSON.
            sb.Append("{\"id\":\"").Append(InstallId()).Append("\",\"v\":\"").Append(Esc(Plugin.Version)).Append('"');
            sb.Append(",\"min\":").Append(Mathf.RoundToInt(_minutes).ToString(inv));
            sb.Append(",\"mag\":").Append(Mathf.RoundToInt(_magic).ToString(inv));
            sb.Append(",\"wpn\":").Append(Mathf.RoundToInt(_weapon).ToString(inv));

            sb.Append(",\"bio\":{");
            bool first = true;
            foreach (KeyValuePair<string, float[]> kv in Biomes)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(Esc(kv.Key)).Append("\":[").Append(Mathf.RoundToInt(kv.Value[0]).ToString(inv)).Append(',').Append(Mathf.RoundToInt(kv.Value[1]).ToString(inv)).Append(']');
            }
            sb.Append("},\"casts\":{");
            first = true;
            foreach (KeyValuePair<string, int[]> kv in Casts)
            {
                if (!first) sb.Append(',');
                first = false;
                // Older three-slot records are read with a guard on the third slot.
                sb.Append('"').Append(Esc(kv.Key)).Append("\":[").Append(kv.Value[0]).Append(',').Append(kv.Value[1]).Append(',').Append(kv.Value.Length > 2 ? kv.Value[2] : 0).Append(']');
            }
            sb.Append("},\"miss\":{");
            first = true;
            foreach (KeyValuePair<string, int> kv in Misses)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(Esc(kv.Key)).Append("\":").Append(kv.Value);
            }
            sb.Append('}');

            // Written only after a snapshot with a player; n is -1 until the native element is
            // read.
            if (_bosses >= 0) sb.Append(",\"prog\":{\"b\":").Append(_bosses).Append(",\"r\":").Append(_ranks).Append(",\"t\":").Append(_tier).Append(",\"o\":").Append(_opened).Append(",\"n\":").Append(_native).Append(",\"pb\":").Append(_ownBosses).Append('}');
            if (Book.Count > 0) Arrays(sb, "load", Book);
            if (Vox.Count > 0) Arrays(sb, "vox", Vox);
            // The lock keeps another thread from changing Errors while it is written out.
            lock (ErrLock) { if (Errors.Count > 0) Ints(sb, "err", Errors); }   // locked: errors can be counted from another thread
            if (Reactions.Count > 0) Ints(sb, "react", Reactions);
            if (Settings.Count > 0) Ints(sb, "set", Settings);
            // Order: deaths, fight seconds, dry seconds, respecs, runes, combos.
            sb.Append(",\"play\":[").Append(_deaths).Append(',').Append(Mathf.RoundToInt(_fight).ToString(inv)).Append(',').Append(Mathf.RoundToInt(_dry).ToString(inv)).Append(',').Append(_respecs).Append(',').Append(_runes).Append(',').Append(_combos).Append(']');
            // Only when at least one mod user, the player, was seen: [largest group, minutes
            // together, most players].
            if (_groupMax > 0) sb.Append(",\"grp\":[").Append(_groupMax).Append(',').Append(Mathf.RoundToInt(_together).ToString(inv)).Append(',').Append(_playersMax).Append(']');
            if (Seen.Count > 0) { sb.Append(",\"seen\":["); first = true; foreach (string k in Seen) { if (!first) sb.Append(','); first = false; sb.Append('"').Append(Esc(k)).Append('"'); } sb.Append(']'); }
            if (_rate != null) sb.Append(",\"rate\":[").Append(_rate[0]).Append(',').Append(_rate[1]).Append(']');
            // Pace covers the whole install, so every session body repeats it.
            if (_pace != null && _pace.Count > 0) Arrays(sb, "pace", _pace);   // step -> [minutes, taint]
            sb.Append(",\"dirty\":").Append(_taint.ToString(CultureInfo.InvariantCulture));   // what this sitting did to a running world
            if (Know.Count > 0) Floats(sb, "know", Know);
            if (Spend.Count > 0) Floats(sb, "spend", Spend);
            if (Acts.Count > 0) Floats(sb, "act", Acts);
            // Damage and counts are rounded to whole numbers for the shared array writer.
            if (Dmg.Count > 0) { Dictionary<string, int[]> di = new Dictionary<string, int[]>(); foreach (KeyValuePair<string, float[]> kv in Dmg) di[kv.Key] = new[] { Mathf.RoundToInt(kv.Value[0]), Mathf.RoundToInt(kv.Value[1]) }; Arrays(sb, "dmg", di); }
            if (Words.Count > 0) Arrays(sb, "words", Words);   // letters, vowels, origin, score, times heard
            sb.Append(",\"perf\":[")
              .Append(string.Join(",", System.Array.ConvertAll(Perf(), x => x.ToString(CultureInfo.InvariantCulture))))
              .Append(']');
            // 0 no voice engine, 2 microphone error, 1 ready, 3 anything else.
            int vst = VoiceEngine.Instance == null ? 0 : (VoiceEngine.Instance.MicError != null ? 2 : (VoiceEngine.Instance.Ready ? 1 : 3));
            sb.Append(",\"voice\":").Append(vst);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Writes one JSON object of integers, keys escaped.
        /// </summary>
        private static void Ints(StringBuilder sb, string name, Dictionary<string, int> d)
        {
            sb.Append(",\"").Append(name).Append("\":{"); bool f = true;
            // ':' becomes '.' before Esc, which would otherwise drop it; "e:Voice" is written as
            // "e.Voice".
            foreach (KeyValuePair<string, int> kv in d) { if (!f) sb.Append(','); f = false; sb.Append('"').Append(Esc(kv.Key.Replace(':', '.'))).Append("\":").Append(kv.Value); }
            sb.Append('}');
        }
        
        /// <summary>
        /// Values are rounded to whole numbers when written.
        /// </summary>
        private static void Floats(StringBuilder sb, string name, Dictionary<string, float> d)
        {
            sb.Append(",\"").Append(name).Append("\":{"); bool f = true;
            foreach (KeyValuePair<string, float> kv in d) { if (!f) sb.Append(','); f = false; sb.Append('"').Append(Esc(kv.Key)).Append("\":").Append(Mathf.RoundToInt(kv.Value).ToString(CultureInfo.InvariantCulture)); }
            sb.Append('}');
        }

        private static void Arrays(StringBuilder sb, string name, Dictionary<string, int[]> d)
        {
            sb.Append(",\"").Append(name).Append("\":{"); bool f = true;
            // Each array is written in full, in its stored order.
            foreach (KeyValuePair<string, int[]> kv in d) { if (!f) sb.Append(','); f = false; sb.Append('"').Append(Esc(kv.Key)).Append("\":[").Append(string.Join(",", System.Array.ConvertAll(kv.Value, x => x.ToString(CultureInfo.InvariantCulture)))).Append(']'); }
            sb.Append('}');
        }

        // Counts errors and warnings from the log: all of this mod's own, and
        // only the errors of other mods that name one of its members.
        private class ErrorCounter : ILogListener, IDisposable
        {
            public void LogEvent(object sender, LogEventArgs e)
            {
                try
                {
                    if (e == null) return;
                    LogLevel level = e.Level;
                    // Level is a flag set, so any Fatal or Error bit counts as an error.
                    bool error = (level & (LogLevel.Fatal | LogLevel.Error)) != 0;
                    bool warning = (level & LogLevel.Warning) != 0;
                    if (!error && !warning) return;
                    // A line is this mod's own only if it came from the plugin's own log source.
                    bool ours = ReferenceEquals(e.Source, Plugin.Log);
                    // Warnings from other sources are ignored; only their errors are looked at.
                    if (!ours && !error) return;
                    string area = AreaOf(ours, e.Data != null ? e.Data.ToString() : "");
                    // Prefixed "e:" or "w:" so errors and warnings of one area stay apart.
                    if (area != null) CountError((error ? "e:" : "w:") + area);
                }
                catch {}
            }

            /// <summary>
            /// Nothing to release; the listener holds no resources.
            /// </summary>
            public void Dispose() {}
        }
}
}
