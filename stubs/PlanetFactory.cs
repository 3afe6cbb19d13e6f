/*
 * Stand-in for the host game's PlanetFactory: see GameFactory.cs for the components it holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps a planet's entities and prebuilds in pools whose slot 0 stays unused: FreeSlot hands out
/// the lowest free slot from 1 and doubles a pool that is full. A prebuild's connections live in
/// conns under its negated id. BuildFinally turns a prebuild into an entity through AddEntity,
/// which moves those connections to the new entity id, creates the components named by the prefab
/// at the entity's model index and registers a build collider. Free resets every pool, and Import
/// passes the reader to GameSave.ReadFactory.
/// </summary>
public class PlanetFactory
{
    /// <summary>Prefab of each model index; the host fills it when it loads its protos.</summary>
    public static PrefabDesc[] PrefabDescByModelIndex = new PrefabDesc[0];

    public PlanetData planet;
    public EntityData[] entityPool = new EntityData[8];
    public int entityCursor = 1;
    public object[] entityMutexs = new object[8];
    public SignData[] entitySignPool = new SignData[8];
    public PrebuildData[] prebuildPool = new PrebuildData[8];
    public int prebuildCursor = 1;
    public FactorySystem factorySystem = new FactorySystem();
    public PlanetTransport transport;
    public FactoryStorage factoryStorage;
    public int battleBaseCursor = 1;
    /// <summary>Object connections: (object id, slot) to (is output, other object id, other slot); prebuilds use negative ids.</summary>
    public Dictionary<(int, int), (bool, int, int)> conns = new Dictionary<(int, int), (bool, int, int)>();

    public PlanetFactory(PlanetData planet)
    {
        this.planet = planet;
        planet.factory = this;
        transport = new PlanetTransport { factory = this };
        factoryStorage = new FactoryStorage { factory = this };
    }

    /// <summary>Lowest slot from 1 that isLive rejects; grows the pool and moves the cursor past it.</summary>
    public static int FreeSlot<T>(ref T[] pool, ref int cursor, Func<T, bool> isLive)
    {
        int id = 1;
        while (id < cursor && id < pool.Length && isLive(pool[id])) id++;
        if (id >= pool.Length) Array.Resize(ref pool, pool.Length * 2);
        if (id >= cursor) cursor = id + 1;
        return id;
    }

    public void ReadObjectConn(int objId, int slot, out bool isOutput, out int otherObjId, out int otherSlot)
    {
        conns.TryGetValue((objId, slot), out (bool, int, int) c);
        (isOutput, otherObjId, otherSlot) = c;
    }

    public void WriteObjectConn(int objId, int slot, bool isOutput, int otherObjId, int otherSlot)
    {
        if (otherObjId == 0) conns.Remove((objId, slot));
        else conns[(objId, slot)] = (isOutput, otherObjId, otherSlot);
    }

    private void MoveConns(int fromObj, int toObj)
    {
        foreach (var key in new List<(int, int)>(conns.Keys))
        {
            if (key.Item1 != fromObj) continue;
            conns[(toObj, key.Item2)] = conns[key];
            conns.Remove(key);
        }
    }

    /// <summary>Live entities whose position lies within radius of center; returns how many went into ids.</summary>
    public int GetEntitiesInArea(Vector3 center, float radius, ref int[] ids, ref int count, bool includePrebuilds)
    {
        count = 0;
        for (int i = 1; i < entityCursor; i++)
        {
            if (entityPool[i].id != i || (entityPool[i].pos - center).sqrMagnitude > radius * radius) continue;
            if (count >= ids.Length) Array.Resize(ref ids, ids.Length * 2);
            ids[count++] = i;
        }
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddPrebuildDataWithComponents(PrebuildData prebuild)
    {
        int id = FreeSlot(ref prebuildPool, ref prebuildCursor, p => p.id > 0);
        prebuild.id = id;
        prebuildPool[id] = prebuild;
        return id;
    }

    public void RemovePrebuildWithComponents(int id)
    {
        if (id <= 0 || id >= prebuildPool.Length) return;
        MoveConns(-id, 0);
        conns.Remove((0, 0));
        prebuildPool[id] = default;
    }

    /// <summary>Turns a prebuild into an entity that keeps its connections and building parameters.</summary>
    public int BuildFinally(Player player, int prebuildId, bool autoRefresh, bool flattenTerrain)
    {
        if (prebuildId <= 0 || prebuildId >= prebuildPool.Length || prebuildPool[prebuildId].id != prebuildId) return 0;
        PrebuildData pb = prebuildPool[prebuildId];
        var e = new EntityData
        {
            protoId = pb.protoId, modelIndex = pb.modelIndex, pos = pb.pos, rot = pb.rot, alt = pb.pos.magnitude, localized = true
        };
        int eid = AddEntityDataWithComponents(e, prebuildId);
        if (eid > 0 && (pb.recipeId > 0 || pb.filterId > 0))
            BuildingParameters.ApplyPrebuildParametersToEntity(eid, pb.recipeId, pb.filterId, this);
        prebuildPool[prebuildId] = default;
        return eid;
    }

    /// <summary>
    /// Adds the entity, takes over its prebuild's connections, creates every component its prefab
    /// names and a build collider, and connects a new dispenser to the storage on its slot 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddEntityDataWithComponents(EntityData entity, int prebuildId) => AddEntity(entity, prebuildId, true);

    /// <summary>The build step; a load restores with building false: no patched call, slot 0 connect or display.</summary>
    internal int AddEntity(EntityData entity, int prebuildId, bool building)
    {
        int eid = FreeSlot(ref entityPool, ref entityCursor, x => x.id != 0);
        if (entityMutexs.Length < entityPool.Length) Array.Resize(ref entityMutexs, entityPool.Length);
        if (entitySignPool.Length < entityPool.Length) Array.Resize(ref entitySignPool, entityPool.Length);
        entity.id = eid;
        entity.storageId = entity.assemblerId = entity.minerId = entity.stationId = entity.dispenserId = entity.battleBaseId = 0;
        entityPool[eid] = entity;
        entityMutexs[eid] = new object();
        if (prebuildId > 0) MoveConns(-prebuildId, eid);

        PrefabDesc desc = entity.modelIndex >= 0 && entity.modelIndex < PrefabDescByModelIndex.Length ? PrefabDescByModelIndex[entity.modelIndex] : null;
        if (desc == null) return eid;
        if (desc.isStorage && !desc.isDispenser)
            factoryStorage.NewStorageComponent(eid, Math.Max(1, desc.storageCol * desc.storageRow));
        if (desc.isBattleBase)
        {
            entityPool[eid].battleBaseId = battleBaseCursor++;
            factoryStorage.NewStorageComponent(eid, Math.Max(1, desc.storageCol * desc.storageRow));
        }
        if (desc.isAssembler)
        {
            FactorySystem fs = factorySystem;
            int aid = FreeSlot(ref fs.assemblerPool, ref fs.assemblerCursor, a => a.id > 0);
            fs.assemblerPool[aid] = new AssemblerComponent { id = aid, entityId = eid, speed = desc.assemblerSpeed, speedOverride = desc.assemblerSpeed };
            entityPool[eid].assemblerId = aid;
        }
        if (desc.minerType != EMinerType.None)
        {
            FactorySystem fs = factorySystem;
            int mid = FreeSlot(ref fs.minerPool, ref fs.minerCursor, m => m.id > 0);
            fs.minerPool[mid] = new MinerComponent { id = mid, entityId = eid };
            entityPool[eid].minerId = mid;
        }
        if (desc.isStation)
        {
            int sid = FreeSlot(ref transport.stationPool, ref transport.stationCursor, s => s != null && s.id > 0);
            transport.stationPool[sid] = new StationComponent { id = sid, entityId = eid, storage = new StationStore[1] };
            entityPool[eid].stationId = sid;
        }
        if (desc.isDispenser)
        {
            int did = building ? transport.NewDispenserComponent(eid, desc) : transport.AddDispenser(eid, desc);
            ReadObjectConn(eid, 0, out _, out int below, out _);
            if (building && below > 0 && below < entityPool.Length && entityPool[below].id == below && entityPool[below].storageId > 0)
                transport.ConnectToDispenser(did, entityPool[below].storageId);
        }
        ColliderData bc = desc.buildCollider;
        if (bc.ext != Vector3.zero)
        {
            bc.pos = entity.pos + entity.rot * bc.pos;
            bc.q = entity.rot;
            bc.isForBuild = true;
            bc.objType = EObjectType.Entity;
            bc.objId = eid;
            planet.physics.AddColliderData(eid, bc);
        }
        if (building) CreateEntityDisplayComponents(eid);
        return eid;
    }

    /// <summary>Gives the entity its model instance; the stand-in has no renderer, so it only takes an id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateEntityDisplayComponents(int entityId)
    {
        entityPool[entityId].modelId = entityId;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEntityWithComponents(int id, bool playEffect)
    {
        if (id <= 0 || id >= entityPool.Length || entityPool[id].id != id) return;
        EntityData e = entityPool[id];
        if (e.dispenserId > 0) transport.RemoveDispenserComponent(e.dispenserId);
        e = entityPool[id];
        if (e.storageId > 0) factoryStorage.RemoveStorageComponent(e.storageId);
        if (e.assemblerId > 0) factorySystem.assemblerPool[e.assemblerId] = default;
        if (e.minerId > 0) factorySystem.minerPool[e.minerId] = default;
        if (e.stationId > 0) transport.stationPool[e.stationId] = null;
        planet.physics.RemoveEntityCollider(id);
        foreach (var key in new List<(int, int)>(conns.Keys))
            if (key.Item1 == id) conns.Remove(key);
        entityPool[id] = default;
        entityMutexs[id] = null;
    }

    /// <summary>Takes items out of the storage the entity owns; returns how many came out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int PickFromStorage(int entityId, int itemId, int count, out int inc)
    {
        inc = 0;
        int sid = entityPool[entityId].storageId;
        StorageComponent st = sid > 0 ? factoryStorage.storagePool[sid] : null;
        return st == null ? 0 : st.TakeItem(itemId, count, out inc);
    }

    /// <summary>Puts items into the storage the entity owns; returns how many went in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int InsertIntoStorage(int entityId, int itemId, int count, int inc, out int remainInc, bool useBan)
    {
        remainInc = inc;
        int sid = entityPool[entityId].storageId;
        StorageComponent st = sid > 0 ? factoryStorage.storagePool[sid] : null;
        return st == null ? 0 : st.AddItem(itemId, count, inc, out remainInc);
    }

    public void GameTick(long time)
    {
        transport.GameTick(time);
    }

    /// <summary>Empties every pool, ahead of a load or when the planet is unloaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Free()
    {
        planet.physics.Clear();
        entityPool = new EntityData[8]; entityCursor = 1; entityMutexs = new object[8]; entitySignPool = new SignData[8];
        prebuildPool = new PrebuildData[8]; prebuildCursor = 1;
        factorySystem = new FactorySystem();
        transport = new PlanetTransport { factory = this };
        factoryStorage = new FactoryStorage { factory = this };
        battleBaseCursor = 1;
        conns.Clear();
    }

    /// <summary>Rebuilds the factory from what Export wrote.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        GameSave.ReadFactory(this, r);
    }
}
