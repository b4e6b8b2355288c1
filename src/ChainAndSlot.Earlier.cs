using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeliveryItemChain
{
    // An ordered list of item types, each with an optional storage limit (0 means no limit).
    public sealed partial class Chain
    {
        /// <summary>
        /// Items and Limits run in parallel: Limits[i] belongs to Items[i], so every change keeps
        /// both arrays the same length.
        /// </summary>
        public readonly int[] Items;
        public readonly int[] Limits;

        // The slot that was live last; 0 stands for the dispenser's own filter.
        internal int Cursor;

        // Marker and layout of a chain packed into a building's parameter block.
        private const int Mark = 1145652017;
        /// <summary>
        /// A packed chain fills entries 64 to 127. The mark sits at 64 and the count at 65, then
        /// item i at 66 + 2i with its limit at 67 + 2i.
        /// </summary>
        private const int At = 64;
        /// <summary>
        /// 31 pairs take 2 + 62 = 64 entries, exactly the upper half, and a longer chain is cut to
        /// 31 when packed.
        /// </summary>
        private const int MaxPacked = 31;

        public Slot[] Slots = new Slot[0];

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
            return i < 0 ? 0 : Limits[i];
        }

        /// <summary>
        /// Removes the item with its limit, or appends it with no limit. The result is a new chain
        /// with empty Slots and Cursor 0.
        /// </summary>
        public Chain Toggle(int item)
        {
            int i = Array.IndexOf(Items, item);
            List<int> items = new List<int>(Items);
            List<int> limits = new List<int>(Limits);
            if (i >= 0) { items.RemoveAt(i); limits.RemoveAt(i); }
            else { items.Add(item); limits.Add(0); }
            return new Chain(items.ToArray(), limits.ToArray());
        }

        // The first n entries, dropping the rest and their limits with them.
        public Chain Take(int n)
        {
            // Returns this same instance when n is at least the length, and an empty chain for a
            // negative n.
            return n < Items.Length ? new Chain(Sub(Items, n), Sub(Limits, n)) : this;
        }

        private static int[] Sub(int[] a, int n)
        {
            int[] b = new int[Math.Max(0, n)];
            Array.Copy(a, b, b.Length);
            return b;
        }

        // Entries other than the filter.
        public int Extra(int filter)
        {
            // Items A, B, C with filter B give 2.
            return Items.Length - (Has(filter) ? 1 : 0);
        }

        public Chain WithLimit(int item, int limit)
        {
            int[] limits = (int[])Limits.Clone();
            int i = Array.IndexOf(Items, item);
            // A negative limit is stored as 0, meaning no limit.
            if (i >= 0) limits[i] = Math.Max(0, limit);
            return new Chain(Items, limits);
        }

        internal Slot SlotFor(int item)
        {
            foreach (Slot s in Slots)
                if (s.Item == item) return s;
            return null;
        }

        internal void ResetSlots(int filter)
        {
            List<Slot> slots = new List<Slot>();
            foreach (int item in Items)
            {
                // The filter is served by the dispenser's own pairs, so it gets no slot.
                if (item <= 0 || item == Pairing.Sand || item == filter) continue;
                // An existing slot is reused so its process position carries over.
                Slot slot = SlotFor(item) ?? new Slot { Item = item };
                // Counts start again at zero because Build adds every pair again after this call;
                // only Process is kept.
                slot.Count = 0;
                slot.PlayerCount = 0;
                slots.Add(slot);
            }
            Slots = slots.ToArray();
            // Cursor ranges from 0 to Slots.Length, with entry 0 being the filter.
            if (Cursor > Slots.Length) Cursor = 0;
        }

        // Writes the chain into the upper half of a 128-entry parameter block.
        public static void Pack(Chain c, int[] p)
        {
            if (p == null || p.Length < 128) return;
            // The whole upper half is cleared so a shorter chain leaves nothing of a longer one
            // behind.
            Array.Clear(p, At, At);
            // A null chain still writes the mark with count 0, which unpacks to an empty chain.
            int n = c == null ? 0 : Math.Min(c.Items.Length, MaxPacked);
            p[At] = Mark;
            p[At + 1] = n;
            for (int i = 0; i < n; i++)
            {
                p[At + 2 + 2 * i] = c.Items[i];
                p[At + 3 + 2 * i] = c.Limits[i];
            }
        }

        public static bool Unpack(int[] p, out Chain c)
        {
            c = null;
            if (p == null || p.Length < 128 || p[At] != Mark || p[At + 1] < 0 || p[At + 1] > MaxPacked) return false;
            int n = p[At + 1];
            int[] items = new int[n];
            int[] limits = new int[n];
            for (int i = 0; i < n; i++)
            {
                items[i] = p[At + 2 + 2 * i];
                limits[i] = Math.Max(0, p[At + 3 + 2 * i]);
            }
            c = new Chain(items, limits);
            return true;
        }

        // Copies a packed chain from one block to another, or clears the mark when there is none.
        public static void CopyBlock(int[] from, int[] to)
        {
            if (to == null || to.Length < 128) return;
            if (from != null && from.Length >= 128 && from[At] == Mark)
            {
                Array.Copy(from, At, to, At, At);
                return;
            }
            to[At] = 0;
        }

        public static int ParseLimit(string text)
        {
            int limit;
            // NumberStyles.None accepts digits only, so "-5", "1,000", an overflowing number and
            // "0" all give 0, meaning no limit.
            if (!int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out limit) || limit <= 0)
                return 0;
            return limit;
        }
    }

    // The delivery pairs of one chain item, swapped into the dispenser while that item is live.
    public sealed partial class Slot
    {
        public int Item;
        public int Count;
        public int PlayerCount;
        public int Process;
        public SupplyDemandPair[] Pairs = new SupplyDemandPair[8];

        public void Add(int sId, int sIdx, int dId, int dIdx)
        {
            for (int i = 0; i < Count; i++)
                if (Pairs[i].supplyId == sId && Pairs[i].supplyIndex == sIdx
                    && Pairs[i].demandId == dId && Pairs[i].demandIndex == dIdx) return;
            // Duplicates have already returned above. The array doubles from 8 to 16 to 32 as
            // pairs are added.
            if (Count == Pairs.Length) Array.Resize(ref Pairs, Count * 2);
            Pairs[Count] = new SupplyDemandPair { supplyId = sId, supplyIndex = sIdx, demandId = dId, demandIndex = dIdx };
            Count++;
            // Negative ids stand for the player's delivery package.
            if (sId < 0 || dId < 0) PlayerCount++;
        }
    }
}
