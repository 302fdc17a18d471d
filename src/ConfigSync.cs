/*
 * Lets a server's BepInEx config values replace each client's local ones while the client is
 * connected. Entries are registered when SyncedFloat or SyncedString wrappers are built. The
 * client sends a request carrying its version, the server replies with every registered entry as
 * serialized key/value strings plus its own version, and the client stores those strings as
 * overrides. The wrappers' Value reads an override when one exists and otherwise the local entry.
 * Reset drops all overrides and cached floats, returning to local values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;

namespace Galdr
{
    public static class ConfigSync
    {
        /// <summary>
        /// Filled only through Register, so every registered entry is also sent by OnRequest in
        /// this list order.
        /// </summary>
        private static readonly List<ConfigEntryBase> Entries = new();
        private static readonly Dictionary<string, string> Overrides = new();
        // parsed once per server session
        private static readonly Dictionary<string, float> FloatCache = new();

        public static bool HasServerValues => Overrides.Count > 0;

        /// <summary>
        /// A "General" section with key "Speed" gives "General/Speed", the key used both on the
        /// wire and in Overrides.
        /// </summary>
        private static string Key(ConfigEntryBase e) => e.Definition.Section + "/" + e.Definition.Key;

        public static void Register(ConfigEntryBase e) => Entries.Add(e);

        public static bool TryGetFloat(ConfigEntryBase e, out float v)
        {
            v = 0f;
            // With no overrides the caller falls back to the local value.
            if (Overrides.Count == 0) return false;
            var key = Key(e);
            if (FloatCache.TryGetValue(key, out v)) return true;
            if (!Overrides.TryGetValue(key, out var s)) return false;
            // A server string that fails to parse is not cached, so it is parsed again on every
            // call and the local value is used.
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
            // The cache is valid only while Overrides stays unchanged, which is why Reset clears
            // both.
            FloatCache[key] = v;
            return true;
        }

        public static bool TryGetString(ConfigEntryBase e, out string v)
        {
            v = null;
            // Returns false when no override exists for this key.
            return Overrides.Count > 0 && Overrides.TryGetValue(Key(e), out v);
        }

        /// How many entries differ from the defaults
        public static int ChangedFromDefault()
        {
            var changed = 0;
            foreach (var e in Entries)
            {
                try
                {
                    object def = e.DefaultValue;
                    object cur = e.BoxedValue;
                    // A server override replaces the local value in the comparison, even while the
                    // local value differs.
                    if (Overrides.Count > 0 && Overrides.TryGetValue(Key(e), out var over))
                        cur = over;
                    // Both sides are compared as floats only when both parse; otherwise, as with
                    // bools, they are compared as invariant-culture strings.
                    if (float.TryParse(Convert.ToString(def, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var df)
                        && float.TryParse(Convert.ToString(cur, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var cf))
                    {
                        // The tolerance is relative above magnitude 1: a default of 200 allows
                        // 0.02, while a default of 0.5 uses max(1, 0.5) and allows 0.0001.
                        if (Math.Abs(df - cf) > 1e-4f * Math.Max(1f, Math.Abs(df))) changed++;
                    }
                    else if (!string.Equals(Convert.ToString(def, CultureInfo.InvariantCulture), Convert.ToString(cur, CultureInfo.InvariantCulture), StringComparison.Ordinal))
                        changed++;
                }
                catch { /* broken Convert — skips the entry instead of dropping the whole count */ }
            }
            return changed;
        }

        /// On leaving the server: values back to local ones
        public static void Reset()
        {
            Overrides.Clear();
            FloatCache.Clear();
        }

        /// The client asks for balance: the host's Galdr replies with its config
        public static void RequestFromServer()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            // The server uses its own config directly and never sends itself a request.
            if (ZNet.instance.IsServer()) return; // ourselves
            const string mine = Plugin.Version;
            var pkg = new ZPackage();
            pkg.Write(mine); // let the host see the version
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "Galdr_CfgReq", pkg);
        }

        public static void OnRequest(long sender, ZPackage req)
        {
            // Only the server answers, so any other peer that gets the request does nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string theirsVer = "?";
            // A package without a version string throws on read, leaving "?".
            try { theirsVer = req.ReadString(); } catch { /* an old client with no version */ }
            const string mine = Plugin.Version;
            if (theirsVer != mine)
                Plugin.Log.LogWarning($"A player joined with Galdr {theirsVer}, the server runs {mine}");
            var pkg = new ZPackage();
            // Layout is count, then key/value pairs, then the version; OnConfig reads them in that
            // order.
            pkg.Write(Entries.Count);
            foreach (var e in Entries)
            {
                pkg.Write(Key(e));
                pkg.Write(e.GetSerializedValue());
            }
            pkg.Write(mine);
            // The reply goes only to the peer that asked.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Galdr_Cfg", pkg);
        }

        public static void OnConfig(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return; // that is our own package
            var server = ZNet.instance.GetServerPeer();
            // When no server peer is known, the sender is not checked.
            if (server != null && sender != server.m_uid)
            {
                Plugin.Log.LogWarning("Balance from a non-server peer ignored");
                return;
            }
            // Clearing first drops keys and cached floats from any earlier session before the new
            // set is stored.
            Reset();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                string key = pkg.ReadString();
                string value = pkg.ReadString();
                // A key that repeats keeps the last value.
                Overrides[key] = value;
            }
            Plugin.Log.LogInfo($"Balance received from the server: {n} values");

            string theirsVer = "?";
            try { theirsVer = pkg.ReadString(); } catch { /* an old host without version */ }
            const string mine = Plugin.Version;
            if (theirsVer != mine)
            {
                Plugin.Log.LogWarning($"Galdr version differs: server {theirsVer}, you {mine}");
                var player = Player.m_localPlayer;
                // Also shown on screen when a local player exists.
                if (player != null) player.Message(MessageHud.MessageType.Center, Lang.F("sync.version_mismatch", theirsVer, mine));
            }
        }
    }

    /// Pakiet floata jednym odwołaniem: podmiana na serwerową wartość tylko gdy ona istnieje,
    /// inaczej Value == Entry.Value.
    public class SyncedFloat
    {
        public readonly ConfigEntry<float> Entry;
        public SyncedFloat(ConfigEntry<float> entry)
        {
            Entry = entry;
            ConfigSync.Register(entry);
        }
        /// <summary>
        /// Each read looks up the override, but a parsed float is cached after its first use.
        /// </summary>
        public float Value => ConfigSync.TryGetFloat(Entry, out var v) ? v : Entry.Value;
    }

    public class SyncedString
    {
        public readonly ConfigEntry<string> Entry;
        public SyncedString(ConfigEntry<string> entry)
        {
            Entry = entry;
            ConfigSync.Register(entry);
        }
        /// <summary>
        /// A server value replaces the local one, including an empty string.
        /// </summary>
        public string Value => ConfigSync.TryGetString(Entry, out var v) ? v : Entry.Value;
    }
}
