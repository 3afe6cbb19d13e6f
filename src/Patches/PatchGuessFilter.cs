/*
 * Replaces the dispenser's filter guess for dispensers bound to an assembler host through a
 * virtual storage. The two window patches route the guess button through GuessButtonHelper, which
 * sets a thread-static flag around a direct GuessFilter call. The GuessFilter prefix sees that
 * flag and fills the filter from the host's current recipe: products in supply mode and
 * ingredients otherwise. Calls without the flag, such as the game's own guess at build time, are
 * skipped and the filter is kept. Unbound dispensers and non-assembler hosts fall through to the
 * game's code.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using DispenserEverywhere.Core;

namespace DispenserEverywhere.Patches
{
    /// <summary>
    /// 给挂在装配器族虚拟仓储上的配送器接管 GuessFilter：
    ///   需求 = 全部配方原料；供给 = 全部配方产物；同列表按当前 filter 轮转，默认列表首项。
    /// 非显式点击（建造时的自动猜测）直接跳过，filter 保持不变。
    /// </summary>
    [HarmonyPatch(typeof(DispenserComponent))]
    internal static class PatchGuessFilter
    {
        /// <summary>
        /// 当前线程是否处于「玩家显式点击猜测钮」分支。
        /// </summary>
        [System.ThreadStatic]
        private static bool _explicitClick;

        /// <summary>
        /// BeginExplicit and EndExplicit must bracket the GuessFilter call. GuessButtonHelper does
        /// this with try/finally, so the flag is cleared even if the guess throws.
        /// </summary>
        internal static void BeginExplicit() { _explicitClick = true; }

        internal static void EndExplicit() { _explicitClick = false; }

        [HarmonyPrefix]
        [HarmonyPatch("GuessFilter")]
        internal static bool GuessFilter_Prefix(DispenserComponent __instance, PlanetFactory factory)
        {
            if (!ModConfig.Enabled.Value || !ModConfig.EnableRecipeGuess.Value)
                return true;
            if (__instance == null || factory == null)
                return true;
            if (!VirtualStorages.TryGet(__instance, out VirtualStorages.Binding bind))
                return true;
            if (bind.Kind != HostKind.Assembler)
                return true; // 战场基站/采矿机等非装配器族宿主：交回原版猜测
            // Returning false here suppresses the game's guess entirely, leaving the filter
            // untouched.
            if (!_explicitClick)
            {
                Log.Debug("[Guess] 跳过建造时自动猜测（虚拟仓储宿主），filter 保持 " + __instance.filter);
                return false;
            }
            int host = bind.HostEntityId;
            // Every failed lookup from here on returns true, so the game's guess runs instead.
            if (host <= 0 || host >= factory.entityPool.Length || factory.entityPool[host].id != host)
                return true;
            int aid = factory.entityPool[host].assemblerId;
            if (aid <= 0 || factory.factorySystem?.assemblerPool == null)
                return true;
            RecipeExecuteData exec = factory.factorySystem.assemblerPool[aid].recipeExecuteData;
            if (exec == null)
                return true;
            // Supply mode uses the products. Every other storage mode, not just demand, uses the
            // ingredients.
            int[] list = __instance.storageMode == EStorageDeliveryMode.Supply
                             ? exec.products
                             : exec.requires;
            if (list == null || list.Length == 0)
                return true;

            // 收集非 0、去重物品集合(需求=配方原料 / 供给=配方产物)
            List<int> items = new List<int>();
            // Keeps recipe order and drops zeros and duplicates. For example, requires {5, 0, 5,
            // 7} gives the list [5, 7].
            for (int i = 0; i < list.Length; i++)
            {
                int iid = list[i];
                if (iid > 0 && !items.Contains(iid))
                    items.Add(iid);
            }
            if (items.Count == 0)
                return true;

            // MultipleDelivery 在时:一次性写入全部物品(前 6 个)到配送器格
            if (MultipleDeliveryBridge.IsAvailable
                && MultipleDeliveryBridge.TryApplySixSlotFilters(factory, __instance, items))
            {
                // Reached only when the bridge reports that it wrote the slots, and then the
                // game's guess is skipped. If the bridge is unavailable or returns false, the
                // single-slot rotation below runs instead. The count is for the log only: at most
                // six items are reported as written.
                int written = items.Count < 6 ? items.Count : 6;
                Log.Info("[Guess] 配送器 " + __instance.id + " 按宿主 " + host + " 配方写入 " + written
                         + " 个筛选格（MultipleDelivery 六格模式），模式=" + __instance.storageMode + "："
                         + JoinItemNames(items, written));
                return false;
            }

            // 不可用:单格逻辑,按当前 filter 在列表中轮转
            int cur = __instance.filter;
            // Rotates through the list. With items [5, 7, 9] and filter 7 the next filter is 9,
            // from 9 it wraps to 5, and a filter not in the list, including 0, starts at 5.
            int hit = items.IndexOf(cur);
            int next = hit >= 0 ? items[(hit + 1) % items.Count] : items[0];
            factory.transport.SetDispenserFilter(__instance.id, next);
            ItemProto p = LDB.items.Select(next);
            Log.Info("[Guess] 配送器 " + __instance.id + " 按宿主 " + host + " 配方猜为 " + next + "（"
                     + (p != null ? p.name : "?") + "），模式=" + __instance.storageMode);
            return false;
        }

        /// <summary>把物品id拼成 "名称(id), 名称(id)" 串，仅供日志。</summary>
        private static string JoinItemNames(List<int> items, int count)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < count && i < items.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                ItemProto p = LDB.items.Select(items[i]);
                sb.Append(items[i]).Append('(').Append(p != null ? p.name : "?").Append(')');
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// 猜测钮点击入口(UIDispenserWindow.OnGuessFilterButtonClick)：
    /// 对挂虚拟仓储 Assembler 的配送器，以显式点击方式直接调用 GuessFilter，跳过原版处理。
    /// </summary>
    [HarmonyPatch(typeof(UIDispenserWindow))]
    internal static class PatchGuessButtonDirect
    {
        [HarmonyPrefix]
        [HarmonyPatch("OnGuessFilterButtonClick")]
        internal static bool Prefix(UIDispenserWindow __instance, int obj)
        {
            // The helper's result is returned as-is. False skips the game's click handler after
            // the mod's guess has run, and true lets the game handle the click.
            return GuessButtonHelper.TryHandle(
                __instance.dispenserId, __instance.factory, __instance.transport);
        }
    }

    /// <summary>同 UIDispenserWindow：控制面板的猜测钮入口同样走显式猜测。</summary>
    [HarmonyPatch(typeof(UIControlPanelDispenserInspector))]
    internal static class PatchGuessButtonPanel
    {
        [HarmonyPrefix]
        [HarmonyPatch("OnGuessFilterButtonClick")]
        internal static bool Prefix(UIControlPanelDispenserInspector __instance, int obj)
        {
            return GuessButtonHelper.TryHandle(
                __instance.dispenserId, __instance.factory, __instance.transport);
        }
    }

    internal static class GuessButtonHelper
    {
        /// <summary>
        /// 猜测钮点击入口。
        /// 配送器挂虚拟仓储 Assembler:跳过原版直接 GuessFilter(逻辑在 PatchGuessFilter,
        /// 以 BeginExplicit/EndExplicit 包裹,保证仅显式点击才重猜)。
        /// </summary>
        internal static bool TryHandle(int dispenserId, PlanetFactory factory, PlanetTransport transport)
        {
            // Returns true for every case it does not handle, so the game's button handler runs.
            if (!ModConfig.Enabled.Value || !ModConfig.EnableRecipeGuess.Value)
                return true;
            if (dispenserId <= 0 || factory == null || transport == null)
                return true;
            DispenserComponent d = transport.dispenserPool == null || dispenserId >= transport.dispenserPool.Length
                                       ? null
                                       : transport.dispenserPool[dispenserId];
            if (d == null || d.id != dispenserId)
                return true;
            if (!VirtualStorages.TryGet(d, out VirtualStorages.Binding bind))
                return true;
            if (bind.Kind != HostKind.Assembler)
                return true;
            PatchGuessFilter.BeginExplicit();
            try { d.GuessFilter(factory); }
            finally { PatchGuessFilter.EndExplicit(); }
            // False tells the patched click handler to skip the game's own handling.
            return false;
        }
    }
}
