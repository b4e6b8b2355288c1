/*
 * Lets a chained dispenser serve one item per tick. Before the game's tick, OpenWindow sets the
 * gene phase and Enter swaps one slot's filter, pairs, counts and progress into the dispenser.
 * Afterward, Leave writes the slot's progress back and restores the saved values. The saved values
 * are thread-static, so Enter and Leave must run on the same thread with no second Enter between
 * them. ChainOf finds a dispenser's chain through the factory this thread last recorded.
 */
namespace DeliveryItemChain
{
    // swaps one chain slot at a time into a dispenser for its tick; state is per thread
    public static partial class Rotation
    {
        // planet factory of the current tick on this thread
        [System.ThreadStatic]
        public static PlanetFactory factory;
        [System.ThreadStatic]
        static Slot slot;                                           // the slot swapped in, null when none
        [System.ThreadStatic]
        static int filter, pairCount, playerPairCount, pairProcess; // what Leave puts back
        [System.ThreadStatic]
        static SupplyDemandPair[] pairs;                            // same
        [System.ThreadStatic]
        static int gene;                                             // same
        [System.ThreadStatic]
        static bool geneMoved;                                       // gene was changed by OpenWindow

        // sets the dispenser's gene to the frame phase, remembering the old value
        public static void OpenWindow(DispenserComponent d, int phase)
        {
            // When gene already equals phase, geneMoved stays false and Leave leaves gene alone.
            if (d.gene == phase) return;
            gene = d.gene;
            geneMoved = true;
            d.gene = phase;
        }

        // whether a slot is swapped in
        public static bool Swapped { get { return slot != null; } }

        public static bool Enter(DispenserComponent d, Chain c)
        {
            var slots = c.Slots;
            int n = slots.Length + 1;
            // Round robin over n positions, where 0 is the dispenser's own pairs and 1 up are the
            // slots. The search starts just after the cursor and skips positions without pairs.
            // For example, with 2 slots, cursor 0 and slot 1 empty, i = 1 is skipped, and i = 2
            // sets the cursor to 2 and swaps in slots[1].
            for (int j = 1; j <= n; j++)
            {
                int i = (c.Cursor + j) % n;
                if (i == 0 ? d.pairCount == 0 : slots[i - 1].Count == 0) continue;
                c.Cursor = i;
                // When the own pairs win, nothing is swapped.
                if (i == 0) return false;
                var s = slots[i - 1];
                slot = s;
                filter = d.filter;
                pairs = d.pairs;
                pairCount = d.pairCount;
                playerPairCount = d.playerPairCount;
                pairProcess = d.pairProcess;
                d.filter = s.Item;
                d.pairs = s.Pairs;
                d.pairCount = s.Count;
                d.playerPairCount = s.PlayerCount;
                d.pairProcess = s.Process;
                return true;
            }
            // When no position has pairs, the cursor is unchanged.
            return false;
        }

        // restores what Enter and OpenWindow changed
        public static void Leave(DispenserComponent d)
        {
            if (geneMoved) { d.gene = gene; geneMoved = false; }
            if (slot == null) return;
            slot.Process = d.pairProcess; // keep the slot's progress
            d.filter = filter;
            d.pairs = pairs;
            d.pairCount = pairCount;
            d.playerPairCount = playerPairCount;
            d.pairProcess = pairProcess;
            slot = null;
            // Clearing pairs drops the saved reference to the dispenser's own array.
            pairs = null;
        }

        // chain of a dispenser of the current factory, if it is the pool's own entry
        internal static Chain ChainOf(DispenserComponent d)
        {
            var mine = factory;
            if (mine == null || Store.Empty) return null;
            var pool = mine.transport == null ? null : mine.transport.dispenserPool;
            // The dispenser must be the very instance stored in the pool at its id.
            if (pool == null || d.id <= 0 || d.id >= pool.Length || pool[d.id] != d) return null;
            return Store.Get(mine.planetId, d.id);
        }
    }
}
