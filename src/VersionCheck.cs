/*
 * Publishes the local mod version on the local player's network object and, every five seconds,
 * compares it with each other player's published value, warning once per player. A newly seen
 * player is first recorded in Seen, and a missing value is tolerated for Grace seconds before it
 * is reported as missing or older. A matching value or a warning puts the player in Warned, after
 * which that player is never checked again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    // Does everyone carry the same version? A player property is the handshake.
    public static class VersionCheck
    {
        public const string Key = "galdr_ver";
        private const float Grace = 20f; // a peer that says nothing by now is assumed older
        private static float _next;
        private static readonly Dictionary<long, float> Seen = new Dictionary<long, float>();
        private static readonly HashSet<long> Warned = new HashSet<long>();

        public static void Tick()
        {
            if (Time.time < _next || ZNet.instance == null) return;
            // The poll runs at most once every five seconds.
            _next = Time.time + 5f;
            var me = Player.m_localPlayer;
            if (me == null) return;
            var nv = me.GetComponent<ZNetView>();
            // Written only by the owner and only when the value differs, which avoids a write on
            // every poll.
            if (nv != null && nv.IsValid() && nv.IsOwner() && nv.GetZDO().GetString(Key, "") != Plugin.Version)
                nv.GetZDO().Set(Key, Plugin.Version);
            foreach (var pl in Player.GetAllPlayers())
            {
                if (pl == null || pl == me) continue;
                var v = pl.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) continue;
                long id = pl.GetPlayerID();
                if (id == 0 || Warned.Contains(id)) continue;
                float since;
                // The first sighting only starts the grace clock. Example: a player first seen at
                // t=100 with no value is still skipped at t=115 and is reported at the first poll
                // where t−100 reaches 20.
                if (!Seen.TryGetValue(id, out since)) { Seen[id] = Time.time; continue; }
                string pv = v.GetZDO().GetString(Key, "");
                if (pv == Plugin.Version) { Warned.Add(id); continue; }
                if (pv.Length == 0 && Time.time - since < Grace) continue;
                Warned.Add(id);
                string name = pl.GetPlayerName();
                Plugin.Log.LogWarning($"Player {name} has Galdr {(pv.Length == 0 ? "(none or older than 0.8.7)" : pv)}, this client has {Plugin.Version}");
                MagicController.Msg(pv.Length == 0
                    ? Lang.F("version.missing", name, Plugin.Version)
                    : Lang.F("version.other", name, pv, Plugin.Version));
            }
        }

        public static string Others()
        {
            var me = Player.m_localPlayer;
            var parts = new List<string>();
            foreach (var pl in Player.GetAllPlayers())
            {
                if (pl == null || pl == me) continue;
                var v = pl.GetComponent<ZNetView>();
                string pv = v != null && v.IsValid() ? v.GetZDO().GetString(Key, "") : "";
                parts.Add(pl.GetPlayerName() + " = " + (pv.Length == 0 ? "?" : pv));
            }
            // Players with no value show as "?"; with no other players the result is "-".
            return parts.Count == 0 ? "-" : string.Join(", ", parts.ToArray());
        }
    }
}
