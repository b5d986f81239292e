// Stand-in for HarmonyX, BepInEx's fork of Harmony, as a thin layer on the real Lib.Harmony: the two things the
// plug-in relies on that Lib.Harmony does not do on its own.
using System;
using System.Diagnostics;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        [ThreadStatic] private static bool resolving;

        // As HarmonyX does, StackFrame.GetMethod is patched once, so that a frame running a patched method's
        // replacement gives the original method.
        static HarmonyXExtensions() =>
            new Harmony("HarmonyX.StackTraceFixes").Patch(
                AccessTools.Method(typeof(StackFrame), nameof(StackFrame.GetMethod)),
                postfix: new HarmonyMethod(typeof(HarmonyXExtensions), nameof(GetMethodPostfix)));

        /// <summary>Patches the one class <paramref name="type"/>.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        private static void GetMethodPostfix(StackFrame __instance, ref MethodBase? __result)
        {
            // Lib.Harmony's lookup calls GetMethod itself.
            if (resolving) return;
            resolving = true;
            try { __result = Harmony.GetOriginalMethodFromStackframe(__instance) ?? __result; }
            finally { resolving = false; }
        }
    }
}
