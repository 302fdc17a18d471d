/*
 * Runs the mod's per-frame loop for the local player: mana refill, the cast key, voice results,
 * casting and saving of character data. Update first notices a changed player object, saving and
 * dropping the old data. It then loads data once the player has a usable name and runs each job
 * through Safe, so one throwing job cannot stop the rest. Holding the cast key starts voice
 * listening; HandleVoice drains recognised text, matches it against bound spells and calls TryCast
 * or Misfire. TryCast spends mana and starts a cooldown only after the spell reports it fired, and
 * MarkDirty requests a save at most once a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// Owns mana, cooldowns, voice dequeue, the tree window and the cast key.
    /// When the local player changes it saves the old character, drops its data
    /// and asks Persistence to load the new character's data.
    /// </summary>
    public class MagicController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awakened controller is the one referenced.
        /// </summary>
        public static MagicController Instance;

        /// <summary>
        /// Null until Update loads it for a named player, and null again after any player change;
        /// most methods return early while it is null.
        /// </summary>
        public PlayerMagicData Data;
        /// <summary>
        /// Current mana, refilled toward MaxMana by TickMana and reset to full on each load.
        /// </summary>
        public float Mana;

        /// <summary>
        /// Latest partial transcript while listening; cleared when listening starts, when a final
        /// result arrives and after an instant cast.
        /// </summary>
        public string LastPartial = "";

        // focus binding session
        public BindSession Bind;

        // /galdr test: a queued cast of one spell, two frames after its window closes
        public SpellDef TestSpell;
        /// <summary>
        /// Together with _castFrame, holds a deferred test cast that HandleKeys fires once the
        /// frame count reaches _castFrame, and only while TestCast is enabled.
        /// </summary>
        SpellDef _castNextFrame;
        int _castFrame;

        public int BlockInputUntilFrame;
        /// <summary>
        /// When set, TickMana pins mana at the maximum every frame, so spent costs are refilled on
        /// the next frame.
        /// </summary>
        public bool InfiniteMana;

        /// <summary>
        /// Maps a spell Id to the absolute Time.time at which its cooldown ends; entries are never
        /// removed one by one, only cleared all at once.
        /// </summary>
        readonly Dictionary<string, float> _cooldownUntil = new Dictionary<string, float>();
        Player _player;
        bool _dirty;
        /// <summary>
        /// Earliest Time.time at which the next throttled save may happen.
        /// </summary>
        float _nextSave;
        /// <summary>
        /// True only between a successful StartListen and the next StopListen.
        /// </summary>
        bool _keyHeld;
        /// <summary>
        /// Records that the voice-not-ready warning has been shown once.
        /// </summary>
        bool _warnedVoice;
        TreeWindow _tree;
        Hud _hud;
        readonly AimMarker _aim = new AimMarker();

        public void QueueTestCast(SpellDef d)
        {
            TestSpell = d;
            _tree.Open = false;                          // close the panel first
            _castNextFrame = d;
            // Example: a cast queued on frame 500 is fired by HandleKeys on frame 502 or later.
            _castFrame = Time.frameCount + 2;            // cursor actually locks two frames later
        }

        /// <summary>Failure kinds Safe has already logged.</summary>
        static readonly HashSet<string> _logged = new HashSet<string>();

        // ----------------------------------------------------------------
        //  public API
        // ----------------------------------------------------------------
        public bool TreeOpen { get { return _tree != null && _tree.Open; } }

        /// <summary>Any of our windows up.</summary>
        public bool UiOpen { get { return TreeOpen || BookWindow.IsOpen || SettingsWindow.IsOpen; } }

        void Awake()
        {
            // Creates the voice engine and both windows once, before any Update or OnGUI uses
            // _tree and _hud.
            Instance = this;
            VoiceEngine.Create();
            _tree = new TreeWindow(this);
            _hud = new Hud(this);
        }

        public static void Msg(string text)
        {
            Player p = Player.m_localPlayer;
            if (p != null)
                p.Message(MessageHud.MessageType.TopLeft, text, 0, null);
        }

        /// <summary>Mark data for saving. Save is throttled to once a second.</summary>
        public void MarkDirty() { _dirty = true; }

        // ----------------------------------------------------------------
        //  update
        // ----------------------------------------------------------------
        void Update()
        {
            Player p = Player.m_localPlayer;

            // ReferenceEquals compares identity and bypasses Unity's overloaded equality for
            // destroyed objects, so each switch, including to null, is handled once.
            if (!ReferenceEquals(p, _player))
                OnPlayerChanged(p);

            if (p == null)
            {
                // With no player, any listening session is ended every frame.
                StopListen();
                return;
            }

            if (Data == null)
            {
                // Loading waits for a usable name and is retried every frame until one appears;
                // Mana starts full after the load.
                string name = p.GetPlayerName();
                if (string.IsNullOrEmpty(name) || name == "...") return;  // not real yet
                Data = Persistence.Load(p, name);
                Mana = MaxMana();
                ConfigSync.RequestFromServer();   // after load, so a fresh character cannot be wiped
            }

            // Each job runs under its own Safe label, so a throwing job is logged once and the
            // others still run this frame.
            Safe("мана", () => TickMana(p));
            Safe("клавиши", () => HandleKeys(p));
            Safe("голос", () => HandleVoice(p));
            Safe("знания", Rewards.Tick);
            Safe("подсказки", Hints.Tick);
            Safe("призыв", Summons.Sweep);
            Safe("полоса маны", _hud.Tick);
            Safe("окно", _tree.Tick);
            Safe("книга", BookWindow.Tick);
            // The second argument is true only while the cast key is held outside a binding
            // session and with no window open.
            _aim.Tick(p, _keyHeld && Bind == null && !UiOpen);

            // Example: saved at t=10.0 and dirty again at 10.2, the data is written on the first
            // frame after 11.0, which merges all changes made in between.
            if (_dirty && Time.time > _nextSave)
            {
                Persistence.Save(p, Data);
                _dirty = false;
                _nextSave = Time.time + 1f;
            }
        }

        void LateUpdate()
        {
            // LateUpdate runs after every Update, so this unlocks the cursor again after anything
            // that locked it earlier in the frame while a window is up.
            if (UiOpen)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        void OnPlayerChanged(Player p)
        {
            // The outgoing data is written under the outgoing player before the references change.
            if (Data != null)
                Persistence.Save(_player, Data);

            _player = p;
            _dirty = false;
            // Cooldowns and any binding session belong to the old character and are discarded.
            _cooldownUntil.Clear();
            Bind = null;
            if (_tree != null) _tree.Open = false;
            Data = null;   // reload when the new character's name is known
        }

        void OnApplicationQuit()
        {
            if (Data != null)
                Persistence.Save(_player, Data);
        }

        // ----------------------------------------------------------------
        //  mana
        // ----------------------------------------------------------------
        public float MaxMana()
        {
            if (Data == null) return 0f;
            // Example: base 50, core[0]=2 at 10 per rank, eitr off and a food bonus of 15 give
            // 50+20+15 = 85. UseEitr is a float read as a switch above 0.5.
            float m = GaldrConfig.ManaBase.Value + Data.core[0] * GaldrConfig.CoreManaPerRank.Value;
            if (GaldrConfig.UseEitr.Value > 0.5f) m += MaxEitr(_player);
            float b, r;
            // Only the flat mana bonus b feeds the maximum.
            ManaFoods.Sum(_player, out b, out r);
            return m + b;
        }

        static MethodInfo _getMaxEitr;
        static bool _eitrSearched;

        static float MaxEitr(Player p)
        {
            if (p == null) return 0f;
            // The reflective lookup runs once; if the method is not found, later calls return 0 at
            // once instead of searching again.
            if (!_eitrSearched)
            {
                _eitrSearched = true;
                _getMaxEitr = AccessTools.Method(typeof(Player), "GetMaxEitr");
            }
            if (_getMaxEitr == null) return 0f;
            // Any failure while invoking counts as no eitr, so it cannot break the mana sum.
            try
            {
                return (float)_getMaxEitr.Invoke(p, null);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>Refill rate per second with food, charm, armor and condition modifiers applied.</summary>
        public float ManaRegen(Player p)
        {
            if (Data == null) return 0f;
            float manaFlat, regenFlat;
            ManaFoods.Sum(p, out manaFlat, out regenFlat);
            // Flat rates add first, then the percentage bonuses add together: base 2, food 1,
            // core[1]=3 at 0.1, charm 1 and armor 0 give 3 * (1 + 0.3 + 0.1) = 4.2 per second
            // before the condition multiplier.
            float regen = (GaldrConfig.ManaRegen.Value + regenFlat) * (1f + Data.core[1] * GaldrConfig.CoreRegenPerRank.Value + ManaFoods.CharmLevel(p) * 0.1f + ArmorSets.RegenBonus(p));
            return regen * Conditions.RegenMult(p);
        }

        void TickMana(Player p)
        {
            if (Data == null) return;
            if (InfiniteMana) { Mana = MaxMana(); return; }
            // Taking the minimum also pulls mana down at once if the maximum shrinks, for example
            // when a food bonus drops.
            Mana = Mathf.Min(MaxMana(), Mana + ManaRegen(p) * Time.deltaTime);
        }

        // ----------------------------------------------------------------
        //  cooldowns
        // ----------------------------------------------------------------
        public float CooldownLeft(SpellDef d)
        {
            float until;
            // Spells not cast since the last clear have no entry and report 0.
            if (!_cooldownUntil.TryGetValue(d.Id, out until)) return 0f;
            return Mathf.Max(0f, until - Time.time);
        }

        /// <summary>All spells on cooldown right now, with seconds left. For the /galdr test summary.</summary>
        public IEnumerable<KeyValuePair<SpellDef, float>> ActiveCooldowns()
        {
            foreach (var kv in _cooldownUntil)
            {
                // Lazy: time left is measured during enumeration, and expired entries are skipped
                // rather than removed.
                float left = kv.Value - Time.time;
                if (left > 0f) yield return new KeyValuePair<SpellDef, float>(SpellDefs.Get(kv.Key), left);
            }
        }

        /// <summary>
        /// True when the game itself has keyboard focus and a Galdr keypress
        /// would land in it rather than in us. Chat is the motivating case:
        /// pressing F while typing chat "f" would also cast.
        /// </summary>
        public static bool GameUiBlocksInput()
        {
            try
            {
                // Any exception from these checks is swallowed and reported as not blocking.
                if (global::Console.IsVisible()) return true;
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (TextInput.IsVisible()) return true;
                if (Menu.IsVisible()) return true;
                if (InventoryGui.IsVisible()) return true;
                if (Minimap.IsOpen()) return true;
            }
            catch (Exception) { }
            return false;
        }

        bool TypingInOurUi()
        {
            // keyboardControl is the IMGUI id of the focused control, and it is 0 when nothing has
            // focus.
            return TreeOpen && GUIUtility.keyboardControl != 0;
        }


        // ----------------------------------------------------------------
        //  keys
        // ----------------------------------------------------------------
        void HandleKeys(Player p)
        {
            // While the book or settings window is open the keys belong to it.
            if (BookWindow.IsOpen || SettingsWindow.IsOpen)
            {
                if (_keyHeld) StopListen();
                return;
            }

            // Closing never consults the game UI, but opening is refused while chat, console, text
            // input, menu, inventory or minimap hold the input.
            if (Input.GetKeyDown(GaldrConfig.TreeKey.Value))
            {
                if (_tree.Open)
                    _tree.Open = false;
                else if (!GameUiBlocksInput())
                    _tree.Open = true;
            }
            else if (_tree.Open && Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape also abandons any binding session in progress.
                _tree.Open = false;
                Bind = null;
            }

            if (GaldrConfig.TestCast.Value)
            {
                // A queued test cast takes precedence; the test key is only read on frames where
                // none is due.
                if (_castNextFrame != null && Time.frameCount >= _castFrame)
                {
                    SpellDef d = _castNextFrame;
                    _castNextFrame = null;
                    if (!p.IsDead()) TryCast(p, d);
                }
                else if (!_tree.Open && Input.GetKeyDown(GaldrConfig.TestCastKey.Value) && !GameUiBlocksInput() && !p.IsDead())
                {
                    if (TestSpell == null) Msg(Lang.T("Выберите заклинание в окне гальдра", "Choose a spell in the galdr window"));
                    else TryCast(p, TestSpell);
                }
            }

            var key = GaldrConfig.CastKey.Value;
            if (Input.GetKeyDown(key) && !_keyHeld)
            {
                // Checks run in order, and passing all of them starts listening. With the window
                // open, listening is allowed only for a binding session, which also skips the
                // staff check.
                if (!_tree.Open && GameUiBlocksInput()) return;   // chat, console, inventory, minimap
                if (p.IsDead()) return;                           // nothing can be read over "You Died"
                if (_tree.Open && Bind == null) return;
                if (!_tree.Open && !CanCastNow(p)) return;          // nothing in hand to cast through
                StartListen();
            }
            // Releasing the key stops listening; opening the book or settings window does the same
            // at the top of this method.
            if (_keyHeld && !Input.GetKey(key))
                StopListen();
        }

        bool CanCastNow(Player p)
        {
            if (!GaldrConfig.RequireStaff.Value) return true;
            var w = p.GetCurrentWeapon();
            // A weapon passes when its shared name contains staff anywhere, in any letter case.
            bool ok = w != null && w.m_shared != null && w.m_shared.m_name != null
                      && w.m_shared.m_name.IndexOf("staff", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!ok) Msg(Lang.T("Нужен посох", "You need a staff"));
            return ok;
        }

        void StartListen()
        {
            VoiceEngine v = VoiceEngine.Instance;
            if (v == null || !v.Ready)
            {
                // While the engine is loading, the ellipsis appears once; when it is not loading,
                // the error repeats on every press. With no engine at all, the message appears
                // only once.
                if (!_warnedVoice || (v != null && !v.Loading))
                {
                    _warnedVoice = true;
                    if (v != null && v.Loading) Msg("…");
                    else Msg(Lang.T("Голос не работает: ", "Voice isn't working: ") + (v != null && v.Error != null ? v.Error : Lang.T("см. лог BepInEx", "see the BepInEx log")));
                }
                return;
            }
            // Listening state is set only after the engine is confirmed ready.
            _keyHeld = true;
            LastPartial = "";
            v.StartListening();
        }

        void StopListen()
        {
            if (!_keyHeld) return;
            _keyHeld = false;
            if (VoiceEngine.Instance != null)
                VoiceEngine.Instance.StopListening();
        }

        public bool IsListening { get { return _keyHeld; } }

        // ----------------------------------------------------------------
        //  voice dequeue + matching
        // ----------------------------------------------------------------
        void HandleVoice(Player p)
        {
            VoiceEngine v = VoiceEngine.Instance;
            // While settings is open nothing is drained, so events wait in the queue.
            if (v == null || SettingsWindow.IsOpen) return;

            VoiceEvent ev;
            int n = 0;
            // At most 16 events are handled per frame, so a backlog is spread over later frames.
            while (v.TryDequeue(out ev) && n++ < 16)
            {
                if (ev.Partial)
                {
                    // showing partials is free and a keyword hit here allows
                    // instant casting without first seeing a full sentence
                    LastPartial = ev.Texts.Length > 0 ? ev.Texts[0] : "";
                    // During a binding session partials are only displayed, never cast.
                    if (Bind == null)
                        TryInstantCast(p, LastPartial);
                    continue;
                }

                LastPartial = "";
                if (ev.Texts == null || ev.Texts.Length == 0) continue;

                if (Bind != null)
                {
                    // All alternatives of the utterance go to the binding session instead of being
                    // cast.
                    Bind.AddSample(ev.Texts);
                    continue;
                }

                var r = WordMatcher.Best(ev.Texts, Progression.BoundSpells());

                // A cast needs the threshold and a lead of 0.05 over the runner-up. Example with
                // threshold 0.7: 0.80 against 0.77 fails the lead, but with misfires on it still
                // misfires because 0.80 is at least 0.55; a score of 0.50 falls through to the
                // heard-text display.
                if (r.Spell != null && r.Score >= GaldrConfig.MatchThreshold.Value
                    && (r.Score - r.Second) >= 0.05f)
                {
                    SpellDef d = SpellDefs.Get(r.Spell.id);
                    if (TryCast(p, d)) ShowWord(p, d);
                }
                else if (GaldrConfig.Misfires.Value > 0.5f && r.Spell != null
                         && r.Score >= GaldrConfig.MatchThreshold.Value - 0.15f)
                {
                    // The first alternative is passed on as the heard text.
                    Misfire(p, SpellDefs.Get(r.Spell.id), ev.Texts[0]);
                }
                else if (GaldrConfig.ShowHeard.Value)
                {
                    // Shown both as a top-left message and as floating text above the head.
                    Msg("«" + ev.Texts[0] + "»?");
                    try
                    {
                        if (DamageText.instance != null)
                            DamageText.instance.ShowText(DamageText.TextType.Immune,
                                p.GetHeadPoint() + Vector3.up * 0.6f, "«" + ev.Texts[0] + "»?", true);
                    }
                    catch (Exception) { }
                }
            }
        }

        void TryInstantCast(Player p, string partial)
        {
            if (string.IsNullOrEmpty(partial)) return;

            var r = WordMatcher.Best(new string[] { partial }, Progression.BoundSpells());
            // Instant casting uses its own threshold on the single partial text and demands a 0.10
            // lead, twice the lead a final result needs.
            if (r.Spell == null || r.Score < GaldrConfig.InstantThreshold.Value) return;

            // never instant-cast unless the winner is clearly ahead
            if (r.Score - r.Second < 0.10f) return;

            SpellDef d = SpellDefs.Get(r.Spell.id);
            if (TryCast(p, d))
            {
                ShowWord(p, d);
                VoiceEngine.Instance.ResetUtterance();   // so the final isn't a duplicate
                LastPartial = "";
            }
        }

        // ----------------------------------------------------------------
        //  casting
        // ----------------------------------------------------------------
        /// <summary>Returns true only when the cast actually fired. Cooldown and mana refusals say why.</summary>
        public bool TryCast(Player p, SpellDef d)
        {
            // Refusals for missing data, a dead player or a locked spell are silent; only cooldown
            // and mana refusals message the player.
            if (d == null || Data == null || p == null || p.IsDead()) return false;
            if (!Progression.Unlocked(d)) return false;

            float cd = CooldownLeft(d);
            // Seconds are rounded up, so 2.1 seconds left reads as 3.
            if (cd > 0f) { Msg(DisplayName(d) + ": " + Mathf.CeilToInt(cd) + Lang.T(" с", " s")); return false; }

            float cost = Progression.ManaOf(d);
            if (Mana < cost)
            {
                Msg(Lang.T("Не хватает маны", "Not enough mana"));
                if (_hud != null) _hud.FlashNoMana();
                return false;
            }

            CastContext ctx = new CastContext { P = p, D = d, Power = Progression.PowerOf(d) };

            bool fired;
            // An exception inside the caster is logged and treated as not fired, so nothing is
            // spent.
            try { fired = SpellCaster.Cast(ctx); }
            catch (Exception e) { Plugin.Log.LogError("Ошибка заклинания " + d.Id + ": " + e); fired = false; }
            if (!fired) return false;

            // A support spell cast with an enemy nearby counts as an enemy hit.
            if (IsSupport(d) && InCombat(p)) ctx.OnEnemyHit();

            // Mana and cooldown are charged only after a confirmed fire, so a cast that does not
            // go off costs nothing.
            Mana -= cost;
            _cooldownUntil[d.Id] = Time.time + Progression.CooldownOf(d);
            // Failures while broadcasting the effect are ignored, so they cannot undo a cast that
            // has already been charged.
            try { Net.Fx(FxType.Cast, d.Id, p.transform.position, Vector3.zero, 0f, 0f, 0f, null, 0); } catch { }
            Conditions.AfterCast(p, d);
            VanillaFx.CastAnim(p, d);
            return true;
        }

        /// <summary>
        /// A sloppy call: half the mana, a puff of the spell's own element at the
        /// caster's face, and a little backlash. The cooldown is untouched.
        /// </summary>
        void Misfire(Player p, SpellDef d, string heard)
        {
            // Unlike TryCast, every refusal here is silent, and no cooldown is started afterwards.
            if (d == null || p == null || p.IsDead() || !Progression.Unlocked(d)) return;
            if (CooldownLeft(d) > 0f) return;

            // Example: a 20-mana spell costs 10 here; power 40 gives 6 backlash damage, and power
            // 4 gives 0.6, which is raised to the 1-point minimum.
            float cost = Progression.ManaOf(d) * 0.5f;
            if (Mana < cost) return;
            Mana -= cost;

            // Placed 0.6 in front of the eye and 0.3 below it, so the puff appears at the caster's
            // face.
            Vector3 at = Combat.Eye(p) + Combat.FlatForward(p) * 0.6f - Vector3.up * 0.3f;
            Net.Fx(FxType.Burst, d.Id, at, Vector3.zero, 0.6f, 0.4f, 0f, null, 0);   // same puff on every client

            float back = Mathf.Max(1f, Progression.PowerOf(d) * 0.15f);
            var hit = new HitData();
            hit.m_damage.m_damage = back;
            hit.m_point = p.GetCenterPoint();
            // The hit points backwards, opposite the caster's flat facing.
            hit.m_dir = -Combat.FlatForward(p);
            p.Damage(hit);

            Msg(Lang.T("Осечка", "Misfire"));
        }

        // ----------------------------------------------------------------
        //  naming
        // ----------------------------------------------------------------
        /// <summary>The player's own name if they set one, otherwise the generated one.</summary>
        public string DisplayName(SpellDef d)
        {
            SpellState s = Progression.State(d);
            // An empty custom name falls back to the generated one.
            if (s != null && !string.IsNullOrEmpty(s.name)) return s.name;
            return d.Name;
        }

        void OnGUI()
        {
            if (_player == null || Data == null) return;

            // Scale our pixels with screen height and the configured UI scale.
            float s = Mathf.Max(0.5f, Screen.height / 1080f * GaldrConfig.UiScale.Value);
            // Example: 2560x1440 at UI scale 1 gives s = 1.33, so the HUD draws on a 1920x1080
            // virtual canvas; 720p at scale 0.5 would give 0.33 and is clamped to 0.5. The
            // previous matrix is put back afterwards.
            Matrix4x4 prev = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
            float w = Screen.width / s, h = Screen.height / s;
            _hud.DrawFallback(w, h);
            GUI.matrix = prev;
        }

        /// <summary>Open the galdr window from outside the controller.</summary>
        public void OpenTree()
        {
            // Does nothing until the character's data is loaded.
            if (_tree != null && Data != null) _tree.Open = true;
        }

        void ShowWord(Player p, SpellDef d)
        {
            if (GaldrConfig.HideWords.Value || DamageText.instance == null || d == null) return;
            try
            {
                SpellState s = Progression.State(d);
                // Unlike DisplayName, the custom name is shown only when the state has a word.
                string shown = s != null && s.HasWord ? s.name : d.Name;
                DamageText.instance.ShowText(
                    DamageText.TextType.Normal,
                    p.GetHeadPoint() + Vector3.up * 0.6f,
                    "«" + shown + "»", true);
            }
            catch (Exception) { }
        }

        // ----------------------------------------------------------------
        //  archetype classification — behaviour once, parameters in SpellDefs
        // ----------------------------------------------------------------
        static bool IsSupport(SpellDef d)
        {
            // Decides in TryCast whether a support cast near enemies counts as an enemy hit.
            switch (d.Kind)
            {
                case SpellKind.Blink: case SpellKind.IceArmor:
                case SpellKind.SummonDraugr: case SpellKind.Heal:
                case SpellKind.Regen: case SpellKind.Ward: case SpellKind.Cleanse: case SpellKind.Resurrect:
                case SpellKind.SoulHarvest:
                    return true;
                default:
                    return false;
            }
        }

        static bool InCombat(Player p)
        {
            // Looks for living, non-player, untamed characters within 25 units that BaseAI treats
            // as enemies of the player.
            var all = Character.GetAllCharacters();
            foreach (Character c in all)
            {
                if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                if ((c.transform.position - p.transform.position).sqrMagnitude > 25f * 25f) continue;
                if (BaseAI.IsEnemy(p, c)) return true;
            }
            return false;
        }

        /// <summary>Run one per-frame job, logging a failure once per kind instead of every frame.</summary>
        static void Safe(string what, Action job)
        {
            try
            {
                job();
            }
            catch (Exception e)
            {
                // The key joins the job label and the exception type, so a different kind of
                // failure in the same job is still logged once.
                if (_logged.Add(what + e.GetType().Name))
                    Plugin.Log.LogWarning("Сбой (" + what + "): " + e);
            }
        }

        /// <summary>Reset every cooldown (testing aid).</summary>
        public void ResetCooldowns()
        {
            // With the map empty, CooldownLeft reports 0 for every spell.
            _cooldownUntil.Clear();
        }

        /// <summary>Direct Knowledge credit used by /galdr xp. Marks dirty so it persists.</summary>
        public void DebugAddKnowledge(float n)
        {
            // Ignored before the data is loaded.
            if (Data == null) return;
            Data.knowledge += n;
            MarkDirty();
        }
    }
}
