// Stand-in for the two calls that BepInEx's own Harmony build adds to the Harmony package: patching
// one class and removing this instance's patches, done through the package's own processors.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) { harmony.CreateClassProcessor(type).Patch(); }

        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
