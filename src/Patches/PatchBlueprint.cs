/*
 * Lets blueprint pastes place belt-addon dispensers on production hosts. After the game checks
 * build conditions, each dispenser preview that fails with a forcible condition is marked Ok and
 * given a host link. The link is tried in order from the preview's existing input, then a host
 * preview in the same paste found by position, then a built entity or prebuild at that position.
 * If every preview with a blueprint model id is then acceptable, the whole check is made to pass.
 * Around CreatePrebuilds, battlefield-base inputs are detached and later restored through a
 * thread-static list shared by the prefix and postfix.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using DispenserEverywhere.Core;

namespace DispenserEverywhere.Patches
{
    [HarmonyPatch(typeof(BuildTool_BlueprintPaste))]
    internal static class PatchBlueprint
    {
        /// <summary>
        /// Pairs a preview with the input preview that the prefix removed, so the postfix can put
        /// it back.
        /// </summary>
        private sealed class SwappedInput
        {
            public BuildPreview Preview;
            public BuildPreview OriginalInput;
        }

        /// <summary>
        /// Thread-static so that the postfix reads the same list the prefix filled on that thread.
        /// The list is reused and cleared for each paste instead of being reallocated.
        /// </summary>
        [System.ThreadStatic]
        private static List<SwappedInput> _swapped;

        [HarmonyPostfix]
        [HarmonyPatch("CheckBuildConditions")]
        internal static void CheckBuildConditions_Postfix(BuildTool_BlueprintPaste __instance, ref bool __result)
        {
            if (!ModConfig.Enabled.Value || !ModConfig.AllowBlueprint.Value)
                return;

            // Only the first bpCursor entries of the pool belong to the current paste.
            BuildPreview[] pool = __instance.bpPool;
            int cursor = __instance.bpCursor;
            if (pool == null || cursor <= 0)
                return;

            bool changed = false;
            for (int i = 0; i < cursor && i < pool.Length; i++)
            {
                BuildPreview pv = pool[i];
                if (pv?.desc == null || !pv.desc.isDispenser || pv.desc.addonType != EAddonType.Belt)
                    continue;
                // Previews that are already Ok need nothing. Conditions outside CanForce's list
                // stay blocked.
                if (pv.condition == EBuildCondition.Ok || !CanForce(pv.condition))
                    continue;

                // Case 1: the blueprint already links the dispenser to a host preview. The host's
                // objId is copied into inputObjId only when it is non-zero and no inputObjId is
                // set, using the slot pair 13/0.
                if (pv.input != null && pv.input.desc != null && IsLinkableHostDesc(pv.input.desc))
                {
                    EBuildCondition originalCondition = pv.condition;
                    int savedObjId = pv.input.objId;
                    if (savedObjId != 0 && pv.inputObjId == 0)
                    {
                        pv.inputObjId = savedObjId;
                        pv.inputFromSlot = 13;
                        pv.inputToSlot = 0;
                    }
                    pv.condition = EBuildCondition.Ok;
                    changed = true;
                    Log.Info("[Blueprint] 放行配送器预览（蓝图宿主 "
                             + (pv.input.desc.isBattleBase ? "基站" : "装配器族/采矿机")
                             + "，原条件=" + originalCondition + "）");
                    continue;
                }

                // Case 2: there is no link at all, so look for a host preview in this paste whose
                // placement point lies within 0.2 m of the dispenser.
                if (pv.input == null && pv.inputObjId == 0)
                {
                    BuildPreview hostPv = FindHostPreviewByGeometry(pool, cursor, i, pv);
                    if (hostPv != null)
                    {
                        pv.input = hostPv;
                        pv.inputFromSlot = 13;
                        pv.inputToSlot = 0;
                        pv.condition = EBuildCondition.Ok;
                        changed = true;
                        Log.Info("[Blueprint] 配送器预览按几何补蓝图内宿主预览（item=" + hostPv.item.ID + "）");
                        continue;
                    }
                }

                // Case 3: there is still no link, so fall back to a built host entity at the
                // dispenser's position, then a host prebuild. A prebuild id is stored negated, so
                // prebuild 57 becomes inputObjId -57, which keeps it apart from positive entity
                // ids.
                if (pv.input == null && pv.inputObjId == 0)
                {
                    int hostId = DispenserLinker.FindLinkableHostAt(__instance.factory, pv.lpos);
                    if (hostId <= 0)
                    {
                        int pre = DispenserLinker.FindLinkableHostPrebuildAt(__instance.factory, pv.lpos);
                        if (pre > 0) hostId = -pre;
                    }
                    // If neither lookup finds a host, the preview keeps its failing condition.
                    if (hostId != 0)
                    {
                        pv.inputObjId = hostId;
                        pv.inputFromSlot = 13;
                        pv.inputToSlot = 0;
                        pv.condition = EBuildCondition.Ok;
                        changed = true;
                        Log.Info("[Blueprint] 配送器预览按坐标补宿主 " + hostId);
                    }
                }
            }

            // When nothing was changed, the game's own result stands.
            if (!changed)
                return;

            // Only previews with a blueprint model id are scanned. Ok and the raw values 2 and 28
            // count as acceptable. Any other condition stops the scan and leaves __result as the
            // game set it.
            bool allResolved = true;
            for (int i = 0; i < cursor && i < pool.Length; i++)
            {
                BuildPreview pv = pool[i];
                if (pv == null || pv.bpgpuiModelId <= 0)
                    continue;
                switch (pv.condition)
                {
                    case EBuildCondition.Ok:
                    case (EBuildCondition)2:
                    case (EBuildCondition)28:
                        break;
                    default:
                        allResolved = false;
                        break;
                }
                if (!allResolved)
                    break;
            }
            if (allResolved)
            {
                __result = true;
                // Also sets the build model's cursorState to 0. Any exception on that path is
                // swallowed, so the forced result still stands.
                try { __instance.actionBuild.model.cursorState = 0; } catch { }
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch("CreatePrebuilds")]
        internal static void CreatePrebuilds_Prefix(BuildTool_BlueprintPaste __instance)
        {
            if (!ModConfig.Enabled.Value || !ModConfig.AllowBlueprint.Value)
                return;
            BuildPreview[] pool = __instance.bpPool;
            int cursor = __instance.bpCursor;
            if (pool == null)
                return;
            List<SwappedInput> list = _swapped;
            if (list == null) { list = new List<SwappedInput>(); _swapped = list; }
            list.Clear();
            for (int i = 0; i < cursor && i < pool.Length; i++)
            {
                BuildPreview pv = pool[i];
                if (pv?.desc == null || !pv.desc.isDispenser || pv.desc.addonType != EAddonType.Belt)
                    continue;
                // Only battlefield-base inputs are detached. Other hosts keep their input preview
                // through CreatePrebuilds.
                if (pv.input == null || pv.input.desc == null || !pv.input.desc.isBattleBase)
                    continue;
                int savedObjId = pv.input.objId;
                if (savedObjId == 0)
                    continue;
                // The link survives as inputObjId once the input preview is removed below. An
                // inputObjId that is already set is kept.
                if (pv.inputObjId == 0)
                {
                    pv.inputObjId = savedObjId;
                    pv.inputFromSlot = 13;
                    pv.inputToSlot = 0;
                }
                list.Add(new SwappedInput { Preview = pv, OriginalInput = pv.input });
                // Cleared for the duration of CreatePrebuilds. The postfix restores it from the
                // list.
                pv.input = null;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("CreatePrebuilds")]
        internal static void CreatePrebuilds_Postfix()
        {
            // There is no config check here because the postfix only undoes what the prefix
            // recorded. Clearing the list afterwards lets the next paste start empty.
            List<SwappedInput> list = _swapped;
            if (list == null)
                return;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Preview != null)
                    list[i].Preview.input = list[i].OriginalInput;
            }
            list.Clear();
        }

        /// <summary>
        /// Returns the closest non-dispenser preview that IsLinkableHostDesc accepts. It compares
        /// the dispenser's lpos with the host's computed placement position, not with the host's
        /// own lpos. bestSqr starts at 0.04, so only hosts within 0.2 m qualify. Only a strictly
        /// smaller distance replaces an earlier match, so on a tie the first preview in pool order
        /// wins.
        /// </summary>
        private static BuildPreview FindHostPreviewByGeometry(BuildPreview[] pool, int cursor, int selfIndex, BuildPreview dispenser)
        {
            if (pool == null || dispenser == null)
                return null;
            Vector3 myCenter = dispenser.lpos;
            const float maxSqrDist = 0.04f;
            BuildPreview best = null;
            float bestSqr = maxSqrDist;
            for (int i = 0; i < cursor && i < pool.Length; i++)
            {
                if (i == selfIndex)
                    continue;
                BuildPreview other = pool[i];
                if (other?.desc == null || other.item == null)
                    continue;
                if (other.desc.isDispenser)
                    continue;
                if (!IsLinkableHostDesc(other.desc))
                    continue;

                Vector3 hostCenter = HostKinds.GetPlacementForPreview(
                    other.item.ID,
                    other.lpos,
                    other.lrot,
                    other.desc,
                    ModConfig.ExtraTopOffset.Value).Position;
                float sqr = (hostCenter - myCenter).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = other;
                }
            }
            return best;
        }

        /// <summary>
        /// Host types are tested in this order, so a desc that is both a battle base and a storage
        /// follows AllowBattleBase and not the storage rule. Plain storage is accepted whatever the
        /// config says.
        /// </summary>
        internal static bool IsLinkableHostDesc(PrefabDesc desc)
        {
            if (desc == null)
                return false;
            if (desc.isBattleBase)
                return ModConfig.AllowBattleBase.Value;
            if (desc.isVeinCollector)
                return ModConfig.AllowBigMiner.Value;
            if (desc.isAssemblyLike())
                return ModConfig.AllowAssembler.Value;
            if (desc.isStorage)
                return true;
            return false;
        }

        /// <summary>
        /// The listed conditions are the only ones overridden. Every other condition is left
        /// blocking.
        /// </summary>
        private static bool CanForce(EBuildCondition condition)
        {
            switch (condition)
            {
                case EBuildCondition.ConnectBlock:
                case EBuildCondition.NoFrameBelt:
                case EBuildCondition.InLaunchArea:
                case EBuildCondition.NotInSolarSailLifeArea:
                case EBuildCondition.CantBuildInAbyss:
                    return true;
                default:
                    return false;
            }
        }
    }

    internal static class PrefabDescExtensions
    {
        /// <summary>
        /// True only for descs flagged isAssembler. A null desc gives false.
        /// </summary>
        internal static bool isAssemblyLike(this PrefabDesc desc)
        {
            return desc != null && desc.isAssembler;
        }
    }
}
