/*
 * Keeps one extra dispenser entity with no world object beside each assembler host that has a
 * physical dispenser, connects it to the host's virtual storage in supply mode, and sets its
 * filters to the products of the host's recipe. Most hooks only add packed keys to PendingEnsure
 * and PendingSync, and Update takes up to 32 keys from each set per call and runs EnsureFor or
 * SyncProducts on them, while the removal hooks delete at once. Two dictionaries map host to
 * hidden entity and back, both keyed by planet id in the high 32 bits and entity id in the low 32
 * bits. The unregister helpers clear both directions together with pending keys.
 * OnFactoryImportBegin wipes a planet's state and OnFactoryImportEnd rebuilds it from the loaded
 * dispenser pool, so Begin has to run before End.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DispenserEverywhere.Core
{
    /// <summary>
    /// 隐藏产物配送器：为每台已有实体配送器的造物机额外创建一台隐藏配送器，
    /// 连接该造物机的虚拟仓储，并把筛选设为宿主当前产物，由运输机把产物运出。
    ///
    /// 隐藏配送器与宿主造物机的联动：
    ///   - 仓储连接：创建后立即连接虚拟仓储；
    ///   - 产物同步：配方变化或读档后，把筛选覆盖为宿主当前产物
    ///     （无配方则清空筛选）；
    ///   - 生命周期：造物机或其实体配送器被拆除、工厂销毁时同步删除/注销隐藏配送器。
    /// </summary>
    internal static class HiddenDispensers
    {
        /// <summary>
        /// Prototype id given to each hidden entity; it is also looked up in LDB.items for the
        /// model index, and EnsureFor stops with a warning if that lookup returns null.
        /// </summary>
        private const int DispenserItemId = 2107;
        /// <summary>
        /// Caps how many keys Update takes from each pending set per call.
        /// </summary>
        private const int MaxEntitiesPerFrame = 32;

        // (planetId, hostEntityId) -> hiddenEntityId
        private static readonly Dictionary<long, int> HiddenByHost = new Dictionary<long, int>();

        // 逆向查找：(planetId, hiddenEntityId) -> hostEntityId
        private static readonly Dictionary<long, int> HostByHiddenEntity = new Dictionary<long, int>();

        // 延迟队列：不立刻处理，避免逐台造物机触发创建/同步；
        // 在 Update 中分帧统一建立并同步隐藏配送器。
        private static readonly HashSet<long> PendingEnsure = new HashSet<long>();
        private static readonly HashSet<long> PendingSync = new HashSet<long>();

        /// <summary>
        /// Cache of factories by planet id, filled by the hooks and by the fallback scan in
        /// ResolveFactory, and emptied per planet in OnFactoryFree.
        /// </summary>
        private static readonly Dictionary<int, PlanetFactory> Factories = new Dictionary<int, PlanetFactory>();
        private static readonly HashSet<int> ImportingPlanets = new HashSet<int>();
        private static readonly HashSet<int> ImportDirtyPlanets = new HashSet<int>();

        // 递归保护：我们自己创建/连接/删除隐藏配送器时不触发钩子副作用
        private static bool _creatingHidden;
        /// <summary>
        /// Set only around ConnectToDispenser in EnsureFor, where the previous value is restored
        /// instead of being forced to false.
        /// </summary>
        private static bool _connectingHidden;
        /// <summary>
        /// Raised by RemoveForHost and SafeRemoveEntity while they delete an entity, and checked by
        /// OnDispenserRemoved so that deleting a hidden dispenser is not handled as a physical
        /// removal.
        /// </summary>
        private static bool _removingHidden;

        internal static bool IsCreatingHidden { get { return _creatingHidden; } }
        /// <summary>
        /// True while any of the three guard flags is set, which covers the class's own create,
        /// connect and remove calls.
        /// </summary>
        internal static bool IsBusy { get { return _creatingHidden || _connectingHidden || _removingHidden; } }
        internal static bool IsImporting(int planetId) { return ImportingPlanets.Contains(planetId); }

        /// <summary>
        /// Requires both the master switch and the hidden dispenser switch; creation and queueing
        /// paths check this, while the removal paths and Update check only the master switch.
        /// </summary>
        private static bool FeatureEnabled
        {
            get
            {
                return ModConfig.Enabled.Value && ModConfig.EnableHiddenProductDispenser.Value;
            }
        }

        /// <summary>
        /// Puts the planet id in the high 32 bits and the entity id, cast to uint so that a
        /// negative id cannot sign-extend over the planet bits, in the low 32 bits. For example,
        /// planet 3 and entity 5 give 3·2^32 + 5 = 12884901893.
        /// </summary>
        private static long HostKey(int planetId, int hostEntityId)
        {
            return ((long)planetId << 32) | (uint)hostEntityId;
        }

        /// <summary>
        /// Same packing as HostKey, used for the reverse map that is keyed by hidden entity id.
        /// </summary>
        private static long EntityKey(int planetId, int entityId)
        {
            return ((long)planetId << 32) | (uint)entityId;
        }

        /// <summary>判断一个实体 ID 是否为本模组创建的隐藏配送器。</summary>
        internal static bool IsHiddenEntity(PlanetFactory factory, int entityId)
        {
            // Checks only the reverse map, so an entity counts as hidden while its registration
            // exists, whether or not the entity is still live.
            if (factory == null || factory.planet == null || entityId <= 0) return false;
            return HostByHiddenEntity.ContainsKey(EntityKey(factory.planet.id, entityId));
        }

        /// <summary>判断一个 DispenserComponent.id 是否为本模组创建的隐藏配送器。</summary>
        internal static bool IsHiddenDispenserId(DispenserComponent dispenser)
        {
            // Scans every registered hidden entity on every planet and decodes each key back into
            // a planet id and an entity id. A match counts only on the planet whose dispenser pool
            // holds this very component, so an equal id on another planet is not hidden.
            int dispenserId = dispenser != null ? dispenser.id : 0;
            if (dispenserId <= 0) return false;
            foreach (KeyValuePair<long, int> kv in HostByHiddenEntity)
            {
                long key = kv.Key;
                int hiddenId = (int)(key & uint.MaxValue);
                int planetId = (int)(key >> 32);
                PlanetFactory f = ResolveFactory(planetId);
                // Skips planets whose factory cannot be resolved and ids outside the pool, so a
                // stale registration never indexes out of range.
                if (f == null || hiddenId <= 0 || hiddenId >= f.entityPool.Length) continue;
                // The pool slot must still hold this entity, meaning its id equals its index;
                // otherwise the registration is stale and skipped.
                if (f.entityPool[hiddenId].id != hiddenId) continue;
                if (f.entityPool[hiddenId].dispenserId == dispenserId && f.transport.dispenserPool[dispenserId] == dispenser) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when the factory has no planet or the host has no registration; a registered
        /// id is returned without checking that the entity is live.
        /// </summary>
        internal static int HiddenEntityForHost(PlanetFactory factory, int hostEntityId)
        {
            if (factory == null || factory.planet == null) return 0;
            int hidden;
            return HiddenByHost.TryGetValue(HostKey(factory.planet.id, hostEntityId), out hidden) ? hidden : 0;
        }

        /// <summary>
        /// Appends the hidden entity ids, which are the map values, for every host on the given
        /// planet; the list is not cleared first, and a null list is ignored.
        /// </summary>
        internal static void CollectHiddenEntityIds(int planetId, List<int> target)
        {
            if (target == null) return;
            foreach (KeyValuePair<long, int> kv in HiddenByHost)
            {
                if ((int)(kv.Key >> 32) == planetId) target.Add(kv.Value);
            }
        }

        // ---------------------------------------------------------------
        // 诊断
        // ---------------------------------------------------------------

        internal static string DumpAll(PlanetFactory factory)
        {
            // Builds one DebugInfo line per host registered on this planet, or a single note when
            // there are none.
            if (factory == null || factory.planet == null) return "no factory";
            int planetId = factory.planet.id;
            var sb = new System.Text.StringBuilder();
            int n = 0;
            foreach (var kv in HiddenByHost)
            {
                if ((int)(kv.Key >> 32) != planetId) continue;
                int hostId = (int)(kv.Key & uint.MaxValue);
                n++;
                sb.AppendLine(DebugInfo(factory, hostId));
            }
            if (n == 0) sb.AppendLine("本星球没有隐藏配送器");
            return sb.ToString();
        }

        /// <summary>
        /// Runs EnsureFor at once instead of queueing, and returns the hidden entity id or 0.
        /// </summary>
        internal static int ForceEnsure(PlanetFactory factory, int hostEntityId)
        {
            return EnsureFor(factory, hostEntityId);
        }

        /// <summary>
        /// Tells apart four cases: no registration, a registration whose pool slot no longer holds
        /// that id, a missing dispenser component, and a full state dump.
        /// </summary>
        internal static string DebugInfo(PlanetFactory factory, int hostEntityId)
        {
            if (factory == null) return "no factory";
            int planetId = factory.planet != null ? factory.planet.id : 0;
            long key = HostKey(planetId, hostEntityId);

            int hidden;
            if (!HiddenByHost.TryGetValue(key, out hidden))
            {
                return "host " + hostEntityId + " 无隐藏配送器";
            }
            if (hidden <= 0 || hidden >= factory.entityPool.Length || factory.entityPool[hidden].id != hidden)
            {
                return "host " + hostEntityId + " 注册的隐藏实体 " + hidden + " 已失效";
            }
            EntityData e = factory.entityPool[hidden];
            // When transport is missing or the entity has no dispenser id, d stays null and the
            // missing-component message is returned.
            DispenserComponent d = (factory.transport != null && e.dispenserId > 0)
                ? factory.transport.dispenserPool[e.dispenserId] : null;
            if (d == null)
            {
                return "hidden entity=" + hidden + " dispenserId=" + e.dispenserId + " 组件缺失";
            }
            // MD side filters for display
            int[] sideFilters = MultipleDeliveryBridge.GetSideFilters(planetId, d.id);
            // Reads indices 0 to 4, the five side slots that SyncProducts writes.
            string sideStr = sideFilters == null ? "n/a"
                : sideFilters[0] + "," + sideFilters[1] + "," + sideFilters[2] + "," + sideFilters[3] + "," + sideFilters[4];
            return "hidden entity=" + hidden + " dispenser=" + d.id
                + " storageId=" + d.storageId + " storage=" + (d.storage != null ? d.storage.id.ToString() : "null")
                + " mode=" + d.storageMode + " playerMode=" + d.playerMode
                + " filter=" + d.filter + " side=[" + sideStr + "]"
                + " couriers=" + d.idleCourierCount + "/auto=" + d.courierAutoReplenish
                + " energy=" + d.energy + "/" + d.energyMax + " energyPerTick=" + d.energyPerTick
                + " pcId=" + d.pcId
                + " modelId=" + e.modelId + " colliderId=" + e.colliderId + " mmblockId=" + e.mmblockId
                + " pos=" + e.pos.ToString("F2");
        }

        // ---------------------------------------------------------------
        // 生命周期钩子（由 Harmony 补丁调用）
        // ---------------------------------------------------------------

        internal static void OnFactoryImportBegin(PlanetFactory factory)
        {
            // Factories without a planet are ignored, since every key needs a planet id.
            if (factory == null || factory.planet == null) return;
            int planetId = factory.planet.id;
            ImportingPlanets.Add(planetId);
            ImportDirtyPlanets.Add(planetId);
            // Drops every registration and pending key for the planet before the load, so mappings
            // from before the load cannot survive; OnFactoryImportEnd then registers again from
            // the loaded dispenser pool.
            ClearPlanet(planetId);
            Factories[planetId] = factory;
        }

        /// <summary>
        /// Walks the live dispensers and keeps those whose storage resolves to a live assembler
        /// host. It then splits them by whether their entity has an object connection: physical
        /// ones queue an ensure for the host, and the others are registered as that host's hidden
        /// dispenser and queued for sync.
        /// </summary>
        internal static void OnFactoryImportEnd(PlanetFactory factory)
        {
            if (factory == null || factory.planet == null) return;
            int planetId = factory.planet.id;
            ImportingPlanets.Remove(planetId);
            Factories[planetId] = factory;

            // 读档后：实体配送器的宿主登记待补建；无实体对象的配送器视为隐藏配送器重新注册并待同步。
            DispenserComponent[] dps = factory.transport != null ? factory.transport.dispenserPool : null;
            if (dps == null) return;
            // Slot 0 is skipped, and the loop stops at the cursor or at the array length,
            // whichever is smaller.
            int dpCursor = factory.transport.dispenserCursor;
            int hiddenRegistered = 0;
            for (int i = 1; i < dpCursor && i < dps.Length; ++i)
            {
                DispenserComponent d = dps[i];
                // A slot whose component id differs from its index is treated as free.
                if (d == null || d.id != i) continue;
                StorageComponent storage = d.storage;
                if (storage == null) continue;
                // The host id comes from the bottom storage's entity when a bottom storage is set,
                // and otherwise from the storage's own entity.
                int hostId = (storage.bottomStorage != null ? storage.bottomStorage : storage).entityId;
                // Dispensers whose host id is out of range or whose host slot holds another id are
                // skipped.
                if (hostId <= 0 || hostId >= factory.entityPool.Length || factory.entityPool[hostId].id != hostId) continue;
                // Dispensers on hosts that are not assemblers are ignored entirely.
                if (HostKinds.Classify(factory, hostId) != HostKind.Assembler) continue;

                int physicalEntity = d.entityId;
                bool isPhysical = false;
                if (physicalEntity > 0 && physicalEntity < factory.entityPool.Length && factory.entityPool[physicalEntity].id == physicalEntity)
                {
                    // A positive object id read from connection slot 0 marks the dispenser as
                    // physical; FindPhysicalDispenser applies the same test.
                    factory.ReadObjectConn(physicalEntity, 0, out _, out int physicalObj, out _);
                    isPhysical = physicalObj > 0;
                }
                if (isPhysical)
                {
                    // Physical dispensers only queue their host here; EnsureFor decides later
                    // whether a hidden dispenser still has to be created.
                    PendingEnsure.Add(HostKey(planetId, hostId));
                }
                else
                {
                    long key = HostKey(planetId, hostId);
                    // When two object-less dispensers share a host, the one registered first is
                    // kept and the later one is only logged.
                    if (HiddenByHost.TryGetValue(key, out int existing) && existing != physicalEntity)
                    {
                        Log.Warn("[HiddenDispenser] 宿主 " + hostId + " 存在多台隐藏配送器（" + existing + "," + physicalEntity + "），保留 " + existing);
                    }
                    else
                    {
                        // Both directions are written together, so lookups by host and by hidden
                        // entity stay consistent.
                        HiddenByHost[key] = physicalEntity;
                        HostByHiddenEntity[EntityKey(planetId, physicalEntity)] = hostId;
                        hiddenRegistered++;
                    }
                    // Queued in both branches, so the kept hidden dispenser gets filters derived
                    // from the recipe that was loaded.
                    PendingSync.Add(key);
                }
            }
            ImportDirtyPlanets.Remove(planetId);
            // hiddenRegistered counts only the dispensers newly registered here, while the queue
            // sizes cover all planets.
            Log.Info("[HiddenDispenser] 读档重建：隐藏 " + hiddenRegistered + " 台，待补建/同步队列 " + PendingEnsure.Count + "/" + PendingSync.Count);
        }

        /// <summary>
        /// Forgets everything tied to the planet, including the cached factory, so a later
        /// ResolveFactory call has to scan GameMain.data again.
        /// </summary>
        internal static void OnFactoryFree(int planetId)
        {
            ClearPlanet(planetId);
            Factories.Remove(planetId);
            ImportingPlanets.Remove(planetId);
        }

        /// <summary>
        /// 物理配送器完成连接：登记该造物机，待补建隐藏配送器并同步产物筛选。
        /// </summary>
        internal static void OnPhysicalDispenserConnected(PlanetFactory factory, int dispenserId)
        {
            // Needs the feature switches and a live dispenser attached to a storage that resolves
            // to an assembler host.
            if (!FeatureEnabled || factory == null || factory.planet == null) return;
            DispenserComponent[] dps = factory.transport != null ? factory.transport.dispenserPool : null;
            if (dps == null || dispenserId <= 0 || dispenserId >= dps.Length) return;
            DispenserComponent d = dps[dispenserId];
            if (d == null || d.id != dispenserId || d.storage == null) return;
            int hostId = (d.storage.bottomStorage != null ? d.storage.bottomStorage : d.storage).entityId;
            if (hostId <= 0) return;
            if (HostKinds.Classify(factory, hostId) != HostKind.Assembler) return;

            int planetId = factory.planet.id;
            Factories[planetId] = factory;
            // Queues both an ensure and a sync. Update runs ensures before syncs, and EnsureFor
            // also syncs a hidden dispenser that already exists, so the filters get refreshed
            // either way.
            PendingEnsure.Add(HostKey(planetId, hostId));
            PendingSync.Add(HostKey(planetId, hostId));
        }

        /// <summary>配方/产物变化：把变更收集进队列（实际同步在 Update 中执行）。</summary>
        internal static void OnRecipeChanged(PlanetFactory factory, int assemblerEntityId)
        {
            // Only live entities that have an assembler component are considered.
            if (!FeatureEnabled || factory == null || factory.planet == null) return;
            if (assemblerEntityId <= 0
                || assemblerEntityId >= factory.entityPool.Length) return;
            if (factory.entityPool[assemblerEntityId].id != assemblerEntityId) return;
            if (factory.entityPool[assemblerEntityId].assemblerId <= 0) return;
            int planetId = factory.planet.id;
            Factories[planetId] = factory;
            long key = HostKey(planetId, assemblerEntityId);
            // Hosts without a hidden dispenser are not queued here; their creation goes through
            // the ensure queue instead.
            if (HiddenByHost.ContainsKey(key)) PendingSync.Add(key);
        }

        /// <summary>配送器被移除时调用：隐藏配送器则注销；宿主造物机的实体配送器则同步删除其隐藏配送器。</summary>
        internal static void OnDispenserRemoved(PlanetFactory factory, int dispenserId, int removedEntityId, StorageComponent storage)
        {
            // Checks only the master switch, not the feature switch, so removal cleanup still runs
            // after the hidden dispenser feature has been turned off.
            if (!ModConfig.Enabled.Value || factory == null || factory.planet == null) return;
            int planetId = factory.planet.id;
            // First case: the removed entity is itself a registered hidden dispenser, so only the
            // maps are cleaned and nothing else is deleted.
            if (removedEntityId > 0)
            {
                long entityKey = EntityKey(planetId, removedEntityId);
                int hostId;
                if (HostByHiddenEntity.TryGetValue(entityKey, out hostId))
                {
                    UnregisterByEntity(entityKey, hostId);
                    Log.Info("[HiddenDispenser] 隐藏配送器 entity=" + removedEntityId + " 已移除（注销）");
                    return;
                }
            }
            // RemoveForHost unregisters before it deletes, so for its own deletion the lookup
            // above misses, and this flag keeps the hidden dispenser from being treated as a
            // removed physical dispenser.
            if (_removingHidden) return;

            // Second case: a physical dispenser on an assembler was removed, so the host's hidden
            // dispenser is deleted along with it.
            int hostEntityId = 0;
            if (storage != null)
                hostEntityId = (storage.bottomStorage != null ? storage.bottomStorage : storage).entityId;
            if (hostEntityId <= 0) return;
            if (HostKinds.Classify(factory, hostEntityId) != HostKind.Assembler) return;
            RemoveForHost(factory, hostEntityId);
        }

        /// <summary>宿主造物机即将被移除时调用：同步删除隐藏配送器。</summary>
        internal static void OnHostRemoving(PlanetFactory factory, int hostEntityId)
        {
            // RemoveForHost does nothing when the host has no registration.
            if (!ModConfig.Enabled.Value || factory == null) return;
            RemoveForHost(factory, hostEntityId);
        }

        // ---------------------------------------------------------------
        // 按帧处理延迟队列
        // ---------------------------------------------------------------
        internal static void Update()
        {
            // Only the master switch is checked here; EnsureFor returns 0 when the feature switch
            // is off, but SyncProducts still runs for hosts that are registered.
            if (!ModConfig.Enabled.Value) return;
            if (PendingEnsure.Count == 0 && PendingSync.Count == 0) return;

            // Ensures run before syncs, so a key queued in both sets gets its hidden dispenser
            // created, synced by EnsureFor, and synced again below in the same call.
            if (PendingEnsure.Count > 0)
            {
                // 收集的键为 planetId(高 32 位) | hostEntityId(低 32 位)
                long[] keys = new long[Math.Min(PendingEnsure.Count, MaxEntitiesPerFrame)];
                int n = 0;
                foreach (long k in PendingEnsure)
                {
                    keys[n++] = k;
                    if (n >= keys.Length) break;
                }
                // Each key leaves the set before it is processed, so a key whose factory is
                // unresolved or whose work throws is dropped and not retried.
                for (int i = 0; i < n; ++i)
                {
                    PendingEnsure.Remove(keys[i]);
                    int planetId = (int)(keys[i] >> 32);
                    int hostId = (int)(keys[i] & uint.MaxValue);
                    PlanetFactory f = ResolveFactory(planetId);
                    if (f == null) continue;
                    // Exceptions are caught per key, so one failing host does not stop the rest of
                    // the batch.
                    try { EnsureFor(f, hostId); }
                    catch (Exception e) { Log.Error("[HiddenDispenser] 创建隐藏配送器失败 host=" + hostId + "：" + e); }
                }
            }

            if (PendingSync.Count > 0)
            {
                // Batched like the ensure queue but capped separately, so one call can handle up
                // to 64 keys in total.
                long[] keys = new long[Math.Min(PendingSync.Count, MaxEntitiesPerFrame)];
                int n = 0;
                foreach (long k in PendingSync)
                {
                    keys[n++] = k;
                    if (n >= keys.Length) break;
                }
                for (int i = 0; i < n; ++i)
                {
                    PendingSync.Remove(keys[i]);
                    int planetId = (int)(keys[i] >> 32);
                    int hostId = (int)(keys[i] & uint.MaxValue);
                    PlanetFactory f = ResolveFactory(planetId);
                    if (f == null) continue;
                    try { SyncProducts(f, hostId); }
                    catch (Exception e) { Log.Error("[HiddenDispenser] 同步产物筛选失败 host=" + hostId + "：" + e); }
                }
            }
        }

        // ---------------------------------------------------------------
        // 核心逻辑
        // ---------------------------------------------------------------

        /// <summary>为一台造物机创建（如仍不存在）隐藏配送器，并同步其产物筛选。</summary>
        private static int EnsureFor(PlanetFactory factory, int hostEntityId)
        {
            // Returns the hidden entity id, or 0 when nothing exists or nothing could be created;
            // the host has to be a live assembler.
            if (!FeatureEnabled || factory == null || factory.planet == null) return 0;
            if (hostEntityId <= 0 || hostEntityId >= factory.entityPool.Length
                || factory.entityPool[hostEntityId].id != hostEntityId) return 0;
            if (HostKinds.Classify(factory, hostEntityId) != HostKind.Assembler) return 0;

            int planetId = factory.planet.id;
            long key = HostKey(planetId, hostEntityId);
            int hidden;
            // An existing registration is reused only while its entity is live and still has a
            // dispenser; otherwise it is unregistered and creation continues.
            if (HiddenByHost.TryGetValue(key, out hidden))
            {
                if (IsEntityAlive(factory, hidden) && factory.entityPool[hidden].dispenserId > 0)
                {
                    SyncProducts(factory, hostEntityId);
                    return hidden;
                }
                UnregisterByHost(key); // 残留失效
            }

            // The virtual storage has to exist first because the new dispenser is connected to it;
            // a null result stops before any entity is created.
            StorageComponent storage = VirtualStorages.EnsureFor(factory, hostEntityId);
            if (storage == null) return 0;

            // A hidden dispenser is only created next to a physical one that shares the same
            // storage.
            int physicalDispenserId = FindPhysicalDispenser(factory, hostEntityId, storage);
            if (physicalDispenserId <= 0)
            {
                // 宿主还没有实体配送器时不创建，待实体配送器连接后再补建。
                Log.Debug("[HiddenDispenser] 宿主 " + hostEntityId + " 还没有实体配送器，暂不创建隐藏配送器");
                return 0;
            }

            // 创建一台配送器型号的新实体。
            ItemProto dispenserItem = LDB.items.Select(DispenserItemId);
            if (dispenserItem == null)
            {
                Log.Warn("[HiddenDispenser] 找不到配送器物品 " + DispenserItemId);
                return 0;
            }

            // 位置与朝向使用宿主的放置点。
            HostKinds.Placement placement = HostKinds.GetPlacement(factory, hostEntityId, 0f);
            EntityData hiddenData = new EntityData();
            hiddenData.protoId = DispenserItemId;
            hiddenData.modelIndex = (short)dispenserItem.ModelIndex;
            hiddenData.pos = placement.Position;
            hiddenData.rot = placement.Rotation;
            hiddenData.alt = hiddenData.pos.magnitude;
            hiddenData.localized = true;

            int newEntityId;
            // The flag is set only for the AddEntityDataWithComponents call, and the finally block
            // clears it even if the call throws.
            _creatingHidden = true;
            try
            {
                newEntityId = factory.AddEntityDataWithComponents(hiddenData, 0);
            }
            catch (Exception e)
            {
                Log.Error("[HiddenDispenser] AddEntityDataWithComponents 异常：" + e);
                return 0;
            }
            finally
            {
                _creatingHidden = false;
            }
            // A non-positive id means no entity was added.
            if (newEntityId <= 0) return 0;

            EntityData newEntity = factory.entityPool[newEntityId];
            // The entity has to exist and carry a dispenser component; otherwise it is removed
            // again, so no half-built entity remains.
            if (newEntity.id != newEntityId || newEntity.dispenserId <= 0)
            {
                Log.Warn("[HiddenDispenser] 实体 " + newEntityId + " 未创建出 dispenser 组件（dispenserId=" + newEntity.dispenserId + "），回滚");
                SafeRemoveEntity(factory, newEntityId);
                return 0;
            }

            DispenserComponent dispenser = factory.transport.dispenserPool[newEntity.dispenserId];

            // Marks the connection as the class's own for anything that checks IsBusy; the earlier
            // value comes back in finally.
            bool prevConnecting = _connectingHidden;
            _connectingHidden = true;
            try { factory.transport.ConnectToDispenser(dispenser.id, storage.id); }
            finally { _connectingHidden = prevConnecting; }

            // Success is judged by the component's storage reference after the call, since no
            // return value is read.
            if (dispenser.storage == null)
            {
                // 连接失败 -> 回滚，避免遗留一台无仓储的“空壳配送器”
                Log.Warn("[HiddenDispenser] 隐藏配送器 " + dispenser.id + " 连接虚拟仓储 " + storage.id + " 失败，回滚");
                SafeRemoveEntity(factory, newEntityId);
                return 0;
            }

            // 强制：仓储供应模式，玩家收发均开启
            dispenser.storageMode = EStorageDeliveryMode.Supply;
            dispenser.playerMode = EPlayerDeliveryMode.Both;
            // 自动补充运输机，并装满额定数量的空闲运输机。
            dispenser.courierAutoReplenish = true;
            // Fallback courier count, replaced when the prefab is found and reports a positive
            // dispenserMaxCourierCount.
            int couriers = 10;
            PrefabDesc pd = HostKinds.PrefabDescByModelIndexSafe(newEntity.modelIndex);
            if (pd != null && pd.dispenserMaxCourierCount > 0) couriers = pd.dispenserMaxCourierCount;
            dispenser.idleCourierCount = couriers;
            // 初始能量清零。
            dispenser.energy = 0;

            // Registration comes only after every failure path above has returned, so a
            // rolled-back entity never stays in the maps.
            HiddenByHost[key] = newEntityId;
            HostByHiddenEntity[EntityKey(planetId, newEntityId)] = hostEntityId;
            Factories[planetId] = factory;

            Log.Info("[HiddenDispenser] 宿主 " + hostEntityId + "（" + factory.entityPool[hostEntityId].protoId
                     + "） 创建隐藏产物配送器 entity=" + newEntityId + " dispenser=" + dispenser.id + " storage=" + storage.id + " couriers=" + couriers);

            // The filters are set here at once instead of waiting for the sync queue.
            SyncProducts(factory, hostEntityId);
            return newEntityId;
        }

        /// <summary>
        /// Returns true whenever a registration existed, even if the entity was already gone or the
        /// deletion threw; the maps are cleared before deletion in every case.
        /// </summary>
        internal static bool RemoveForHost(PlanetFactory factory, int hostEntityId)
        {
            if (factory == null || factory.planet == null) return false;
            long key = HostKey(factory.planet.id, hostEntityId);
            int hidden;
            if (!HiddenByHost.TryGetValue(key, out hidden)) return false;

            // Unregistering first means that if OnDispenserRemoved runs for this deletion, it
            // finds no reverse entry and reaches the _removingHidden check.
            UnregisterByHost(key);
            if (!IsEntityAlive(factory, hidden))
            {
                Log.Debug("[HiddenDispenser] 宿主 " + hostEntityId + " 的隐藏实体 " + hidden + " 已不存在，仅清理注册");
                return true;
            }

            _removingHidden = true;
            try
            {
                factory.RemoveEntityWithComponents(hidden, false);
                Log.Info("[HiddenDispenser] 宿主 " + hostEntityId + " 的隐藏产物配送器 entity=" + hidden + " 已同步删除");
            }
            catch (Exception e)
            {
                Log.Error("[HiddenDispenser] 删除隐藏配送器 entity=" + hidden + " 异常：" + e);
            }
            finally
            {
                _removingHidden = false;
            }
            return true;
        }

        /// <summary>
        /// When the host has no registration, or the sync drops a stale one, this queues an ensure
        /// and returns 0; otherwise it syncs at once.
        /// </summary>
        internal static int ForceSync(PlanetFactory factory, int hostEntityId)
        {
            if (factory == null || factory.planet == null) return 0;
            long key = HostKey(factory.planet.id, hostEntityId);
            if (!HiddenByHost.ContainsKey(key)) { PendingEnsure.Add(key); return 0; }
            SyncProducts(factory, hostEntityId);
            int hidden;
            if (!HiddenByHost.TryGetValue(key, out hidden)) { PendingEnsure.Add(key); return 0; }
            return hidden;
        }

        /// <summary>把隐藏产物配送器的筛选覆盖成宿主造物机的当前产物。</summary>
        private static void SyncProducts(PlanetFactory factory, int hostEntityId)
        {
            if (factory == null || factory.planet == null) return;
            int planetId = factory.planet.id;
            long key = HostKey(planetId, hostEntityId);
            int hidden;
            if (!HiddenByHost.TryGetValue(key, out hidden)) return;

            // Stale registrations are removed and the sync stops: a dead entity, a missing
            // dispenser id, or a pool slot holding a different id.
            if (!IsEntityAlive(factory, hidden) || factory.entityPool[hidden].dispenserId <= 0)
            {
                UnregisterByHost(key);
                return;
            }

            DispenserComponent[] pool = factory.transport != null ? factory.transport.dispenserPool : null;
            if (pool == null) return;
            DispenserComponent d = pool[factory.entityPool[hidden].dispenserId];
            if (d == null || d.id != factory.entityPool[hidden].dispenserId)
            {
                UnregisterByHost(key);
                return;
            }

            // The product list keeps recipe order without duplicates, and its first item becomes
            // the main filter.
            List<int> products = GetProducts(factory, hostEntityId);

            // 隐藏实体位置跟随宿主放置点
            HostKinds.Placement placement = HostKinds.GetPlacement(factory, hostEntityId, 0f);
            EntityData hiddenEntity = factory.entityPool[hidden];
            // The hidden entity is moved only when it is more than 0.05 units from the host's
            // placement (0.05 squared is 0.0025), so tiny differences cause no rewrite.
            if (hiddenEntity.id == hidden && (hiddenEntity.pos - placement.Position).sqrMagnitude > 0.0025f)
            {
                hiddenEntity.pos = placement.Position;
                hiddenEntity.rot = placement.Rotation;
                hiddenEntity.alt = placement.Position.magnitude;
                factory.entityPool[hidden] = hiddenEntity;
            }

            bool mdAvailable = MultipleDeliveryBridge.IsAvailable;
            // 0 stands for no product and is also the filter value used when the recipe yields
            // nothing.
            int primary = products.Count > 0 ? products[0] : 0;
            // changed starts as a mismatch of the main filter and is widened by the side-filter
            // checks below.
            bool changed = d.filter != primary;

            // 主产物放在原版 filter，其余产物（最多 5 个）放在 Multiple Delivery 的侧边筛选
            int sideCount = 0;
            if (mdAvailable && products.Count > 1)
            {
                // For example, products [A, B, C] give 2, and the expected side filters are
                // [B, C, 0, 0, 0].
                sideCount = Math.Min(products.Count - 1, 5);
                int[] sideFilters = MultipleDeliveryBridge.GetSideFilters(planetId, d.id);
                // Side filters that cannot be read count as a change, so a full rewrite is
                // attempted.
                if (sideFilters == null)
                {
                    changed = true;
                }
                else
                {
                    for (int i = 0; i < 5; ++i)
                    {
                        int wanted = i < sideCount ? products[i + 1] : 0;
                        if (sideFilters[i] != wanted) { changed = true; break; }
                    }
                }
            }
            else if (mdAvailable && products.Count <= 1)
            {
                // With one product or none, every side slot is expected to be 0, and any leftover
                // value forces a rewrite.
                int[] sideFilters = MultipleDeliveryBridge.GetSideFilters(planetId, d.id);
                if (sideFilters != null)
                {
                    for (int i = 0; i < 5; ++i)
                    {
                        if (sideFilters[i] != 0) { changed = true; break; }
                    }
                }
            }

            // 配送状态必须每次确认：可能已被改回其它模式。
            if (!changed && d.storageMode == EStorageDeliveryMode.Supply && d.playerMode == EPlayerDeliveryMode.Both)
                return;

            // Reached when the filters differ or the modes were changed elsewhere; the modes are
            // restored before the filters are touched.
            d.storageMode = EStorageDeliveryMode.Supply;
            d.playerMode = EPlayerDeliveryMode.Both;

            // Empty recipe: every side slot and the main filter are cleared, and the traffic is
            // refreshed.
            if (products.Count == 0)
            {
                if (mdAvailable)
                {
                    for (int sideIdx = 0; sideIdx < 5; ++sideIdx)
                        MultipleDeliveryBridge.TrySetSideFilter(planetId, d.id, sideIdx, 0);
                }
                if (d.filter != 0) factory.transport.SetDispenserFilter(d.id, 0);
                // Errors from the refresh are swallowed, so the clearing still counts as done.
                try { factory.transport.RefreshDispenserTraffic(d.id); }
                catch { }
                Log.Info("[HiddenDispenser] 宿主 " + hostEntityId + " 配方为空，清空隐藏配送器筛选");
                return;
            }

            // 检测到 Multiple Delivery 时用它的六格筛选覆写；否则只设置主产物。
            if (mdAvailable && MultipleDeliveryBridge.TryApplySixSlotFilters(factory, d, products))
            {
                // A successful six-slot write skips the single-filter path below; if the write
                // fails, only the main product is set.
                Log.Info("[HiddenDispenser] 宿主 " + hostEntityId + " 产物同步（MD 六格）：" + JoinInts(products));
                return;
            }

            // Without Multiple Delivery, or when its write failed, only the first product is
            // served, and further products get no filter.
            if (d.filter != primary) factory.transport.SetDispenserFilter(d.id, primary);
            try { factory.transport.RefreshDispenserTraffic(d.id); }
            catch { }
            Log.Info("[HiddenDispenser] 宿主 " + hostEntityId + " 产物同步（单格主产物）：" + primary);
        }

        /// <summary>读取造物机当前配方的产物物品。</summary>
        private static List<int> GetProducts(PlanetFactory factory, int hostEntityId)
        {
            // Returns an empty list for a missing system, an out-of-range id, a freed assembler or
            // missing recipe data, and SyncProducts treats that as having no recipe.
            List<int> result = new List<int>();
            if (factory == null || factory.factorySystem == null || factory.factorySystem.assemblerPool == null) return result;
            if (hostEntityId <= 0 || hostEntityId >= factory.entityPool.Length) return result;
            var entity = factory.entityPool[hostEntityId];
            int assemblerId = entity.assemblerId;
            if (assemblerId <= 0 || assemblerId >= factory.factorySystem.assemblerPool.Length) return result;
            AssemblerComponent a = factory.factorySystem.assemblerPool[assemblerId];
            if (a.id != assemblerId) return result; // 已释放
            RecipeExecuteData rd = a.recipeExecuteData;
            if (rd == null || rd.products == null) return result;
            for (int i = 0; i < rd.products.Length; ++i)
            {
                int p = rd.products[i];
                // Non-positive ids are skipped and duplicates are dropped while order is kept; for
                // example, products [5, 0, 5, 7] give [5, 7].
                if (p > 0 && !result.Contains(p)) result.Add(p);
            }
            return result;
        }

        // ---------------------------------------------------------------
        // 查找 / 工具
        // ---------------------------------------------------------------

        /// <summary>在 dispenserPool 中查找已连接仓储的物理配送器（非隐藏）。</summary>
        private static int FindPhysicalDispenser(PlanetFactory factory, int hostEntityId, StorageComponent storage)
        {
            // Returns the pool index of the first live dispenser bound to the given storage whose
            // entity shows a positive object id on connection slot 0, or 0 if there is none.
            DispenserComponent[] pool = factory.transport != null ? factory.transport.dispenserPool : null;
            if (pool == null) return 0;
            int cursor = factory.transport.dispenserCursor;
            for (int i = 1; i < cursor && i < pool.Length; ++i)
            {
                DispenserComponent d = pool[i];
                if (d == null || d.id != i || d.storage == null) continue;
                // 匹配底层仓储（顶部仓 bottomStorage == storage 或 storage 自身）
                if (d.storage.id == storage.id || d.storage.bottomStorage == storage || d.storage == storage)
                {
                    // 只接受有实体对象的配送器，排除隐藏配送器
                    int eid = d.entityId;
                    if (eid > 0 && eid < factory.entityPool.Length && factory.entityPool[eid].id == eid)
                    {
                        // Object-less dispensers, which OnFactoryImportEnd registers as hidden,
                        // fail this test.
                        factory.ReadObjectConn(eid, 0, out _, out int planetObj, out _);
                        if (planetObj > 0) return i;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// An entity is live when its id is in range and its pool slot still stores that same id.
        /// </summary>
        private static bool IsEntityAlive(PlanetFactory factory, int entityId)
        {
            return factory != null && factory.entityPool != null
                   && entityId > 0 && entityId < factory.entityPool.Length
                   && factory.entityPool[entityId].id == entityId;
        }

        /// <summary>
        /// Raises _removingHidden so that OnDispenserRemoved skips its host path during this
        /// rollback; dead ids are ignored and errors are only logged.
        /// </summary>
        private static void SafeRemoveEntity(PlanetFactory factory, int entityId)
        {
            if (!IsEntityAlive(factory, entityId)) return;
            _removingHidden = true;
            try { factory.RemoveEntityWithComponents(entityId, false); }
            catch (Exception e) { Log.Error("[HiddenDispenser] 回滚删除实体 " + entityId + " 异常：" + e); }
            finally { _removingHidden = false; }
        }

        /// <summary>
        /// Removes the host's forward entry, its reverse entry and its pending keys, so any queued
        /// work for the host is dropped as well.
        /// </summary>
        private static void UnregisterByHost(long hostKey)
        {
            int h;
            if (HiddenByHost.TryGetValue(hostKey, out h))
            {
                HiddenByHost.Remove(hostKey);
                int planetId = (int)(hostKey >> 32);
                HostByHiddenEntity.Remove(EntityKey(planetId, h));
            }
            PendingEnsure.Remove(hostKey);
            PendingSync.Remove(hostKey);
        }

        /// <summary>
        /// The forward entry is removed only if it still points at this entity, so a newer hidden
        /// dispenser registered for the same host is kept.
        /// </summary>
        private static void UnregisterByEntity(long entityKey, int hostEntityId)
        {
            int planetId = (int)(entityKey >> 32);
            HostByHiddenEntity.Remove(entityKey);
            long hostKey = HostKey(planetId, hostEntityId);
            int h;
            if (HiddenByHost.TryGetValue(hostKey, out h) && h == (int)(entityKey & uint.MaxValue))
            {
                HiddenByHost.Remove(hostKey);
            }
            // Pending keys for the host are dropped whether or not the forward entry matched.
            PendingEnsure.Remove(hostKey);
            PendingSync.Remove(hostKey);
        }

        /// <summary>
        /// Keys are collected first because the dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static void ClearPlanet(int planetId)
        {
            List<long> toRemove = null;
            foreach (KeyValuePair<long, int> kv in HiddenByHost)
            {
                if ((int)(kv.Key >> 32) != planetId) continue;
                toRemove = toRemove ?? new List<long>();
                toRemove.Add(kv.Key);
            }
            if (toRemove != null)
            {
                for (int i = 0; i < toRemove.Count; ++i)
                {
                    // The hidden entity id keys the reverse entry.
                    int hiddenId = HiddenByHost[toRemove[i]];
                    HostByHiddenEntity.Remove(EntityKey(planetId, hiddenId));
                    HiddenByHost.Remove(toRemove[i]);
                }
            }
            // Pending keys are filtered by the planet id held in their high 32 bits.
            PendingEnsure.RemoveWhere(k => (int)(k >> 32) == planetId);
            PendingSync.RemoveWhere(k => (int)(k >> 32) == planetId);
        }

        /// <summary>
        /// Uses the cache first. On a miss, or a cached entry without a planet, it scans the first
        /// factoryCount entries of GameMain.data.factories and caches the match, and it returns
        /// null when no loaded factory has that planet id.
        /// </summary>
        private static PlanetFactory ResolveFactory(int planetId)
        {
            PlanetFactory f;
            if (Factories.TryGetValue(planetId, out f) && f != null && f.planet != null) return f;
            // 兜底：遍历 GameMain.data.factories
            PlanetFactory[] entries = GameMain.data != null ? GameMain.data.factories : null;
            if (entries != null)
            {
                int count = GameMain.data.factoryCount;
                for (int i = 0; i < count && i < entries.Length; ++i)
                {
                    PlanetFactory pf = entries[i];
                    if (pf != null && pf.planet != null && pf.planet.id == planetId)
                    {
                        Factories[planetId] = pf;
                        return pf;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Joins the ids with commas for log lines; a null or empty list gives an empty string.
        /// </summary>
        private static string JoinInts(List<int> list)
        {
            if (list == null || list.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < list.Count; ++i)
            {
                if (i > 0) sb.Append(',');
                sb.Append(list[i]);
            }
            return sb.ToString();
        }
    }
}
