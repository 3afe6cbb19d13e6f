/*
 * Hooks the planet transport's dispenser setup in two steps. When a dispenser component is
 * created, its host is read from the entity's connection 0. For host kinds that need a virtual
 * storage, one is ensured so that the game's following ConnectToDispenser call finds a storage.
 * After that connection, the storage's entity is classified again and the binding is registered.
 * The dispenser entity is then moved onto the host, and for assembler hosts outside an import or
 * busy phase the hidden product dispenser logic is notified.
 */
using HarmonyLib;
using DispenserEverywhere.Core;

namespace DispenserEverywhere.Patches
{
    /// <summary>
    /// 配送器创建时，若宿主属于虚拟仓储类别，先为宿主建虚拟仓储，再交给原版连接。
    /// </summary>
    [HarmonyPatch(typeof(PlanetTransport))]
    internal static class PatchCreation
    {
        [HarmonyPostfix]
        [HarmonyPatch("NewDispenserComponent")]
        internal static void NewDispenserComponent_Postfix(PlanetTransport __instance, int __result)
        {
            if (!ModConfig.Enabled.Value || __result <= 0)
                return;
            PlanetFactory f = __instance.factory;
            if (f == null)
                return;
            DispenserComponent[] pool = __instance.dispenserPool;
            if (pool == null || __result >= pool.Length)
                return;
            DispenserComponent d = pool[__result];
            // Rejects a pool slot whose stored id does not match the returned index.
            if (d == null || d.id != __result)
                return;
            f.ReadObjectConn(d.entityId, 0, out _, out int host, out _);
            // A zero or negative host is not handled here. No virtual storage is created and only
            // a debug line is logged.
            if (host <= 0)
            {
                Log.Debug("[Create] 配送器 " + __result + " 宿主暂不可用（host=" + host + "）");
                return;
            }
            HostKind kind = HostKinds.Classify(f, host);
            if (!HostKinds.IsVirtual(kind))
                return;
            StorageComponent v = VirtualStorages.EnsureFor(f, host);
            if (v != null)
                Log.Info("[Create] 配送器 " + __result + " 挂到宿主 " + host + "（" + kind + "），虚拟仓储 id=" + v.id + "；随后由原版 ConnectToDispenser 连接");
        }

        /// <summary>
        /// 原版连接后登记虚拟仓储绑定，校正配送器实体位置，
        /// 装配器族宿主再通知隐藏产物配送器。
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("ConnectToDispenser")]
        internal static void ConnectToDispenser_Postfix(PlanetTransport __instance, int dispenserId, int storageId)
        {
            if (!ModConfig.Enabled.Value)
                return;
            if (dispenserId <= 0 || storageId <= 0)
                return;
            PlanetFactory f = __instance.factory;
            FactoryStorage fs = f?.factoryStorage;
            if (fs?.storagePool == null || storageId >= fs.storagePool.Length)
                return;
            StorageComponent st = fs.storagePool[storageId];
            if (st == null || st.entityId <= 0)
                return;
            HostKind kind = HostKinds.Classify(f, st.entityId);
            if (!HostKinds.IsVirtual(kind))
                return;
            VirtualStorages.Register(f, st.entityId, kind, st);

            // Repositioning is best effort. Any exception is swallowed, so the registration above
            // still stands.
            try
            {
                int hostEntity = HostKinds.HostEntityForStorage(f, st);
                DispenserComponent dispenser = __instance.dispenserPool[dispenserId];
                if (hostEntity > 0 && dispenser != null && dispenser.id == dispenserId && dispenser.entityId > 0)
                    HostKinds.RepositionDispenserEntity(f, hostEntity, dispenser.entityId);
            }
            catch { }

            // Skipped while HiddenDispensers reports a planet import or busy state, so connections
            // made during those phases do not trigger it again.
            if (kind == HostKind.Assembler && f.planet != null
                && !HiddenDispensers.IsImporting(f.planet.id) && !HiddenDispensers.IsBusy)
            {
                HiddenDispensers.OnPhysicalDispenserConnected(f, dispenserId);
            }
        }
    }
}
