/*
 * Moves items between a dispenser and a host building that has no storage of its own. It picks
 * finished goods out of an assembler's produced counters, or out of a large miner's station or
 * miner buffer, and it feeds inputs into an assembler's served counters. Each public Try method
 * classifies the host with HostKinds.Classify and hands off to a helper for that kind. Each
 * Precalc method reports how many of the asked count could move right now, capped at that count,
 * and changes nothing. Assembler helpers find the pool slot and the entity lock through
 * GetAssembler, then re-read the slot under the lock before editing its arrays and writing them
 * back.
 */
using UnityEngine;

namespace DispenserEverywhere.Core
{
    internal static class HostInventory
    {
        /// <summary>
        /// Returns false when count is not positive, when the host is neither an assembler nor a
        /// large miner, or when an assembler has no recipe or product list. A usable host returns
        /// true even when taken stays 0, so callers must read taken rather than the result.
        /// </summary>
        internal static bool TryPick(PlanetFactory factory, int hostEntityId, int itemId, int count, out int taken, out int inc)
        {
            taken = 0;
            inc = 0;
            if (count <= 0)
            {
                return false;
            }

            switch (HostKinds.Classify(factory, hostEntityId))
            {
                case HostKind.Assembler:
                    return TryPickAssembler(factory, hostEntityId, itemId, count, out taken, out inc);
                case HostKind.BigMiner:
                    return TryPickBigMiner(factory, hostEntityId, itemId, count, out taken, out inc);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Read-only counterpart of TryPick. It gives the number that could be picked now, from 0
        /// up to needCnt, and 0 for a non-positive needCnt or an unsupported host.
        /// </summary>
        internal static int PrecalcPick(PlanetFactory factory, int hostEntityId, int itemId, int needCnt)
        {
            if (needCnt <= 0)
            {
                return 0;
            }

            switch (HostKinds.Classify(factory, hostEntityId))
            {
                case HostKind.Assembler:
                    return PrecalcPickAssembler(factory, hostEntityId, itemId, needCnt);
                case HostKind.BigMiner:
                    return PrecalcPickBigMiner(factory, hostEntityId, itemId, needCnt);
                default:
                    return 0;
            }
        }

        private static bool TryPickAssembler(PlanetFactory f, int hostEntityId, int itemId, int count, out int taken, out int inc)
        {
            taken = 0;
            inc = 0;
            // asm is used here only for the recipe check before locking. asmId keeps the pool slot
            // so the entry can be read again once the lock is held.
            AssemblerComponent asm = GetAssembler(f, hostEntityId, out object mutex, out int asmId);
            if (asm.recipeExecuteData == null)
            {
                return false;
            }

            int[] products = asm.recipeExecuteData.products;
            if (products == null)
            {
                return false;
            }

            int picked = 0;
            // The lock is the host entity's entry in entityMutexs. When there is none, the edit
            // runs without a lock.
            if (mutex != null) System.Threading.Monitor.Enter(mutex);
            try
            {
                // Read again under the lock so the produced array is the one current at this
                // moment, not the one seen before locking.
                asm = f.factorySystem.assemblerPool[asmId];
                int[] produced = asm.produced;
                if (produced == null)
                {
                    // A recipe with no produced array still counts as handled, with nothing taken.
                    return true;
                }

                // Walks every product slot matching itemId, so a recipe that lists the item twice
                // is drained slot by slot. For example, produced {2, 5} for the item with count 4
                // takes 2 and then 2, leaving {0, 3}.
                for (int i = 0; i < products.Length && i < produced.Length; i++)
                {
                    if (products[i] != itemId || produced[i] <= 0)
                    {
                        continue;
                    }

                    int take = produced[i] < count - picked ? produced[i] : count - picked;
                    produced[i] -= take;
                    picked += take;
                    if (picked >= count)
                    {
                        break;
                    }
                }

                // Stores the edited array back on the pool entry itself rather than only on the
                // local asm.
                f.factorySystem.assemblerPool[asmId].produced = produced;
            }
            finally
            {
                if (mutex != null) System.Threading.Monitor.Exit(mutex);
            }

            taken = picked;
            return true;
        }

        /// <summary>
        /// Adds up the produced counts over all slots whose product is itemId and caps the sum at
        /// needCnt. For example, 7 on hand with needCnt 5 gives 5, and 3 on hand gives 3.
        /// </summary>
        private static int PrecalcPickAssembler(PlanetFactory f, int hostEntityId, int itemId, int needCnt)
        {
            AssemblerComponent asm = GetAssembler(f, hostEntityId, out object mutex, out int _);
            if (asm.recipeExecuteData == null)
            {
                return 0;
            }

            int[] products = asm.recipeExecuteData.products;
            int[] produced = asm.produced;
            if (products == null || produced == null)
            {
                return 0;
            }

            int have = 0;
            if (mutex != null) System.Threading.Monitor.Enter(mutex);
            try
            {
                for (int i = 0; i < products.Length && i < produced.Length; i++)
                {
                    if (products[i] == itemId && produced[i] > 0)
                    {
                        have += produced[i];
                    }
                }
            }
            finally
            {
                if (mutex != null) System.Threading.Monitor.Exit(mutex);
            }

            return have >= needCnt ? needCnt : have;
        }

        /// <summary>
        /// A large miner keeps output in two places. The station attached to the entity is tried
        /// first. The miner's own productCount is used only when that station is missing or fails
        /// the checks below.
        /// </summary>
        private static bool TryPickBigMiner(PlanetFactory f, int hostEntityId, int itemId, int count, out int taken, out int inc)
        {
            taken = 0;
            inc = 0;
            EntityData entity = f.entityPool[hostEntityId];

            if (entity.stationId > 0 && f.transport != null && f.transport.stationPool != null &&
                entity.stationId < f.transport.stationPool.Length)
            {
                StationComponent station = f.transport.stationPool[entity.stationId];
                // station.id must equal the entity's stationId, which rejects a pool slot that
                // holds no station or a different one.
                if (station != null && station.id == entity.stationId && station.storage != null)
                {
                    int wantId = itemId;
                    int cnt = count;
                    int takenInc = 0;
                    bool hasMutex = f.entityMutexs != null &&
                                    hostEntityId < f.entityMutexs.Length &&
                                    f.entityMutexs[hostEntityId] != null;
                    if (hasMutex) System.Threading.Monitor.Enter(f.entityMutexs[hostEntityId]);
                    try
                    {
                        // wantId and cnt are read back after the call. The result counts as taken
                        // only if the id still equals itemId and the count is positive, and the
                        // returned inc travels with it.
                        station.TakeItem(ref wantId, ref cnt, ref takenInc);
                    }
                    finally
                    {
                        if (hasMutex) System.Threading.Monitor.Exit(f.entityMutexs[hostEntityId]);
                    }

                    if (wantId == itemId && cnt > 0)
                    {
                        taken = cnt;
                        inc = takenInc;
                        return true;
                    }

                    return true;
                }
            }

            if (entity.minerId > 0 && f.factorySystem != null && f.factorySystem.minerPool != null &&
                entity.minerId < f.factorySystem.minerPool.Length)
            {
                MinerComponent miner = f.factorySystem.minerPool[entity.minerId];
                // Takes at most count from the miner buffer; for example, 12 buffered with count 5
                // leaves 7. inc stays 0 on this path.
                if (miner.productId == itemId && miner.productCount > 0)
                {
                    int take = miner.productCount < count ? miner.productCount : count;
                    miner.productCount -= take;
                    // miner is a local read from the pool slot, so it is stored back to keep the
                    // lowered count.
                    f.factorySystem.minerPool[entity.minerId] = miner;
                    taken = take;
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds the count of every station slot holding itemId to the miner's own buffer when it
        /// holds the same item, then caps the total at needCnt.
        /// </summary>
        private static int PrecalcPickBigMiner(PlanetFactory f, int hostEntityId, int itemId, int needCnt)
        {
            EntityData entity = f.entityPool[hostEntityId];
            int have = 0;

            if (entity.stationId > 0 && f.transport != null && f.transport.stationPool != null &&
                entity.stationId < f.transport.stationPool.Length)
            {
                StationComponent station = f.transport.stationPool[entity.stationId];
                if (station != null && station.id == entity.stationId && station.storage != null)
                {
                    StationStore[] store = station.storage;
                    for (int i = 0; i < store.Length; i++)
                    {
                        if (store[i].itemId == itemId && store[i].count > 0)
                        {
                            have += store[i].count;
                        }
                    }
                }
            }

            if (entity.minerId > 0 && f.factorySystem != null && f.factorySystem.minerPool != null &&
                entity.minerId < f.factorySystem.minerPool.Length)
            {
                MinerComponent miner = f.factorySystem.minerPool[entity.minerId];
                if (miner.productId == itemId && miner.productCount > 0)
                {
                    have += miner.productCount;
                }
            }

            return have >= needCnt ? needCnt : have;
        }

        /// <summary>
        /// Only assemblers accept input. Any other kind, or a non-positive count, returns false
        /// with inserted 0 and remainInc equal to inc.
        /// </summary>
        internal static bool TryInsert(PlanetFactory factory, int hostEntityId, int itemId, int count, int inc,
            out int inserted, out int remainInc)
        {
            inserted = 0;
            remainInc = inc;
            if (count <= 0)
            {
                return false;
            }

            HostKind kind = HostKinds.Classify(factory, hostEntityId);
            if (kind != HostKind.Assembler)
            {
                return false;
            }

            return TryInsertAssembler(factory, hostEntityId, itemId, count, inc, out inserted, out remainInc);
        }

        /// <summary>
        /// Read-only counterpart of TryInsert. It gives the free input room for itemId on an
        /// assembler, capped at needCnt, and 0 for any other kind.
        /// </summary>
        internal static int PrecalcInsert(PlanetFactory factory, int hostEntityId, int itemId, int needCnt)
        {
            if (needCnt <= 0)
            {
                return 0;
            }

            if (HostKinds.Classify(factory, hostEntityId) != HostKind.Assembler)
            {
                return 0;
            }

            return PrecalcInsertAssembler(factory, hostEntityId, itemId, needCnt);
        }

        private static bool TryInsertAssembler(PlanetFactory f, int hostEntityId, int itemId, int count, int inc,
            out int inserted, out int remainInc)
        {
            inserted = 0;
            remainInc = inc;
            AssemblerComponent asm = GetAssembler(f, hostEntityId, out object mutex, out int asmId);
            RecipeExecuteData re = asm.recipeExecuteData;
            if (re == null || re.requires == null || re.requireCounts == null)
            {
                return false;
            }

            // The multiplier comes from the entry read before locking and is then applied to every
            // matching slot.
            int duplicate = InputBufferMultiplier(asm);
            if (mutex != null) System.Threading.Monitor.Enter(mutex);
            try
            {
                asm = f.factorySystem.assemblerPool[asmId];
                int[] requires = re.requires;
                int[] requireCounts = re.requireCounts;
                int[] served = asm.served;
                int[] incServed = asm.incServed;
                if (served == null || incServed == null)
                {
                    return true;
                }

                int remainCount = count;
                // Each slot requiring itemId is filled up to requireCounts[i] * duplicate. For
                // example, requireCounts 2, duplicate 3 and served 4 leave capacity 2, so a count
                // of 5 inserts 2 and leaves remainCount 3 for the next matching slot.
                for (int i = 0; i < requires.Length && i < served.Length && remainCount > 0; i++)
                {
                    if (requires[i] != itemId)
                    {
                        continue;
                    }

                    int capacity = requireCounts[i] * duplicate - served[i];
                    if (capacity <= 0)
                    {
                        continue;
                    }

                    int add = capacity < remainCount ? capacity : remainCount;
                    served[i] += add;
                    remainCount -= add;
                }

                int insertedCount = count - remainCount;
                if (insertedCount > 0 && inc != 0)
                {
                    // inc is split in proportion to the items that went in, and the long product
                    // avoids int overflow. For example, inc 10, count 4 and 3 inserted give incAdd
                    // 30 / 4 = 7 and remainInc 3. When the whole count fits, all of inc goes in.
                    int incAdd = insertedCount == count ? inc : (int)((long)inc * insertedCount / count);
                    if (incAdd > 0)
                    {
                        // The whole incAdd is credited to the first slot requiring itemId, even
                        // when the items were spread over several slots.
                        for (int j = 0; j < requires.Length && j < incServed.Length; j++)
                        {
                            if (requires[j] == itemId)
                            {
                                incServed[j] += incAdd;
                                break;
                            }
                        }
                    }

                    remainInc = inc - incAdd;
                }
                else if (insertedCount > 0)
                {
                    // With inc 0 and something inserted, no inc is left over.
                    remainInc = 0;
                }

                // Both arrays are stored back on the pool entry under the same lock that guarded
                // the edit.
                f.factorySystem.assemblerPool[asmId].served = served;
                f.factorySystem.assemblerPool[asmId].incServed = incServed;
                inserted = insertedCount;
            }
            finally
            {
                if (mutex != null) System.Threading.Monitor.Exit(mutex);
            }

            return true;
        }

        /// <summary>
        /// Adds up the free room across slots that need itemId, skips full ones, and caps the sum
        /// at needCnt.
        /// </summary>
        private static int PrecalcInsertAssembler(PlanetFactory f, int hostEntityId, int itemId, int needCnt)
        {
            AssemblerComponent asm = GetAssembler(f, hostEntityId, out object mutex, out int _);
            RecipeExecuteData re = asm.recipeExecuteData;
            if (re == null || re.requires == null || re.requireCounts == null)
            {
                return 0;
            }

            int duplicate = InputBufferMultiplier(asm);
            int have = 0;
            if (mutex != null) System.Threading.Monitor.Enter(mutex);
            try
            {
                int[] requires = re.requires;
                int[] requireCounts = re.requireCounts;
                int[] served = asm.served;
                if (served == null)
                {
                    return 0;
                }

                for (int i = 0; i < requires.Length && i < served.Length; i++)
                {
                    if (requires[i] != itemId)
                    {
                        continue;
                    }

                    int capacity = requireCounts[i] * duplicate - served[i];
                    if (capacity > 0)
                    {
                        have += capacity;
                    }
                }
            }
            finally
            {
                if (mutex != null) System.Threading.Monitor.Exit(mutex);
            }

            return have >= needCnt ? needCnt : have;
        }

        /// <summary>
        /// Input buffer depth in recipe batches, never below 2, computed as speedOverride * 180 /
        /// timeSpend + 1 in integer math. For example, speedOverride 20 and timeSpend 1800 give
        /// 3600 / 1800 + 1 = 3. A result of 1 is raised to 2, and a missing recipe or a
        /// non-positive timeSpend gives 2.
        /// </summary>
        internal static int InputBufferMultiplier(AssemblerComponent asm)
        {
            if (asm.recipeExecuteData == null)
            {
                return 2;
            }

            int need = asm.recipeExecuteData.timeSpend;
            if (need <= 0)
            {
                return 2;
            }

            int duplicate = asm.speedOverride * 180 / need + 1;
            return duplicate < 2 ? 2 : duplicate;
        }

        /// <summary>
        /// Looks up the entity's assembler slot and lock. On a missing pool, or an entity or
        /// assembler id out of range, it returns default with asmId 0 and mutex null.
        /// </summary>
        private static AssemblerComponent GetAssembler(PlanetFactory f, int hostEntityId, out object mutex,
            out int asmId)
        {
            mutex = null;
            asmId = 0;
            if (f == null || f.entityPool == null || f.factorySystem == null || f.factorySystem.assemblerPool == null)
            {
                return default;
            }

            if (hostEntityId <= 0 || hostEntityId >= f.entityPool.Length)
            {
                return default;
            }

            asmId = f.entityPool[hostEntityId].assemblerId;
            if (asmId <= 0 || asmId >= f.factorySystem.assemblerPool.Length)
            {
                return default;
            }

            if (f.entityMutexs != null && hostEntityId < f.entityMutexs.Length)
            {
                mutex = f.entityMutexs[hostEntityId];
            }

            return f.factorySystem.assemblerPool[asmId];
        }
    }
}
