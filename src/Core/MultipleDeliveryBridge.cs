/*
 * Lets a dispenser carry up to six filter items when the other multi-filter plugin is loaded.
 * EnsureInitialized runs its lookup once and caches the manager's Instance and two methods, and
 * IsAvailable is true only when all three are present. GetSideFilters reads that plugin's
 * per-planet table, and TrySetSideFilter writes one side slot. TryApplySixSlotFilters combines
 * them: the first item goes to the game's own dispenser filter and the rest go to five side slots.
 * When anything is missing, the calls return null or false, so callers can keep using one filter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;

namespace DispenserEverywhere.Core
{
    // 与 MultipleDelivery MOD（6 格智能猜测）合作的反射桥。
    // 不引用其程序集，纯反射；未安装 MD 或类型不可用时自动回退为单格逻辑。
    internal static class MultipleDeliveryBridge
    {
        internal const string PluginGuid = "org.SampleAuthor.MultipleDelivery";
        private const string ManagerTypeName = "MultipleDelivery_MOD.src.DispenserMutiFilterManager";

        private static bool _initialized;
        private static bool _available;

        private static object _manager;
        private static MethodInfo _setFilter;
        private static MethodInfo _getFilterData;
        private static PropertyInfo _instanceProp;

        /// <summary>
        /// Checks the loader's plugin table for the GUID, and treats any exception as not loaded.
        /// </summary>
        internal static bool PluginLoaded
        {
            get
            {
                try
                {
                    return Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(PluginGuid);
                }
                catch
                {
                    return false;
                }
            }
        }

        // 只有「MD 已加装 且 类型齐全」时才为真。
        internal static bool IsAvailable
        {
            get { EnsureInitialized(); return _available; }
        }

        internal static void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            // Set before any work is done, so a failed lookup is not retried on later calls and
            // _available stays false.
            _initialized = true;

            if (!PluginLoaded)
            {
                Log.Info("[MD] 未检测到 MultipleDelivery（" + PluginGuid + "），智能猜测使用单格模式");
                return;
            }

            try
            {
                // 遍历所有程序集，按完整名查找类型；找不到时回退单格，而不是崩溃。
                Type t = null;
                // Assemblies that throw while resolving the type are skipped, and the first
                // assembly that defines the type is used.
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        t = asm.GetType(ManagerTypeName, false);
                    }
                    catch
                    {
                    }

                    if (t != null)
                    {
                        break;
                    }
                }

                if (t == null)
                {
                    Log.Warn("[MD] 已加载 MultipleDelivery 但未找到类型 " + ManagerTypeName + "，回退单格模式");
                    return;
                }

                _instanceProp = t.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                _setFilter = t.GetMethod("SetDispenserFilter", BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(int), typeof(int), typeof(int), typeof(int) }, null);
                _getFilterData = t.GetMethod("GetMutiFilterdata", BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(int) }, null);

                _manager = _instanceProp != null ? _instanceProp.GetValue(null) : null;
                // The instance and both methods are all required. A null Instance leaves the
                // bridge unavailable even though the type was found.
                _available = _manager != null && _setFilter != null && _getFilterData != null;

                Log.Info("[MD] MultipleDelivery 已加载，6 格智能猜测=" + (_available ? "启用" : "不可用（回退单格）"));
            }
            catch (Exception ex)
            {
                _available = false;
                Log.Warn("[MD] 桥接初始化异常，回退单格模式：" + ex.Message);
            }
        }

        // 返回该分拣器的侧向过滤 itemId 数组（至少 5 格）；未追踪时返回 null。
        internal static int[] GetSideFilters(int planetId, int dispenserId)
        {
            if (!IsAvailable)
            {
                return null;
            }

            try
            {
                // The result is cast to IDictionary keyed by dispenser id. A non-dictionary result
                // or a value that is not an int[] also gives null, and exceptions are logged only
                // at debug level.
                var map = _getFilterData.Invoke(_manager, new object[] { planetId }) as IDictionary;
                if (map != null && map.Contains(dispenserId))
                {
                    var arr = map[dispenserId] as int[];
                    if (arr != null && arr.Length >= 5)
                    {
                        return arr;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("[MD] GetSideFilters 失败：" + ex.Message);
            }

            return null;
        }

        // 设置单个侧向过滤（含 0=清空）。成功返回 true。
        internal static bool TrySetSideFilter(int planetId, int dispenserId, int filterIndex, int itemId)
        {
            if (!IsAvailable || filterIndex < 0 || filterIndex > 4)
            {
                return false;
            }

            // A dispenser that is not yet in the other plugin's table is not written.
            if (GetSideFilters(planetId, dispenserId) == null)
            {
                return false;
            }

            try
            {
                _setFilter.Invoke(_manager, new object[] { planetId, dispenserId, filterIndex, itemId });
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("[MD] SetDispenserFilter(dispenser=" + dispenserId + ", slot=" + filterIndex + ", item="
                          + itemId + ") 失败：" + ex.Message);
                return false;
            }
        }

        // 主物品写入原版过滤，其余物品逐侧写入 MD 的多格表（idx 0..4）。
        internal static bool TryApplySixSlotFilters(PlanetFactory factory, DispenserComponent dispenser, IList<int> items)
        {
            if (!IsAvailable || factory == null || dispenser == null)
            {
                return false;
            }

            int planetId = factory.planet.id;
            if (GetSideFilters(planetId, dispenser.id) == null)
            {
                return false;
            }

            // Step 1：清空所有侧向。
            for (int i = 0; i < 5; i++)
            {
                // Clearing all five first means slots beyond the new list end up empty.
                TrySetSideFilter(planetId, dispenser.id, i, 0);
            }

            // Step 2：主
            int main = items != null && items.Count > 0 ? items[0] : 0;

            // Step 3：主物品与当前过滤不同时，交给原版 setter。
            if (main != 0 && dispenser.filter != main)
            {
                // Runs only when there is a main item that differs from the current one. An empty
                // or null list gives main 0 and keeps the current game filter.
                factory.transport.SetDispenserFilter(dispenser.id, main);
            }

            // Step 4：其余物品逐侧写入。
            for (int i = 1; items != null && i < items.Count && i <= 5; i++)
            {
                // items[1..5] map to side slots 0..4. For example, a list of eight items writes
                // items 1 through 5 and drops the last two.
                TrySetSideFilter(planetId, dispenser.id, i - 1, items[i]);
            }

            // Step 5：刷新
            factory.transport.RefreshDispenserTraffic(dispenser.id);
            // Returns true once the traffic is refreshed, whatever the individual slot writes
            // returned.
            return true;
        }
    }
}
