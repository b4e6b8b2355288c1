/*
 * Serves as the entry point. On load it applies the Harmony patches and hooks the companion
 * dispenser add-on if one is present. Each frame it reapplies the energy setting when Tech marks
 * it dirty or the game data instance changes, then runs any refresh deferred by Import. Through
 * the save interface it writes and reads the chain store.
 */
using BepInEx;
using BepInEx.Logging;
using crecheng.DSPModSave;
using HarmonyLib;
using System;
using System.IO;

namespace DeliveryItemChain
{
    [BepInPlugin(Guid, "BUG_DeliveryItemChain", "1.0.5")]
    [BepInDependency("crecheng.DSPModSave")]
    [BepInDependency("Appun.DSP.plugin.MultiDistributor", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class Plugin : BaseUnityPlugin, IModCanSave
    {
        public const string Guid = "bug.dsp.deliveryitemchain";
        static bool refreshPending;

        Harmony harmony;
        static GameData energyFor;

        void Awake()
        {
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Patches));
            harmony.PatchAll(typeof(ChainUI));
            Tech.Log = Logger;
            harmony.PatchAll(typeof(Tech));
            Patches.HookMultiDistributor(harmony, Logger);
        }

        void OnDestroy()
        {
            harmony?.UnpatchSelf();
            harmony = null;
            energyFor = null;
        }

        // reapplies the energy setting per game data and runs a refresh deferred by Import
        void Update()
        {
            // Clearing energyFor when no game runs makes the next game trigger a reapply.
            if (!GameMain.isRunning || GameMain.data == null) { energyFor = null; return; }
            // ReferenceEquals notices a new GameData instance, such as after loading.
            if (Tech.Dirty || !ReferenceEquals(energyFor, GameMain.data))
            {
                Tech.Dirty = false;
                energyFor = GameMain.data;
                Tech.ApplyEnergy();
            }
            if (!refreshPending) return;
            // The flag is cleared first, so each Import causes one refresh.
            refreshPending = false;
            RefreshAll();
        }

        public static void RefreshAll()
        {
            var gd = GameMain.data;
            for (int i = 0; i < gd.factoryCount; i++)
                gd.factories[i]?.transport?.RefreshDispenserTraffic(0);
        }

        public void Export(BinaryWriter w)
        {
            Store.Export(w);
        }

        // the refresh that must see the chains runs on the next running frame
        public void Import(BinaryReader r)
        {
            // Read throws on an unknown version before Replace, so the store is then unchanged.
            Store.Replace(Store.Read(r));
            refreshPending = true;
        }

        // a save without this mod's data starts with no chains
        public void IntoOtherSave()
        {
            Store.Replace(new System.Collections.Generic.Dictionary<long, Chain>());
        }
    }
}
