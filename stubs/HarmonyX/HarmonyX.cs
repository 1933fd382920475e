// Stand-in for HarmonyX's Harmony.PatchAll(Type), handing on to the real Lib.Harmony patcher.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
