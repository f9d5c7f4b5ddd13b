/*
 * Loads the add-on: Awake sets up HelmetToggle from the BepInEx configuration, then applies every
 * Harmony patch in this assembly, and OnDestroy removes them. Log prefixes each message with the
 * add-on's tag.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;

namespace HelmetToggleMod
{
    internal static class Log
    {
        public static void Info(object msg) { Jotunn.Logger.LogInfo("[HelmetToggle] " + msg); }
        public static void Warn(object msg) { Jotunn.Logger.LogWarning("[HelmetToggle] " + msg); }
        public static void Error(object msg) { Jotunn.Logger.LogError("[HelmetToggle] " + msg); }
    }

    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "Garravia.HelmetToggle";
        public const string PluginName = "Helmet Toggle";
        public const string PluginVersion = "0.1.0";

        private Harmony _harmony;

        private void Awake()
        {
            // Settings are set up before patching, so hooks never run without them.
            HelmetToggle.Init(Config);
            _harmony = new Harmony(PluginGUID);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.Info(PluginName + " " + PluginVersion + " loaded.");
        }

        private void OnDestroy()
        {
            if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
        }
    }
}
