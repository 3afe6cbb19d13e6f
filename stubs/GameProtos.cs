/*
 * Stand-in for the host game's data tables: protos, proto sets keyed by id, the LDB holder, the
 * prefab descriptions that buildings are made from, and the research history.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class Proto
{
    public int ID;
    public string Name = "";
    public string SID = "";
    public string sid = "";
    public string name = "";
}

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    private Dictionary<int, int> dataIndices = new Dictionary<int, int>();

    public void OnAfterDeserialize()
    {
        dataIndices = new Dictionary<int, int>();
        for (int i = 0; i < dataArray.Length; i++)
            if (dataArray[i] != null) dataIndices[dataArray[i].ID] = i;
    }

    public T Select(int id)
    {
        return dataIndices.TryGetValue(id, out int i) && i < dataArray.Length ? dataArray[i] : null;
    }
}

public class ItemProtoSet : ProtoSet<ItemProto> { }
public class RecipeProtoSet : ProtoSet<RecipeProto> { }
public class TechProtoSet : ProtoSet<TechProto> { }
public class ModelProtoSet : ProtoSet<ModelProto> { }

public static class LDB
{
    public static ItemProtoSet items = new ItemProtoSet();
    public static RecipeProtoSet recipes = new RecipeProtoSet();
    public static TechProtoSet techs = new TechProtoSet();
    public static ModelProtoSet models = new ModelProtoSet();
}

public class ItemProto : Proto
{
    public int ModelIndex;
    public PrefabDesc prefabDesc;
    public string IconPath = "";
    public string IconTag = "";
    public bool IsEntity;
    public bool CanBuild;
    private Sprite _iconSprite;
    /// <summary>
    /// The sprite here is an empty one named after the last path segment, unlike the game, which
    /// loads the sprite from its resources at IconPath.
    /// </summary>
    public Sprite iconSprite => _iconSprite ?? (string.IsNullOrEmpty(IconPath) ? null : _iconSprite = new Sprite { name = IconPath.Substring(IconPath.LastIndexOf('/') + 1) });
}

public class ModelProto : Proto
{
    public PrefabDesc prefabDesc;
}

public enum ERecipeType : byte { None, Smelt, Chemical, Refine, Assemble, Particle, Exchange, PhotonStore, Fractionate, Research = 15 }

public class RecipeProto : Proto
{
    public ERecipeType Type;
    public int TimeSpend;
    public int[] Items = new int[0];
    public int[] ItemCounts = new int[0];
    public int[] Results = new int[0];
    public int[] ResultCounts = new int[0];
}

public class TechProto : Proto
{
    public string Desc = "";
    public string Conclusion = "";
    public bool Published, IsHiddenTech, IsObsolete, IsLabTech, PreTechsMax;
    public int Level, MaxLevel, LevelCoef1, LevelCoef2;
    public long HashNeeded;
    public int[] PreItem, PreTechs, PreTechsImplicit, Items, ItemPoints, PropertyOverrideItems, PropertyItemCounts;
    public int[] UnlockRecipes, UnlockFunctions, AddItems, AddItemCounts;
    public double[] UnlockValues;
    public Vector2 Position;
    public string IconPath = "";
    public string IconTag = "";
    public string description = "";
    public string iconTagString = "";
    public string iconNameTagString = "";
    public int page;
    public TechProto[] preTechArray, postTechArray;
    public ItemProto[] itemArray;
    public RecipeProto[] unlockRecipeArray;
    private Sprite _iconSprite;
    /// <summary>
    /// Nothing here ever sets the backing field, so this is always null, unlike the game, which
    /// loads the icon from IconPath.
    /// </summary>
    public Sprite iconSprite => _iconSprite;

    /// <summary>Fills the shown texts; there is no translation table, so they are the raw ones.</summary>
    public void Preload()
    {
        name = Name;
        description = Desc;
        iconTagString = IconTag;
        iconNameTagString = IconTag + name;
        page = IsLabTech ? 1 : 0;
    }

    /// <summary>Resolves the id lists into proto arrays.</summary>
    public void Preload2()
    {
        preTechArray = Resolve(PreTechs, LDB.techs);
        itemArray = Resolve(Items, LDB.items);
        unlockRecipeArray = Resolve(UnlockRecipes, LDB.recipes);
        var post = new List<TechProto>();
        foreach (TechProto t in LDB.techs.dataArray)
            if (t?.PreTechs != null && Array.IndexOf(t.PreTechs, ID) >= 0) post.Add(t);
        postTechArray = post.ToArray();
    }

    private static TP[] Resolve<TP>(int[] ids, ProtoSet<TP> set) where TP : Proto
    {
        if (ids == null) return new TP[0];
        var r = new TP[ids.Length];
        for (int i = 0; i < ids.Length; i++) r[i] = set.Select(ids[i]);
        return r;
    }

    public string UnlockFunctionText(StringBuilder sb)
    {
        for (int i = 0; UnlockFunctions != null && i < UnlockFunctions.Length; i++)
            sb.AppendLine("function " + UnlockFunctions[i] + " +" + (UnlockValues != null && i < UnlockValues.Length ? UnlockValues[i] : 0));
        return sb.ToString();
    }
}

public enum EObjectType { Entity, Prebuild, Vegetable, Vein }
public enum EMinerType { None, Water, Vein, Oil }
public enum EAddonType { None, Belt, Storage }
public enum EStorageDeliveryMode { None, Supply, Demand }
public enum EPlayerDeliveryMode { None, Supply, Recycle, Both }
public enum ELogisticStorage { None, Supply, Demand }

/// <summary>Why a preview can or cannot be built; the unnamed numbers have no meaning here.</summary>
public enum EBuildCondition
{
    Ok = 0,
    Collide = 1,
    NeedArea = 3,
    AlreadyCovered = 4,
    ConnectBlock = 23,
    NoFrameBelt = 30,
    InLaunchArea = 34,
    NotInSolarSailLifeArea = 53,
    CantBuildInAbyss = 54,
}

public struct ColliderData
{
    public Vector3 pos;
    public Vector3 ext;
    public Quaternion q;
    public bool isForBuild;
    public EObjectType objType;
    public int objId;
}

public class PrefabDesc
{
    public int modelIndex;
    public bool isDispenser, isStorage, isAssembler, isBattleBase, isVeinCollector, isStation;
    public EMinerType minerType;
    public ERecipeType assemblerRecipeType;
    public int assemblerSpeed = 1;
    public EAddonType addonType;
    public int storageCol, storageRow;
    public int dispenserMaxCourierCount;
    public long dispenserMaxEnergyAcc;
    public long workEnergyPerTick;
    public ColliderData[] colliders;
    public ColliderData buildCollider;
    public Pose[] addonAreaPoses;
}

public struct TechState
{
    public bool unlocked;
    public int curLevel, maxLevel;
    public long hashUploaded, hashNeeded;
    public int uPointPerHash;
}

/// <summary>Research bookkeeping: a queue whose head takes hash until its tech is unlocked.</summary>
public class GameHistoryData
{
    public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
    public int[] techQueue = new int[0];
    public int currentTech => techQueue.Length > 0 ? techQueue[0] : 0;
    public float logisticCourierSpeed = 5f;
    public float logisticCourierSpeedScale = 1f;
    public float logisticCourierSpeedModified => logisticCourierSpeed * logisticCourierSpeedScale;
    public int logisticCourierCarries = 1;
    public float dispenserDeliveryMaxAngle = 30f;

    public bool TechUnlocked(int id) => techStates.TryGetValue(id, out TechState s) && s.unlocked;

    public bool PreTechUnlocked(int id)
    {
        TechProto t = LDB.techs.Select(id);
        if (t == null) return false;
        foreach (int pre in t.PreTechs ?? new int[0])
            if (!TechUnlocked(pre)) return false;
        return true;
    }

    public bool CanEnqueueTech(int id) =>
        LDB.techs.Select(id) != null && !TechUnlocked(id) && Array.IndexOf(techQueue, id) < 0 && PreTechUnlocked(id);

    public void EnqueueTech(int id)
    {
        TechProto t = LDB.techs.Select(id);
        if (!techStates.ContainsKey(id))
            techStates[id] = new TechState { curLevel = t.Level, maxLevel = t.MaxLevel, hashNeeded = t.HashNeeded, uPointPerHash = 1 };
        var q = new List<int>(techQueue) { id };
        techQueue = q.ToArray();
    }

    public void AddTechHash(long amount)
    {
        int id = currentTech;
        if (id == 0 || !techStates.TryGetValue(id, out TechState s)) return;
        s.hashUploaded += amount;
        if (s.hashUploaded >= s.hashNeeded)
        {
            s.hashUploaded = s.hashNeeded;
            s.unlocked = true;
            var q = new List<int>(techQueue);
            q.RemoveAt(0);
            techQueue = q.ToArray();
            TechProto t = LDB.techs.Select(id);
            // Function 34 is the courier speed bonus that the plug-in's tech names.
            for (int i = 0; t.UnlockFunctions != null && i < t.UnlockFunctions.Length; i++)
                if (t.UnlockFunctions[i] == 34) logisticCourierSpeedScale += (float)t.UnlockValues[i];
        }
        techStates[id] = s;
    }
}
