/*
 * Serves as the BepInEx entry point. On Awake it loads the language data and spell definitions,
 * binds the settings, applies every Harmony patch, and creates a BookKeeper object that survives
 * scene loads. The MagicController object and the launch statistics are created only when a
 * graphics device exists. On destruction it shuts down the voice engine and removes the patches
 * made under this plugin's Harmony id.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Galdr
{
    [BepInPlugin(Guid, ModName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.galdr.voicemagic";
        public const string ModName = "Galdr";
        public const string Version = "1.0.0";

        public static Plugin Instance;
        public static ManualLogSource Log;
        public static string PluginDir;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // PluginDir is the folder that contains the plugin's own assembly.
            PluginDir = Path.GetDirectoryName(Info.Location);

            Lang.Load();
            SpellDefs.Init();
            Lang.Bind(Config);
            // GaldrConfig.Init runs before the patches are applied, so handlers that read
            // GaldrConfig.RemoveVanillaMagic find it bound.
            GaldrConfig.Init(Config);

            // The Guid is also the Harmony id that OnDestroy uses to remove exactly these patches.
            _harmony = new Harmony(Guid);
            Patches.Apply(_harmony);

            // The book keeper outlives any scene
            var bookKeeper = new GameObject("GaldrBooks");
            DontDestroyOnLoad(bookKeeper);
            bookKeeper.AddComponent<BookKeeper>();

            // On a headless run no MagicController exists, so the input and mouse hooks all see a
            // null Instance and pass input through unchanged.
            if (!IsHeadless())
            {
                var go = new GameObject(ModName);
                DontDestroyOnLoad(go);
                go.AddComponent<MagicController>();
            }
            Log.LogInfo("Galdr " + Version + " loaded");

            // Statistics only where there is a screen
            if (!IsHeadless())
            {
                Stats.OnLaunch();
            }
        }

        /// <summary>Dedicated server, batch mode, or a machine without a graphics device.</summary>
        public static bool IsHeadless()
        {
            // GraphicsDeviceType.Null is the device type Unity reports when it runs without
            // graphics.
            return Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        }

        private void OnDestroy()
        {
            // The voice engine is shut down before the patches are removed.
            if (VoiceEngine.Instance != null) VoiceEngine.Instance.Shutdown();
            // UnpatchAll with this plugin's Harmony id removes only the patches made under it.
            if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
        }
    }
}
