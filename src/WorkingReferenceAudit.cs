/*
 * Logs which furniture presets and which placed furniture carry MicroCruncher, blueprint or roster
 * interactables, and offers a lookup for a MicroCruncher-defining furniture preset. LogReferences
 * runs a preset pass over Toolbox furniture, then a live pass over city rooms. Each pass logs a
 * warning and stops if its source is not loaded yet. Preset checks go through
 * FurnitureInteractableAudit.PresetDefines, while live checks match interactable preset names by
 * case-insensitive substring.
 */
using System;
using Il2CppInterop.Runtime;

namespace ControlRoomFix;

internal static class WorkingReferenceAudit
{
    /// <summary>
    /// The preset pass hands each entry to PresetDefines. The live pass looks for each entry as a
    /// substring of interactable preset names.
    /// </summary>
    private static readonly string[] EssentialInteractableParts =
    [
        "MicroCruncher",
        "Blueprints",
        "CompanyRoster",
        "ResidentRoster"
    ];

    internal static void LogReferences()
    {
        Plugin.LogSource.LogInfo("=== Working interactable reference audit ===");
        LogToolboxPresets();
        LogLiveReferences();
        Plugin.LogSource.LogInfo("=== Working interactable reference audit complete ===");
    }

    /// <summary>
    /// Returns the first preset that defines MicroCruncher and has "desk" in its name. If none
    /// does, it returns the first MicroCruncher preset found, or null when there is none or Toolbox
    /// is not ready. For example, with the order [Terminal, OfficeDesk], both defining
    /// MicroCruncher, it returns OfficeDesk.
    /// </summary>
    internal static FurniturePreset? FindDeskPresetWithMicroCruncher()
    {
        if (Toolbox.Instance?.allFurniture == null)
        {
            return null;
        }

        FurniturePreset? first = null;
        for (var index = 0; index < Toolbox.Instance.allFurniture.Count; index++)
        {
            var preset = Toolbox.Instance.allFurniture[index];
            if (preset == null || !FurnitureInteractableAudit.PresetDefines(preset, "MicroCruncher"))
            {
                continue;
            }

            // Keeps only the earliest MicroCruncher preset as the fallback. Later non-desk matches
            // do not replace it.
            first ??= preset;
            if (ControlRoomScanner.PresetName(preset)
                    .IndexOf("desk", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return preset;
            }
        }

        return first;
    }

    private static void LogToolboxPresets()
    {
        if (Toolbox.Instance?.allFurniture == null)
        {
            Plugin.LogSource.LogWarning("[working-preset] Toolbox furniture list is not ready.");
            return;
        }

        // Each preset is counted once, however many of the four parts it defines.
        var count = 0;
        for (var index = 0; index < Toolbox.Instance.allFurniture.Count; index++)
        {
            var preset = Toolbox.Instance.allFurniture[index];
            if (preset == null || !DefinesEssential(preset))
            {
                continue;
            }

            count++;
            Plugin.LogSource.LogInfo($"[working-preset] {FurnitureInteractableAudit.DescribeFurniturePreset(preset)}");
        }

        Plugin.LogSource.LogInfo($"[working-preset] {count} furniture presets define MicroCruncher/roster/blueprint interactables.");
    }

    private static void LogLiveReferences()
    {
        if (CityData.Instance?.roomDictionary == null)
        {
            Plugin.LogSource.LogWarning("[working-live] city rooms are not ready.");
            return;
        }

        var count = 0;
        foreach (var pair in CityData.Instance.roomDictionary)
        {
            var room = pair.Value;
            if (room?.individualFurniture == null)
            {
                continue;
            }

            // The room preset name is resolved once per room and shared by all of that room's
            // logged furniture.
            var roomPreset = room.preset != null ? ControlRoomScanner.PresetName(room.preset) : "<none>";
            for (var index = 0; index < room.individualFurniture.Count; index++)
            {
                var location = room.individualFurniture[index];
                // A location counts once, even if it holds several matching interactables or
                // matches in both lists.
                if (location == null || !HasEssentialInstance(location))
                {
                    continue;
                }

                count++;
                Plugin.LogSource.LogInfo(
                    $"[working-live] roomID={room.roomID} roomPreset='{roomPreset}' " +
                    FurnitureInteractableAudit.Describe(location));
            }
        }

        Plugin.LogSource.LogInfo(
            $"[working-live] {count} placed furniture pieces already have " +
            "MicroCruncher/roster/blueprint instances.");
    }

    /// <summary>
    /// Stops at the first part that the preset defines, in array order.
    /// </summary>
    private static bool DefinesEssential(object furniture)
    {
        for (var index = 0; index < EssentialInteractableParts.Length; index++)
        {
            if (FurnitureInteractableAudit.PresetDefines(furniture, EssentialInteractableParts[index]))
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasEssentialInstance(FurnitureLocation location)
    {
        return ContainsEssential(location.integratedInteractables) ||
               ContainsEssential(location.spawnedInteractables);
    }

    private static bool ContainsEssential(
        Il2CppSystem.Collections.Generic.List<Interactable>? interactables)
    {
        if (interactables == null)
        {
            return false;
        }

        for (var index = 0; index < interactables.Count; index++)
        {
            // A null interactable or preset yields an empty name, which none of the parts is found
            // in.
            var preset = interactables[index]?.preset != null
                ? ControlRoomScanner.PresetName(interactables[index].preset)
                : string.Empty;
            for (var partIndex = 0; partIndex < EssentialInteractableParts.Length; partIndex++)
            {
                // Substring matching means any preset name containing a part counts here. This
                // differs from the exact MicroCruncher check in VanillaPresetScanner.
                if (preset.IndexOf(EssentialInteractableParts[partIndex], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
