/*
 * Runs before PlanetFactory.RemoveEntityWithComponents for a virtual host entity whose storage id
 * points to an existing storage. It first lets HiddenDispensers react and swallows any exception
 * from it. Then it scans the transport dispenser pool and disconnects every live dispenser whose
 * storage or bottom storage is the host's storage. Last, it unbinds that storage in
 * VirtualStorages. All of this happens before the original method takes the host's components
 * apart.
 */
using DispenserEverywhere.Core;
using HarmonyLib;
using UnityEngine;

namespace DispenserEverywhere.Patches
{
    // 宿主实体被拆除时，把关联的虚拟配送器 / 虚拟仓储一起清掉（触发点：
    // PlanetFactory.RemoveEntityWithComponents）。
    // 不这样做会出现两类残留：
    //   1) 配送器还挂着但宿主实体池已清空；
    //   2) 宿主没了但 transport.dispenserPool 里还留着悬挂的 DispenserComponent
    //      （storage 指向已释放的仓储，后续 Precalc/IO 会读到失效对象）。
    [HarmonyPatch(typeof(PlanetFactory))]
    internal static class PatchFactoryLifecycle
    {
        // 作为 RemoveEntityWithComponents 的 *前置* 钩子，在原方法拆宿主组件
        // 之前先把挂在该宿主上的虚配送器解绑，避免后续引擎逻辑访问失效对象。
        [HarmonyPrefix]
        [HarmonyPatch("RemoveEntityWithComponents")]
        internal static void RemoveEntityWithComponents_Prefix(PlanetFactory __instance, int id)
        {
            if (!ModConfig.Enabled.Value) return;
            if (!HostKinds.IsVirtual(HostKinds.Classify(__instance, id))) return;
            if (__instance.entityPool == null || id <= 0 || id >= __instance.entityPool.Length) return;

            int storageId = __instance.entityPool[id].storageId;
            if (storageId <= 0) return;

            FactoryStorage fs = __instance.factoryStorage;
            if (fs?.storagePool == null || storageId >= fs.storagePool.Length) return;
            StorageComponent storage = fs.storagePool[storageId];
            if (storage == null) return;

            // 先通知隐藏配送器逻辑处理该宿主的拆除，
            // 随后再走兜底：从 dispenserPool 断开以本仓储为底端的虚拟配送器，并解绑 binding。
            try { HiddenDispensers.OnHostRemoving(__instance, id); } catch { }
            DispenserComponent[] pool = __instance.transport?.dispenserPool;
            if (pool != null)
            {
                // Slot 0 is skipped, and a slot counts only when its component id equals its
                // index.
                for (int i = 1; i < pool.Length; i++)
                {
                    DispenserComponent disp = pool[i];
                    if (disp == null || disp.id != i || disp.storage == null) continue;
                    StorageComponent root = disp.storage.bottomStorage ?? disp.storage;
                    if (root == storage || disp.storage == storage)
                    {
                        // The dispenser stays in the pool with no storage; only its link to the
                        // host's storage is cut.
                        disp.storage = null;
                        disp.storageId = 0;
                        Core.Log.Info("[Cleanup] 宿主 " + id + " 拆除，断开配送器 " + i);
                    }
                }
            }

            // Unbinding runs whether or not any dispenser matched.
            VirtualStorages.Unbind(storage);
        }
    }
}
