/*
 * Links delivery dispensers to the storage of the building they sit on, including when the
 * dispenser is finished before its host. OnEntityBuilt runs for each newly built entity and
 * records which entity each prebuild became, in a map keyed by planet and prebuild. A new
 * dispenser is passed to RepairDispenser, which looks for its host through connection slot 0, the
 * prebuild map or a position search. A new host is passed to RepairHost, which scans every
 * unlinked dispenser to claim the ones waiting on it. Both paths end in Link, which attaches the
 * dispenser to real or virtual storage and writes the host entity id back into slot 0.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DispenserEverywhere.Core
{
    internal static class DispenserLinker
    {
        /// <summary>
        /// When the map already holds more entries than this, the next registration clears it
        /// completely before adding, so it then holds one entry. Any mapping dropped this way can
        /// no longer be resolved.
        /// </summary>
        private const int MapSoftLimit = 200000;

        /// <summary>
        /// Maps a packed planet/prebuild key to the entity that the prebuild became. Dispensers
        /// whose connection still holds a negative prebuild id use it to find their built host.
        /// </summary>
        private static readonly Dictionary<long, int> PrebuildToEntity = new Dictionary<long, int>();

        /// <summary>
        /// Scratch buffer shared by every area query. It is passed by ref, so GetEntitiesInArea may
        /// replace it with a larger array.
        /// </summary>
        private static int[] AreaIds = new int[256];

        /// <summary>
        /// The planet id goes in the upper 32 bits and the prebuild id, as unsigned, in the lower
        /// 32. For example, planet 3 and prebuild 7 give 3 * 4294967296 + 7 = 12884901895.
        /// </summary>
        private static long Key(int planetId, int prebuildId)
        {
            return ((long)planetId << 32) | (uint)prebuildId;
        }

        internal static void RegisterPrebuildEntity(int planetId, int prebuildId, int entityId)
        {
            // Ids that are zero or negative are ignored, so they are never recorded.
            if (planetId <= 0 || prebuildId <= 0 || entityId <= 0)
            {
                return;
            }
            if (PrebuildToEntity.Count > MapSoftLimit)
            {
                PrebuildToEntity.Clear();
            }
            PrebuildToEntity[Key(planetId, prebuildId)] = entityId;
        }

        /// <summary>
        /// Resolves a prebuild id on the factory's planet to a live entity. If the entry is stale
        /// (its slot is out of range or no longer carries that id), it yields false with entityId
        /// 0. The stale entry is left in the map.
        /// </summary>
        internal static bool TryMapPrebuild(PlanetFactory factory, int prebuildId, out int entityId)
        {
            entityId = 0;
            if (factory == null || factory.entityPool == null)
            {
                return false;
            }
            if (factory.planet == null || factory.planet.id <= 0 || prebuildId <= 0)
            {
                return false;
            }
            if (!PrebuildToEntity.TryGetValue(Key(factory.planet.id, prebuildId), out entityId))
            {
                return false;
            }
            if (entityId <= 0 || entityId >= factory.entityPool.Length || factory.entityPool[entityId].id != entityId)
            {
                entityId = 0;
                return false;
            }
            return true;
        }

        internal static void ClearPrebuild(int planetId, int prebuildId)
        {
            if (planetId <= 0 || prebuildId <= 0)
            {
                return;
            }
            PrebuildToEntity.Remove(Key(planetId, prebuildId));
        }

        internal static void ClearPlanet(int planetId)
        {
            if (planetId <= 0)
            {
                return;
            }
            List<long> toRemove = null;
            // Keys are gathered first and removed after the loop, because removing from a
            // Dictionary while enumerating it throws.
            foreach (KeyValuePair<long, int> kv in PrebuildToEntity)
            {
                // The upper 32 bits of a key hold the planet id, as packed by Key.
                if ((int)(kv.Key >> 32) == planetId)
                {
                    toRemove = toRemove ?? new List<long>();
                    toRemove.Add(kv.Key);
                }
            }
            if (toRemove != null)
            {
                for (int i = 0; i < toRemove.Count; i++)
                {
                    PrebuildToEntity.Remove(toRemove[i]);
                }
            }
        }

        internal static void ClearAll()
        {
            PrebuildToEntity.Clear();
        }

        /// <summary>
        /// Handles a freshly built entity. The entity must be a live slot, meaning its pool entry's
        /// id equals its index.
        /// </summary>
        internal static void OnEntityBuilt(PlanetFactory factory, int entityId, int prebuildId)
        {
            if (factory == null || entityId <= 0 || factory.entityPool == null)
            {
                return;
            }
            if (entityId >= factory.entityPool.Length)
            {
                return;
            }
            if (factory.entityPool[entityId].id != entityId)
            {
                return;
            }

            // Entities that HiddenDispensers is creating or reports as hidden are neither recorded
            // nor linked.
            if (HiddenDispensers.IsCreatingHidden)
            {
                return;
            }
            if (HiddenDispensers.IsHiddenEntity(factory, entityId))
            {
                return;
            }

            // The mapping is recorded before any linking, so a dispenser still pointing at this
            // host's prebuild can resolve it right away.
            if (prebuildId > 0)
            {
                RegisterPrebuildEntity(factory.planet.id, prebuildId, entityId);
            }

            PrefabDesc desc = HostKinds.Desc(factory, entityId);
            if (desc == null)
            {
                return;
            }
            // A dispenser looks for its own host. A host of a linkable kind looks for dispensers
            // waiting on it instead.
            if (desc.isDispenser)
            {
                RepairDispenser(factory, entityId);
                return;
            }
            HostKind kind = HostKinds.Classify(factory, entityId);
            if (kind == HostKind.Assembler || kind == HostKind.BigMiner || kind == HostKind.BattleBase || kind == HostKind.RealStorage)
            {
                RepairHost(factory, entityId, prebuildId);
            }
        }

        /// <summary>
        /// Returns true when the dispenser ends up linked, either already or by this call. Returns
        /// false when no host is found yet.
        /// </summary>
        internal static bool RepairDispenser(PlanetFactory factory, int dispenserEntityId)
        {
            if (factory == null || factory.entityPool == null)
            {
                return false;
            }
            if (dispenserEntityId <= 0 || dispenserEntityId >= factory.entityPool.Length)
            {
                return false;
            }
            PlanetTransport transport = factory.transport;
            if (transport == null || transport.dispenserPool == null)
            {
                return false;
            }
            int dispenserId = factory.entityPool[dispenserEntityId].dispenserId;
            if (dispenserId <= 0 || dispenserId >= transport.dispenserPool.Length)
            {
                return false;
            }
            DispenserComponent dispenser = transport.dispenserPool[dispenserId];
            if (dispenser == null || dispenser.id != dispenserId)
            {
                return false;
            }
            // A dispenser whose storage already belongs to a live entity is left as is.
            if (IsLinked(factory, dispenser))
            {
                return true;
            }

            int hostEntityId = 0;
            int connEntity;
            bool connExcluded;
            int connPrebuild;
            // Slot 0 holds the host. A positive value is an entity id. A negative value is a
            // negated prebuild id, so -42 means prebuild 42, which is resolved through the
            // prebuild map.
            factory.ReadObjectConn(dispenserEntityId, 0, out connExcluded, out connEntity, out connPrebuild);
            if (connEntity > 0)
            {
                hostEntityId = connEntity;
            }
            else if (connEntity < 0)
            {
                int negPid = -connEntity;
                int mapped;
                if (TryMapPrebuild(factory, negPid, out mapped))
                {
                    hostEntityId = mapped;
                }
            }
            // If the connection gives nothing usable, the nearest linkable host top within 1.5
            // units of the dispenser is used.
            if (hostEntityId <= 0 && factory.entityPool != null)
            {
                hostEntityId = FindLinkableHostAt(factory, factory.entityPool[dispenserEntityId].pos);
            }
            if (hostEntityId > 0)
            {
                return Link(factory, dispenser, hostEntityId);
            }

            // With no host found, a slot that still names a live prebuild is rewritten to that
            // same prebuild. RepairHost can then match it by -hostPrebuildId once the host is
            // built.
            if (connEntity < 0 && factory.prebuildPool != null)
            {
                int pid = -connEntity;
                if (pid > 0 && pid < factory.prebuildPool.Length && factory.prebuildPool[pid].id == pid)
                {
                    factory.WriteObjectConn(dispenserEntityId, 0, false, -pid, 13);
                    Log.Debug("[Linker] 配送器 " + dispenserEntityId + " 等待宿主预建造 " + pid + " 实体化");
                }
            }
            return false;
        }

        /// <summary>
        /// Cost grows with the length of the dispenser pool, since every slot is visited for each
        /// built host.
        /// </summary>
        internal static void RepairHost(PlanetFactory factory, int hostEntityId, int hostPrebuildId)
        {
            DispenserComponent[] pool = factory.transport?.dispenserPool;
            if (pool == null)
            {
                return;
            }
            // Index 0 is skipped. A live dispenser has an id equal to its index and a positive
            // entity id.
            for (int i = 1; i < pool.Length; i++)
            {
                DispenserComponent dispenser = pool[i];
                if (dispenser == null || dispenser.id != i || dispenser.entityId <= 0)
                {
                    continue;
                }
                if (IsLinked(factory, dispenser))
                {
                    continue;
                }
                int connEntity;
                bool connExcluded;
                int connPrebuild;
                factory.ReadObjectConn(dispenser.entityId, 0, out connExcluded, out connEntity, out connPrebuild);
                bool isMine;
                // A dispenser is claimed if its slot names this host's prebuild or this host's
                // entity. A dispenser with an empty slot is claimed only if it sits within 1.5
                // units of this host's top.
                if (hostPrebuildId > 0 && connEntity == -hostPrebuildId)
                {
                    isMine = true;
                }
                else if (connEntity > 0 && connEntity == hostEntityId)
                {
                    isMine = true;
                }
                else if (connEntity == 0)
                {
                    isMine = IsNearHostTop(factory, hostEntityId, dispenser.entityId);
                }
                else
                {
                    // The slot names some other entity or prebuild, so the dispenser belongs
                    // elsewhere.
                    isMine = false;
                }
                if (isMine && Link(factory, dispenser, hostEntityId))
                {
                    Log.Info("[Linker] 宿主 " + hostEntityId + " 实体化后补齐配送器 " + i + " 的连接");
                }
            }
        }

        /// <summary>
        /// Returns false if the host is not a live entity or has no usable storage. Otherwise it
        /// connects, registers virtual storage, rewrites slot 0 and returns true.
        /// </summary>
        internal static bool Link(PlanetFactory factory, DispenserComponent dispenser, int hostEntityId)
        {
            if (factory == null || dispenser == null || hostEntityId <= 0)
            {
                return false;
            }
            if (hostEntityId >= factory.entityPool.Length)
            {
                return false;
            }
            if (factory.entityPool[hostEntityId].id != hostEntityId)
            {
                return false;
            }

            HostKind kind = HostKinds.Classify(factory, hostEntityId);
            StorageComponent target = null;
            // Virtual kinds get their storage from VirtualStorages.EnsureFor. Real storage and
            // battle bases use their entry in the factory storage pool, if the storage id is in
            // range.
            if (HostKinds.IsVirtual(kind))
            {
                target = VirtualStorages.EnsureFor(factory, hostEntityId);
            }
            else if (kind == HostKind.RealStorage || kind == HostKind.BattleBase)
            {
                int storageId = factory.entityPool[hostEntityId].storageId;
                FactoryStorage fs = factory.factoryStorage;
                if (storageId > 0 && fs != null && fs.storagePool != null && storageId < fs.storagePool.Length)
                {
                    target = fs.storagePool[storageId];
                }
            }
            if (target == null)
            {
                Log.Debug("[Linker] 宿主 " + hostEntityId + "（" + kind + "）没有可用仓储，跳过连接");
                return false;
            }

            // ConnectToDispenser is skipped when the dispenser already uses this storage.
            // Registration and the slot rewrite still happen in that case.
            if (dispenser.storage != target || dispenser.storageId != target.id)
            {
                factory.transport.ConnectToDispenser(dispenser.id, target.id);
            }
            if (HostKinds.IsVirtual(kind))
            {
                VirtualStorages.Register(factory, hostEntityId, kind, target);
            }
            // Storing the positive host entity id lets a later RepairDispenser take the host
            // straight from slot 0.
            factory.WriteObjectConn(dispenser.entityId, 0, false, hostEntityId, 13);
            Log.Info("[Linker] 连接完成：配送器 " + dispenser.id + "（entity " + dispenser.entityId + "）↔ 宿主 " + hostEntityId + "（" + kind + "），仓储 " + target.id);
            return true;
        }

        /// <summary>
        /// Counts a dispenser as linked when its storage has a positive id and an owner entity that
        /// is still live. It does not check which entity that owner is.
        /// </summary>
        internal static bool IsLinked(PlanetFactory factory, DispenserComponent dispenser)
        {
            if (dispenser == null)
            {
                return false;
            }
            StorageComponent storage = dispenser.storage;
            if (storage == null || storage.id <= 0)
            {
                return false;
            }
            int hostEntity = storage.entityId;
            if (hostEntity <= 0)
            {
                return false;
            }
            if (factory.entityPool == null || hostEntity >= factory.entityPool.Length)
            {
                return false;
            }
            return factory.entityPool[hostEntity].id == hostEntity;
        }

        private static bool IsNearHostTop(PlanetFactory factory, int hostEntityId, int dispenserEntityId)
        {
            if (dispenserEntityId <= 0 || dispenserEntityId >= factory.entityPool.Length)
            {
                return false;
            }
            Vector3 hostTop = HostKinds.GetPlacement(factory, hostEntityId, ModConfig.ExtraTopOffset.Value).Position;
            // A squared distance under 2.25 means the dispenser is within 1.5 units of the host's
            // top.
            return (factory.entityPool[dispenserEntityId].pos - hostTop).sqrMagnitude < 2.25f;
        }

        /// <summary>
        /// Returns the id of the linkable entity whose top is nearest the dispenser, searching a
        /// 5-unit radius. Returns 0 if none lies within 1.5 units.
        /// </summary>
        internal static int FindLinkableHostAt(PlanetFactory factory, Vector3 dispenserPos)
        {
            if (factory == null || factory.entityPool == null)
            {
                return 0;
            }
            int count = 0;
            int found;
            try
            {
                found = factory.GetEntitiesInArea(dispenserPos, 5f, ref AreaIds, ref count, false);
            }
            catch
            {
                // Any exception from the area query is treated as finding nothing.
                return 0;
            }
            int best = 0;
            float bestSqr = float.MaxValue;
            // The loop is bounded by both the reported count and the buffer length.
            for (int i = 0; i < found && i < AreaIds.Length; i++)
            {
                int entityId = AreaIds[i];
                if (entityId <= 0 || entityId >= factory.entityPool.Length || factory.entityPool[entityId].id != entityId)
                {
                    continue;
                }
                HostKind kind = HostKinds.Classify(factory, entityId);
                // Only virtual kinds, battle bases and real storage are candidates.
                if (!HostKinds.IsVirtual(kind) && kind != HostKind.BattleBase && kind != HostKind.RealStorage)
                {
                    continue;
                }
                Vector3 hostTop = HostKinds.GetPlacement(factory, entityId, ModConfig.ExtraTopOffset.Value).Position;
                float sqr = (hostTop - dispenserPos).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = entityId;
                }
            }
            // The nearest candidate must be within 1.5 units. For example, a top 1.2 units away
            // gives 1.44 and is accepted, while 1.6 units gives 2.56 and is rejected.
            return bestSqr <= 2.25f ? best : 0;
        }

        /// <summary>
        /// Works like FindLinkableHostAt but over unbuilt prebuilds, returning a prebuild index
        /// rather than an entity id.
        /// </summary>
        internal static int FindLinkableHostPrebuildAt(PlanetFactory factory, Vector3 dispenserPos)
        {
            if (factory == null || factory.prebuildPool == null)
            {
                return 0;
            }
            int best = 0;
            float bestSqr = float.MaxValue;
            // Only slots below prebuildCursor are scanned. A slot is live when its id equals its
            // index.
            for (int i = 1; i < factory.prebuildCursor && i < factory.prebuildPool.Length; i++)
            {
                if (factory.prebuildPool[i].id != i)
                {
                    continue;
                }
                ItemProto proto = LDB.items.Select(factory.prebuildPool[i].protoId);
                PrefabDesc desc = proto != null ? proto.prefabDesc : null;
                if (desc == null)
                {
                    continue;
                }
                // Only prebuilds whose prefab is a battle base, storage, assembler or vein
                // collector are candidates.
                if (!desc.isBattleBase && !desc.isStorage && !desc.isAssembler && !desc.isVeinCollector)
                {
                    continue;
                }
                Vector3 pos = factory.prebuildPool[i].pos;
                Quaternion rot = factory.prebuildPool[i].rot;
                // The top is computed from the prebuild's item id, position and rotation, since no
                // entity exists yet.
                Vector3 hostTop = HostKinds.GetPlacementForPreview(proto.ID, pos, rot, desc, ModConfig.ExtraTopOffset.Value).Position;
                float sqr = (hostTop - dispenserPos).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = i;
                }
            }
            return bestSqr <= 2.25f ? best : 0;
        }
    }
}
