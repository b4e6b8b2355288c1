using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace DeliveryItemChain
{
    [BepInPlugin(Guid, "BUG_DeliveryItemChain", "1.0.3")]
    [BepInDependency("crecheng.DSPModSave", BepInDependency.DependencyFlags.HardDependency)]
    // Optional: when present, chain items count as matching filters in its FiltersMatch.
    [BepInDependency("Appun.DSP.plugin.MultiDistributor", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class Plugin : BaseUnityPlugin, crecheng.DSPModSave.IModCanSave
    {
        public const string Guid = "bug.dsp.deliveryitemchain";

        // Set by Import; applied at the next frame.
        private static bool refreshPending;
        // The GameData the energy settings were last applied to; when this changes, a save was
        // loaded or a new game started.
        private static GameData energyFor;

        void Awake()
        {
            Harmony h = new Harmony(Guid);
            h.PatchAll(typeof(Patches));
            h.PatchAll(typeof(ChainUI));
            Tech.Log = Logger;
            h.PatchAll(typeof(Tech));
            Patches.HookMultiDistributor(h, Logger);
        }

        // Reapplies the energy settings when needed and runs a staged refresh on the game thread.
        void Update()
        {
            if (!GameMain.isRunning || GameMain.data == null) return;
            // This runs once for each new GameData and once each time Dirty is set.
            if (Tech.Dirty || !ReferenceEquals(energyFor, GameMain.data))
            {
                Tech.Dirty = false;
                energyFor = GameMain.data;
                Tech.ApplyEnergy();
            }
            // The rebuild waits for a frame where the game is running with data; Import itself
            // only sets the flag.
            if (!refreshPending) return;
            refreshPending = false;
            RefreshAll();
        }

        // Rebuilds the dispenser traffic of every factory so the chains take effect.
        public static void RefreshAll()
        {
            GameData data = GameMain.data;
            // Null factories are skipped.
            for (int p = 0; p < data.factoryCount; ++p)
                data.factories[p]?.transport?.RefreshDispenserTraffic(0);
        }

        // ---- DSPModSave: the chains are saved alongside the game ---------------------------------
        public void Export(BinaryWriter w)
        {
            Store.Export(w);
        }

        public void Import(BinaryReader r)
        {
            // Read finishes before Replace, so a save that fails to read leaves the current chains
            // in place.
            Store.Replace(Store.Read(r));
            refreshPending = true;
        }

        // A save without data of this mod starts with no chains.
        public void IntoOtherSave()
        {
            Store.Replace(new Dictionary<long, Chain>());
        }
    }

    // The game's own hooks.
    public static partial class Patches
    {
        // ---- round robin over a chain's slots ----------------------------------------------------
        [HarmonyPatch(typeof(DispenserComponent), "InternalTick")]
        [HarmonyPrefix]
        private static void TickPrefix(DispenserComponent __instance, PlanetFactory factory, long time)
        {
            // Set before the Empty check so ChainOf never sees the factory of an earlier tick.
            Rotation.factory = factory;
            if (Store.Empty) return;          // nothing chained yet, nothing to rotate
            Chain chain = Store.Get(factory.planetId, __instance.id);
            if (chain == null) return;
            // phase stays within 0 to 2. C# % keeps the sign, so a time of -4 gives -1 and then 2.
            int phase = (int)(time % 3);
            if (phase < 0) phase += 3;
            Rotation.OpenWindow(__instance, phase);
            // A chain whose items are all its filter or sand has no slots to rotate.
            if (chain.Slots.Length != 0) Rotation.Enter(__instance, chain);
        }

        [HarmonyPatch(typeof(DispenserComponent), "InternalTick")]
        [HarmonyFinalizer]
        private static Exception TickFinalizer(DispenserComponent __instance, Exception __exception)
        {
            // A finalizer runs even when InternalTick throws, so the dispenser's own fields are
            // always put back.
            Rotation.Leave(__instance);
            return __exception;                // any exception is passed on unchanged
        }

        // ---- Guess: grow a chain from what is actually sitting in storage ------------------------
        // The filter from before GuessFilter ran is kept in __state; a dispenser that had none
        // grows its chain afterwards.
        [HarmonyPatch(typeof(DispenserComponent), "GuessFilter")]
        [HarmonyPrefix]
        private static void GuessPrefix(DispenserComponent __instance, out int __state)
        {
            __state = __instance.filter;
        }

        [HarmonyPatch(typeof(DispenserComponent), "GuessFilter")]
        [HarmonyPostfix]
        private static void GuessPostfix(DispenserComponent __instance, PlanetFactory factory, int __state)
        {
            // Only a dispenser that had no filter before GuessFilter ran is grown here.
            if (__state == 0) Guess(__instance, factory);
        }

        public static void Guess(DispenserComponent d, PlanetFactory factory)
        {
            if (d == null || d.filter < 0 || d.storage == null || factory == null) return;
            Chain chain = Store.Get(factory.planetId, d.id);
            int raised = Pairing.SplitGuess(d, Tech.Capacity, chain, out Chain rest);
            // SplitGuess hands back the same instance when it adds nothing, so a new reference
            // means the chain grew.
            bool rested = !ReferenceEquals(rest, chain) && rest.Items.Length != 0;
            if (rested) Store.Set(factory.planetId, d.id, rest);
            // When no filter was raised, the traffic is rebuilt here so the grown chain takes
            // effect.
            if (raised > 0) factory.transport.SetDispenserFilter(d.id, raised);
            else if (rested) factory.transport.RefreshDispenserTraffic(0);
        }

        // The Guess button in the game's dispenser window also grows the chain of a dispenser
        // that already had a filter.
        [HarmonyPatch(typeof(UIDispenserWindow), "OnGuessFilterButtonClick")]
        [HarmonyPrefix]
        private static void GuessClickPrefix(UIDispenserWindow __instance, out int __state)
        {
            // Read before the click handler runs. A value of 0 covers both no dispenser and no
            // filter.
            DispenserComponent d = __instance.factory == null || __instance.dispenserId <= 0
                ? null : __instance.factory.transport.dispenserPool[__instance.dispenserId];
            __state = d != null ? d.filter : 0;
        }

        [HarmonyPatch(typeof(UIDispenserWindow), "OnGuessFilterButtonClick")]
        [HarmonyPostfix]
        private static void GuessClickPostfix(UIDispenserWindow __instance, int __state)
        {
            if (__state != 0 && __instance.factory != null && __instance.dispenserId > 0)
                Guess(__instance.factory.transport.dispenserPool[__instance.dispenserId], __instance.factory);
        }

        // ---- the factory the pair callbacks are about --------------------------------------------
        [HarmonyPatch(typeof(DispenserComponent), "OnRematchPairs")]
        [HarmonyPrefix]
        private static void RematchPrefix(PlanetFactory factory)
        {
            // Gives ChainOf the factory while pairs are rematched.
            Rotation.factory = factory;
        }

        // The per-item storage limit: lowers how much may be inserted so the stock stays within it.
        [HarmonyPatch(typeof(DispenserComponent), "InsertIntoStoragePrecalc")]
        [HarmonyPostfix]
        public static void LimitPostfix(DispenserComponent __instance, int itemId, ref int __result)
        {
            // A result of 0 or less needs no lowering.
            if (__result <= 0) return;
            int limit = Rotation.ChainOf(__instance)?.Limit(itemId) ?? 0;
            // If 30 may go in, the limit is 100 and 90 are stocked, only 10 is allowed.
            if (limit > 0) __result = Pairing.Cap(__result, limit, Pairing.Stock(__instance, itemId));
        }

        // ---- installing chains into the game's pair structures -----------------------------------
        [HarmonyPatch(typeof(PlanetTransport), "RefreshDispenserTraffic")]
        [HarmonyPostfix]
        private static void RefreshPostfix(PlanetTransport __instance)
        {
            // With no chains at all, the game's own pairs are left as the game built them.
            if (Store.Empty || __instance.factory == null) return;
            Pairing.Build(__instance.factory.planetId, __instance.dispenserPool, __instance.dispenserCursor,
                          __instance.playerDeliveryPackage, __instance.playerDeliveryEnabled);
        }

        [HarmonyPatch(typeof(PlanetTransport), "RemoveDispenserComponent")]
        [HarmonyPostfix]
        private static void RemovePostfix(PlanetTransport __instance, int id)
        {
            // Dropped so that a dispenser later given the same id starts without a chain.
            if (!Store.Empty && __instance.factory != null && Store.Get(__instance.factory.planetId, id) != null)
                Store.Set(__instance.factory.planetId, id, null);
        }

        // ---- copy/paste --------------------------------------------------------------------------
        // Copying packs the original's chain into the copied parameter block.
        [HarmonyPatch(typeof(BuildingParameters), "CopyFromFactoryObject")]
        [HarmonyPostfix]
        private static void CopyPostfix(ref BuildingParameters __instance, int objectId, PlanetFactory factory, bool __result)
        {
            if (!__result || objectId <= 0 || factory == null) return;
            if (__instance.type != BuildingType.Dispenser) return;
            int dispenserId = factory.entityPool[objectId].dispenserId;
            // A dispenser with no chain packs count 0, so pasting it clears the target's chain.
            if (dispenserId > 0) Chain.Pack(Store.Get(factory.planetId, dispenserId), __instance.parameters);
        }

        // Carries the packed chain over when the parameters are written out.
        [HarmonyPatch(typeof(BuildingParameters), "ToParamsArray")]
        [HarmonyPostfix]
        private static void ToParamsPostfix(ref BuildingParameters __instance, int[] _parameters)
        {
            // The target gets the upper half, or only a cleared mark when the source holds no
            // chain.
            if (__instance.type == BuildingType.Dispenser) Chain.CopyBlock(__instance.parameters, _parameters);
        }

        // The hand's default parameters never carry a chain.
        [HarmonyPatch(typeof(BuildTool_Addon), "SetDefaultParams")]
        [HarmonyPostfix]
        private static void DefaultParamsPostfix(int bpIndex, int[][] ___handBpParams)
        {
            // Clears the mark so a dispenser placed from the hand does not pick up a chain from an
            // earlier copy.
            if (___handBpParams != null && bpIndex >= 0 && bpIndex < ___handBpParams.Length)
                Chain.CopyBlock(null, ___handBpParams[bpIndex]);
        }

        // Whether the copied building settings are a dispenser's.
        private static bool CopiedDistributor
        {
            get { return BuildingParameters.template.type == BuildingType.Dispenser; }
        }

        // Esc while a dispenser's settings are copied and no command stage is running: once the
        // hand is empty afterwards, the build action is closed without resetting the axes.
        [HarmonyPatch(typeof(BuildTool_Addon), "EscLogic")]
        [HarmonyPrefix]
        private static void EscPrefix(BuildTool_Addon __instance, out PlayerAction_Build __state)
        {
            // Recorded only when a dispenser's settings are copied and no command stage is
            // running.
            __state = CopiedDistributor && __instance.controller != null && __instance.controller.cmd.stage == 0
                ? __instance.actionBuild : null;
        }

        [HarmonyPatch(typeof(BuildTool_Addon), "EscLogic")]
        [HarmonyPostfix]
        private static void EscPostfix(BuildTool_Addon __instance, PlayerAction_Build __state)
        {
            // Closes only while the build action is still active and nothing is in hand.
            if (__state != null && __state.active && __instance.player?.inhandItemId == 0)
                __state.CloseWithoutResetAxes();
        }

        [HarmonyPatch(typeof(BuildTool_Addon), "CheckBuildConditions")]
        [HarmonyPostfix]
        private static void CursorPostfix(BuildTool_Addon __instance)
        {
            // Reminds the player how to drop the copied settings.
            if (CopiedDistributor && __instance.actionBuild?.model != null)
                __instance.actionBuild.model.cursorText += "\r\nCancel Copy Settings  [Right Click]";
        }

        [HarmonyPatch(typeof(BuildingParameters), "PasteToFactoryObject")]
        [HarmonyPostfix]
        private static void PastePostfix(ref BuildingParameters __instance, int objectId, PlanetFactory factory, bool __result)
        {
            if (__result && objectId > 0 && __instance.type == BuildingType.Dispenser)
                ApplyChain(factory, objectId, __instance.parameters);
        }

        // Buildings finished from a prebuild receive the copied chain here.
        [HarmonyPatch(typeof(BuildingParameters), "ApplyPrebuildParametersToEntity")]
        [HarmonyPostfix]
        private static void BuiltPostfix(int entityId, int[] parameters, PlanetFactory factory)
        {
            // ApplyChain returns early for a block without the mark or an entity without a
            // dispenser.
            ApplyChain(factory, entityId, parameters);
        }

        private static void ApplyChain(PlanetFactory factory, int entityId, int[] parameters)
        {
            if (factory == null || entityId <= 0 || !Chain.Unpack(parameters, out Chain chain)) return;
            int dispenserId = factory.entityPool[entityId].dispenserId;
            if (dispenserId <= 0) return;
            DispenserComponent d = factory.transport.dispenserPool[dispenserId];
            // A missing dispenser counts as filter 0. With no history, every item counts as
            // unlocked.
            chain = Pairing.Unlocked(chain, d?.filter ?? 0, Tech.Capacity,
                item => GameMain.history?.ItemUnlocked(item) ?? true);
            Store.Set(factory.planetId, dispenserId, chain);
            // Rebuilds the traffic so the new chain takes effect.
            factory.transport.RefreshDispenserTraffic(dispenserId);
        }

        // ---- stock of chain items in the building's brief info -----------------------------------
        // The filter and item 5003 keep the counts the game gives them.
        [HarmonyPatch(typeof(EntityBriefInfo), "SetBriefInfo", typeof(PlanetFactory), typeof(int))]
        [HarmonyPostfix]
        private static void BriefPostfix(EntityBriefInfo __instance, PlanetFactory _factory, int _entityId)
        {
            if (Store.Empty || _factory == null || _entityId <= 0) return;
            int dispenserId = _factory.entityPool[_entityId].dispenserId;
            Chain c = dispenserId > 0 ? Store.Get(_factory.planetId, dispenserId) : null;
            DispenserComponent d = c == null ? null : _factory.transport.dispenserPool[dispenserId];
            if (d == null || d.storage == null) return;
            foreach (int item in c.Items)
                if (item != d.filter && item != 5003)
                    // An item's count is an int; the summed stock is clamped to fit.
                    __instance.resource.items[item] =
                        (int)System.Math.Min(int.MaxValue, Pairing.Stock(d, item));
        }

        // ---- Multi Distributor: chain items count as matching filters ----------------------------
        // Patched only when that mod is loaded; the postfix only ever widens a match.
        public static void HookMultiDistributor(Harmony harmony, ManualLogSource log)
        {
            // Looked up by name so this mod needs no reference to the other one at build time.
            Type type = AccessTools.TypeByName("DSPMultiDistributor.Main");
            MethodInfo match = type == null ? null : AccessTools.Method(type, "FiltersMatch");
            if (match == null) return;
            harmony.Patch(match, null, new HarmonyMethod(typeof(Patches), "FiltersMatchPostfix"));
            log.LogInfo("DSPMultiDistributor found: chain items count as matching filters");
        }

        public static void FiltersMatchPostfix(DispenserComponent left, DispenserComponent right, ref bool __result)
        {
            // A match is only ever widened, so a true result stays as it is.
            if (__result || Store.Empty) return;
            Chain l = Rotation.ChainOf(left), r = Rotation.ChainOf(right);
            if (l == null && r == null) return;
            // A left dispenser without a chain is matched by its filter alone.
            int[] items = l != null ? l.Items : new[] { left.filter };
            foreach (int item in items)
                if (item > 0 && (right.filter == item || (r != null && r.Has(item)))) { __result = true; return; }
            // The right chain may also hold the left dispenser's filter.
            if (l != null && left.filter > 0 && r != null && r.Has(left.filter)) __result = true;
        }
    }
}
