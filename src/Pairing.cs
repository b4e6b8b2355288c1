/*
 * After the game rebuilds dispenser traffic on a planet, Build gives each chained dispenser fresh
 * slots. It fills them with player and storage pairs for its chain items, and the filter item's
 * extra pairs go into the dispenser's own pair list. FromStock, SplitGuess and CanGuess derive
 * chain items from what a dispenser's storage holds. Unlocked cleans a pasted chain, and Stock and
 * Cap keep arrivals within per-item limits. Sand is excluded throughout.
 */
using System;
using System.Collections.Generic;

namespace DeliveryItemChain
{
    // rebuilds each chain's slots after every traffic refresh
    public static partial class Pairing
    {
        // sand, never chained
        public const int Sand = 1099;

        // items the dispenser carries: its filter leg or a chain leg
        static bool Carries(DispenserComponent d, Chain c, int item)
        {
            // Item ids of 0 or below never count.
            return item > 0 && (d.filter == item || (c != null && c.Has(item)));
        }

        // the stock filter item adds into the dispenser's own pairs; chain items only get slots
        static void Add(DispenserComponent d, Slot[] slots, int item, int sId, int dId)
        {
            if (d.filter == item)
            {
                // The duplicate check covers index-0 pairs only, the kind this method adds.
                for (int i = 0; i < d.pairCount; i++)
                    if (d.pairs[i].supplyId == sId && d.pairs[i].demandId == dId
                        && d.pairs[i].supplyIndex == 0 && d.pairs[i].demandIndex == 0) return;
                d.AddPair(sId, 0, dId, 0);
            }
            else
            {
                // An item with no slot, such as one NewSlots skipped, gets no pair.
                Chain.FindSlot(slots, item)?.Add(sId, 0, dId, 0);
            }
        }

        public static void Build(int planetId, DispenserComponent[] pool, int cursor,
                                 DeliveryPackage package, bool playerEnabled)
        {
            // Both arrays are indexed by dispenser id; index 0 is unused, and entries are filled
            // only for dispensers with a stored chain.
            var mine = new Chain[cursor];
            var built = new Slot[cursor][];
            bool any = false;
            for (int i = 1; i < cursor; i++)
            {
                var d = pool[i];
                // Pool entries whose id does not match their index are skipped.
                if (d == null || d.id != i) continue;
                var c = Store.Get(planetId, i);
                if (c == null) continue;
                mine[i] = c;
                built[i] = c.NewSlots(d.filter);
                any = true;
            }
            // With no chains on this planet, nothing is changed.
            if (!any) return;

            // player legs: each active package grid pairs with the slot of its item
            if (playerEnabled && package != null)
            {
                var grids = package.grids;
                for (int g = 0; g < grids.Length; g++)
                {
                    int item = grids[g].itemId;
                    if (item <= 0 || item == Sand || !package.IsGridActive(g)) continue;
                    for (int i = 1; i < cursor; i++)
                    {
                        var s = Chain.FindSlot(built[i], item);
                        if (s == null) continue;
                        var mode = pool[i].playerMode;
                        // Package grid g becomes id -(g + 1), so grid 0 is -1 and never collides
                        // with dispenser ids, which start at 1; the grid index goes in the index
                        // field. Supply puts the dispenser first as supplier, and Collect puts the
                        // player first.
                        if (mode == EPlayerDeliveryMode.Supply || mode == EPlayerDeliveryMode.Both) s.Add(i, 0, -(g + 1), g);
                        if (mode == EPlayerDeliveryMode.Collect || mode == EPlayerDeliveryMode.Both) s.Add(-(g + 1), g, i, 0);
                    }
                }
            }

            // storage legs: suppliers pair with receivers in both directions, the higher id defers
            for (int s = 1; s < cursor; s++)
            {
                var srcChain = mine[s];
                if (srcChain == null) continue;
                var src = pool[s];
                if (src.storageMode == EStorageDeliveryMode.None) continue;
                for (int r = 1; r < cursor; r++)
                {
                    var dst = pool[r];
                    if (r == s || dst == null || dst.id != r) continue;
                    // When both dispensers have chains, the pair is handled only from the lower
                    // id, because both sides get their pairs in one pass; dispensers 3 and 7 are
                    // paired when s is 3 and skipped when s is 7.
                    if (mine[r] != null && r < s) continue;
                    bool supplyToCollect = src.storageMode == EStorageDeliveryMode.Supply
                          && dst.storageMode == EStorageDeliveryMode.Collect;
                    if (!supplyToCollect && !(src.storageMode == EStorageDeliveryMode.Collect
                             && dst.storageMode == EStorageDeliveryMode.Supply)) continue;
                    var dstChain = mine[r];
                    // The supplier always goes first in the pair, whichever side is the source.
                    int sup = supplyToCollect ? s : r;
                    int col = supplyToCollect ? r : s;
                    // k = -1 stands for the source's filter, followed by its chain items; a chain
                    // item equal to the filter is skipped so it is not paired twice.
                    for (int k = -1; k < srcChain.Items.Length; k++)
                    {
                        int item = k < 0 ? src.filter : srcChain.Items[k];
                        if (item <= 0 || item == Sand || (k >= 0 && item == src.filter)) continue;
                        if (!Carries(dst, dstChain, item)) continue;
                        // When both filters are this item, the game already pairs them.
                        if (src.filter == item && dst.filter == item) continue; // the game's own pairs
                        Add(src, built[s], item, sup, col);
                        // A receiver without a chain has a null slot array, so it gains a pair
                        // only when the item is its filter.
                        Add(dst, built[r], item, sup, col);
                    }
                }
            }

            for (int i = 1; i < cursor; i++)
            {
                if (mine[i] == null) continue;
                mine[i].Slots = built[i];
                // A cursor past the new slot count returns to 0 so Enter stays in range; for
                // example, cursor 3 with 2 slots becomes 0, while cursor 2 stays, because
                // positions run from 0 to Length.
                if (mine[i].Cursor > built[i].Length) mine[i].Cursor = 0;
            }
        }

