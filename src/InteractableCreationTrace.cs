/*
 * Shared Harmony postfix that logs one trace line per patched call, tagged with the Phase that
 * GameStartedPatch sets; it stays silent unless interactable dumping is enabled.
 */
using HarmonyLib;

namespace ControlRoomFix;

internal static class InteractableCreationTrace
{
    internal static string Phase { get; set; } = "startup";

    public static void Postfix(object __instance, System.Reflection.MethodBase __originalMethod)
    {
        if (!Plugin.DumpInteractablePipeline.Value || __originalMethod == null)
        {
            return;
        }

        var declaringType = __originalMethod.DeclaringType?.Name ?? "<unknown>";
        // FurnitureLocation instances get the full audit description, other instances their
        // ToString, and static methods, with a null instance, log <static>.
        var value = __instance is FurnitureLocation location
            ? FurnitureInteractableAudit.Describe(location)
            : __instance?.ToString() ?? "<static>";
        Plugin.LogSource.LogInfo(
            $"[trace] {declaringType}.{__originalMethod.Name} phase={Phase} {value}");
    }
}
