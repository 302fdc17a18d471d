/*
 * Tracks every copy of the guide book on the server, each by an id stored on its world object, and
 * keeps the number of living copies near a quota of one per known player plus a configured extra.
 * Each client, a host's own player included, sends a report every 20 seconds: the book ids it
 * holds, whether it wants a book, and a drop spot in front of it. The server refreshes records
 * from these reports and drops a book beside a player who wants one. It also scans book objects
 * across frames and afterwards marks vanished or stale copies as lost, placing a new copy in the
 * Meadows when the count is under quota. Player names and book records persist per world in a text
 * file that is rewritten whenever state changes.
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
    /// Raven, meet readers. WHO carries a copy of the guide book — and WHERE the books are —
    /// must live on the SERVER: the client's database forgets the book the moment the player
    /// discards it (the whole point of the mechanic), so the client could never spot the loss.
    /// </summary>
    public class BookKeeper : MonoBehaviour
    {
        /// <summary>
        /// Routed RPC that carries a client report to the server; OnReport must read the fields in
        /// the exact order Report writes them.
        /// </summary>
        public const string Rpc = "Galdr_Books";
        /// <summary>
        /// Sent by the server only to the peer that asked, right after a book is dropped for it;
        /// the package is empty and OnGift ignores it.
        /// </summary>
        public const string RpcGift = "Galdr_BookGift";

        /// <summary>
        /// Seconds of Time.time per player id between gifts, so the 20-second reports can trigger
        /// at most one gift per player every 90 seconds.
        /// </summary>
        const float GiftCooldown = 90f;
        /// <summary>
        /// Also delays the first server scan by this many seconds after a world is loaded.
        /// </summary>
        const float ReportEvery = 20f;
        /// <summary>
        /// In Unix seconds from Now(), so it holds across restarts; a scan must run more than 120
        /// seconds after the object vanished, with no sighting since, before the book is declared
        /// destroyed.
        /// </summary>
        const long SuspectGrace = 120L;   // how long a missing book gets the benefit of the doubt
        const float NearBook = 25f;       // a book lying within this of the asking player → no gift

        /// <summary>
        /// Static entry points (RPC handlers, ReportNow, a host's own Report) reach the live
        /// instance through this and do nothing while it is null.
        /// </summary>
        static BookKeeper _inst;

        /// <summary>
        /// Entries are never removed, so the cooldown outlives a reconnect.
        /// </summary>
        Dictionary<long, float> _lastGift = new Dictionary<long, float>();
        /// <summary>
        /// Starting far in the past lets the very first scan place a book, since AfterScan spawns
        /// only when more than 60 seconds have passed since a request.
        /// </summary>
        float _wantSeen = -999f;          // last time any client asked for a book

        // ---------------------------------------------------------------- server state

        readonly Dictionary<long, string> _players = new Dictionary<long, string>();   // playerID → name
        /// <summary>
        /// Keyed by the id written in the object's "galdr_book" field; records are flagged Lost
        /// rather than removed, so lost ids stay in the file.
        /// </summary>
        readonly Dictionary<string, Rec> _books = new Dictionary<string, Rec>();
        string _world;
        /// <summary>
        /// Changes only set this; OnPlayerReport and AfterScan save once at their end.
        /// </summary>
        bool _dirty;
        float _nextCheck;

        /// <summary>
        /// Compared by reference each tick, so the destroy handler is attached once per ZDOMan
        /// instance, and again to a fresh instance after a reload.
        /// </summary>
        ZDOMan _hooked;                               // the ZDOMan instance whose ZDOs we count
        readonly List<ZDO> _scan = new List<ZDO>();
        bool _scanning;
        /// <summary>
        /// Passed by ref to the iterative prefab query so each frame resumes where the previous one
        /// stopped.
        /// </summary>
        int _scanIndex;
        float _nextReport;

        void Awake() { _inst = this; }

        /// <summary>
        /// Whole seconds since the Unix epoch; Seen and Suspect use this unit because they are
        /// saved to disk, where Time.time would be meaningless.
        /// </summary>
        static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }

        // ---------------------------------------------------------------- both sides

        void Update()
        {
            // Each side has its own try so a fault in one does not stop the other, and LogOnce
            // keeps a repeating exception from flooding the log.
            try { ClientTick(); } catch (Exception e) { LogOnce("client", e); }
            try { ServerTick(); } catch (Exception e) { LogOnce("server", e); }
            // The summons sweep runs only on a dedicated server.
            if (Plugin.IsHeadless())
            {
                try { Summons.Sweep(); } catch (Exception e) { LogOnce("summons", e); }
            }
        }

        /// <summary>
        /// Keys join the place and the exception type name, so a different exception type at the
        /// same place is still logged once.
        /// </summary>
        static readonly HashSet<string> Logged = new HashSet<string>();
        static void LogOnce(string where, Exception e)
        {
            var key = where + e.GetType().Name;
            if (Logged.Add(key)) Plugin.Log.LogWarning("Galdrabok (" + where + "): " + e);
        }

        /// <summary>
        /// -1 means no local player yet; it is reset whenever the player or network is gone, so
        /// every login gets the delay again.
        /// </summary>
        float _firstReportAt = -1f;

        void ClientTick()
        {
            var p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) { _firstReportAt = -1f; return; }
            if (!GaldrConfig.BookEnabled.Value) return;

            // give the world a beat after login — peer rpcs opened while the player spawns are lost
            if (_firstReportAt < 0) { _firstReportAt = Time.time + 15f; _nextReport = _firstReportAt; }
            if (Time.time < _nextReport) return;
            // The next report is scheduled before sending, so a throwing Report still waits a full
            // interval before retrying.
            _nextReport = Time.time + ReportEvery;
            Report(p);
        }

        // report on the next tick instead of waiting for the regular interval
        public static void ReportNow()
        {
            // Zero passes the time check on the very next ClientTick; on a dedicated server there
            // is no local player, so this only affects a host's own report.
            if (_inst != null) _inst._nextReport = 0f;
        }

        /// <summary>
        /// Builds a snapshot of the local player's books and request and sends it to the server; on
        /// a host it calls OnPlayerReport directly with sender 0, which TryGift treats as the local
        /// player.
        /// </summary>
        static void Report(Player p)
        {
            // the book copies on this player: inventory + an open chest/bench
            var ids = new List<string>();
            foreach (var it in p.GetInventory().GetAllItems())
            {
                if (!GuideBook.IsBook(it)) continue;
                var id = GuideBook.IdOf(it);
                // Empty ids are skipped; duplicates are harmless because Touch only refreshes the
                // same record.
                if (!string.IsNullOrEmpty(id)) ids.Add(id);
            }
            try
            {
                // The open container is read from a non-public field by reflection; if that fails,
                // the catch keeps the inventory ids only.
                var f = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
                var c = InventoryGui.instance != null && f != null ? f.GetValue(InventoryGui.instance) as Container : null;
                if (c != null && c.GetInventory() != null)
                    foreach (var it in c.GetInventory().GetAllItems())
                    {
                        if (!GuideBook.IsBook(it)) continue;
                        var id = GuideBook.IdOf(it);
                        if (!string.IsNullOrEmpty(id)) ids.Add(id);
                    }
            }
            catch (Exception) { /* inventory UI details shift with the game version */ }

            long pid = p.GetPlayerID();
            string name = p.GetPlayerName();
            // A book is wanted only when the player has not read it, carries none, is alive and is
            // not in an interior.
            bool want = !GuideBook.HasRead(p) && !GuideBook.Carries(p) && !p.IsDead() && !p.InInterior();
            // Flattens the facing onto the ground; when the player looks nearly straight up or
            // down, the flattened vector is too short to normalize and world forward is used
            // instead, e.g. (0,1,0) becomes (0,0,0) and then Vector3.forward.
            var fwd = p.transform.forward; fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            var at = p.transform.position + fwd * 2.2f + Vector3.up * 1.4f;   // the raven's drop spot

            if (ZNet.instance.IsServer())
            {
                if (_inst != null) _inst.OnPlayerReport(0L, pid, name, ids, want, at);
                return;
            }
            // Field order must match OnReport: player id, name, want, drop spot, count, then each
            // id.
            var pkg = new ZPackage();
            pkg.Write(pid);
            pkg.Write(name ?? "");
            pkg.Write(want);
            pkg.Write(at);
            pkg.Write(ids.Count);
            foreach (var id in ids) pkg.Write(id);
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);   // to the server
        }

        // ---------------------------------------------------------------- server rpc

        public static void OnReport(long sender, ZPackage pkg)
        {
            // Ignored everywhere but the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || _inst == null) return;
            try
            {
                long pid = pkg.ReadLong();
                string name = pkg.ReadString();
                bool want = pkg.ReadBool();
                var at = pkg.ReadVector3();
                int n = pkg.ReadInt();
                var ids = new List<string>();
                // At most 64 ids are read; any further strings are left unread in the package.
                for (int i = 0; i < n && i < 64; i++) ids.Add(pkg.ReadString());
                _inst.OnPlayerReport(sender, pid, name, ids, want, at);
            }
            catch (Exception e) { LogOnce("report", e); }
        }

        public static void OnGift(long sender, ZPackage pkg)
        {
            var p = Player.m_localPlayer;
            if (p != null) ShowGift(p);
        }

        /// <summary>
        /// Prefers a one-time tutorial entry, added to the tutorial list only if absent; if the
        /// player has already seen it, or the tutorial system is missing or throws, a centre-screen
        /// message is shown instead.
        /// </summary>
        static void ShowGift(Player p)
        {
            try
            {
                var tut = Tutorial.instance;
                if (tut != null && tut.m_texts != null)
                {
                    if (!tut.m_texts.Exists(t => t != null && t.m_name == "galdr_book_gift"))
                        tut.m_texts.Add(new Tutorial.TutorialText
                        {
                            m_name = "galdr_book_gift",
                            m_label = Lang.T("treewindow.galdr"),
                            m_topic = Lang.T("treewindow.galdrab_k"),
                            m_text = Lang.T("bookkeeper.i_found_this_in_an")
                        });
                    if (!p.HaveSeenTutorial("galdr_book_gift"))
                    {
                        p.ShowTutorial("galdr_book_gift");
                        return;
                    }
                }
            }
            catch (Exception) { }
            p.Message(MessageHud.MessageType.Center, Lang.T("bookkeeper.hugin_has_brought_a_book"));
        }

        // ---------------------------------------------------------------- server: count, reconcile, spawn

        void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZoneSystem.instance == null) return;
            if (!GaldrConfig.BookEnabled.Value) return;

            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world)) return;
            if (world != _world) LoadWorld(world);

            if (_hooked != ZDOMan.instance)
            {
                _hooked = ZDOMan.instance;
                _hooked.m_onZDODestroyed += OnZdoDestroyed;
            }

            if (_scanning)
            {
                // The query fills _scan a portion per frame and returns true only when done; until
                // then the tick returns, so no new scan starts over it.
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative("GaldrBook", _scan, ref _scanIndex))
                {
                    _scanning = false;
                    AfterScan();
                }
                return;
            }

            if (Time.time < _nextCheck) return;
            // The interval never drops below 30 seconds, whatever the config says.
            _nextCheck = Time.time + Mathf.Max(30f, GaldrConfig.BookCheckSeconds.Value);
            _scan.Clear();
            _scanIndex = 0;
            _scanning = true;
        }

        // a counted book's ZDO left the world — dropped from a cliff, burned in a fire, gone for good.
        // Do NOT count it lost now: the leaver's inventory may still hold its copy for a while.
        // It is only marked as suspect; a later scan decides whether it is really gone.
        void OnZdoDestroyed(ZDO zdo)
        {
            try
            {
                // Only objects with the book prefab hash matter; an id with no record is ignored.
                if (zdo == null || zdo.GetPrefab() != GuideBook.Hash) return;
                var id = zdo.GetString("galdr_book", "");
                Rec r;
                if (!string.IsNullOrEmpty(id) && _books.TryGetValue(id, out r))
                {
                    r.Suspect = Now();
                    _dirty = true;
                }
                // Asks for an early report, so a host carrying the copy clears the suspicion
                // before the grace runs out.
                ReportNow();    // a carried copy gets reported straight away
            }
            catch (Exception) { }
        }

        void OnPlayerReport(long sender, long pid, string name, List<string> ids, bool want, Vector3 at)
        {
            // Reports with a zero player id are dropped entirely.
            if (pid == 0L) return;

            string old;
            if (!_players.TryGetValue(pid, out old) || old != name)
            {
                // Logs the quota counting the newcomer: with 2 known players and BookExtra 1, it
                // logs 4.
                if (old == null) Plugin.Log.LogInfo("Galdrabok: new player in the world — " + name +
                    " (books: " + Quota(_players.Count + 1) + ")");
                // Players are never removed, so the quota counts everyone ever seen in this world.
                _players[pid] = name ?? "";
                _dirty = true;
            }

            long now = Now();
            foreach (var id in ids)
                Touch(id, now, Vector3.zero, false, ZDOID.None);
            if (want)
            {
                _wantSeen = Time.time;
                TryGift(sender, pid, name, at);
            }
            if (_dirty) Save();
        }

        // how many books count now (in the world or in a close inventory)
        int AliveCount()
        {
            long now = Now();
            // Lease in seconds, with a floor of one hour: BookLeaseHours 0.5 gives 3600.
            long lease = (long)(Mathf.Max(1f, GaldrConfig.BookLeaseHours.Value) * 3600f);
            int n = 0;
            foreach (var r in _books.Values)
                if (!r.Lost && now - r.Seen <= lease) n++;
            return n;
        }

        void TryGift(long sender, long pid, string name, Vector3 at)
        {
            if (ZDOMan.instance == null || string.IsNullOrEmpty(_world)) return;
            float last;
            if (_lastGift.TryGetValue(pid, out last) && Time.time - last < GiftCooldown) return;
            // Uses the last recorded ground position of each copy; a zero position is treated as
            // unknown and skipped.
            foreach (var r in _books.Values)
                if (!r.Lost && r.OnGround && r.Pos != Vector3.zero && (r.Pos - at).sqrMagnitude < NearBook * NearBook)
                    return;   // a book already lies close by — no need to bring another
            // With the quota full, a gift happens only if a ground copy can be taken: e.g. quota
            // 3, three alive and none on the ground, so no book is brought.
            if (AliveCount() >= Quota(_players.Count) && !Reclaim()) return;

            // The cooldown is stamped before the object exists, so a throw below still blocks a
            // retry for 90 seconds.
            _lastGift[pid] = Time.time;
            var id = GuideBook.NewId();
            var zdo = ZDOMan.instance.CreateNewZDO(at, GuideBook.Hash);
            zdo.Persistent = true;
            zdo.Type = ZDO.ObjectType.Default;
            zdo.SetPrefab(GuideBook.Hash);
            zdo.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            zdo.Set("galdr_book", id);
            // Recorded at once as lying on the ground with its object id, so the next request from
            // this spot finds it.
            Touch(id, Now(), at, true, zdo.m_uid);
            Plugin.Log.LogInfo("Galdrabok " + id + ": a raven brought the book to player " + name);

            // Sender 0 means the host's own player, so the notice is shown locally; otherwise it
            // goes only to the asking peer.
            if (sender == 0L || ZRoutedRpc.instance == null) OnGift(0L, null);
            else ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcGift, new ZPackage());
        }

        // the quota is full: take a copy lying on the ground so the raven can carry it to the asker
        bool Reclaim()
        {
            // Takes the first eligible record in dictionary order, not the nearest one.
            foreach (var r in _books.Values)
            {
                if (r.Lost || !r.OnGround || r.Zdo == ZDOID.None) continue;
                var zdo = ZDOMan.instance.GetZDO(r.Zdo);
                if (zdo == null) continue;
                // Ownership is claimed for this session before the object is destroyed; the record
                // is flagged Lost at once, so any later destroy event for it is skipped by the
                // scan.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                r.Lost = true;
                _dirty = true;
                Plugin.Log.LogInfo("Galdrabok " + r.Id + " taken from the ground by a raven");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any sighting clears suspicion and revives a Lost record, so an id that turns up again in
        /// an inventory counts once more.
        /// </summary>
        void Touch(string id, long now, Vector3 pos, bool onGround, ZDOID zid)
        {
            Rec r;
            if (!_books.TryGetValue(id, out r)) { r = new Rec { Id = id }; _books[id] = r; }
            r.Seen = now;
            r.Suspect = 0;
            r.Lost = false;
            // A zero position means unknown and keeps the previous one.
            if (pos != Vector3.zero) r.Pos = pos;
            r.OnGround = onGround;
            r.Zdo = zid;
            _dirty = true;
        }

        int Quota(int players)
        {
            // Players plus rounded BookExtra, never below zero: 3 players with extra 1.6 gives 5,
            // with extra -5 gives 0.
            return Mathf.Max(0, players + Mathf.RoundToInt(GaldrConfig.BookExtra.Value));
        }

        void AfterScan()
        {
            long now = Now();
            var onGround = new List<Vector3>();

            foreach (var zdo in _scan)
            {
                if (zdo == null) continue;
                var id = zdo.GetString("galdr_book", "");
                // Book objects without an id get a fresh one written on them, so they are tracked
                // from then on.
                if (string.IsNullOrEmpty(id))
                {
                    id = GuideBook.NewId();
                    zdo.Set("galdr_book", id);
                }
                Touch(id, now, zdo.GetPosition(), true, zdo.m_uid);
                onGround.Add(zdo.GetPosition());
            }

            // books whose ZDO is gone long enough → lost for good
            long lease = (long)(Mathf.Max(1f, GaldrConfig.BookLeaseHours.Value) * 3600f);
            int count = 0;
            foreach (var r in _books.Values)
            {
                if (r.Lost) continue;
                // Destroyed only when suspicion is set, nothing has seen the book since, and the
                // grace is over: vanished at 1000, seen last at 990, scan at 1130 gives lost.
                if (r.Suspect > 0L && r.Seen < r.Suspect && now - r.Suspect > SuspectGrace)
                {
                    r.Lost = true;
                    _dirty = true;
                    Plugin.Log.LogInfo("Galdrabok " + r.Id + " destroyed");
                }
                else if (now - r.Seen > lease)
                {
                    r.Lost = true;
                    _dirty = true;
                    Plugin.Log.LogInfo("Galdrabok " + r.Id + " not seen for a long time — counted as lost");
                }
                // Counts records still alive after both checks; this count, not AliveCount,
                // decides spawning.
                if (!r.Lost) count++;
            }

            int quota = Quota(_players.Count);
            // a player asking for a book gets one from the raven; a new copy is placed in the world
            // only when nobody has asked for one lately
            if (count < quota && Time.time - _wantSeen > 60f) Spawn(onGround);
            if (_dirty) Save();
        }

        // location prefabs a new copy may be left near
        static readonly string[] Places = { "WoodHouse", "WoodFarm", "WoodVillage", "Ruin", "ShipWreck", "StoneHouse" };

        /// <summary>
        /// Local Player objects plus each peer's reference position, which covers players whose
        /// characters are not loaded here.
        /// </summary>
        static List<Vector3> PlayerPositions()
        {
            // where everyone in the world is — a book may not appear near any of them
            var outList = new List<Vector3>();
            foreach (var p in Player.GetAllPlayers())
                if (p != null) outList.Add(p.transform.position);
            if (ZNet.instance != null)
                foreach (var peer in ZNet.instance.GetPeers())
                    if (peer != null) outList.Add(peer.m_refPos);
            return outList;
        }

        /// <summary>
        /// Compares horizontal distance only; an empty list always gives true.
        /// </summary>
        static bool FarFrom(Vector3 p, List<Vector3> list, float dist)
        {
            foreach (var o in list)
            {
                var d = o - p; d.y = 0f;
                if (d.sqrMagnitude < dist * dist) return false;
            }
            return true;
        }

        static bool IsMeadows(Vector3 p)
        {
            // Gives false when there is no world generator.
            return WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(p) == Heightmap.Biome.Meadows;
        }

        /// <summary>
        /// Candidates are locations whose prefab name starts with an entry in Places, lie in the
        /// Meadows, are at least 100 m from every player and at least 60 m from each ground book
        /// found by the last scan.
        /// </summary>
        bool Spawn(List<Vector3> onGround)
        {
            var avoid = PlayerPositions();
            var spots = new List<Vector3>(onGround);
            var places = new List<Vector3>();
            try
            {
                foreach (var li in ZoneSystem.instance.m_locationInstances.Values)
                {
                    if (li.m_location == null || string.IsNullOrEmpty(li.m_location.m_prefabName)) continue;
                    bool ok = false;
                    foreach (var pre in Places)
                        if (li.m_location.m_prefabName.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) { ok = true; break; }
                    if (ok && IsMeadows(li.m_position) && FarFrom(li.m_position, avoid, 100f) && FarFrom(li.m_position, spots, 60f))
                        places.Add(li.m_position);
                }
            }
            catch (Exception e) { LogOnce("spots", e); }

            Vector3 pos = Vector3.zero;
            var rnd = new System.Random();
            if (places.Count > 0)
            {
                // an abandoned house where nobody is around — someone left a book there
                var anchor = places[rnd.Next(places.Count)];
                var a = (float)(rnd.NextDouble() * Mathf.PI * 2);
                // The copy lands 2 to 6 m from the location centre in a random direction.
                var d = 2f + (float)rnd.NextDouble() * 4f;
                pos = anchor + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);   // out in the yard, not in the wall
            }
            else
            {
                // no suitable house — scatter in the Meadows away from players and other books
                bool ok = false;
                // Up to 80 random tries in a ring 150 to 2150 m from the world origin.
                for (int i = 0; i < 80 && !ok; i++)
                {
                    var ang = (float)(rnd.NextDouble() * Mathf.PI * 2);
                    var dist = 150f + (float)rnd.NextDouble() * 2000f;
                    pos = new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
                    ok = IsMeadows(pos) && FarFrom(pos, avoid, 100f) && FarFrom(pos, spots, 60f);
                    if (ok) break;
                }
                if (!ok) return false;    // no spot found — try again next check
            }

            var h = WorldGenerator.instance.GetHeight(pos.x, pos.z);
            // Height comes from the terrain generator; a spot lower than half a metre above water
            // cancels the whole attempt, house spots included.
            if (h < ZoneSystem.instance.m_waterLevel + 0.5f) return false;   // wait for a dry spot
            pos.y = h + 1.2f;

            var id = GuideBook.NewId();
            var zdo = ZDOMan.instance.CreateNewZDO(pos, GuideBook.Hash);
            zdo.Persistent = true;
            zdo.Type = ZDO.ObjectType.Default;
            zdo.SetPrefab(GuideBook.Hash);
            zdo.SetRotation(Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f));
            zdo.Set("galdr_book", id);
            Touch(id, Now(), pos, true, zdo.m_uid);
            Plugin.Log.LogInfo("Galdrabok " + id + " appeared " + (places.Count > 0 ? "near an abandoned house" : "in the Meadows") + ": " + pos.ToString("F0"));
            return true;
        }

        // ---------------------------------------------------------------- persistence

        static string FilePath(string world)
        {
            // Created under the config path if needed; invalid file-name characters become
            // underscores, so worlds differing only in those characters share one file.
            var dir = Path.Combine(Path.Combine(Paths.ConfigPath, "Galdr"), "worlds");
            Directory.CreateDirectory(dir);
            foreach (var c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
            return Path.Combine(dir, world + ".books");
        }

        /// <summary>
        /// Clears everything before reading; Pos, OnGround and Zdo are not stored, so loaded books
        /// stay off the ground until the first scan, one report interval later.
        /// </summary>
        void LoadWorld(string world)
        {
            _world = world;
            _players.Clear();
            _books.Clear();
            _scanning = false;
            _nextCheck = Time.time + ReportEvery;
            try
            {
                var path = FilePath(world);
                if (!File.Exists(path)) return;
                foreach (var line in File.ReadAllLines(path))
                {
                    // Lines are "player id base64name" and "book id seen suspect lost"; the header
                    // line matches neither branch, and names are base64 so spaces cannot break the
                    // split.
                    var t = line.Split(' ');
                    if (t.Length >= 3 && t[0] == "player")
                    {
                        long pid;
                        if (long.TryParse(t[1], out pid))
                            _players[pid] = Encoding.UTF8.GetString(Convert.FromBase64String(t[2]));
                    }
                    else if (t.Length >= 5 && t[0] == "book")
                    {
                        var r = new Rec { Id = t[1] };
                        // A failed parse leaves 0, which for Suspect means not under suspicion.
                        long.TryParse(t[2], out r.Seen);
                        long.TryParse(t[3], out r.Suspect);
                        r.Lost = t[4] == "1";
                        _books[r.Id] = r;
                    }
                }
                Plugin.Log.LogInfo("Galdrabok: world «" + world + "», players " + _players.Count + ", books tracked " + _books.Count);
            }
            catch (Exception e) { LogOnce("read", e); }
        }

        void Save()
        {
            // Cleared first, so a failed write is not retried until the next change.
            _dirty = false;
            if (string.IsNullOrEmpty(_world)) return;
            try
            {
                var sb = new StringBuilder("galdrbooks=1\n");
                foreach (var kv in _players)
                    sb.Append("player ").Append(kv.Key).Append(' ').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(kv.Value ?? ""))).Append('\n');
                foreach (var r in _books.Values)
                    sb.Append("book ").Append(r.Id).Append(' ').Append(r.Seen).Append(' ').Append(r.Suspect).Append(' ').Append(r.Lost ? "1" : "0").Append('\n');
                // The whole file is rewritten on every save.
                File.WriteAllText(FilePath(_world), sb.ToString());
            }
            catch (Exception e) { LogOnce("write", e); }
        }

        class Rec
        {
            public string Id;
            public long Seen;     // last Now() a copy of it was seen
            public long Suspect;  // when its ZDO vanished (0 = still counted)
            public bool Lost;
            /// <summary>
            /// Last known ground position; zero means unknown.
            /// </summary>
            public Vector3 Pos;
            public bool OnGround;
            /// <summary>
            /// ZDOID.None while the copy is carried or after loading from disk.
            /// </summary>
            public ZDOID Zdo;
        }
    }
}
