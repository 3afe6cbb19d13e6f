/*
 * Stand-in for the host game's build tools and blueprints: the addon tool that places a held
 * dispenser, the blueprint copy tool that turns selected entities into blueprint buildings, the
 * paste tool that makes previews and prebuilds from them, and plain sphere math between world
 * positions and blueprint offsets (metres along longitude and latitude, height above the radius).
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BuildPreview
{
    public ItemProto item;
    public PrefabDesc desc;
    public int objId, inputObjId, inputFromSlot, inputToSlot, bpgpuiModelId, recipeId, filterId;
    public Vector3 lpos, lpos2;
    public Quaternion lrot, lrot2;
    public BuildPreview input;
    public EBuildCondition condition;
}

public class BuildTool
{
    public PlanetData planet;
    public PlanetFactory factory;
    public PlayerController controller;
    public PlayerAction_Build actionBuild;
    public bool active;
    public List<BuildPreview> buildPreviews = new List<BuildPreview>();
    public Ray mouseRay;

    public void _Open() { active = true; }
    public void _Close() { active = false; }
    public void _GameTick(long time) { }

    /// <summary>Makes a prebuild for every Ok preview, then writes each preview's input link onto it.</summary>
    protected static void MakePrebuilds(PlanetFactory factory, IList<BuildPreview> previews)
    {
        foreach (BuildPreview p in previews)
        {
            if (p == null || p.condition != EBuildCondition.Ok || p.item == null) continue;
            var pd = new PrebuildData
            {
                protoId = (short)p.item.ID, modelIndex = (short)p.item.ModelIndex, pos = p.lpos, rot = p.lrot,
                recipeId = p.recipeId, filterId = p.filterId
            };
            pd.InitParametersArray(0);
            p.objId = -factory.AddPrebuildDataWithComponents(pd);
        }
        foreach (BuildPreview p in previews)
        {
            if (p == null || p.objId >= 0) continue;
            int other = p.input != null ? p.input.objId : p.inputObjId;
            if (other != 0) factory.WriteObjectConn(p.objId, p.inputToSlot, false, other, p.inputFromSlot);
        }
    }

    /// <summary>A belt addon needs a belt under it; there are no belts here, so it never has one.</summary>
    protected static bool NeedsBelt(BuildPreview p) => p.desc != null && p.desc.addonType == EAddonType.Belt;
}

public class BuildTool_Addon : BuildTool
{
    public ItemProto handItem;
    public PrefabDesc handPrefabDesc;
    public int castObjectId;
    public Vector3 castObjectPos, cursorTarget;
    public bool cursorValid, multiLevelCovering;

    public bool UpdateHandItem()
    {
        handItem = LDB.items.Select(controller.cmd.refId);
        handPrefabDesc = handItem?.prefabDesc;
        return handPrefabDesc != null;
    }

    /// <summary>Looks for a belt under the cursor; the stand-in world has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRaycast()
    {
        castObjectId = 0;
        cursorValid = false;
        multiLevelCovering = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeterminePreviews()
    {
        buildPreviews.Clear();
        if (handPrefabDesc == null) return;
        buildPreviews.Add(new BuildPreview
        {
            item = handItem, desc = handPrefabDesc, lpos = castObjectPos, lpos2 = castObjectPos,
            lrot = Quaternion.identity, lrot2 = Quaternion.identity, condition = EBuildCondition.Ok
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckBuildConditions()
    {
        bool ok = true;
        foreach (BuildPreview p in buildPreviews)
        {
            p.condition = NeedsBelt(p) ? EBuildCondition.NoFrameBelt : EBuildCondition.Ok;
            ok &= p.condition == EBuildCondition.Ok;
        }
        return ok;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreatePrebuilds()
    {
        MakePrebuilds(factory, buildPreviews);
    }
}

public class BlueprintArea { public int index, width, height; }

public class BlueprintBuilding
{
    public int index, areaIndex, itemId, modelIndex, recipeId, filterId, inputFromSlot, inputToSlot;
    public float localOffset_x, localOffset_y, localOffset_z, yaw;
    public BlueprintBuilding inputObj;
}

public class BlueprintData
{
    public BlueprintBuilding[] buildings = new BlueprintBuilding[0];
    public BlueprintArea[] areas = new BlueprintArea[0];
    public int primaryAreaIdx, cursorTargetArea, dragBoxSize_x, dragBoxSize_y, cursorOffset_x, cursorOffset_y;

    public static BlueprintData CreateNew() => new BlueprintData { areas = new[] { new BlueprintArea() } };
}

public struct BPGratBox { public float x, y, z, w; }
public struct IntVector4 { public int x, y, z, w; }

public static class BlueprintUtils
{
    public static float GetLongitudeRad(Vector3 npos) => (float)Math.Atan2(npos.z, npos.x);
    public static float GetLatitudeRad(Vector3 npos) => (float)Math.Asin(Math.Max(-1f, Math.Min(1f, npos.y)));

    public static Vector3 FromLonLat(float lon, float lat, float dist) =>
        new Vector3((float)(Math.Cos(lat) * Math.Cos(lon)), (float)Math.Sin(lat), (float)(Math.Cos(lat) * Math.Sin(lon))) * dist;

    /// <summary>The cursor sits on the ground point; the stand-in does not turn blueprints.</summary>
    public static Vector3 RecalculateCursorPos(Vector3 ground, float yaw, BlueprintData bp, int areaIndex, int segment) => ground;

    public static void SnapTropic(PlayerAction_Build actionBuild, BlueprintData bp, Vector3[] dots, int count, float yaw, int segment) { }
}

public class BuildTool_BlueprintCopy : BuildTool
{
    public HashSet<int> selectedObjIds = new HashSet<int>();
    public bool selectReforms;
    public float divideLineRad;
    public BlueprintData blueprint;

    /// <summary>One building per selected entity, with its proto, offset, recipe, filter and the input link of its slot 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GenerateBlueprintData()
    {
        if (selectedObjIds.Count == 0) return false;
        float r = planet.realRadius;
        var list = new List<BlueprintBuilding>();
        var byEntity = new Dictionary<int, BlueprintBuilding>();
        foreach (int id in selectedObjIds)
        {
            EntityData e = factory.entityPool[id];
            Vector3 n = e.pos.normalized;
            var b = new BlueprintBuilding
            {
                index = list.Count, itemId = e.protoId, modelIndex = e.modelIndex,
                localOffset_x = (BlueprintUtils.GetLongitudeRad(n) - divideLineRad) * r,
                localOffset_y = BlueprintUtils.GetLatitudeRad(n) * r,
                localOffset_z = e.pos.magnitude - r,
                recipeId = e.assemblerId > 0 ? factory.factorySystem.assemblerPool[e.assemblerId].recipeId : 0,
                filterId = e.dispenserId > 0 ? factory.transport.dispenserPool[e.dispenserId].filter : 0
            };
            list.Add(b);
            byEntity[id] = b;
        }
        foreach (int id in selectedObjIds)
        {
            factory.ReadObjectConn(id, 0, out _, out int other, out int otherSlot);
            if (other > 0 && byEntity.TryGetValue(other, out BlueprintBuilding input))
            {
                byEntity[id].inputObj = input;
                byEntity[id].inputFromSlot = otherSlot;
                byEntity[id].inputToSlot = 0;
            }
        }
        blueprint.buildings = list.ToArray();
        return true;
    }
}

public class BuildTool_BlueprintPaste : BuildTool
{
    public BlueprintData blueprint;
    public BuildPreview[] bpPool = new BuildPreview[64];
    public int bpCursor;
    public bool cursorValid, isDragging, useReforms, quickPaste;
    public Vector3 castGroundPosSnapped, castGroundPos, cursorTarget;
    public float yaw;
    public int anchorType, dotsCursor, segment = 200;
    public Vector3[] dotsSnapped;
    public BPGratBox[] bpGratBoxArr;
    public IntVector4[] bpGratBoxConditionArr;

    /// <summary>One preview per building around the first cursor dot; input links point at the previews of their buildings.</summary>
    public void DeterminePreviewsPrestage(bool forceRefresh, bool check)
    {
        bpCursor = 0;
        if (blueprint?.buildings == null || dotsSnapped == null || dotsCursor <= 0) return;
        Vector3 c = dotsSnapped[0].normalized;
        float cLon = BlueprintUtils.GetLongitudeRad(c), cLat = BlueprintUtils.GetLatitudeRad(c), r = planet.realRadius;
        BlueprintBuilding[] bs = blueprint.buildings;
        if (bpPool.Length < bs.Length) bpPool = new BuildPreview[bs.Length];
        BlueprintBuilding first = bs.Length > 0 ? bs[0] : null;
        for (int i = 0; i < bs.Length; i++)
        {
            BlueprintBuilding b = bs[i];
            ItemProto item = LDB.items.Select(b.itemId);
            // Only the first snapped dot is used, so a dragged paste yields one copy here, whereas
            // the game lays a copy at each dot.
            Vector3 pos = BlueprintUtils.FromLonLat(cLon + (b.localOffset_x - first.localOffset_x) / r,
                cLat + (b.localOffset_y - first.localOffset_y) / r, r + b.localOffset_z);
            Vector3 up = pos.normalized;
            Vector3 north = Vector3.ProjectOnPlane(Vector3.up, up);
            if (north.sqrMagnitude < 1e-6f) north = Vector3.ProjectOnPlane(Vector3.forward, up);
            // Every preview faces north whatever yaw holds, unlike the game's paste tool, which
            // turns the pasted buildings by the yaw.
            Quaternion rot = Quaternion.LookRotation(north.normalized, up);
            bpPool[i] = new BuildPreview
            {
                item = item, desc = item?.prefabDesc, lpos = pos, lpos2 = pos, lrot = rot, lrot2 = rot, bpgpuiModelId = 1,
                recipeId = b.recipeId, filterId = b.filterId, condition = EBuildCondition.Ok
            };
        }
        for (int i = 0; i < bs.Length; i++)
        {
            if (bs[i].inputObj == null) continue;
            bpPool[i].input = bpPool[bs[i].inputObj.index];
            bpPool[i].inputFromSlot = bs[i].inputFromSlot;
            bpPool[i].inputToSlot = bs[i].inputToSlot;
        }
        bpCursor = bs.Length;
    }

    public void UpdateCollidersForCursor() { }
    public void ActiveColliders(BuildModel model) { }
    public void DeactiveColliders(BuildModel model) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckBuildConditions()
    {
        bool ok = bpCursor > 0;
        for (int i = 0; i < bpCursor; i++)
        {
            BuildPreview p = bpPool[i];
            // No collider overlap test is made, so previews never collide with each other or with
            // built entities here; only an unknown item gives Collide. The game rejects
            // overlapping placements.
            p.condition = p.item == null ? EBuildCondition.Collide : NeedsBelt(p) ? EBuildCondition.NoFrameBelt : EBuildCondition.Ok;
            ok &= p.condition == EBuildCondition.Ok;
        }
        return ok;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreatePrebuilds()
    {
        MakePrebuilds(factory, new ArraySegment<BuildPreview>(bpPool, 0, bpCursor));
    }
}

/// <summary>A building's copied settings; applying them sets an assembler's recipe and a dispenser's filter.</summary>
public struct BuildingParameters
{
    public int recipeId, filterId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PasteToFactoryObject(int objectId, PlanetFactory factory)
    {
        CopyOnto(objectId, recipeId, filterId, factory);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyPrebuildParametersToEntity(int entityId, int recipeId, int filterId, PlanetFactory factory) =>
        CopyOnto(entityId, recipeId, filterId, factory);

    private static void CopyOnto(int entityId, int recipeId, int filterId, PlanetFactory factory)
    {
        EntityData e = factory.entityPool[entityId];
        if (e.assemblerId > 0 && recipeId > 0)
            factory.factorySystem.assemblerPool[e.assemblerId].SetRecipe(recipeId, factory.entitySignPool);
        if (e.dispenserId > 0 && filterId > 0)
            factory.transport.SetDispenserFilter(e.dispenserId, filterId);
    }
}
