/*
 * Keeps hidden product dispensers invisible and fully powered. Display components are not created
 * while HiddenDispensers is creating one, or for any entity it reports as hidden. After each power
 * state update, a hidden dispenser's energyPerTick is raised to energyMax.
 */
using HarmonyLib;
using DispenserEverywhere.Core;

namespace DispenserEverywhere.Patches
{
    [HarmonyPatch(typeof(PlanetFactory))]
    internal static class PatchHiddenDisplay
    {
        [HarmonyPrefix]
        [HarmonyPatch("CreateEntityDisplayComponents")]
        internal static bool CreateEntityDisplayComponents_Prefix(PlanetFactory __instance, int entityId)
        {
            if (!ModConfig.Enabled.Value)
                return true;
            if (HiddenDispensers.IsCreatingHidden)
                return false;  // 隐藏产物配送器自身不建渲染
            if (HiddenDispensers.IsHiddenEntity(__instance, entityId))
                return false;  // 隐藏实体同样不建渲染
            return true;
        }
    }

    /// <summary>
    /// 在 SetPCState 后把隐藏配送器的 energyPerTick 强制设为 energyMax（满功率）。
    /// </summary>
    [HarmonyPatch(typeof(DispenserComponent))]
    internal static class PatchHiddenEnergy
    {
        [HarmonyPostfix]
        [HarmonyPatch("SetPCState")]
        internal static void SetPCState_Postfix(DispenserComponent __instance)
        {
            if (__instance == null || __instance.id <= 0 || __instance.energyMax <= 0)
                return;
            if (!ModConfig.Enabled.Value)
                return;
            // Runs after the game's SetPCState, so it overwrites whatever that method computed.
            // Dispensers with energyMax zero or less are left alone.
            if (HiddenDispensers.IsHiddenDispenserId(__instance))
                __instance.energyPerTick = __instance.energyMax;
        }
    }
}
