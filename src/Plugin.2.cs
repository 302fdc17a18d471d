/*
 * BepInEx entry point. Awake fills the static Instance, Log and PluginDir used across the mod. It
 * loads spell definitions, language and config settings before any Harmony patch is applied. It
 * always creates a persistent object carrying BookKeeper. MagicController is added only when the
 * instance has graphics and is not in batch mode. OnDestroy shuts down the voice engine if one
 * exists and removes every patch made under this Harmony id.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    [BepInPlugin(Guid, ModName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.galdr.voicemagic";
        public const string ModName = "Galdr";
        public const string Version = "0.7.0";

        public static Plugin Instance;
        public static ManualLogSource Log;
        public static string PluginDir;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this; Log = Logger;
            // PluginDir is the folder that holds the plugin's assembly.
            PluginDir = Path.GetDirectoryName(Info.Location);
            SpellDefs.Init();
            Lang.Bind(Config);
            GaldrConfig.Init(Config);
            // The plugin Guid doubles as the Harmony id, which UnpatchSelf uses to find this mod's
            // patches.
            _harmony = new Harmony(Guid);
            Patches.Apply(_harmony);
            var bookKeeper = new GameObject("GaldrBooks");
            DontDestroyOnLoad(bookKeeper);
            bookKeeper.AddComponent<BookKeeper>();

            if (!IsHeadless())
            {
                GameObject go = new GameObject(ModName);
                DontDestroyOnLoad(go);
                go.AddComponent<MagicController>();
            }
            Log.LogInfo(ModName + " " + Version + " загружен");
        }

        public static bool IsHeadless()
        {
            // A batch-mode run or a null graphics device counts as headless, so no MagicController
            // is created.
            return Application.isBatchMode || UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
        }

        private void OnDestroy()
        {
            if (VoiceEngine.Instance != null) VoiceEngine.Instance.Shutdown();
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }
}