        // items actually in storage, minus filter and sand
        public static Chain FromStock(DispenserComponent d)
        {
            var list = new List<int>();
            // The walk goes through stacked storages via previousStorage and keeps each item at
            // its first appearance.
            for (var st = d.storage; st != null; st = st.previousStorage)
            {
                for (int i = 0; i < st.size; i++)
                {
                    int item = st.grids[i].itemId;
                    if (item <= 0 || item == Sand || item == d.filter
                        || st.grids[i].count <= 0 || list.Contains(item)) continue;
                    list.Add(item);
                }
            }
            // All limits start at 0.
            return new Chain(list.ToArray(), new int[list.Count]);
        }

        // without a filter, the first stored item not yet chained becomes the filter;
        // the other stored items join the chain up to cap extras.
        // existing is kept and extended; null builds an empty chain. Returns the new filter or 0
        public static int SplitGuess(DispenserComponent d, int cap, Chain existing, out Chain rest)
        {
            var found = FromStock(d).Items;
            int first = 0;
            // For example, with no filter, stored A, B and C, and an existing chain {B}, A becomes
            // the filter. B is skipped as already chained, and C is added only if Extra(A) is
            // below cap. If nothing is added, rest is the same instance as existing, which Guess
            // checks by reference.
            if (d.filter == 0)
                foreach (var item in found)
                {
                    if (existing != null && existing.Has(item)) continue;
                    first = item;
                    break;
                }
            int single = first != 0 ? first : d.filter;
            rest = existing ?? new Chain(new int[0], new int[0]);
            foreach (var item in found)
            {
                if (item == single || rest.Has(item) || rest.Extra(single) >= cap) continue;
                rest = rest.Toggle(item);
            }
            return first;
        }

        // a fresh guess is offered only while it can still capture something
        public static bool CanGuess(DispenserComponent d, Chain c, int cap)
        {
            if (d == null || d.filter < 0 || d.storage == null) return false;
            // With a filter set, there must be room below cap. Without one, a stored item can
            // still become the filter even when the chain is full.
            if (d.filter != 0 && !((c != null ? c.Extra(d.filter) : 0) < cap)) return false;
            for (var st = d.storage; st != null; st = st.previousStorage)
            {
                if (st.grids == null) continue;
                for (int i = 0; i < st.size && i < st.grids.Length; i++)
                {
                    int item = st.grids[i].itemId;
                    if (item <= 0 || item == Sand || item == d.filter || st.grids[i].count <= 0) continue;
                    // The first stored item not yet chained is enough.
                    if (c == null || !c.Has(item)) return true;
                }
            }
            return false;
        }

        // drops locked, sand and duplicate items, and keeps at most cap items besides the filter
        public static Chain Unlocked(Chain c, int filter, int cap, Func<int, bool> unlocked)
        {
            var items = new List<int>();
            var limits = new List<int>();
            int n = 0;
            for (int i = 0; i < c.Items.Length; i++)
            {
                int item = c.Items[i];
                if (item <= 0 || item == Sand || items.Contains(item) || !unlocked(item)) continue;
                // The filter does not count toward cap; with cap 2 and items {F, A, B, C} where F
                // is the filter, the result is {F, A, B}.
                if (item != filter && n++ >= cap) continue;
                items.Add(item);
                limits.Add(c.Limits[i]);
            }
            return new Chain(items.ToArray(), limits.ToArray());
        }

        // everything the dispenser holds for an item: storage stacks plus its held-up package
        public static long Stock(DispenserComponent d, int item)
        {
            long n = 0;
            for (var st = d.storage; st != null; st = st.previousStorage) n += st.GetItemCount(item);
            if (d.holdupPackage != null && d.holdupItemCount > 0)
            {
                // Only the first holdupItemCount entries of the held-up package count.
                int m = Math.Min(d.holdupItemCount, d.holdupPackage.Length);
                for (int i = 0; i < m; i++)
                    if (d.holdupPackage[i].itemId == item) n += d.holdupPackage[i].count;
            }
            return n;
        }

        // caps an arrival count so stock stays within limit; 0 means no limit
        public static int Cap(int result, int limit, long stock)
        {
            // For example, result 10 with limit 50 gives 5 at stock 45 and 0 at stock 60; limit 0
            // returns 10. The subtraction is done in long, so it cannot overflow.
            return limit > 0 ? (int)Math.Max(0L, Math.Min(result, limit - stock)) : result;
        }
    }
}
