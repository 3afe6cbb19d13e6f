/*
 * BepInEx entry point. On Awake it binds the config, starts logging and installs every Harmony
 * patch, and on each Unity frame it drives tech registration, the hidden dispenser sync and, when
 * enabled, the dev command poller. Awake publishes the instance, the logger and the Harmony object
 * as statics for the rest of the mod. OnDestroy stops the dev harness and removes only this mod's
 * patches.
 */
using BepInEx;
using HarmonyLib;
using DispenserEverywhere.Core;
using DispenserEverywhere.Dev;
using DispenserEverywhere.Patches;

namespace DispenserEverywhere
{
    [BepInPlugin(Guid, "DispenserEverywhere", Version)]
    [BepInProcess("DSPGAME.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "quaravan.dsp.dispensereverywhere";
        public const string Version = "1.3.0";

        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource LogSource;
        internal static Harmony Harmony;

        private void Awake()
        {
            Instance = this;
            LogSource = Logger;
            // One catch covers the whole setup, so a failure leaves the later steps undone and is
            // only logged, not rethrown to BepInEx.
            try
            {
                ModConfig.Init(Config);
                Log.Init();

                Harmony = new Harmony(Guid);
                PatchRegistry.InstallAll(Harmony);

                if (ModConfig.EnableDevConsole.Value)
                    DevHarness.Init();

                Log.Info("[DispenserEverywhere] 已加载 v" + Version + "（Harmony 补丁已安装）");
            }
            catch (System.Exception ex)
            {
                Logger.LogError("[DispenserEverywhere] 初始化失败：" + ex);
            }
        }

        private void Update()
        {
            // Each per-frame call has its own try/catch, so an exception in one does not skip the
            // others. An error that repeats is logged again on every frame.
            try { FlightControlTech.EnsureRegistered(); }
            catch (System.Exception ex) { Logger.LogError("[DispenserEverywhere] FlightControlTech.EnsureRegistered 异常：" + ex); }
            try { if (ModConfig.Enabled.Value) HiddenDispensers.Update(); }
            catch (System.Exception ex) { Logger.LogError("[DispenserEverywhere] HiddenDispensers.Update 异常：" + ex); }
            if (!ModConfig.EnableDevConsole.Value)
                return;
            try { DevHarness.Tick(); }
            catch (System.Exception ex) { Logger.LogError("[DispenserEverywhere] DevHarness.Tick 异常：" + ex); }
        }

        private void OnDestroy()
        {
            try
            {
                DevHarness.Shutdown();
                // Null-conditional because Harmony stays null if Awake failed before creating it.
                Harmony?.UnpatchSelf();
            }
            catch { }
        }
    }
}
