/*
 * Stand-in for the host game's planet factory: pools of entities, prebuilds and components with
 * free-id bookkeeping, the object connection table, building and removing entities with the
 * components their prefab names, storage input and output, and a plain dispenser step per tick.
 * Every method that the plug-in patches is kept out of line so Harmony can patch it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct EntityData
{
    public int id;
    public short protoId, modelIndex;
    public Vector3 pos;
    public Quaternion rot;
    public float alt;
    public bool localized;
    public int storageId, assemblerId, minerId, stationId, dispenserId, battleBaseId, tankId, powerConId;
    public int modelId, colliderId, mmblockId;
}

public struct PrebuildData
{
    public int id;
    public short protoId, modelIndex;
    public Vector3 pos;
    public Quaternion rot;
    public int recipeId, filterId;
    public int[] parameters;
    public void InitParametersArray(int len) { parameters = new int[len]; }
}

public struct SignData { public uint iconId0; }

public class RecipeExecuteData
{
    public int[] requires, requireCounts, products, productCounts;
    public int timeSpend;
}

public struct AssemblerComponent
{
    public int id, entityId, recipeId, speed, speedOverride, time;
    public ERecipeType recipeType;
    public RecipeExecuteData recipeExecuteData;
    public int[] served, incServed, produced;

    public void SetRecipe(int recipeId, SignData[] signPool)
    {
        RecipeProto r = LDB.recipes.Select(recipeId);
        time = 0;
        if (r == null)
        {
            this.recipeId = 0; recipeType = ERecipeType.None; recipeExecuteData = null;
            served = incServed = produced = null;
            return;
        }
        this.recipeId = recipeId;
        recipeType = r.Type;
        speedOverride = speed;
        recipeExecuteData = new RecipeExecuteData
        {
            requires = r.Items, requireCounts = r.ItemCounts, products = r.Results, productCounts = r.ResultCounts, timeSpend = r.TimeSpend
        };
        served = new int[r.Items.Length];
        incServed = new int[r.Items.Length];
        produced = new int[r.Results.Length];
    }
}

public struct MinerComponent
{
    public int id, entityId, productId, productCount;
}

public struct StationStore
{
    public int itemId, count, localOrder, remoteOrder, inc, max;
    public ELogisticStorage localLogic, remoteLogic;
    public StationStore(int itemId, int count, int localOrder, int remoteOrder, int inc, int max,
        ELogisticStorage localLogic, ELogisticStorage remoteLogic)
    {
        this.itemId = itemId; this.count = count; this.localOrder = localOrder; this.remoteOrder = remoteOrder;
        this.inc = inc; this.max = max; this.localLogic = localLogic; this.remoteLogic = remoteLogic;
    }
}

public class StationComponent
{
    public int id, entityId, idleShipCount, workShipCount;
    public bool isStellar;
    public StationStore[] storage;

    /// <summary>Takes up to count of itemId from the first slot holding it; count and inc say what came out.</summary>
    public void TakeItem(ref int itemId, ref int count, ref int inc)
    {
        for (int i = 0; i < storage.Length; i++)
        {
            if (storage[i].itemId != itemId || storage[i].count <= 0) continue;
            int n = Math.Min(count, storage[i].count);
            int takeInc = storage[i].count > 0 ? (int)((long)storage[i].inc * n / storage[i].count) : 0;
            storage[i].count -= n;
            storage[i].inc -= takeInc;
            count = n; inc = takeInc;
            return;
        }
        itemId = 0; count = 0; inc = 0;
    }
}

public class StorageComponent
{
    public struct GRID { public int itemId, count, stackSize, inc; }

    public int id, entityId, size, bottom, top;
    public StorageComponent bottomStorage, topStorage;
    public GRID[] grids;

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new GRID[size];
    }

    /// <summary>Links this storage into the stack named by bottom and top; a lone storage has none.</summary>
    public void InitConn()
    {
        bottomStorage = null;
        topStorage = null;
    }

    public int AddItem(int itemId, int count, int inc, out int remainInc)
    {
        int stack = ItemStackSize(itemId);
        int left = count;
        for (int i = 0; i < size && left > 0; i++)
        {
            if (grids[i].itemId == 0) { grids[i].itemId = itemId; grids[i].stackSize = stack; }
            if (grids[i].itemId != itemId) continue;
            int n = Math.Min(left, stack - grids[i].count);
            if (n <= 0) continue;
            grids[i].count += n;
            left -= n;
        }
        int added = count - left;
        int addInc = added == count ? inc : (int)((long)inc * added / Math.Max(count, 1));
        for (int i = 0; i < size && added > 0; i++)
            if (grids[i].itemId == itemId) { grids[i].inc += addInc; break; }
        remainInc = inc - addInc;
        return added;
    }

    public int AddItemStacked(int itemId, int count, int inc, out int remainInc) => AddItem(itemId, count, inc, out remainInc);

    public int TakeItem(int itemId, int count, out int inc)
    {
        int taken = 0;
        inc = 0;
        for (int i = 0; i < size && taken < count; i++)
        {
            if (grids[i].itemId != itemId || grids[i].count <= 0) continue;
            int n = Math.Min(count - taken, grids[i].count);
            int nInc = (int)((long)grids[i].inc * n / grids[i].count);
            grids[i].count -= n;
            grids[i].inc -= nInc;
            inc += nInc;
            taken += n;
            if (grids[i].count == 0) { grids[i].itemId = 0; grids[i].inc = 0; }
        }
        return taken;
    }

    public int GetItemCount(int itemId)
    {
        int n = 0;
        for (int i = 0; i < size; i++) if (grids[i].itemId == itemId) n += grids[i].count;
        return n;
    }

    public int GetFreeRoom(int itemId)
    {
        int stack = ItemStackSize(itemId), room = 0;
        for (int i = 0; i < size; i++)
            if (grids[i].itemId == 0) room += stack;
            else if (grids[i].itemId == itemId) room += Math.Max(0, stack - grids[i].count);
        return room;
    }

    /// <summary>
    /// Every item stacks to 100 here, whereas the game takes each item's stack size from its proto.
    /// </summary>
    private static int ItemStackSize(int itemId) => 100;
}

public class FactoryStorage
{
    public PlanetFactory factory;
    public StorageComponent[] storagePool = new StorageComponent[8];
    public int storageCursor = 1;

    /// <summary>Fills the lowest free slot and points the owner entity at it.</summary>
    public StorageComponent NewStorageComponent(int entityId, int size)
    {
        int id = PlanetFactory.FreeSlot(ref storagePool, ref storageCursor, s => s != null && s.id > 0);
        var st = new StorageComponent(size) { id = id, entityId = entityId };
        storagePool[id] = st;
        if (factory != null && entityId > 0 && entityId < factory.entityPool.Length)
            factory.entityPool[entityId].storageId = id;
        return st;
    }

    public void RemoveStorageComponent(int id)
    {
        if (id > 0 && id < storagePool.Length) storagePool[id] = null;
    }
}

public class FactorySystem
{
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[8];
    public int assemblerCursor = 1;
    public MinerComponent[] minerPool = new MinerComponent[8];
    public int minerCursor = 1;
}

public class CourierData { public int itemId, itemCount; }
public struct DispenserStore { public int itemId, count, inc; }

public class DispenserComponent
{
    public int id, entityId, pcId, storageId, filter;
    public StorageComponent storage;
    public EStorageDeliveryMode storageMode;
    public EPlayerDeliveryMode playerMode;
    public int idleCourierCount, workCourierCount, pairCount, playerPairCount, holdupItemCount;
    public bool courierAutoReplenish;
    public long energy, energyMax, energyPerTick;
    public int playerOrdered, storageOrdered;
    public CourierData[] workCourierDatas;
    public DispenserStore[] holdupPackage;

    /// <summary>How many of itemId the storage below could give now, at most needCnt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int PickFromStoragePrecalc(int itemId, int needCnt)
    {
        return storage == null ? 0 : Math.Min(needCnt, storage.GetItemCount(itemId));
    }

    /// <summary>How many of itemId the storage below could take now, at most needCnt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int InsertIntoStoragePrecalc(int itemId, int needCnt, bool useBan)
    {
        // useBan is ignored, so every grid counts as free room, unlike the game, where a storage's
        // banned grids are left out when useBan is set.
        return storage == null ? 0 : Math.Min(needCnt, storage.GetFreeRoom(itemId));
    }

    /// <summary>Sets the filter to the item the storage below holds most of; no item leaves it as it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GuessFilter(PlanetFactory factory)
    {
        if (storage == null) return;
        int best = 0, bestCount = 0;
        foreach (StorageComponent.GRID g in storage.grids)
            if (g.itemId > 0 && g.count > bestCount) { best = g.itemId; bestCount = g.count; }
        if (best > 0) factory.transport.SetDispenserFilter(id, best);
    }

    /// <summary>Takes the power the network grants this tick, at most the dispenser's own maximum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPCState(long grantedPerTick)
    {
        energyPerTick = Math.Min(grantedPerTick, energyMax);
    }
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public DispenserComponent[] dispenserPool = new DispenserComponent[8];
    public int dispenserCursor = 1;
    public StationComponent[] stationPool = new StationComponent[8];
    public int stationCursor = 1;
    public bool playerDeliveryEnabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int NewDispenserComponent(int entityId, PrefabDesc desc) => AddDispenser(entityId, desc);

    internal int AddDispenser(int entityId, PrefabDesc desc)
    {
        int id = PlanetFactory.FreeSlot(ref dispenserPool, ref dispenserCursor, d => d != null && d.id > 0);
        dispenserPool[id] = new DispenserComponent
        {
            id = id, entityId = entityId, energyMax = desc.dispenserMaxEnergyAcc,
            storageMode = EStorageDeliveryMode.None, playerMode = EPlayerDeliveryMode.None
        };
        factory.entityPool[entityId].dispenserId = id;
        return id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectToDispenser(int dispenserId, int storageId)
    {
        DispenserComponent d = dispenserPool[dispenserId];
        d.storageId = storageId;
        d.storage = factory.factoryStorage.storagePool[storageId];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveDispenserComponent(int id)
    {
        if (id > 0 && id < dispenserPool.Length) dispenserPool[id] = null;
    }

    public void SetDispenserFilter(int dispenserId, int filter)
    {
        dispenserPool[dispenserId].filter = filter;
    }

    /// <summary>Counts, for each dispenser (or only the one given), the other dispensers it can trade with.</summary>
    public void RefreshDispenserTraffic(int dispenserId)
    {
        for (int i = 1; i < dispenserCursor; i++)
        {
            DispenserComponent a = dispenserPool[i];
            if (a == null || (dispenserId > 0 && i != dispenserId)) continue;
            a.pairCount = 0;
            for (int j = 1; j < dispenserCursor; j++)
            {
                DispenserComponent b = dispenserPool[j];
                if (b != null && j != i && Pairs(a, b) | Pairs(b, a)) a.pairCount++;
            }
        }
    }

    public void DeterminePlayerDeliveryEnabled(PlanetFactory factory)
    {
        playerDeliveryEnabled = GameMain.mainPlayer?.deliveryPackage != null && GameMain.mainPlayer.deliveryPackage.enable;
    }

    private static bool Pairs(DispenserComponent supply, DispenserComponent demand) =>
        supply.filter > 0 && supply.filter == demand.filter && supply.storage != null && demand.storage != null
        && supply.storageMode == EStorageDeliveryMode.Supply && demand.storageMode == EStorageDeliveryMode.Demand;

    /// <summary>
    /// One step for every supply and demand pair with the same filter: the supply side is asked
    /// what it can give, the demand side what it can take, and the smaller count moves through the
    /// factory's storage calls on the entities that own the two storages.
    /// </summary>
    public void GameTick(long time)
    {
        for (int i = 1; i < dispenserCursor; i++)
        {
            DispenserComponent d = dispenserPool[i];
            if (d == null) continue;
            PrefabDesc desc = PlanetFactory.PrefabDescByModelIndex[factory.entityPool[d.entityId].modelIndex];
            // Each dispenser gets its full workEnergyPerTick without any power network, unlike the
            // game, where its share depends on its network's supply.
            d.SetPCState(desc != null ? desc.workEnergyPerTick : 0);
        }
        for (int i = 1; i < dispenserCursor; i++)
        {
            DispenserComponent s = dispenserPool[i];
            for (int j = 1; s != null && j < dispenserCursor; j++)
            {
                DispenserComponent t = dispenserPool[j];
                if (t == null || i == j || !Pairs(s, t)) continue;
                // Items move at once, at most 100 per pair per tick and with no energy drawn,
                // unlike the game, where couriers fly items between dispensers.
                int can = s.PickFromStoragePrecalc(s.filter, 100);
                int room = can > 0 ? t.InsertIntoStoragePrecalc(s.filter, can, false) : 0;
                if (room <= 0) continue;
                int got = factory.PickFromStorage(s.storage.entityId, s.filter, room, out int inc);
                if (got > 0) factory.InsertIntoStorage(t.storage.entityId, s.filter, got, inc, out _, false);
            }
        }
    }
}

public class PlanetAuxData
{
    public PlanetData planet;
    /// <summary>Drops a point onto the planet's surface.</summary>
    public Vector3 Snap(Vector3 pos, bool onTerrain) => pos.normalized * planet.realRadius;
}

/// <summary>Maps the box colliders of entities and prebuilds back to their objects.</summary>
public class PlanetPhysics
{
    public PlanetData planet;
    private readonly Dictionary<Collider, ColliderData> _data = new Dictionary<Collider, ColliderData>();
    private readonly Dictionary<int, Collider> _byEntity = new Dictionary<int, Collider>();

    public void AddColliderData(int entityId, ColliderData cd)
    {
        // An entity keeps only one collider here, so adding another drops the first, whereas in
        // the game an entity can hold several colliders.
        RemoveEntityCollider(entityId);
        var c = new Collider { center = cd.pos, extents = cd.ext, rotation = cd.q, name = "entity" + entityId };
        c.gameObject.layer = 15;
        _data[c] = cd;
        _byEntity[entityId] = c;
    }

    public void RemoveEntityCollider(int entityId)
    {
        if (!_byEntity.TryGetValue(entityId, out Collider c)) return;
        c.Destroy();
        _data.Remove(c);
        _byEntity.Remove(entityId);
    }

    public void Clear()
    {
        foreach (int id in new List<int>(_byEntity.Keys)) RemoveEntityCollider(id);
    }

    public bool GetColliderData(Collider collider, out ColliderData cd)
    {
        cd = default;
        return collider != null && _data.TryGetValue(collider, out cd);
    }

    public void UpdateCollidersForCursor() { }
    public void SetPlanetPhysicsColliderDirty() { }
}

public static class PlanetPhysicsExtensions
{
    public static bool GetColliderData(this PlanetPhysics physics, Collider collider, ref ColliderData cd)
    {
        return physics.GetColliderData(collider, out cd);
    }
}

public class PlanetData
{
    public int id;
    public float realRadius = 200f;
    public PlanetFactory factory;
    public PlanetPhysics physics;
    public PlanetAuxData aux;

    public PlanetData()
    {
        physics = new PlanetPhysics { planet = this };
        aux = new PlanetAuxData { planet = this };
    }
}
