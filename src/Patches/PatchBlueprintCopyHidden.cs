/*
 * Strips hidden dispensers from a blueprint copy by hooking the copy tool just before it builds
 * the blueprint data. It takes the tool's factory, or the locally loaded planet factory if the
 * tool has none, and asks HiddenDispensers for the hidden entity ids on that planet. It then
 * removes each of those ids from the tool's selection set, and nothing is added back afterwards.
 * Any exception is logged at debug level and swallowed, so the copy goes on as the game would do
 * it.
 */
using System.Collections.Generic;
using DispenserEverywhere.Core;
using HarmonyLib;

namespace DispenserEverywhere.Patches
{
    // 蓝图复制（BuildTool_BlueprintCopy.GenerateBlueprintData）会把
    // selectedObjIds 里每个条目写进蓝图数据。
    // 隐藏配送器若不剔除，粘贴目标处就会凭空冒出一台配送器。
    // 做法：在 GenerateBlueprintData 之前把隐藏配送器 entity id 从
    // selectedObjIds 里 Remove，复制完不再 Add 回去。
    [HarmonyPatch(typeof(BuildTool_BlueprintCopy))]
    internal static class PatchBlueprintCopyHidden
    {
        /// <summary>
        /// This scratch list is shared by every call and is cleared before each collection, so ids
        /// from an earlier copy never carry over.
        /// </summary>
        private static readonly List<int> TempHidden = new List<int>();

        [HarmonyPrefix]
        [HarmonyPatch("GenerateBlueprintData")]
        internal static void GenerateBlueprintData_Prefix(BuildTool_BlueprintCopy __instance)
        {
            if (!ModConfig.Enabled.Value) return;
            try
            {
                HashSet<int> ids = __instance.selectedObjIds;
                if (ids == null || ids.Count == 0) return;

                PlanetFactory factory = __instance.factory;
                if (factory == null && GameMain.data != null)
                    factory = GameMain.data.localLoadedPlanetFactory;
                if (factory == null || factory.planet == null) return;

                TempHidden.Clear();
                HiddenDispensers.CollectHiddenEntityIds(factory.planet.id, TempHidden);
                if (TempHidden.Count == 0) return;

                int removed = 0;
                for (int i = 0; i < TempHidden.Count; i++)
                {
                    // HashSet.Remove returns false for ids that were not selected, so only dropped
                    // ids are counted; for example, 3 hidden dispensers with 1 of them selected
                    // gives removed = 1.
                    if (ids.Remove(TempHidden[i])) removed++;
                }
                if (removed > 0)
                    Log.Info(string.Format("[HiddenDispenser] 蓝图复制排除隐藏配送器 {0} 台", removed));
            }
            catch (System.Exception e)
            {
                Log.Debug("[HiddenDispenser] 蓝图复制排除失败：" + e.Message);
            }
        }
    }
}
