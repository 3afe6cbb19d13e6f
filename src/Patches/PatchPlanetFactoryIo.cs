/*
 * Sends PlanetFactory's storage pick and insert calls to HostInventory when the target entity is a
 * virtual host with storage. When HostInventory reports that it handled the request, the prefix
 * sets the result and returns false, so the original method is skipped. Otherwise the out values
 * are reset and the original runs as normal. IsVirtualHostEntity is the gate both prefixes share.
 */
using DispenserEverywhere.Core;
using HarmonyLib;

namespace DispenserEverywhere.Patches
{
    // 拦截：
    //   PlanetFactory.PickFromStorage    supply
    //   PlanetFactory.InsertIntoStorage  demand
    // 只对"宿主是本 mod 挂起的虚拟配送器"生效；其余实体完全走原版。
    [HarmonyPatch(typeof(PlanetFactory))]
    internal static class PatchPlanetFactoryIo
    {
        [HarmonyPrefix]
        [HarmonyPatch("PickFromStorage")]
        internal static bool PickFromStorage_Prefix(PlanetFactory __instance, int entityId, int itemId, int count, out int inc, ref int __result)
        {
            // An out parameter must be assigned before any return, including the early ones that
            // fall through to the original.
            inc = 0;
            if (!ModConfig.Enabled.Value || !ModConfig.EnableSupply.Value) return true;
            if (!IsVirtualHostEntity(__instance, entityId)) return true;

            int realCount;
            if (HostInventory.TryPick(__instance, entityId, itemId, count, out realCount, out inc))
            {
                __result = realCount;
                Core.Log.Debug("[IO] Pick host=" + entityId + " item=" + itemId + " want=" + count + " -> " + realCount);
                return false;
            }
            // Any partial value left by TryPick is dropped before the original method takes over.
            inc = 0;
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch("InsertIntoStorage")]
        internal static bool InsertIntoStorage_Prefix(PlanetFactory __instance, int entityId, int itemId, int count, int inc, out int remainInc, bool useBan, ref int __result)
        {
            // The default is the full incoming inc, which is what remains when nothing is
            // inserted.
            remainInc = inc;
            if (!ModConfig.Enabled.Value || !ModConfig.EnableDemand.Value) return true;
            if (!IsVirtualHostEntity(__instance, entityId)) return true;

            int real;
            if (HostInventory.TryInsert(__instance, entityId, itemId, count, inc, out real, out remainInc))
            {
                __result = real;
                Core.Log.Debug("[IO] Insert host=" + entityId + " item=" + itemId + " want=" + count + " -> " + real + " remainInc=" + remainInc);
                return false;
            }
            remainInc = inc;
            return true;
        }

        internal static bool IsVirtualHostEntity(PlanetFactory factory, int entityId)
        {
            if (factory == null || factory.entityPool == null) return false;
            if (entityId <= 0 || entityId >= factory.entityPool.Length) return false;
            // Entities with no storage id are turned away before classification, so a host that
            // was never given storage always takes the original path.
            if (factory.entityPool[entityId].storageId <= 0) return false;
            HostKind kind = HostKinds.Classify(factory, entityId);
            return HostKinds.IsVirtual(kind);
        }
    }
}
