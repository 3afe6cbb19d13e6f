/*
 * Decides what kind of host an entity is and where a dispenser sits on top of it. Classify sorts
 * an entity into a HostKind, which HostInventory and the placement switches act on. A placement
 * starts from the host position, pushed outward from the planet centre by the top of the host's
 * colliders. Hosts whose proto id has an entry in the shared PlacementOverrides table also get a
 * height change, a yaw turn and a local offset. The same BuildPlacement serves both the build
 * preview and the later repositioning of existing dispensers, and FindTargetEntity picks the
 * building under the mouse ray.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DispenserEverywhere.Core
{
    internal static class HostKinds
    {
        internal static readonly HashSet<int> LoggedHosts = new HashSet<int>();
        /// <summary>
        /// Keyed by host proto id. The static constructor and ResetPlacementOverrides fill it with
        /// built-in entries, and SetPlacementOverride edits it.
        /// </summary>
        private static readonly Dictionary<int, PlacementOverride> PlacementOverrides = new Dictionary<int, PlacementOverride>();

        /// <summary>
        /// Returns null for a missing factory, a non-positive or out-of-range entity id, or a model
        /// index outside the prefab table.
        /// </summary>
        internal static PrefabDesc Desc(PlanetFactory factory, int entityId)
        {
            if (factory == null || entityId <= 0)
            {
                return null;
            }

            EntityData[] pool = factory.entityPool;
            if (pool == null || entityId >= pool.Length)
            {
                return null;
            }

            return PrefabDescByModelIndexSafe(pool[entityId].modelIndex);
        }

        internal static PrefabDesc PrefabDescByModelIndexSafe(int modelIndex)
        {
            PrefabDesc[] pool = PlanetFactory.PrefabDescByModelIndex;
            if (pool == null || modelIndex < 0 || modelIndex >= pool.Length)
            {
                return null;
            }

            return pool[modelIndex];
        }

        /// <summary>
        /// Order matters. A battle base wins over everything, a storage that is not itself a
        /// dispenser comes next, then an assembler, and a large miner needs both a miner id and a
        /// station id. A slot whose stored id differs from entityId yields None.
        /// </summary>
        internal static HostKind Classify(PlanetFactory factory, int entityId)
        {
            if (factory == null || entityId <= 0)
            {
                return HostKind.None;
            }

            EntityData[] pool = factory.entityPool;
            if (pool == null || entityId >= pool.Length)
            {
                return HostKind.None;
            }

            EntityData e = pool[entityId];
            if (e.id != entityId)
            {
                return HostKind.None;
            }

            if (e.battleBaseId > 0)
            {
                return HostKind.BattleBase;
            }

            PrefabDesc d = Desc(factory, entityId);
            if (d == null)
            {
                return HostKind.None;
            }

            if (d.isStorage && !d.isDispenser)
            {
                return HostKind.RealStorage;
            }

            if (e.assemblerId > 0)
            {
                return HostKind.Assembler;
            }

            if (e.minerId > 0 && e.stationId > 0)
            {
                return HostKind.BigMiner;
            }

            return HostKind.None;
        }

        /// <summary>
        /// Virtual hosts are exactly the two kinds that HostInventory's pick and insert paths
        /// serve.
        /// </summary>
        internal static bool IsVirtual(HostKind kind)
        {
            return kind == HostKind.Assembler || kind == HostKind.BigMiner;
        }

        /// <summary>
        /// RealStorage and None always return false; the other three kinds follow their own config
        /// switches.
        /// </summary>
        internal static bool PlacementAllowed(HostKind kind)
        {
            switch (kind)
            {
                case HostKind.Assembler:
                    return ModConfig.AllowAssembler.Value;
                case HostKind.BattleBase:
                    return ModConfig.AllowBattleBase.Value;
                case HostKind.BigMiner:
                    return ModConfig.AllowBigMiner.Value;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Height of the highest collider top above the prefab origin, plus extra. For example,
        /// tops at 1 + 2 = 3 and 1.5 + 0.5 = 2 with extra 0.5 give 3.5. h starts at 0, so colliders
        /// that all sit below the origin give just extra, and a build collider with zero extent is
        /// skipped.
        /// </summary>
        internal static float TopOffset(PrefabDesc desc, float extra = 0f)
        {
            if (desc == null)
            {
                return extra;
            }

            float h = 0f;
            ColliderData[] cols = desc.colliders;
            if (cols != null)
            {
                for (int i = 0; i < cols.Length; i++)
                {
                    float y = cols[i].pos.y + cols[i].ext.y;
                    if (y > h) h = y;
                }
            }

            ColliderData bc = desc.buildCollider;
            if (bc.ext != Vector3.zero)
            {
                float y = bc.pos.y + bc.ext.y;
                if (y > h) h = y;
            }

            return h + extra;
        }

        /// <summary>
        /// Moves the host position outward along its ray from the planet centre. For example, a
        /// host 200 from the centre with offset 4 gives a point at distance 204 on the same ray.
        /// </summary>
        internal static Vector3 TopPosition(PlanetFactory factory, int hostEntityId, float extra = 0f)
        {
            EntityData host = factory.entityPool[hostEntityId];
            float offset = TopOffset(Desc(factory, hostEntityId), extra);
            Vector3 u = host.pos.normalized;
            return u * (host.pos.magnitude + offset);
        }

        /// <summary>
        /// Seeds the override table before any member of the class is used.
        /// </summary>
        static HostKinds()
        {
            ResetPlacementOverrides();
        }

        /// <summary>
        /// Clears every entry, custom ones included, and then restores the built-in per-proto
        /// values.
        /// </summary>
        internal static void ResetPlacementOverrides()
        {
            PlacementOverrides.Clear();
            PlacementOverrides[3009] = new PlacementOverride
            {
                HeightDelta = -3.75f,
                YawDelta = 90f,
                LocalOffset = Vector3.zero,
            };

            PlacementOverrides[2714] = new PlacementOverride
            {
                HeightDelta = -3.75f,
                YawDelta = 90f,
                LocalOffset = Vector3.zero,
            };

            PlacementOverrides[2308] = new PlacementOverride
            {
                HeightDelta = -0.6f,
                YawDelta = 90f,
                LocalOffset = Vector3.zero,
            };

            PlacementOverrides[2310] = new PlacementOverride
            {
                HeightDelta = -6f,
                YawDelta = 0f,
                LocalOffset = new Vector3(3.6f, 0f, 0f),
            };
        }

        /// <summary>
        /// Position and rotation of a dispenser in the planet's frame.
        /// </summary>
        internal struct Placement
        {
            public Vector3 Position;
            public Quaternion Rotation;
        }

        /// <summary>
        /// Per-proto adjustment that BuildPlacement applies on top of the collider-based height.
        /// </summary>
        private struct PlacementOverride
        {
            public float HeightDelta;
            public float YawDelta;
            public Vector3 LocalOffset;
        }

        // 设置一个针对特定建筑协议 ID 的自定义放置规则。
        // heightDelta > 0 升高，< 0 降低（建筑沿径向方向移动）。
        // yawDelta 绕建筑本地坐标系的 Y 轴旋转。
        // localOffset 在朝向基础上叠加的精确本地偏移。
        // 这些设置同时作用于建造预览和运行时的配送器放置。
        internal static void SetPlacementOverride(int protoId, float heightDelta, float yawDelta, Vector3 localOffset)
        {
            PlacementOverrides[protoId] = new PlacementOverride
            {
                HeightDelta = heightDelta,
                YawDelta = yawDelta,
                LocalOffset = localOffset,
            };
        }

        // 移除某个协议 ID 的自定义规则。
        internal static void ClearPlacementOverride(int protoId)
        {
            PlacementOverrides.Remove(protoId);
        }

        // 检查是否为某个协议 ID 设置了自定义放置覆盖。
        internal static bool HasPlacementOverride(int protoId)
        {
            return PlacementOverrides.ContainsKey(protoId);
        }

        // 如果该宿主被强制设置了自定义放置规则，则位置偏移很大，
        // 原版的位置修正无法完成，就需要重新计算配送器的位置。
        internal static bool RepositionDispenserEntity(PlanetFactory factory, int hostEntityId, int dispenserEntityId)
        {
            if (factory == null || factory.entityPool == null)
            {
                return false;
            }

            if (hostEntityId <= 0 || hostEntityId >= factory.entityPool.Length)
            {
                return false;
            }

            if (dispenserEntityId <= 0 || dispenserEntityId >= factory.entityPool.Length)
            {
                return false;
            }

            EntityData host = factory.entityPool[hostEntityId];
            // Hosts without an override are left alone, and the method returns false for them.
            if (!HasPlacementOverride(host.protoId))
            {
                return false;
            }

            Placement expected = GetPlacement(factory, hostEntityId, ModConfig.ExtraTopOffset.Value);
            EntityData dispenser = factory.entityPool[dispenserEntityId];
            if (dispenser.id != dispenserEntityId)
            {
                return false;
            }

            // A dispenser within 0.05 units (a squared distance under 0.0025) and under 1 degree
            // of the expected pose counts as already placed, so it is not rewritten.
            bool posMatch = (dispenser.pos - expected.Position).sqrMagnitude < 0.0025f;
            bool rotMatch = Quaternion.Angle(dispenser.rot, expected.Rotation) < 1f;
            if (posMatch && rotMatch)
            {
                return false;
            }

            Vector3 oldPos = dispenser.pos;
            dispenser.pos = expected.Position;
            dispenser.rot = expected.Rotation;
            // alt is set to the distance from the planet centre so it matches the new position.
            dispenser.alt = expected.Position.magnitude;
            factory.entityPool[dispenserEntityId] = dispenser;

            // Only an entity with a model instance has its rendered model moved. Any exception
            // there is swallowed, and the entity data keeps its new pose.
            if (dispenser.modelId != 0)
            {
                try
                {
                    GameMain.gpuiManager.AlterModel(
                        dispenser.modelIndex,
                        dispenser.modelId,
                        dispenserEntityId,
                        expected.Position,
                        expected.Rotation,
                        false);
                }
                catch
                {
                }
            }

            Log.Info("[Placement] 配送器 " + dispenserEntityId + " 迁移到宿主 " + hostEntityId
                     + "（proto=" + host.protoId + "）的新位置：" + oldPos.ToString("F2")
                     + " -> " + expected.Position.ToString("F2"));
            // True only when the entity was actually moved.
            return true;
        }

        /// <summary>
        /// Prefers the bottom storage of a stack, so every storage in a stack maps to the entity at
        /// its base. It falls back to the storage's own entity, and returns 0 when neither id names
        /// a live entity slot.
        /// </summary>
        internal static int HostEntityForStorage(PlanetFactory factory, StorageComponent storage)
        {
            if (factory == null || storage == null)
            {
                return 0;
            }

            StorageComponent bottom = storage.bottomStorage != null ? storage.bottomStorage : storage;
            int id = bottom.entityId;
            if (id > 0 && id < factory.entityPool.Length && factory.entityPool[id].id == id)
            {
                return id;
            }

            if (storage.entityId > 0 && storage.entityId < factory.entityPool.Length &&
                factory.entityPool[storage.entityId].id == storage.entityId)
            {
                return storage.entityId;
            }

            return 0;
        }

        /// <summary>
        /// Writes one line per override, and returns the placeholder text when the table is empty.
        /// </summary>
        internal static string DumpPlacementOverrides()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var kv in PlacementOverrides)
            {
                sb.AppendLine("proto " + kv.Key +
                              " heightDelta=" + kv.Value.HeightDelta.ToString("F2") +
                              " yawDelta=" + kv.Value.YawDelta.ToString("F1") +
                              " localOffset=" + kv.Value.LocalOffset.ToString("F2"));
            }

            if (sb.Length == 0)
            {
                sb.Append("（无覆盖）");
            }

            return sb.ToString();
        }

        // 该宿主处「上方」的权威放置位姿（对应迁回的虚拟配送器实体的 pos/rot）。
        internal static Placement GetPlacement(PlanetFactory factory, int hostEntityId, float extra = 0f)
        {
            EntityData host = factory.entityPool[hostEntityId];
            PrefabDesc desc = Desc(factory, hostEntityId);
            return BuildPlacement(host.protoId, host.pos, host.rot, desc, extra);
        }

        internal static Placement GetPlacementForPreview(int protoId, Vector3 pos, Quaternion rot, PrefabDesc desc,
            float extra = 0f)
        {
            return BuildPlacement(protoId, pos, rot, desc, extra);
        }

        /// <summary>
        /// The height change is added to extra before TopOffset, so it moves the point along the
        /// radial direction. The yaw turns about the host's local up axis, while LocalOffset is
        /// rotated by the host rotation before that turn. For example, proto 2310 ends 6 lower and
        /// 3.6 along the host's own x axis.
        /// </summary>
        private static Placement BuildPlacement(int protoId, Vector3 pos, Quaternion rot, PrefabDesc desc,
            float extra)
        {
            Vector3 u = pos.normalized;

            if (PlacementOverrides.TryGetValue(protoId, out PlacementOverride ov))
            {
                // 计算带上 heightDelta 后的建筑总高度。
                Vector3 position = u * (pos.magnitude + TopOffset(desc, extra + ov.HeightDelta));

                Quaternion finalRot = ov.YawDelta != 0f
                    ? rot * Quaternion.AngleAxis(ov.YawDelta, Vector3.up)
                    : rot;

                if (ov.LocalOffset != Vector3.zero)
                {
                    position += rot * ov.LocalOffset;
                }

                return new Placement { Position = position, Rotation = finalRot };
            }

            float offset = TopOffset(desc, extra);
            return new Placement
            {
                Position = u * (pos.magnitude + offset),
                Rotation = rot,
            };
        }

        private const int PlacementMask = 163840;

        /// <summary>
        /// Returns the nearest hit collider meant for building: a positive id for a built entity, a
        /// negative id for a prebuild, and 0 when nothing qualifies. Only the first 32 hits within
        /// 800 units are examined, and they are held in the shared TempHits buffer.
        /// </summary>
        internal static int FindTargetEntity(BuildTool tool)
        {
            if (tool == null || tool.planet == null || tool.planet.physics == null)
            {
                return 0;
            }

            const float MaxDist = 800f;
            int hitCount = Physics.RaycastNonAlloc(tool.mouseRay, TempHits, MaxDist, PlacementMask,
                QueryTriggerInteraction.Collide);

            int bestId = 0;
            float best = float.MaxValue;
            PlanetPhysics physics = tool.planet.physics;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = TempHits[i];
                // Farther hits are dropped before the collider lookup, so only a closer qualifying
                // hit can replace the current best.
                if (hit.distance >= best)
                {
                    continue;
                }

                if (!physics.GetColliderData(hit.collider, out ColliderData cd))
                {
                    continue;
                }

                if (!cd.isForBuild)
                {
                    continue;
                }

                int id;
                switch (cd.objType)
                {
                    case EObjectType.Entity:
                        id = cd.objId;
                        break;
                    case EObjectType.Prebuild:
                        id = -cd.objId;
                        break;
                    default:
                        continue;
                }

                if (id == 0)
                {
                    continue;
                }

                bestId = id;
                best = hit.distance;
            }

            return bestId;
        }

        private static readonly RaycastHit[] TempHits = new RaycastHit[32];
    }
}
