/*
 * Holds one chain item's own supply-demand pair list, its count of player pairs and its saved pair
 * progress, ready for Rotation to swap into a dispenser.
 */
using System;

namespace DeliveryItemChain
{
    // one chain item's own pair list, swapped into the dispenser for its turn
    public sealed partial class Slot
    {
        public int Item;
        public SupplyDemandPair[] Pairs = new SupplyDemandPair[8];
        public int Count;
        public int PlayerCount;
        public int Process;

        // exact duplicates are skipped; player legs have a negative sId or dId
        public void Add(int sId, int sIdx, int dId, int dIdx)
        {
            // A linear scan compares all four fields.
            for (int i = 0; i < Count; i++)
                if (Pairs[i].supplyId == sId && Pairs[i].supplyIndex == sIdx
                    && Pairs[i].demandId == dId && Pairs[i].demandIndex == dIdx) return;
            // When the array is full, capacity doubles from the initial 8.
            if (Count == Pairs.Length) Array.Resize(ref Pairs, Count * 2);
            Pairs[Count] = new SupplyDemandPair { supplyId = sId, supplyIndex = sIdx, demandId = dId, demandIndex = dIdx };
            Count++;
            if (sId < 0 || dId < 0) PlayerCount++; // player legs run before storage legs
        }
    }
}
