/*
 * Forwards factory lifecycle events to the linker and hidden dispenser caches. A finished build
 * goes to DispenserLinker.OnEntityBuilt with its prebuild id, a new prebuild clears any old record
 * under its id, and Import and Free reset the planet's caches. Only the two build hooks check the
 * Enabled switch. The Import and Free hooks always run, so caches are cleared even while the mod
 * is off.
 */
using System;
using HarmonyLib;
using DispenserEverywhere.Core;

namespace DispenserEverywhere.Patches
{
    [HarmonyPatch(typeof(PlanetFactory))]
    internal static class PatchFactoryBuildLifecycle
    {
        /// <summary>
        /// 建造落成后交给 DispenserLinker 补做配送器与宿主的连接。
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("AddEntityDataWithComponents")]
        internal static void AddEntityDataWithComponents_Postfix(PlanetFactory __instance, int prebuildId, int __result)
        {
            // Only a positive entity id from the game's build call is passed on.
            if (!ModConfig.Enabled.Value || __result <= 0)
                return;
            try
            {
                DispenserLinker.OnEntityBuilt(__instance, __result, prebuildId);
            }
            catch (Exception ex)
            {
                Log.Error("[Linker] OnEntityBuilt 异常：" + ex);
            }
        }

        /// <summary>新预建创建后，清掉同 id 的旧预建记录。</summary>
        [HarmonyPostfix]
        [HarmonyPatch("AddPrebuildDataWithComponents")]
        internal static void AddPrebuildDataWithComponents_Postfix(PlanetFactory __instance, int __result)
        {
            if (!ModConfig.Enabled.Value || __result <= 0)
                return;
            try
            {
                // A new prebuild can take an id that an old record still holds. Clearing that
                // record here keeps it from being matched to the new prebuild.
                DispenserLinker.ClearPrebuild(__instance.planet.id, __result);
            }
            catch { }
        }

        /// <summary>
        /// 加载存档(Import)前清空本星缓存，并通知隐藏产物配送器导入开始。
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("Import")]
        internal static void Import_Prefix(PlanetFactory __instance)
        {
            // Each cache call has its own try/catch, so a failure in one does not skip the other.
            // OnFactoryImportBegin is paired with OnFactoryImportEnd in the postfix.
            try { DispenserLinker.ClearPlanet(__instance.planet.id); }
            catch { }
            try { HiddenDispensers.OnFactoryImportBegin(__instance); }
            catch { }
        }

        /// <summary>Import 完成后通知隐藏产物配送器导入结束。</summary>
        [HarmonyPostfix]
        [HarmonyPatch("Import")]
        internal static void Import_Postfix(PlanetFactory __instance)
        {
            try { HiddenDispensers.OnFactoryImportEnd(__instance); }
            catch { }
        }

        /// <summary>Free 前清缓存（避免跨星/跨档残留的 id 误判）。</summary>
        [HarmonyPrefix]
        [HarmonyPatch("Free")]
        internal static void Free_Prefix(PlanetFactory __instance)
        {
            try { DispenserLinker.ClearPlanet(__instance.planet.id); }
            catch { }
            try { HiddenDispensers.OnFactoryFree(__instance.planet.id); }
            catch { }
        }
    }
}
