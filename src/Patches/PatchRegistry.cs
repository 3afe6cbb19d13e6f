/*
 * Applies every Harmony patch class in this assembly with a single PatchAll call.
 */
using HarmonyLib;

namespace DispenserEverywhere.Patches
{
    internal static class PatchRegistry
    {
        internal static void InstallAll(Harmony harmony)
        {
            harmony.PatchAll(typeof(PatchRegistry).Assembly);
        }
    }
}
