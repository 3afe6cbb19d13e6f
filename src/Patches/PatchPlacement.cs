/*
 * Three postfixes on BuildTool_Addon let a held dispenser attach to a host building. UpdateRaycast
 * runs only when the game's raycast found nothing. It looks for a nearby host, checks that its
 * kind is virtual or battle base and allowed by config, and writes the host id and top-face
 * position into the tool's cast and cursor fields. DeterminePreviews and CheckBuildConditions read
 * castObjectId back, so they act once a host is chosen. The first writes the host's top position
 * and rotation into every preview. The second clears allowed failing conditions and forces success
 * when every preview ends up Ok.
 */
using System.Collections.Generic;
using DispenserEverywhere.Core;
using HarmonyLib;
using UnityEngine;

namespace DispenserEverywhere.Patches
{
    // 手持配送器时，若射线命中（或接近命中）可挂载宿主，则走官方
    // "挂载模块"的链路：
    //   castObjectId = 宿主 id
    //   castObjectPos = 模型顶面（extraOffset）
    //   cursorTarget/cursorValid/multiLevelCovering
    //   buildPreviews[].lpos/lrot/inputObjId/inputFromSlot/inputToSlot
    //   CheckBuildConditions 中只放行白名单内的条件
    //   actionBuild.model.cursorState = 0
    // 其余建造规则照常生效。
    [HarmonyPatch(typeof(BuildTool_Addon))]
    internal static class PatchPlacement
    {
        [HarmonyPostfix]
        [HarmonyPatch("UpdateRaycast")]
        internal static void UpdateRaycast_Postfix(BuildTool_Addon __instance)
        {
            if (!ModConfig.Enabled.Value || !ModConfig.ModifyPlacement.Value) return;

            BuildTool_Addon tool = __instance;
            PrefabDesc hand = tool.handPrefabDesc;

            // Verbose logging comes before the dispenser check, so every call is logged.
            if (ModConfig.Verbose.Value)
                Core.Log.Info("[Placement] UpdateRaycast postfix hand=model" + (hand != null ? hand.modelIndex.ToString() : "null") +
                              " isDispenser=" + (hand != null && hand.isDispenser) +
                              " castObjectId=" + tool.castObjectId);

            if (hand == null || !hand.isDispenser) return;
            // A nonzero id means the game's own raycast already found a target, and that target is
            // left as it is.
            if (tool.castObjectId != 0) return; // 官方已经 raycast 打到了

            int hostId = HostKinds.FindTargetEntity(tool);
            if (ModConfig.Verbose.Value)
                Core.Log.Info("[Placement] 目标探测 host=" + hostId + " rayOrigin=" +
                              tool.mouseRay.origin.ToString("F2") + " rayDir=" + tool.mouseRay.direction.ToString("F2"));
            if (hostId <= 0) return;

            PlanetFactory factory = tool.factory;
            if (factory == null) return;

            HostKind kind = HostKinds.Classify(factory, hostId);
            // Battle bases are accepted alongside the virtual kinds, and the per-kind config check
            // follows.
            if (!HostKinds.IsVirtual(kind) && kind != HostKind.BattleBase)
            {
                Core.Log.Debug("[Placement] 射线命中实体 " + hostId + "，但不是可挂载宿主（kind=" + kind + "）");
                return;
            }
            if (!HostKinds.PlacementAllowed(kind))
            {
                Core.Log.Debug("[Placement] 宿主 " + hostId + " 类型 " + kind + " 未在配置中放行");
                return;
            }

            // ExtraTopOffset moves the placement point by the configured amount from the model's
            // top.
            Vector3 pos = HostKinds.GetPlacement(factory, hostId, ModConfig.ExtraTopOffset.Value).Position;

            tool.castObjectId = hostId;
            tool.castObjectPos = pos;
            tool.cursorTarget = pos;
            tool.cursorValid = true;
            tool.multiLevelCovering = true;
            // A failure here is ignored, so the cast and cursor fields set above stay in place.
            try { tool.controller.cmd.test = pos; } catch { }

            Core.Log.Debug("[Placement] 选中宿主 " + hostId + " kind=" + kind + " top=" + pos.ToString("F2"));
        }

