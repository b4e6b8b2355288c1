/*
 * Keeps the chain of each dispenser in one dictionary that is swapped out whole on every change.
 * Set and Replace swap the reference and bump Version under a lock, while Get, Empty, Snapshot and
 * Export read whatever dictionary is current without locking. Export and Read share one save
 * format: a version number, an entry count, then each key with its item and limit pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DeliveryItemChain
{
    // One chain per dispenser, keyed by planet and dispenser id.
    public static partial class Store
    {
        // Readers take the current dictionary as it is; writers replace the whole dictionary under
        // the lock instead of mutating the one being read.
        public static bool Empty
        {
            get { return map.Count == 0; }
        }

        // Changed on every write.
        public static int Version
        {
            get { return version; }
        }

        public static Dictionary<long, Chain> Snapshot
        {
            get { return map; }
        }

        public static long Key(int planetId, int dispenserId)
        {
            // The planet id fills the high 32 bits and the dispenser id the low ones, e.g. planet
            // 3, dispenser 7 gives 12884901895; the uint cast stops a negative dispenser id from
            // sign-extending into the planet half.
            return ((long)planetId << 32) | (uint)dispenserId;
        }

        private static readonly object gate = new object();
        private static volatile Dictionary<long, Chain> map = new Dictionary<long, Chain>();
        private static volatile int version;

        public static Chain Get(int planetId, int dispenserId)
        {
            Dictionary<long, Chain> m = map;
            Chain chain;
            // An empty map answers null without a lookup.
            return m.Count != 0 && m.TryGetValue(Key(planetId, dispenserId), out chain) ? chain : null;
        }

        public static void Set(int planetId, int dispenserId, Chain chain)
        {
            lock (gate)
            {
                // Copying keeps any dictionary a reader already holds unchanged.
                Dictionary<long, Chain> next = new Dictionary<long, Chain>(map);
                long key = Key(planetId, dispenserId);
                // A null or itemless chain removes the entry, so Empty only counts chains that
                // carry items.
                if (chain == null || chain.Items.Length == 0) next.Remove(key);
                else next[key] = chain;
                map = next;
                version++;
            }
        }

        public static void Replace(Dictionary<long, Chain> all)
        {
            lock (gate)
            {
                // The given dictionary itself becomes the map, so later changes to it by the
                // caller show through.
                map = all;
                version++;
            }
        }

        public static void Export(BinaryWriter w)
        {
            // One reference is read so the loop enumerates a single dictionary even if Set runs
            // meanwhile.
            Dictionary<long, Chain> snapshot = map;
            w.Write(1);
            w.Write(snapshot.Count);
            foreach (KeyValuePair<long, Chain> pair in snapshot)
            {
                w.Write(pair.Key);
                w.Write(pair.Value.Items.Length);
                for (int i = 0; i < pair.Value.Items.Length; i++)
                {
                    w.Write(pair.Value.Items[i]);
                    w.Write(pair.Value.Limits[i]);
                }
            }
        }

        public static Dictionary<long, Chain> Read(BinaryReader r)
        {
            int ver = r.ReadInt32();
            if (ver != 1) throw new InvalidDataException("Unknown DeliveryItemChain save version " + ver);
            int count = r.ReadInt32();
            Dictionary<long, Chain> loaded = new Dictionary<long, Chain>(count);
            for (int i = 0; i < count; i++)
            {
                long key = r.ReadInt64();
                int n = r.ReadInt32();
                int[] items = new int[n];
                int[] limits = new int[n];
                for (int j = 0; j < n; j++) { items[j] = r.ReadInt32(); limits[j] = r.ReadInt32(); }
                // Itemless chains are dropped, matching what Set keeps.
                if (n > 0) loaded[key] = new Chain(items, limits);
            }
            return loaded;
        }
    }
}
