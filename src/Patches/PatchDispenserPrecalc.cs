/*
 * Answers DispenserComponent's precalc queries from the host's own inventory when the dispenser is
 * bound in VirtualStorages. The binding supplies the factory and host entity id, HostInventory's
 * precalc methods produce the count, and the original method is skipped. An unbound dispenser, or
 * disabled supply or demand, lets the original method run.
 */
using DispenserEverywhere.Core;
using HarmonyLib;

namespace DispenserEverywhere.Patches
{
    // Precalc* 直接按 DispenserComponent 路由到宿主自己的库存，绕过 IO 队列。
    [HarmonyPatch(typeof(DispenserComponent))]
    internal static class PatchDispenserPrecalc
    {
        [HarmonyPrefix]
        [HarmonyPatch("PickFromStoragePrecalc")]
        internal static bool PickFromStoragePrecalc_Prefix(DispenserComponent __instance, int itemId, int needCnt, ref int __result)
        {
            // This value only matters when the original is skipped, since a true return lets the
            // original method set __result itself.
            __result = 0;
            if (!ModConfig.Enabled.Value || !ModConfig.EnableSupply.Value) return true;
            VirtualStorages.Binding binding;
            if (!VirtualStorages.TryGet(__instance, out binding)) return true;

            // needCnt is the amount asked for, and the result is whatever HostInventory reports
            // the host can give.
            __result = HostInventory.PrecalcPick(binding.Factory, binding.HostEntityId, itemId, needCnt);
            Core.Log.Debug("[Precalc] pick host=" + binding.HostEntityId + " item=" + itemId + " need=" + needCnt + " -> " + __result);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch("InsertIntoStoragePrecalc")]
        internal static bool InsertIntoStoragePrecalc_Prefix(DispenserComponent __instance, int itemId, int needCnt, bool useBan, ref int __result)
        {
            __result = 0;
            if (!ModConfig.Enabled.Value || !ModConfig.EnableDemand.Value) return true;
            VirtualStorages.Binding binding;
            if (!VirtualStorages.TryGet(__instance, out binding)) return true;

            __result = HostInventory.PrecalcInsert(binding.Factory, binding.HostEntityId, itemId, needCnt);
            Core.Log.Debug("[Precalc] insert host=" + binding.HostEntityId + " item=" + itemId + " need=" + needCnt + " -> " + __result);
            return false;
        }
    }
}
