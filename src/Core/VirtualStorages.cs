/*
 * Keeps one static table that maps StorageComponent objects to Binding records, each tying a
 * storage to a host entity, its factory and a HostKind. EnsureFor returns a storage owned by the
 * host, reusing the one the entity already points to when its id and owner match, and otherwise
 * creating a one-slot storage. Register files a binding under the storage's bottomStorage when it
 * has one, so TryGet checks a dispenser's storage, then its bottom, then its top. Lookups and
 * removals by host scan the whole table, and ClearAll empties it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DispenserEverywhere.Core
{
    /// <summary>
    /// 虚拟宿主 <-> 虚拟仓储 的绑定表，以及按需为没有原生 StorageComponent 的宿主
    /// 创建一份独立的虚拟仓储。
    ///
    /// 绑定表用 StorageComponent 对象本身作键（引用相等）。
    /// </summary>
    internal static class VirtualStorages
    {
        /// <summary>虚拟仓储的尺寸。</summary>
        internal const int StorageSize = 1;

        /// <summary>
        /// 取宿主为 hostEntityId 的虚拟仓储：优先复用其 entity.storageId 指向的存在仓储，
        /// 否则用 FactoryStorage.NewStorageComponent 新建一份，并用 InitConn() 接上传动带。
        /// </summary>
        internal static StorageComponent EnsureFor(PlanetFactory factory, int hostEntityId)
        {
            // A null factory or entity pool gives null, so every caller has to handle having no
            // storage.
            if (factory == null || factory.entityPool == null)
            {
                return null;
            }
            // Id 0 counts as no entity, and ids past the pool are rejected before the array is
            // indexed.
            if (hostEntityId <= 0 || hostEntityId >= factory.entityPool.Length)
            {
                return null;
            }

            FactoryStorage fs = factory.factoryStorage;
            if (fs == null || fs.storagePool == null)
            {
                return null;
            }

            // A storageId of 0 or out of range means the host has no usable storage, so control
            // falls through to creating one.
            int existingStorageId = factory.entityPool[hostEntityId].storageId;
            if (existingStorageId > 0 && existingStorageId < fs.storagePool.Length)
            {
                StorageComponent existing = fs.storagePool[existingStorageId];
                // 只复用 id 相符且归属本宿主的仓储。
                if (existing != null && existing.id == existingStorageId && existing.entityId == hostEntityId)
                {
                    return existing;
                }
            }

            // The new storage has StorageSize slots, which is 1, and is owned by hostEntityId.
            StorageComponent created = fs.NewStorageComponent(hostEntityId, StorageSize);
            if (created == null)
            {
                return null;
            }

            created.InitConn();
            Log.Info($"[VirtualStorage] 为宿主 {hostEntityId} 建立虚拟仓储 id={created.id}（原 storageId={existingStorageId}）");

            return created;
        }

        /// <summary>
        /// Creates or updates the binding for a storage and returns null for a null factory, a null
        /// storage or a host id of 0 or less. When a record exists, its factory, host and kind are
        /// overwritten and its key is kept, so the last registration wins.
        /// </summary>
        internal static Binding Register(PlanetFactory factory, int hostEntityId, HostKind kind, StorageComponent storage)
        {
            if (factory == null || storage == null || hostEntityId <= 0)
            {
                return null;
            }

            // For example, registering storage B whose bottomStorage is A files the record under A
            // with Storage set to A, not B.
            StorageComponent key = storage.bottomStorage != null ? storage.bottomStorage : storage;
            if (!Bindings.TryGetValue(key, out Binding record))
            {
                record = new Binding
                {
                    Factory = factory,
                    HostEntityId = hostEntityId,
                    Kind = kind,
                    Storage = key
                };
                Bindings[key] = record;
                Log.Debug($"[VirtualStorage] 登记绑定 {record}");
            }
            else
            {
                record.Factory = factory;
                record.HostEntityId = hostEntityId;
                record.Kind = kind;
            }

            return record;
        }

        /// <summary>
        /// Tries the dispenser's storage, then its bottomStorage, then its topStorage, which
        /// matches the way Register keys the table. Returns false when the dispenser or its storage
        /// is null or when none of the three is bound.
        /// </summary>
        internal static bool TryGet(DispenserComponent dispenser, out Binding binding)
        {
            binding = null;
            if (dispenser == null)
            {
                return false;
            }

            StorageComponent storage = dispenser.storage;
            if (storage == null)
            {
                return false;
            }

            if (Bindings.TryGetValue(storage, out binding))
            {
                return true;
            }

            if (storage.bottomStorage != null && Bindings.TryGetValue(storage.bottomStorage, out binding))
            {
                return true;
            }

            if (storage.topStorage != null && Bindings.TryGetValue(storage.topStorage, out binding))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches the exact key only, with no fallback to bottom or top storages.
        /// </summary>
        internal static bool TryGetByStorage(StorageComponent storage, out Binding binding)
        {
            binding = null;
            return storage != null && Bindings.TryGetValue(storage, out binding);
        }

        /// <summary>按 (factory, hostEntityId) 查宿主绑定的虚拟仓储。</summary>
        internal static bool TryGetByHost(PlanetFactory factory, int hostEntityId, out Binding binding)
        {
            binding = null;
            if (factory == null)
            {
                return false;
            }

            // Scans the table and returns the first match. If one host has several storages bound,
            // which record comes back depends on the dictionary's order.
            foreach (KeyValuePair<StorageComponent, Binding> entry in Bindings)
            {
                Binding record = entry.Value;
                if (record.Factory == factory && record.HostEntityId == hostEntityId)
                {
                    binding = record;
                    return true;
                }
            }

            return false;
        }

        /// <summary>按虚拟仓储移除它自己的绑定键。</summary>
        internal static void Unbind(StorageComponent storage)
        {
            if (storage == null)
            {
                return;
            }

            // Removes only this exact key, so passing an upper storage whose record is filed under
            // its bottomStorage removes nothing.
            Bindings.Remove(storage);
        }

        /// <summary>清掉指定宿主的所有虚拟仓储绑定。</summary>
        internal static void UnbindHost(PlanetFactory factory, int hostEntityId)
        {
            if (factory == null)
            {
                return;
            }

            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws InvalidOperationException.
            List<StorageComponent> removeKeys = null;
            foreach (KeyValuePair<StorageComponent, Binding> entry in Bindings)
            {
                if (entry.Value.Factory == factory && entry.Value.HostEntityId == hostEntityId)
                {
                    removeKeys = removeKeys ?? new List<StorageComponent>();
                    removeKeys.Add(entry.Key);
                }
            }

            if (removeKeys != null)
            {
                for (int i = 0; i < removeKeys.Count; i++)
                {
                    Bindings.Remove(removeKeys[i]);
                }
            }
        }

        internal static void ClearAll()
        {
            Bindings.Clear();
        }

        /// <summary>
        /// The table is static, so entries keep their factory and storage referenced until they are
        /// unbound or cleared.
        /// </summary>
        private static readonly Dictionary<StorageComponent, Binding> Bindings = new Dictionary<StorageComponent, Binding>();

        /// <summary>
        /// Mutable record whose Storage field holds the key it was filed under.
        /// </summary>
        internal sealed class Binding
        {
            public PlanetFactory Factory;
            public int HostEntityId;
            public HostKind Kind;
            public StorageComponent Storage;

            public override string ToString()
            {
                // Shows storage id 0 when Storage is null.
                return $"host={HostEntityId} kind={Kind} storage={(Storage != null ? Storage.id : 0)}";
            }
        }
    }
}
