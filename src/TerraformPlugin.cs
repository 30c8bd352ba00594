/*
 * Starts the mod: it loads the config, starts server sync, applies every Harmony patch in this
 * assembly, and sends its own log through a level filter to the plugin logger.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Terraform.Configs;
using Terraform.Network;

namespace Terraform
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class TerraformPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.talmelin.Terraform";
        public const string ModName = "Terraform";
        public const string Version = "0.1.0";

        internal static ManualLogSource Log = null!;
        private Harmony _harmony = null!;

        private void Awake()
        {
            ModConfig.Init(Config);
            ServerSync.Init();

            // Log stays null until this line, so code run by the two Init calls above cannot log
            // through it.
            Log = new ManualLogSource(ModName);
            Log.LogEvent += (_, e) =>
            {
                if (ShouldShow(e.Level))
                    Logger.Log(e.Level, e.Data);
            };

            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();

            Log.LogInfo($"{ModName} {Version} loaded.");
        }

        /// <summary>
        /// LogLevel is a flag set; with debug off, a Warning is dropped, while any level that
        /// includes Error or Fatal still passes.
        /// </summary>
        private static bool ShouldShow(LogLevel level) =>
            ModConfig.DebugMode.Value || (level & (LogLevel.Fatal | LogLevel.Error)) != 0;

        private void OnDestroy() => _harmony?.UnpatchSelf();
    }
}
