/*
 * Wraps UIGame.OnPlayerInspecteeChange in a prefix and postfix that share the host's storage id
 * through Harmony's __state. For a virtual host that has storage, the prefix stores the storage id
 * and sets it to zero on the entity before the original method runs. The postfix writes the id
 * back. Then, if the entity is an assembler host whose assembler window is inactive, it points the
 * window at the host's assembler and reopens it. The restore needs the prefix to have run first,
 * because a __state of zero means nothing was changed.
 */
using DispenserEverywhere.Core;
using HarmonyLib;
using UnityEngine;

namespace DispenserEverywhere.Patches
{
    // 装配器界面白屏修复。
    // 给虚拟配送器挂载/打开的是一个真实的 Assembler 宿主（挂了 AssemblerComponent）。
    // 原版 OnPlayerInspecteeChange 在 entity.storageId > 0 时会走
    // UIGame.OpenStorageWindow()，它会把父/下层 storage 窗口关掉——结果就是
    // 装配器窗口被关掉、只剩一块空白的配送器区域（白屏）。
    // 修复：临时把 storageId 清零并在原版方法末尾重开 assemblerWindow。
    [HarmonyPatch(typeof(UIGame))]
    internal static class PatchInspect
    {
        [HarmonyPrefix]
        [HarmonyPatch("OnPlayerInspecteeChange")]
        internal static void Prefix(UIGame __instance, EObjectType objType, int objId, out int __state)
        {
            // __state must be assigned on every path, and zero tells the postfix that there is
            // nothing to restore.
            __state = 0;
            if (!ModConfig.Enabled.Value || !ModConfig.FixInspectWindow.Value) return;
            if (objType != EObjectType.Entity || objId <= 0) return;
            PlanetFactory factory = GameMain.mainPlayer?.factory;
            if (factory?.entityPool == null || objId >= factory.entityPool.Length) return;
            // A slot counts as live only when its stored id equals its index, which skips freed or
            // recycled entries.
            if (factory.entityPool[objId].id != objId) return;
            HostKind kind = HostKinds.Classify(factory, objId);
            if (!HostKinds.IsVirtual(kind)) return;
            int storageId = factory.entityPool[objId].storageId;
            if (storageId <= 0) return;
            __state = storageId;
            factory.entityPool[objId].storageId = 0;
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnPlayerInspecteeChange")]
        internal static void Postfix(UIGame __instance, EObjectType objType, int objId, int __state)
        {
            PlanetFactory factory = GameMain.mainPlayer?.factory;
            // The restore is not gated by the config flags, so a storage id cleared in the prefix
            // is written back even if the flags change in between.
            if (__state > 0)
            {
                // The slot is checked again because the original method ran in between.
                if (factory?.entityPool != null && objId > 0 && objId < factory.entityPool.Length &&
                    factory.entityPool[objId].id == objId)
                {
                    factory.entityPool[objId].storageId = __state;
                }
            }
            // 兜底自救：若宿主是装配器而 assemblerWindow 未打开，在此强制恢复。
            if (!ModConfig.Enabled.Value || !ModConfig.FixInspectWindow.Value) return;
            if (objType != EObjectType.Entity || objId <= 0) return;
            if (factory?.entityPool == null || objId >= factory.entityPool.Length) return;
            if (HostKinds.Classify(factory, objId) != HostKind.Assembler) return;

            if (__instance.assemblerWindow != null && !__instance.assemblerWindow.active)
            {
                // The assembler id is set before opening so the window shows this host, and the
                // other function windows are shut first.
                __instance.assemblerWindow.assemblerId = factory.entityPool[objId].assemblerId;
                __instance.ShutAllFunctionWindow();
                __instance.OpenAssemblerWindow();
                Core.Log.Debug("[Inspect] 状态机残留兜底：强制打开装配器窗口 entity=" + objId);
            }
        }
    }
}
