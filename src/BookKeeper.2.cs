/*
 * Keeps a per-world ledger of guide books on the server and aims for one book per known player
 * plus a configurable extra. On each client, Update runs ClientTick, which every 20 seconds
 * collects book ids from the player's inventory and open container, along with a flag saying
 * whether the player still needs a book. It sends them to the server, or a host calls the server
 * path directly. The server refreshes records through Touch, may create a book in front of a
 * waiting player in TryGift, and scans book ZDOs spread over several frames. After each scan it
 * expires stale or destroyed records and may spawn a book when below quota, and any change sets
 * the dirty flag that makes Save rewrite the world's file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// Учёт гальдрабоков мира: книг должно быть столько, сколько известно игроков, плюс настраиваемый запас.
    ///
    ///  - Игрок каждые 20 с шлёт серверу id книг из своего инвентаря и из открытого сундука.
    ///  - Сервер ведёт файл учёта в config/Galdr/worlds, по файлу на мир.
    ///  - Когда в учёте меньше нормы, а игрок ещё не читал книгу и не несёт её, ворон приносит
    ///    новую к его ногам. Если давно никто не ждал, книга появляется у заброшенного дома на лугах.
    ///  - Книга, которую давно не видели или ZDO которой уничтожен, считается потерянной.
    /// </summary>
    public class BookKeeper : MonoBehaviour
    {
        public const string Rpc = "Galdr_Books";
        public const string RpcGift = "Galdr_BookGift";

        /// <summary>
        /// Keys are place plus exception type name; the set is static, so each combination is
        /// logged at most once per process, across worlds and sessions.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        // Локации, у которых может появиться книга.
        private static readonly string[] Places = { "WoodHouse", "WoodFarm", "WoodVillage", "Ruin", "ShipWreck", "StoneHouse" };
        /// <summary>
        /// Seconds of Time.time that must pass between two gifts to the same player id.
        /// </summary>
        private const float GiftCooldown = 90f;
        /// <summary>
        /// Seconds between timed client reports; the first report waits 15 seconds instead.
        /// </summary>
        private const float ReportEvery = 20f;
        // Сколько секунд после уничтожения ZDO книга ещё может снова появиться в отчётах.
        private const long SuspectGrace = 120;

        /// <summary>
        /// Set in Awake; the static entry points reach the instance through it and do nothing while
        /// it is null.
        /// </summary>
        private static BookKeeper _inst;

        /// <summary>
        /// Ledger entry keyed by Id. Only Id, Seen, Suspect and Lost are written to the file; Pos,
        /// OnGround and Zdo exist only in memory.
        /// </summary>
        private class Rec
        {
            public string Id;
            public long Seen;          // unix: когда книгу видели последний раз
            /// <summary>
            /// Zero means not suspected; Touch clears it on any later sighting.
            /// </summary>
            public long Suspect;       // unix: когда ZDO книги уничтожили
            public bool Lost;          // больше не считается
            public Vector3 Pos;
            public bool OnGround;
            public ZDOID Zdo;          // для ворона, чтобы унести предмет с пола
        }

        /// <summary>
        /// Name of the world whose ledger is loaded; a different name from ZNet triggers LoadWorld.
        /// </summary>
        private string _world;
        /// <summary>
        /// Player ids are never removed, so the quota only grows as new players report.
        /// </summary>
        private readonly Dictionary<long, string> _players = new Dictionary<long, string>(); // id -> имя
        private readonly Dictionary<string, Rec> _books = new Dictionary<string, Rec>();
        /// <summary>
        /// Set by every change; OnPlayerReport and AfterScan save when it is set.
        /// </summary>
        private bool _dirty;
        private float _nextCheck;
        private readonly Dictionary<long, float> _lastGift = new Dictionary<long, float>();
        /// <summary>
        /// Time.time of the last report from a player wanting a book; the very negative start lets
        /// AfterScan spawn soon after launch.
        /// </summary>
        private float _wantSeen = -999f;
        /// <summary>
        /// Compared by reference, so a new ZDOMan instance gets its own destroy subscription.
        /// </summary>
        private ZDOMan _hooked;
        private bool _scanning;
        /// <summary>
        /// Cursor kept between frames by the iterative prefab scan; reset to 0 when a new scan
        /// starts.
        /// </summary>
        private int _scanIndex;
        private readonly List<ZDO> _scan = new List<ZDO>();
        /// <summary>
        /// Negative means no active session; reset when the player or network disappears, so every
        /// new session waits 15 seconds again.
        /// </summary>
        private float _firstReportAt = -1f;
        private float _nextReport;

        private void Awake() { _inst = this; }

        /// <summary>
        /// Unix seconds in UTC, the same scale as Seen and Suspect stored in the file.
        /// </summary>
        private static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }

        private void Update()
        {
            // Client and server ticks run in separate try blocks, so on a host a failure in one
            // does not stop the other.
            try { ClientTick(); } catch (Exception e) { LogOnce("клиент", e); }
            try { ServerTick(); } catch (Exception e) { LogOnce("сервер", e); }
        }

        private static void LogOnce(string where, Exception e)
        {
            // For example place "клиент" plus NullReferenceException; repeats of that pair are
            // silent.
            string key = where + e.GetType().Name;
            if (Logged.Add(key)) Plugin.Log.LogWarning("Гальдрабок (" + where + "): " + e);
        }

        // ------------------------------------------------------------- клиент

        private void ClientTick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null)
            {
                _firstReportAt = -1f;
                return;
            }
            // Runs after the session check so disabling the feature keeps the pending first-report
            // time.
            if (!GaldrConfig.BookEnabled.Value) return;
            if (_firstReportAt < 0f)
            {
                _firstReportAt = Time.time + 15f;
                _nextReport = _firstReportAt;
            }
            if (Time.time < _nextReport) return;
            // The next time is scheduled before sending, so a report that throws still waits the
            // full interval.
            _nextReport = Time.time + ReportEvery;
            Report(p);
        }

        /// <summary>
        /// Отчёт не по таймеру: отправляется на ближайшем кадре.
        /// </summary>
        public static void ReportNow()
        {
            // Zero is below any Time.time, so the next ClientTick sends, provided a player exists
            // and the feature is on.
            if (_inst != null) _inst._nextReport = 0f;
        }

        /// <summary>
        /// Gathers ids, decides whether the player wants a book and where a gift would land, then
        /// delivers the report locally on a host or by RPC otherwise.
        /// </summary>
        private static void Report(Player p)
        {
            List<string> ids = new List<string>();
            var inv = p.GetInventory();
            foreach (var it in inv.GetAllItems())
            {
                if (!GuideBook.IsBook(it)) continue;
                string id = GuideBook.IdOf(it);
                if (!string.IsNullOrEmpty(id)) ids.Add(id);
            }
            // Книги в открытом сейчас сундуке тоже попадают в отчёт.
            try
            {
                // The open container is read from a private field by reflection; any failure here
                // is swallowed so inventory ids are still reported.
                var f = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
                Container c = InventoryGui.instance != null && f != null ? f.GetValue(InventoryGui.instance) as Container : null;
                if (c != null && c.GetInventory() != null)
                    foreach (var it in c.GetInventory().GetAllItems())
                    {
                        if (!GuideBook.IsBook(it)) continue;
                        string id = GuideBook.IdOf(it);
                        if (!string.IsNullOrEmpty(id)) ids.Add(id);
                    }
            }
            catch (Exception) { }

            long pid = p.GetPlayerID();
            string pname = p.GetPlayerName();
            // A book is wanted only by a living player outdoors who has neither read one nor
            // carries one.
            bool want = !GuideBook.HasRead(p) && !GuideBook.Carries(p) && !p.IsDead() && !p.InInterior();
            Vector3 fwd = p.transform.forward; fwd.y = 0f;
            // Looking straight up or down leaves almost no horizontal facing (squared length 0.01
            // or less), so world forward is used instead.
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            // Drop point 2.2 m ahead and 1.4 m up: facing +x from (10, 30, 5) gives (12.2, 31.4,
            // 5).
            Vector3 at = p.transform.position + fwd * 2.2f + Vector3.up * 1.4f;

            if (ZNet.instance.IsServer())
            {
                // Sender 0 marks the host's own player, which TryGift uses to show the gift
                // locally.
                if (_inst != null) _inst.OnPlayerReport(0, pid, pname, ids, want, at);
                return;
            }
            ZPackage pkg = new ZPackage();
            // Write order must match the read order in OnReport.
            pkg.Write(pid); pkg.Write(pname ?? ""); pkg.Write(want); pkg.Write(at); pkg.Write(ids.Count);
            foreach (string s in ids) pkg.Write(s);
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
        }

        /// <summary>
        /// Reads a report in Report's field order; every receiver except the server returns at
        /// once.
        /// </summary>
        public static void OnReport(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || _inst == null) return;
            try
            {
                long pid = pkg.ReadLong();
                string pname = pkg.ReadString();
                bool want = pkg.ReadBool();
                Vector3 at = pkg.ReadVector3();
                int n = pkg.ReadInt();
                List<string> ids = new List<string>();
                // At most 64 ids are read and any further strings are left unread; a negative
                // count reads none.
                for (int i = 0; i < n && i < 64; i++) ids.Add(pkg.ReadString());
                // The routed sender id is what TryGift later addresses the gift RPC to.
                _inst.OnPlayerReport(sender, pid, pname, ids, want, at);
            }
            catch (Exception e) { LogOnce("отчёт", e); }
        }

        /// <summary>
        /// The package is ignored; whoever receives this shows the gift notice to their local
        /// player.
        /// </summary>
        public static void OnGift(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            if (p != null) ShowGift(p);
        }

        /// <summary>
        /// Registers the tutorial text once per Tutorial instance, checked by name, and shows it
        /// the first time. If it was already seen, the tutorial is missing or anything throws, a
        /// center message is shown instead.
        /// </summary>
        private static void ShowGift(Player p)
        {
            try
            {
                Tutorial t = Tutorial.instance;
                if (t != null && t.m_texts != null)
                {
                    if (!t.m_texts.Exists(x => x != null && x.m_name == "galdr_book_gift"))
                        t.m_texts.Add(new Tutorial.TutorialText
                        {
                            m_name = "galdr_book_gift",
                            m_label = Lang.T("Гальдр", "Galdr"),
                            m_topic = Lang.T("Гальдрабок", "Galdrabók"),
                            m_text = Lang.T(
                                "Я нашёл это в заброшенном доме. Те, кто жил в Вальхейме прежде вас, колдовали голосом, без всяких посохов. Книга лежит у ваших ног. Поднимите её и прочтите — она вам пригодится.",
                                "I found this in an abandoned house. Those who lived in Valheim before you cast their spells with the voice, without any staff. The book lies at your feet. Pick it up and read it — it will serve you well.")
                        });
                    if (!p.HaveSeenTutorial("galdr_book_gift"))
                    {
                        p.ShowTutorial("galdr_book_gift");
                        return;
                    }
                }
            }
            catch (Exception) { }
            p.Message(MessageHud.MessageType.Center,
                Lang.T("Хугин принёс книгу. Она лежит у ваших ног", "Hugin has brought a book. It lies at your feet"));
        }

        // ------------------------------------------------------------- сервер

        private void ServerTick()
        {
            // Does nothing unless this process is the server and the ZDO and zone systems exist.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZoneSystem.instance == null)
                return;
            if (!GaldrConfig.BookEnabled.Value) return;
            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world)) return;
            if (world != _world) LoadWorld(world);
            if (_hooked != ZDOMan.instance)
            {
                _hooked = ZDOMan.instance;
                _hooked.m_onZDODestroyed += OnZdoDestroyed;
            }
            // The iterative call appends to _scan and advances _scanIndex each frame, returning
            // true when finished; only then does AfterScan run, and no new check starts meanwhile.
            if (_scanning)
            {
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative("GaldrBook", _scan, ref _scanIndex))
                {
                    _scanning = false;
                    AfterScan();
                }
                return;
            }
            if (Time.time < _nextCheck) return;
            // Interval is at least 30 seconds whatever the configured value.
            _nextCheck = Time.time + Mathf.Max(30f, GaldrConfig.BookCheckSeconds.Value);
            _scan.Clear();
            _scanIndex = 0;
            _scanning = true;
        }

        /// <summary>
        /// A destroyed book ZDO is only stamped as suspect, not lost, because picking it up also
        /// destroys it; AfterScan decides after the grace period.
        /// </summary>
        private void OnZdoDestroyed(ZDO zdo)
        {
            try
            {
                if (zdo == null || zdo.GetPrefab() != GuideBook.Hash) return;
                string id = zdo.GetString("galdr_book", "");
                if (!string.IsNullOrEmpty(id) && _books.TryGetValue(id, out Rec r)) { r.Suspect = Now(); _dirty = true; }
                // Книгу могли поднять: свежий отчёт подтвердит, что она жива.
                ReportNow();
            }
            catch (Exception) { }
        }

        private void OnPlayerReport(long sender, long pid, string name, List<string> ids, bool want, Vector3 at)
        {
            // Reports with player id 0 are dropped.
            if (pid == 0) return;
            if (!_players.TryGetValue(pid, out string old) || old != name)
            {
                if (old == null)
                    Plugin.Log.LogInfo("Гальдрабок: новый игрок в мире — " + name + " (книг станет " + Quota(_players.Count + 1) + ")");
                _players[pid] = name ?? "";
                _dirty = true;
            }
            long now = Now();
            // Reported ids carry no position, so Touch keeps the last Pos but clears OnGround and
            // Zdo; carried books are never taken by Reclaim.
            foreach (string id in ids) Touch(id, now, Vector3.zero, false, ZDOID.None);
            if (want)
            {
                _wantSeen = Time.time;
                TryGift(sender, pid, name, at);
            }
            // Saves immediately when this report changed anything, including the Touch calls
            // above.
            if (_dirty) Save();
        }

        /// <summary>Учтённые и ещё не потерянные книги.</summary>
        private int AliveCount()
        {
            long now = Now();
            long lease = (long)(Mathf.Max(1f, GaldrConfig.BookLeaseHours.Value) * 3600f);
            int n = 0;
            foreach (var r in _books.Values)
                if (!r.Lost && now - r.Seen <= lease) n++;
            return n;
        }

        private void TryGift(long sender, long pid, string name, Vector3 at)
        {
            if (ZDOMan.instance == null || string.IsNullOrEmpty(_world)) return;
            // Per-player cooldown in Time.time, kept only in memory.
            if (_lastGift.TryGetValue(pid, out float last) && Time.time - last < GiftCooldown) return;
            // Сверх нормы ворон книгу не приносит, разве что сначала заберёт лежащую на земле.
            if (AliveCount() >= Quota(_players.Count) && !Reclaim()) return;
            // Cooldown is stamped before the book is created.
            _lastGift[pid] = Time.time;
            string id = GuideBook.NewId();
            ZDO z = ZDOMan.instance.CreateNewZDO(at, GuideBook.Hash);
            z.Persistent = true;
            z.Type = ZDO.ObjectType.Default;
            z.SetPrefab(GuideBook.Hash);
            z.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            // The id is stored under "galdr_book", the key OnZdoDestroyed and AfterScan read back.
            z.Set("galdr_book", id);
            // Recorded as on the ground with its ZDO id, so Reclaim can later take it back.
            Touch(id, Now(), at, true, z.m_uid);
            Plugin.Log.LogInfo("Гальдрабок " + id + ": ворон принёс книгу игроку " + name);
            // Sender 0 is the host's own player, or no RPC system exists, so the notice is shown
            // locally.
            if (sender == 0 || ZRoutedRpc.instance == null) { OnGift(0, null); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcGift, new ZPackage());
        }

        /// <summary>
        /// Ворон забирает с земли одну лежащую книгу, чтобы освободить место в норме.
        /// </summary>
        private bool Reclaim()
        {
            // Takes the first eligible record in dictionary order. Records loaded from file have
            // no ZDO id, so only books created or scanned this session qualify, and records whose
            // ZDO no longer exists are skipped.
            foreach (var r in _books.Values)
            {
                if (r.Lost || !r.OnGround || r.Zdo == ZDOID.None) continue;
                ZDO z = ZDOMan.instance.GetZDO(r.Zdo);
                if (z == null) continue;
                // Ownership is claimed for this session before the ZDO is destroyed.
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
                // Marked lost directly; the destroy callback will also stamp Suspect, but
                // AfterScan skips lost records.
                r.Lost = true;
                _dirty = true;
                Plugin.Log.LogInfo("Гальдрабок " + r.Id + " забран с земли вороном");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates or revives a record; any sighting clears Suspect and Lost, so a book thought
        /// lost counts again once reported.
        /// </summary>
        private void Touch(string id, long now, Vector3 pos, bool onGround, ZDOID zid)
        {
            if (!_books.TryGetValue(id, out Rec r)) { r = new Rec { Id = id }; _books[id] = r; }
            r.Seen = now;
            r.Suspect = 0;
            r.Lost = false;
            // Vector3.zero means no position was given, keeping the previous one.
            if (pos != Vector3.zero) r.Pos = pos;
            r.OnGround = onGround;
            r.Zdo = zid;
            _dirty = true;
        }

        // --------------------------------------------------------- lease+спавн

        /// <summary>Норма книг: игроки плюс запас.</summary>
        private int Quota(int players) { return Mathf.Max(0, players + Mathf.RoundToInt(GaldrConfig.BookExtra.Value)); }

        /// <summary>
        /// Every book ZDO found counts as lying on the ground and refreshes its record. Then
        /// records are expired, and at most one book is spawned per scan.
        /// </summary>
        private void AfterScan()
        {
            long now = Now();
            List<Vector3> onGround = new List<Vector3>();
            foreach (ZDO z in _scan)
            {
                if (z == null) continue;
                string id = z.GetString("galdr_book", "");
                // Books found without an id get a new one written into their ZDO.
                if (string.IsNullOrEmpty(id))
                {
                    // книга без id получает новый
                    id = GuideBook.NewId();
                    z.Set("galdr_book", id);
                }
                Touch(id, now, z.GetPosition(), true, z.m_uid);
                onGround.Add(z.GetPosition());
            }
            long lease = (long)(Mathf.Max(1f, GaldrConfig.BookLeaseHours.Value) * 3600f);
            int alive = 0;
            foreach (var r in _books.Values)
            {
                if (r.Lost) continue;
                // Destroyed and not seen since, once grace has passed: Suspect 1000, Seen 990, now
                // 1121 gives 121 > 120, so the book is lost.
                if (r.Suspect > 0 && r.Seen < r.Suspect && now - r.Suspect > SuspectGrace)
                {
                    // уничтожен и с тех пор не появлялся
                    r.Lost = true; _dirty = true;
                    Plugin.Log.LogInfo("Гальдрабок " + r.Id + " уничтожен");
                }
                else if (now - r.Seen > lease)
                {
                    r.Lost = true; _dirty = true;
                    Plugin.Log.LogInfo("Гальдрабок " + r.Id + " давно не видели — считается потерянным");
                }
                if (!r.Lost) alive++;
            }
            // Если за последнюю минуту никто не ждал книгу от ворона, она появляется в мире
            int need = Quota(_players.Count);
            // Example: 3 players and extra 1 give need 4; with 3 alive and no want in the last 60
            // s, one book spawns.
            if (alive < need && Time.time - _wantSeen > 60f && Spawn(onGround)) alive++;
            if (_dirty) Save();
        }

        /// <summary>
        /// Includes local players and each peer's reference position; duplicates do not change
        /// FarFrom results.
        /// </summary>
        private static List<Vector3> PlayerPositions()
        {
            List<Vector3> l = new List<Vector3>();
            foreach (var p in Player.GetAllPlayers()) if (p != null) l.Add(p.transform.position);
            if (ZNet.instance != null)
                foreach (var peer in ZNet.instance.GetPeers())
                    if (peer != null) l.Add(peer.m_refPos);
            return l;
        }

        /// <summary>
        /// Horizontal distance only, compared squared; an empty list counts as far.
        /// </summary>
        private static bool FarFrom(Vector3 p, List<Vector3> list, float dist)
        {
            foreach (var o in list)
            {
                var d = o - p; d.y = 0f;
                if (d.sqrMagnitude < dist * dist) return false;
            }
            return true;
        }

        /// <summary>
        /// False when no world generator exists.
        /// </summary>
        private static bool IsMeadows(Vector3 p)
        {
            return WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(p) == Heightmap.Biome.Meadows;
        }

        /// <summary>
        /// Prefers a spot near a matching meadow location; otherwise it tries random meadow points.
        /// Returns false without creating anything if no spot is found or the spot is under water.
        /// </summary>
        private bool Spawn(List<Vector3> onGround)
        {
            List<Vector3> players = PlayerPositions();
            List<Vector3> taken = new List<Vector3>(onGround);
            // заброшенные дома на лугах вдали от игроков и других книг
            List<Vector3> houses = new List<Vector3>();
            try
            {
                foreach (var li in ZoneSystem.instance.m_locationInstances.Values)
                {
                    if (li.m_location == null || string.IsNullOrEmpty(li.m_location.m_prefabName)) continue;
                    bool ok = false;
                    // A location matches when its prefab name starts with any entry in Places,
                    // ignoring case.
                    foreach (var pre in Places)
                        if (li.m_location.m_prefabName.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) { ok = true; break; }
                    // The location must be in meadows, at least 100 m from every player and 60 m
                    // from every book seen on the ground this scan.
                    if (ok && IsMeadows(li.m_position) && FarFrom(li.m_position, players, 100f) && FarFrom(li.m_position, taken, 60f))
                        houses.Add(li.m_position);
                }
            }
            catch (Exception e) { LogOnce("места", e); }

            Vector3 spot = Vector3.zero;
            System.Random rnd = new System.Random();
            string where;
            if (houses.Count > 0)
            {
                // Random house, then a point 2 to 6 m from it in a random direction.
                Vector3 h = houses[rnd.Next(houses.Count)];
                float a = (float)(rnd.NextDouble() * Mathf.PI * 2.0);
                float r = 2.0f + (float)rnd.NextDouble() * 4.0f;
                spot = h + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                where = "у заброшенного дома";
            }
            else
            {
                where = "на лугах";
                bool found = false;
                // Up to 80 tries in a ring 150 to 2150 m from the world origin.
                for (int i = 0; i < 80 && !found; i++)
                {
                    float a = (float)(rnd.NextDouble() * Mathf.PI * 2.0);
                    float d = 150f + (float)rnd.NextDouble() * 2000f;
                    spot = new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                    found = IsMeadows(spot) && FarFrom(spot, players, 100f) && FarFrom(spot, taken, 60f);
                }
                if (!found) return false;
            }
            // Height comes from the world generator at that x and z.
            float groundY = WorldGenerator.instance.GetHeight(spot.x, spot.z);
            // A spot less than 0.5 m above water level is rejected; the next scan tries again.
            if (groundY < ZoneSystem.instance.m_waterLevel + 0.5f) return false; // не в воду
            // Placed 1.2 m above the ground height.
            spot.y = groundY + 1.2f;
            string id = GuideBook.NewId();
            ZDO z = ZDOMan.instance.CreateNewZDO(spot, GuideBook.Hash);
            z.Persistent = true;
            z.Type = ZDO.ObjectType.Default;
            z.SetPrefab(GuideBook.Hash);
            z.SetRotation(Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f));
            z.Set("galdr_book", id);
            Touch(id, Now(), spot, true, z.m_uid);
            Plugin.Log.LogInfo("Гальдрабок " + id + " появился " + where + ": " + spot.ToString("F0"));
            return true;
        }

        // ------------------------------------------------------ сохранение мира

        private static string FilePath(string world)
        {
            // The directory is created on every call if missing.
            string dir = Path.Combine(Path.Combine(Paths.ConfigPath, "Galdr"), "worlds");
            Directory.CreateDirectory(dir);
            // Characters invalid in file names become underscores: "my/world" maps to
            // "my_world.books".
            foreach (char c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
            return Path.Combine(dir, world + ".books");
        }

        /// <summary>
        /// Clears players, books and any running scan and delays the first check by 20 s; gift
        /// cooldowns, _wantSeen and the hook are kept.
        /// </summary>
        private void LoadWorld(string world)
        {
            _world = world;
            _players.Clear();
            _books.Clear();
            _scanning = false;
            _nextCheck = Time.time + 20f;
            try
            {
                string path = FilePath(world);
                if (!File.Exists(path)) return;
                foreach (string line in File.ReadAllLines(path))
                {
                    // Lines are "player <id> <base64 name>" or "book <id> <seen> <suspect> <0|1>";
                    // the header and other lines are skipped.
                    string[] p = line.Split(' ');
                    if (p.Length >= 3 && p[0] == "player")
                    {
                        if (long.TryParse(p[1], out long pid))
                            _players[pid] = Encoding.UTF8.GetString(Convert.FromBase64String(p[2]));
                    }
                    else if (p.Length >= 5 && p[0] == "book")
                    {
                        Rec r = new Rec { Id = p[1] };
                        // A value that fails to parse is left at 0.
                        long.TryParse(p[2], out r.Seen);
                        long.TryParse(p[3], out r.Suspect);
                        r.Lost = p[4] == "1";
                        _books[r.Id] = r;
                    }
                }
                Plugin.Log.LogInfo("Гальдрабок: мир «" + world + "», игроков " + _players.Count + ", книг в учёте " + _books.Count);
            }
            catch (Exception e) { LogOnce("чтение", e); }
        }

        /// <summary>
        /// Clears the flag first, so a failed write is not retried until the next change; the whole
        /// file is rewritten each time.
        /// </summary>
        private void Save()
        {
            _dirty = false;
            if (string.IsNullOrEmpty(_world)) return;
            try
            {
                // The header line is ignored by LoadWorld.
                StringBuilder sb = new StringBuilder("galdrbooks=1\n");
                foreach (var kv in _players)
                    sb.Append("player ").Append(kv.Key).Append(' ').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(kv.Value ?? ""))).Append('\n');
                foreach (var r in _books.Values)
                    sb.Append("book ").Append(r.Id).Append(' ').Append(r.Seen).Append(' ').Append(r.Suspect).Append(' ').Append(r.Lost ? "1" : "0").Append('\n');
                File.WriteAllText(FilePath(_world), sb.ToString());
            }
            catch (Exception e) { LogOnce("запись", e); }
        }
    }
}
