/*
 * Keeps every dispenser's chain in one map keyed by planet and dispenser. Writers copy the map
 * under a lock, change the copy and publish it, so readers take the reference without locking and
 * always see a complete map. Export and Read move the map to and from the save file, and Replace
 * installs a loaded one. Version rises on each Set or Replace.
 */
using System.Collections.Generic;
using System.IO;

namespace DeliveryItemChain
{
    // copy-on-write map: readers take the current reference, writers swap in a new one under the lock
    public static partial class Store
    {
        static readonly object gate = new object();
        static volatile Dictionary<long, Chain> map = new Dictionary<long, Chain>();
        static volatile int version;

        public static long Key(int planetId, int dispenserId)
        {
            // The planet goes in the high 32 bits and the dispenser in the low 32. The cast
            // through uint keeps a negative id from sign-extending over the planet; for example,
            // planet 2 with dispenser 5 gives 0x0000000200000005.
            return ((long)planetId << 32) | (uint)dispenserId;
        }

        public static bool Empty { get { return map.Count == 0; } }

        // bumped on every change
        public static int Version { get { return version; } }

        public static Dictionary<long, Chain> Snapshot { get { return map; } }

        public static Chain Get(int planetId, int dispenserId)
        {
            // A local reference means Count and TryGetValue see the same map even if a writer
            // swaps it meanwhile.
            Dictionary<long, Chain> m = map;
            Chain c;
            return m.Count == 0 || !m.TryGetValue(Key(planetId, dispenserId), out c) ? null : c;
        }

        // empty chain or item list removes, keeping storage and save files lean
        public static void Set(int planetId, int dispenserId, Chain chain)
        {
            lock (gate)
            {
                // The published map is copied, not changed in place, because readers may be using
                // it without the lock.
                var m = new Dictionary<long, Chain>(map);
                if (chain == null || chain.Items.Length == 0) m.Remove(Key(planetId, dispenserId));
                else m[Key(planetId, dispenserId)] = chain;
                map = m;
                version++;
            }
        }

        public static void Replace(Dictionary<long, Chain> all)
        {
            lock (gate)
            {
                // The given dictionary is installed as is, so callers must not change it
                // afterward.
                map = all;
                version++;
            }
        }

        // version 1: count, then key, length and (item, limit) pairs per chain
        public static void Export(BinaryWriter w)
        {
            // Writing from one reference keeps the count consistent with the entries written.
            Dictionary<long, Chain> snap = map;
            w.Write(1);
            w.Write(snap.Count);
            foreach (var kv in snap)
            {
                w.Write(kv.Key);
                w.Write(kv.Value.Items.Length);
                for (int i = 0; i < kv.Value.Items.Length; i++)
                {
                    w.Write(kv.Value.Items[i]);
                    w.Write(kv.Value.Limits[i]);
                }
            }
        }

        public static Dictionary<long, Chain> Read(BinaryReader r)
        {
            int v = r.ReadInt32();
            // Any other version throws before anything is stored.
            if (v != 1) throw new InvalidDataException("Unknown DeliveryItemChain save version " + v);
            int n = r.ReadInt32();
            var m = new Dictionary<long, Chain>(n);
            for (int i = 0; i < n; i++)
            {
                long key = r.ReadInt64();
                int len = r.ReadInt32();
                var items = new int[len];
                var limits = new int[len];
                for (int k = 0; k < len; k++)
                {
                    items[k] = r.ReadInt32();
                    limits[k] = r.ReadInt32();
                }
                // Empty chains are dropped, as Set does.
                if (len > 0) m[key] = new Chain(items, limits);
            }
            return m;
        }
    }
}
