/*
 * Harmony hooks that tie chains into the game. Around each dispenser tick, the prefix sets the
 * gene phase and swaps in the next chain slot, and the finalizer restores the dispenser. A traffic
 * refresh rebuilds slots, and removing a dispenser drops its chain. The filter-guess hooks extend
 * the game's guess to chain items. Copy, paste and build carry chains through parameter arrays via
 * Pack, CopyBlock, Unpack and ApplyChain. The hooks also cap arrivals at stock limits, show chain
 * stock in the hover popup and widen the companion add-on's filter match.
 */
using HarmonyLib;
using System;
using System.Reflection;

namespace DeliveryItemChain
{
    public static partial class Patches
    {
        // each tick sets the gene phase and swaps in the next chain slot
        [HarmonyPrefix, HarmonyPatch(typeof(DispenserComponent), "InternalTick")]
        static void TickPrefix(DispenserComponent __instance, PlanetFactory factory, long time)
        {
            Rotation.factory = factory;
            if (Store.Empty) return;
            var c = Store.Get(factory.planetId, __instance.id);
            if (c == null) return;
            // A negative time is moved into 0 to 2; for example, -4 % 3 is -1, which becomes 2.
            int phase = (int)(time % 3);
            if (phase < 0) phase += 3;
            Rotation.OpenWindow(__instance, phase);
            if (c.Slots.Length != 0) Rotation.Enter(__instance, c);
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(DispenserComponent), "InternalTick")]
        static Exception TickFinalizer(DispenserComponent __instance, Exception __exception)
        {
            // The finalizer runs whether or not the tick threw, and it returns the exception
            // unchanged so it still propagates. When the prefix swapped nothing, Leave does
            // nothing.
            Rotation.Leave(__instance);
            return __exception;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(DispenserComponent), "GuessFilter")]
        static void GuessPrefix(DispenserComponent __instance, out int __state)
        {
            // Records the filter from before the game's guess.
            __state = __instance.filter;
        }

        // a dispenser that had no filter before the game's guess also gets the chain guess
        [HarmonyPostfix, HarmonyPatch(typeof(DispenserComponent), "GuessFilter")]
        static void GuessPostfix(DispenserComponent __instance, PlanetFactory factory, int __state)
        {
            if (__state == 0) Guess(__instance, factory);
        }

        public static void Guess(DispenserComponent d, PlanetFactory factory)
        {
            if (d == null || d.filter < 0 || d.storage == null || factory == null) return;
            var c = Store.Get(factory.planetId, d.id);
            Chain rest;
            int pick = Pairing.SplitGuess(d, Tech.Capacity, c, out rest);
            // Only a new, non-empty chain is stored; an unchanged rest is the same instance as c.
            bool keepRest = !ReferenceEquals(rest, c) && rest.Items.Length != 0;
            if (keepRest) Store.Set(factory.planetId, d.id, rest);
            // Without a new filter, an explicit refresh is needed so Build sees the stored chain.
            if (pick > 0) factory.transport.SetDispenserFilter(d.id, pick);
            else if (keepRest) factory.transport.RefreshDispenserTraffic(0);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(UIDispenserWindow), "OnGuessFilterButtonClick")]
        static void GuessClickPrefix(UIDispenserWindow __instance, out int __state)
        {
            var d = __instance.factory == null || __instance.dispenserId <= 0
                ? null : __instance.factory.transport.dispenserPool[__instance.dispenserId];
            // The state is 0 when the window has no dispenser.
            __state = d != null ? d.filter : 0;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIDispenserWindow), "OnGuessFilterButtonClick")]
        static void GuessClickPostfix(UIDispenserWindow __instance, int __state)
        {
            // Here only dispensers that already had a filter get the chain guess, so SplitGuess
            // only extends their chain.
            if (__state != 0 && __instance.factory != null && __instance.dispenserId > 0)
                Guess(__instance.factory.transport.dispenserPool[__instance.dispenserId], __instance.factory);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(DispenserComponent), "OnRematchPairs")]
        static void RematchPrefix(PlanetFactory factory)
        {
            // LimitPostfix and FiltersMatchPostfix find chains through this factory during
            // rematching.
            Rotation.factory = factory; // ChainOf needs the planet
        }

        // caps the game's own arrival counter so stock limits hold
        [HarmonyPostfix, HarmonyPatch(typeof(DispenserComponent), "InsertIntoStoragePrecalc")]
        public static void LimitPostfix(DispenserComponent __instance, int itemId, ref int __result)
        {
            if (__result <= 0) return;
            // Items not in a chain, or dispensers without one, get 0, which leaves the result as
            // is.
            int limit = Rotation.ChainOf(__instance)?.Limit(itemId) ?? 0;
            // For example, a result of 10 with limit 50 and stock 45 becomes 5.
            if (limit > 0) __result = Pairing.Cap(__result, limit, Pairing.Stock(__instance, itemId));
        }

        [HarmonyPostfix, HarmonyPatch(typeof(PlanetTransport), "RefreshDispenserTraffic")]
        static void RefreshPostfix(PlanetTransport __instance)
        {
            if (Store.Empty || __instance.factory == null) return;
            // This runs after the game's own refresh, so Build adds to freshly built pairs.
            Pairing.Build(__instance.factory.planetId, __instance.dispenserPool,
                __instance.dispenserCursor, __instance.playerDeliveryPackage, __instance.playerDeliveryEnabled);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(PlanetTransport), "RemoveDispenserComponent")]
        static void RemovePostfix(PlanetTransport __instance, int id)
        {
            // the game recycles dispenser ids, so the next one would inherit this chain
            if (!Store.Empty && __instance.factory != null
                && Store.Get(__instance.factory.planetId, id) != null)
                Store.Set(__instance.factory.planetId, id, null);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(BuildingParameters), "CopyFromFactoryObject")]
        static void CopyPostfix(ref BuildingParameters __instance, int objectId, PlanetFactory factory, bool __result)
        {
            if (!__result || objectId <= 0 || factory == null || __instance.type != BuildingType.Dispenser) return;
            int d = factory.entityPool[objectId].dispenserId;
            // A dispenser without a chain still packs the mark with count 0, so pasting it onto a
            // chained dispenser leads ApplyChain to store an empty chain, which Set removes.
            if (d > 0) Chain.Pack(Store.Get(factory.planetId, d), __instance.parameters);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(BuildingParameters), "ToParamsArray")]
        static void ToParamsPostfix(ref BuildingParameters __instance, int[] _parameters)
        {
            if (__instance.type == BuildingType.Dispenser)
                Chain.CopyBlock(__instance.parameters, _parameters);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(BuildTool_Addon), "SetDefaultParams")]
        static void DefaultParamsPostfix(int bpIndex, int[][] ___handBpParams)
        {
            if (___handBpParams != null && bpIndex >= 0 && bpIndex < ___handBpParams.Length)
                Chain.CopyBlock(null, ___handBpParams[bpIndex]);
        }

        // a dispenser build carrying copied settings
        static bool CopiedDistributor(BuildTool_Addon tool)
        {
            // The template must be a dispenser's, and the tool counts when its held item id is
            // 2107 or its prefab is a dispenser.
            return BuildingParameters.template.type == BuildingType.Dispenser && tool != null
                && (tool.handItem?.ID == 2107
                    || (tool.handPrefabDesc != null && tool.handPrefabDesc.isDispenser));
        }

        [HarmonyPrefix, HarmonyPatch(typeof(BuildTool_Addon), "EscLogic")]
        static void EscPrefix(BuildTool_Addon __instance, out PlayerAction_Build __state)
        {
            // The build action is captured before EscLogic, only when copied dispenser settings
            // are in hand at stage 0.
            __state = CopiedDistributor(__instance)
                   && __instance.controller?.cmd.stage == 0
                ? __instance.actionBuild : null;
        }

        // once the hand is empty, the build action is closed, dropping the copied settings
        [HarmonyPostfix, HarmonyPatch(typeof(BuildTool_Addon), "EscLogic")]
        static void EscPostfix(BuildTool_Addon __instance, PlayerAction_Build __state)
        {
            if (__state != null && __state.active && __instance.player?.inhandItemId == 0)
                __state.CloseWithoutResetAxes();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(BuildTool_Addon), "CheckBuildConditions")]
        static void CursorPostfix(BuildTool_Addon __instance)
        {
            // The hint is appended on each check, while the model exists.
            if (CopiedDistributor(__instance) && __instance.actionBuild?.model != null)
                __instance.actionBuild.model.cursorText += "\r\nCancel Copy Settings  [Right Click]";
        }

        [HarmonyPostfix, HarmonyPatch(typeof(BuildingParameters), "PasteToFactoryObject")]
        static void PastePostfix(ref BuildingParameters __instance, int objectId, PlanetFactory factory, bool __result)
        {
            // Paste and prebuild both go through ApplyChain.
            if (__result && objectId > 0 && __instance.type == BuildingType.Dispenser) ApplyChain(factory, objectId, __instance.parameters);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(BuildingParameters), "ApplyPrebuildParametersToEntity")]
        static void BuiltPostfix(int entityId, int[] parameters, PlanetFactory factory)
        {
            ApplyChain(factory, entityId, parameters);
        }

        // locked items are dropped and extras capped before the chain is stored
        static void ApplyChain(PlanetFactory factory, int entityId, int[] parameters)
        {
            Chain c;
            // Without a valid block, any existing chain stays.
            if (factory == null || entityId <= 0 || !Chain.Unpack(parameters, out c)) return;
            int d = factory.entityPool[entityId].dispenserId;
            if (d <= 0) return;
            var dc = factory.transport.dispenserPool[d];
            // With no history, every item counts as unlocked.
            c = Pairing.Unlocked(c, dc != null ? dc.filter : 0, Tech.Capacity,
                item => GameMain.history?.ItemUnlocked(item) ?? true);
            Store.Set(factory.planetId, d, c);
            // Store.Set drops an empty result, and the refresh then lets Build see the change.
            factory.transport.RefreshDispenserTraffic(d);
        }

        // the hover popup lists a chained dispenser's stock of each chain item
        [HarmonyPostfix, HarmonyPatch(typeof(EntityBriefInfo), "SetBriefInfo", new[] { typeof(PlanetFactory), typeof(int) })]
        static void BriefPostfix(EntityBriefInfo __instance, PlanetFactory _factory, int _entityId)
        {
            if (Store.Empty || _factory == null || _entityId <= 0) return;
            int d = _factory.entityPool[_entityId].dispenserId;
            var c = d > 0 ? Store.Get(_factory.planetId, d) : null;
            var dc = c == null ? null : _factory.transport.dispenserPool[d];
            if (dc == null || dc.storage == null) return;
            // Chain items other than the filter and 5003 get their stock written over the popup's
            // count, clamped to int.MaxValue.
            foreach (int item in c.Items)
                if (item != dc.filter && item != 5003)
                    __instance.resource.items[item] = (int)Math.Min(int.MaxValue, Pairing.Stock(dc, item));
        }

        public static void HookMultiDistributor(Harmony harmony, BepInEx.Logging.ManualLogSource log)
        {
            Type main = null;
            // The add-on's type is found by name in the loaded assemblies; when it or its method
            // is absent, nothing is patched.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                main = asm.GetType("DSPMultiDistributor.Main", false);
                if (main != null) break;
            }
            // AccessTools.all finds the method at any visibility.
            var match = main == null ? null : main.GetMethod("FiltersMatch", AccessTools.all);
            if (match == null) return;
            harmony.Patch(match, postfix: new HarmonyMethod(typeof(Patches), "FiltersMatchPostfix"));
            log.LogInfo("DSPMultiDistributor found: chain items count as matching filters");
        }

        // chain items count as matching filters; without a chain, left contributes its filter
        public static void FiltersMatchPostfix(DispenserComponent left, DispenserComponent right, ref bool __result)
        {
            // For example, a left chain {A, B} matches a right filter B, and a left without a
            // chain but with filter A matches a right chain {A}.
            if (__result || Store.Empty) return;
            var l = Rotation.ChainOf(left);
            var r = Rotation.ChainOf(right);
            if (l == null && r == null) return;
            var leftItems = l != null ? l.Items : new[] { left.filter };
            foreach (int item in leftItems)
            {
                if (item <= 0) continue; // 0 = none
                if (right.filter == item || (r != null && r.Has(item))) { __result = true; return; }
            }
            // The left's filter may not be in its chain, so it is checked against the right chain
            // separately.
            if (l != null && left.filter > 0 && r != null && r.Has(left.filter)) __result = true;
        }
    }
}
