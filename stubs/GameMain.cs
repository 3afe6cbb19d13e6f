/*
 * Stand-in for the host game's main objects: GameMain and its data, the player with its package
 * and controller, the build action with its tools, and the save file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class GPUInstancingManager
{
    public bool AlterModel(int modelIndex, int modelId, int objId, Vector3 pos, Quaternion rot, bool setBuffer) => true;
}

public class GameData
{
    public PlanetFactory[] factories = new PlanetFactory[4];
    public int factoryCount;
    public PlanetFactory localLoadedPlanetFactory;

    public void GameTick(long time)
    {
        // Only the factories are ticked in this stub; the game's tick also advances the player,
        // research and the rest of the game data.
        for (int i = 0; i < factoryCount; i++) factories[i]?.GameTick(time);
    }
}

public static class GameMain
{
    public static Player mainPlayer;
    public static GameData data;
    public static long gameTick;
    public static GPUInstancingManager gpuiManager = new GPUInstancingManager();
    public static GameHistoryData history;
}

public class DeliveryPackage
{
    public bool unlocked, enable;
    public int activeCount = 10;
}

public class Player
{
    public PlanetData planetData;
    public PlanetFactory factory => planetData?.factory;
    public Transform transform = new Transform();
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Vector3 forward => transform.rotation * Vector3.forward;
    public StorageComponent package = new StorageComponent(40);
    public DeliveryPackage deliveryPackage = new DeliveryPackage();
    public PlayerController controller;
}

public class CommandState
{
    public int refId, state, stage;
    public Vector3 target, test;
}

public class PlayerController
{
    public Player player;
    public CommandState cmd = new CommandState();
    public PlayerAction_Build actionBuild;
}

public class BuildModel
{
    public int cursorState;
}

public class PlayerAction_Build
{
    public PlayerController controller;
    public bool active;
    public BuildModel model = new BuildModel();
    public BuildTool_Addon addonTool;
    public BuildTool_BlueprintCopy blueprintCopyTool;
    public BuildTool_BlueprintPaste blueprintPasteTool;

    public PlayerAction_Build(PlayerController controller)
    {
        this.controller = controller;
        addonTool = new BuildTool_Addon();
        blueprintCopyTool = new BuildTool_BlueprintCopy();
        blueprintPasteTool = new BuildTool_BlueprintPaste();
        foreach (BuildTool t in new BuildTool[] { addonTool, blueprintCopyTool, blueprintPasteTool })
        {
            t.controller = controller;
            t.actionBuild = this;
        }
    }

    public void Open() { active = true; }
    public void CloseWithoutResetAxes() { active = false; }

    public void SetToolsFactoryReferences()
    {
        PlanetData planet = controller.player.planetData;
        foreach (BuildTool t in new BuildTool[] { addonTool, blueprintCopyTool, blueprintPasteTool })
        {
            t.planet = planet;
            t.factory = planet?.factory;
        }
    }
}

/// <summary>Writes and reads the main player's factory, entities and components, to a file per name.</summary>
public static class GameSave
{
    /// <summary>
    /// The save folder here is the process's current directory, unlike the game, which keeps its
    /// saves in a folder under the user's documents.
    /// </summary>
    public static string saveFolder = Environment.CurrentDirectory;

    private static string PathOf(string name) => Path.Combine(saveFolder, name + ".dsv");

    public static bool SaveCurrentGame(string name)
    {
        // Only the main player's factory goes into the file here, whereas the game's save holds
        // the whole game data, every factory included.
        PlanetFactory f = GameMain.mainPlayer?.factory;
        if (f == null) return false;
        using (var w = new BinaryWriter(File.Create(PathOf(name))))
            WriteFactory(f, w);
        return true;
    }

    public static bool LoadCurrentGame(string name)
    {
        PlanetFactory f = GameMain.mainPlayer?.factory;
        if (f == null || !File.Exists(PathOf(name))) return false;
        using (var r = new BinaryReader(File.OpenRead(PathOf(name))))
        {
            // Loading here frees the existing factory and imports into that same object, unlike
            // the game, which builds fresh game data from the file.
            f.Free();
            f.Import(r);
        }
        // As in the game, loaded entities get their display once the import has ended.
        for (int i = 1; i < f.entityCursor; i++) if (f.entityPool[i].id == i) f.CreateEntityDisplayComponents(i);
        return true;
    }

    private static void V(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    private static Vector3 V(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    private static void Ints(BinaryWriter w, int[] a) { w.Write(a == null ? -1 : a.Length); if (a != null) foreach (int x in a) w.Write(x); }
    private static int[] Ints(BinaryReader r) { int n = r.ReadInt32(); if (n < 0) return null; var a = new int[n]; for (int i = 0; i < n; i++) a[i] = r.ReadInt32(); return a; }

    private static void WriteFactory(PlanetFactory f, BinaryWriter w)
    {
        w.Write(f.entityCursor);
        for (int i = 1; i < f.entityCursor; i++)
        {
            EntityData e = f.entityPool[i];
            w.Write(e.id); w.Write(e.protoId); w.Write(e.modelIndex); V(w, e.pos);
            w.Write(e.rot.x); w.Write(e.rot.y); w.Write(e.rot.z); w.Write(e.rot.w);
        }
        w.Write(f.conns.Count);
        foreach (var kv in f.conns)
        {
            w.Write(kv.Key.Item1); w.Write(kv.Key.Item2); w.Write(kv.Value.Item1); w.Write(kv.Value.Item2); w.Write(kv.Value.Item3);
        }
        for (int i = 1; i < f.entityCursor; i++)
        {
            EntityData e = f.entityPool[i];
            if (e.id != i) continue;
            w.Write(e.storageId);
            StorageComponent st = e.storageId > 0 ? f.factoryStorage.storagePool[e.storageId] : null;
            w.Write(st != null ? st.size : 0);
            for (int g = 0; st != null && g < st.size; g++) { w.Write(st.grids[g].itemId); w.Write(st.grids[g].count); w.Write(st.grids[g].inc); }
            AssemblerComponent a = e.assemblerId > 0 ? f.factorySystem.assemblerPool[e.assemblerId] : default;
            w.Write(a.recipeId); Ints(w, a.served); Ints(w, a.incServed); Ints(w, a.produced);
            MinerComponent m = e.minerId > 0 ? f.factorySystem.minerPool[e.minerId] : default;
            w.Write(m.productId); w.Write(m.productCount);
            DispenserComponent d = e.dispenserId > 0 ? f.transport.dispenserPool[e.dispenserId] : null;
            w.Write(d != null);
            if (d == null) continue;
            w.Write(d.storageId); w.Write(d.storage != null ? d.storage.entityId : 0);
            w.Write(d.filter); w.Write((int)d.storageMode); w.Write((int)d.playerMode);
            w.Write(d.idleCourierCount); w.Write(d.courierAutoReplenish); w.Write(d.energy);
        }
    }

    /// <summary>Entities come back under their own ids, with the same components, so ids in the connection table stay right.</summary>
    internal static void ReadFactory(PlanetFactory f, BinaryReader r)
    {
        int cursor = r.ReadInt32();
        var saved = new EntityData[cursor];
        for (int i = 1; i < cursor; i++)
            saved[i] = new EntityData
            {
                id = r.ReadInt32(), protoId = r.ReadInt16(), modelIndex = r.ReadInt16(), pos = V(r),
                rot = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle())
            };
        int nConn = r.ReadInt32();
        var conns = new List<((int, int), (bool, int, int))>();
        for (int i = 0; i < nConn; i++) conns.Add(((r.ReadInt32(), r.ReadInt32()), (r.ReadBoolean(), r.ReadInt32(), r.ReadInt32())));
        // Placeholders keep the ids of free slots free while the live entities are added in order.
        var links = new List<(int dispenserId, int hostEntity)>();
        for (int i = 1; i < cursor; i++)
        {
            EntityData e = saved[i];
            if (e.id != i)
            {
                f.entityPool = f.entityPool.Length > i ? f.entityPool : Grow(f.entityPool, i);
                f.entityPool[i].id = -1;
                f.entityCursor = i + 1;
                continue;
            }
            e.alt = e.pos.magnitude; e.localized = true;
            foreach (var c in conns) if (c.Item1.Item1 == i) f.conns[c.Item1] = c.Item2;
            int eid = f.AddEntity(e, 0, false);
            int storageId = r.ReadInt32(), size = r.ReadInt32();
            StorageComponent st = null;
            if (size > 0)
            {
                st = f.entityPool[eid].storageId > 0 ? f.factoryStorage.storagePool[f.entityPool[eid].storageId] : f.factoryStorage.NewStorageComponent(eid, size);
                for (int g = 0; g < size; g++) { int item = r.ReadInt32(), cnt = r.ReadInt32(), inc = r.ReadInt32(); if (g < st.size) st.AddItem(item, cnt, inc, out _); }
            }
            int recipeId = r.ReadInt32();
            int[] served = Ints(r), incServed = Ints(r), produced = Ints(r);
            int aid = f.entityPool[eid].assemblerId;
            if (aid > 0 && recipeId > 0)
            {
                f.factorySystem.assemblerPool[aid].SetRecipe(recipeId, f.entitySignPool);
                f.factorySystem.assemblerPool[aid].served = served;
                f.factorySystem.assemblerPool[aid].incServed = incServed;
                f.factorySystem.assemblerPool[aid].produced = produced;
            }
            int productId = r.ReadInt32(), productCount = r.ReadInt32();
            int mid = f.entityPool[eid].minerId;
            if (mid > 0) { f.factorySystem.minerPool[mid].productId = productId; f.factorySystem.minerPool[mid].productCount = productCount; }
            if (!r.ReadBoolean()) continue;
            DispenserComponent d = f.transport.dispenserPool[f.entityPool[eid].dispenserId];
            r.ReadInt32();
            int storageEntity = r.ReadInt32();
            d.filter = r.ReadInt32(); d.storageMode = (EStorageDeliveryMode)r.ReadInt32(); d.playerMode = (EPlayerDeliveryMode)r.ReadInt32();
            d.idleCourierCount = r.ReadInt32(); d.courierAutoReplenish = r.ReadBoolean(); d.energy = r.ReadInt64();
            if (storageEntity > 0) links.Add((d.id, storageEntity));
        }
        for (int i = 1; i < f.entityCursor; i++) if (f.entityPool[i].id == -1) f.entityPool[i].id = 0;
        foreach (var c in conns) f.conns[c.Item1] = c.Item2;
        // A dispenser goes back onto the storage its host owns, the way it was saved.
        foreach (var (did, host) in links)
        {
            int sid = f.entityPool[host].storageId;
            if (sid <= 0 && f.entityPool[host].id == host) sid = f.factoryStorage.NewStorageComponent(host, 1).id;
            if (sid > 0) f.transport.ConnectToDispenser(did, sid);
        }
    }

    private static EntityData[] Grow(EntityData[] pool, int index)
    {
        Array.Resize(ref pool, Math.Max(pool.Length * 2, index + 1));
        return pool;
    }
}
