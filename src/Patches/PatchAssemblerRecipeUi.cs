/*
 * Keeps hidden product dispenser filters in sync with an assembler's recipe. After each of three
 * recipe-setting paths it calls HiddenDispensers.OnRecipeChanged with the assembler's entity id:
 * choosing a recipe in the assembler window, pasting building parameters onto an object, and
 * applying a prebuild's parameters to a built entity. Each hook catches its own exceptions, so a
 * failed sync never interrupts the game's call. Only the window hook logs the failure, at debug
 * level.
 */
using System;
using HarmonyLib;
using DispenserEverywhere.Core;

namespace DispenserEverywhere.Patches
{
    /// <summary>
    /// 装配器在配方选择器中更换配方后，同步隐藏产物配送器的产物筛选。
    /// </summary>
    [HarmonyPatch(typeof(UIAssemblerWindow))]
    internal static class PatchAssemblerRecipeUi
    {
        [HarmonyPostfix]
        [HarmonyPatch("OnRecipePickerReturn")]
        internal static void OnRecipePickerReturn_Postfix(UIAssemblerWindow __instance)
        {
            try
            {
                if (!ModConfig.Enabled.Value || __instance == null)
                    return;
                int assemblerId = __instance.assemblerId;
                if (assemblerId <= 0)
                    return;
                PlanetFactory factory = __instance.factory;
                // Falls back to the locally loaded planet's factory when the window holds none.
                if (factory == null && GameMain.data != null)
                    factory = GameMain.data.localLoadedPlanetFactory;
                if (factory == null || factory.factorySystem == null)
                    return;

                // The window supplies an assembler id, but OnRecipeChanged takes an entity id,
                // which is read from the assembler pool.
                AssemblerComponent[] pool = factory.factorySystem.assemblerPool;
                // The id check rejects a pool slot whose stored id does not match.
                if (pool == null || assemblerId >= pool.Length || pool[assemblerId].id != assemblerId)
                    return;

                HiddenDispensers.OnRecipeChanged(factory, pool[assemblerId].entityId);
            }
            catch (Exception ex)
            {
                Log.Debug("[HiddenDispenser] UI 配方同步失败：" + ex.Message);
            }
        }
    }

    /// <summary>
    /// 建筑参数粘贴/落地到装配器时不会经过 UIAssemblerWindow 的配方选择器回调，
    /// 因此在参数落地到装配器后也同步一次隐藏产物配送器的产物筛选。
    /// </summary>
    [HarmonyPatch(typeof(BuildingParameters))]
    internal static class PatchBuildingParametersRecipe
    {
        [HarmonyPostfix]
        [HarmonyPatch("PasteToFactoryObject")]
        internal static void PasteToFactoryObject_Postfix(int objectId, PlanetFactory factory)
        {
            try
            {
                if (!ModConfig.Enabled.Value || factory == null || objectId <= 0)
                    return;
                if (objectId >= factory.entityPool.Length)
                    return;
                // Only entities with an assembler component are synced. Other pasted objects are
                // ignored.
                if (factory.entityPool[objectId].assemblerId <= 0)
                    return;
                HiddenDispensers.OnRecipeChanged(factory, objectId);
            }
            catch { }
        }

        [HarmonyPostfix]
        [HarmonyPatch("ApplyPrebuildParametersToEntity")]
        internal static void ApplyPrebuildParametersToEntity_Postfix(int entityId, PlanetFactory factory)
        {
            try
            {
                if (!ModConfig.Enabled.Value || factory == null || entityId <= 0)
                    return;
                if (entityId >= factory.entityPool.Length)
                    return;
                if (factory.entityPool[entityId].assemblerId <= 0)
                    return;
                HiddenDispensers.OnRecipeChanged(factory, entityId);
            }
            catch { }
        }
    }
}
