/*
 * Cleans up after a dispenser is removed. The prefix records the dispenser's storage and entity id
 * while its pool slot is still valid, and Harmony passes them to the postfix. The postfix first
 * notifies HiddenDispensers. Then, if the storage is bound in VirtualStorages and no other live
 * dispenser still uses it directly or as its bottom storage, it unbinds it, removes the storage
 * component and clears the host's storage id if that id still points to it.
 */
using DispenserEverywhere.Core;
using HarmonyLib;

namespace DispenserEverywhere.Patches
{
    // 拆除配送器（RemoveDispenserComponent）时把宿主残留的虚拟 storage 也清理掉，
    // 否则宿主会变成"有存储但配送器没了"的幽灵实体，读写都会失败。
    [HarmonyPatch(typeof(PlanetTransport))]
    internal static class PatchTransportLifecycle
    {
        [HarmonyPrefix]
        [HarmonyPatch("RemoveDispenserComponent")]
        internal static void RemoveDispenserComponent_Prefix(PlanetTransport __instance, int id,
            out DispenserRemovalState __state)
        {
            // Null tells the postfix that no live dispenser was captured, so it does nothing.
            __state = null;
            if (!ModConfig.Enabled.Value) return;
            DispenserComponent[] pool = __instance.dispenserPool;
            if (pool == null || id <= 0 || id >= pool.Length) return;
            DispenserComponent disp = pool[id];
            // A slot whose component id differs from its index is free or reused, so nothing is
            // captured.
            if (disp == null || disp.id != id) return;
            __state = new DispenserRemovalState
            {
                Storage = disp.storage,
                EntityId = disp.entityId
            };
        }

        [HarmonyPostfix]
        [HarmonyPatch("RemoveDispenserComponent")]
        internal static void RemoveDispenserComponent_Postfix(PlanetTransport __instance, int id,
            DispenserRemovalState __state)
        {
            if (__state == null) return;
            PlanetFactory factory = __instance.factory;
            try
            {
                // 由本 mod 拆除时在 OnDispenserRemoved 内会命中 _removingHidden，
                // 视而不见回迁钩子；这里只处理"外部拆除"。
                HiddenDispensers.OnDispenserRemoved(factory, id, __state.EntityId, __state.Storage);
            }
            catch (System.Exception e)
            {
                Core.Log.Error("[Cleanup] 配送器 " + id + " 拆除时隐藏配送器处理异常：" + e);
            }

            if (!ModConfig.Enabled.Value) return;
            // An exception from HiddenDispensers is logged above so that this storage cleanup
            // still runs.
            StorageComponent storage = __state.Storage;
            if (storage == null) return;
            VirtualStorages.Binding binding;
            // Only storages that VirtualStorages knows about are cleaned up, and the other
            // storages are left alone.
            if (!VirtualStorages.TryGetByStorage(storage, out binding)) return;

            // 仅当宿主实体确实还是本 mod 挂起的虚拟 storage 时才删除，避免误伤真实建筑。
            if (factory == null) return;
            // 若同一宿主下已无虚拟配送器使用该虚拟 storage，则把宿主实体清空并删掉虚拟 storage。
            DispenserComponent[] pool = __instance.dispenserPool;
            if (pool != null)
            {
                // Any other live dispenser that still points at this storage keeps it alive, and
                // returning early leaves the binding, the storage and the host id untouched.
                for (int i = 1; i < pool.Length; i++)
                {
                    DispenserComponent d = pool[i];
                    if (d == null || d.id != i || d.storage == null) continue;
                    StorageComponent root = d.storage.bottomStorage ?? d.storage;
                    if (root == storage || d.storage == storage) return; // 还被别的虚拟配送器共用
                }
            }

            VirtualStorages.Unbind(storage);
            FactoryStorage fs = factory.factoryStorage;
            if (fs?.storagePool == null) return;
            // virtualSid is 0 when the binding has no storage, which skips the removal; resetting
            // the host id then only writes 0 over 0.
            int virtualSid = binding.Storage != null ? binding.Storage.id : 0;
            if (virtualSid > 0 && virtualSid < fs.storagePool.Length && fs.storagePool[virtualSid] != null)
                fs.RemoveStorageComponent(virtualSid);

            if (factory.entityPool != null && binding.HostEntityId > 0 &&
                binding.HostEntityId < factory.entityPool.Length &&
                factory.entityPool[binding.HostEntityId].storageId == virtualSid)
            {
                factory.entityPool[binding.HostEntityId].storageId = 0;
            }

            Core.Log.Info("[Cleanup] 配送器 " + id + " 拆除，回收宿主 " + binding.HostEntityId + " 的虚拟仓储 " + virtualSid);
        }

        /// <summary>
        /// A reference type is used so that null can tell the postfix there is nothing to clean up.
        /// </summary>
        internal sealed class DispenserRemovalState
        {
            public StorageComponent Storage;
            public int EntityId;
        }
    }
}
