/*
 * The research "Distributor Item Chain". A patch adds it to the game's research list when the game
 * data loads; each completed level lets a dispenser chain one more item besides its filter, and
 * marks the energy setting dirty so Plugin.Update reapplies it to every dispenser.
 */
using BepInEx.Logging;
using HarmonyLib;

namespace DeliveryItemChain
{
    public static class Tech
    {
        public const int Id = 3901;
        public const int MaxLevel = 10;
        public static ManualLogSource Log;
        public static volatile bool Dirty;

        // completed levels of the research, 0 when no game runs
        public static int Capacity
        {
            get
            {
                TechState s;
                var h = GameMain.isRunning ? GameMain.history : null;
                if (h == null || !h.techStates.TryGetValue(Id, out s)) return 0;
                return System.Math.Max(0, System.Math.Min(MaxLevel, s.curLevel));
            }
        }

        // the research joins the list before the game builds its states
        [HarmonyPrefix, HarmonyPatch(typeof(GameHistoryData), "Init")]
        static void InitPrefix(GameHistoryData __instance)
        {
            if (__instance.techs.Exists(t => t.ID == Id)) return;
            __instance.techs.Add(new TechProto { ID = Id, Name = "Distributor Item Chain", MaxLevel = MaxLevel });
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GameHistoryData), "NotifyTechUnlock")]
        static void UnlockPostfix(int techId)
        {
            if (techId == Id) Dirty = true;
        }

        // sets each dispenser's draw from the game's base value, so applying twice changes nothing
        public static void ApplyEnergy()
        {
            var gd = GameMain.data;
            var proto = LDB.items.Select(2107);
            long baseEnergy = proto?.prefabDesc?.workEnergyPerTick ?? 0;
            int level = Capacity;
            for (int i = 0; i < gd.factoryCount; i++)
            {
                var f = gd.factories[i];
                var pool = f?.transport?.dispenserPool;
                if (pool == null) continue;
                foreach (var d in pool)
                {
                    if (d == null || d.id == 0) continue;
                    // The project's choice: a tenth more draw per researched level.
                    f.powerSystem.consumerPool[d.pcId].workEnergyPerTick = baseEnergy * (10 + level) / 10;
                }
            }
        }
    }
}
