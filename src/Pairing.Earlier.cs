using System;
using System.Collections.Generic;

namespace DeliveryItemChain
{
    // Converts each chain into delivery pairs and installs them where the game looks: the
    // dispenser's own filter first, every other item into its Slot. Called as a postfix on
    // RefreshDispenserTraffic.
    public static partial class Pairing
    {
        // Sand is never part of a chain.
        public const int Sand = 1099;

        // Whether a dispenser handles the item, through its filter or its chain.
        private static bool Carries(DispenserComponent d, Chain chain, int item)
        {
            return item > 0 && (d.filter == item || (chain != null && chain.Has(item)));
        }

        private static void Add(DispenserComponent d, Chain chain, int item, int sId, int dId)
        {
            // A pair already in the dispenser's own list is not added again.
            if (d.filter == item)
            {
                for (int i = 0; i < d.pairCount; i++)
                    if (d.pairs[i].supplyId == sId && d.pairs[i].demandId == dId
                        && d.pairs[i].supplyIndex == 0 && d.pairs[i].demandIndex == 0) return;
                d.AddPair(sId, 0, dId, 0);
                return;
            }
            // An item with no slot, such as sand, adds nothing.
            chain.SlotFor(item)?.Add(sId, 0, dId, 0);
        }

        // cursor is PlanetTransport.dispenserCursor.
        public static void Build(int planetId, DispenserComponent[] pool, int cursor,
                                 DeliveryPackage package, bool playerEnabled)
        {
            // Indexed by dispenser id. Ids start at 1, so entry 0 stays null.
            Chain[] chains = new Chain[cursor];
            bool any = false;
            for (int id = 1; id < cursor; id++)
            {
                DispenserComponent d = pool[id];
                if (d == null || d.id != id) continue;
                Chain chain = Store.Get(planetId, id);
                if (chain == null) continue;
                // Slots are reset before any pair is added, so this rebuild starts from zero.
                chain.ResetSlots(d.filter);
                chains[id] = chain;
                any = true;
            }
            if (!any) return;

            // Pairs with the player's delivery package: one per active package grid, the grid
            // standing in as -(index + 1).
            if (playerEnabled && package != null)
            {
                DeliveryPackage.GRID[] grids = package.grids;
                for (int g = 0; g < grids.Length; g++)
                {
                    int item = grids[g].itemId;
                    if (item <= 0 || item == Sand || !package.IsGridActive(g)) continue;
                    for (int id = 1; id < cursor; id++)
                    {
                        Slot slot = chains[id]?.SlotFor(item);
                        if (slot == null) continue;
                        // Supply sends from the dispenser to grid g and Recycle takes from grid g.
                        // Grid 0 is id -1.
                        EPlayerDeliveryMode mode = pool[id].playerMode;
                        if (mode == EPlayerDeliveryMode.Supply || mode == EPlayerDeliveryMode.Both)
                            slot.Add(id, 0, -(g + 1), g);
                        if (mode == EPlayerDeliveryMode.Recycle || mode == EPlayerDeliveryMode.Both)
                            slot.Add(-(g + 1), g, id, 0);
                    }
                }
            }

            // Chain against chain: an active supply and an active demand facing each other match.
            for (int a = 1; a < cursor; a++)
            {
                Chain ca = chains[a];
                if (ca == null) continue;
                DispenserComponent da = pool[a];
                if (da.storageMode == EStorageDeliveryMode.None) continue;
                for (int b = 1; b < cursor; b++)
                {
                    DispenserComponent db = pool[b];
                    // Two chained dispensers are handled once, when a is the lower id. An
                    // unchained b is only ever reached from a.
                    if (b == a || db == null || db.id != b || (chains[b] != null && b < a)) continue;
                    bool supplyToDemand = da.storageMode == EStorageDeliveryMode.Supply && db.storageMode == EStorageDeliveryMode.Demand;
                    if (!supplyToDemand && !(da.storageMode == EStorageDeliveryMode.Demand && db.storageMode == EStorageDeliveryMode.Supply)) continue;
                    Chain cb = chains[b];
                    int idSup = supplyToDemand ? a : b;
                    int idDem = supplyToDemand ? b : a;
                    // i = -1 stands for a's filter, so a filter that sits in b's chain is paired
                    // too.
                    for (int i = -1; i < ca.Items.Length; i++)
                    {
                        int item = i < 0 ? da.filter : ca.Items[i];
                        // When the filter appears again in a's chain, it was already covered at i
                        // = -1.
                        if (item <= 0 || item == Sand || (i >= 0 && item == da.filter) || !Carries(db, cb, item)) continue;
                        // Filter against filter is the game's own pair.
                        if (da.filter == item && db.filter == item) continue;
                        // Both ends get the same supply-to-demand pair, each into its own filter
                        // pairs or the item's slot.
                        Add(da, ca, item, idSup, idDem);
                        Add(db, cb, item, idSup, idDem);
                    }
                }
            }
        }

