namespace DeliveryItemChain
{
    // Every item in a chain is given to a dispenser one at a time: the slot in use swaps its
    // pairs into the fields the game reads, and the dispenser's own fields are put back
    // afterwards, so to the game every tick is just a tick with a different filter.
    public static partial class Rotation
    {
        // The factory being ticked, and the dispenser's own fields to put back afterwards, kept
        // per thread.
        [System.ThreadStatic]
        public static PlanetFactory factory;
        /// <summary>
        /// Ticks may run on several threads, so each thread keeps the saved fields of the dispenser
        /// it is ticking.
        /// </summary>
        [System.ThreadStatic] private static Slot slot;
        [System.ThreadStatic] private static int filter;
        [System.ThreadStatic] private static int pairCount;
        [System.ThreadStatic] private static int playerPairCount;
        [System.ThreadStatic] private static int pairProcess;
        [System.ThreadStatic] private static SupplyDemandPair[] pairs;
        [System.ThreadStatic] private static int gene;
        [System.ThreadStatic] private static bool geneMoved;

        // Sets the dispenser's gene to phase for this tick, keeping the old value for Leave.
        public static void OpenWindow(DispenserComponent d, int phase)
        {
            // When the gene already equals the phase, nothing is saved and Leave leaves the gene
            // alone.
            if (d.gene == phase) return;
            gene = d.gene;
            geneMoved = true;
            d.gene = phase;
        }

        // Whether a slot was swapped in this tick.
        public static bool Swapped
        {
            get { return slot != null; }
        }

        // Moves on to the next entry with pairs, in turn, skipping empty ones; entry 0 is the
        // dispenser's own filter. True only when a chain item's slot is now live.
        public static bool Enter(DispenserComponent d, Chain c)
        {
            // n counts the filter entry plus every slot.
            int n = c.Slots.Length + 1;
            for (int step = 1; step <= n; step++)
            {
                // Starting one past Cursor makes the last live entry the last one tried. With 2
                // slots and Cursor 2, the order is 0, 1, 2.
                int i = (c.Cursor + step) % n;          // 0 is the dispenser's own filter
                bool empty = i == 0 ? d.filter == 0 || d.pairCount == 0 : c.Slots[i - 1].Count == 0;
                if (empty) continue;
                c.Cursor = i;
                // The filter's own fields are already in place, so nothing is swapped.
                if (i == 0) return false;
                Slot s = c.Slots[i - 1];
                slot = s;
                // The dispenser's own fields are saved before the slot's fields replace them.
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
            // With every entry empty, Cursor stays where it is and nothing is swapped.
            return false;
        }

        public static void Leave(DispenserComponent d)
        {
            if (geneMoved)
            {
                d.gene = gene;
                geneMoved = false;
            }
            if (slot == null) return;
            // The slot keeps its process position so its next turn carries on from there.
            slot.Process = d.pairProcess;
            d.filter = filter;
            d.pairs = pairs;
            d.pairCount = pairCount;
            d.playerPairCount = playerPairCount;
            d.pairProcess = pairProcess;
            // Clearing slot makes Swapped false and stops a later Leave from restoring a second
            // time.
            slot = null; pairs = null;
        }

        // The chain of a dispenser that really sits in the current factory's pool, or null.
        internal static Chain ChainOf(DispenserComponent d)
        {
            PlanetFactory f = factory;
            if (f == null || Store.Empty) return null;
            DispenserComponent[] p = f.transport?.dispenserPool;
            // The pool check keeps a dispenser of another factory with the same id from getting
            // this chain.
            return p == null || d.id <= 0 || d.id >= p.Length || p[d.id] != d ? null : Store.Get(f.planetId, d.id);
        }
    }
}
