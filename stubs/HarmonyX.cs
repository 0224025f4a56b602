// Stand-in for what BepInEx's HarmonyX adds over Lib.Harmony: PatchAll of one class.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
