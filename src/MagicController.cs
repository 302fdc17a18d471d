/*
 * Runs the local player's voice-and-key magic each frame as a Unity component that other code
 * reaches through a static Instance. Update detects a change of local player, loads that
 * character's data once a real name is known, then runs a fixed list of named steps, each wrapped
 * in Safe so one failing step does not stop the rest, and finally writes a save at most once a
 * second. Maximum mana and regen come from config, core ranks, eitr, foods, charms, armor and
 * rest, and are cached per frame. Key and pad presses start and stop listening in hold, toggle or
 * staff mode, and HandleVoice turns queued speech results into casts, repeats, misfires or hints.
 * Every cast route ends in TryCast, which checks cooldown and mana, calls SpellCaster, and only on
 * success spends mana, starts the cooldown and sends effects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Galdr
{
    // Voice-cast magic: mana, listening, and turning spoken words or keys into spells.
    public class MagicController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the component that woke last; UseHotbarPrefix treats a null Instance as
        /// "no controller".
        /// </summary>
        public static MagicController Instance;

        /// <summary>
        /// Null until Update sees a real player name, and nulled again by OnPlayerChanged; most
        /// methods return early or draw nothing while it is null.
        /// </summary>
        public PlayerMagicData Data;
        /// <summary>
        /// Filled to MaxMana on load, capped at MaxMana in TickMana, and reduced only after a check
        /// that it covers the cost, so casts never take it below zero.
        /// </summary>
        public float Mana;
        /// <summary>
        /// While non-null, final voice results go to Bind.AddSample instead of casting, and quick
        /// casts by key or pad are skipped.
        /// </summary>
        public BindSession Bind;
        public SpellDef TestSpell;
        /// <summary>
        /// When set, TickMana refills mana to the maximum every frame instead of regenerating it.
        /// </summary>
        public bool InfiniteMana;
        public int BlockInputUntilFrame;
        /// <summary>
        /// A test cast queued by QueueTestCast and fired by HandleKeys once Time.frameCount reaches
        /// _castFrame.
        /// </summary>
        SpellDef _castNextFrame;
        int _castFrame;

        /// <summary>
        /// Closes the tree and delays the cast two frames; queued at frame 100, it fires on the
        /// first HandleKeys at frame 102 or later, but only while the TestCast config is on.
        /// </summary>
        public void QueueTestCast(SpellDef d)
        {
            TestSpell = d;
            _tree.Open = false;
            _castNextFrame = d;
            _castFrame = Time.frameCount + 2;
        }

        /// <summary>
        /// The player this controller last worked with; Update compares it by reference with the
        /// current local player.
        /// </summary>
        Player _player;
        /// <summary>
        /// _dirty asks for a save; _nextSave keeps saves at least one second apart.
        /// </summary>
        bool _dirty;
        float _nextSave;

        /// <summary>
        /// True while the voice engine is listening, in every mode, not only while a key is
        /// physically down.
        /// </summary>
        bool _keyHeld;
        /// <summary>
        /// Voice-unavailable warnings are throttled with these in StartListen.
        /// </summary>
        bool _warnedVoice;
        float _nextVoiceWarn;

        TreeWindow _tree;
        Hud _hud;

        /// <summary>
        /// Named per-frame actions built once by BuildSteps; each name is the label Safe logs
        /// under.
        /// </summary>
        KeyValuePair<string, Action>[] _steps;
        int _langSeen;
        /// <summary>
        /// Prewarming effects and discovering bosses happen once, the first frame ZNetScene exists.
        /// </summary>
        bool _fxWarm;
        /// <summary>
        /// Soft changes are folded into _dirty no more than once every 30 seconds.
        /// </summary>
        bool _softDirty;
        float _nextSoftSave;
        float _maxManaVal;
        float _regenVal;
        /// <summary>
        /// True when staff mode started listening by itself rather than the player pressing a key.
        /// </summary>
        bool _auto;
        /// <summary>
        /// True when a pad button alone started listening, so release is judged by pad button Y
        /// instead of the cast key.
        /// </summary>
        bool _padListen;
        /// <summary>
        /// Staff-mode auto listening retries no sooner than this time, giving one attempt per
        /// second.
        /// </summary>
        float _autoRetry;

        public bool TreeOpen => _tree != null && _tree.Open;

        /// <summary>
        /// True while any of the four windows is open; used to free the cursor, hide the aim marker
        /// and the crosshair word.
        /// </summary>
        public bool UiOpen => TreeOpen || BookWindow.IsOpen || SettingsWindow.IsOpen || SurveyWindow.IsOpen;

        void Awake()
        {
            // Creates the voice engine and the two windows; both windows take this controller, so
            // they are built after Instance is set.
            Instance = this;
            VoiceEngine.Create();
            _tree = new TreeWindow(this);
            _hud = new Hud(this);
        }

        public void FlashNoMana()
        {
            _hud?.FlashNoMana();
        }

        public static void Msg(string text)
        {
            // Does nothing when there is no local player to show the message.
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, text);
        }

        public void MarkDirty() { _dirty = true; }

        void Update()
        {
            // Order matters: player change first, then data load, then the steps, then save, so
            // steps never run against a stale character.
            Player p = Player.m_localPlayer;

            // Compares object identity, not Unity's overloaded equality, so only a different
            // player object counts as a change.
            if (!ReferenceEquals(p, _player))
                OnPlayerChanged(p);

            if (p == null)
            {
                // With no player nothing else runs; listening is stopped so the microphone is not
                // left open.
                StopListen();
                return;
            }

            if (Data == null)
            {
                // Wait until the player's real name is known.
                string nm = p.GetPlayerName();
                if (string.IsNullOrEmpty(nm) || nm == "...") return;
                // The name "..." is treated as not-yet-known, so loading is retried on later
                // frames.
                Data = Persistence.Load(p, nm);
                // A freshly loaded character starts with full mana.
                Mana = MaxMana();
                ConfigSync.RequestFromServer();
            }

            // Built lazily; the lambdas read the _player field, which OnPlayerChanged has already
            // set to p.
            if (_steps == null) BuildSteps();
            if (!_fxWarm && ZNetScene.instance != null)
            {
                // The flag is set before the calls, so a failing prewarm is not retried every
                // frame.
                _fxWarm = true;
                Safe("fx", () => GameFx.Prewarm(Visuals.GameFxNames()));
                Safe("bosses", Bosses.Discover);
            }
            // A change in Lang.Version makes staff, food and armor-set names refresh once.
            if (_langSeen != Lang.Version)
            {
                _langSeen = Lang.Version;
                Safe("language", () => { Staves.Relocalize(); ManaFoods.Relocalize(); ArmorSets.Relocalize(); });
            }

            // Each step has its own Safe wrapper, so an exception in "voice" still lets "mana bar"
            // and the rest run in the same frame.
            for (int i = 0; i < _steps.Length; i++) Safe(_steps[i].Key, _steps[i].Value);

            // The aim marker shows only while listening, not binding, with no window open, and in
            // auto mode only within two seconds of speech.
            _aim.Tick(p, _keyHeld && Bind == null && !UiOpen && (!_auto || Time.time - _lastSpeech < 2f));

            // Soft-changed state - never dirty the save every frame.
            if (_softDirty && Time.time > _nextSoftSave)
            {
                // With _nextSoftSave at 0, a soft change at time 10 is promoted at once and the
                // next one waits until time 40.
                _softDirty = false;
                _dirty = true;
                _nextSoftSave = Time.time + 30f;
            }

            if (_dirty && Time.time > _nextSave)
            {
                Persistence.Save(p, Data);
                _dirty = false;
                // A save at time 5 means no further save before time 6, however many changes
                // arrive.
                _nextSave = Time.time + 1f;
            }
        }

        void BuildSteps()
        {
            // Step order is run order: mana is updated before keys and voice can spend it, and the
            // windows tick last.
            _steps = new[]
            {
                new KeyValuePair<string, Action>("mana",       () => TickMana(_player)),
                new KeyValuePair<string, Action>("keys",       () => HandleKeys(_player)),
                new KeyValuePair<string, Action>("voice",      () => HandleVoice(_player)),
                new KeyValuePair<string, Action>("voicehint",  CheckSilence),
                new KeyValuePair<string, Action>("ready",      TickReady),
                new KeyValuePair<string, Action>("suggest",    VoiceHelp.Tick),
                new KeyValuePair<string, Action>("knowledge",  Rewards.Tick),
                new KeyValuePair<string, Action>("hints",      Hints.Tick),
                new KeyValuePair<string, Action>("charm",      Blessings.Tick),
                new KeyValuePair<string, Action>("summons",    Summons.Sweep),
                new KeyValuePair<string, Action>("versions",   VersionCheck.Tick),
                new KeyValuePair<string, Action>("stats",      Stats.Tick),
                new KeyValuePair<string, Action>("weapon runes", WeaponRunes.Tick),
                new KeyValuePair<string, Action>("mana bar",   _hud.Tick),
                new KeyValuePair<string, Action>("window",     _tree.Tick),
                new KeyValuePair<string, Action>("book",       BookWindow.Tick),
            };
        }

        public void MarkDirtySoft() { _softDirty = true; }

        /// <summary>
        /// Runs after Update, so any cursor lock applied during the frame is undone while a window
        /// is open; the system cursor hides when the pad cursor is shown.
        /// </summary>
        void LateUpdate()
        {
            if (UiOpen)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = !PadCursor.Visible;
            }
        }

        void OnPlayerChanged(Player p)
        {
            // The old character is saved under the old player before _player changes, so data
            // never lands on the new one.
            if (Data != null) Persistence.Save(_player, Data);
            _player = p;
            _dirty = false;
            // Cooldowns, pending chimes, glows and the last cast belong to one character and are
            // dropped here.
            _cooldownUntil.Clear();
            _waitReady.Clear();
            _readyAt.Clear();
            _lastCast = null;
            VoiceHelp.Reset();
            Bind = null;
            if (_tree != null) _tree.Open = false;
            // Setting Data to null is what makes the next Update reload for the new character.
            Data = null; // force reload for the new character
        }

        void OnApplicationQuit()
        {
            // A last save on quit, even if the one-second throttle has not elapsed.
            if (Data != null) Persistence.Save(_player, Data);
        }

        // ------------------------------------------------------------------  mana

        public float MaxMana()
        {
            // Computed at most once per frame; _maxManaFrame starts at -1 so the first call always
            // computes.
            if (Data == null) return 0;
            if (_maxManaFrame == Time.frameCount) return _maxManaVal;
            _maxManaFrame = Time.frameCount;
            _maxManaVal = ComputeMaxMana();
            return _maxManaVal;
        }

        float ComputeMaxMana()
        {
            // With base 100, core rank 3 and 10 per rank, m is 130; eitr is added only when
            // UseEitr exceeds 0.5, then the food mana total.
            float m = GaldrConfig.ManaBase.Value + Data.core[0] * GaldrConfig.CoreManaPerRank.Value;
            if (GaldrConfig.UseEitr.Value > 0.5f) m += MaxEitr(_player);
            float mx, rg;
            ManaFoods.Sum(_player, out mx, out rg);
            return m + mx;
        }

        /// <summary>
        /// GetMaxEitr is looked up by reflection once; if it is missing, MaxEitr returns 0 from
        /// then on.
        /// </summary>
        static MethodInfo _getMaxEitr;
        static bool _eitrSearched;

        static float MaxEitr(Player p)
        {
            if (p == null) return 0;
            if (!_eitrSearched)
            {
                _eitrSearched = true;
                _getMaxEitr = AccessTools.Method(typeof(Player), "GetMaxEitr");
            }
            if (_getMaxEitr == null) return 0;
            // Any failure while invoking the method counts as 0 eitr.
            try { return (float)_getMaxEitr.Invoke(p, null); } catch { return 0; }
        }

        public float ManaRegen(Player p)
        {
            if (Data == null) return 0;
            // Only the tracked player's value is cached per frame; regen for any other player is
            // computed on every call.
            if (p == _player && _regenFrame == Time.frameCount) return _regenVal;
            float r = ComputeRegen(p);
            if (p == _player) { _regenFrame = Time.frameCount; _regenVal = r; }
            return r;
        }

        float ComputeRegen(Player p)
        {
            float mx, rg;
            ManaFoods.Sum(p, out mx, out rg);
            // With core rank 2 at 0.1 per rank, charm level 1 and a 0.05 armor bonus, mult is 1 +
            // 0.2 + 0.1 + 0.05 = 1.35.
            float mult = 1f + Data.core[1] * GaldrConfig.CoreRegenPerRank.Value
                       + ManaFoods.CharmLevel(p) * 0.1f + ArmorSets.RegenBonus(p);
            // Base regen plus food regen, times that multiplier, the condition multiplier and the
            // rest multiplier.
            return (GaldrConfig.ManaRegen.Value + rg) * mult * Conditions.RegenMult(p) * RestMult(p);
        }

        static readonly int RestedHash = "Rested".GetStableHashCode();
        /// <summary>
        /// _restCheck starts at -9 so the first call checks at once.
        /// </summary>
        float _restCheck = -9f, _restMult = 1f;
        bool _rested, _atAltar;

        public float RestMult(Player p)
        {
            if (p == null) return 1f;
            // Rechecked at most every half second; the cached result and the Rested and AtAltar
            // flags reflect whichever player asked last.
            if (Time.time - _restCheck > 0.5f)
            {
                _restCheck = Time.time;
                _rested = false;
                try
                {
                    SEMan se = p.GetSEMan();
                    _rested = se != null && se.HaveStatusEffect(RestedHash);
                }
                catch { }
                // Counts as at an altar within 9 units of the player's position.
                _atAltar = Altar.Near(p.transform.position, 9f);
                // Rested 0.5 and altar 0.25 together give 1.5 × 1.25 = 1.875; negative config
                // values are clamped to add nothing.
                _restMult = (1f + (_rested ? Mathf.Max(0f, GaldrConfig.RestedRegen.Value) : 0f))
                          * (1f + (_atAltar ? Mathf.Max(0f, GaldrConfig.AltarRegen.Value) : 0f));
            }
            return _restMult;
        }

        public bool Rested => _rested;
        public bool AtAltar => _atAltar;

        void TickMana(Player p)
        {
            if (Data == null) return;
            if (InfiniteMana)
            {
                Mana = MaxMana();
                return;
            }
            float regen = ManaRegen(p);
            // Within CastPause seconds of the last cast or misfire, regen is scaled by CastRegen
            // clamped to 0–1; regen 2 per second with CastRegen 0.25 gives 0.5 per second.
            if (Time.time - _castAt < GaldrConfig.CastPause.Value)
                regen *= Mathf.Clamp01(GaldrConfig.CastRegen.Value);
            // If the maximum drops, mana falls to it on the next tick.
            Mana = Mathf.Min(MaxMana(), Mana + regen * Time.deltaTime);
        }

        /// <summary>
        /// Tier 5 and above, or hybrid spells, get a ready chime when their cooldown ends.
        /// </summary>
        public static bool IsBig(SpellDef d) => d != null && (d.Tier >= 5 || d.IsHybrid);

        void TickReady()
        {
            // At most one spell is announced per frame: the first in set order whose cooldown is
            // over or gone.
            if (_waitReady.Count == 0 || _player == null) return;
            string fired = null;
            foreach (string id in _waitReady)
                if (!_cooldownUntil.TryGetValue(id, out float t) || Time.time >= t) { fired = id; break; }
            if (fired == null) return;
            // Removed from waiting even when the chime is turned off or the spell no longer
            // resolves.
            _waitReady.Remove(fired);
            SpellDef d = SpellDefs.Get(fired);
            if (d == null || !GaldrConfig.ReadyChime.Value) return;
            // Recording the time here is what starts ReadyGlow's fade.
            _readyAt[fired] = Time.time;
            Sfx.PlaySoft(ReadySound, _player.transform.position + Vector3.up, 0.8f, 1f);
            Msg(Lang.F("ready.spell", DisplayName(d)));
        }

        public float ReadyGlow(SpellDef d)
        {
            // The glow falls linearly from 1 to 0 over 1.6 seconds; 0.4 seconds after the chime it
            // is 0.75.
            if (d == null || !_readyAt.TryGetValue(d.Id, out float t)) return 0;
            float v = 1f - (Time.time - t) / 1.6f;
            // Expired glows are removed lazily, the first time they are read after running out.
            if (v <= 0) { _readyAt.Remove(d.Id); return 0; }
            return v;
        }

        static readonly string[] ReadySound =
        {
            "sfx_WishbonePing_near", "sfx_Potion_eitr_minor", "sfx_offering"
        };

        public float CooldownLeft(SpellDef d)
        {
            // Dereferences d.Id, so d must not be null; a spell never cast returns 0.
            if (!_cooldownUntil.TryGetValue(d.Id, out float t)) return 0;
            return Mathf.Max(0f, t - Time.time);
        }

        public IEnumerable<KeyValuePair<SpellDef, float>> ActiveCooldowns()
        {
            // Lazy: TryCast writes _cooldownUntil, and a Dictionary throws if changed during
            // enumeration, so enumerate fully before casting. Expired entries stay stored but are
            // skipped.
            foreach (var kv in _cooldownUntil)
            {
                float left = kv.Value - Time.time;
                if (left > 0) yield return new KeyValuePair<SpellDef, float>(SpellDefs.Get(kv.Key), left);
            }
        }

        /// <summary>
        /// The latest partial transcript; cleared when listening starts, on each final result and
        /// after an instant cast.
        /// </summary>
        public string LastPartial = "";

        // ------------------------------------------------------------------  input

        public static bool GameUiBlocksInput()
        {
            // Returns true as soon as any game panel owns input.
            try
            {
                if (global::Console.IsVisible()) return true;
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (TextInput.IsVisible()) return true;
                if (Menu.IsVisible()) return true;
                if (InventoryGui.IsVisible()) return true;
                if (Minimap.IsOpen()) return true;
                if (global::Hud.IsPieceSelectionVisible()) return true;
            }
            catch (Exception) { /* not yet active */ }
            return TypingInField();
        }

        // A text field somewhere has the keyboard.
        static bool TypingInField()
        {
            // Checks both TextMeshPro and legacy Unity input fields on the selected object; any
            // exception counts as not typing.
            try
            {
                UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
                GameObject g = es != null ? es.currentSelectedGameObject : null;
                if (g == null) return false;
                TMPro.TMP_InputField tmp = g.GetComponent<TMPro.TMP_InputField>();
                if (tmp != null && tmp.isFocused) return true;
                UnityEngine.UI.InputField legacy = g.GetComponent<UnityEngine.UI.InputField>();
                return legacy != null && legacy.isFocused;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Each frame: window toggles, then test cast, then starting or stopping listening for the
        /// mode, then staff auto listening, then quick casts.
        /// </summary>
        void HandleKeys(Player p)
        {
            // The book and settings own the input while open.
            if (BookWindow.IsOpen || SettingsWindow.IsOpen || SurveyWindow.IsOpen)
            {
                if (_keyHeld) StopListen();
                return;
            }

            // Closing the tree is always allowed, but opening it is refused while a game panel or
            // text field has input.
            if (Input.GetKeyDown(GaldrConfig.TreeKey.Value))
            {
                if (_tree.Open) _tree.Open = false;
                else if (!GameUiBlocksInput()) _tree.Open = true;
            }
            else if (_tree.Open && (Input.GetKeyDown(KeyCode.Escape) || Pad.AnyPressed("JoyButtonB")))
            {
                // Leaving the tree also cancels any bind in progress.
                _tree.Open = false;
                Bind = null;
            }
            else if (!_tree.Open && Pad.WindowPressed())
            {
                // Opening the tree by pad ends the frame's key handling at once, so the same press
                // does not also start a cast.
                if (_keyHeld) StopListen(true);
                _tree.Open = true;
                return;
            }

            // When TestCast is off, a queued test cast stays queued.
            if (GaldrConfig.TestCast.Value)
            {
                if (_castNextFrame != null && Time.frameCount >= _castFrame)
                {
                    SpellDef d = _castNextFrame; _castNextFrame = null;
                    if (!p.IsDead()) TryCast(p, d);
                }
                else if (!_tree.Open && Input.GetKeyDown(GaldrConfig.TestCastKey.Value) && !GameUiBlocksInput() && !p.IsDead())
                {
                    if (TestSpell == null) Msg(Lang.T("magiccontroller.choose_a_spell_in_the"));
                    else TryCast(p, TestSpell);
                }
            }

            KeyCode key = GaldrConfig.CastKey.Value;
            // Mode 0 is forced while the tree is open, so binding uses hold-to-listen.
            int mode = _tree.Open ? 0 : ListenMode();
            bool startDown = Input.GetKeyDown(key);
            // In the tree, pad Y starts listening only during a bind; elsewhere the pad's cast
            // button does.
            bool padStart = _tree.Open
                ? Bind != null && Pad.AnyPressed("JoyButtonY")
                : Pad.CastPressed();

            // A press starts listening only when none is running; in toggle mode a press while
            // listening falls to the branch below and stops it.
            if (mode == 0 || (mode == 1 && !_keyHeld) || (mode == 2 && !_keyHeld))
            {
                if ((startDown || padStart) && !_keyHeld)
                {
                    if (!_tree.Open && GameUiBlocksInput()) return;
                    if (p.IsDead()) return;
                    // In the tree, listening is only for binding a word.
                    if (_tree.Open && Bind == null) return;
                    if (!_tree.Open && !CanCastNow(p)) return;
                    StartListen();
                    _auto = false;
                    // _padListen is set only when the pad alone started it; if the key was pressed
                    // too, the key governs release.
                    _padListen = padStart && !startDown;
                }
            }
            else if (mode == 1 && (startDown || padStart))
            {
                StopListen();
            }

            bool castHeld = Input.GetKey(key) || (_padListen && Pad.AnyHeld("JoyButtonY"));

            if (_keyHeld)
            {
                // Hold mode and manual staff listening end on release; in toggle and staff modes a
                // game panel or death ends listening quietly.
                if ((mode == 0 || (mode == 2 && !_auto)) && !castHeld)
                    StopListen(_auto);
                else if (mode != 0 && (GameUiBlocksInput() || p.IsDead()))
                    StopListen(true);
                else if (mode == 1 && Time.time - Mathf.Max(_holdStart, _lastSpeech) > 30f)
                { StopListen(true); Msg(Lang.T("listen.timeout")); }
                else if (mode == 2 && _auto && Staves.InHand(p) == null && !castHeld)
                    StopListen(true); // the staff is gone
            }

            // Listening follows the staff. Held key or a tap wins.
            if (mode == 2 && !_keyHeld && Staves.InHand(p) != null
                && !GameUiBlocksInput() && !p.IsDead()
                && VoiceEngine.Instance != null && VoiceEngine.Instance.Ready
                && Time.time > _autoRetry)
            {
                _autoRetry = Time.time + 1f;
                StartListen();
                _auto = true;
            }

            // Held cast key: number keys cast from the quick slots.
            if (!_tree.Open && Bind == null && Input.GetKey(key))
            {
                QuickCast(p);
                return;
            }

            if (!_tree.Open && Bind == null)
                PadQuick(p);
        }

        public static int ListenMode()
        {
            // Config is trimmed and lower-cased; null or unknown values mean hold (0), "toggle" is
            // 1, "staff" is 2.
            switch ((GaldrConfig.ListenMode.Value ?? "").Trim().ToLowerInvariant())
            {
                case "toggle": return 1;
                case "staff": return 2;
                default: return 0;
            }
        }

        public static List<SpellDef> QuickSlots()
        {
            // Slot order is the order of active spells, skipping ids with no definition, so a
            // missing definition shifts later slot numbers down.
            List<SpellDef> all = new List<SpellDef>();
            foreach (SpellState st in Progression.ActiveSpells())
            {
                SpellDef d = SpellDefs.Get(st.id);
                if (d != null) all.Add(d);
            }
            return all;
        }

        // Cast key held: 1-9 cast the matching quick slot; weapon runes take the keys first.
        void QuickCast(Player p)
        {
            // Weapon runes get the keys first; when they act, voice is ignored for 1.2 seconds and
            // the utterance reset so the same speech cannot cast too.
            if (!GaldrConfig.QuickCast.Value || GameUiBlocksInput() || p.IsDead()) return;
            if (WeaponRunes.Keys(p, _lastCast))
            {
                if (VoiceEngine.Instance != null) VoiceEngine.Instance.ResetUtterance();
                _ignoreVoiceUntil = Time.time + 1.2f;
                if (!_auto) StopListen(true);
                return;
            }
            // KeyCode.Alpha1 + i walks the number keys: i = 0 is 1, i = 8 is 9; never more than
            // nine slots.
            int count = Mathf.Min(9, Progression.LoadoutSlots);
            for (int i = 0; i < count; i++)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i))
                {
                    CastSlot(p, i);
                    return;
                }
            }
        }

        // Same for the pad: the modifier held, then a slot button.
        void PadQuick(Player p)
        {
            // Pad button A is reserved for weapon runes while the modifier is held; it returns
            // whether or not a rune acted.
            if (!GaldrConfig.QuickCast.Value || !Pad.Modifier) return;
            if (Pad.Pressed("JoyButtonA"))
            {
                if (WeaponRunes.Quick(p, _lastCast))
                {
                    if (VoiceEngine.Instance != null) VoiceEngine.Instance.ResetUtterance();
                    _ignoreVoiceUntil = Time.time + 1.2f;
                    if (!_auto) StopListen(true);
                }
                return;
            }
            int count = Mathf.Min(Pad.Slots.Length, Progression.LoadoutSlots);
            for (int i = 0; i < count; i++)
            {
                if (Pad.Pressed(Pad.Slots[i]))
                {
                    // _byPad marks the cast's source for stats and is reset in finally even if the
                    // cast throws.
                    _byPad = true;
                    try { CastSlot(p, i); }
                    finally { _byPad = false; }
                    return;
                }
            }
        }

        void CastSlot(Player p, int i)
        {
            List<SpellDef> all = QuickSlots();
            // Slot numbers shown are 1-based: index 2 with two spells reports slot 3 as empty.
            if (i >= all.Count) { Msg(Lang.F("quick.empty", i + 1)); return; }
            SpellDef d = all[i];
            // The same voice suppression as rune keys, so speech during the hold does not cast a
            // second spell.
            if (VoiceEngine.Instance != null) VoiceEngine.Instance.ResetUtterance();
            _ignoreVoiceUntil = Time.time + 1.2f;
            if (!_auto) StopListen(true);
            if (TryCast(p, d, Loud.Normal))
            {
                ShowWord(p, d, Loud.Normal);
                // Data.quick counts successful quick casts.
                if (Data != null) { Data.quick++; MarkDirty(); }
            }
        }

        public static bool UseHotbarPrefix()
        {
            // False only when the controller exists, QuickCast is on and the cast key is held, the
            // state in which QuickCast reads the number keys.
            return Instance == null || !GaldrConfig.QuickCast.Value
                || !UnityEngine.Input.GetKey(GaldrConfig.CastKey.Value);
        }

        bool CanCastNow(Player p)
        {
            // Without RequireStaff any player may cast; otherwise a staff in hand is needed and a
            // message explains the refusal.
            if (!GaldrConfig.RequireStaff.Value) return true;
            bool ok = Staves.InHand(p) != null;
            if (!ok) Msg(Lang.T("magiccontroller.you_need_a_staff"));
            return ok;
        }

        void StartListen()
        {
            VoiceEngine v = VoiceEngine.Instance;
            // The first failure warns; later ones warn only after 120 seconds and only when the
            // engine exists and is not loading.
            if (v == null || !v.Ready)
            {
                if (!_warnedVoice || (v != null && !v.Loading && Time.time > _nextVoiceWarn))
                {
                    _warnedVoice = true;
                    _nextVoiceWarn = Time.time + 120f;
                    if (v != null && v.Loading) Msg(Lang.T("magiccontroller.voice_loading"));
                    else Msg(Lang.F("magiccontroller.voice_broken", v != null && v.Error != null ? v.Error : Lang.T("magiccontroller.see_the_bepinex_log")));
                }
                return;
            }
            // Per-hold tracking is reset here: heard flag, mic peak, start time, pending silence
            // check and the guess.
            _keyHeld = true;
            LastPartial = "";
            _heard = false;
            _peak = 0;
            _holdStart = Time.time;
            _checkSilenceAt = 0;
            v.StartListening();
            _guess = null;
            ListenGlow.Show(_player);
            if (GaldrConfig.ListenSound.Value) Sfx.Near(Sfx.Listen, 0.35f, 1.1f);
        }

        void CheckSilence()
        {
            VoiceEngine v = VoiceEngine.Instance;
            // The loudest mic level is tracked each frame while listening; Loudness and the
            // silence hint read it.
            if (_keyHeld && v != null) _peak = Mathf.Max(_peak, v.MicLevel);
            // _checkSilenceAt of 0 means no check is pending.
            if (_checkSilenceAt <= 0 || Time.time < _checkSilenceAt) return;
            _checkSilenceAt = 0;
            if (_heard || Time.time - _lastVoiceHint < 20f) return;
            _lastVoiceHint = Time.time;
            // A peak under 0.02 is reported as no sound, anything louder as too quiet; hints are
            // at least 20 seconds apart.
            Msg(Lang.T(_peak < 0.02f ? "voicehint.no_sound" : "voicehint.too_quiet"));
        }

        void StopListen() { StopListen(false); }
        void StopListen(bool quiet)
        {
            if (!_keyHeld) return;
            _keyHeld = false;
            _padListen = false;
            // The crosshair word stays for 0.6 seconds after listening ends and fades out.
            _wordUntil = Time.time + 0.6f;
            ListenGlow.Hide();
            if (VoiceEngine.Instance != null) VoiceEngine.Instance.StopListening();
            // A real hold that may have heard nothing gets a hint shortly after release.
            if (!quiet && !_auto && ListenMode() == 0 && Time.time - _holdStart > 0.6f)
                _checkSilenceAt = Time.time + 1.6f;
        }

        Loud Loudness()
        {
            // Loudness is judged only after three learned samples; before that, or with almost no
            // signal, it is Normal.
            if (!GaldrConfig.Loudness.Value || _peak <= 0.005f || _peakSamples < 3) return Loud.Normal;
            // With a usual peak of 0.1, 0.18 is a shout, 0.05 a whisper and 0.12 normal.
            if (_peak >= _usualPeak * 1.7f && _peak > 0.08f) return Loud.Shout;
            if (_peak <= _usualPeak * 0.5f) return Loud.Whisper;
            return Loud.Normal;
        }

        void LearnLoudness(Loud l)
        {
            if (_peak <= 0.005f) return;
            // The first sample sets the baseline; then normal casts pull it 20% toward the new
            // peak and shouts or whispers only 5%: usual 0.1 and a normal peak 0.2 give 0.12.
            if (_peakSamples == 0) _usualPeak = _peak;
            else _usualPeak = Mathf.Lerp(_usualPeak, _peak, l == Loud.Normal ? 0.2f : 0.05f);
            _peakSamples++;
        }

        // The one place a voice match becomes a cast.
        void CastByVoice(Player p, WordMatcher.Result m, string heard)
        {
            // Refusal is cleared first so a reason left by an earlier cast is not logged for this
            // one.
            SpellDef d = SpellDefs.Get(m.Spell.id);
            Loud loud = Loudness();
            Refusal = null;
            if (TryCastVoice(p, d, loud))
            {
                LearnLoudness(loud);
                ShowWord(p, d, loud);
                VoiceHelp.Learn(m);
                VoiceHelp.Note(heard, m, "log.cast");
            }
            else VoiceHelp.Note(heard, m, Refusal ?? "log.not_now");
        }

        public bool IsListening => _keyHeld;
        /// <summary>
        /// True for manual listening in hold mode, or any manual listening in the tree, where mode
        /// 0 is forced.
        /// </summary>
        public bool HoldListening => _keyHeld && !_auto && (ListenMode() == 0 || TreeOpen);
        public bool AutoListening => _keyHeld && _auto;
        public bool RecentSpeech => Time.time - _lastSpeech < 1.5f;

        // A spell is three words. Whole sentences from across the room are not spells.
        bool TooLong(string phrase)
        {
            // Applies only to auto listening; "fire ice bolt now" has four words and is rejected.
            if (!_auto || string.IsNullOrEmpty(phrase)) return false;
            return phrase.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length > 3;
        }

        void HandleVoice(Player p)
        {
            VoiceEngine v = VoiceEngine.Instance;
            if (v == null || SettingsWindow.IsOpen) return;
            VoiceEvent ev;
            int n = 0;
            // At most 16 events are handled per frame; the rest stay queued for later frames.
            while (n++ < 16 && v.TryDequeue(out ev))
            {
                // Right after a key cast, speech is ignored unless a word is being bound.
                if (Time.time < _ignoreVoiceUntil && Bind == null) continue;
                if (ev.Texts != null && ev.Texts.Length > 0
                    && WordMatcher.Normalize(ev.Texts[0]).Length > 0) { _heard = true; _lastSpeech = Time.time; }
                if (ev.Partial)
                {
                    LastPartial = ev.Texts.Length > 0 ? ev.Texts[0] : "";
                    if (Bind != null || string.IsNullOrEmpty(LastPartial) || TooLong(LastPartial))
                    { _guess = null; continue; }
                    // Rune words clear the guess so the crosshair does not suggest a spell for
                    // them.
                    if (WeaponRunes.HasRuneWord(LastPartial)) { _guess = null; continue; }
                    WordMatcher.Result mm = WordMatcher.Best(new[] { LastPartial }, Progression.ActiveSpells());
                    _guess = mm.Spell != null && mm.Score >= GaldrConfig.MatchThreshold.Value
                        ? SpellDefs.Get(mm.Spell.id) : null;
                    if (_guess == null && VoiceHelp.IsAgain(LastPartial)) _guess = AgainSpell();
                    // Called even when no guess is shown; TryInstantCast applies its own stricter
                    // threshold and gap.
                    TryInstantCast(p, mm);
                    continue;
                }

                LastPartial = "";
                if (ev.Texts == null || ev.Texts.Length == 0) continue;

                if (Bind != null) { Bind.AddSample(ev.Texts); continue; }

                string heard = ev.Texts[0];
                // Final results keep the crosshair word visible another 0.6 seconds.
                _wordUntil = Time.time + 0.6f;
                if (GameUiBlocksInput() || p.IsDead()) { _peak = 0f; continue; }
                // "yes" and "no" answer the last question.
                if (VoiceHelp.Answer(ev.Texts)) { _peak = 0f; continue; }
                if (TooLong(heard))
                {
                    _peak = 0f; continue;
                }

                WordMatcher.Result match = WordMatcher.Best(ev.Texts, Progression.ActiveSpells());
                // A final result for a spell instant-cast in the last two seconds is dropped once,
                // so one utterance casts only once.
                if (match.Spell != null && match.Spell.id == _instantId
                    && Time.time - _instantAt < 2f) { _instantId = null; _peak = 0f; continue; }

                // Weapon rune words take the phrase first.
                if (WeaponRunes.Voice(p, ev.Texts, match, _lastCast)) { _peak = 0f; continue; }

                // Needs the threshold and a 0.05 lead over the second score; with threshold 0.7,
                // 0.82 against 0.80 leads by only 0.02 and falls through.
                if (match.Spell != null && match.Score >= GaldrConfig.MatchThreshold.Value
                    && match.Score - match.Second >= 0.05f)
                    CastByVoice(p, match, heard);
                else if (VoiceHelp.IsAgain(heard))
                {
                    SpellDef again = AgainSpell();
                    // The repeat is logged with a full score of 1.
                    WordMatcher.Result ar = new WordMatcher.Result
                    { Spell = again != null ? Progression.State(again) : null, Score = 1f };
                    if (again == null)
                    {
                        if (!_auto) Msg(Lang.T("voicehint.nothing_to_repeat"));
                        VoiceHelp.Note(heard, ar, "log.nothing_to_repeat");
                    }
                    else
                    {
                        Loud l = Loudness();
                        Refusal = null;
                        if (TryCastVoice(p, again, l))
                        {
                            LearnLoudness(l);
                            ShowWord(p, again, l, true);
                            VoiceHelp.Note(heard, ar, "log.again");
                        }
                        else VoiceHelp.Note(heard, ar, Refusal ?? "log.not_now");
                    }
                }
                else if (match.Spell != null && match.Runner != null && match.Score >= GaldrConfig.MatchThreshold.Value)
                {
                    Msg(Lang.F("voicehint.ambiguous", Lang.Word(match.Spell.Word), Lang.Word(match.Runner.Word)));
                    VoiceHelp.Note(heard, match, "log.ambiguous");
                }
                else if (GaldrConfig.Misfires.Value > 0.5f && match.Spell != null
                         && match.Score >= GaldrConfig.MatchThreshold.Value - 0.15f)
                {
                    Misfire(p, SpellDefs.Get(match.Spell.id), heard);
                    VoiceHelp.Note(heard, match, "log.misfire");
                    Stats.OnMiss("misfire");
                    VoiceHelp.Miss(match);
                }
                else if (NotInLoadout(ev.Texts) is SpellState out_)
                {
                    SpellDef d_ = SpellDefs.Get(out_.id);
                    Msg(Lang.F("voicehint.not_in_loadout", Lang.Word(heard), d_ != null ? d_.Name : ""));
                    VoiceHelp.Note(heard, match, "log.not_in_loadout");
                }
                else
                {
                    VoiceHelp.Note(heard, match, "log.unknown");
                    VoiceHelp.Miss(match);
                    // Unmatched speech is echoed with a question mark, in the corner and over the
                    // head, unless VoiceHelp is asking a question.
                    if (GaldrConfig.ShowHeard.Value && !VoiceHelp.Asking)
                    {
                        Msg(Lang.Word(heard) + "?");
                        try
                        {
                            if (DamageText.instance != null)
                                DamageText.instance.ShowText(DamageText.TextType.Immune,
                                    p.GetHeadPoint() + Vector3.up * 0.6f, Lang.Word(heard) + "?", true);
                        }
                        catch (Exception) { }
                    }
                }
                // Each handled final result resets the peak, so loudness is measured afresh per
                // utterance.
                _peak = 0f;
            }
        }

        // A spell they know but have swapped out of the loadout. Tell them rather than
        // casting, so nothing looks like a dead key.
        static SpellState NotInLoadout(string[] texts)
        {
            // Matches only spells with a bound word that are not in the loadout; null when there
            // are none or the best score is under threshold.
            List<SpellState> bound = new List<SpellState>();
            foreach (SpellState st in Progression.BoundSpells())
            {
                SpellDef d = SpellDefs.Get(st.id);
                if (d != null && !Progression.InLoadout(d)) bound.Add(st);
            }
            if (bound.Count == 0) return null;
            WordMatcher.Result r = WordMatcher.Best(texts, bound);
            if (r.Spell == null || r.Score < GaldrConfig.MatchThreshold.Value) return null;
            return r.Spell;
        }

        // "Again" repeats the last cast while it is still in the loadout.
        SpellDef AgainSpell()
        {
            // Null when nothing has been cast yet or the last spell left the loadout.
            if (_lastCast == null || !Progression.InLoadout(_lastCast)) return null;
            return _lastCast;
        }

        // Full word confidence and a clear winning gap, and we cast mid-sentence.
        const float InstantGap = 0.1f;
        void TryInstantCast(Player p, WordMatcher.Result match)
        {
            // Works on partial results with InstantThreshold and a 0.1 lead over the second score.
            if (match.Spell == null || match.Score < GaldrConfig.InstantThreshold.Value) return;
            if (match.Score - match.Second < InstantGap) return;
            SpellDef d = SpellDefs.Get(match.Spell.id);
            // Cooldown and mana are checked silently first, so a passing partial result never
            // prints TryCast's refusal messages.
            if (d == null || CooldownLeft(d) > 0 || Mana < Progression.ManaOf(d)) return;
            Loud l = Loudness();
            if (TryCastVoice(p, d, l))
            {
                LearnLoudness(l);
                ShowWord(p, d, l);
                // Resetting the utterance makes the rest of the sentence start a fresh match;
                // _instantId lets the final result be dropped.
                VoiceEngine.Instance.ResetUtterance();
                LastPartial = "";
                _instantId = d.Id;
                _instantAt = Time.time;
                VoiceHelp.Note(match.Heard ?? "", match, "log.cast");
            }
        }

        public bool TryCast(Player p, SpellDef d) { return TryCast(p, d, Loud.Normal); }
        /// <summary>
        /// The spell shown as a guess beside the partial words under the crosshair.
        /// </summary>
        SpellDef _guess;
        float _wordUntil;
        float _lastVoiceHint = -99f;
        // A cast they spoke and the game refused.
        public static string Refusal;

        /// <summary>
        /// _byVoice marks the cast as spoken for stats and is cleared in finally even if the cast
        /// throws.
        /// </summary>
        bool TryCastVoice(Player p, SpellDef d, Loud loud)
        {
            _byVoice = true;
            try { return TryCast(p, d, loud); }
            finally { _byVoice = false; }
        }

        public bool TryCast(Player p, SpellDef d, Loud loud)
        {
            // These refusals are silent and leave Refusal unset.
            if (d == null || Data == null || p == null || p.IsDead() || !Progression.Unlocked(d))
                return false;

            float cd = CooldownLeft(d);
            if (cd > 0)
            {
                Refusal = "log.cooldown";
                Stats.OnMiss(Refusal);
                // Seconds are rounded up: 2.3 left shows 3.
                Msg(Lang.F("fmt.cooldown_line", DisplayName(d), Mathf.CeilToInt(cd)));
                return false;
            }

            float cost = Progression.ManaOf(d);
            if (Mana < cost)
            {
                Refusal = "log.no_mana";
                Stats.OnMiss(Refusal);
                Msg(Lang.T("magiccontroller.not_enough_mana"));
                if (_hud != null) _hud.FlashNoMana();
                return false;
            }

            CastContext ctx = new CastContext { P = p, D = d, Power = Progression.PowerOf(d) };
            // A ShoutBonus of 0.25 makes a shouted cast 1.25 times as strong; a negative bonus
            // adds nothing.
            if (loud == Loud.Shout) ctx.Power *= 1f + Mathf.Max(0f, GaldrConfig.ShoutBonus.Value);

            bool ok;
            try { ok = SpellCaster.Cast(ctx); }
            catch (Exception e) { Plugin.Log.LogError("Spell error " + d.Id + ": " + e); ok = false; }
            if (!ok)
            {
                // When the caster refuses without saying why, the reason is recorded as no target.
                if (Refusal == null) Refusal = "log.no_target";
                Stats.OnMiss(Refusal);
                return false;
            }
            // Stats source is 0 for voice, 2 for pad, 1 for keys and other callers.
            Stats.OnCast(d.Id, _byVoice ? 0 : _byPad ? 2 : 1);
            // A support spell cast with an enemy within 25 units counts as having hit an enemy.
            if (IsSupport(d) && InCombat(p)) ctx.OnEnemyHit(); // they knew it mattered then
            // Mana and cooldown are spent only after the caster succeeds.
            Mana -= cost;
            _castAt = Time.time;
            _cooldownUntil[d.Id] = Time.time + Progression.CooldownOf(d);
            // Everyone in the game sees the spell.
            try
            {
                Net.Fx(FxType.Cast, d.Id, p.transform.position,
                    Vector3.zero, 0f, 0f, 0f);
            }
            catch { }
            Conditions.AfterCast(p, d);
            VanillaFx.CastAnim(p, d);
            try
            {
                // Shouts make noise 40 and shake the camera, normal casts make noise 15, whispers
                // make none.
                if (loud == Loud.Shout) { p.AddNoise(40f); GameCamera cam = GameCamera.instance; if (cam != null) cam.AddShake(p.transform.position, 8f, 0.35f); }
                else if (loud == Loud.Normal) p.AddNoise(15f);
            }
            catch { }
            // Big spells wait in _waitReady until TickReady sees their cooldown end.
            if (IsBig(d)) _waitReady.Add(d.Id); // word it when the spell is gone, not the key
            _lastCast = d;
            Chronicle.Cast(d, cost, loud);
            Stats.OnLoud(loud);
            return true;
        }

        // A near miss fizzles: half the cost, no spell, and a sting for the caster.
        void Misfire(Player p, SpellDef d, string heard)
        {
            // Silent when the spell is locked, on cooldown or unaffordable; otherwise half the
            // mana is spent and regen is slowed as after a cast.
            if (d == null || p == null || p.IsDead() || !Progression.Unlocked(d)) return;
            if (CooldownLeft(d) > 0) return;
            float cost = Progression.ManaOf(d) * 0.5f;
            if (Mana < cost) return;
            Mana -= cost;
            _castAt = Time.time;
            Vector3 at = Combat.Hand(p);
            Net.Fx(FxType.Fizzle, d.Id, at, Vector3.zero, 0.6f, 0.4f, 0f);
            // One point minimum, so a half-rank spell still costs something.
            float pow = Mathf.Max(1f, Progression.PowerOf(d) * 0.15f);
            HitData hit = new HitData();
            hit.m_damage.m_damage = pow;
            hit.m_point = p.GetCenterPoint();
            // The hit comes from in front, pushing backward along the flat facing.
            hit.m_dir = -Combat.FlatForward(p);
            p.Damage(hit);
            Stats.OnSelfHurt("misfire");
            Msg(Lang.F("magiccontroller.misfire_why", Lang.Word(heard)));
            Chronicle.Misfire(cost);
        }

        public string DisplayName(SpellDef d)
        {
            // The word the player bound wins over the spell's own name.
            SpellState st = Progression.State(d);
            if (st != null && st.HasWord) return st.Word;
            return d.Name;
        }

        void OnGUI()
        {
            // Nothing is drawn until a character is loaded.
            if (_player == null || Data == null) return;

            // Mana bar follows the GUI scale and the settings slider, with a floor so it
            // never drops under its readable size.
            float s = Mathf.Max(0.5f, Screen.height / 1080f * GaldrConfig.UiScale.Value * UiKit.GameGuiScale());
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
            float w = Screen.width / s, h = Screen.height / s;
            _hud.DrawFallback(w, h);
            DrawLiveWord(w, h);
            // The previous matrix is restored so other GUI code is not scaled.
            GUI.matrix = old;
        }

        // The word under the crosshair: what has been said so far, and the guess,
        // so the player can see the spell taking shape.
        void DrawLiveWord(float w, float h)
        {
            // Shown while listening, then fading for 0.6 seconds after.
            if (!GaldrConfig.CrosshairWord.Value || Bind != null || UiOpen) return;

            if (!_keyHeld && Time.time > _wordUntil) return;
            // During auto or toggle listening with no partial, no recent speech and no fade left,
            // nothing is drawn.
            if (_keyHeld && !HoldListening && string.IsNullOrEmpty(LastPartial)
                && !RecentSpeech && Time.time > _wordUntil) return;

            // Styles are built on the first draw, since GUI.skin is only usable inside OnGUI.
            if (_wordStyle == null)
            {
                _wordStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 22,
                    alignment = TextAnchor.MiddleCenter,
                    richText = true
                };
                _wordStyle.normal.textColor = new Color(1f, 0.95f, 0.85f, 0.95f);
                _wordShadow = new GUIStyle(_wordStyle);
                _wordShadow.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            }

            string heard = GaldrConfig.HideWords.Value ? "" : LastPartial;
            // text carries the guess colour; plain is the same line without colour, drawn 2 pixels
            // offset as the shadow.
            string text = string.IsNullOrEmpty(heard) ? "…" : "<i>" + heard + "</i>";
            string plain = string.IsNullOrEmpty(heard) ? "…" : "<i>" + heard + "</i>";
            if (_guess != null)
            {
                text += "  <color=#" + ColorUtility.ToHtmlStringRGB(SpellDefs.UiColor(_guess)) + ">"
                        + Lang.F("fmt.guess", _guess.Name) + "</color>";
                plain += "  " + Lang.F("fmt.guess", _guess.Name);
            }

            // Full while listening; with 0.3 seconds of fade left the alpha is 0.5.
            float fade = _keyHeld ? 1f : Mathf.Clamp01((_wordUntil - Time.time) / 0.6f);
            Color prev = GUI.color;
            GUI.color = new Color(1, 1, 1, fade);
            // An 800 by 36 strip centred horizontally, 48 units below screen centre.
            Rect r = new Rect(w / 2 - 400f, h / 2 + 48f, 800f, 36f);
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), plain, _wordShadow);
            GUI.Label(r, text, _wordStyle);
            GUI.color = prev;
        }

        // ------------------------------------------------------------------  UI

        GUIStyle _wordStyle, _wordShadow;

        public void OpenTree()
        {
            // Ignored until a character is loaded.
            if (_tree != null && Data != null) _tree.Open = true;
        }

        void ShowWord(Player p, SpellDef d, Loud loud = Loud.Normal, bool again = false)
        {
            // Shows the spoken word over the player's head; any failure is ignored.
            if (GaldrConfig.HideWords.Value || DamageText.instance == null || d == null) return;
            try
            {
                SpellState st = Progression.State(d);
                string word = st != null && st.HasWord ? st.Word : d.Name;
                // Shouts and whispers use their own formats, and shouts use the Bonus text type.
                string text = loud == Loud.Shout ? Lang.F("fmt.word_shout", word)
                    : loud == Loud.Whisper ? Lang.F("fmt.word_whisper", word) : Lang.Word(word);
                if (again) text = Lang.F("fmt.word_again", text);
                DamageText.instance.ShowText(
                    loud == Loud.Shout ? DamageText.TextType.Bonus : DamageText.TextType.Normal,
                    p.GetHeadPoint() + Vector3.up * 0.6f, text, true);
            }
            catch (Exception) { }
        }

        // ------------------------------------------------------------------  state

        readonly Dictionary<string, float> _cooldownUntil = new Dictionary<string, float>();
        /// <summary>
        /// Spell id to the time its cooldown ends; cleared only by ResetCooldowns or a player
        /// change.
        /// </summary>
        readonly AimMarker _aim = new AimMarker();
        int _maxManaFrame = -1;
        int _regenFrame = -1;
        /// <summary>
        /// Starting at -99 means no cast pause applies before the first cast.
        /// </summary>
        float _castAt = -99f;
        readonly HashSet<string> _waitReady = new HashSet<string>();
        readonly Dictionary<string, float> _readyAt = new Dictionary<string, float>();

        // Ward, Regen, Cleanse, Heal, Resurrect - the things you throw when something has
        // gone wrong.
        static bool IsSupport(SpellDef d)
        {
            // Nine kinds count as support, including Blink, IceArmor, SummonDraugr and
            // SoulHarvest.
            switch (d.Kind)
            {
                case SpellKind.Blink:
                case SpellKind.IceArmor:
                case SpellKind.SummonDraugr:
                case SpellKind.Heal:
                case SpellKind.Regen:
                case SpellKind.Ward:
                case SpellKind.Cleanse:
                case SpellKind.Resurrect:
                case SpellKind.SoulHarvest: return true;
                default: return false;
            }
        }

        internal static bool InCombat(Player p)
        {
            // Any living, untamed, non-player character within 25 units that BaseAI calls an
            // enemy; squared distance 625 avoids a square root.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                if ((c.transform.position - p.transform.position).sqrMagnitude > 25f * 25f) continue;
                if (BaseAI.IsEnemy(p, c)) return true;
            }
            return false;
        }

        /// <summary>
        /// Both are true only during the TryCast call that reads them.
        /// </summary>
        bool _byVoice, _byPad;

        float _holdStart;
        /// <summary>
        /// _checkSilenceAt of 0 means no pending hint; _heard notes any non-empty speech since
        /// listening started.
        /// </summary>
        float _checkSilenceAt;
        bool _heard;
        /// <summary>
        /// Learned baseline mic peak and sample count used by Loudness.
        /// </summary>
        float _usualPeak;
        float _peak;
        int _peakSamples;
        float _lastSpeech;
        /// <summary>
        /// Voice results before this time are dropped unless a word is being bound.
        /// </summary>
        float _ignoreVoiceUntil;
        SpellDef _lastCast;
        /// <summary>
        /// The spell instant-cast from a partial and when, so its final result can be dropped.
        /// </summary>
        string _instantId;
        float _instantAt;

        /// <summary>
        /// Shared by all instances; holds step name plus exception type so each kind of failure is
        /// logged once.
        /// </summary>
        static readonly HashSet<string> _logged = new HashSet<string>();

        static void Safe(string what, Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                // A NullReferenceException in "voice" is logged the first time only; a different
                // exception type in the same step logs again.
                if (_logged.Add(what + e.GetType().Name))
                    Plugin.Log.LogWarning("Failure (" + what + "): " + e);
            }
        }

        public void ResetCooldowns()
        {
            // Pending chimes stay queued, and with the cooldown gone TickReady announces one of
            // them on its next run.
            _cooldownUntil.Clear();
        }

        // For admins and troubleshooting.
        public void DebugAddKnowledge(float n)
        {
            // Adds knowledge, marks stats with TaintGaldr and asks for a save.
            if (Data == null) return;
            Data.knowledge += n;
            Stats.Taint(Stats.TaintGaldr);
            MarkDirty();
        }

        /// <summary>
        /// Ordered Whisper, Normal, Shout; Loudness picks one from the mic peak.
        /// </summary>
        public enum Loud { Whisper, Normal, Shout }
    }
}