        [HarmonyPostfix]
        [HarmonyPatch("DeterminePreviews")]
        internal static void DeterminePreviews_Postfix(BuildTool_Addon __instance)
        {
            if (!ModConfig.Enabled.Value || !ModConfig.ModifyPlacement.Value) return;

            BuildTool_Addon tool = __instance;
            PrefabDesc hand = tool.handPrefabDesc;
            if (hand == null || !hand.isDispenser) return;
            int hostId = tool.castObjectId;
            if (hostId <= 0) return;

            PlanetFactory factory = tool.factory;
            if (factory == null) return;

            HostKind kind = HostKinds.Classify(factory, hostId);
            // The checks are repeated because castObjectId may come from the game's own raycast on
            // an entity of any kind.
            if (!HostKinds.IsVirtual(kind) && kind != HostKind.BattleBase) return;
            if (!HostKinds.PlacementAllowed(kind)) return;

            HostKinds.Placement placement = HostKinds.GetPlacement(factory, hostId, ModConfig.ExtraTopOffset.Value);
            Vector3 pos = placement.Position;
            Quaternion rot = placement.Rotation;

            // 把宿主顶面落点写入每个预览。
            List<BuildPreview> previews = tool.buildPreviews;
            if (previews == null) return;
            for (int i = 0; i < previews.Count; i++)
            {
                BuildPreview p = previews[i];
                if (p == null) continue;
                // Setting both positions and both rotations to the same values makes a placement
                // at one point.
                p.lpos = pos;
                p.lpos2 = pos;
                p.lrot = rot;
                p.lrot2 = rot;
                // The preview is linked to the host through inputObjId and the fixed slot values
                // below.
                p.inputObjId = hostId;
                p.inputFromSlot = 13;
                p.inputToSlot = 0;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("CheckBuildConditions")]
        internal static void CheckBuildConditions_Postfix(BuildTool_Addon __instance, ref bool __result)
        {
            if (!ModConfig.Enabled.Value || !ModConfig.ModifyPlacement.Value) return;

            BuildTool_Addon tool = __instance;
            PrefabDesc hand = tool.handPrefabDesc;
            if (hand == null || !hand.isDispenser) return;
            int hostId = tool.castObjectId;
            if (hostId <= 0) return;

            PlanetFactory factory = tool.factory;
            if (factory == null) return;

            HostKind kind = HostKinds.Classify(factory, hostId);
            if (!HostKinds.IsVirtual(kind) && kind != HostKind.BattleBase) return;
            if (!HostKinds.PlacementAllowed(kind)) return;

            // This starts true and turns false if any non-null preview still fails after forcing.
            // Null previews are skipped, and an empty list leaves it true.
            bool allForced = true;
            List<BuildPreview> previews = tool.buildPreviews;
            if (previews == null) return;

            for (int j = 0; j < previews.Count; j++)
            {
                BuildPreview p = previews[j];
                if (p == null) continue;
                if (p.condition != EBuildCondition.Ok)
                {
                    Core.Log.Info("[Placement] 宿主 " + hostId + "（" + kind + "）落点条件=" + p.condition +
                                  (CanForce(p.condition) && ModConfig.ForcePlacementOk.Value ? " → 强制放行" : "（保留）"));
                    // 只强制白名单内的条件，其余条件仍然保留。
                    if (CanForce(p.condition) && ModConfig.ForcePlacementOk.Value)
                        p.condition = EBuildCondition.Ok;
                }
                // The condition is checked after any forcing, so an allowed condition that was
                // forced to Ok counts as passing.
                if (p.condition != EBuildCondition.Ok) allForced = false;
            }

            // For example, with ForcePlacementOk on, a whitelisted failure plus an Ok preview
            // gives true. Any failure outside the list leaves the original result unchanged.
            if (allForced)
            {
                __result = true;
                // A failure to reset the cursor state is ignored, and the forced true result
                // stands.
                try { tool.actionBuild.model.cursorState = 0; } catch { }
            }
        }

        /// <summary>
        /// The check compares on the enum's integer value and returns true only for the four values
        /// listed.
        /// </summary>
        private static bool CanForce(EBuildCondition condition)
        {
            // 可强制放行的条件白名单。
            switch ((int)condition)
            {
                case 23:
                case 30:
                case 34:
                case 53:
                    return true;
                default:
                    return false;
            }
        }
    }
}
