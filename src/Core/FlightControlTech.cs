/*
 * Adds one lab technology to the game's tech table at runtime. EnsureRegistered is meant to be
 * called repeatedly and tries at most once every 0.25 seconds of unscaled time until it succeeds.
 * TryRegister first waits for LDBTool, found by reflection, to report it has finished, then waits
 * for LDB.techs to be loaded. It then picks a free id, builds the TechProto, appends it to the
 * data array and updates the id index. The index is updated through a private dictionary when it
 * can be reached, or rebuilt with OnAfterDeserialize when it cannot. LastStatus records the
 * outcome of the latest step.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DispenserEverywhere.Core
{
    internal static class FlightControlTech
    {
        /// <summary>
        /// The id tried first. If it is taken, PickId searches downward to MinId.
        /// </summary>
        internal const int PreferredId = 2099;
        private const int MinId = 2002;
        private const int MaxId = 2099;
        internal const string TechName = "综合飞控系统";
        internal const string TechDescription = "综合飞控系统迎来全面突破：新一代飞控核心打破传统算力与响应瓶颈，融合实时风场补偿、高精度导航与自适应姿态控制，重构高速巡航下的轨迹预测与集群避障算法。\n配送无人机飞行速度提升1000%，取货与投送更加迅捷高效。";
        internal const string TechConclusion = "飞控系统升级完成：配送无人机进入高速巡航时代。";

        internal const int MatrixBlue = 6001;
        internal const int MatrixRed = 6002;
        internal const int MatrixYellow = 6003;
        internal const int MatrixPurple = 6004;
        /// <summary>
        /// Each of the four matrices contributes 12 points.
        /// </summary>
        internal const int MatrixPointsEach = 12;
        internal const long HashNeeded = 300000L;
        /// <summary>
        /// Passed as the only unlock function, with DroneSpeedBonus as its value.
        /// </summary>
        internal const int DroneSpeedFunction = 34;
        internal const double DroneSpeedBonus = 10.0;
        internal const float TechPositionX = 29f;
        internal const float TechPositionY = -35f;

        /// <summary>
        /// Ensures the waiting status is set only on the first attempt that finds LDBTool
        /// unfinished.
        /// </summary>
        private static bool _waitingLogged;
        /// <summary>
        /// Unscaled time before which EnsureRegistered returns without trying.
        /// </summary>
        private static float _nextAttemptTime;

        /// <summary>
        /// Stays 0 until TryRegister reaches its end, so Registered becomes true only after a full
        /// registration.
        /// </summary>
        internal static int RegisteredId { get; private set; }
        internal static bool Registered { get { return RegisteredId != 0; } }

        internal static void EnsureRegistered()
        {
            if (Registered)
            {
                return;
            }
            if (UnityEngine.Time.unscaledTime < _nextAttemptTime)
            {
                return;
            }
            _nextAttemptTime = UnityEngine.Time.unscaledTime + 0.25f;
            // A thrown exception leaves RegisteredId at 0, so registration is retried after the
            // throttle delay.
            try
            {
                TryRegister();
            }
            catch (Exception ex)
            {
                LastStatus = "注册异常：" + ex.GetType().Name + ": " + ex.Message;
                Log.Error("[Tech] 综合飞控系统注册异常：" + ex);
            }
        }

        /// <summary>
        /// Returns true when no assembly defines the LDBTool type, or when its flag field is
        /// missing or not a bool. Otherwise it returns the value of that static flag.
        /// </summary>
        private static bool IsLdbToolFinished()
        {
            Type t = null;
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
            {
                t = asms[i].GetType("xiaoye97.LDBTool", false);
                if (t != null)
                {
                    break;
                }
            }
            if (t == null)
            {
                return true;
            }
            FieldInfo fi = t.GetField("Finshed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (fi == null || fi.FieldType != typeof(bool))
            {
                return true;
            }
            return (bool)fi.GetValue(null);
        }

        private static bool TryRegister()
        {
            if (!IsLdbToolFinished())
            {
                if (!_waitingLogged)
                {
                    _waitingLogged = true;
                    LastStatus = "等待 LDBTool 完成数据合并";
                }
                return false;
            }

            TechProtoSet set = LDB.techs;
            if (set == null || set.dataArray == null || set.dataArray.Length == 0)
            {
                LastStatus = "等待 LDB.techs 加载";
                return false;
            }

            // Returns 0 when every candidate id is taken, which stops registration and logs an
            // error.
            int id = PickId(set);
            if (id == 0)
            {
                LastStatus = "没有可用的升级页科技 ID";
                Log.Error("[Tech] 综合飞控系统注册失败：" + MinId + "–" + MaxId + " 没有空闲科技 ID");
                return false;
            }

            ItemProto purple = LDB.items.Select(MatrixPurple);

            TechProto proto = new TechProto();
            ((Proto)proto).ID = id;
            ((Proto)proto).Name = TechName;
            ((Proto)proto).SID = "flightControlSystem";
            proto.Desc = TechDescription;
            proto.Conclusion = TechConclusion;
            proto.Published = true;
            proto.IsHiddenTech = false;
            proto.IsObsolete = false;
            proto.IsLabTech = true;
            proto.Level = 1;
            proto.MaxLevel = 1;
            proto.LevelCoef1 = 0;
            proto.LevelCoef2 = 0;
            proto.HashNeeded = HashNeeded;
            proto.PreItem = new int[0];
            proto.PreTechs = new int[0];
            proto.PreTechsImplicit = new int[0];
            proto.PreTechsMax = false;
            // Research consumes the four matrices in parallel arrays with ItemPoints.
            proto.Items = new int[] { MatrixBlue, MatrixRed, MatrixYellow, MatrixPurple };
            proto.ItemPoints = new int[] { MatrixPointsEach, MatrixPointsEach, MatrixPointsEach, MatrixPointsEach };
            proto.PropertyOverrideItems = new int[0];
            proto.PropertyItemCounts = new int[0];
            proto.UnlockRecipes = new int[0];
            proto.UnlockFunctions = new int[] { DroneSpeedFunction };
            proto.UnlockValues = new double[] { DroneSpeedBonus };
            proto.AddItems = new int[0];
            proto.AddItemCounts = new int[0];
            proto.Position = new UnityEngine.Vector2(TechPositionX, TechPositionY);
            // The purple matrix's icon path and tag are used. They are empty strings if that item
            // is not found.
            proto.IconPath = purple != null ? purple.IconPath : string.Empty;
            proto.IconTag = purple != null ? purple.IconTag : string.Empty;

            // The array is replaced by a copy one element longer, with the new tech at the old
            // length.
            TechProto[] oldArr = set.dataArray;
            int oldLength = oldArr.Length;
            TechProto[] grown = new TechProto[oldLength + 1];
            Array.Copy(oldArr, grown, oldLength);
            grown[oldLength] = proto;
            set.dataArray = grown;

            // The private id-to-index dictionary is read by reflection so the new entry can be
            // indexed without rebuilding.
            FieldInfo idxField = typeof(ProtoSet<TechProto>).GetField("dataIndices", BindingFlags.NonPublic | BindingFlags.Instance);
            Dictionary<int, int> indices = idxField != null ? idxField.GetValue(set) as Dictionary<int, int> : null;
            if (indices == null)
            {
                // Without that dictionary, the set rebuilds its index from the new array and every
                // proto is preloaded again. A failure on one proto is ignored so the rest still
                // load.
                set.OnAfterDeserialize();
                for (int i = 0; i < grown.Length; i++)
                {
                    try
                    {
                        grown[i].Preload();
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                indices[((Proto)proto).ID] = oldLength;
            }

            ((Proto)proto).sid = ((Proto)proto).SID;
            // Preload and Preload2 run only after the tech is in the set and its lowercase sid
            // matches SID.
            try
            {
                proto.Preload();
                proto.Preload2();
                // The matrix's loaded sprite is written into the tech's private sprite field when
                // both exist.
                if (purple != null && purple.iconSprite != null)
                {
                    FieldInfo spriteField = typeof(TechProto).GetField("_iconSprite", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (spriteField != null)
                    {
                        spriteField.SetValue(proto, purple.iconSprite);
                    }
                }
            }
            catch
            {
                // A failed step takes the tech out of the set again, so the retry appends it once.
                set.dataArray = oldArr;
                if (indices != null) indices.Remove(id); else set.OnAfterDeserialize();
                throw;
            }

            RegisteredId = id;
            LastStatus = "已注册";
            Log.Info("[Tech] 已注册科技 #" + id + "「" + proto.name + "」page=" + proto.page +
                     " level=" + proto.Level + '/' + proto.MaxLevel +
                     " items=" + string.Join(",", proto.Items) +
                     " points=" + string.Join(",", proto.ItemPoints) +
                     " hash=" + proto.HashNeeded +
                     " costEach=" + CostPerMatrix +
                     " func=" + proto.UnlockFunctions[0] + " value=" + proto.UnlockValues[0] +
                     " position=" + proto.Position.ToString("F1") +
                     " icon=" + (proto.iconSprite != null ? proto.iconSprite.name : "null") +
                     " nameTr=" + proto.name +
                     " descTrLen=" + (proto.description != null ? proto.description.Length : 0));
            return true;
        }

        /// <summary>
        /// Returns 2099 if it is free. Otherwise it probes downward from 2099 to 2002, skipping ids
        /// ending in 1 such as 2091 or 2081, and returns the first free one.
        /// </summary>
        private static int PickId(TechProtoSet set)
        {
            if (set.Select(PreferredId) == null)
            {
                return PreferredId;
            }
            for (int probe = PreferredId; probe >= MinId; probe--)
            {
                if (probe % 10 == 1)
                {
                    continue;
                }
                if (set.Select(probe) == null)
                {
                    Log.Warn("[Tech] 科技 ID " + PreferredId + " 已被其他 MOD 占用，改用空闲 ID " + probe);
                    return probe;
                }
            }
            return 0;
        }

        /// <summary>
        /// A fixed value that, in this code, appears only in the registration log line.
        /// </summary>
        internal static long CostPerMatrix { get { return 1000L; } }
        /// <summary>
        /// Starts as a not-yet-tried message and is overwritten by each waiting, failure or success
        /// step.
        /// </summary>
        internal static string LastStatus { get; private set; } = "尚未尝试";
    }
}
