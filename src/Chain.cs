/*
 * Holds one dispenser's chain: an item list with a parallel per-item stock limit, plus the slot
 * array and rotation cursor that pairing and rotation attach to it. Toggle, Take and WithLimit
 * return new chains and never write into Items or Limits, so the store can swap whole chains. Pack
 * and Unpack carry a chain through a building's int parameter array at a fixed offset, guarded by
 * a mark value. This lets copy, paste and blueprint building transfer it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeliveryItemChain
{
    public sealed partial class Chain
    {
        /// <summary>
        /// Limits[i] is the stock limit of Items[i], and 0 means no limit; the two arrays must stay
        /// the same length.
        /// </summary>
        public readonly int[] Items;
        public readonly int[] Limits;
        /// <summary>
        /// Pairing.Build replaces this array whole after each traffic refresh; tick code reads
        /// whatever reference is current.
        /// </summary>
        public volatile Slot[] Slots = new Slot[0];
        /// <summary>
        /// Rotation position: 0 is the dispenser's own pairs, and i from 1 up is Slots[i - 1].
        /// </summary>
        internal int Cursor;

        /// <summary>
        /// The block starts at index At; with MaxPacked 31 it spans 2 + 2 * 31 = 64 ints, indexes
        /// 64 through 127.
        /// </summary>
        const int Mark = 0x44494331;
        const int At = 64;
        const int MaxPacked = 31;

        public Chain(int[] items, int[] limits)
        {
            Items = items;
            Limits = limits;
        }

        public bool Has(int item)
        {
            return Array.IndexOf(Items, item) >= 0;
        }

        public int Limit(int item)
        {
            int i = Array.IndexOf(Items, item);
            // An item not in the chain gets 0, the same as no limit.
            return i < 0 ? 0 : Limits[i];
        }

        public Chain Toggle(int item)
        {
            // Toggle removes a present item with its limit, or appends a new one with limit 0; for
            // example, {5, 7} toggled with 7 gives {5}, and toggled with 9 gives {5, 7, 9}.
            int i = Array.IndexOf(Items, item);
            var it = new List<int>(Items);
            var lim = new List<int>(Limits);
            if (i >= 0)
            {
                it.RemoveAt(i);
                lim.RemoveAt(i);
            }
            else
            {
                it.Add(item);
                lim.Add(0);
            }
            return new Chain(it.ToArray(), lim.ToArray());
        }

        // chain cut to its first n items; unchanged if already short
        public Chain Take(int n)
        {
            // When no cut is needed, the same instance comes back, not a copy.
            return n >= Items.Length ? this : new Chain(Sub(Items, n), Sub(Limits, n));
        }

        static int[] Sub(int[] a, int n)
        {
            // A negative n yields an empty array.
            var r = new int[Math.Max(0, n)];
            Array.Copy(a, r, r.Length);
            return r;
        }

        // non-filter items in the chain, i.e. what Build makes slots of
        public int Extra(int filter)
        {
            // For example, Items {3, 4, 5} with filter 4 gives 2.
            return Items.Length - (Has(filter) ? 1 : 0);
        }

        // this chain with one item's stock limit changed; 0 means no limit
        public Chain WithLimit(int item, int limit)
        {
            var lim = (int[])Limits.Clone();
            int i = Array.IndexOf(Items, item);
            // A negative limit is stored as 0; an item not in the chain leaves the copied limits
            // unchanged, but a new chain sharing Items is still returned.
            if (i >= 0) lim[i] = Math.Max(0, limit);
            return new Chain(Items, lim);
        }

        // slot already holding this item
        internal static Slot FindSlot(Slot[] slots, int item)
        {
            if (slots == null) return null;
            foreach (var s in slots)
                if (s.Item == item) return s;
            return null;
        }

        // the chain's non-filter items as slots, keeping the progress of items already there
        internal Slot[] NewSlots(int filter)
        {
            var prev = Slots;
            var list = new List<Slot>();
            foreach (var item in Items)
            {
                // The filter is skipped because it runs on the dispenser's own pairs. Items
                // already in Slots carry their Process over, so a rebuild does not reset their
                // progress, and new items start at 0 with empty pairs for Build to fill.
                if (item <= 0 || item == Pairing.Sand || item == filter) continue;
                var old = FindSlot(prev, item);
                list.Add(new Slot { Item = item, Process = old != null ? old.Process : 0 });
            }
            return list.ToArray();
        }

        // parameter block: [64] mark, [65] count, then (item, limit) pairs
        public static void Pack(Chain c, int[] p)
        {
            // Arrays too short for the block are left untouched. Otherwise the whole block is
            // cleared first, so no pairs from a longer earlier chain remain. A null chain still
            // writes the mark with count 0, and items past the 31st are dropped.
            if (p == null || p.Length < At + 2 + 2 * MaxPacked) return;
            Array.Clear(p, At, 2 + 2 * MaxPacked);
            int n = c == null ? 0 : Math.Min(c.Items.Length, MaxPacked);
            p[At] = Mark;
            p[At + 1] = n;
            for (int i = 0; i < n; i++)
            {
                p[At + 2 + 2 * i] = c.Items[i];
                p[At + 3 + 2 * i] = c.Limits[i];
            }
        }

        // a missing or foreign block yields false
        public static bool Unpack(int[] p, out Chain c)
        {
            c = null;
            // A count outside 0 to 31 is treated as a foreign block; negative limits read as 0.
            if (p == null || p.Length < At + 2 + 2 * MaxPacked || p[At] != Mark
                || p[At + 1] < 0 || p[At + 1] > MaxPacked) return false;
            int n = p[At + 1];
            var items = new int[n];
            var limits = new int[n];
            for (int i = 0; i < n; i++)
            {
                items[i] = p[At + 2 + 2 * i];
                limits[i] = Math.Max(0, p[At + 3 + 2 * i]);
            }
            c = new Chain(items, limits);
            return true;
        }

        // verbatim block copy; a missing source clears the mark
        public static void CopyBlock(int[] from, int[] to)
        {
            if (to == null || to.Length < At + 2 + 2 * MaxPacked) return;
            // Only a source that carries the mark is copied; otherwise only the destination's mark
            // is zeroed, which makes Unpack reject it.
            if (from != null && from.Length >= At + 2 + 2 * MaxPacked && from[At] == Mark)
                Array.Copy(from, At, to, At, 2 + 2 * MaxPacked);
            else
                to[At] = 0;
        }

        // 0 = cleared
        public static int ParseLimit(string text)
        {
            int v;
            // NumberStyles.None accepts only digits after trimming, so "-5", "+5", "1,000" and
            // overflowing text all give 0.
            return int.TryParse((text ?? "").Trim(), NumberStyles.None,
                CultureInfo.InvariantCulture, out v) && v > 0 ? v : 0;
        }
    }
}
