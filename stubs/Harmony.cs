// Stand-in for the one HarmonyX member the plug-in calls that Lib.Harmony lacks; it hands on to
// Lib.Harmony, which does the patching.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            /// <summary>Applies every Harmony patch that the type declares, under the given id.</summary>
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId)
            {
                var harmony = new Harmony(harmonyInstanceId);
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