        // Every item in this dispenser's storage other than sand and its filter, once each.
        public static Chain FromStock(DispenserComponent d)
        {
            List<int> items = new List<int>();
            for (StorageComponent stg = d.storage; stg != null; stg = stg.previousStorage)
                for (int i = 0; i < stg.size; i++)
                {
                    int item = stg.grids[i].itemId;
                    if (item > 0 && item != Sand && item != d.filter && stg.grids[i].count > 0 && !items.Contains(item))
                        items.Add(item);
                }
            // Limits all start at 0, which means no limit.
            return new Chain(items.ToArray(), new int[items.Count]);
        }

        // Raises a still-unset filter to the first storage item that is not already part of the
        // chain, and adds the other stocked items while the chain stays under the cap. Returns 0
        // when there is nothing to raise.
        public static int SplitGuess(DispenserComponent d, int cap, Chain existing, out Chain rest)
        {
            int[] stocked = FromStock(d).Items;
            int raise = 0;
            if (d.filter == 0)
                foreach (int item in stocked)
                    if (existing == null || !existing.Has(item)) { raise = item; break; }
            int filter = raise != 0 ? raise : d.filter;
            // rest stays the same instance when nothing is added, and Guess relies on that
            // reference to see a change. The cap counts only entries other than the filter.
            rest = existing ?? new Chain(new int[0], new int[0]);
            foreach (int item in stocked)
                if (item != filter && !rest.Has(item) && rest.Extra(filter) < cap)
                    rest = rest.Toggle(item);
            return raise;
        }

        // Whether guessing would change anything: a stocked item not yet in the chain, and room for it.
        public static bool CanGuess(DispenserComponent d, Chain c, int cap)
        {
            if (d.filter < 0 || d.storage == null) return false;
            // With no filter, any unchained stocked item can be raised to the filter, whatever the
            // cap.
            foreach (int item in FromStock(d).Items)
                if (c == null || !c.Has(item))
                    return d.filter == 0 || (c?.Extra(d.filter) ?? 0) < cap;
            return false;
        }

        // What a restored chain is allowed to carry right now: nothing locked, only what the cap
        // allows beyond the filter, and no item twice.
        public static Chain Unlocked(Chain c, int filter, int cap, Func<int, bool> unlocked)
        {
            List<int> items = new List<int>();
            List<int> limits = new List<int>();
            int extra = 0;
            for (int i = 0; i < c.Items.Length; i++)
            {
                int item = c.Items[i];
                if (item <= 0 || item == Sand || items.Contains(item) || !unlocked(item)) continue;
                // Only items that pass the checks above count toward the cap. With cap 2, items F,
                // A, B, C and filter F, the result keeps F, A and B.
                if (item != filter && extra++ >= cap) continue;
                items.Add(item);
                limits.Add(c.Limits[i]);
            }
            return new Chain(items.ToArray(), limits.ToArray());
        }

        public static long Stock(DispenserComponent d, int item)
        {
            long n = 0;
            // Summed as a long over all stacked storages.
            for (StorageComponent stg = d.storage; stg != null; stg = stg.previousStorage) n += stg.GetItemCount(item);
            return n;
        }

        // Lowers result so the stock stays within the limit; a limit of 0 means none.
        public static int Cap(int result, int limit, long stock)
        {
            // With result 50, limit 100 and stock 80 the result is 20; with stock 120 it is 0.
            return limit > 0 ? (int)Math.Max(0, Math.Min(result, limit - stock)) : result;
        }
    }
}
